// Stand-in for Bubbets Items' items (BubbetsItems.Items): Jellied Soles' and Repulsion Plate
// Mk2's IL hooks on the game's damage step and Void Scrap's printer prefix, each written for the
// game before 1.5.0.
using System.Linq;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;

namespace BubbetsItems.Items
{
    public class JelliedSoles
    {
        // Softens the damage right after its first load, where the old game left it on the stack.
        // On 1.5.0 local 0 is the body and its first load begins the armour line, so the call
        // gets the body for the damage and the Dup leaves a value behind: IL that fails, and
        // takes every later hook on the method with it.
        public void IlTakeDamage(ILContext il)
        {
            var c = new ILCursor(il);
            VariableDefinition damage = il.Body.Variables.First(v => v.VariableType.Name == "Single");
            VariableDefinition body = il.Body.Variables.First(v => v.VariableType.Name == "CharacterBody");
            c.GotoNext(MoveType.After, LoadsDamage);
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Ldloc, body);
            c.Emit(OpCodes.Call, typeof(JelliedSoles).GetMethod(nameof(Soften)));
            c.Emit(OpCodes.Dup);
            c.Emit(OpCodes.Stloc, damage);
        }

        // The damage was local 0 before 1.5.0.
        private bool LoadsDamage(Instruction x) => x.OpCode == OpCodes.Ldloc_0;

        public static ItemDef ItemDef = UnityEngine.ScriptableObject.CreateInstance<ItemDef>();

        // A body holding the soles takes 20% less.
        public static float Soften(float damage, HealthComponent healthComponent, CharacterBody body) =>
            body.inventory && body.inventory.GetItemCountEffective(ItemDef) > 0 ? damage * 0.8f : damage;
    }

    public class RepulsionPlateMk2
    {
        // Hands the damage to DoMk2ArmorPlates after the armour read's first Max, which was the
        // damage before 1.5.0; on 1.5.0 it is the armour's own clamp, so the plates reduce the
        // armour instead.
        public static void TakeDamageHook(ILContext il)
        {
            var c = new ILCursor(il);
            c.GotoNext(MoveType.After, x => x.Operand is Mono.Cecil.MethodReference m && m.Name == "get_armor");
            c.GotoNext(MoveType.After, x => x.Operand is Mono.Cecil.MethodReference m && m.Name == "Max");
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Call, typeof(RepulsionPlateMk2).GetMethod(nameof(DoMk2ArmorPlates)));
        }

        public static ItemDef ItemDef = UnityEngine.ScriptableObject.CreateInstance<ItemDef>();

        // Each hit is reduced by 5 a plate held, to no less than 1.
        public static float DoMk2ArmorPlates(float damage, HealthComponent healthComponent)
        {
            Inventory inventory = healthComponent.body.inventory;
            int plates = inventory ? inventory.GetItemCountEffective(ItemDef) : 0;
            return plates > 0 ? UnityEngine.Mathf.Max(damage - 5f * plates, 1f) : damage;
        }
    }

    public class VoidJunkToScrapTier1
    {
        // Void scrap pays a printer before anything else. The mod attached this by the name game
        // 1.5.0 changed, so on 1.5.0 nothing attaches it.
        public static void PrefixItemPayCost(CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults results)
        {
            for (; context.cost > 0 && context.items.Remove("VoidJunkToScrapTier1"); context.cost--)
                results.itemsTaken.Add("VoidJunkToScrapTier1");
        }
    }
}
