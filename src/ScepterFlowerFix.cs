/*
 * Prevents a mod's flower pulse hook from working with an owner object that Unity has already
 * destroyed. Apply finds On_TreebotFlower2RootPulse by name and arity, takes the owner field of
 * the type of its second parameter, and patches in Prefix only once. Before each pulse, Prefix
 * sets that field to null when it holds a destroyed object. A shared flag switches the prefix off
 * for the rest of the session after its first failure.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CompatShield {
    // Ancient Scepter's REX flower keeps a reference to its owner. When the owner's body has
    // been destroyed, the reference is cleared before the root pulse runs, so the flower keeps
    // working instead of touching a destroyed object.
    public static class ScepterFlowerFix {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// A non-null value doubles as the marker that the patch is already installed.
        /// </summary>
        static FieldInfo ownerField;
        static int cleared;
        /// <summary>
        /// Once true, Prefix does nothing for the rest of the process.
        /// </summary>
        static bool failed;

        public static void Apply(Harmony h, Assembly asm) {
            try {
                var pulse = asm.GetType("AncientScepter.TreebotFlower2_2")?.GetMethods(Any)
                    .FirstOrDefault(m => m.Name == "On_TreebotFlower2RootPulse" && m.GetParameters().Length == 2);
                // Harmony binds Prefix's "self" argument by parameter name, so the second
                // parameter must be named self for it to receive the flower.
                var self = pulse?.GetParameters()[1];
                var owner = self != null && self.Name == "self" ? AccessTools.Field(self.ParameterType, "owner") : null;
                // The field must be an instance field of a UnityEngine.Object type, so that the
                // destroyed check applies to it.
                if (pulse == null || owner == null || owner.IsStatic || !typeof(UnityEngine.Object).IsAssignableFrom(owner.FieldType)) {
                    CompatShieldPatcher.Log.LogWarning("Ancient Scepter flower fix: On_TreebotFlower2RootPulse or the flower's owner field not found (mod updated?), not applied");
                    return;
                }
                // Checked only after validation, so a failed lookup still logs the not-found
                // warning instead of this one.
                if (ownerField != null) {
                    CompatShieldPatcher.Log.LogWarning("Ancient Scepter flower fix: already applied, skipped a second apply");
                    return;
                }
                ownerField = owner;
                h.Patch(pulse, new HarmonyMethod(typeof(ScepterFlowerFix).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
                CompatShieldPatcher.Log.LogInfo("Ancient Scepter: REX flowers keep working after their owner's body is gone");
            } catch (Exception e) {
                CompatShieldPatcher.Log.LogError("Ancient Scepter flower fix failed to apply: " + e);
            }
        }

        static void Prefix(object self) {
            if (failed || self == null) return;
            try {
                var owner = ownerField.GetValue(self);
                // A live owner or a plain null is left alone; only a reference to a destroyed
                // object is cleared.
                if (owner == null || !IsGone(owner)) return;
                ownerField.SetValue(self, null);
                if (cleared++ == 0) {
                    CompatShieldPatcher.Log.LogInfo("Ancient Scepter: a REX flower outlived its owner's body and keeps working (shown once)");
                }
            } catch (Exception e) {
                // Setting the flag stops the same error from being logged on every pulse.
                failed = true;
                CompatShieldPatcher.Log.LogError("Ancient Scepter flower fix: couldn't check a flower's owner, fix off for this session (logged once): " + e);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool IsGone(object o) => o is UnityEngine.Object u && !u;
    }
}
