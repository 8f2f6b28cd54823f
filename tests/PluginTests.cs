/*
 * Checks the plugin's startup. It logs where it loaded from, loads the sound clip, patches the
 * duck's Update and event methods as well as Resources.Load(string, Type) under its Guid, and
 * writes every setting to the config file. It also checks that an edited value survives the next
 * start while absent ones take their defaults, and that a missing or undecodable sound file is
 * logged as an error without stopping the plugin.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WilsonMod.Tests;

public class PluginTests
{
    [Fact]
    public void StartLoadsAudioPatchesAndWritesEverySetting()
    {
        // null passes no config lines, so every setting takes its default.
        Game.Start(null);

        Assert.Contains($"[Info   :Wilson Volleyball] Wilson Volleyball loaded from {WilsonPlugin.PluginDir}.", Game.Log);
        Assert.Equal(Path.GetDirectoryName(typeof(WilsonPlugin).Assembly.Location), WilsonPlugin.PluginDir);
        Assert.Contains("Loaded audio im_sorry_wilson.ogg (1.49s, 1ch, 22050Hz).", Game.Log);
        foreach (string method in new[] { "Update", "OnSpawn", "OnHurt", "OnVision", "OnInvestigate", "OnGrabbed", "OnObjectHurt", "OnDeath" })
            Assert.Contains(WilsonPlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyDuck), method)).Owners);
        Assert.Contains(WilsonPlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Resources), "Load", new[] { typeof(string), typeof(System.Type) })).Owners);

        string[] cfg = File.ReadAllLines(Game.ConfigFile);
        // 27 key lines, with comment lines excluded, spread over four sections in this order.
        Assert.Equal(27, cfg.Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        Assert.Equal(new[] { "[Audio]", "[Spawning]", "[TripAndExplosion]", "[Wilson]" }, cfg.Where(l => l.StartsWith("[")));
    }

    [Fact]
    public void EditedSettingIsReadOnTheNextStartAndMissingOnesTakeTheirDefault()
    {
        // Only ChaseSpeed is given. The other settings take their defaults, and both are written
        // back to the file.
        Game.Start("Wilson.ChaseSpeed = 6.5");

        Assert.Equal(6.5f, WilsonPlugin.ChaseSpeed.Value);
        Assert.Equal(2.8f, WilsonPlugin.RoamSpeed.Value);
        Assert.Equal(KeyCode.F8, WilsonPlugin.DebugSpawnKey.Value);
        string[] cfg = File.ReadAllLines(Game.ConfigFile);
        Assert.Contains("ChaseSpeed = 6.5", cfg);
        Assert.Contains("RoamSpeed = 2.8", cfg);
    }

    [Fact]
    public void AudioLoadReportsMissingAndUndecodableFiles()
    {
        // The sound file next to the assembly is read into memory first and written back in
        // finally, so later tests find it intact.
        string ogg = Path.Combine(Path.GetDirectoryName(typeof(WilsonPlugin).Assembly.Location), "im_sorry_wilson.ogg");
        byte[] sound = File.ReadAllBytes(ogg);
        try
        {
            File.Delete(ogg);
            Game.Start();
            StandIn.Run(3f);
            Assert.Contains($"[Error  :Wilson Volleyball] Audio file not found: {ogg}", Game.Log);
            Assert.True(WilsonEnemy.Clone.Ready); // the plugin went on running frames

            // A text file under the sound's name fails to decode, and the exception message is
            // appended after the colon.
            File.WriteAllText(ogg, "not a sound");
            Game.Start();
            Assert.Matches(@"\[Error  :Wilson Volleyball\] Failed to load im_sorry_wilson\.ogg: .+", Game.Log);
        }
        finally
        {
            File.WriteAllBytes(ogg, sound);
        }
    }
}
