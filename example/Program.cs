// The host's part of a game session, done as the game and BepInEx do it: it makes the game's
// managers and the player with its UI and Character Cheats panel, loads the plug-in as BepInEx's
// chainloader does, loads Berg and runs frames while the plug-in has coroutines, then takes a
// player's actions from standard input until its end: "lists", "pick F N", "open F".
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using DebugTeleportNames;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    public static void Start()
    {
        var managers = new GameObject("Managers", typeof(LocalizationManager), typeof(AreaManager), typeof(StoreManager),
            typeof(CharacterManager), typeof(NetworkLevelLoader), typeof(MenuManager), typeof(QuestEventManager));
        UnityEngine.Object.DontDestroyOnLoad(managers);

        var ui = new GameObject("CharacterUI", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup), typeof(CharacterUI));
        var tools = new GameObject("DeveloperToolManager", typeof(RectTransform), typeof(DeveloperToolManager));
        tools.transform.SetParent(ui.transform);
        var panel = new GameObject("DT_CharacterCheats", typeof(RectTransform), typeof(DT_CharacterCheats));
        panel.transform.SetParent(tools.transform);
        panel.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(ui);

        var player = new GameObject("Player").AddComponent<Character>();
        player.UID = "player";
        player.IsLocalPlayer = true;
        player.CharacterUI = ui.GetComponent<CharacterUI>();
        UnityEngine.Object.DontDestroyOnLoad(player);
    }

    public static Plugin LoadPlugin()
    {
        BepInPlugin info = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
        new ManualLogSource("BepInEx").LogInfo($"Loading [{info.Name} {info.Version}]");
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        return manager.AddComponent<Plugin>();
    }

    // Steps one frame, then as many as the coroutines need to end.
    public static void RunFrames()
    {
        do FrameLoop.Step();
        while (FrameLoop.Busy);
    }

    // Opens the Character Cheats panel as its toggle key does, and selects family F.
    public static DT_CharacterCheats OpenPanel(int family)
    {
        DeveloperToolManager tools = CharacterManager.Instance.GetFirstLocalCharacter().CharacterUI
            .GetComponentInChildren<DeveloperToolManager>(true);
        tools.ShowDeveloperTool(1);
        RunFrames();
        DT_CharacterCheats panel = tools.GetComponentInChildren<DT_CharacterCheats>(true);
        panel.OnSceneFamilyClicked(family);
        return panel;
    }

    public static Dropdown[] Dropdowns(DT_CharacterCheats panel) =>
        Traverse.Create(panel).Field("m_ddFamilies").GetValue<Dropdown[]>();

    // Opens a dropdown's list and gives the world corners of its rows.
    public static Vector3[][] OpenRows(Dropdown dropdown)
    {
        dropdown.Show();
        return dropdown.transform.Find("Dropdown List").GetComponentsInChildren<Toggle>().Select(r =>
        {
            var corners = new Vector3[4];
            ((RectTransform)r.transform).GetWorldCorners(corners);
            return corners;
        }).ToArray();
    }

    // Tells whether no corner lies more than half a pixel outside the screen.
    public static bool OnScreen(Vector3[] corners) =>
        corners.All(c => c.x >= -0.5f && c.y >= -0.5f && c.x <= Screen.width + 0.5f && c.y <= Screen.height + 0.5f);

    private static void Main()
    {
        Start();
        LoadPlugin();
        NetworkLevelLoader.Instance.RequestSwitchArea("Berg");
        RunFrames();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int[] numbers = words.Skip(1).Select(w => int.TryParse(w, out int n) ? n : -1).ToArray();
            int families = AreaManager.AreaFamilies.Length + 1;
            if (words.Length == 1 && words[0] == "lists") Lists();
            else if (words.Length == 3 && words[0] == "pick" && numbers[0] >= 0 && numbers[0] < families) Pick(numbers[0], numbers[1]);
            else if (words.Length == 2 && words[0] == "open" && numbers[0] >= 0 && numbers[0] < families) Open(numbers[0]);
            else if (words.Length > 0) Console.WriteLine($"actions: lists, pick F N, open F (F a family, 0 to {families - 1})");
        }
    }

    private static void Lists()
    {
        Dropdown[] dropdowns = Dropdowns(OpenPanel(0));
        for (int f = 0; f < dropdowns.Length; f++)
        {
            Console.WriteLine($"{f} {(f < AreaManager.AreaFamilies.Length ? AreaManager.AreaFamilies[f].FamilyName : "Others")}");
            for (int i = 1; i < dropdowns[f].options.Count; i++)
                Console.WriteLine($"  {i} {dropdowns[f].options[i].text}");
        }
    }

    private static void Pick(int family, int option)
    {
        Dropdowns(OpenPanel(family))[family].value = option;
        RunFrames();
        Transform player = CharacterManager.Instance.GetFirstLocalCharacter().transform;
        Transform[] spawns = SpawnPointManager.Instance.SpawnPoints;
        int nearest = Enumerable.Range(0, spawns.Length)
            .OrderBy(i => Vector3.Distance(spawns[i].position, player.position)).First();
        Console.WriteLine($"in {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}, nearest spawn {nearest}, "
            + $"{Vector3.Distance(spawns[nearest].position, player.position):F1} m from it");
    }

    private static void Open(int family)
    {
        Dropdown dropdown = Dropdowns(OpenPanel(family))[family];
        Vector3[][] rows = OpenRows(dropdown);
        int columns = rows.Select(corners => corners[0].x).Distinct().Count();
        int off = rows.Count(corners => !OnScreen(corners));
        Console.WriteLine($"{rows.Length} rows in {columns} columns, {off} off screen");
        dropdown.Hide();
    }
}
