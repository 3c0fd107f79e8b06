// Stand-in for an item mod that gives every body 10% more damage: from its plug-in's Awake,
// before the game runs, it installs a MonoMod Hook on CharacterBody.RecalculateStats that runs
// the game's method and then raises the damage it worked out. It also counts, for its item stats,
// each Focus Crystal read: an IL hook puts its code between the game's load of the item and the
// count of it.
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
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
            new ILHook(typeof(HealthComponent).GetMethod(nameof(HealthComponent.NearbyDamageBonus)), il =>
            {
                var c = new ILCursor(il);
                c.GotoNext(MoveType.After, x => x.OpCode == OpCodes.Ldsfld && ((FieldReference)x.Operand).Name == "NearbyDamageBonus");
                c.Emit(OpCodes.Call, typeof(DamageBoostPlugin).GetMethod(nameof(CountRead)));
            });
        }

        public static int crystalReads;

        public static ItemDef CountRead(ItemDef item)
        {
            crystalReads++;
            return item;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnRecalculateStats(orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);
            self.damage *= 1.1f;
        }
    }
}
