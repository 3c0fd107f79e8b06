// Stand-in for an item mod that gives every body 10% more damage: from its plug-in's Awake,
// before the game runs, it installs a MonoMod Hook on CharacterBody.RecalculateStats that runs
// the game's method and then raises the damage it worked out.
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using MonoMod.RuntimeDetour;
using RoR2;

namespace DamageBoostMod
{
    public class DamageBoostPlugin : BaseUnityPlugin
    {
        public delegate void orig_RecalculateStats(CharacterBody self);

        private void Awake()
        {
            new Hook(typeof(CharacterBody).GetMethod(nameof(CharacterBody.RecalculateStats)),
                typeof(DamageBoostPlugin).GetMethod(nameof(OnRecalculateStats), BindingFlags.Static | BindingFlags.NonPublic));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnRecalculateStats(orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);
            self.damage *= 1.1f;
        }
    }
}
