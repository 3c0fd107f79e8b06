// Stand-in for Ancient Scepter's REX flower (AncientScepter.TreebotFlower2_2), hooked onto the
// game's root pulse when the plug-in wakes. Its fault: each pulse first strengthens the flower's
// owner, reached past a plain null check, so a destroyed owner makes every pulse throw before it
// roots anything.
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using EntityStates.Treebot.TreebotFlower;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;

namespace AncientScepter
{
    public class AncientScepterPlugin : BaseUnityPlugin
    {
        private void Awake() => TreebotFlower2_2.InstallHooks();
    }

    public static class TreebotFlower2_2
    {
        public delegate void orig_RootPulse(TreebotFlower2Projectile self);

        public static readonly BuffDef growth = ScriptableObject.CreateInstance<BuffDef>();

        internal static void InstallHooks() => new Hook(typeof(TreebotFlower2Projectile).GetMethod("RootPulse"),
            typeof(TreebotFlower2_2).GetMethod(nameof(On_TreebotFlower2RootPulse), BindingFlags.NonPublic | BindingFlags.Static));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void On_TreebotFlower2RootPulse(orig_RootPulse orig, TreebotFlower2Projectile self)
        {
            self.owner?.GetComponent<CharacterBody>().AddBuff(growth);
            orig(self);
        }
    }
}
