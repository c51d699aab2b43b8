using BepInEx.Logging;
using HarmonyLib;
using Nivalis;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NivalisSlowDays.Tests;

/// <summary>One game run: the plug-in loaded as BepInEx does and the stand-in city built, with its own config folder.</summary>
internal sealed class Session : IDisposable
{
    internal readonly Plugin Plugin;
    internal readonly string Folder;
    internal readonly List<string> Log = new();

    internal Session(string config = null, string folder = null, bool pluginFirst = true)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("slowdays").FullName;
        BepInEx.Paths.ConfigPath = Folder;
        if (config != null) File.WriteAllText(ConfigFile, config);
        ManualLogSource.LineWritten += Log.Add;
        (City.SavedClock, City.Save.BindingJsonString) = (10 * 3600, "{\"bindings\":[]}");
        if (!pluginFirst) City.Create();
        Plugin = new Plugin();
        Plugin.Load();
        if (pluginFirst) City.Create();
        City.Frame();
        GameLog.Events.Clear();
    }

    internal string ConfigFile => Path.Combine(Folder, "cyvevia.nivalis.slowdays.cfg");
    internal string Config => File.ReadAllText(ConfigFile);
    internal static string Window => City.WaitWindow();

    internal void Frames(int count) { for (int i = 0; i < count; i++) City.Frame(); }

    /// <summary>Runs frames until the condition holds; returns how many it took.</summary>
    internal int FramesUntil(Func<bool> condition, int limit = 600)
    {
        for (int frames = 1; frames <= limit; frames++) { City.Frame(); if (condition()) return frames; }
        throw new TimeoutException("condition not reached");
    }

    internal void Press(Key key) { Keyboard.current.Press(key); Frames(3); }

    /// <summary>Opens the Wait window and starts waiting the given hours.</summary>
    internal void StartWait(string hours)
    {
        Press(Key.T);
        City.Type("hours", hours);
        City.Click("WAIT");
    }

    /// <summary>Waits the given hours to the end of the handoff.</summary>
    internal void Wait(string hours)
    {
        StartWait(hours);
        FramesUntil(() => !TimeController.Current.Busy);
    }

    public void Dispose()
    {
        for (int i = 0; i < 300 && HourlyWork.Pending; i++) City.Frame();
        Engine.Quit();
        NativeSettings.Shutdown();
        PhoneDelayPatch.Clear();
        SustainedAnimationPatch.Clear();
        new Harmony("cyvevia.nivalis.slowdays").UnpatchSelf();
        ManualLogSource.LineWritten -= Log.Add;
    }
}
