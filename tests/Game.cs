using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using WilsonHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WilsonMod.Tests;

/// <summary>The host's start for each test: a fresh world, the sample level, and the plugin loaded
/// as the example loads it, with its log captured.</summary>
internal static class Game
{
    private static StringWriter _log = new StringWriter();

    public static string Log => _log.ToString();
    public static string ConfigFile => Path.Combine(Paths.ConfigPath, WilsonPlugin.Guid + ".cfg");

    /// <summary>Opens the level and loads the plugin, then runs until Wilson's template is built.</summary>
    public static PlayerAvatar Start(params string[] settings)
    {
        PlayerAvatar player = Open(settings);
        Host.LoadPlugins(Host.PluginPath);
        RunUntil(() => WilsonEnemy.Clone.Ready, 3f);
        return player;
    }

    /// <summary>Settings are "Section.Key = value" lines for the .cfg file; the automatic spawn is
    /// off unless a setting turns it on. With null there is no .cfg file at all.</summary>
    public static PlayerAvatar Open(params string[] settings)
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.Delete(ConfigFile);
        if (settings != null)
            File.WriteAllLines(ConfigFile, new[] { "Spawning.GuaranteedSpawnPerLevel = false" }.Concat(settings)
                .SelectMany(s => new[] { "[" + s.Substring(0, s.IndexOf('.')) + "]", s.Substring(s.IndexOf('.') + 1) }));
        _log = new StringWriter();
        Console.SetOut(_log);
        StandIn.Reset();
        // Each start loads the plugin anew, as a new game process would, so the last start's patches go.
        new HarmonyLib.Harmony(WilsonPlugin.Guid).UnpatchAll(WilsonPlugin.Guid);
        // A failed test may have left a trip unfinished; only its own end clears the flag.
        typeof(WilsonTripSequence).GetProperty("IsActive", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
        UnityEngine.Random.InitState(1);
        return SampleLevel.Open();
    }

    /// <summary>Runs frames until the condition holds or the seconds are up; true if it held.</summary>
    public static bool RunUntil(Func<bool> condition, float seconds)
    {
        for (float t = 0f; t < seconds; t += StandIn.FrameTime)
        {
            if (condition()) return true;
            StandIn.Step();
        }
        return condition();
    }

    /// <summary>Spawns a Wilson through the game's enemy spawn, once the template is built.</summary>
    public static WilsonBrain Spawn(Vector3 position)
    {
        LevelGenerator.Instance.EnemySpawn(WilsonEnemy.Clone.Setup, position);
        return WilsonBrain.All.Last();
    }

    /// <summary>Runs until a trip sequence has begun and ended.</summary>
    public static void FinishTrip()
    {
        RunUntil(() => WilsonTripSequence.IsActive, 1f);
        Assert.True(RunUntil(() => !WilsonTripSequence.IsActive, 5f));
    }

    /// <summary>The point of the last log line with the given text, as "(x, y, z)".</summary>
    public static string PointAfter(string text) =>
        System.Text.RegularExpressions.Regex.Matches(Log, System.Text.RegularExpressions.Regex.Escape(text) + @".*?(\([-\d., ]+\))").Last().Groups[1].Value;

    public static int Count(string line) => Log.Split('\n').Count(l => l.Contains(line));
}
