/*
 * Each test runs the built example program with dotnet in a new temporary working folder, with its
 * standard input closed, and reads all of its standard output. It then checks that output and the
 * files the program wrote under BepInEx/DebugTeleportNamesTest in that folder. The runs cover the
 * self-check at the default and a 1280x720 resolution, a survey of two scenes and a probe of one
 * scene.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>The example started as a game would be, with the plug-in's flags, in a fresh
/// working folder.</summary>
public class ExampleTests
{
    private static (string output, string files) Run(params string[] flags)
    {
        string folder = Directory.CreateTempSubdirectory("dtn").FullName;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        foreach (string flag in flags) start.ArgumentList.Add(flag);
        using Process process = Process.Start(start);
        // Closing input right away means any read the program makes ends at once instead of
        // waiting for a keyboard.
        process.StandardInput.Close();
        // Reading all output before waiting for exit keeps the child from blocking on a full
        // output pipe while this side waits.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The files path is relative to the fresh working folder, so each run sees only what it
        // wrote itself.
        return (output, Path.Combine(folder, "BepInEx", "DebugTeleportNamesTest"));
    }

    [Fact]
    public void TheSelfCheckRunsToItsEnd()
    {
        var (output, files) = Run("--dtn-test");
        Assert.Contains("dtn-test: done", output);
        Assert.DoesNotContain("FAILED", output);
        // areas.tsv holds tab-separated rows, here one for Berg ending in Area_Berg_Town.
        Assert.Contains("Berg\tBerg\tArea_Berg_Town", File.ReadAllText(Path.Combine(files, "areas.tsv")));
    }

    [Fact]
    public void TheSelfCheckAtASmallerScreenFindsTheListsInColumns()
    {
        var (output, _) = Run("--dtn-test", "--dtn-test-resolution", "1280x720");
        // At 1280x720 all 23 Sirocco items still land on screen, because the list is split into
        // three columns.
        Assert.Contains("layout Sirocco: 23 items, 0 off screen", output);
        Assert.Contains("-> 3 columns", output);
        Assert.Contains("dtn-test: done", output);
    }

    [Fact]
    public void TheSurveyDescribesEachScene()
    {
        var (output, files) = Run("--dtn-survey", "--dtn-survey-scenes", "Emercar,Berg");
        string survey = File.ReadAllText(Path.Combine(files, "survey.txt"));
        Assert.Contains("survey: done", output);
        Assert.Contains("== Berg (400, \"Berg\")", survey);
        Assert.Contains("  spawn 3: SpawnPoint_3 at (120, 0, 75)", survey);
        // A survey line for a door that leads to scene 400 at spawn 1, with its default name and
        // an override name.
        Assert.Contains("-> 400 (Berg) spawn 1  name \"Berg\"  override Door_BergGate \"Berg Gate\"", survey);
        Assert.Contains("\"Old Guard\" key Name_OldGuard uid emercar-guard-1 hp 250 ai True faction Guards", survey);
    }

    [Fact]
    public void TheProbeListsTheObjectsAndWhatReferencesThem()
    {
        var (_, files) = Run("--dtn-probe", "Emercar", "Spawn");
        string probe = File.ReadAllText(Path.Combine(files, "probe_Emercar.txt"));
        // The probe matches object names containing "Spawn", finding five in Emercar, and shows
        // which fields refer to them.
        Assert.Contains("== objects named *Spawn* (5)", probe);
        Assert.Contains("SpawnPointManager.SpawnPoints -> SpawnPoint_0, SpawnPoint_1, SpawnPoint_2, SpawnPoint_3", probe);
    }
}
