/*
 * Drives the game from one coroutine: Start makes the output folder and runs Run, which waits for
 * a local character, then either hands over to Probe or Survey or checks the area switch lists and
 * calls Teleport for each chosen destination. Coroutines return no value, so results pass through
 * fields: CheckListLayouts fills offScreenLists for Run, and Teleport reports through a callback.
 * The static s_loadsStarted is raised by a Harmony postfix on the area switch request, so Teleport
 * can tell whether its selection asked for a load. Dumps and screenshots go to a folder under the
 * BepInEx root.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using NodeCanvas.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DebugTeleportNames
{
    // A self-driving check of the teleport lists, off by default and enabled by --dtn-test: waits
    // until the game is in Berg, checks the invariants of the Character Cheats panel's area switch
    // lists, saves a screenshot of each list and teleports to a selection of destinations (every
    // destination past the first spawn with --dtn-test-all), checking that an area switch is
    // requested and that the player lands near the destination spawn. Results go to the log; it
    // does not exit. --dtn-survey also visits scenes and dumps their spawn points, doors and
    // characters, and --dtn-probe SCENE PATTERN dumps a scene's objects, components and quest events.
    [HarmonyPatch]
    public class TestHarness : MonoBehaviour
    {
        /// <summary>
        /// Passed to ShowDeveloperTool by both Run and Teleport, so changing it changes which panel
        /// both of them open and read.
        /// </summary>
        private const int CheatPanelIndex = 1;
        /// <summary>
        /// Set in Start; Capture, CheckListLayouts, Probe and Survey write their files here.
        /// </summary>
        private string outputDir;
        /// <summary>
        /// True for --dtn-survey or --dtn-probe; Run then accepts any loaded scene instead of Berg
        /// and skips the list checks.
        /// </summary>
        private bool survey;
        /// <summary>
        /// Raised by CountLoads on each area switch request; static because the Harmony postfix is
        /// static. Teleport compares it before and after a selection, so only its change matters,
        /// never its absolute value.
        /// </summary>
        private static int s_loadsStarted;

        // The scenes surveyed when no list is given.
        private static readonly string[] SurveyScenes =
        {
            "ChersoneseNewTerrain", "HallowedMarshNewTerrain", "Abrassar", "Emercar", "AntiqueField",
            "Caldera", "ChersoneseDungeonsSmall", "HallowedDungeonsSmall", "AbrassarDungeonsSmall", "EmercarDungeonsSmall",
            "AntiqueFieldDungeonsSmall", "CalderaDungeonsSmall", "ChersoneseDungeonsBosses", "HallowedDungeonsBosses",
            "AbrassarDungeonsBosses", "EmercarDungeonsBosses", "AntiqueFieldDungeonsBosses", "CalderaDungeonsBosses",
        };

        /// <summary>
        /// Without one of the three flags this returns before patching, so CountLoads is never
        /// installed and no component is added to host.
        /// </summary>
        public static void StartIfRequested(GameObject host)
        {
            string[] args = Environment.GetCommandLineArgs();
            if (!args.Contains("--dtn-test") && !args.Contains("--dtn-survey") && !args.Contains("--dtn-probe"))
            {
                return;
            }

            // Patches only this class's Harmony methods, which here is the CountLoads postfix,
            // under its own Harmony id.
            new Harmony("altalix.debugteleportnames.test").CreateClassProcessor(typeof(TestHarness)).Patch();
            TestHarness harness = host.AddComponent<TestHarness>();
            // --dtn-probe also sets survey because Run chooses between Probe and Survey only
            // inside its survey branch.
            harness.survey = args.Contains("--dtn-survey") || args.Contains("--dtn-probe");
        }

        private void Start()
        {
            // Created up front so every later file write has its folder; CreateDirectory does
            // nothing when the folder already exists.
            outputDir = Path.Combine(Paths.BepInExRootPath, "DebugTeleportNamesTest");
            Directory.CreateDirectory(outputDir);
            StartCoroutine(Run());
        }

        /// <summary>
        /// Every line carries the dtn-test prefix so the harness's lines can be picked out of the
        /// BepInEx log.
        /// </summary>
        private static void Log(string message) => Plugin.Log.LogMessage("dtn-test: " + message);

        /// <summary>
        /// Logs at error level with FAILED in front and hands the same reason back to the caller.
        /// </summary>
        private static string Fail(string reason)
        {
            Plugin.Log.LogError("dtn-test: FAILED " + reason);
            return reason;
        }

        /// <summary>
        /// Counts real time, not scaled game time, so a paused or slowed game still lets the wait
        /// end; it yields once per frame, so the wait ends on the first frame at or after the end
        /// time.
        /// </summary>
        private static System.Collections.IEnumerator WaitRealtime(float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Read fresh on each use, since every area switch changes the active scene.
        /// </summary>
        private static string ActiveScene => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

        /// <summary>
        /// Gameplay means the level loader exists, reports all loading done and the wanted scene is
        /// active; Run, Teleport, Probe and Survey poll this each frame.
        /// </summary>
        private static bool InGameplay(string scene) =>
            NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone
            && ActiveScene == scene;

        /// <summary>
        /// Each stage runs only if the one before passed; a failure logs and ends the coroutine
        /// with yield break, leaving the game in whatever state it reached.
        /// </summary>
        private System.Collections.IEnumerator Run()
        {
            Character character = null;
            // One deadline of fifteen minutes real time covers the title screen, the menus and the
            // first load.
            float deadline = Time.realtimeSinceStartup + 900f;
            while (character == null)
            {
                if (Time.realtimeSinceStartup > deadline)
                {
                    Fail("not in Berg after 900 s");
                    yield break;
                }

                yield return null;
                // In survey mode ActiveScene is compared with itself, so any scene counts once
                // loading is done.
                if (InGameplay(survey ? ActiveScene : "Berg"))
                {
                    // GetFirstLocalCharacter can throw while the game is still starting; catching
                    // it keeps the loop polling instead of ending the run.
                    try { character = CharacterManager.Instance?.GetFirstLocalCharacter(); }
                    catch (NullReferenceException) { /* the game was still starting */ }
                }
            }

            yield return WaitRealtime(5f);   // leave the loading overlay and let objects settle
            if (survey)
            {
                string[] all = Environment.GetCommandLineArgs();
                // --dtn-probe needs two following arguments, the scene and the pattern; with
                // fewer, the run falls back to a survey. Example: --dtn-probe Berg Door|Gate
                // probes Berg with the patterns Door and Gate.
                int probe = Array.IndexOf(all, "--dtn-probe");
                if (probe >= 0 && probe + 2 < all.Length)
                {
                    yield return Probe(all[probe + 1], all[probe + 2]);
                }
                else
                {
                    yield return Survey();
                }

                yield break;
            }
            Log($"local character {character.Name} in {ActiveScene}, batchmode {Application.isBatchMode}, screen {Screen.width}x{Screen.height}");
            // Writes areas.tsv before the panel is touched, so the area table exists even when a
            // later check fails.
            DumpAreas();

            DeveloperToolManager tools = character.CharacterUI.GetComponentInChildren<DeveloperToolManager>(true);
            if (tools == null)
            {
                Fail("no DeveloperToolManager under the CharacterUI");
                yield break;
            }

            // TOGGLE_KEYS is a private field of the tool manager, read through Traverse only to
            // log it.
            Log("toggle keys: " + string.Join(", ", Traverse.Create(tools).Field("TOGGLE_KEYS").GetValue<KeyCode[]>()));
            // Cheats are enabled and the master canvas made visible and interactive so the
            // developer tool panel shows and can take the pointer click that Teleport sends.
            Global.CheatsEnabled = true;
            MenuManager.Instance.MasterCanvas.alpha = 1f;
            MenuManager.Instance.MasterCanvas.interactable = true;

            string[] args = Environment.GetCommandLineArgs();
            int resIndex = Array.IndexOf(args, "--dtn-test-resolution");
            // Optional WIDTHxHEIGHT after --dtn-test-resolution; 1280x720 splits on x into width
            // 1280 and height 720, set windowed.
            if (resIndex >= 0 && resIndex + 1 < args.Length)
            {
                string[] wh = args[resIndex + 1].Split('x');
                Screen.SetResolution(int.Parse(wh[0]), int.Parse(wh[1]), false);
                yield return WaitRealtime(3f);   // the panel lays its lists out from Screen.safeArea
                Log($"screen now {Screen.width}x{Screen.height}");
            }

            // The panel is opened and given two seconds before its private lists are read from the
            // live panel.
            tools.ShowDeveloperTool(CheatPanelIndex);
            yield return WaitRealtime(2f);
            DT_CharacterCheats panel = tools.GetComponentInChildren<DT_CharacterCheats>(true);
            // Logs the active flag, group alpha and canvas of every ancestor from the panel up,
            // which shows where the panel is hidden if it does not appear.
            DumpChain(panel != null ? panel.transform : tools.transform);

            // Both private arrays are indexed by family, as CheckLists and the loops below use
            // them, with dropdowns[f] belonging to scenes[f].
            List<string>[] scenes = Traverse.Create(panel).Field("m_activeScenes").GetValue<List<string>[]>();
            Dropdown[] dropdowns = Traverse.Create(panel).Field("m_ddFamilies").GetValue<Dropdown[]>();
            if (panel == null || scenes == null || dropdowns == null)
            {
                Fail("no area switch lists in the Character Cheats panel");
                yield break;
            }

            // A non-null result names the first broken rule, and the run stops there.
            string reason = CheckLists(panel, scenes, dropdowns);
            if (reason != null)
            {
                Fail(reason);
                yield break;
            }

            // The Berg index comes from AreaFamilies and is used straight into dropdowns, so both
            // must share the same family order.
            int bergFamily = Array.FindIndex(AreaManager.AreaFamilies, f => f.FamilyName == "Berg");
            if (bergFamily < 0 || dropdowns[bergFamily] == null)
            {
                Fail("no Berg list");
                yield break;
            }

            Dropdown dropdown = dropdowns[bergFamily];
            // A screenshot of the panel, then one of the opened Berg list, for checking the layout
            // by eye.
            yield return Capture("panel");

            // The family is selected first, then its list opened, the same order Teleport uses.
            panel.OnSceneFamilyClicked(bergFamily);
            dropdown.Show();
            yield return WaitRealtime(1.5f);
            yield return Capture("berg_list");
            dropdown.Hide();
            yield return WaitRealtime(0.5f);

            // CheckListLayouts leaves its count in offScreenLists; any count above zero stops the
            // run before teleporting.
            yield return CheckListLayouts(panel, dropdowns);
            if (offScreenLists > 0)
            {
                Fail($"{offScreenLists} lists not fully on screen");
                yield break;
            }

            // Without --dtn-test-all only a fixed handful of entries is tried, matched by label
            // ending, by scene or by scene and spawn; with it every destination whose spawn is not
            // 0 is tried.
            bool full = args.Contains("--dtn-test-all");
            List<(int family, string label)> probes = new List<(int, string)>();
            for (int f = 0; f < scenes.Length; f++)
            {
                // A family with no built list gives an empty loop rather than a null.
                foreach (Destination d in AreaSwitchPatches.Get(panel, f) ?? new List<Destination>())
                {
                    bool tried = full ? d.Spawn != 0 : d.Label.EndsWith("Immaculate Dreamer") || d.Label.EndsWith("Elite Boozu")
                        || (d.Scene == "EmercarDungeonsSmall" && d.Spawn == 9)
                        || (d.Scene == "CalderaDungeonsSmall" && d.Spawn == 11)
                        || (d.Scene == "Chersonese_Dungeon3" || d.Label.EndsWith("Grandmother"))
                        || d.Scene == "Caldera_Dungeon10";
                    if (tried)
                    {
                        // Only the family and label are kept because Teleport looks the entry up
                        // again in the panel as rebuilt after each area switch.
                        probes.Add((f, d.Label));
                    }
                }
            }

            Log($"teleport: {probes.Count} destinations to try");
            int failures = 0;
            foreach ((int family, string label) in probes)
            {
                string failure = null;
                // The callback writes the local failure, so a null after the coroutine means that
                // teleport passed; a failure is counted and the remaining teleports still run.
                yield return Teleport(family, label, r => failure = r);
                if (failure != null)
                {
                    failures++;
                    Log("teleport FAILED: " + failure);
                }
            }

            // One summary line: an error when any teleport failed, otherwise done.
            if (failures > 0)
            {
                Fail($"{failures} of {probes.Count} teleports failed");
            }
            else
            {
                Log("done");
            }
        }

        /// <summary>
        /// Reopens the panel each time since the previous teleport loaded another scene, finds the
        /// label's option, selects it, checks that a switch was requested, waits for the switch to
        /// start and finish, then measures the player's distance to the expected spawn. The result
        /// reaches the caller only through fail, called at most once; no call means success.
        /// </summary>
        private System.Collections.IEnumerator Teleport(int family, string label, Action<string> fail)
        {
            Character character = CharacterManager.Instance.GetFirstLocalCharacter();
            DeveloperToolManager tools = character.CharacterUI.GetComponentInChildren<DeveloperToolManager>(true);
            tools.ShowDeveloperTool(CheatPanelIndex);
            yield return WaitRealtime(1f);   // let the panel build its lists

            DT_CharacterCheats panel = tools.GetComponentInChildren<DT_CharacterCheats>(true);
            Dropdown dropdown = Traverse.Create(panel).Field("m_ddFamilies").GetValue<Dropdown[]>()[family];
            // FindIndex gives -1 when no option has the label; Get is asked with that index, and a
            // null answer is reported as not in the list.
            int option = dropdown.options.FindIndex(o => o.text == label);
            Destination expected = AreaSwitchPatches.Get(panel, family, option);
            if (expected == null)
            {
                fail($"\"{label}\" not in list {family}");
                yield break;
            }

            // Snapshot of the counter; a rise after the selection proves that a switch was
            // requested.
            int loadingsBefore = s_loadsStarted;
            panel.OnSceneFamilyClicked(family);   // what selecting the entry does first
            // Entries ending in Grandmother are chosen by a pointer click on the opened list's
            // entry; every other entry is chosen by setting the dropdown value.
            if (expected.Label.EndsWith("Grandmother"))
            {
                dropdown.Show();      // this entry is chosen with a click on the opened list
                yield return WaitRealtime(1f);
                // The opened list is a child named Dropdown List; its Toggle whose Text equals the
                // label is the entry to click.
                Transform list = dropdown.transform.Find("Dropdown List");
                Toggle click = list == null ? null : list.GetComponentsInChildren<Toggle>().FirstOrDefault(t => t.GetComponentInChildren<Text>()?.text == label);
                if (click == null)
                {
                    fail($"\"{label}\": no list entry to click");
                    yield break;
                }

                Log($"teleport: clicking \"{label}\" at {click.transform.position:F0}");
                // Sends the click event straight to the toggle through the current EventSystem,
                // without moving any pointer.
                ExecuteEvents.Execute(click.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            }
            else
            {
                dropdown.value = option;
            }

            // One frame for the selection to take effect before the counter is compared.
            yield return null;
            if (s_loadsStarted == loadingsBefore)
            {
                fail($"\"{label}\": no area switch requested");
                yield break;
            }

            // Give the scene time to appear and let the character settle.
            float loadDeadline = Time.realtimeSinceStartup + 60f;
            // Waits up to 60 s for loading to start, so when the target is the scene already
            // active the arrival check below cannot pass before the switch has begun.
            while (NetworkLevelLoader.Instance.IsOverallLoadingDone && Time.realtimeSinceStartup < loadDeadline)
            {
                yield return null;
            }

            // Up to five minutes for the expected scene to be active with loading done and a
            // SpawnPointManager present, because the spawn table is read next.
            float arrival = Time.realtimeSinceStartup + 300f;
            while (!InGameplay(expected.Scene) || SpawnPointManager.Instance == null)
            {
                if (Time.realtimeSinceStartup > arrival)
                {
                    fail($"\"{label}\": in {ActiveScene} after 300 s, expected {expected.Scene}");
                    yield break;
                }

                yield return null;
            }

            // Two seconds for the character to be placed; the character is fetched again because
            // the scene has changed.
            yield return WaitRealtime(2f);
            character = CharacterManager.Instance.GetFirstLocalCharacter();
            Transform[] spawns = SpawnPointManager.Instance.SpawnPoints;
            // Distance is NaN when the expected spawn index is past the table or its slot is null.
            // Example: spawn 12 in a scene with 10 spawn points gives NaN.
            float distance = expected.Spawn < spawns.Length && spawns[expected.Spawn] != null
                ? Vector3.Distance(spawns[expected.Spawn].position, character.transform.position) : float.NaN;
            // The nearest spawn is only for the log; with no spawn points FirstOrDefault gives 0.
            int nearest = Enumerable.Range(0, spawns.Length).Where(i => spawns[i] != null)
                .OrderBy(i => Vector3.Distance(spawns[i].position, character.transform.position)).FirstOrDefault();
            Log($"teleport: \"{label}\" -> {ActiveScene} #{expected.Spawn}, {distance:F1} m from it (nearest spawn {nearest}), alive {!character.IsDead}");
            // Written as not-less-than so a NaN distance also fails, since NaN < 30 is false.
            // Example: 12.4 m passes, while 30.0 m and NaN fail.
            if (!(distance < 30f))
            {
                fail($"\"{label}\": landed {distance:F0} m from spawn {expected.Spawn} of {expected.Scene}");
            }
        }

        /// <summary>
        /// Number of lists that did not open or had an item off screen; set by CheckListLayouts and
        /// read by Run after that coroutine ends.
        /// </summary>
        private int offScreenLists;

        /// <summary>
        /// Postfix on the RequestSwitchArea overload whose parameters are float, string, int, float
        /// and bool, chosen by those types; installed by StartIfRequested, so it counts only while
        /// the harness runs.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(NetworkLevelLoader), nameof(NetworkLevelLoader.RequestSwitchArea),
            new[] { typeof(float), typeof(string), typeof(int), typeof(float), typeof(bool) })]
        private static void CountLoads()
        {
            s_loadsStarted += 1;
        }

        /// <summary>
        /// Walks from t up to the root, one log line per level, adding group and canvas details
        /// only where those components exist.
        /// </summary>
        private static void DumpChain(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                Canvas canvas = t.GetComponent<Canvas>();
                Log($"  {t.name}: active {t.gameObject.activeSelf}" +
                    (group != null ? $", group alpha {group.alpha}" : "") +
                    (canvas != null ? $", canvas {canvas.renderMode} enabled {canvas.enabled} order {canvas.sortingOrder}" : "") +
                    $", layer {t.gameObject.layer}");
            }
        }

        /// <summary>
        /// One tab-separated row per area, with InBuild telling whether its scene is in
        /// AreaManager.ActiveScenes; a null ActiveScenes gives an empty set, so every row then says
        /// False.
        /// </summary>
        private static void DumpAreas()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SceneName\tDefaultName\tNameLocKey\tGetName\tDLC\tInBuild");
            HashSet<string> build = new HashSet<string>(AreaManager.ActiveScenes ?? new string[0]);
            foreach (Area a in AreaManager.Instance.Areas)
            {
                sb.AppendLine($"{a.SceneName}\t{a.DefaultName}\t{a.NameLocKey}\t{a.GetName()}\t{a.DLCId}\t{build.Contains(a.SceneName)}");
            }

            // The same folder as outputDir, built again here because this method is static.
            File.WriteAllText(Path.Combine(Path.Combine(Paths.BepInExRootPath, "DebugTeleportNamesTest"), "areas.tsv"), sb.ToString());
            Log($"{AreaManager.Instance.Areas.Length} areas dumped, language {LocalizationManager.Instance.CurrentLanguage}");
        }

        /// <summary>
        /// Returns null when every list holds, else a message for the first broken rule. For each
        /// built family: a blank first option then one option per destination in order, no repeated
        /// option text, every scene of the family reached, no scene and spawn pair twice, kinds in
        /// non-decreasing order, labels sorted within a kind when SortByName is on, and the town
        /// first when there is one. Finally the scenes counted over all families must equal the
        /// count of the build's area scenes.
        /// </summary>
        private static string CheckLists(DT_CharacterCheats panel, List<string>[] scenes, Dropdown[] dropdowns)
        {
            int listed = 0;
            for (int f = 0; f < scenes.Length; f++)
            {
                // A null scene list marks a family the panel does not show; it is skipped and not
                // counted.
                if (scenes[f] == null)
                {
                    continue;
                }

                Dropdown dropdown = dropdowns[f];
                // Indexes past AreaFamilies are named Others in the messages.
                string family = f < AreaManager.AreaFamilies.Length ? AreaManager.AreaFamilies[f].FamilyName : "Others";
                List<Destination> destinations = AreaSwitchPatches.Get(panel, f);
                if (destinations == null)
                {
                    return "list " + family + ": not built";
                }

                Log($"list {family}: {destinations.Count} destinations for {scenes[f].Count} scenes");
                // Example: 4 destinations need 5 options, option 0 being the blank entry, so
                // option i+1 holds destination i.
                if (dropdown.options.Count != destinations.Count + 1 || dropdown.options[0].text != "")
                {
                    return $"list {family}: {dropdown.options.Count} options for {destinations.Count} destinations";
                }

                // Distinct also counts the blank option, so a second blank label fails here too.
                if (dropdown.options.Select(o => o.text).Distinct().Count() != dropdown.options.Count)
                {
                    return "list " + family + ": two destinations with the same label";
                }

                // The first scene of the family that no destination points at, or null when every
                // scene is reached.
                string lostScene = scenes[f].FirstOrDefault(s => destinations.All(d => d.Scene != s));
                if (lostScene != null)
                {
                    return "list " + family + ": scene " + lostScene + " lost";
                }

                // Groups by scene and spawn together, so two labels leading to the same spawn
                // point fail.
                if (destinations.GroupBy(d => (d.Scene, d.Spawn)).Any(g => g.Count() > 1))
                {
                    return "list " + family + ": one spawn point listed twice";
                }

                for (int i = 0; i < destinations.Count; i++)
                {
                    Destination dest = destinations[i];
                    Destination previous = i > 0 ? destinations[i - 1] : null;
                    Log($"  {i + 1,2} {dest.Kind,-7} {dest.Label}  <- {dest.Scene} #{dest.Spawn}");
                    if (dropdown.options[i + 1].text != dest.Label)
                    {
                        return $"list {family}: option {i + 1} \"{dropdown.options[i + 1].text}\" is not \"{dest.Label}\"";
                    }

                    // Kind is compared by its underlying order, so each kind's entries must all
                    // come after every entry of an earlier kind.
                    if (previous != null && previous.Kind > dest.Kind)
                    {
                        return $"list {family}: {previous.Kind} \"{previous.Label}\" before {dest.Kind} \"{dest.Label}\"";
                    }

                    // Within one kind and with SortByName on, labels must not fall under a
                    // case-blind current-culture compare; a compare of 0 passes.
                    if (Plugin.SortByName.Value && previous != null && previous.Kind == dest.Kind
                        && string.Compare(previous.Label, dest.Label, StringComparison.CurrentCultureIgnoreCase) > 0)
                    {
                        return "list " + family + ": \"" + previous.Label + "\" listed before \"" + dest.Label + "\"";
                    }
                }

                // Only a list that contains a town needs it at position 0.
                if (destinations.Any(d => d.Kind == Kind.Town) && destinations[0].Kind != Kind.Town)
                {
                    return "list " + family + ": the town is not first";
                }

                // Adds the family's scene count, not its destinations, so a scene with several
                // spawns still adds one.
                listed += scenes[f].Count;
            }

            // Build scenes that have an area, are not Tutorial_Standalone and whose DLC is
            // installed; the lists together must cover the same number.
            int buildScenes = AreaManager.ActiveScenes.Count(s =>
                AreaManager.Instance.GetAreaFromSceneName(s) != null && s != "Tutorial_Standalone"
                && StoreManager.Instance.IsDlcInstalled(AreaManager.Instance.GetAreaFromSceneName(s).DLCId));
            if (listed != buildScenes)
            {
                return $"{listed} scenes listed, not every area of the build";
            }

            return null;
        }

        /// <summary>
        /// Captures only outside batch mode, where a screen is rendered. The end-of-frame wait lets
        /// the frame finish drawing before the capture, and the texture is destroyed once encoded.
        /// </summary>
        private System.Collections.IEnumerator Capture(string label)
        {
            string file = Path.Combine(outputDir, label + ".png");
            if (!Application.isBatchMode)
            {
                yield return new WaitForEndOfFrame();
                Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(file, tex.EncodeToPNG());
                UnityEngine.Object.Destroy(tex);
                Log("captured " + file);
            }
            else
            {
                Log("batchmode: no screen to capture for " + label);
            }
        }

        /// <summary>
        /// Opens each family's list in turn, counts items with a corner off screen, captures it and
        /// closes it; a list that does not open or has an item outside adds one to offScreenLists.
        /// </summary>
        private System.Collections.IEnumerator CheckListLayouts(DT_CharacterCheats panel, Dropdown[] dropdowns)
        {
            // Reset first so each call counts from zero.
            offScreenLists = 0;
            for (int f = 0; f < dropdowns.Length; f++)
            {
                Dropdown dropdown = dropdowns[f];
                if (dropdown == null)
                {
                    continue;
                }

                string family = f < AreaManager.AreaFamilies.Length ? AreaManager.AreaFamilies[f].FamilyName : "Others";
                panel.OnSceneFamilyClicked(f);
                // Set before the list opens; if nothing replaces it during the opening, the log
                // below shows single column.
                ListColumns.LastLayout = "single column";
                dropdown.Show();
                yield return WaitRealtime(1f);
                RectTransform list = dropdown.transform.Find("Dropdown List") as RectTransform;
                if (list == null)
                {
                    Log("layout " + family + ": no list opened");
                    offScreenLists++;
                    continue;
                }

                // Only the Sirocco list's hierarchy is written to a file, replaced on each call.
                if (family == "Sirocco")
                {
                    // The list, its viewport, its content (where Unity puts items) and an item's
                    // label and check mark, with the size and anchors of each.
                    File.WriteAllText(Path.Combine(outputDir, "list_hierarchy.txt"), Describe(list, 0, new StringBuilder()).ToString());
                }
                // Only toggles active in the hierarchy count, so inactive ones such as the list's
                // hidden item template are left out.
                Toggle[] items = list.GetComponentsInChildren<Toggle>(true).Where(t => t.gameObject.activeInHierarchy).ToArray();
                int outside = 0;
                Vector3[] corners = new Vector3[4];
                foreach (Toggle t in items)
                {
                    ((RectTransform)t.transform).GetWorldCorners(corners);
                    // Corners are compared with the screen size in pixels, with half a pixel of
                    // slack. Example: on a 1920 wide screen x = 1920.4 counts as inside and 1921
                    // as outside.
                    if (corners.Any(c => c.x < -0.5f || c.y < -0.5f || c.x > Screen.width + 0.5f || c.y > Screen.height + 0.5f))
                    {
                        outside++;
                    }
                }

                list.GetWorldCorners(corners);
                Log($"layout {family}: {items.Length} items, {outside} off screen, list {corners[0]:F0}-{corners[2]:F0}, {ListColumns.LastLayout}");
                if (outside > 0)
                {
                    offScreenLists++;
                }

                yield return Capture("list_" + family);
                dropdown.Hide();
                yield return WaitRealtime(0.5f);
            }
        }

        /// <summary>
        /// Appends one indented line per transform with its layout values and component types, then
        /// recurses into its children; children without a Toggle are always described, but of the
        /// Toggle children only the first.
        /// </summary>
        private static StringBuilder Describe(Transform t, int depth, StringBuilder sb)
        {
            RectTransform r = t as RectTransform;
            sb.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (inactive)");
            if (r != null)
            {
                sb.Append($"  anchors {r.anchorMin:F2}-{r.anchorMax:F2} pivot {r.pivot:F2} pos {r.anchoredPosition:F1} size {r.sizeDelta:F1} rect {r.rect.size:F1}");
            }

            sb.Append("  [").Append(string.Join(", ", t.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name))).AppendLine("]");
            int shown = 0;
            foreach (Transform child in t)
            {
                // shown++ >= 1 is false for the first Toggle child and true for each later one.
                if (child.GetComponent<Toggle>() != null && shown++ >= 1)
                {
                    continue;   // one item stands for all of them
                }

                Describe(child, depth + 1, sb);
            }

            return sb;
        }

        // A scene probe: the scene's objects, its components and what talks to them.
        private System.Collections.IEnumerator Probe(string scene, string pattern)
        {
            Log("probe: loading " + scene);
            // Requests spawn 0 of the scene; the 3 s wait before polling keeps the poll from
            // ending at once when that scene is already active.
            NetworkLevelLoader.Instance.RequestSwitchArea(scene, 0, 1.5f, false);
            yield return WaitRealtime(3f);
            float deadline = Time.realtimeSinceStartup + 300f;
            while (!InGameplay(scene))
            {
                if (Time.realtimeSinceStartup > deadline)
                {
                    Fail("probe: " + scene + " did not load");
                    yield break;
                }

                yield return null;
            }

            yield return WaitRealtime(4f);   // let the scene's loc keys and objects settle
            string file = Path.Combine(outputDir, "probe_" + scene + ".txt");
            // A failing dump still leaves a file, holding the exception text instead.
            try
            {
                File.WriteAllText(file, DescribeProbe(scene, pattern));
            }
            catch (Exception e)
            {
                File.WriteAllText(file, e.ToString());
            }

            Log("probe: done");
        }

        /// <summary>
        /// The pattern list is split on |; only the first pattern selects objects by name, while
        /// every pattern is searched for in serialized components and graph json. Example:
        /// Door|Gate selects objects named like Door and searches text for either word.
        /// </summary>
        private static string DescribeProbe(string scene, string patternList)
        {
            string[] patterns = patternList.Split('|');
            string pattern = patterns[0];
            StringBuilder sb = new StringBuilder();
            // FindObjectsOfTypeAll also returns inactive objects; the filter keeps those of the
            // probed scene and of DontDestroyOnLoad.
            List<GameObject> objects = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.scene.name == scene || g.scene.name == "DontDestroyOnLoad").ToList();
            // own holds only the probed scene's objects whose names contain the first pattern,
            // case-blind; later sections test membership in it.
            HashSet<GameObject> own = new HashSet<GameObject>(objects.Where(g => g.scene.name == scene && g.name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0));
            sb.AppendLine($"== objects named *{pattern}* ({own.Count})");
            foreach (GameObject g in own.OrderBy(g => HierarchyPath(g.transform)))
            {
                sb.AppendLine($"  {HierarchyPath(g.transform)}  self {g.activeSelf} hierarchy {g.activeInHierarchy}  " +
                    "[" + string.Join(", ", g.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name)) + "]");
            }

            // Objects among them that a quest event toggles on, with the events' names and current stacks.
            foreach (GameObjectToggleOnQuestEvent t in own.SelectMany(g => g.GetComponents<GameObjectToggleOnQuestEvent>()))
            {
                string serialized = UnityEngine.JsonUtility.ToJson(t);
                // Quest event UIDs are taken from the component's JsonUtility output, and each
                // one's name and current stack are appended after it.
                foreach (Match uid in Regex.Matches(serialized, "\"m_eventUID\":\"([^\"]+)\""))
                {
                    serialized += $"  [{uid.Groups[1].Value} = {QuestEventDictionary.GetQuestEvent(uid.Groups[1].Value)?.EventName}, stack {QuestEventManager.Instance.GetEventCurrentStack(uid.Groups[1].Value)}]";
                }

                sb.AppendLine("  toggle on " + HierarchyPath(t.transform) + ": " + serialized
                    + "  ObjectToToggle " + (t.ObjectToToggle != null ? HierarchyPath(t.ObjectToToggle.transform) : "null"));
            }

            sb.AppendLine("== components referencing them");
            // Every declared and inherited field of every scene MonoBehaviour is read by
            // reflection and checked for references to own objects; a field that throws on reading
            // or enumerating is skipped.
            foreach (MonoBehaviour c in objects.Where(g => g.scene.name == scene).SelectMany(g => g.GetComponents<MonoBehaviour>()).Where(c => c != null))
            {
                foreach (System.Reflection.FieldInfo f in AccessTools.GetDeclaredFields(c.GetType()).Concat(BaseFields(c.GetType())).Distinct())
                {
                    object v;
                    try { v = f.GetValue(c); } catch { continue; }
                    List<string> hits;
                    try { hits = References(v).Where(own.Contains).Select(g => g.name).ToList(); } catch { continue; }
                    if (hits.Count > 0)
                    {
                        sb.AppendLine($"  {HierarchyPath(c.transform)} {c.GetType().Name}.{f.Name} -> {string.Join(", ", hits)}  (enabled {c.enabled})");
                    }
                }
            }

            sb.AppendLine("== components whose serialized data mentions a pattern");
            foreach (MonoBehaviour c in objects.Where(g => g.scene.name == scene).SelectMany(g => g.GetComponents<MonoBehaviour>()).Where(c => c != null))
            {
                if (c is GraphOwner)
                {
                    continue;   // the graph's own json is dumped below
                }

                string serialized;
                try { serialized = UnityEngine.JsonUtility.ToJson(c); } catch { continue; }
                if (patterns.Any(p => serialized.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // Serialized text over 1500 characters is cut to its first 1500 followed by an
                    // ellipsis.
                    sb.AppendLine($"  {HierarchyPath(c.transform)} {c.GetType().Name} (active {c.isActiveAndEnabled}): {(serialized.Length > 1500 ? serialized.Substring(0, 1500) + "..." : serialized)}");
                }
            }

            sb.AppendLine("== graphs mentioning it");
            HashSet<string> usedEvents = new HashSet<string>();
            // Owners in DontDestroyOnLoad are searched too. A bound graph's serialization is
            // preferred, otherwise the graph's own serialized json, and owners with neither or
            // with no pattern match are skipped.
            foreach (GraphOwner owner in objects.SelectMany(g => g.GetComponents<GraphOwner>()).Where(o => o != null))
            {
                Graph graph = owner.graph;
                string bound = Traverse.Create(owner).Field("boundGraphSerialization").GetValue<string>();
                string json = !string.IsNullOrEmpty(bound) ? bound
                    : graph != null ? Traverse.Create(graph).Field("_serializedGraph").GetValue<string>() : null;
                if (json == null || !patterns.Any(p => json.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    continue;
                }

                sb.AppendLine("  " + HierarchyPath(owner.transform) + " (" + owner.gameObject.scene.name + ") " + owner.GetType().Name + " "
                    + $"graph {graph?.name}, active {owner.isActiveAndEnabled}:\n{json}\n");
                // UIDs go into a set, so an event used by several graphs is listed once below.
                foreach (Match uid in Regex.Matches(json, "m_eventUID\":\"([^\"]+)\""))
                {
                    usedEvents.Add(uid.Groups[1].Value);
                }
            }

            sb.AppendLine("== quest events used by those graphs");
            foreach (string uid in usedEvents)
            {
                QuestEventSignature e = QuestEventDictionary.GetQuestEvent(uid);
                // An unknown UID prints ?, but its current stack is still looked up.
                sb.AppendLine("  " + uid + ": " + (e == null ? "?" : $"{e.ParentSection?.Name}/{e.EventName} \"{e.Description}\" timed {e.IsTimedEvent} stackable {e.IsStackable} savable {e.Savable}") + $"  stack now {QuestEventManager.Instance.GetEventCurrentStack(uid)}");
            }

            sb.AppendLine("== interactions");
            // Lists every interaction in the scene and in DontDestroyOnLoad, whether or not it
            // matches a pattern.
            foreach (InteractionBase i in objects.SelectMany(g => g.GetComponents<InteractionBase>()).Where(i => i != null))
            {
                sb.AppendLine($"  {HierarchyPath(i.transform)} {i.GetType().Name}  active {i.gameObject.activeInHierarchy} at {i.transform.position:F0}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Fields declared on each base type up to but not including MonoBehaviour, so
        /// MonoBehaviour's own fields and those above it are left out; with the type's declared
        /// fields this covers the script's chain.
        /// </summary>
        private static IEnumerable<System.Reflection.FieldInfo> BaseFields(Type type)
        {
            for (type = type.BaseType; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (System.Reflection.FieldInfo f in AccessTools.GetDeclaredFields(type))
                {
                    yield return f;
                }
            }
        }

        /// <summary>
        /// Yields the GameObjects a field value points at: the object itself, a component's object,
        /// or the objects and components in a collection one level deep. Strings are skipped though
        /// they are enumerable, and destroyed Unity objects fail the != null tests.
        /// </summary>
        private static IEnumerable<GameObject> References(object value)
        {
            switch (value)
            {
                case GameObject g when g != null:
                    yield return g;
                    yield break;
                case Component c when c != null:
                    yield return c.gameObject;
                    yield break;
                case string _:
                    yield break;
                case System.Collections.IEnumerable en:
                    foreach (object o in en)
                    {
                        if (o is GameObject go && go != null)
                        {
                            yield return go;
                        }
                        else if (o is Component comp && comp != null)
                        {
                            yield return comp.gameObject;
                        }
                    }

                    yield break;
            }
        }

        /// <summary>
        /// Empties survey.txt, writes the name tables, then loads each scene at spawn 0 and appends
        /// its description. A scene that does not load within five minutes ends the whole survey;
        /// an exception while describing one is written in its place and the next scene follows.
        /// </summary>
        private System.Collections.IEnumerator Survey()
        {
            string file = Path.Combine(outputDir, "survey.txt");
            File.WriteAllText(file, "");
            string[] args = Environment.GetCommandLineArgs();
            int surveyIndex = Array.IndexOf(args, "--dtn-survey-scenes");
            // --dtn-survey-scenes takes a comma list such as Berg,Caldera; the single word all is
            // replaced below by the build's area scenes.
            string[] scenes = surveyIndex >= 0 && surveyIndex + 1 < args.Length ? args[surveyIndex + 1].Split(',') : SurveyScenes;
            if (surveyIndex >= 0 && surveyIndex + 1 < args.Length && args[surveyIndex + 1] == "all")
            {
                // Every area scene of the build but the standalone tutorial.
                scenes = AreaManager.ActiveScenes.Where(s => AreaManager.Instance.GetAreaFromSceneName(s) != null && s != "Tutorial_Standalone").ToArray();
            }

            File.AppendAllText(file, DescribeNameTables());
            foreach (string scene in scenes)
            {
                Log("survey: loading " + scene);
                NetworkLevelLoader.Instance.RequestSwitchArea(scene, 0, 1.5f, false);
                float deadline = Time.realtimeSinceStartup + 300f;
                yield return WaitRealtime(3f);
                while (!InGameplay(scene))
                {
                    if (Time.realtimeSinceStartup > deadline)
                    {
                        Fail("survey: " + scene + " did not load");
                        yield break;
                    }

                    yield return null;
                }

                yield return WaitRealtime(4f);   // let the doors, the spawns and the scene loc keys settle
                try
                {
                    File.AppendAllText(file, DescribeScene(scene));
                }
                catch (Exception e)
                {
                    File.AppendAllText(file, $"== {scene}: {e}\n");
                }
            }

            Log("survey: done");
        }

        /// <summary>
        /// Builds one scene's block: a heading with area id and name, the spawn table with
        /// GetAreaName for each index, the doors with their target area and spawn, and the
        /// non-player characters with their nearest spawn.
        /// </summary>
        private static string DescribeScene(string scene)
        {
            StringBuilder sb = new StringBuilder();
            Area area = AreaManager.Instance.GetAreaFromSceneName(scene);
            // Throws when the scene has no Area; Survey catches that and writes the error in the
            // scene's place.
            AreaManager.AreaEnum id = (AreaManager.AreaEnum)area.ID;
            sb.AppendLine($"== {scene} ({id}, \"{area.GetName()}\")");
            // Without a SpawnPointManager the table is empty, and every character is then reported
            // at spawn -1.
            Transform[] spawns = SpawnPointManager.Instance != null ? SpawnPointManager.Instance.SpawnPoints : new Transform[0];
            sb.AppendLine($"spawn points: {spawns.Length}");
            for (int j = 0; j < spawns.Length; j++)
            {
                Transform sp = spawns[j];
                sb.AppendLine($"  spawn {j}: {(sp != null ? sp.name : "null")} at {(sp != null ? sp.position.ToString("F0") : "-")}" +
                    "  GetAreaName \"" + AreaManager.Instance.GetAreaName(id, j) + "\"");
            }

            sb.AppendLine("doors:");
            // Includes inactive doors, whose active state is printed on each line.
            foreach (InteractionSwitchArea door in Resources.FindObjectsOfTypeAll<InteractionSwitchArea>().Where(d => d.gameObject.scene.name == scene))
            {
                string locKey = Traverse.Create(door).Field("m_overrideAreaLocKey").GetValue<string>();
                Area target = AreaManager.Instance.GetArea(door.Area);
                sb.AppendLine($"  {door.transform.position:F0} -> {door.Area} ({(target != null ? target.SceneName : null)}) spawn {door.SpawnPoint}" +
                    "  name \"" + AreaManager.Instance.GetAreaName(door.Area, door.SpawnPoint) + "\"" +
                    (string.IsNullOrEmpty(locKey) ? "" : "  override " + locKey + " \"" + LocalizationManager.Instance.GetLoc(locKey) + "\"") +
                    $"  active {door.gameObject.activeInHierarchy}  path {HierarchyPath(door.transform)}");
            }

            sb.AppendLine("characters (nearest spawn):");
            foreach (Character c in CharacterManager.Instance.Characters.Values.Where(c => c != null && !c.IsLocalPlayer))
            {
                // -1 and float.MaxValue remain when no spawn point exists; otherwise the closest
                // index wins, the first one on ties since only a smaller distance replaces it.
                int nearest = -1;
                float best = float.MaxValue;
                for (int j = 0; j < spawns.Length; j++)
                {
                    if (spawns[j] == null) continue;
                    float d = Vector3.Distance(spawns[j].position, c.transform.position);
                    if (d < best) { best = d; nearest = j; }
                }

                // m_nameLocKey is private and read through Traverse.
                string locKey = Traverse.Create(c).Field("m_nameLocKey").GetValue<string>();
                sb.AppendLine($"  spawn {nearest} ({best:F0} m): \"{c.Name}\" key {locKey} uid {c.UID} hp {c.Stats?.MaxHealth:F0} ai {c.IsAI} faction {c.Faction}" +
                    $" active {c.gameObject.activeInHierarchy} at {c.transform.position:F0}  {c.gameObject.name}");
            }

            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Lists each small dungeon's per-spawn loc keys with their text, then tries three key
        /// stems with suffixes 0 to 14 and lists only the keys that resolve.
        /// </summary>
        private static string DescribeNameTables()
        {
            StringBuilder sb = new StringBuilder("== name tables\n");
            foreach (SmallDungeonName s in AreaManager.Instance.SmallDungeonNames)
            {
                sb.AppendLine($"  {s.SmallDungeon}: " + string.Join(" | ", s.SpawnIndexLocKey.Select((key, i) => $"[{i}] {key} \"{LocalizationManager.Instance.GetLoc(key)}\"")));
            }

            string loc = null;
            foreach (string key in new[] { "Scene_Harmattan_DungeonsSmall", "Scene_Caldera_SmallDungeon", "Scene_Caldera_SmallDungeon0" })
            {
                for (int i = 0; i <= 14; i++)
                {
                    if (LocalizationManager.Instance.TryGetLoc(key + i, out loc))
                    {
                        sb.AppendLine($"  {key}{i} \"{loc}\"");
                    }
                }
            }
            sb.AppendLine(); return sb.ToString();
        }

        /// <summary>
        /// Joins names from the root down with /, so Button under Panel under Root gives
        /// Root/Panel/Button.
        /// </summary>
        private static string HierarchyPath(Transform t)
        {
            string path = t.name;
            for (t = t.parent; t != null; t = t.parent)
            {
                path = t.name + "/" + path;
            }

            return path;
        }
    }
}
