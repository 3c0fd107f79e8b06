/*
 * Patches a loaded mod assembly through Harmony in two independent steps, each wrapped in its own
 * try/catch so one failing does not stop the other. The rename step finds the body-prefab builder
 * by signature, stores the BodyInfo name field in a static, and installs RenamePrefix, which reads
 * that static on every call. The re-emit step sets Original and Fixed first, because Harmony runs
 * RedirectTranspiler inside each Patch call and the transpiler reads both fields. It then resets
 * Redirected, lets both Patch calls add to it, and checks the total afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace CompatShield
{
    // Keeps the Shaman mod working on game 1.5.0.
    //
    // The game now ships its own AcolyteBody, so the Shaman's body of that name is
    // registered under another name to keep the loading screen from stalling.
    //
    // Game 1.5.0 also made CharacterModel.invisibilityCount a property. The Shaman's
    // Prefabs.SetupCharacterModel still stores it as a field, so that method is rebuilt
    // with the store going through the property's setter. Its call sites in
    // Prefabs.SetupCharacterModel and CharacterBase.InitializeCharacterModel are
    // redirected to the rebuilt copy.
    public static class ShamanModelFix
    {
        /// <summary>
        /// Covers every visibility and both instance and static members, so private members of the
        /// mod are found too.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static void Apply(Harmony h, Assembly shaman)
        {
            var type = shaman.GetType("ShamanMod.Modules.Prefabs");

            // With the type missing, an empty array lets each step log its own "not found" warning
            // instead of throwing here.
            var methods = type == null ? new MethodInfo[0] : type.GetMethods(Any);

            ApplyRename(h, methods);
            ApplyReEmit(h, shaman, methods);
        }

        // Bodies whose names clash with the game's own are renamed to Shaman<name>
        // before Prefabs.CreateBodyPrefab builds them.
        private static void ApplyRename(Harmony h, MethodInfo[] methods)
        {
            try
            {
                // The third parameter is matched by type name only, since that type is declared in
                // the mod and is not referenced here.
                var method = methods
                    .FirstOrDefault(m => m.Name == "CreateBodyPrefab" && m.GetParameters().Length == 3
                        && m.GetParameters()[0].ParameterType == typeof(string)
                        && m.GetParameters()[1].ParameterType == typeof(string)
                        && m.GetParameters()[2].ParameterType.Name == "BodyInfo");
                // Kept in a static field because RenamePrefix, called by Harmony, reads it there
                // on every call.
                bodyNameField = method == null ? null : method.GetParameters()[2].ParameterType.GetField("bodyName", Any);

                if (method == null || bodyNameField == null || bodyNameField.FieldType != typeof(string))
                {
                    CompatShieldPatcher.Log.LogWarning("Shaman model fix: Prefabs.CreateBodyPrefab(string, string, BodyInfo) or BodyInfo.bodyName not found (mod updated?); "
                        + "its 'AcolyteBody' will clash with the game's own Acolyte and stall the loading screen");
                    return;
                }

                // As a prefix, the rename happens before the original method reads the name.
                h.Patch(method, prefix: M("RenamePrefix"));
                CompatShieldPatcher.Log.LogInfo("Shaman: a summon body named like one of the game's own (AcolyteBody, new in 1.5.0) will be registered "
                    + "as Shaman<name> instead, so the body catalog no longer stalls the loading screen at 99%");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Shaman model fix: the body rename failed to apply: " + e);
            }
        }

        internal static MethodInfo Fixed;   // the rebuilt model setup, called in place of the mod's own
        internal static MethodInfo Original; // the method rebuilt above, the calls to which are redirected
        /// <summary>
        /// Number of call sites swapped by RedirectTranspiler; reset before the two Patch calls and
        /// checked after them.
        /// </summary>
        internal static int Redirected;

        private static void ApplyReEmit(Harmony h, Assembly shaman, MethodInfo[] methods)
        {
            try
            {
                // The two-parameter overload is the method rebuilt; the one-parameter overload is
                // one of its callers.
                Original = methods.FirstOrDefault(m => m.Name == "SetupCharacterModel" && m.GetParameters().Length == 2);
                var small = methods.FirstOrDefault(m => m.Name == "SetupCharacterModel" && m.GetParameters().Length == 1);
                var initialize = shaman.GetType("ShamanMod.Modules.Characters.CharacterBase")
                    ?.GetMethod("InitializeCharacterModel", Any);

                if (Original == null || small == null || initialize == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Shaman model fix: Prefabs.SetupCharacterModel or CharacterBase.InitializeCharacterModel not found (mod updated?), not applied");
                    return;
                }

                var setter = Type.GetType("RoR2.CharacterModel, RoR2")
                    ?.GetProperty("invisibilityCount", Any)?.GetSetMethod(true);
                // GetSetMethod(true) also returns a non-public setter; one parameter means it
                // takes just the value, which matches the instance and value already on the stack
                // at the replaced store.
                if (setter == null || setter.GetParameters().Length != 1)
                {
                    CompatShieldPatcher.Log.LogWarning("Shaman model fix: game has no CharacterModel.invisibilityCount property setter (game updated?), not applied");
                    return;
                }

                var path = shaman.Location;
                // Location is empty when an assembly was loaded from bytes. In that case the first
                // ShamanMod.dll found under the plugin folder is used.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    // AllDirectories also searches subfolders; if nothing is found, path is null
                    // and Build returns null with its missing-DLL reason.
                    path = Directory.GetFiles(Paths.PluginPath, "ShamanMod.dll", SearchOption.AllDirectories).FirstOrDefault();
                }

                string why;
                // Must be set before the Patch calls below, since Harmony runs the transpiler
                // during Patch and the transpiler reads Fixed.
                Fixed = FieldToPropertyReEmit.Build(Original, path, "RoR2.CharacterModel", "invisibilityCount", setter, out why);
                if (Fixed == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Shaman model fix: " + why + ", not applied");
                    return;
                }

                Redirected = 0;
                h.Patch(initialize, transpiler: M("RedirectTranspiler"));
                h.Patch(small, transpiler: M("RedirectTranspiler"));
                // The expected 2 assumes one call in each patched method; the count alone does not
                // show which method held the swapped calls.
                if (Redirected == 2)
                {
                    CompatShieldPatcher.Log.LogInfo("Shaman: its character-model setup now sets invisibilityCount through game 1.5.0's property, "
                        + "so the Shaman and its Acolytes load again");
                }
                else
                {
                    CompatShieldPatcher.Log.LogWarning("Shaman model fix: swapped " + Redirected + " of 2 SetupCharacterModel call sites (maybe a newer Shaman); the others still break");
                }
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Shaman model fix: the character-model re-emit failed to apply: " + e);
            }
        }

        private static HarmonyMethod M(string name)
        {
            // Finds this class's private static methods by name, so the names passed in must match
            // them exactly.
            return new HarmonyMethod(typeof(ShamanModelFix).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        }

        private static void RenamePrefix(object bodyInfo)
        {
            try
            {
                // bodyNameField is null when the rename step did not find the field, even though
                // the prefix is only installed after that check.
                if (bodyInfo == null || bodyNameField == null)
                {
                    return;
                }

                var name = bodyNameField.GetValue(bodyInfo) as string;
                // Only listed names change, case-sensitively: "AcolyteBody" becomes
                // "ShamanAcolyteBody", any other name passes through untouched.
                if (name == null || !ClashingBodies.Contains(name))
                {
                    return;
                }

                bodyNameField.SetValue(bodyInfo, "Shaman" + name);
                Renamed++;
                CompatShieldPatcher.Log.LogInfo("Shaman: registered its '" + name + "' as 'Shaman" + name + "' (the game has its own " + name + ")");
            }
            catch (Exception e)
            {
                // The prefix returns void, so after a caught failure the original method still
                // runs with the name unchanged.
                CompatShieldPatcher.Log.LogError("Shaman model fix: renaming a clashing body failed: " + e);
            }
        }

        internal static readonly HashSet<string> ClashingBodies = new HashSet<string> { "AcolyteBody" };
        internal static FieldInfo bodyNameField;
        internal static int Renamed;

        /// <summary>
        /// Used for both patched methods; it changes the CodeInstruction objects in place and
        /// returns the same list.
        /// </summary>
        private static IEnumerable<CodeInstruction> RedirectTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();

            // Without a rebuilt copy the method is returned as it was.
            if (Fixed == null || Original == null)
            {
                return list;
            }

            foreach (var instruction in list)
            {
                if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt)
                {
                    continue;
                }

                // The metadata token together with the module identifies the original method
                // regardless of which MethodInfo instance Harmony supplies for the operand.
                if (instruction.operand is MethodInfo called && called.MetadataToken == Original.MetadataToken && called.Module == Original.Module)
                {
                    // The copy is static with the instance as its first parameter, so the instance
                    // already pushed for a callvirt becomes that first argument under a plain
                    // call.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = Fixed;
                    Redirected++;
                }
            }

            return list;
        }
    }
}
