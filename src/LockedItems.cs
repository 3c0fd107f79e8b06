// Locked items: switch items and equipment off at the game's own config, by
// internal name. For each named rule the game's own On choice gets
// excludeByDefault = true, the game does the rest.
//
// Each choice of such a rule gets its tooltip name wrapped so it starts with a
// red `[CONFIG DISABLED] ` prefix followed by the choice's own name.
//
// RETEST: a game update can move any of these members.
namespace CompatShield;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;

public static class LockedItems
{
    /// <summary>
    /// NameOf also uses this exact text to detect titles that are already labelled.
    /// </summary>
    public const string Prefix = "<color=#FF0000>[CONFIG DISABLED] </color>";

    // the bindings every member here has (static too, for the callback fields)
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    internal static HashSet<string> Wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static Func<bool> Ready;
    internal static Func<IEnumerable> Rules;
    internal static Action Unsubscribe;
    // each wrapped choice's original tooltip name callback
    private static readonly Dictionary<object, Delegate> Originals = new Dictionary<object, Delegate>();
    internal static bool Done;
    internal static int Ticks;

    // each comma separated entry is an item or equipment's internal globalName
    // (namespace prefix is optional)
    internal static HashSet<string> Parse(string list)
    {
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string e in (list ?? "").Split(','))
        {
            string n = e.Trim();
            // For example, " items.Hoof ,Equipment.Fruit,," gives {Hoof, Fruit}; empty entries are
            // dropped.
            if (n.StartsWith("Items.", StringComparison.OrdinalIgnoreCase))
                n = n.Substring("Items.".Length);
            else if (n.StartsWith("Equipment.", StringComparison.OrdinalIgnoreCase))
                n = n.Substring("Equipment.".Length);
            if (n.Length > 0) s.Add(n);
        }
        return s;
    }

    // nothing happens in the menu, the game builds the rule list when it is
    // ready, only then the choices are rewritten
    public static void Apply(Assembly ror2, string list)
    {
        try
        {
            Wanted = Parse(list);
            if (Wanted.Count == 0) return;
            Type ruleCatalog = ror2?.GetType("RoR2.RuleCatalog");
            FieldInfo avail = ruleCatalog?.GetField("availability", Any);
            PropertyInfo available = avail?.FieldType.GetProperty("available", Any);
            FieldInfo all = ruleCatalog?.GetField("allRuleDefs", Any);
            EventInfo tick = ror2?.GetType("RoR2.RoR2Application")?.GetEvent("onFixedUpdate", BindingFlags.Public | BindingFlags.Static);
            if (avail == null || available == null || all == null || tick == null)
            {
                CompatShieldPatcher.Log.LogWarning("Locked items: the game's rule list was not found (game updated?), not applied");
                return;
            }
            Ready = () => (bool)available.GetValue(avail.GetValue(null), null);
            Rules = () => all.GetValue(null) as IEnumerable;
            Action handler = Tick;
            // A repeated Apply takes the earlier handler off first, so only one stays subscribed.
            try { Unsubscribe?.Invoke(); } catch { }
            // This removes the same handler instance that is added below.
            Unsubscribe = () => tick.RemoveEventHandler(null, handler);
            // A repeated Apply starts polling from scratch.
            Done = false;
            Ticks = 0;
            tick.AddEventHandler(null, handler);
            CompatShieldPatcher.Log.LogInfo("Locked items: " + Wanted.Count + " name(s) will be locked off in the lobby as soon as the game's rule list is ready");
        }
        catch (Exception e) { CompatShieldPatcher.Log.LogWarning("Locked items: not applied: " + e.Message); }
    }

    // once when the rule list is ready (and every 25th frame until then, cheap)
    internal static void Tick()
    {
        // Ticks is 0 on the first frame, so readiness is checked at once and then on frames 25, 50
        // and so on.
        if (Done || (Ticks++ % 25) != 0) return;
        try
        {
            if (Ready == null || !Ready()) return;
            // Done is set before any rule is touched, so a throw inside LockRules ends the polling
            // instead of retrying every frame.
            Done = true;
            try { Unsubscribe?.Invoke(); } catch { }
            var lockedNames = new List<string>();
            var missing = new List<string>();
            int untitled;
            int n = LockRules(Rules.Invoke(), Wanted, lockedNames, missing, out untitled);
            lockedNames.Sort(StringComparer.OrdinalIgnoreCase);
            CompatShieldPatcher.Log.LogInfo("Locked items: " + n + " of " + Wanted.Count + " locked off in the lobby by name (the On choice can't be picked, shown as [CONFIG DISABLED]): " + string.Join(", ", lockedNames));
            if (missing.Count > 0)
            {
                missing.Sort(StringComparer.OrdinalIgnoreCase);
                CompatShieldPatcher.Log.LogWarning("Locked items: no item or equipment is named " + string.Join(", ", missing) + " (mod removed, or check the internal name), so nothing was locked for " + (missing.Count == 1 ? "it" : "them"));
            }
            if (untitled > 0)
                CompatShieldPatcher.Log.LogWarning("Locked items: " + untitled + " title(s) could not be marked [CONFIG DISABLED] (game updated?); the lock itself is on");
        }
        catch (Exception e)
        {
            // Done is still false here only when Ready() threw, so the handler is removed at most
            // once.
            if (!Done) { Done = true; try { Unsubscribe?.Invoke(); } catch { } }
            CompatShieldPatcher.Log.LogWarning("Locked items: not applied: " + e.Message);
        }
    }

    // each wanted named rule's On choice is excluded and its choices labelled.
    // Returns how many got locked. A missing game member throws
    internal static int LockRules(IEnumerable rules, HashSet<string> wanted, List<string> lockedNames, List<string> missing, out int untitled)
    {
        untitled = 0;
        if (rules == null) throw new InvalidOperationException("the rule list is empty");
        // This set must use the same comparer as wanted, or the missing check at the end would
        // disagree with the lookup.
        var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object rule in rules)
        {
            if (rule == null) continue;
            string n = Field(rule, "globalName")?.GetValue(rule) as string;
            if (n == null) continue;
            // The game's names are matched case-sensitively, and rules under neither prefix are
            // skipped. For example, "Items.Hoof" becomes "Hoof".
            string name = n.StartsWith("Items.", StringComparison.Ordinal) ? n.Substring("Items.".Length)
                : n.StartsWith("Equipment.", StringComparison.Ordinal) ? n.Substring("Equipment.".Length) : null;
            if (name == null || !wanted.Contains(name)) continue;
            IEnumerable choices = Field(rule, "choices")?.GetValue(rule) as IEnumerable
                ?? throw new InvalidOperationException("a rule has no choices list");
            bool found = false;
            var choiceList = new List<object>();
            foreach (object choice in choices)
            {
                if (choice == null) continue;
                choiceList.Add(choice);
                if (!string.Equals(Field(choice, "localName")?.GetValue(choice) as string, "On", StringComparison.Ordinal)) continue;
                FieldInfo exclude = Field(choice, "excludeByDefault")
                    ?? throw new InvalidOperationException("a rule choice has no excludeByDefault flag");
                if (exclude.FieldType != typeof(bool)) throw new InvalidOperationException("a rule choice has no excludeByDefault flag");
                exclude.SetValue(choice, true);
                found = true;
            }
            // A rule with no "On" choice is not counted, so its name ends up in missing.
            if (!found) continue;
            // The same name can appear under both Items. and Equipment.; it is listed once.
            if (locked.Add(name)) lockedNames.Add(name);
            foreach (object choice in choiceList)
            {
                // A failed label only adds to untitled; the exclusion already set stays on.
                try { if (!Retitle(choice)) untitled++; }
                catch { untitled++; }
            }
        }
        foreach (string w in wanted)
            if (!locked.Contains(w)) missing.Add(w);
        return locked.Count;
    }

    private static FieldInfo Field(object o, string name)
    {
        return o.GetType().GetField(name, Any);
    }

    private static bool Retitle(object choice)
    {
        // A choice already wrapped counts as titled; wrapping it again would store NameOf as its
        // own original.
        if (Originals.ContainsKey(choice)) return true;
        FieldInfo g = Field(choice, "getTooltipName");
        if (g == null || !g.FieldType.IsGenericType) return false;
        Type[] a = g.FieldType.GetGenericArguments();
        if (a.Length != 2
            || a[1] != typeof(string)
            || !a[0].IsInstanceOfType(choice)
            || !typeof(Delegate).IsAssignableFrom(g.FieldType)) return false;
        // NameOf is closed over the field's own argument type, so the delegate matches the field's
        // Func type exactly.
        var locked = Delegate.CreateDelegate(g.FieldType, typeof(LockedItems).GetMethod("NameOf", Any).MakeGenericMethod(a[0]));
        // The game's callback is stored before the field is overwritten, so NameOf finds the
        // original title and never itself.
        Originals[choice] = g.GetValue(choice) as Delegate;
        g.SetValue(choice, locked);
        return true;
    }

    // the tooltip name callback put on each choice: takes the original title,
    // falling back to the choice's own name token, and labels it
    public static string NameOf<T>(T choice)
    {
        string title = null;
        try
        {
            Delegate original;
            if (choice != null && Originals.TryGetValue(choice, out original) && original is Func<T, string> r)
                title = r(choice);
            else if (choice != null)
                title = Field(choice, "tooltipNameToken")?.GetValue(choice) as string;
        }
        catch { }
        // An existing prefix is not added twice, and a null title gives the bare prefix. For
        // example, "Hoof" becomes Prefix + "Hoof".
        return title != null && title.StartsWith(Prefix, StringComparison.Ordinal) ? title : Prefix + title;
    }
}
