/*
 * Drives Wilson's presence in each round from an Update called repeatedly, keeping its state in
 * static fields between calls. It keeps trying to build the cloned enemy template, treats a new
 * LevelGenerator instance ID as a new level and resets the per-level state, then, on the host or
 * in singleplayer, adds the template to the difficulty pools. Once the level is playable it also
 * handles the debug key and the guaranteed spawn. Both spawn paths snap candidate positions to the
 * navmesh and pass them to LevelGenerator.EnemySpawn, and NearestPlayerDistance keeps the
 * guaranteed ones away from players.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace WilsonMod;

/// <summary>
/// Host-side logic for making vanilla rounds contain Wilson:
///  - Adds Wilson to the enemy difficulty pools that already contain the base enemy he is cloned from.
///  - Guaranteed spawns per playable level (not the shop), re-rolled at each level generation.
///  - A debug key that spawns Wilson near the local player.
/// </summary>
internal static class WilsonDirector
{
    /// <summary>
    /// Holds the instance ID of the LevelGenerator seen on the previous call; a different ID
    /// re-arms the guaranteed spawn and clears both timers.
    /// </summary>
    private static int _lastLevelId = -1; // -1 = not in a level
    private static bool _guaranteedSpawned;
    /// <summary>
    /// The first-spawn delay is measured from this moment, so it stays -1 until the level passes
    /// IsPlayableLevel.
    /// </summary>
    private static float _levelReadyAt = -1f;  // Time.time when the level was first seen as playable
    /// <summary>
    /// No guaranteed-spawn attempt is made before this time; it is pushed 3 s ahead after a failed
    /// attempt and reset to 0 on a new level.
    /// </summary>
    private static float _nextSpawnRetry;

    internal static void Update()
    {
        // This sits ahead of every early return, so the build is attempted outside levels and on
        // non-host clients too.
        WilsonEnemy.Clone.EnsureBuilt(); // keep retrying until it succeeds
        LevelGenerator level = LevelGenerator.Instance;
        if (level == null)
        {
            // With no level present, clear the per-level state so the next level starts from
            // scratch.
            _lastLevelId = -1;
            _guaranteedSpawned = false;
            _levelReadyAt = -1f;
            return;
        }

        int levelId = level.GetInstanceID();
        if (levelId != _lastLevelId)
        {
            _lastLevelId = levelId;
            _guaranteedSpawned = false;
            _levelReadyAt = -1f;
            _nextSpawnRetry = 0f;
        }

        // Pool edits and spawns are host-only; other clients stop here after the level bookkeeping
        // above.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (!WilsonEnemy.Clone.Ready) return;

        // This runs every frame; the Contains check inside keeps it from adding Wilson twice.
        AddToEnemyPool();

        if (!IsPlayableLevel(level)) return;
        if (_levelReadyAt < 0f) _levelReadyAt = Time.time;

        KeyCode debugKey = WilsonPlugin.DebugSpawnKey.Value;
        if (debugKey != KeyCode.None && Input.GetKeyDown(debugKey))
            SpawnNearLocalPlayer();

        // For example, a FirstSpawnDelay of 0.5 is raised to 1, so a level that became playable at
        // t=20 gets its first attempt at t>=21. Failures retry at 3 s steps until one spawn
        // succeeds, and after that nothing more happens until the level changes.
        if (!_guaranteedSpawned
            && WilsonPlugin.GuaranteedSpawnPerLevel.Value
            && Time.time >= _levelReadyAt + Mathf.Max(1f, WilsonPlugin.FirstSpawnDelay.Value)
            && Time.time >= _nextSpawnRetry)
        {
            int count = Mathf.Clamp(WilsonPlugin.GuaranteedSpawnCount.Value, 1, 10);
            int spawned = SpawnInLevel(count, 10f, 35f);
            if (spawned > 0)
            {
                _guaranteedSpawned = true;
                WilsonPlugin.Log.LogInfo($"Guaranteed spawn: spawned {spawned}/{count} Wilson(s) for this level.");
            }
            else
            {
                _nextSpawnRetry = Time.time + 3f; // navmesh may still be settling; try again
            }
        }
    }

    /// <summary>
    /// A level is playable when it is generated with its navmesh ready and the game is in its Main
    /// state. It must also not be the shop, and the shop check is skipped if RunManager has no
    /// instance.
    /// </summary>
    private static bool IsPlayableLevel(LevelGenerator level)
    {
        if (level == null || !level.Generated || !level.NavMeshReady) return false;
        if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main) return false;
        if (RunManager.instance != null && RunManager.instance.levelIsShop) return false;
        return true;
    }

    private static void AddToEnemyPool()
    {
        if (!WilsonPlugin.InEnemyPool.Value) return;

        EnemyDirector dir = EnemyDirector.instance;
        if (dir == null) return;

        // Wilson only joins tiers whose pool already holds the base setup, so he shares the base
        // enemy's difficulty tiers.
        foreach (List<EnemySetup> pool in new[] { dir.enemiesDifficulty1, dir.enemiesDifficulty2, dir.enemiesDifficulty3 })
        {
            if (pool == null) continue;
            if (pool.Contains(WilsonEnemy.Clone.BaseSetup) && !pool.Contains(WilsonEnemy.Clone.Setup))
            {
                pool.Add(WilsonEnemy.Clone.Setup);
                WilsonPlugin.Log.LogInfo("Wilson added to the enemy spawn pool.");
            }
        }
    }

    /// <summary>
    /// Returns how many spawn calls were made: count when any candidate exists, otherwise 0.
    /// Candidates are picked with replacement, so several Wilsons can share one position.
    /// </summary>
    private static int SpawnInLevel(int count, float minDist, float maxDist)
    {
        LevelGenerator level = LevelGenerator.Instance;
        if (level == null || !WilsonEnemy.Clone.Ready) return 0;

        List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
        List<LevelPoint> points = level.LevelPathPoints;
        if (points == null || points.Count == 0) return 0;

        List<Vector3> inBand = new List<Vector3>();
        List<Vector3> fallback = new List<Vector3>(); // anywhere at least 6m from the nearest player

        foreach (LevelPoint point in points)
        {
            // Truck points are excluded, as are points with no navmesh within 4 m.
            if (point == null || point.Truck) continue;
            if (!NavMesh.SamplePosition(point.transform.position, out NavMeshHit hit, 4f, NavMesh.AllAreas)) continue;

            // With no active players the distance is float.MaxValue. Every point then passes the 6
            // m check, but none lies in the band, so only the fallback list gets used.
            float distToNearest = NearestPlayerDistance(hit.position, players);
            if (distToNearest < 6f) continue; // too close to a player, don't pop in front of them

            fallback.Add(hit.position);
            if (distToNearest >= minDist && distToNearest <= maxDist) inBand.Add(hit.position);
        }

        // For example, with the 10-35 m band, a point 20 m from the nearest player goes into both
        // lists, one at 40 m only into the fallback, and one at 5 m into neither.
        List<Vector3> candidates = inBand.Count > 0 ? inBand : fallback;
        if (candidates.Count == 0) return 0;

        int spawned = 0;
        for (int i = 0; i < count; i++)
        {
            Vector3 spawnPos = candidates[Random.Range(0, candidates.Count)];
            level.EnemySpawn(WilsonEnemy.Clone.Setup, spawnPos);
            WilsonPlugin.Log.LogInfo($"Spawning Wilson at {spawnPos} ({NearestPlayerDistance(spawnPos, players):F1}m from nearest player).");
            spawned++;
        }
        return spawned;
    }

    /// <summary>
    /// Debug spawn for host/solo testing: places Wilson a short walk away in a random direction,
    /// so you can watch behaviour up close without waiting for a round generation.
    /// </summary>
    internal static string SpawnNearLocalPlayer()
    {
        // Returns a status message for the caller instead of throwing; the checks run in order, so
        // "Not in a level." takes priority.
        if (PlayerAvatar.instance == null || LevelGenerator.Instance == null) return "Not in a level.";
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return "Only the host can spawn Wilson.";
        if (!WilsonEnemy.Clone.EnsureBuilt()) return "Wilson template not built yet.";

        Vector3 playerPos = PlayerAvatar.instance.playerTransform != null
            ? PlayerAvatar.instance.playerTransform.position
            : PlayerAvatar.instance.transform.position;

        // Each try picks a random direction at 6-12 m on the horizontal plane. It then snaps to
        // navmesh within 5 m, so the final spot can land nearer or farther than that.
        for (int attempt = 0; attempt < 30; attempt++)
        {
            Vector2 circle = Random.insideUnitCircle.normalized * Random.Range(6f, 12f);
            Vector3 target = playerPos + new Vector3(circle.x, 0f, circle.y);

            if (!NavMesh.SamplePosition(target, out NavMeshHit hit, 5f, NavMesh.AllAreas)) continue;
            LevelGenerator.Instance.EnemySpawn(WilsonEnemy.Clone.Setup, hit.position);
            WilsonPlugin.Log.LogInfo($"Debug-spawned Wilson at {hit.position} ({Vector3.Distance(playerPos, hit.position):F1}m away).");
            return "Wilson spawning nearby.";
        }
        return "No navmesh spot found nearby.";
    }

    /// <summary>
    /// Disabled or null players are ignored, and the result is float.MaxValue when none remain.
    /// </summary>
    private static float NearestPlayerDistance(Vector3 position, List<PlayerAvatar> players)
    {
        float nearest = float.MaxValue;
        if (players != null)
        {
            foreach (PlayerAvatar player in players)
            {
                if (player == null || player.isDisabled) continue;
                Vector3 pPos = player.playerTransform != null ? player.playerTransform.position : player.transform.position;
                nearest = Mathf.Min(nearest, Vector3.Distance(position, pPos));
            }
        }
        return nearest;
    }
}
