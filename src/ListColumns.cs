using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DebugTeleportNames
{
    /// <summary>
    /// The dropdown's list grows by one row per option and can run off the screen.
    /// When it does, the rows are laid out in several columns, keeping the list's own
    /// row pitch and spacing, and the list is moved back inside the screen.
    /// </summary>
    [HarmonyPatch]
    internal static class ListColumns
    {
        /// <summary>
        /// Distance in screen pixels that the list keeps from every screen edge.
        /// </summary>
        private const float Margin = 8f;

        /// <summary>The last layout computed, as logged.</summary>
        internal static string LastLayout;

        private static readonly AccessTools.FieldRef<DT_CharacterCheats, Dropdown[]> s_dropdowns =
            AccessTools.FieldRefAccess<DT_CharacterCheats, Dropdown[]>("m_ddFamilies");

        /// <summary>
        /// Shared scratch buffer for GetWorldCorners. Only valid until the next WorldRect call.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];

        /// <summary>The horizontal gap between columns.</summary>
        private const float ColumnGap = 4f;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Dropdown), nameof(Dropdown.Show))]
        private static void AfterShow(Dropdown __instance)
        {
            try
            {
                var panel = __instance.GetComponentInParent<DT_CharacterCheats>();
                if (panel == null) return;
                var dropdowns = s_dropdowns(panel);
                // Only the cheat panel's area dropdowns are rearranged; every other dropdown is
                // left as the game built it.
                if (dropdowns == null || !dropdowns.Contains(__instance)) return;

                var list = __instance.transform.Find("Dropdown List") as RectTransform;
                if (list != null)
                    Arrange(list, (RectTransform)__instance.transform);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not lay out the area list: " + e);
            }
        }

        private static void Arrange(RectTransform list, RectTransform button)
        {
            // Rebuilt first, so the rows sit where the layout group puts them.
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);

            Rect visible =
                new Rect(Margin, Margin, Screen.width - 2 * Margin, Screen.height - 2 * Margin);
            Rect full = WorldRect(list);
            // A list that already fits inside the margins is left untouched.
            if (visible.Contains(full.min) && visible.Contains(full.max)) return;

            var group = list.GetComponent<VerticalLayoutGroup>();
            var items = list.Cast<Transform>().Where(t =>
                    t.gameObject.activeSelf && t.GetComponent<Toggle>() != null)
                .Cast<RectTransform>().ToList();
            if (group == null || items.Count == 0) return;

            float scale = list.lossyScale.y;
            Rect buttonBox = WorldRect(button);
            float roomBelow = buttonBox.yMax - visible.yMin;
            float roomAbove = visible.yMax - buttonBox.yMin;
            // The side with more room wins; on a tie the list goes below.
            bool below = roomBelow >= roomAbove;
            // Converted from screen pixels to the list's own units, so it can be compared with
            // rect sizes and padding.
            float room = Mathf.Max(roomAbove, roomBelow) / scale;

            var padding = group.padding;
            float spacing = group.spacing;

            // The pitch is what each row steps by, taken from the list's packed height.
            float pitch = (list.rect.height - padding.vertical + spacing) / items.Count;
            float itemWidth = list.rect.width - padding.horizontal;
            // At least one row, even when the room is smaller than a single pitch.
            int rows = Mathf.Max(1, Mathf.FloorToInt((room - padding.vertical + spacing) / pitch));
            // For example, 25 items with at most 10 rows per column give 3 columns.
            int columns = Mathf.CeilToInt((float)items.Count / rows);
            LastLayout = $"{items.Count} items, pitch {pitch:F1}, padding {padding.vertical}, " +
                         $"spacing {spacing}, " +
                         $"room {room:F0} {(below ? "below" : "above")}, {rows} rows max -> {columns} columns";
            Plugin.Log.LogDebug("Area list: " + LastLayout);

            // A single column keeps the game's own layout.
            if (columns > 1)
            {
                // Removed at once rather than at frame end, so it does not keep laying out the
                // children next to the grid.
                UnityEngine.Object.DestroyImmediate(group);

                var grid = list.gameObject.AddComponent<GridLayoutGroup>();
                grid.padding = padding;
                grid.cellSize = new Vector2(itemWidth, pitch - spacing);
                grid.spacing = new Vector2(ColumnGap, spacing);
                grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
                // Vertical start axis fills each column top to bottom, so the list still reads
                // down and then across.
                grid.startAxis = GridLayoutGroup.Axis.Vertical;
                grid.childAlignment = TextAnchor.UpperLeft;
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = columns;

                // Rows are rebalanced over the columns. For example, 25 items in 3 columns use 9
                // rows, not 10.
                int rowsUsed = Mathf.CeilToInt((float)items.Count / columns);
                // Padding plus rows times pitch, minus the spacing that has no row after it.
                float height = padding.vertical + rowsUsed * pitch - spacing;
                list.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            }

            full = WorldRect(list);
            // Below: the list's top is aligned with the button's top. Above: the list's bottom is
            // aligned with the button's bottom.
            float dy = below ? buttonBox.yMax - full.yMax : buttonBox.yMin - full.yMin;
            float dx = 0f;
            if (full.xMax > visible.xMax) dx = visible.xMax - full.xMax;
            // Checked after the right edge, so a list wider than the screen keeps its left side
            // visible.
            if (full.xMin + dx < visible.xMin) dx = visible.xMin - full.xMin;
            // Bottom first, then top: a list taller than the screen keeps its first
            // rows on screen.
            if (full.yMin + dy < visible.yMin) dy = visible.yMin - full.yMin;
            if (full.yMax + dy > visible.yMax) dy = visible.yMax - full.yMax;
            list.position += new Vector3(dx, dy, 0f);
        }

        private static Rect WorldRect(RectTransform t)
        {
            t.GetWorldCorners(s_corners);
            return Rect.MinMaxRect(s_corners[0].x, s_corners[0].y, s_corners[2].x, s_corners[2].y);
        }
    }
}
