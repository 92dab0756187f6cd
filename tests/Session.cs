using System;
using System.IO;
using System.Linq;
using DebugTeleportNames;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The tests share the game's singletons and Harmony's patches, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Ends a test's game session: every object goes, the plug-in's patches are removed
/// and the screen is as it started.</summary>
public class Session : IDisposable
{
    public void Dispose()
    {
        foreach (GameObject g in Resources.FindObjectsOfTypeAll<GameObject>()) UnityEngine.Object.DestroyImmediate(g);
        FrameLoop.Step();
        new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
        Screen.SetResolution(1920, 1080, false);
    }

    /// <summary>Runs an action with the console written to a string, which it returns.</summary>
    protected static string Output(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }
}

/// <summary>A game session as the example starts it: the world, the player and the plug-in,
/// in Berg.</summary>
public class GameTest : Session
{
    protected GameTest()
    {
        Host.Start();
        Host.LoadPlugin();
        NetworkLevelLoader.Instance.RequestSwitchArea("Berg");
        Host.RunFrames();
    }

    protected static string ActiveScene => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

    protected static Vector3 PlayerPosition => CharacterManager.Instance.GetFirstLocalCharacter().transform.position;

    protected static int IndexOf(Dropdown dropdown, string label) => dropdown.options.FindIndex(o => o.text == label);
}
