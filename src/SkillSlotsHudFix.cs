using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CompatShield
{
    // ExtraSkillSlots builds its four extra icons through ExtraHud.CopyUISkillSlot, which
    // relies on the skill slot's background panel. A replacement HUD such as RiskUI has
    // slots without that panel. There each icon is built from a copy of the slot itself.
    // The copy is taken out of the parent's layout group and placed one row above its
    // source slot. Its key label is wired to the mod's modifier switch.
    public static class SkillSlotsHudFix
    {
        /// <summary>
        /// Reflection lookups need non-public and static members too, since the mod's types are
        /// reached only by name.
        /// </summary>
        private const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Static;

        private const string PanelName = "SkillBackgroundPanel";
        private const string ModifierAction = "ExtraModifier";

        // distance from a slot to the icon above it, in slot heights
        private const float RowGap = 1.15f;

        // used when the source rect isn't laid out yet: the vanilla slot is about this tall
        private const float FallbackHeight = 64f;

        /// <summary>
        /// These are set in Apply. WireKey runs only after both were found, because Apply returns
        /// before patching when modifierField is null.
        /// </summary>
        private static System.Type switchType;
        private static FieldInfo modifierField;

        public static void Apply(Harmony h, Assembly asm)
        {
            try
            {
                var mi = asm.GetType("ExtraSkillSlots.ExtraHud")
                    ?.GetMethod("CopyUISkillSlot", Any);
                switchType = asm.GetType("ExtraSkillSlots.SkillInputDisplaySwitch");
                modifierField = switchType?.GetField("modifierGO", Any);
                // The prefix needs both the method and the switch field. The Update postfix below
                // is optional.
                if (mi == null || modifierField == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Extra skill slots fix: ExtraHud.CopyUISkillSlot or its "
                        + "key switch not found (mod updated?), not applied");
                    return;
                }
                h.Patch(mi, prefix: new HarmonyMethod(
                    typeof(SkillSlotsHudFix).GetMethod(nameof(Prefix), Any)));
                // Without this postfix each copy is placed once, when built, and is never
                // realigned.
                var update = mi.DeclaringType.GetMethod("Update", Any);
                if (update != null)
                {
                    h.Patch(update, postfix: new HarmonyMethod(
                        typeof(SkillSlotsHudFix).GetMethod(nameof(KeepPlaced), Any)));
                }
                else
                {
                    CompatShieldPatcher.Log.LogWarning("Extra skill slots fix: ExtraHud.Update not found (mod "
                        + "updated?), the icons may stack in one spot");
                }
                CompatShieldPatcher.Log.LogInfo("ExtraSkillSlots: the four extra icons will be built to fit a "
                    + "replacement HUD such as RiskUI");
            }
            catch (System.Exception e)
            {
                CompatShieldPatcher.Log.LogError("Extra skill slots fix: failed to apply: " + e);
            }
        }

        // replaces CopyUISkillSlot outright when the panel to copy is gone (stays vanilla,
        // runs normally, whenever that panel still exists)
        internal static bool Prefix(string __0, object __1, ref object __result)
        {
            try
            {
                // A null result means this HUD still has the panel, or the container isn't a
                // Component. Returning true then lets the mod's own method run.
                var display = Build(__0, __1);
                if (display == null)
                {
                    return true;
                }
                __result = display;
                return false;
            }
            catch (System.Exception e)
            {
                // On any failure the mod's original method runs instead.
                Once("error", "Extra skill slots fix: couldn't build an icon, the slots "
                    + "stay hidden: " + (e.InnerException ?? e).Message);
                return true;
            }
        }

        private static object BuildForOtherHud(string actionName, object skillsContainer)
        {
            var container = skillsContainer as Component;
            if (container == null)
            {
                return null;
            }
            var source = container.transform;
            // A slot that still has the panel is a vanilla-style slot, so nothing is built here.
            if (source.Find(PanelName) != null)
            {
                return null; // the panel is there, the mod's own copy will be made
            }
            // The copy is a sibling of the source and carries all its children, key label
            // included.
            var copy = UnityEngine.Object.Instantiate(source, source.parent);
            try
            {
                // The RectTransform casts throw for a non-UI slot. The catch below then removes
                // the half-built copy, and Prefix falls back to the original.
                var underLayout = Place((RectTransform)copy, (RectTransform)source, source.parent);
                var connectedKey = WireKey(copy, actionName, container.GetType().Assembly);
                var size = ((RectTransform)source).rect;
                Once("done", "ExtraSkillSlots: built the extra icons for this HUD (parent "
                    + source.parent.name + ", layout group " + (underLayout ? "yes" : "no")
                    + ", icon " + size.width.ToString("0") + "x" + size.height.ToString("0")
                    + ", key label " + (connectedKey ? "yes" : "no") + ")");

                // This looks up the display on the copy, not the source, so the mod drives its own
                // icon.
                var display = copy.GetComponent(container.GetType());
                // Registered here so KeepPlaced can realign the copy every frame after the mod's
                // Update.
                placed.Add(new PlacedIcon { Copy = (RectTransform)copy, Source = (RectTransform)source, Icon = display });
                return display;
            }
            catch
            {
                // Destroy is deferred by Unity, but the copy is never returned or registered, so
                // nothing keeps using it.
                UnityEngine.Object.Destroy(copy.gameObject);
                throw;
            }
        }

        // put the copy above the source icon, in the same parent:
        // -under a Layout Group it is marked to ignore layout, so position and size stay ours
        // -anchors, pivot and size are copied from the source
        // -the position is the source's, raised by AboveOffset
        private static bool Place(RectTransform copy, RectTransform source, Transform parent)
        {
            // Looked up by name, so UnityEngine.UI isn't a compile-time dependency. If the type
            // isn't found, the parent is treated as having no layout group.
            var layoutType = Type.GetType("UnityEngine.UI.LayoutGroup, UnityEngine.UI");
            var underLayout = layoutType != null && parent.GetComponent(layoutType) != null;
            if (underLayout)
            {
                var elementType = Type.GetType("UnityEngine.UI.LayoutElement, UnityEngine.UI", true);
                var element = copy.GetComponent(elementType);
                if (element == null)
                {
                    element = copy.gameObject.AddComponent(elementType);
                }
                // With ignoreLayout set, the group neither moves or resizes the copy nor shifts
                // the source slots to make room for it.
                elementType.GetProperty("ignoreLayout").SetValue(element, true, null);
                if (parent is RectTransform parentRect)
                {
                    // Forcing the layout now makes the source's rect and position read below
                    // current rather than last frame's.
                    Type.GetType("UnityEngine.UI.LayoutRebuilder, UnityEngine.UI", true)
                        .GetMethod("ForceRebuildLayoutImmediate")
                        .Invoke(null, new object[] { parentRect });
                }
            }

            copy.anchorMin = source.anchorMin;
            copy.anchorMax = source.anchorMax;
            copy.pivot = source.pivot;
            copy.sizeDelta = source.sizeDelta;
            // With a source rect 64 tall at scale 1, the copy sits 64 * 1.15 = 73.6 units higher.
            copy.anchoredPosition = source.anchoredPosition
                + new Vector2(0f, AboveOffset(source.rect.height, source.sizeDelta.y,
                    source.localScale.y));
            return underLayout;
        }

        // runs after ExtraHud.Update: keeps every placed copy aligned above its source slot
        // and drops those whose copy or source is gone
        internal static void KeepPlaced()
        {
            // Walking backwards keeps the indices valid while entries are removed.
            for (var i = placed.Count - 1; i >= 0; i--)
            {
                var icon = placed[i];
                if (icon.Copy == null || icon.Source == null)
                {
                    placed.RemoveAt(i);
                    continue;
                }
                try
                {
                    Align(icon);
                }
                catch (System.Exception e)
                {
                    placed.RemoveAt(i);
                    Once("align", "Extra skill slots fix: couldn't position an icon: "
                        + e.Message);
                }
            }
        }

        // same size and pivot as its source slot, one row above it
        private static void Align(PlacedIcon icon)
        {
            var size = icon.Source.rect.size;
            // A rect under 1 unit tall gives no usable size. The copy keeps its last placement
            // until the source is laid out.
            if (size.y < 1f)
            {
                return; // not laid out yet (first frames): nothing to copy
            }
            // Each value is written only when it differs, so an icon that is already aligned isn't
            // touched every frame.
            if (icon.Copy.pivot != icon.Source.pivot)
            {
                icon.Copy.pivot = icon.Source.pivot;
            }
            if (Math.Abs(icon.Copy.rect.width - size.x) > 0.01f)
            {
                icon.Copy.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            }
            if (Math.Abs(icon.Copy.rect.height - size.y) > 0.01f)
            {
                icon.Copy.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
            }
            // The point is in the source's local space, so TransformPoint already applies the
            // source's scale and rotation. That is why scale 1 is passed. For height 64, the copy
            // lands 73.6 local units above the source pivot.
            var target = icon.Source.TransformPoint(
                new Vector3(0f, AboveOffset(size.y, 0f, 1f), 0f));
            if (icon.Copy.position != target)
            {
                icon.Copy.position = target;
            }

            // Logging waits until one icon has been active for over 30 aligned frames, so the
            // sizes it reports are settled. Only the first icon to get there is logged.
            if (icon.Copy.gameObject.activeInHierarchy
                && !logged.Contains("placed"))
            {
                if (++icon.ActiveFrames > 30)
                {
                    LogPlaced(icon, size);
                }
            }
        }

        private static void LogPlaced(PlacedIcon icon, Vector2 size)
        {
            // Fields are read by name. When one is missing, the picture reports 0x0 and the skill
            // reports "none" instead of failing.
            var displayType = icon.Icon.GetType();
            var image = displayType.GetField("iconImage", Any)?.GetValue(icon.Icon) as Component;
            var picture = image != null ? ((RectTransform)image.transform).rect : new Rect();
            var target = displayType.GetField("targetSkill", Any)?.GetValue(icon.Icon) as UnityEngine.Object;
            // The same "placed" key that Align checks, so counting stops once this has logged.
            if (logged.Add("placed"))
            {
                CompatShieldPatcher.Log.LogInfo("ExtraSkillSlots: placed an extra icon above its skill (icon "
                    + size.x.ToString("0") + "x" + size.y.ToString("0")
                    + ", picture " + picture.width.ToString("0") + "x" + picture.height.ToString("0")
                    + ", skill " + (target != null ? "set" : "none") + ")");
            }
        }

        // the rect height, else the size height, else the fallback; a scale near zero
        // counts as one
        internal static float AboveOffset(float rectHeight, float sizeHeight, float scaleY)
        {
            // Example: AboveOffset(0, 50, 2) gives 50 * 2 * 1.15 = 115, and AboveOffset(0, 0,
            // 0.005) gives 64 * 1 * 1.15 = 73.6. The absolute scale keeps the offset upward even
            // for a flipped slot.
            var step = rectHeight >= 1f ? rectHeight
                : sizeHeight >= 1f ? sizeHeight : FallbackHeight;
            var scale = Math.Abs(scaleY) > 0.01f ? Math.Abs(scaleY) : 1f;
            return step * scale * RowGap;
        }

        private static bool WireKey(Transform copy, string actionName, Assembly game)
        {
            // The types come from the assembly that defines the skill display, which is the
            // game's.
            var displayType = game.GetType("RoR2.InputBindingDisplayController");
            var locatorType = game.GetType("RoR2.UI.MPEventSystemLocator");
            var actionField = displayType?.GetField("actionName", Any);
            if (actionField == null || locatorType == null)
            {
                return false;
            }
            // Inactive children are included, so a hidden label is still found.
            var display = copy.GetComponentInChildren(displayType, true);
            if (display == null)
            {
                return false;
            }
            // the copy's key label is duplicated: the duplicate shows the extra skill's
            // action, the original the modifier action, toggled by the mod's switch
            var parent = display.transform.parent;
            var label = UnityEngine.Object.Instantiate(display.transform, parent);
            actionField.SetValue(label.GetComponent(displayType), actionName);
            actionField.SetValue(display, ModifierAction);
            // The locator is added only if it isn't there yet, so a parent never gets two.
            if (parent.GetComponent(locatorType) == null)
            {
                parent.gameObject.AddComponent(locatorType);
            }
            // The switch goes on the label's parent inside this copy, so each copy has its own
            // switch pointing at its own modifier label.
            modifierField.SetValue(parent.gameObject.AddComponent(switchType), display.gameObject);
            return true;
        }

        /// <summary>
        /// Each key logs once for the whole session. "done" logs as info, every other key as a
        /// warning. The "placed" key shares this set.
        /// </summary>
        private static void Once(string key, string message)
        {
            if (!logged.Add(key))
            {
                return;
            }
            if (key == "done")
            {
                CompatShieldPatcher.Log.LogInfo(message);
            }
            else
            {
                CompatShieldPatcher.Log.LogWarning(message);
            }
        }

        /// <summary>
        /// One built copy, the slot it follows, the display component returned to the mod, and the
        /// number of frames it has been active.
        /// </summary>
        private sealed class PlacedIcon
        {
            public RectTransform Copy;
            public RectTransform Source;
            public Component Icon;
            public int ActiveFrames;
        }

        private static readonly HashSet<string> logged = new HashSet<string>();
        private static readonly List<PlacedIcon> placed = new List<PlacedIcon>();

        // (action, skills container) -> display component
        internal static Func<string, object, object> Build = BuildForOtherHud;
    }
}
