// Stand-in for the PrintToInventory mod (PrintToInventory.PrintToInventory): its Awake reads which
// machines it handles from its config, and stands down entirely when ShareSuite is loaded.
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace PrintToInventory
{
    public class PrintToInventory : BaseUnityPlugin
    {
        public static bool affectPrinters, affectScrappers, affectCauldrons, affectCleanse, affectWanderingChef;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            var config = new ConfigFile(Path.Combine(Paths.ConfigPath, "PrintToInventory.cfg"), true);
            affectPrinters = config.Bind("General", "Printer", true, "Printed items go straight into the inventory.").Value;
            affectScrappers = config.Bind("General", "Scrapper", true, "Scrap goes straight into the inventory.").Value;
            affectCauldrons = config.Bind("General", "Cauldron", true, "Cauldron items go straight into the inventory.").Value;
            affectCleanse = config.Bind("General", "Cleanse", true, "Cleansing pool pearls go straight into the inventory.").Value;
            affectWanderingChef = config.Bind("General", "WanderingChef", true, "The Wandering Chef's dishes go straight into the inventory.").Value;
            if (Chainloader.PluginInfos.ContainsKey("com.funkfrog_sipondo.sharesuite"))
            {
                // ShareSuite already hands out printed items: leave every machine to it.
                affectPrinters = affectScrappers = affectCauldrons = affectCleanse = affectWanderingChef = false;
            }
        }
    }
}
