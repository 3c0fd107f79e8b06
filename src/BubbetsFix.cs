using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using MonoMod.RuntimeDetour;

namespace CompatShield
{
    /// <summary>
    /// Game 1.5.0 broke several Bubbets Items hooks.
    ///
    /// Jellied Soles' IL hook on HealthComponent.TakeDamage is rewritten to fit 1.5.0. Where
    /// its IL isn't the expected shape, the hook is switched off so it can't break other
    /// damage hooks.
    ///
    /// Repulsion Plate Mk2's IL hook is replaced by one that hands the damage to the mod's
    /// DoMk2ArmorPlates after the armor read and two float Mathf.Max calls.
    ///
    /// On the first run start, Void Scrap's prefix is put on 1.5.0's PayCostItems. Equipment
    /// swaps call the mod's OnEquip and OnUnEquip again. Broken Clock's equipment-slot calls
    /// go through Inventory.TrySetActiveEquipmentLocation. The Slug's health bar reads its
    /// style through HealthBar.style.
    /// </summary>
    public static class BubbetsFix
    {
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        internal const string SolesName = "BubbetsItems.Items.JelliedSoles";
        internal const string PlateName = "BubbetsItems.Items.RepulsionPlateMk2";
        internal const string ScrapName = "BubbetsItems.Items.VoidJunkToScrapTier1";
        internal const string EquipmentName = "BubbetsItems.EquipmentBase";
        internal const string BarDataName = "BubbetsItems.Behaviours.ExtraHealthBarSegments+BarData";
        internal const string SlugDataName = "BubbetsItems.Items.BarrierItems.EternalSlug+SlugData";

        private static Harmony harmony;
        private static Assembly mod;
        private static Assembly game;
        private static bool done;

        // Results of the last patching.
        internal static bool SolesRewritten;
        internal static int PlateHooked;
        internal static int SlotCallsRedirected;
        internal static int StyleCallsRedirected;

        private static MethodInfo doMk2;
        private static MethodInfo getEquipment;
        private static MethodInfo onEquip;
        private static MethodInfo onUnEquip;
        private static FieldInfo stateIndex;
        private static FieldInfo stateDef;
        private static PropertyInfo equipments;
        private static MemberInfo equipmentDefMember;
        private static Dictionary<object, object> byDef;

        public static void Apply(Harmony h, Assembly bubbets, Assembly ror2)
        {
            harmony = h;
            mod = bubbets;
            game = ror2;

            // These two are patched at once. An unknown type name gives null, which each method
            // reports before skipping.
            ApplySoles(h, bubbets.GetType(SolesName));
            ApplyPlate(h, bubbets.GetType(PlateName));

            try
            {
                EventInfo e = ror2.GetType("RoR2.Run")?.GetEvent("onRunStartGlobal", BindingFlags.Public | BindingFlags.Static);
                if (e == null) throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                // A static event takes a null target. Binding OnRunStart(object) to the event's
                // delegate type needs the event's argument to be a reference type.
                e.AddEventHandler(null, Delegate.CreateDelegate(e.EventHandlerType, typeof(BubbetsFix).GetMethod(nameof(OnRunStart), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogWarning("Bubbets fix: can't watch run starts, its Void Scrap, Broken Clock, Wildlife Camera and Slug fixes are not applied: " + ex.Message);
            }
        }

        private static HarmonyMethod M(string name)
        {
            return new HarmonyMethod(typeof(BubbetsFix).GetMethod(name, Any));
        }

        // --- Jellied Soles ------------------------------------------------------

        private static void ApplySoles(Harmony h, Type soles)
        {
            MethodInfo take = soles?.GetMethod("IlTakeDamage", Any);
            if (take == null) { CompatShieldPatcher.Log.LogWarning("Bubbets fix: JelliedSoles.IlTakeDamage not found (mod updated?), not applied"); return; }

            // SolesTranspiler sets this while Patch runs; it is reset so that a rewrite that fails
            // or throws leaves it false.
            SolesRewritten = false;
            try
            {
                h.Patch(take, transpiler: M(nameof(SolesTranspiler)));
            }
            catch (Exception e)
            {
                // The transpiler may have matched before the patch failed; the hook is then
                // switched off below.
                SolesRewritten = false;
                CompatShieldPatcher.Log.LogError("Bubbets fix: the Jellied Soles rewrite failed: " + e);
            }

            if (SolesRewritten)
            {
                CompatShieldPatcher.Log.LogInfo("Bubbets Items: Jellied Soles' damage hook now fits game 1.5.0, so it no longer breaks every later damage hook");
                return;
            }

            // The hook isn't the expected shape: switch it off instead.
            try
            {
                // A prefix returning false skips IlTakeDamage, so it never edits TakeDamage.
                h.Patch(take, prefix: M(nameof(SkipPrefix)));
                CompatShieldPatcher.Log.LogWarning("Bubbets fix: Jellied Soles' damage hook isn't the expected shape (mod updated?), not applied; the hook is switched off so it can't break other damage hooks");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Bubbets fix: couldn't switch off Jellied Soles' damage hook: " + e);
            }
        }

        private static bool SkipPrefix()
        {
            return false;
        }

        private static IEnumerable<CodeInstruction> SolesTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            if (RewriteSoles(code)) SolesRewritten = true;
            return code;
        }

        /// <summary>
        /// Rewrites the hook's IL in place; returns whether the pattern was there.
        /// </summary>
        internal static bool RewriteSoles(List<CodeInstruction> code)
        {
            int ldarg = FindCecilOpCode(code, "Ldarg_0");
            int ld = FindCecilOpCode(code, "Ldloc");
            int dup = FindCecilOpCode(code, "Dup");
            int st = FindCecilOpCode(code, "Stloc");
            // With ldarg at least 13, gotoNext - 9 (ldarg - 12) stays at 1 or more and ld - 1 stays in
            // range. The last two checks keep code[st + 2] and code[ld + 3] in range. A -1 from
            // FindCecilOpCode always fails one of these checks. Every check runs before the first
            // edit, so a false result leaves the IL untouched.
            if (ldarg < 13 || ld < ldarg || dup < ld || st < dup || st + 2 >= code.Count || ld + 3 >= code.Count) return false;

            // The GotoNext call before the Ldarg_0 emit, followed by a Pop.
            int gotoNext = ldarg - 3;
            // E.g. ldarg = 20: the GotoNext call is at 17, its Pop at 18, and the MoveType and
            // predicate-array loads at 8, 9 and 10.
            if (!IsCallNamed(code[gotoNext], "GotoNext") || code[gotoNext + 1].opcode != OpCodes.Pop) return false;
            // Its MoveType.After (2), then a predicate array of one: 1, newarr.
            if (!LoadsInt(code[gotoNext - 9], 2) || !LoadsInt(code[gotoNext - 8], 1) || code[gotoNext - 7].opcode != OpCodes.Newarr) return false;
            // The Ldloc and Stloc emits.
            if (!IsCallNamed(code[ld + 2], "Emit") || code[ld + 3].opcode != OpCodes.Pop) return false;
            if (!IsCallNamed(code[st + 2], "Emit")) return false;

            // Cecil's Nop is a static field, so the Dup load can point at it without changing
            // opcode or shifting any index.
            FieldInfo nop = typeof(Mono.Cecil.Cil.OpCodes).GetField("Nop", BindingFlags.Public | BindingFlags.Static);
            if (nop == null) return false;

            // A copy of the Ldloc emit, with the Stloc's op in its third place.
            var body = new List<CodeInstruction>();
            // Five instructions, from ld - 1 through the Pop after its Emit. They are new
            // CodeInstruction objects, so edits to body leave the originals alone, and labels on
            // the originals are not carried over.
            for (int i = ld - 1; i <= ld + 3; i++)
            {
                body.Add(new CodeInstruction(code[i].opcode, code[i].operand));
            }
            // body[1] still loads Cecil's Ldloc op; body[2] becomes the instruction that follows
            // the Stloc load instead of the one that follows the Ldloc load.
            body[2] = new CodeInstruction(code[st + 1].opcode, code[st + 1].operand); // Stloc
            // The move becomes MoveType.AfterLabel (1): the emits go before the matched
            // instruction and take over the branches to it.
            code[gotoNext - 9].opcode = OpCodes.Ldc_I4_1;
            // The instruction is edited in place rather than replaced, so any labels on it stay
            // with it.
            code[gotoNext - 9].operand = null;
            // Nop is emitted in place of Dup.
            code[dup].operand = nop;

            // The insert comes after every edit made by index. dup lies after ldarg - 1 and would
            // move five places if the copy went in first. E.g. ldarg = 20 puts the copy at 19 to 23
            // and moves the old Ldarg_0 load to 25.
            code.InsertRange(ldarg - 1, body);
            return true;
        }

        /// <summary>
        /// The index of the only load of Mono.Cecil's OpCodes field of that name, or -1 if there
        /// is none or more than one.
        /// </summary>
        private static int FindCecilOpCode(List<CodeInstruction> code, string name)
        {
            int found = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldsfld || !(code[i].operand is FieldInfo f)) continue;
                if (f.DeclaringType != typeof(Mono.Cecil.Cil.OpCodes) || f.Name != name) continue;
                if (found >= 0) return -1; // ambiguous: not the expected shape
                found = i;
            }
            return found;
        }

        private static bool IsCallNamed(CodeInstruction ci, string name)
        {
            return (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt)
                && ci.operand is MethodBase m && m.Name == name;
        }

        private static bool LoadsInt(CodeInstruction ci, int value)
        {
            if (ci.opcode == OpCodes.Ldc_I4_0) return value == 0;
            if (ci.opcode == OpCodes.Ldc_I4_1) return value == 1;
            if (ci.opcode == OpCodes.Ldc_I4_2) return value == 2;
            // Ldc_I4_S carries an sbyte and Ldc_I4 an int; Convert.ToInt32 reads either. Other
            // short forms such as Ldc_I4_3 never match.
            if (ci.opcode == OpCodes.Ldc_I4 || ci.opcode == OpCodes.Ldc_I4_S)
                return ci.operand != null && Convert.ToInt32(ci.operand) == value;
            return false;
        }

        // --- Repulsion Plate Mk2 --------------------------------------------------

        private static void ApplyPlate(Harmony h, Type plate)
        {
            try
            {
                MethodInfo target = plate?.GetMethod("TakeDamageHook", Any);
                doMk2 = plate?.GetMethod("DoMk2ArmorPlates", Any);
                if (target == null || doMk2 == null || !doMk2.IsStatic || doMk2.ReturnType != typeof(float)) { CompatShieldPatcher.Log.LogWarning("Bubbets fix: RepulsionPlateMk2 hook not found (mod updated?), not applied"); return; }

                h.Patch(target, prefix: M(nameof(PlatePrefix)));
                CompatShieldPatcher.Log.LogInfo("Bubbets Items: Repulsion Plate Mk2 now reduces the real incoming damage on game 1.5.0");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Bubbets fix: the Repulsion Plate Mk2 re-aim failed: " + e);
            }
        }

        private static bool IsCall(Mono.Cecil.Cil.Instruction i, string type, string name)
        {
            return (i.OpCode == Mono.Cecil.Cil.OpCodes.Call || i.OpCode == Mono.Cecil.Cil.OpCodes.Callvirt)
                && i.Operand is Mono.Cecil.MethodReference m && m.Name == name && m.DeclaringType.FullName == type;
        }

        private static bool IsFloatMax(Mono.Cecil.Cil.Instruction i)
        {
            return IsCall(i, "UnityEngine.Mathf", "Max") && ((Mono.Cecil.MethodReference)i.Operand).ReturnType.FullName == "System.Single";
        }

        /// <summary>
        /// Runs instead of the mod's IL hook: after the armor read and the two float
        /// Mathf.Max calls that follow it, the value is handed to DoMk2ArmorPlates. If that
        /// shape isn't found, the mod's own hook runs unchanged.
        /// </summary>
        private static bool PlatePrefix(MonoMod.Cil.ILContext il)
        {
            // Harmony fills il by parameter name, so this prefix only binds if the mod's hook
            // calls its ILContext parameter il.
            try
            {
                var c = new MonoMod.Cil.ILCursor(il);
                if (c.TryGotoNext(MonoMod.Cil.MoveType.After, x => IsCall(x, "RoR2.CharacterBody", "get_armor")) &&
                    c.TryGotoNext(MonoMod.Cil.MoveType.After, IsFloatMax) &&
                    c.TryGotoNext(MonoMod.Cil.MoveType.After, IsFloatMax))
                {
                    // The call takes the float left by the second Max plus the Ldarg_0 value, and
                    // must leave one float. That is why DoMk2ArmorPlates has to be static and
                    // return float.
                    c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
                    c.Emit(Mono.Cecil.Cil.OpCodes.Call, doMk2);
                    PlateHooked++;
                    // False keeps the mod's own hook from also editing the same IL. PlateHooked
                    // counts each time the hook was applied.
                    return false;
                }
                Once("plate", "Bubbets fix: Repulsion Plate Mk2's damage line isn't the expected shape (game updated?); its own hook runs unchanged");
            }
            catch (Exception e) { Once("plate", "Bubbets fix: the Repulsion Plate Mk2 hook failed: " + e.Message); }
            // Every failure ends here, so the mod's hook runs as before; Once logs only the first
            // warning.
            return true;
        }

        private static readonly HashSet<string> logged = new HashSet<string>();

        private static void Once(string key, string message)
        {
            if (logged.Add(key)) CompatShieldPatcher.Log.LogWarning(message);
        }

        // --- Void Scrap + equipment swap ---------------------------------------

        private static void OnRunStart(object run)
        {
            // The handler stays subscribed, but the repairs run only on the first run start. Try
            // keeps one failed repair from stopping the others.
            if (done) return;
            done = true;
            Try("Void Scrap", () => ApplyVoidScrap(harmony, mod.GetType(ScrapName), game.GetType("RoR2.CostTypeCatalog")));
            Try("equipment swap", () => ApplyEquipSwap(harmony, mod.GetType(EquipmentName), game.GetType("RoR2.Inventory")));
            Try("Broken Clock", () => ApplySlotSet(harmony, mod.GetType(EquipmentName), game.GetType("RoR2.Inventory"), game.GetType("RoR2.EquipmentSlot"), game.GetType("RoR2.EquipmentLocation")));
            Try("Slug health bar", () => ApplyBars(harmony, mod.GetType(BarDataName), mod.GetType(SlugDataName)));
        }

        private static void Try(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { CompatShieldPatcher.Log.LogError("Bubbets fix: the " + what + " repair failed: " + e); }
        }

        internal static bool ApplyVoidScrap(Harmony h, Type scrap, Type catalog)
        {
            MethodInfo prefix = scrap?.GetMethod("PrefixItemPayCost", Any);
            // Matched by name prefix, with static and two parameters; the first match wins.
            MethodInfo target = catalog?.GetMethods(Any).FirstOrDefault(m => m.IsStatic && m.Name.StartsWith("<Init>g__PayCostItems|") && m.GetParameters().Length == 2);
            if (prefix == null || target == null) { CompatShieldPatcher.Log.LogWarning("Bubbets fix: Void Scrap's prefix or the game's PayCostItems not found (mod or game updated?), not applied"); return false; }

            // Don't add it twice.
            var patches = Harmony.GetPatchInfo(target);
            // GetPatchInfo is null for an unpatched method. Only this exact prefix counts as
            // already attached.
            if (patches != null && patches.Prefixes.Any(p => p.PatchMethod == prefix)) return true;

            h.Patch(target, prefix: new HarmonyMethod(prefix));
            CompatShieldPatcher.Log.LogInfo("Bubbets Items: Void Scrap is spent at printers again (its target was renamed in 1.5.0)");
            return true;
        }

        private static object Read(MemberInfo member, object from)
        {
            return member is FieldInfo f ? f.GetValue(from) : ((PropertyInfo)member).GetValue(from, null);
        }

        private static MemberInfo Member(Type t, string name)
        {
            return (MemberInfo)t?.GetField(name, Any)
                ?? (MemberInfo)t?.GetProperty(name, Any);
        }

        internal static bool ApplyEquipSwap(Harmony h, Type equipmentBase, Type inventory)
        {
            // An unknown inventory type leaves every lookup below null, so the check fails.
            MethodInfo[] all = inventory?.GetMethods(Any) ?? new MethodInfo[0];
            MethodInfo setState = all.FirstOrDefault(m => m.Name == "SetEquipmentInternal" && m.GetParameters().Length == 2
                && m.GetParameters().All(p => p.ParameterType.IsByRef));
            Type state = setState?.GetParameters()[0].ParameterType.GetElementType();
            Type location = setState?.GetParameters()[1].ParameterType.GetElementType();
            getEquipment = all.FirstOrDefault(m => m.Name == "GetEquipment" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == location);
            stateIndex = state?.GetField("equipmentIndex", Any);
            stateDef = state?.GetField("equipmentDef", Any);
            equipments = equipmentBase?.GetProperty("Equipments", Any);
            equipmentDefMember = Member(equipmentBase, "EquipmentDef");
            onEquip = equipmentBase?.GetMethod("OnEquip", Any);
            onUnEquip = equipmentBase?.GetMethod("OnUnEquip", Any);
            if (setState == null || getEquipment == null || getEquipment.ReturnType != state
                || stateIndex == null || stateDef == null || equipments == null || equipmentDefMember == null || onEquip == null || onUnEquip == null)
            { CompatShieldPatcher.Log.LogWarning("Bubbets fix: equipment members not found (mod or game updated?), Broken Clock and Wildlife Camera won't set up; not applied"); return false; }

            // Cleared so that the next Lookup rebuilds from the current Equipments list.
            byDef = null;
            h.Patch(setState, prefix: new HarmonyMethod(typeof(BubbetsFix).GetMethod(nameof(EquipSwapPrefix), Any)));
            // The mod's own swap prefix on the three-argument overload is taken off.
            MethodInfo dead = equipmentBase.GetMethod("OnEquipmentSwap", Any);
            MethodInfo targetWrapper = all.FirstOrDefault(m => m.Name == "SetEquipmentInternal" && m.GetParameters().Length == 3);
            // Unpatched only when that prefix is actually attached to the three-argument overload.
            if (targetWrapper != null && dead != null
                && Harmony.GetPatchInfo(targetWrapper)?.Prefixes.Any(p => p.PatchMethod == dead) is true)
                h.Unpatch(targetWrapper, dead);

            CompatShieldPatcher.Log.LogInfo("Bubbets Items: equipment pickups reach Broken Clock and Wildlife Camera again");
            return true;
        }

        private static object Lookup(object def)
        {
            if (def == null) return null;
            // Built once, on first use, from the mod's Equipments list, and kept until
            // ApplyEquipSwap clears it. Equipment added to the list afterwards isn't found. Null
            // defs are skipped, and a repeated def keeps the last entry.
            if (byDef == null)
            {
                var table = new Dictionary<object, object>();
                foreach (object equipment in (System.Collections.IEnumerable)equipments.GetValue(null, null))
                {
                    object key = Read(equipmentDefMember, equipment);
                    if (key != null) table[key] = equipment;
                }
                byDef = table;
            }
            return byDef.TryGetValue(def, out object found) ? found : null;
        }

        private static void EquipSwapPrefix(object __instance, object[] __args)
        {
            try
            {
                object incoming = __args[0];
                // This prefix runs before the set. So getEquipment returns what the location holds
                // now (kept in current), and __args[0] is the state about to be written (kept in
                // incoming).
                object current = getEquipment.Invoke(__instance, new[] { __args[1] });
                // Same equipmentIndex is not a swap, and neither OnUnEquip nor OnEquip runs.
                if (Convert.ToInt32(stateIndex.GetValue(current)) == Convert.ToInt32(stateIndex.GetValue(incoming))) return;

                // The outgoing equipment is unequipped before the incoming one is equipped. An
                // empty or unknown def gives null and skips its call.
                object old = Lookup(stateDef.GetValue(current));
                object @new = Lookup(stateDef.GetValue(incoming));
                if (old != null) Call(onUnEquip, old, __instance, current);
                if (@new != null) Call(onEquip, @new, __instance, incoming);
            }
            catch (Exception e) { Once("equip", "Bubbets fix: an equipment swap failed: " + e); }
        }

        private static void Call(MethodInfo method, object target, object inventory, object state)
        {
            try { method.Invoke(target, new[] { inventory, state }); }
            catch (Exception e) { Once("equip-" + method.Name, "Bubbets fix: " + method.Name + " threw: " + (e.InnerException ?? e)); }
        }

        // --- Broken Clock + Wildlife Camera: equipment-slot set selection -------

        private static MethodInfo trySetLocation;
        private static FieldInfo slotInventory, locationSlot, locationSet;
        private static Type locationType, equipSlotType;

        internal static bool ApplySlotSet(Harmony h, Type equipmentBase, Type inventory, Type equipmentSlot, Type location)
        {
            trySetLocation = inventory?.GetMethods(Any).FirstOrDefault(m => m.Name == "TrySetActiveEquipmentLocation" && m.GetParameters().Length == 1);
            slotInventory = equipmentSlot?.GetField("inventory", Any);
            locationSlot = location?.GetField("slot", Any);
            locationSet = location?.GetField("set", Any);
            locationType = location;
            equipSlotType = equipmentSlot;
            List<MethodInfo> callers = equipmentBase?.GetMethods(Any).Where(m => m.Name == "CmdSetEquipmentSlotAndSet" || m.Name == "CmdExecuteEquipmentSlotAndSet"
                || (m.Name == "SetEquipmentSlotAndSet" && m.GetParameters().Length == 1)).ToList();
            // Exactly three callers must match: the two Cmd methods and the one-argument
            // SetEquipmentSlotAndSet.
            if (trySetLocation == null || slotInventory == null || locationSlot == null || locationSet == null || callers == null || callers.Count != 3)
            { CompatShieldPatcher.Log.LogWarning("Bubbets fix: equipment-slot members not found (mod or game updated?), Broken Clock's rewind will error when it ends; not applied"); return false; }

            // Transpilers run inside each Patch call, so after the loop the counter holds the
            // total over all three callers.
            SlotCallsRedirected = 0;
            foreach (MethodInfo caller in callers)
            {
                h.Patch(caller, transpiler: M(nameof(SlotSetTranspiler)));
            }
            if (SlotCallsRedirected == 3)
            {
                CompatShieldPatcher.Log.LogInfo("Bubbets Items: Broken Clock's rewind finishes through game 1.5.0's equipment slots");
            }
            else
            {
                CompatShieldPatcher.Log.LogWarning("Bubbets fix: redirected " + SlotCallsRedirected + " of 3 equipment-slot calls (maybe a newer mod); the others still error");
            }
            return SlotCallsRedirected == 3;
        }

        /// <summary>
        /// Points the three-argument SetEquipmentSlotAndSet calls at SetSlotAndSet, casting its
        /// result back to the equipment slot's type.
        /// </summary>
        private static IEnumerable<CodeInstruction> SlotSetTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            for (int i = 0; i < code.Count; i++)
            {
                if (IsCallNamed(code[i], "SetEquipmentSlotAndSet") && ((MethodBase)code[i].operand).GetParameters().Length == 3)
                {
                    // The replacement is static, so it is called with Call, not Callvirt.
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = typeof(BubbetsFix).GetMethod(nameof(SetSlotAndSet), Any);
                    // SetSlotAndSet takes the same three stack values but returns object, so the
                    // cast restores the slot type that the following IL expects. The i++ below
                    // steps over the cast.
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Castclass, equipSlotType));
                    SlotCallsRedirected++;
                    i++;
                }
            }
            return code;
        }

        /// <summary>
        /// Selects the slot and set through the slot's inventory's TrySetActiveEquipmentLocation,
        /// with negative values taken as 0, and returns the equipment slot it was given.
        /// </summary>
        public static object SetSlotAndSet(object equipSlot, short slot, short set)
        {
            try
            {
                // A destroyed Unity object compares equal to null.
                if (slotInventory.GetValue(equipSlot) is UnityEngine.Object obj && obj != null)
                {
                    // For a struct location, CreateInstance returns a box. The SetValue calls
                    // write into that box, and the same box is passed to Invoke, so no write is
                    // lost to a copy.
                    object loc = Activator.CreateInstance(locationType);
                    // Negative values become 0 before the uint cast: slot = -1 gives 0, not
                    // 4294967295.
                    locationSlot.SetValue(loc, (uint)Math.Max(slot, (short)0));
                    locationSet.SetValue(loc, (uint)Math.Max(set, (short)0));
                    trySetLocation.Invoke(obj, new[] { loc });
                }
            }
            catch (Exception e) { Once("slot", "Bubbets fix: selecting an equipment slot failed: " + (e.InnerException ?? e)); }
            // Returned even on failure, so the cast after the call always receives the slot.
            return equipSlot;
        }

        // --- Slug (Eternal Slug) health bar ------------------------------------

        private static Type barStyleType, slugType;
        private static MethodInfo getStyle;
        private static FieldInfo barField, barrierStyle, lowHealthStyle, sizeDelta;
        private static PropertyInfo styleProperty;

        internal static bool ApplyBars(Harmony h, Type barData, Type slug)
        {
            MethodInfo update = barData?.GetMethod("UpdateInfo", Any);
            getStyle = barData?.GetMethod("GetStyle", Any);
            barField = barData?.GetField("Bar", Any);
            styleProperty = barField?.FieldType.GetProperty("style", Any);
            Type hb = styleProperty?.PropertyType;
            barrierStyle = hb?.GetField("barrierBarStyle", Any);
            lowHealthStyle = hb?.GetField("lowHealthOverStyle", Any);
            barStyleType = getStyle?.ReturnType;
            sizeDelta = barStyleType?.GetField("sizeDelta", Any);
            slugType = slug;
            if (update == null || getStyle == null || slug == null || barrierStyle == null || lowHealthStyle == null || sizeDelta == null)
            { CompatShieldPatcher.Log.LogWarning("Bubbets fix: health-bar members not found (mod or game updated?), Slug's bar will error; not applied"); return false; }

            StyleCallsRedirected = 0;
            h.Patch(update, transpiler: M(nameof(StyleTranspiler)));
            if (StyleCallsRedirected == 1)
            {
                CompatShieldPatcher.Log.LogInfo("Bubbets Items: the Slug health bar reads game 1.5.0's HealthBar.style");
            }
            else
            {
                CompatShieldPatcher.Log.LogWarning("Bubbets fix: redirected " + StyleCallsRedirected + " of 1 health-bar style calls (maybe a newer mod)");
            }
            return StyleCallsRedirected == 1;
        }

        private static IEnumerable<CodeInstruction> StyleTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            for (int i = 0; i < code.Count; i++)
            {
                // Only GetStyle calls declared on BarData are swapped. StyleRouter takes only the
                // receiver, so this relies on GetStyle taking no arguments.
                if (IsCallNamed(code[i], "GetStyle") && ((MethodBase)code[i].operand).DeclaringType == getStyle.DeclaringType)
                {
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = typeof(BubbetsFix).GetMethod(nameof(StyleRouter), Any);
                    // Unbox_Any turns the object back into the style type; for a reference type it
                    // acts as a cast.
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Unbox_Any, barStyleType));
                    StyleCallsRedirected++;
                    i++;
                }
            }
            return code;
        }

        public static object StyleRouter(object barData)
        {
            try
            {
                // Invoke dispatches virtually, so other BarData subclasses keep their own
                // GetStyle; only the Slug's data is answered here.
                return barData.GetType() == slugType ? SlugStyle(barData) : getStyle.Invoke(barData, null);
            }
            catch (Exception e)
            {
                Once("style", "Bubbets fix: reading a health-bar style failed: " + (e.InnerException ?? e));
                // A default instance, never null, so the Unbox_Any after the call still gets a
                // value of the style type.
                return Activator.CreateInstance(barStyleType);
            }
        }

        /// <summary>
        /// The Slug bar's style: the vanilla bar's barrier style with the sizeDelta of its
        /// low-health over style.
        /// </summary>
        private static object SlugStyle(object data)
        {
            // A missing or destroyed bar gives a default style.
            if (!(barField.GetValue(data) is UnityEngine.Object bar) || bar == null) return Activator.CreateInstance(barStyleType);

            object vanilla = styleProperty.GetValue(bar, null);
            object style = barrierStyle.GetValue(vanilla);
            // When the style is a struct, GetValue returns a boxed copy, so this write changes
            // only the returned style, not the vanilla bar's.
            sizeDelta.SetValue(style, sizeDelta.GetValue(lowHealthStyle.GetValue(vanilla)));
            return style;
        }
    }
}
