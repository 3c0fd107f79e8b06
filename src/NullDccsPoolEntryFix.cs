/*
 * Removes pool entries whose dccs is missing or destroyed from ClassicStageInfo's interactable
 * pool, and logs what it took out. Apply saves the Harmony instance and game assembly. At the
 * first run start, OnRunStart uses them to install three hooks: a postfix on
 * ClassicStageInfo.Awake, a prefix on SetInteractableDCCSP, and a prefix on the variant's
 * SwapCSIValuesWithSelf. Each hook passes the pool it is about to use to Clean, which rebuilds
 * only the entry arrays that held bad entries. PatchPools must set poolField before PatchSwaps
 * reads its type, and the hooks read poolField and variantPoolField later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CompatShield
{
    /// <summary>
    /// Removes entries whose dccs reference is missing or destroyed from ClassicStageInfo's interactable pool before anything reads it.
    /// </summary>
    public static class NullDccsPoolEntryFix
    {
        // The game's patched members are not all public.
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Entry-array fields of a pool category. PatchPools refuses to patch unless all three hold
        /// elements with a dccs field, while Clean simply skips any it cannot read.
        /// </summary>
        static readonly string[] EntryLists = { "alwaysIncluded", "includedIfConditionsMet", "includedIfNoConditionsMet" };

        // Entries removed across the process.
        internal static int Total
        {
            get { return total; }
        }

        /// <summary>
        /// Running sum of Clean's removals; only ResetForTest lowers it.
        /// </summary>
        static int total;
        /// <summary>
        /// Makes OnRunStart patch at most once per process, whether or not patching succeeded.
        /// </summary>
        static bool patched;
        /// <summary>
        /// Shared by all three hooks, so only the first cleaning failure of the process is logged.
        /// </summary>
        static bool failed;
        static Harmony patcher;
        static Assembly game;
        static FieldInfo poolField;
        static FieldInfo variantPoolField;

        // A destroyed Unity object still reads as a non-null reference, so tests can replace these.
        internal static Func<object, bool> Alive = delegate (object o)
        {
            UnityEngine.Object unity = o as UnityEngine.Object;
            // Unity's overloaded != is false for a destroyed object, so a destroyed
            // ScriptableObject counts as dead; non-Unity values only need to be non-null.
            return (object)unity != null ? unity != null : o != null;
        };

        internal static Func<object, string> NameOf = delegate (object o)
        {
            UnityEngine.Object unity = o as UnityEngine.Object;
            if ((object)unity == null)
            {
                return o != null ? o.ToString() : null;
            }
            // A null input gives null, which Describe turns into "none"; a live reference to a
            // destroyed object gives "destroyed".
            return unity != null ? unity.name : "destroyed";
        };

        internal static Func<object, string> SceneOf = delegate (object o)
        {
            Component component = o as Component;
            // Only a Component belongs to a scene, so any other owner, or null, is reported as
            // unknown.
            return (object)component != null ? component.gameObject.scene.name : "unknown scene";
        };

        public static void Apply(Harmony h, Assembly ror2)
        {
            try
            {
                patcher = h;
                game = ror2;
                // Patching waits for the first run start, using the Harmony instance and assembly
                // saved here.
                EventInfo onRunStart = ror2.GetType("RoR2.Run")?.GetEvent("onRunStartGlobal", BindingFlags.Public | BindingFlags.Static);
                if (onRunStart == null)
                {
                    throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                }
                // The handler is static, so the target is null; CreateDelegate throws if
                // OnRunStart does not fit the event's handler type, and the catch turns that into
                // a warning.
                onRunStart.AddEventHandler(null,
                    Delegate.CreateDelegate(onRunStart.EventHandlerType, typeof(NullDccsPoolEntryFix).GetMethod("OnRunStart", BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Null dccs fix: can't watch run starts, not applied: " + e.Message);
            }
        }

        static void OnRunStart(object run)
        {
            if (patched)
            {
                return;
            }
            // Set before patching, so a failed attempt is not retried on later runs.
            patched = true;
            try
            {
                // A missing type gives null here, which PatchPools rejects with its shape warning.
                PatchPools(patcher, game.GetType("RoR2.ClassicStageInfo"));
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Null dccs fix: can't patch ClassicStageInfo, not applied: " + e.Message);
            }
        }

        /// <summary>
        /// Patches the three places ClassicStageInfo gets a DccsPool.
        /// </summary>
        internal static bool PatchPools(Harmony h, Type stage)
        {
            poolField = stage != null
                ? stage.GetField("interactableDccsPool", Any)
                : null;
            MethodInfo awake = stage?.GetMethod("Awake", Any, null, Type.EmptyTypes, null);
            // GetElementType is null unless poolCategories is an array, which makes the shape
            // check fail.
            Type category = poolField?.FieldType
                .GetField("poolCategories", Any)?.FieldType.GetElementType();
            // Needs an instance Awake with no parameters, and each entry list must be an array
            // whose element type has a dccs field.
            if (awake == null || awake.IsStatic || category == null
                || EntryLists.Any(n => category.GetField(n, Any)?.FieldType.GetElementType()?.GetField("dccs", Any) == null))
            {
                CompatShieldPatcher.Log.LogWarning("Null dccs fix: ClassicStageInfo or DccsPool is not the expected shape (game updated?), not applied");
                return false;
            }
            // A postfix, so Clean sees the pool that Awake leaves in the field.
            h.Patch(awake, postfix: new HarmonyMethod(typeof(NullDccsPoolEntryFix), "AwakePostfix"));
            // The swap hooks are optional: their failures only warn, and PatchPools still returns
            // true.
            PatchSwaps(h, stage);
            CompatShieldPatcher.Log.LogInfo("Null dccs fix: interactable pool entries with no dccs are removed before anything walks the pool");
            return true;
        }

        static void PatchSwaps(Harmony h, Type stage)
        {
            try
            {
                // Only an overload taking exactly one argument of the pool field's type qualifies.
                MethodInfo setter = stage.GetMethod("SetInteractableDCCSP", Any, null, new Type[] { poolField.FieldType }, null);
                if (setter == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Null dccs fix: ClassicStageInfo.SetInteractableDCCSP not found, a pool swapped in later isn't covered");
                }
                else
                {
                    // A prefix, so the incoming pool is cleaned in place before the setter stores
                    // it; the pool object itself is not replaced.
                    h.Patch(setter, prefix: new HarmonyMethod(typeof(NullDccsPoolEntryFix), "SwapPrefix"));
                }
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Null dccs fix: can't patch SetInteractableDCCSP, a pool swapped in later isn't covered: " + e.Message);
            }
            try
            {
                // The variant type's name is the stage's full name plus "Variation", for example
                // RoR2.ClassicStageInfoVariation.
                Type variation = stage.Assembly.GetType(stage.FullName + "Variation");
                variantPoolField = variation?.GetField("interactableDccsPool", Any);
                MethodInfo swap = variation?.GetMethod("SwapCSIValuesWithSelf", Any, null, Type.EmptyTypes, null);
                // The variant's pool field must share the stage's pool type, so Clean treats both
                // pools the same way.
                if (swap == null || swap.IsStatic || variantPoolField?.FieldType != poolField.FieldType)
                {
                    CompatShieldPatcher.Log.LogWarning("Null dccs fix: ClassicStageInfoVariation is not the expected shape (game updated?), a stage variant's pool may not be covered");
                }
                else
                {
                    h.Patch(swap, prefix: new HarmonyMethod(typeof(NullDccsPoolEntryFix), "VariantPrefix"));
                }
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Null dccs fix: can't patch SwapCSIValuesWithSelf, a stage variant's pool may not be covered: " + e.Message);
            }
        }

        // It must never be what stops the game from building a pool at all, so any failure is only logged, once.
        static void AwakePostfix(object __instance)
        {
            try
            {
                // Any exception, such as from a null poolField or a pool that does not fit, goes
                // to WarnOnce and never back into Awake.
                Clean(poolField.GetValue(__instance), __instance, "Awake");
            }
            catch (Exception e)
            {
                WarnOnce(e);
            }
        }

        static void SwapPrefix(object __instance, object[] __args)
        {
            try
            {
                // The argument is the pool about to be set; cleaning it before the original runs
                // means the stored pool is already clean.
                Clean(__args[0], __instance, "SetInteractableDCCSP");
            }
            catch (Exception e)
            {
                WarnOnce(e);
            }
        }

        static void VariantPrefix(object __instance)
        {
            try
            {
                Clean(variantPoolField.GetValue(__instance), __instance, "SwapCSIValuesWithSelf");
            }
            catch (Exception e)
            {
                WarnOnce(e);
            }
        }

        static void WarnOnce(Exception e)
        {
            if (failed)
            {
                return;
            }
            failed = true;
            try
            {
                CompatShieldPatcher.Log.LogWarning("Null dccs fix: couldn't clean a pool: " + e.GetType().Name + ": " + e.Message);
            }
            catch
            {
                // Cannot even report that; nothing more to do.
            }
        }

        /// <summary>
        /// Rebuilds every entry list inside the pool's categories that holds an empty slot or a missing or
        /// destroyed dccs, with those entries dropped, and logs each one. Returns the number removed.
        /// </summary>
        internal static int Clean(object pool, object stageInfo, string foundAt)
        {
            // A null or destroyed pool changes nothing and counts nothing.
            if (!Alive(pool))
            {
                return 0;
            }
            Type poolType = pool.GetType();
            // A missing or non-array poolCategories field also yields 0 without logging.
            Array categories = poolType.GetField("poolCategories", Any)?.GetValue(pool) as Array;
            if (categories == null)
            {
                return 0;
            }
            List<string> removed = new List<string>();
            int count = 0;
            // The index i goes into the log because category names may repeat or be null.
            for (int i = 0; i < categories.Length; i++)
            {
                object category = categories.GetValue(i);
                if (category == null)
                {
                    continue;
                }
                Type categoryType = category.GetType();
                object categoryName = categoryType.GetField("name", Any)?.GetValue(category);
                foreach (string listName in EntryLists)
                {
                    FieldInfo listField = categoryType.GetField(listName, Any);
                    Array list = listField?.GetValue(category) as Array;
                    if (list == null)
                    {
                        continue;
                    }
                    Type entryType = list.GetType().GetElementType();
                    FieldInfo dccs = entryType.GetField("dccs", Any);
                    if (dccs == null)
                    {
                        continue;
                    }
                    List<object> kept = new List<object>(list.Length);
                    List<string> dropped = new List<string>();
                    foreach (object entry in list)
                    {
                        // An entry stays only if the slot is non-null and its dccs passes Alive;
                        // an empty slot and an empty or destroyed reference are all dropped.
                        if (entry != null && Alive(dccs.GetValue(entry)))
                        {
                            kept.Add(entry);
                        }
                        else
                        {
                            dropped.Add(Describe(entry));
                        }
                    }
                    // A list with nothing to drop keeps its original array object.
                    if (dropped.Count == 0)
                    {
                        continue;
                    }
                    // The replacement must have the field's own element type, because an object[]
                    // could not be stored in it. For example, 5 entries with 2 bad ones become a
                    // new typed array of 3 elements.
                    Array replacement = Array.CreateInstance(entryType, kept.Count);
                    kept.ToArray().CopyTo(replacement, 0);
                    // The field is replaced on the category object itself, so the change is seen
                    // by whoever holds this pool.
                    listField.SetValue(category, replacement);
                    count += dropped.Count;
                    removed.Add(string.Format("category \"{0}\" [{1}] {2}: {3} ({4})",
                        categoryName, i, listName, dropped.Count, string.Join(", ", dropped.ToArray())));
                }
            }
            if (count == 0)
            {
                return 0;
            }
            // Only a pool that actually lost entries adds to total and writes a line.
            total += count;
            // The line names the pool, its type, the scene of the owning stage info, and which
            // hook found it.
            CompatShieldPatcher.Log.LogInfo(string.Format("Null dccs fix: removed {0} pool {1} from {2} ({3}) on {4}, found at {5}: {6}",
                count, count == 1 ? "entry" : "entries", NameOf(pool), pool.GetType().Name, SceneOf(stageInfo), foundAt,
                string.Join("; ", removed.ToArray())));
            return count;
        }

        /// <summary>What a removed entry held, for the log line.</summary>
        static string Describe(object entry)
        {
            if (entry == null)
            {
                return "empty slot";
            }
            Type type = entry.GetType();
            object Read(string name)
            {
                return type.GetField(name, Any)?.GetValue(entry);
            }
            // Tells apart an empty dccs reference from a destroyed object; weight and
            // hasBeenSerialized are appended raw, and a missing field shows as blank.
            string what = (Read("dccs") == null ? "empty reference" : "destroyed object")
                + ", weight " + Read("weight") + ", serialized " + Read("hasBeenSerialized");
            Array expansions = Read("requiredExpansions") as Array;
            if (expansions != null && expansions.Length > 0)
            {
                List<string> names = new List<string>();
                foreach (object definition in expansions)
                {
                    // A null expansion gives null from NameOf, so it is written as "none".
                    names.Add(NameOf(definition) ?? "none");
                }
                what += ", expansions " + string.Join("+", names.ToArray());
            }
            return what;
        }

        /// <summary>Clears the count and the once-only flags, for tests.</summary>
        internal static void ResetForTest()
        {
            total = 0;
            // Only the counters and once-only flags are cleared; saved fields and installed
            // patches remain.
            patched = failed = false;
        }
    }
}
