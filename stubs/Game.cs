// Stand-in for the game itself: its managers, the debug Character Cheats panel, the characters,
// the level loader and the store. The world they describe, its areas, names, scenes, doors and
// characters, is read from world.tsv next to this assembly. The store answers unpaid: no DLC is
// installed or owned unless a test's own call says so.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public static class OTWStoreAPI
{
    public enum DLCs { None, DLC1 }
}

public static class Global
{
    public static bool CheatsEnabled;
}

public class Area
{
    public int ID;
    public string SceneName;
    public string DefaultName;
    public string NameLocKey;
    public OTWStoreAPI.DLCs DLCId;
    internal string Family;
    internal int SpawnPoints;

    // Gives the loc text of the name key, else the default name.
    public string GetName()
    {
        string loc;
        return LocalizationManager.Instance.TryGetLoc(NameLocKey, out loc) ? loc : DefaultName;
    }
}

public class AreaFamily
{
    public string FamilyName;
}

public class SmallDungeonName
{
    public string SmallDungeon;
    public string[] SpawnIndexLocKey;
}

// Reads the world file: one record a line, its kind first and its fields split by tabs.
internal static class World
{
    private static List<string[]> s_lines;

    internal static IEnumerable<string[]> Lines(params string[] kinds)
    {
        if (s_lines == null)
            s_lines = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(typeof(World).Assembly.Location), "world.tsv"))
                .Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split('\t')).ToList();
        return s_lines.Where(l => kinds.Contains(l[0]));
    }

    internal static Vector3 Position(string[] line, int at) =>
        new Vector3(Number(line[at]), Number(line[at + 1]), Number(line[at + 2]));

    internal static float Number(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

    // Makes a loaded scene's objects: its spawn points, each at its own place, its doors and its
    // characters.
    internal static void MakeScene(Area area)
    {
        var points = new Transform[area.SpawnPoints];
        for (int i = 0; i < points.Length; i++)
        {
            points[i] = new GameObject("SpawnPoint_" + i).transform;
            points[i].position = new Vector3(40f * i, 0f, 25f * i);
        }
        new GameObject("SpawnPointManager").AddComponent<SpawnPointManager>().SpawnPoints = points;

        foreach (string[] d in Lines("door").Where(l => l[1] == area.SceneName))
        {
            Area target = AreaManager.Instance.GetAreaFromSceneName(d[2]);
            var door = new GameObject("Door_" + d[2]).AddComponent<InteractionSwitchArea>();
            door.Area = (AreaManager.AreaEnum)target.ID;
            door.SpawnPoint = int.Parse(d[3]);
            door.m_overrideAreaLocKey = d[4];
            door.transform.position = Position(d, 5);
        }

        foreach (string[] c in Lines("character").Where(l => l[1] == area.SceneName))
        {
            var character = new GameObject(c[2]).AddComponent<Character>();
            character.m_nameLocKey = c[3];
            character.UID = c[4];
            character.Stats = character.gameObject.AddComponent<CharacterStats>();
            character.Stats.MaxHealth = World.Number(c[5]);
            character.IsAI = bool.Parse(c[6]);
            character.Faction = c[7];
            character.transform.position = Position(c, 8);
        }
    }
}

public class AreaManager : MonoBehaviour
{
    public enum AreaEnum { }

    public static AreaManager Instance;
    public static AreaFamily[] AreaFamilies;
    public static string[] ActiveScenes;

    public Area[] Areas;
    public SmallDungeonName[] SmallDungeonNames;

    private void Awake()
    {
        Instance = this;
        AreaFamilies = World.Lines("family").Select(l => new AreaFamily { FamilyName = l[1] }).ToArray();
        ActiveScenes = World.Lines("area", "build").Select(l => l[l[0] == "area" ? 2 : 1]).ToArray();
        Areas = World.Lines("area").Select(l => new Area
        {
            ID = int.Parse(l[1]), SceneName = l[2], DefaultName = l[3], NameLocKey = l[4],
            DLCId = (OTWStoreAPI.DLCs)Enum.Parse(typeof(OTWStoreAPI.DLCs), l[5]), Family = l[6],
            SpawnPoints = int.Parse(l[7])
        }).ToArray();
        SmallDungeonNames = World.Lines("spawnnames")
            .Select(l => new SmallDungeonName { SmallDungeon = l[1], SpawnIndexLocKey = l.Skip(2).ToArray() }).ToArray();
    }

    public Area GetAreaFromSceneName(string _sceneName) => Areas.FirstOrDefault(a => a.SceneName == _sceneName);

    public Area GetArea(AreaEnum _area) => Areas.FirstOrDefault(a => a.ID == (int)_area);

    // Gives the text of the spawn's name key, where the area has one, else the area's name.
    public string GetAreaName(AreaEnum _area, int _spawnPoint)
    {
        Area area = GetArea(_area);
        SmallDungeonName names = SmallDungeonNames.FirstOrDefault(n => n.SmallDungeon == area?.SceneName);
        string loc;
        return names != null && _spawnPoint < names.SpawnIndexLocKey.Length
            && LocalizationManager.Instance.TryGetLoc(names.SpawnIndexLocKey[_spawnPoint], out loc)
                ? loc
                : area?.GetName();
    }

    public OTWStoreAPI.DLCs GetAreaDLC(string _sceneName) =>
        GetAreaFromSceneName(_sceneName)?.DLCId ?? OTWStoreAPI.DLCs.None;
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager Instance;

    public string CurrentLanguage = "English";
    private Dictionary<string, string> m_texts;

    private void Awake()
    {
        Instance = this;
        m_texts = World.Lines("loc").ToDictionary(l => l[1], l => l[2]);
    }

    public bool TryGetLoc(string _key, out string _loc)
    {
        _loc = null;
        return _key != null && m_texts.TryGetValue(_key, out _loc);
    }

    // Gives the text of the key, or the key itself when it has none.
    public string GetLoc(string _key)
    {
        string loc;
        return TryGetLoc(_key, out loc) ? loc : _key;
    }
}

public class StoreManager : MonoBehaviour
{
    public static StoreManager Instance;

    // Only a test's own call fills these.
    internal readonly HashSet<OTWStoreAPI.DLCs> m_installed = new HashSet<OTWStoreAPI.DLCs>();
    internal readonly HashSet<OTWStoreAPI.DLCs> m_owned = new HashSet<OTWStoreAPI.DLCs>();

    private void Awake() => Instance = this;

    public bool IsDlcInstalled(OTWStoreAPI.DLCs _dlc) => _dlc == OTWStoreAPI.DLCs.None || m_installed.Contains(_dlc);

    public string GetDLCName(OTWStoreAPI.DLCs _dlc) => _dlc.ToString();
}

public class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance;

    private void Awake() => Instance = this;

    public Dictionary<string, Character> Characters =>
        Resources.FindObjectsOfTypeAll<Character>().ToDictionary(c => c.UID);

    public Character GetFirstLocalCharacter() => Resources.FindObjectsOfTypeAll<Character>().FirstOrDefault(c => c.IsLocalPlayer);

    public bool GetAllPlayersOwnDLC(OTWStoreAPI.DLCs _dlc) =>
        _dlc == OTWStoreAPI.DLCs.None || StoreManager.Instance.m_owned.Contains(_dlc);
}

public class CharacterStats : MonoBehaviour
{
    public float MaxHealth;
}

public class Character : MonoBehaviour
{
    [SerializeField] internal string m_nameLocKey;

    public string UID;
    public bool IsLocalPlayer;
    public bool IsAI;
    public bool IsDead;
    public string Faction;
    public CharacterStats Stats;
    public CharacterUI CharacterUI;

    // Gives the loc text of the name key, else the object's name.
    public string Name
    {
        get
        {
            string loc;
            return LocalizationManager.Instance.TryGetLoc(m_nameLocKey, out loc) ? loc : name;
        }
    }
}

public class CharacterUI : MonoBehaviour
{
    // Prints the notice: the key's loc text with its arguments.
    public void ShowInfoNotificationLoc(string _locKey, string[] _args) =>
        Console.WriteLine("Notice: " + string.Format(LocalizationManager.Instance.GetLoc(_locKey), _args));
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager Instance;
    public CanvasGroup MasterCanvas;

    private void Awake()
    {
        Instance = this;
        MasterCanvas = gameObject.AddComponent<CanvasGroup>();
    }
}

public class DeveloperToolManager : MonoBehaviour
{
    private static readonly KeyCode[] TOGGLE_KEYS = { KeyCode.LeftControl, KeyCode.F12 };

    private const int CharacterCheats = 1;

    // Tool 1 is the Character Cheats panel; the stand-in has no other.
    public void ShowDeveloperTool(int _index)
    {
        if (_index == CharacterCheats) GetComponentInChildren<DT_CharacterCheats>(true).Show();
    }

    public void HideCurrentDisplayedTool() => GetComponentInChildren<DT_CharacterCheats>(true).gameObject.SetActive(false);
}

public class DT_CharacterCheats : MonoBehaviour
{
    // These place the dropdowns from the upper left of the screen and size them.
    private const float DropdownLeft = 200f, DropdownTop = 60f, DropdownStep = 40f;
    private static readonly Vector2 DropdownSize = new Vector2(300f, 30f);

    private List<string>[] m_activeScenes;
    private Dropdown[] m_ddFamilies;
    private int m_lastSelectedAreaFamilyIndex;
    private DeveloperToolManager m_manager;

    public CharacterUI CharacterUI => GetComponentInParent<CharacterUI>();

    private void Start()
    {
        m_manager = GetComponentInParent<DeveloperToolManager>();
        InitAreaSwitches();
    }

    // Makes one list per family and a last one for the rest, each with the build's scenes that have an
    // area, but the standalone tutorial and the areas whose DLC is not installed; one dropdown a
    // list, with an empty option 0 and then the areas' names.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitAreaSwitches()
    {
        AreaFamily[] families = AreaManager.AreaFamilies;
        m_activeScenes = Enumerable.Range(0, families.Length + 1).Select(f => new List<string>()).ToArray();
        foreach (string scene in AreaManager.ActiveScenes)
        {
            Area area = AreaManager.Instance.GetAreaFromSceneName(scene);
            if (area == null || scene == "Tutorial_Standalone" || !StoreManager.Instance.IsDlcInstalled(area.DLCId)) continue;
            int family = Array.FindIndex(families, f => f.FamilyName == area.Family);
            m_activeScenes[family < 0 ? families.Length : family].Add(scene);
        }

        m_ddFamilies = new Dropdown[m_activeScenes.Length];
        for (int f = 0; f < m_activeScenes.Length; f++)
        {
            var rect = (RectTransform)new GameObject("Family " + f, typeof(RectTransform)).transform;
            rect.SetParent(transform, false);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = DropdownSize;
            m_ddFamilies[f] = rect.gameObject.AddComponent<Dropdown>();
            m_ddFamilies[f].options.Add(new Dropdown.OptionData(""));
            m_ddFamilies[f].options.AddRange(m_activeScenes[f].Select(s =>
                new Dropdown.OptionData(AreaManager.Instance.GetAreaFromSceneName(s).GetName())));
            m_ddFamilies[f].onValueChanged.AddListener(OnAreaSwitch);
        }
        PlaceDropdowns();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        gameObject.SetActive(true);
        PlaceDropdowns();
    }

    // Places the dropdowns from the top of the screen as it is now.
    private void PlaceDropdowns()
    {
        for (int f = 0; m_ddFamilies != null && f < m_ddFamilies.Length; f++)
            m_ddFamilies[f].transform.position = new Vector3(DropdownLeft, Screen.height - DropdownTop - f * DropdownStep, 0f);
    }

    public void OnSceneFamilyClicked(int _index) => m_lastSelectedAreaFamilyIndex = _index;

    // Runs the game's own switch: it loads the scene of that option of the family last clicked,
    // at spawn 0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAreaSwitch(int _index)
    {
        List<string> scenes = m_activeScenes[m_lastSelectedAreaFamilyIndex];
        if (_index < 1 || _index > scenes.Count) return;
        NetworkLevelLoader.Instance.RequestSwitchArea(scenes[_index - 1]);
        m_manager.HideCurrentDisplayedTool();
    }
}

public class NetworkLevelLoader : MonoBehaviour
{
    public static NetworkLevelLoader Instance;

    public bool IsOverallLoadingDone { get; private set; } = true;

    private void Awake() => Instance = this;

    public void RequestSwitchArea(string _levelName, int _spawnPoint = 0, float _delay = 1.5f, bool _save = false) =>
        RequestSwitchArea(0f, _levelName, _spawnPoint, _delay, _save);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestSwitchArea(float _fadeTime, string _levelName, int _spawnPoint, float _delay, bool _save)
    {
        Area area = AreaManager.Instance.GetAreaFromSceneName(_levelName);
        if (area == null)
        {
            Console.WriteLine("NetworkLevelLoader: no scene " + _levelName + " to load");
            return;
        }
        IsOverallLoadingDone = false;
        StartCoroutine(Load(area, _spawnPoint, _delay));
    }

    // After the delay the old scene's objects go, the new scene's are made, and the player stands
    // on the spawn point asked for, else on spawn 0.
    private IEnumerator Load(Area area, int spawn, float delay)
    {
        float end = Time.realtimeSinceStartup + delay;
        while (Time.realtimeSinceStartup < end) yield return null;
        string old = UnityEngine.SceneManagement.SceneManager.s_active;
        foreach (GameObject g in GameObject.s_all.Where(g => g.transform.parent is null && g.m_scene == old).ToList())
            Destroy(g);
        UnityEngine.SceneManagement.SceneManager.s_active = area.SceneName;
        World.MakeScene(area);
        Transform[] points = SpawnPointManager.Instance.SpawnPoints;
        CharacterManager.Instance.GetFirstLocalCharacter().transform.position =
            points[spawn < points.Length ? spawn : 0].position;
        IsOverallLoadingDone = true;
    }
}

public class SpawnPointManager : MonoBehaviour
{
    public static SpawnPointManager Instance;
    public Transform[] SpawnPoints;

    private void Awake() => Instance = this;
}

public class InteractionBase : MonoBehaviour { }

public class InteractionSwitchArea : InteractionBase
{
    public AreaManager.AreaEnum Area;
    public int SpawnPoint;
    [SerializeField] internal string m_overrideAreaLocKey;
}

public class GameObjectToggleOnQuestEvent : MonoBehaviour
{
    public GameObject ObjectToToggle;
    [SerializeField] internal string m_eventUID;
}

public class QuestEventSection
{
    public string Name;
}

public class QuestEventSignature
{
    public string EventName;
    public string Description;
    public QuestEventSection ParentSection;
    public bool IsTimedEvent;
    public bool IsStackable;
    public bool Savable;
}

public static class QuestEventDictionary
{
    private static readonly Dictionary<string, QuestEventSignature> s_events = new Dictionary<string, QuestEventSignature>();

    public static QuestEventSignature GetQuestEvent(string _eventUID)
    {
        QuestEventSignature e;
        return s_events.TryGetValue(_eventUID, out e) ? e : null;
    }
}

public class QuestEventManager : MonoBehaviour
{
    public static QuestEventManager Instance;
    private readonly Dictionary<string, int> m_stacks = new Dictionary<string, int>();

    private void Awake() => Instance = this;

    public int GetEventCurrentStack(string _eventUID)
    {
        int stack;
        return m_stacks.TryGetValue(_eventUID, out stack) ? stack : 0;
    }
}
