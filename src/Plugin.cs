using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DebugTeleportNames;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DebugTeleportNames
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "altalix.debugteleportnames";
        public const string NAME = "DebugTeleportNames";
        public const string VERSION = "1.1.0";

        internal static ManualLogSource Log;

        /// <summary>In each region, after its town and the region itself, the dungeons are
        /// listed alphabetically. Off, they keep the order of the game's list.</summary>
        internal static ConfigEntry<bool> SortByName;

        /// <summary>Also show the internal scene name (and spawn point) after each entry.</summary>
        internal static ConfigEntry<bool> ShowSceneName;

        private void Awake()
        {
            Log = Logger;
            SortByName = Config.Bind("Area switch", "Sort by name", true,
                "List each region's dungeons alphabetically, after its town and the region itself"
                + " (off: build order).");
            ShowSceneName = Config.Bind("Area switch", "Show scene name", false,
                "Also show the internal scene name (and spawn point) after the name, e.g."
                + " \"Ghost Pass (Chersonese_Dungeon3)\".");

            var harmony = new Harmony(GUID);
            // Only these two classes are patched; each one declares its own targets.
            harmony.CreateClassProcessor(typeof(AreaSwitchPatches)).Patch();
            harmony.CreateClassProcessor(typeof(ListColumns)).Patch();
            TestHarness.StartIfRequested(gameObject);
        }
    }

    [HarmonyPatch]
    internal static class AreaSwitchPatches
    {
        private static readonly AccessTools.FieldRef<DT_CharacterCheats, System.Collections.Generic.List<string>[]> s_scenes =
            AccessTools.FieldRefAccess<DT_CharacterCheats, System.Collections.Generic.List<string>[]>("m_activeScenes");

        private static readonly AccessTools.FieldRef<DT_CharacterCheats, Dropdown[]> s_dropdowns =
            AccessTools.FieldRefAccess<DT_CharacterCheats, Dropdown[]>("m_ddFamilies");

        private static readonly AccessTools.FieldRef<DT_CharacterCheats, int> s_lastFamily =
            AccessTools.FieldRefAccess<DT_CharacterCheats, int>("m_lastSelectedAreaFamilyIndex");

        private static readonly AccessTools.FieldRef<DT_CharacterCheats, DeveloperToolManager> s_manager =
            AccessTools.FieldRefAccess<DT_CharacterCheats, DeveloperToolManager>("m_manager");

        /// <remarks>
        /// The destinations each dropdown was built with, per panel. OnAreaSwitch
        /// receives the option index, and the destination is taken from the same
        /// list the options were built from.
        /// </remarks>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DT_CharacterCheats,
                System.Collections.Generic.List<Destination>[]> s_lists =
            new System.Runtime.CompilerServices.ConditionalWeakTable<DT_CharacterCheats,
                System.Collections.Generic.List<Destination>[]>();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(DT_CharacterCheats), "InitAreaSwitches")]
        private static void AfterInit(DT_CharacterCheats __instance)
        {
            Refresh(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(DT_CharacterCheats), "Show")]
        private static void AfterShow(DT_CharacterCheats __instance)
        {
            // Refreshing here is idempotent.
            Refresh(__instance);
        }

        /// <summary>
        /// Switches to the chosen destination's scene and spawn point. When the option
        /// has no destination, the game handles it as usual; when a player lacks the
        /// area's DLC, the game's notice is shown instead.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(DT_CharacterCheats), "OnAreaSwitch")]
        private static bool BeforeAreaSwitch(DT_CharacterCheats __instance, int _index)
        {
            // The family index is the one the panel last selected; _index is the option within
            // that family's dropdown.
            Destination dest = Get(__instance, s_lastFamily(__instance), _index);
            // Returning true lets the original method run.
            if (dest == null) return true; // dropdowns lagging behind the lists: stock behaviour

            OTWStoreAPI.DLCs dlc = AreaManager.Instance.GetAreaDLC(dest.Scene);
            if (!CharacterManager.Instance.GetAllPlayersOwnDLC(dlc))
            {
                __instance.CharacterUI.ShowInfoNotificationLoc("Notification_Interaction_DLCRequiredCOOP",
                    new[] { StoreManager.Instance.GetDLCName(dlc) });
                // Returning false skips the original OnAreaSwitch, so no switch happens without
                // the DLC.
                return false;
            }

            NetworkLevelLoader.Instance.RequestSwitchArea(dest.Scene, dest.Spawn);
            s_manager(__instance)?.HideCurrentDisplayedTool();
            return false;
        }

        /// <summary>The destination of an option, or null when the lists have drifted
        /// from the dropdown (option 0 is the panel's own "select region" entry).</summary>
        internal static Destination Get(DT_CharacterCheats panel, int family, int option)
        {
            System.Collections.Generic.List<Destination>[] built;
            // Option 0 is the header row and has no destination.
            if (option < 1 || !s_lists.TryGetValue(panel, out built)
                || family < 0 || family >= built.Length)
                return null;

            var list = built[family];
            var dropdown = s_dropdowns(panel)?[family];
            if (list == null || dropdown == null
                || dropdown.options.Count != list.Count + 1 || option > list.Count)
                return null;
            return list[option - 1];
        }

        /// <summary>The destinations a family's dropdown is showing, the options
        /// after row 0, which is the panel's own "select region" entry.</summary>
        internal static System.Collections.Generic.List<Destination> Get(DT_CharacterCheats panel, int family)
        {
            System.Collections.Generic.List<Destination>[] built;
            return s_lists.TryGetValue(panel, out built)
                   && family >= 0 && family < built.Length
                ? built[family]
                : null;
        }

        /// <summary>
        /// Replaces each dropdown's options with one entry per destination, when the
        /// dropdown still shows the game's list or the one built here last time.
        /// </summary>
        internal static void Refresh(DT_CharacterCheats panel)
        {
            System.Collections.Generic.List<string>[] lists = s_scenes(panel);
            Dropdown[] dropdowns = s_dropdowns(panel);
            if (lists == null || dropdowns == null || AreaManager.Instance == null) return;

            System.Collections.Generic.List<Destination>[] old;
            s_lists.TryGetValue(panel, out old);

            // Families that are skipped or fail stay null here, so their options fall back to the
            // game's handling.
            var built = new System.Collections.Generic.List<Destination>[lists.Length];
            for (int f = 0; f < lists.Length && f < dropdowns.Length; f++)
            {
                Dropdown dropdown = dropdowns[f];
                if (lists[f] == null || dropdown == null) continue;
                // Option count while showing the list built last time; -1 never matches a real
                // count.
                int oldCount = old != null && old[f] != null ? old[f].Count + 1 : -1;
                if (dropdown.options.Count != lists[f].Count + 1
                    && dropdown.options.Count != oldCount) continue; // options match neither list

                try
                {
                    var dests = Destinations.Build(lists[f]);
                    // Row 0, the header entry, is kept; everything after it is replaced.
                    dropdown.options.RemoveRange(1, dropdown.options.Count - 1);
                    dropdown.options.AddRange(dests.Select(d => new Dropdown.OptionData(d.Label)));
                    // Resetting without notify keeps OnAreaSwitch from firing for the new
                    // selection.
                    dropdown.SetValueWithoutNotify(0);
                    built[f] = dests;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Could not build the destinations of list {f}: {e}");
                }
            }
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first.
            s_lists.Remove(panel);
            s_lists.Add(panel, built);
        }
    }
}
