// Stand-in for LinearDamage's Focus Crystal tweak (LinearDamage.Tweaks.Items.FocusCrystal): its IL
// hook removes the game's own Focus Crystal bonus, but only finds the item count right after the
// item's load, and throws when other mods' code sits in between.
using System.Runtime.CompilerServices;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace LinearDamage.Tweaks.Items
{
    public class FocusCrystal
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveVanilla(ILContext il)
        {
            var c = new ILCursor(il);
            c.GotoNext(MoveType.After,
                x => x.OpCode == OpCodes.Ldsfld && ((FieldReference)x.Operand).Name == "NearbyDamageBonus",
                x => x.Operand is MethodReference m && m.Name == "GetItemCountEffective");
            c.Emit(OpCodes.Pop);
            c.Emit(OpCodes.Ldc_I4_0);
        }
    }
}
