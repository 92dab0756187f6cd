/*
 * These tests cover three things: loading the plug-in from its config file, the destination lists
 * built for the area-switch dropdowns, and the teleports made when an entry is picked. The list
 * and teleport tests go through Destinations.Build and AreaSwitchPatches, and they check options,
 * labels and the scene and position that result.
 */
using System.IO;
using System.Linq;
using BepInEx;
using DebugTeleportNames;
using HarmonyLib;
using UnityEngine.UI;
using Xunit;

public class LoadTests : Session
{
    [Fact]
    public void LoadingReadsTheConfigFileAndPatchesThePanelAndDropdowns()
    {
        // The config file is named after the plug-in GUID and lies in BepInEx's config folder.
        string cfg = Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");
        Directory.CreateDirectory(Paths.ConfigPath);
        // Both settings are written opposite to what later tests treat as the default, so the
        // asserts show the file was read.
        File.WriteAllText(cfg, "[Area switch]\nSort by name = false\nShow scene name = true\n");
        try
        {
            Host.Start();
            Host.LoadPlugin();
        }
        finally
        {
            // The file is deleted even when loading fails, so other tests don't pick up these
            // settings.
            File.Delete(cfg);
        }

        Assert.False(Plugin.SortByName.Value);
        Assert.True(Plugin.ShowSceneName.Value);
        // Each of three cheat-panel methods and Dropdown.Show must list the plug-in GUID among its
        // Harmony patch owners.
        foreach (var method in new[] { "InitAreaSwitches", "Show", "OnAreaSwitch" }
                     .Select(m => AccessTools.Method(typeof(DT_CharacterCheats), m))
                     .Append(AccessTools.Method(typeof(Dropdown), "Show")))
            Assert.Contains(Plugin.GUID, Harmony.GetPatchInfo(method).Owners);
    }
}

public class ListTests : GameTest
{
    [Fact]
    public void EachDropdownShowsOneNamedEntryPerDestination()
    {
        DT_CharacterCheats panel = Host.OpenPanel(0);
        Dropdown[] dropdowns = Host.Dropdowns(panel);
        for (int f = 0; f < dropdowns.Length; f++)
        {
            var built = AreaSwitchPatches.Get(panel, f);
            // Option 0 is no destination, so options 1 onward match the built list in order, and
            // Get with an option index returns the very same entry object.
            Assert.Equal(built.Select(d => d.Label), dropdowns[f].options.Skip(1).Select(o => o.text));
            for (int i = 1; i < dropdowns[f].options.Count; i++)
                Assert.Same(built[i - 1], AreaSwitchPatches.Get(panel, f, i));
        }
        var berg = dropdowns[3].options.Select(o => o.text).ToList();
        // Dropdown 3 starts with the blank option, then Berg and Emercar, then dungeons in name
        // order.
        Assert.Equal(new[] { "", "Berg", "Emercar", "Amber Grotto", "Bear Den", "Cold Mine" }, berg.Take(6));
        Assert.Contains("Ghost Pass", dropdowns[0].options.Select(o => o.text));
        Assert.Contains("Ghost Pass (East)", dropdowns[0].options.Select(o => o.text));
        // Dropdown 4 holds only the blank option.
        Assert.Single(dropdowns[4].options);
    }

    [Fact]
    public void TheTableGivesSpawnsNamedByLocKeyByTheGameOrByNumber()
    {
        var hallowed = Destinations.Build(new[] { "HallowedDungeonsSmall" });
        // Spawn 8 of HallowedDungeonsSmall has no entry, so the list jumps from 7 to 9.
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 9 }, hallowed.Select(d => d.Spawn).OrderBy(s => s));
        Assert.Contains(hallowed, d => d.Spawn == 9 && d.Label == "Witch Hut");
        var antique = Destinations.Build(new[] { "AntiqueFieldDungeonsSmall" });
        Assert.Contains(antique, d => d.Spawn == 1 && d.Label == "Clay Pit");
        // Without a known name, a spawn is labelled with the area name and "#" plus its spawn
        // number.
        Assert.Contains(antique, d => d.Spawn == 6 && d.Label == "Antique Ruins #6");
        Assert.Contains(Destinations.Build(new[] { "AbrassarDungeonsSmall" }), d => d.Spawn == 4 && d.Label == "Abrassar Dens #4");
        Assert.Equal(new[] { "Caldera Arenas: Elite Crimson Avatar", "Caldera Arenas: Elite Gargoyles",
                "Caldera Arenas: Elite Torcrab", "Caldera Arenas: Grandmother" },
            Destinations.Build(new[] { "CalderaDungeonsBosses" }).Select(d => d.Label));
    }

    [Fact]
    public void KindsComeInOrderThenNamesOrTheBuildOrder()
    {
        string[] scenes = { "Emercar_Dungeon1", "Emercar_Dungeon3", "Emercar", "Berg" };
        Assert.Equal(new[] { "Berg", "Emercar", "Amber Grotto", "Wolf Barrow" }, Destinations.Build(scenes).Select(d => d.Label));
        Plugin.SortByName.Value = false;
        // With sorting off the towns still come first, but the dungeons keep the order given:
        // Dungeon1's Wolf Barrow comes before Dungeon3's Amber Grotto.
        Assert.Equal(new[] { "Berg", "Emercar", "Wolf Barrow", "Amber Grotto" }, Destinations.Build(scenes).Select(d => d.Label));
    }

    [Fact]
    public void CollidingLabelsAreQualifiedByDefaultNameElseSceneAndSpawn()
    {
        var labels = Destinations.Build(new[] { "Chersonese_Dungeon4", "Chersonese_Dungeon3", "ChersoneseDungeonsSmall" })
            .Select(d => d.Label).ToList();
        Assert.Contains("Ghost Pass", labels);
        Assert.Contains("Ghost Pass (East)", labels);
        // The two Bandit Hideout spawns share a name, so each gets its scene and spawn number
        // added.
        Assert.Contains("Bandit Hideout (ChersoneseDungeonsSmall #4)", labels);
        Assert.Contains("Bandit Hideout (ChersoneseDungeonsSmall #5)", labels);
        // After qualifying, no two labels are equal.
        Assert.Equal(labels.Count, labels.Distinct().Count());
    }

    [Fact]
    public void SceneNamesFollowTheNamesWhenAsked()
    {
        Plugin.ShowSceneName.Value = true;
        // Scenes with several spawns add the scene and spawn number; Emercar_Dungeon1 adds only
        // its scene; a town such as Berg gets nothing added.
        Assert.Equal(new[] { "Berg", "Obsidian Rift (Caldera_Dungeon10 #0)", "Obsidian Rift: Bottom Entrance (Caldera_Dungeon10 #2)",
                "Obsidian Rift: Top Entrance (Caldera_Dungeon10 #1)", "Wolf Barrow (Emercar_Dungeon1)" },
            Destinations.Build(new[] { "Berg", "Emercar_Dungeon1", "Caldera_Dungeon10" }).Select(d => d.Label));
    }

    [Fact]
    public void AThrowingNameLookupIsLoggedAndTheSceneNameUsed()
    {
        // With no localization manager the name lookup throws, so the label falls back to the
        // scene name and the failure is logged.
        LocalizationManager.Instance = null;
        string log = Output(() => Assert.Equal("Emercar_Dungeon1", Destinations.Build(new[] { "Emercar_Dungeon1" }).Single().Label));
        Assert.Contains("No area name for Emercar_Dungeon1", log);
    }

    [Fact]
    public void ADropdownThatDriftedIsLeftAloneAndHasNoDestinations()
    {
        DT_CharacterCheats panel = Host.OpenPanel(3);
        Dropdown berg = Host.Dropdowns(panel)[3];
        // Option 0 is the blank entry and has no destination.
        Assert.Null(AreaSwitchPatches.Get(panel, 3, 0));
        berg.options.Add(new Dropdown.OptionData("extra"));
        var options = berg.options.Select(o => o.text).ToList();
        // Once a dropdown's options differ from what was built, Refresh leaves them as they are
        // and drops its destinations.
        AreaSwitchPatches.Refresh(panel);
        Assert.Equal(options, berg.options.Select(o => o.text));
        Assert.Null(AreaSwitchPatches.Get(panel, 3));
        Assert.Null(AreaSwitchPatches.Get(panel, 3, 1));
    }
}

public class TeleportTests : GameTest
{
    [Fact]
    public void ChoosingAnEntryLandsOnItsSpawnAndHidesThePanel()
    {
        DT_CharacterCheats panel = Host.OpenPanel(3);
        Dropdown berg = Host.Dropdowns(panel)[3];
        berg.value = IndexOf(berg, "Tar Pit");
        Host.RunFrames();
        Assert.Equal("EmercarDungeonsSmall", ActiveScene);
        // Tar Pit lies at spawn 9 of EmercarDungeonsSmall, and RunFrames lets the scene switch
        // finish.
        Assert.Equal(SpawnPointManager.Instance.SpawnPoints[9].position, PlayerPosition);
        Assert.False(panel.gameObject.activeSelf);
    }

    [Fact]
    public void WithoutTheDlcTheGamesNoticeShowsAndNothingSwitches()
    {
        // With DLC1 in the store's m_installed set, picking Clay Pit only logs the game's notice;
        // the scene stays Berg and no load is left running.
        StoreManager.Instance.m_installed.Add(OTWStoreAPI.DLCs.DLC1);
        Dropdown harmattan = Host.Dropdowns(Host.OpenPanel(4))[4];
        string notice = Output(() =>
        {
            harmattan.value = IndexOf(harmattan, "Clay Pit");
            Host.RunFrames();
        });
        Assert.Contains("Notice: Every player needs DLC1 to go there.", notice);
        Assert.Equal("Berg", ActiveScene);
        Assert.True(NetworkLevelLoader.Instance.IsOverallLoadingDone);
    }

    [Fact]
    public void AnOptionOfADriftedDropdownFallsThroughToTheGamesSwitch()
    {
        Dropdown berg = Host.Dropdowns(Host.OpenPanel(3))[3];
        berg.options.Add(new Dropdown.OptionData("extra"));
        // On a drifted dropdown option 3 gets no destination, so the game's own switch loads
        // Emercar_Dungeon1 at spawn 0.
        berg.value = 3;
        Host.RunFrames();
        Assert.Equal("Emercar_Dungeon1", ActiveScene);
        Assert.Equal(SpawnPointManager.Instance.SpawnPoints[0].position, PlayerPosition);
    }
}
