/*
 * Rewrites Addressables keys that point at moved assets. A Harmony postfix on
 * AddressablesImpl.EvaluateKey sees each evaluated key. It looks at string keys under "RoR2/" that
 * are missing from the loaded catalogs and swaps in the catalog key with the same case-insensitive
 * file name. The index is built lazily, under a lock, the first time such a key is evaluated and
 * the catalogs already hold keys. Each decision is cached, and any exception switches the redirect
 * off for the rest of the session.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.SceneManagement;

namespace CompatShield
{
    // Some game assets were moved to new paths, so a RoR2 key that no longer exists in the
    // catalog is redirected to the one catalog key with the same file name. A file name that
    // appears in more than one place is never guessed at.
    public static class AssetRedirect
    {
        /// <summary>
        /// Every string key in the catalogs; it stays null until the index is built, and Postfix
        /// uses that null as its "not built yet" signal.
        /// </summary>
        private static HashSet<string> known;
        /// <summary>
        /// Maps a lowercased file name to its single "RoR2/" key, or to null when different keys
        /// share that file name.
        /// </summary>
        private static Dictionary<string, string> byFile;
        /// <summary>
        /// Holds the result for each missing key already looked up, including null, so a repeated
        /// miss costs one dictionary lookup.
        /// </summary>
        private static readonly Dictionary<string, string> decided = new Dictionary<string, string>();
        private static int logged;
        private static bool failed;
        private static readonly object gate = new object();

        public static void Apply(Harmony h, MethodInfo evaluateKey)
        {
            try
            {
                if (evaluateKey == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Asset redirect: AddressablesImpl.EvaluateKey not found, not applied");
                    return;
                }
                h.Patch(evaluateKey, postfix: new HarmonyMethod(typeof(AssetRedirect).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static)));
                CompatShieldPatcher.Log.LogInfo("Assets: moved game asset paths now load from their new location");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Asset redirect failed to apply: " + e);
            }
        }

        public static MethodInfo FindEvaluateKey()
        {
            // The null-conditional returns null when the type is absent, and Apply then only logs
            // a warning.
            return typeof(Addressables).Assembly.GetType("UnityEngine.AddressableAssets.AddressablesImpl")
                ?.GetMethod("EvaluateKey", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(object) }, null);
        }

        public static void BuildIndex(IEnumerable<object> keys)
        {
            HashSet<string> all = new HashSet<string>();
            Dictionary<string, string> files = new Dictionary<string, string>();
            foreach (object key in keys)
            {
                string s = key as string;
                if (s == null)
                {
                    continue;
                }
                all.Add(s);
                if (s.StartsWith("RoR2/", StringComparison.Ordinal))
                {
                    string file = s.Substring(s.LastIndexOf('/') + 1).ToLowerInvariant();
                    // For example, "RoR2/A/Foo.prefab" stores "foo.prefab" → itself, and a later
                    // "RoR2/B/foo.prefab" sets null. Any third key also finds null (null != s) and
                    // keeps it null, so an ambiguous name stays ambiguous. The same key seen twice
                    // keeps its value.
                    files[file] = files.TryGetValue(file, out string seen) && seen != s ? null : s;
                }
            }
            byFile = files;
            known = all;
            // Cached decisions were made against the previous index, so they are dropped.
            decided.Clear();
        }

        public static string Redirect(string key)
        {
            // Assumes the index is built. A null return means "leave the key as it is", both for
            // keys outside "RoR2/" and for keys the catalog has.
            if (key.StartsWith("RoR2/", StringComparison.Ordinal) == false || known.Contains(key))
            {
                return null;
            }
            string cached;
            if (decided.TryGetValue(key, out cached))
            {
                return cached;
            }
            string file = key.Substring(key.LastIndexOf('/') + 1).ToLowerInvariant();
            string target;
            byFile.TryGetValue(file, out target);
            decided[key] = target;
            if (target != null)
            {
                // Only the first 25 moves are logged: when logged was 24 the check passes, logged
                // becomes 25 and the suffix is added.
                if (logged++ < 25)
                {
                    CompatShieldPatcher.Log.LogInfo("Assets: '" + key + "' moved to '" + target + "'" + (logged == 25 ? " (further moves not logged)" : ""));
                }
            }
            return target;
        }

        private static void Postfix(ref object __result)
        {
            // Cheap filter before taking the lock, so non-string and non-RoR2 keys pass straight
            // through.
            if (failed || (__result as string) == null || (__result as string).StartsWith("RoR2/", StringComparison.Ordinal) == false)
            {
                return;
            }
            try
            {
                lock (gate)
                {
                    if (known == null)
                    {
                        List<object> keys = CatalogKeys();
                        // With no keys loaded yet, known stays null and a later call retries the
                        // index.
                        if (keys.Count == 0)
                        {
                            return;
                        }
                        BuildIndex(keys);
                        CompatShieldPatcher.Log.LogInfo("Assets: indexed " + known.Count + " catalog keys for the moved-asset redirect");
                    }
                    string redirected = Redirect((string)__result);
                    if (redirected != null)
                    {
                        __result = redirected;
                    }
                }
            }
            catch (Exception e)
            {
                // From now on every call returns at the first check, so a broken index fails once
                // rather than on every asset load.
                failed = true;
                CompatShieldPatcher.Log.LogError("Asset redirect stopped after an error: " + e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<object> CatalogKeys()
        {
            List<object> keys = new List<object>();
            foreach (IResourceLocator locator in Addressables.ResourceLocators)
            {
                keys.AddRange(locator.Keys);
            }
            return keys;
        }
    }
}
