/*
 * Tests WilsonDirector. This covers adding Wilson's setup to each enemy difficulty pool that holds
 * the duck, the guaranteed spawn per level with its delay, count, distance rules and the
 * conditions that block it, and the debug spawn key. WilsonBrain.All is read as the list of live
 * Wilsons, copied so that later spawns do not change a list already taken.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WilsonMod.Tests;

public class DirectorTests
{
    private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    private static List<WilsonBrain> Spawned() => WilsonBrain.All.ToList();

    [Fact]
    public void WilsonJoinsEachPoolThatHoldsTheDuckOnce()
    {
        Game.Open();
        // Pool 2 is emptied, so it holds no duck. Wilson must then join pools 1 and 3 exactly once
        // each and stay out of pool 2.
        EnemyDirector.instance.enemiesDifficulty2.Clear();
        WilsonHost.Host.LoadPlugins(WilsonHost.Host.PluginPath);
        StandIn.Run(3f);
        EnemyDirector pools = EnemyDirector.instance;
        Assert.Equal(1, pools.enemiesDifficulty1.Count(s => s == WilsonEnemy.Clone.Setup));
        Assert.Equal(1, pools.enemiesDifficulty3.Count(s => s == WilsonEnemy.Clone.Setup));
        Assert.Empty(pools.enemiesDifficulty2);

        // With InEnemyPool off, the setup is not added.
        Game.Start("Spawning.InEnemyPool = false");
        StandIn.Run(1f);
        Assert.DoesNotContain(WilsonEnemy.Clone.Setup, EnemyDirector.instance.enemiesDifficulty1);
    }

    [Fact]
    public void GuaranteedSpawnPutsWilsonAtAPathPointAwayFromThePlayer()
    {
        PlayerAvatar player = Game.Start("Spawning.GuaranteedSpawnPerLevel = true");
        // With the default delay, nothing spawns by 5.9 s, and one Wilson appears by 6.1 s.
        StandIn.Run(5.9f);
        Assert.Empty(Spawned());
        Assert.True(Game.RunUntil(() => Spawned().Count == 1, 0.2f));

        Assert.Contains("Guaranteed spawn: spawned 1/1 Wilson(s) for this level.", Game.Log);
        Vector3 at = Spawned().Single().transform.position;
        Assert.Contains(LevelGenerator.Instance.LevelPathPoints, p => !p.Truck && p.transform.position == at);
        // The spawn point is a non-truck path point 10–35 m from the player.
        Assert.InRange(Vector3.Distance(at, player.transform.position), 10f, 35f);
    }

    [Fact]
    public void GuaranteedSpawnCountAndDelayAreClampedAndANewLevelSpawnsAgain()
    {
        // A count of 25 clamps to 10. A delay of 0 still gives no spawn at 0.9 s but a spawn by
        // 1.1 s.
        Game.Start("Spawning.GuaranteedSpawnPerLevel = true", "Spawning.GuaranteedSpawnCount = 25", "Spawning.FirstSpawnDelay = 0");
        StandIn.Run(0.9f);
        Assert.Empty(Spawned());
        StandIn.Run(0.2f);
        Assert.Equal(10, Spawned().Count);
        Assert.Contains("spawned 10/10 Wilson(s)", Game.Log);

        LevelGenerator old = LevelGenerator.Instance;
        // A new ready LevelGenerator with the same points replaces the old one. Ten more Wilsons
        // spawn, and the first ten remain, making 20.
        LevelGenerator level = new GameObject("Next Level").AddComponent<LevelGenerator>();
        level.LevelPathPoints = old.LevelPathPoints;
        level.Generated = level.NavMeshReady = true;
        Object.Destroy(old.gameObject);
        StandIn.Run(1.1f);
        Assert.Equal(20, Spawned().Count);
    }

    [Fact]
    public void GuaranteedSpawnFallsBackToAnyPointSixMetresAwayAndRetriesWithoutOne()
    {
        Game.Start("Spawning.GuaranteedSpawnPerLevel = true", "Spawning.FirstSpawnDelay = 1");
        List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints;
        List<LevelPoint> all = points.ToList();
        points.RemoveAll(p => p.transform.position.magnitude > 9f); // nothing 10-35 m away, four points 8 m away
        Assert.True(Game.RunUntil(() => Spawned().Count == 1, 1.1f));
        // With no point 10–35 m away, the spawn falls back to another point, and the points left
        // are 8 m from the origin.
        Assert.Equal(8f, Spawned().Single().transform.position.magnitude, 3);

        Game.Start("Spawning.GuaranteedSpawnPerLevel = true", "Spawning.FirstSpawnDelay = 1");
        points = LevelGenerator.Instance.LevelPathPoints;
        all = points.ToList();
        points.RemoveAll(p => !p.Truck && p.transform.position.magnitude > 1f); // the truck and the player's own spot
        // With only the truck and the player's own spot left, nothing spawns in 4 s. Once the
        // points are restored, a spawn follows within 3.05 s, away from the player's spot, so the
        // spawn is retried.
        StandIn.Run(4f);
        Assert.Empty(Spawned());
        points.AddRange(all);
        Assert.True(Game.RunUntil(() => Spawned().Count == 1, 3.05f));
        Assert.False(Spawned().Single().transform.position.magnitude < 1f);
    }

    [Fact]
    public void NoGuaranteedSpawnInAShopOutsideTheMainStateWhenOffOrOnAClient()
    {
        // Each set-up runs after Start and blocks the spawn on its own: a shop level, a non-Main
        // game state, or a non-host client in multiplayer. The string argument is unused.
        foreach (System.Action<string> setUp in new System.Action<string>[] {
                     s => RunManager.instance.levelIsShop = true,
                     s => GameDirector.instance.currentState = GameDirector.gameState.Load,
                     s => SemiFunc.Multiplayer = !(SemiFunc.MasterClient = false),
                 })
        {
            Game.Start("Spawning.GuaranteedSpawnPerLevel = true", "Spawning.FirstSpawnDelay = 1");
            setUp(null);
            StandIn.Run(5f);
            Assert.Empty(Spawned());
        }
        // Without GuaranteedSpawnPerLevel nothing spawns, even with a short delay.
        Game.Start("Spawning.FirstSpawnDelay = 1");
        StandIn.Run(5f);
        Assert.Empty(Spawned());
    }

    [Fact]
    public void DebugKeySpawnsWilsonNearTheLocalPlayerOnTheHost()
    {
        PlayerAvatar player = Game.Start();
        StandIn.PressKey(KeyCode.F8);
        StandIn.Run(0.1f);

        Assert.Contains("Debug-spawned Wilson at", Game.Log);
        // The default F8 key spawns one Wilson 6–12 m from the player on the ground plane.
        Assert.InRange(Flat(Spawned().Single().transform.position, player.transform.position), 6f, 12f);
    }

    [Fact]
    public void DebugSpawnNeedsTheKeyALevelAndTheHost()
    {
        // Setting the key to None disables it.
        Game.Start("Spawning.DebugSpawnKey = None");
        StandIn.PressKey(KeyCode.F8);
        StandIn.Run(0.1f);
        Assert.Empty(Spawned());

        SemiFunc.Multiplayer = true;
        SemiFunc.MasterClient = false;
        // SpawnNearLocalPlayer reports its refusal as a returned string: first for a non-host
        // client, then, once the level object is gone, for having no level.
        Assert.Equal("Only the host can spawn Wilson.", WilsonDirector.SpawnNearLocalPlayer());
        Object.Destroy(LevelGenerator.Instance.gameObject);
        StandIn.Step();
        Assert.Equal("Not in a level.", WilsonDirector.SpawnNearLocalPlayer());
        Assert.Empty(Spawned());
    }
}
