/*
 * Tests how WilsonBrain behaves by spawning it through Game, advancing frames with StandIn, and
 * then checking horizontal positions, nav-agent destinations, the roll pivot's rotation and lines
 * in Game.Log. The cases are: roaming between path points with pauses, the fallback when no path
 * points exist, the stuck check, spotting a player and giving up the chase, outliving the spawn
 * timer and respawning after defeat, the rolling model, being held or stunned, and running on a
 * non-host client. Each test begins with Game.Start, which can take config lines such as
 * "Wilson.ChaseRange = 10". Several tests disable the player so that Wilson only roams.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WilsonMod.Tests;

public class BrainTests
{
    /// <summary>
    /// Distance on the ground plane, with height ignored, so that bobbing or rolling does not
    /// count. For example, (3, 5, 4) against the origin gives 5.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    /// <summary>
    /// Single searches inactive children as well and throws unless exactly one transform is named
    /// WilsonRollPivot, so each call also asserts that the pivot exists once.
    /// </summary>
    private static Transform Pivot(WilsonBrain w) =>
        w.GetComponentsInChildren<Transform>(true).Single(t => t.name == "WilsonRollPivot");

    /// <summary>
    /// Runs for the given seconds and returns the ground distance covered. Callers compare this
    /// with speed × time, for example 4.4 m/s for 0.5 s gives 2.2 m.
    /// </summary>
    private static float Moved(WilsonBrain w, float seconds)
    {
        Vector3 from = w.transform.position;
        StandIn.Run(seconds);
        return Flat(from, w.transform.position);
    }

    [Fact]
    public void WilsonRoamsBetweenPathPointsAndWaitsAtEach()
    {
        Game.Start().isDisabled = true; // nobody to see
        WilsonBrain wilson = Game.Spawn(new Vector3(16f, 0f, -16f));
        EnemyNavMeshAgent agent = wilson.enemy.NavMeshAgent;
        var waits = new List<float>();
        int targets = 0;
        float stoppedAt = -1f;
        // 40 seconds at 60 steps a second. Each pass takes the state before the Step so that a new
        // or changed path can be detected after it.
        for (int frame = 0; frame < 40 * 60; frame++)
        {
            bool moving = agent.HasPath();
            // picker holds where Wilson was when it chose, before the step, so the 5–45 m range is
            // measured from the choosing point.
            Vector3 from = wilson.transform.position, picker = wilson.Position, target = agent.destination;
            StandIn.Step();
            // A new target is either a path appearing where there was none or the destination
            // changing while Wilson is already moving.
            if (agent.HasPath() && (!moving || agent.destination != target))
            {
                targets++;
                Assert.Contains(LevelGenerator.Instance.LevelPathPoints, p => !p.Truck && p.transform.position == agent.destination);
                Assert.InRange(Vector3.Distance(agent.destination, picker), 5f, 45f);
                // The first target follows no stop, so stoppedAt is still -1 and no wait is
                // recorded for it.
                if (stoppedAt >= 0f) waits.Add(Time.time - stoppedAt);
            }
            if (moving && !agent.HasPath()) stoppedAt = Time.time;
            // While a path exists on both sides of the step, each step must cover the roam speed
            // of 2.8 m/s over 60 steps, about 0.0467 m, to three decimals.
            if (moving && agent.HasPath()) Assert.Equal(2.8f / 60f, Flat(from, wilson.transform.position), 3);
        }
        Assert.True(targets >= 4);
        // Waits are measured from the step the path disappeared to the step a new one appeared, so
        // two frames of slack go on top of the 2.5 s upper limit.
        Assert.All(waits, w => Assert.InRange(w, 0.8f, 2.5f + 2 * StandIn.FrameTime));
    }

    [Fact]
    public void RoamFallsBackToANearbySpotAndLeavesWhereItIsStuck()
    {
        Game.Start().isDisabled = true;
        // With every path point removed, the roam target must come from somewhere else. It must
        // lie 6–15 m from Wilson.
        LevelGenerator.Instance.LevelPathPoints.Clear();
        WilsonBrain wilson = Game.Spawn(new Vector3(0f, 0f, -16f));
        EnemyNavMeshAgent agent = wilson.enemy.NavMeshAgent;
        Assert.True(Game.RunUntil(agent.HasPath, 1f));
        Assert.InRange(Flat(agent.destination, wilson.Position), 6f, 15f);

        Vector3 stuckOn = agent.destination;
        // Disabling the agent holds Wilson still while it keeps its destination, so only the stuck
        // check can change the target.
        agent.enabled = false; // it no longer moves
        StandIn.Run(1.5f);
        Assert.Equal(stuckOn, agent.destination);
        // After 1.5 s the target is unchanged, and by 4 s it has changed, so the stuck timeout
        // falls between those two times.
        StandIn.Run(2.5f);
        Assert.NotEqual(stuckOn, agent.destination);
    }

    [Fact]
    public void WilsonRollsAfterAPlayerInSight()
    {
        PlayerAvatar player = Game.Start();
        WilsonBrain wilson = Game.Spawn(new Vector3(0f, 0f, -9f));
        StandIn.Run(0.25f);

        // The player stands at the origin, 9 m from Wilson. The log shows the distance to one
        // decimal.
        Assert.Matches(@"Wilson spotted 'Tester' in line of sight \(9\.0m away\) — rolling after them\.", Game.Log);
        // While chasing, the destination is the player's position, which here is the origin.
        Assert.Equal(Vector3.zero, wilson.enemy.NavMeshAgent.destination);
        // Chase speed is 4.4 m/s, so 0.5 s must cover about 2.2 m.
        Assert.Equal(4.4f * 0.5f, Moved(wilson, 0.5f), 1);
    }

    [Fact]
    public void SightNeedsRangeHeightAndNoWall()
    {
        // A short range and a slow chase keep the distances in this test predictable while Wilson
        // moves.
        PlayerAvatar player = Game.Start("Wilson.ChaseRange = 10", "Wilson.ChaseSpeed = 1");
        Game.Spawn(new Vector3(0f, 0f, 16f)); // behind the wall
        WilsonBrain chaser = Game.Spawn(new Vector3(-11f, 0f, 0f)); // out of range
        StandIn.Run(0.45f);
        Assert.DoesNotContain("spotted", Game.Log);

        // The player is now close horizontally, so the 5 m height difference alone must block the
        // sighting.
        player.transform.position = new Vector3(0f, 5f, 20f); // 4 m from the first, but 5 m up
        StandIn.Run(0.45f);
        Assert.DoesNotContain("spotted", Game.Log);
        // At (-3, 0, 0) the player is 8 m from the chaser at x = -11, inside the 10 m range. Only
        // that one Wilson spots them, because the other is still behind the wall.
        player.transform.position = new Vector3(-3f, 0f, 0f);
        StandIn.Run(0.45f);
        Assert.Equal(1, Game.Count("spotted"));

        // Once chasing, 12 m is still in range; out of sight for LoseSightMemory, it gives up.
        for (int frame = 0; frame < 3.5f * 60; frame++)
        {
            // The player is placed relative to the chaser every step, so the chaser's own movement
            // cannot close or widen the 12 m gap.
            player.transform.position = chaser.transform.position + new Vector3(12f, 0f, 0f);
            StandIn.Step();
        }
        Assert.DoesNotContain("lost line of sight", Game.Log);
        player.transform.position = new Vector3(0f, 0f, 24f); // last seen up to 0.2 s before
        // The loss of sight must be logged later than 2.75 s and no later than 3.1 s after the
        // player goes behind the wall.
        StandIn.Run(2.75f);
        Assert.DoesNotContain("lost line of sight", Game.Log);
        StandIn.Run(0.35f);
        Assert.Contains("Wilson lost line of sight — going back to roaming.", Game.Log);
    }

    [Fact]
    public void ChaseEndsSoonAtTheLastSeenSpot()
    {
        PlayerAvatar player = Game.Start();
        // Spawned 3 m away, Wilson reaches the last-seen spot in about 0.7 s at 4.4 m/s. The chase
        // therefore ends within 1 s, well before the full sight-memory timeout seen in the
        // previous test.
        Game.Spawn(new Vector3(0f, 0f, 3f));
        StandIn.Run(0.25f);
        player.isDisabled = true;
        StandIn.Run(1f);
        Assert.Contains("Wilson lost line of sight — going back to roaming.", Game.Log);
    }

    [Fact]
    public void WilsonOutlivesTheSpawnTimerUntilDefeatedThenRespawnsRoaming()
    {
        Game.Start().isDisabled = true;
        // A vanilla duck is spawned beside Wilson for comparison. Its spawn timer runs out, while
        // Wilson's is topped back up to at least 59 even though it was set to 0.5 s.
        LevelGenerator.Instance.EnemySpawn(EnemyDirector.instance.enemiesDifficulty1[0], new Vector3(16f, 0f, 16f));
        EnemyParent duck = Resources.FindObjectsOfTypeAll<EnemyParent>().Last();
        WilsonBrain wilson = Game.Spawn(new Vector3(-16f, 0f, 16f));
        wilson.parent.SpawnedTimer = 0.5f;
        StandIn.Run(EnemyParent.SpawnTime + 0.1f);
        Assert.False(duck.Spawned);
        Assert.True(wilson.parent.Spawned);
        Assert.True(wilson.parent.SpawnedTimer >= 59f);

        // 500 damage is far more than Wilson's health of 120.
        wilson.health.Hurt(500);
        StandIn.Step();
        Assert.Contains("Wilson was defeated.", Game.Log);
        // After defeat Wilson stays spawned for at least 2.9 s and is gone by 3.1 s.
        StandIn.Run(2.9f);
        Assert.True(wilson.parent.Spawned);
        StandIn.Run(0.2f);
        Assert.False(wilson.parent.Spawned);

        Assert.True(Game.RunUntil(() => wilson.parent.Spawned, EnemyParent.RespawnTime + 0.1f));
        StandIn.Step();
        // A second "spawned into level" log line shows that the respawn went through the normal
        // spawn path.
        Assert.Equal(2, Game.Count("Wilson spawned into level at "));
        StandIn.Run(0.6f);
        // After a 0.6 s settle, Wilson covers 2.8 m in 1 s. This is roaming speed, because the
        // player is disabled.
        Assert.Equal(2.8f, Moved(wilson, 1f), 1);
    }

    [Fact]
    public void ModelHidesTheDuckAndRollsWithItsMotion()
    {
        Game.Start().isDisabled = true;
        WilsonBrain wilson = Game.Spawn(new Vector3(16f, 0f, -16f));
        // The first mesh renderer that is not WilsonModel is the duck's own mesh. It is switched
        // on here to check that Wilson hides it again on the next frame.
        Renderer duckMesh = wilson.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name != "WilsonModel");
        duckMesh.enabled = true;
        StandIn.Step();
        Assert.False(duckMesh.enabled);

        AssertRollsAsABallOf(0.275f, wilson);

        // A size past its limit is built at the limit, and rolls as the ball that was built.
        Game.Start("Wilson.BallDiameter = 5").isDisabled = true;
        // A diameter of 5 is built at the 0.75 radius limit, so the roll angle must use 0.75 and
        // not 2.5.
        AssertRollsAsABallOf(0.75f, Game.Spawn(new Vector3(16f, 0f, -16f)));
    }

    /// <summary>
    /// Rolling without slipping turns the ball by distance / radius radians each frame. For
    /// example, 0.0467 m on a 0.275 radius is about 0.17 rad, or 9.7°. The axis is up × motion, so
    /// motion along +x rolls about -z.
    /// </summary>
    private static void AssertRollsAsABallOf(float radius, WilsonBrain wilson)
    {
        Transform pivot = Pivot(wilson);
        Assert.True(Game.RunUntil(() => wilson.enemy.NavMeshAgent.HasPath(), 1f));
        // One step is skipped so that the measured frame is one where Wilson is already moving
        // along its path.
        StandIn.Step();
        Quaternion before = pivot.rotation;
        Vector3 from = pivot.position;
        StandIn.Step();
        Vector3 motion = pivot.position - from;
        Quaternion turn = pivot.rotation * Quaternion.Inverse(before);
        // The angle is 2·acos|w|. Taking |w| picks the shorter of the two equal rotations, and the
        // clamp keeps rounding above 1 out of acos.
        float angle = 2f * System.MathF.Acos(System.Math.Clamp(System.MathF.Abs(turn.w), 0f, 1f)) * Mathf.Rad2Deg;
        Assert.Equal(motion.magnitude / radius * Mathf.Rad2Deg, angle, 2);
        // The axis is multiplied by the sign of w so that it agrees with the |w| used for the
        // angle.
        Vector3 axis = new Vector3(turn.x, turn.y, turn.z).normalized * System.MathF.Sign(turn.w);
        Assert.Equal(Vector3.Cross(Vector3.up, motion).normalized, axis);
    }

    [Fact]
    public void StillWilsonFacesAVisiblePlayerAndHeldWilsonKeepsThePivotsTurn()
    {
        PlayerAvatar player = Game.Start();
        WilsonBrain wilson = Game.Spawn(new Vector3(5f, 0f, 5f));
        // Stunned, Wilson stays at (5, 0, 5). After 4 s the pivot's flat forward must point toward
        // the player at the origin, along (-1, 0, -1).
        wilson.enemy.Stunned = true;
        StandIn.Step();
        StandIn.Run(4f);
        Vector3 facing = Pivot(wilson).forward;
        Assert.True(Vector3.Distance(new Vector3(-1f, 0f, -1f).normalized, new Vector3(facing.x, 0f, facing.z).normalized) < 0.01f);

        Quaternion heldTurn = Quaternion.AngleAxis(30f, new Vector3(1f, 0f, 0f));
        player.physGrabber.Grab(wilson.GetComponentInChildren<PhysGrabObject>());
        // While grabbed, a 30° turn written to the pivot must survive a frame unchanged.
        Pivot(wilson).rotation = heldTurn;
        StandIn.Step();
        Assert.Equal(heldTurn.w, Pivot(wilson).rotation.w);
        player.physGrabber.Grab(null);
        Pivot(wilson).rotation = Quaternion.identity;
        // After release Wilson writes the pivot's rotation again, so the identity set just before
        // is replaced.
        StandIn.Step();
        Assert.NotEqual(Quaternion.identity.w, Pivot(wilson).rotation.w);
    }

    [Fact]
    public void OnAClientWilsonOnlyHidesAndRollsTheModel()
    {
        PlayerAvatar player = Game.Start();
        // This makes the game a non-host client. Wilson then picks no path and spots nobody, even
        // with the player only 5 m away.
        SemiFunc.Multiplayer = true;
        SemiFunc.MasterClient = false;
        WilsonBrain wilson = Game.Spawn(new Vector3(0f, 0f, -5f));
        Quaternion before = Pivot(wilson).rotation;
        StandIn.Run(3f);
        Assert.False(wilson.enemy.NavMeshAgent.HasPath());
        Assert.DoesNotContain("spotted", Game.Log);

        wilson.transform.position += new Vector3(0.5f, 0f, 0f); // the host's move arriving
        StandIn.Step();
        // The pivot still rolls from the moved position, and the duck's skinned meshes stay hidden
        // on the client.
        Assert.NotEqual(before.w, Pivot(wilson).rotation.w);
        Assert.All(wilson.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => Assert.False(r.enabled));
    }

    [Fact]
    public void HeldOrStunnedWilsonGetsNoNewDestination()
    {
        PlayerAvatar player = Game.Start();
        player.isDisabled = true;
        WilsonBrain wilson = Game.Spawn(new Vector3(16f, 0f, -16f));
        EnemyNavMeshAgent agent = wilson.enemy.NavMeshAgent;
        PhysGrabObject grip = wilson.GetComponentInChildren<PhysGrabObject>();

        // While held, a cleared path is not replaced for 5 s. After release a new one appears
        // within 3 s.
        player.physGrabber.Grab(grip);
        agent.ResetPath();
        StandIn.Run(5f);
        Assert.False(agent.HasPath());
        player.physGrabber.Grab(null);
        Assert.True(Game.RunUntil(agent.HasPath, 3f));

        // Stunning has the same effect as holding: no new path until the stun is lifted.
        wilson.enemy.Stunned = true;
        agent.ResetPath();
        StandIn.Run(5f);
        Assert.False(agent.HasPath());
        wilson.enemy.Stunned = false;
        Assert.True(Game.RunUntil(agent.HasPath, 3f));
    }
}
