using System.Linq;
using UnityEngine;
using Xunit;

namespace WilsonMod.Tests;

public class TripTests
{
    /// <summary>
    /// Searches all loaded GameObjects, inactive ones included, by exact name.
    /// </summary>
    private static GameObject[] Named(string name) => Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name).ToArray();
    private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    [Fact]
    public void WalkingIntoWilsonLaunchesTheLocalPlayerAwayIntoATumble()
    {
        PlayerAvatar player = Game.Start();
        // The player is at the origin and Wilson is 0.5 m along +x, so the launch must go along
        // -x.
        Game.Spawn(new Vector3(0.5f, 0f, 0f));
        Rigidbody body = player.tumble.rb;
        Assert.True(Game.RunUntil(() => body.linearVelocity.magnitude > 1f, 1f));

        Assert.Contains("Local player tripped on Wilson! Launching into non-lethal tumble.", Game.Log);
        Assert.True(player.tumble.isTumbling);
        Vector3 v = body.linearVelocity;
        Assert.True(Vector3.Distance(new Vector3(-1f, 0f, 0f), new Vector3(v.x, 0f, v.z).normalized) < 0.01f);
        // The rise-to-ground-speed ratio must lie between 1.1 and 0.95/0.75, which is about 1.27.
        Assert.InRange(v.y / Flat(v, Vector3.zero), 1.1f, 0.95f / 0.75f); // less the fall since the launch
        // The speed, rounded to whole units, equals 28 divided by the player's mass. For example,
        // a mass of 2 gives 14.
        Assert.Equal(28f / body.mass, v.magnitude, 0);
        // Damage is ignored both during the trip and just after it, so health stays at 100.
        player.playerHealth.Hurt(50);
        Game.FinishTrip();
        player.playerHealth.Hurt(50);
        Assert.Equal(100, player.playerHealth.health);
    }

    [Fact]
    public void OnTopOfWilsonTheLaunchFollowsTheCameraElseTheWorldsForward()
    {
        PlayerAvatar player = Game.Start();
        Transform camera = SemiFunc.MainCamera().transform;
        // Yawing the camera 90° makes its forward +x. With Wilson directly under the player, the
        // launch follows that forward.
        camera.rotation = Quaternion.AngleAxis(90f, Vector3.up);
        Game.Spawn(Vector3.zero);
        Assert.True(Game.RunUntil(() => player.tumble.rb.linearVelocity.x > 1f, 1f));
        Game.FinishTrip();

        player = Game.Start();
        // A camera looking straight down has no horizontal forward, so the launch uses the world's
        // forward, +z.
        SemiFunc.MainCamera().transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
        Game.Spawn(Vector3.zero);
        Assert.True(Game.RunUntil(() => player.tumble.rb.linearVelocity.z > 1f, 1f));
        Game.FinishTrip();
    }

    [Fact]
    public void NoSecondTripDuringCooldownGraceHoldOrTripOrForADisabledOrDeadPlayer()
    {
        PlayerAvatar player = Game.Start("Wilson.TripCooldown = 1");
        WilsonBrain wilson = Game.Spawn(new Vector3(0.5f, 0f, 0f));
        // The second Wilson is touched during the first trip, yet only one trip is logged.
        WilsonBrain second = Game.Spawn(new Vector3(-0.5f, 0f, 0f)); // touched while the first trip is under way
        StandIn.Step();
        float trippedAt = Time.time;
        StandIn.Run(0.5f);
        Object.Destroy(second.parent.gameObject);
        Game.FinishTrip();
        Assert.Equal(1, Game.Count("tripped on Wilson"));
        Assert.True(Game.RunUntil(() => !player.tumble.isTumbling, 3f));

        // beside puts the player 0.5 m to the side and one default radius below the ball's centre.
        Vector3 beside = new Vector3(0.5f, -0.275f, 0f);
        // Although the cooldown is 1, no second trip happens before 5.9 s after the first, and one
        // happens by 6.3 s. The player is re-placed beside Wilson on every frame.
        Assert.False(Game.RunUntil(() => { player.transform.position = wilson.Position + beside; return Game.Count("tripped") > 1; }, trippedAt + 5.9f - Time.time));
        Assert.True(Game.RunUntil(() => { player.transform.position = wilson.Position + beside; return Game.Count("tripped") > 1; }, 0.4f));
        Game.FinishTrip();
        StandIn.Run(7f);

        player = Game.Start();
        wilson = Game.Spawn(new Vector3(10f, 0f, 10f));
        wilson.enemy.Stunned = true;
        player.physGrabber.Grab(wilson.GetComponentInChildren<PhysGrabObject>());
        StandIn.Run(1f);
        // While held, Wilson trips nobody. After release no trip happens in 0.6 s, and one does by
        // 0.7 s.
        player.transform.position = wilson.Position + beside;
        StandIn.Run(1f);
        player.physGrabber.Grab(null);
        StandIn.Run(0.6f);
        Assert.DoesNotContain("tripped", Game.Log);
        StandIn.Run(0.1f);
        Assert.Contains("tripped", Game.Log);
        Game.FinishTrip();

        // A disabled player and a player at zero health are never tripped.
        foreach (System.Action<PlayerAvatar> unfit in new System.Action<PlayerAvatar>[] { p => p.isDisabled = true, p => p.playerHealth.health = 0 })
        {
            unfit(player = Game.Start());
            Game.Spawn(new Vector3(0.5f, 0f, 0f));
            StandIn.Run(1f);
            Assert.DoesNotContain("tripped", Game.Log);
        }
    }

    [Fact]
    public void LandingSetsOffTheBoomAndTheLineWhereThePlayerCameDown()
    {
        PlayerAvatar player = Game.Start();
        Game.Spawn(new Vector3(0.5f, 0f, 0f));
        Game.FinishTrip();

        Assert.Matches(@"Non-lethal ground impact detected via floor check after \d\.\d\ds at ", Game.Log);
        // PointAfter returns the point text logged after the phrase, so positions are compared as
        // ToString output.
        string impact = Game.PointAfter("detected via floor check");
        Assert.Contains("Cached vanilla ParticleScriptExplosion from item 'Item Grenade Explosive'.", Game.Log);
        GameObject explosion = Named("Explosion(Clone)").Single();
        Assert.Equal(impact, explosion.transform.position.ToString());
        // The default explosion scale is 1.5.
        Assert.Equal(Vector3.one * 1.5f, explosion.transform.localScale);

        AudioSource line = Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.clip == WilsonPlugin.SorryWilsonClip);
        Assert.Equal(impact, line.transform.position.ToString());
        Assert.True(line.isPlaying);
        Assert.Equal((1f, 65f), (line.volume, line.maxDistance));
        AudioEchoFilter echo = line.GetComponent<AudioEchoFilter>();
        Assert.Equal((310f, 0.45f, 0.55f), (echo.delay, echo.decayRatio, echo.wetMix));
        Assert.Equal(AudioReverbPreset.Hallway, line.GetComponent<AudioReverbFilter>().reverbPreset);
        Assert.Contains($"Playing 'I'm sorry Wilson!' with 3D echo+reverb at {impact} (src=ok).", Game.Log);
        StandIn.Run(WilsonPlugin.SorryWilsonClip.length + 0.1f);
        // The source is destroyed shortly after the clip ends. Comparing with == null detects a
        // destroyed Unity object.
        Assert.True(line == null);
    }

    [Fact]
    public void FlightEndsOnContactOrAfterTheTimeoutThenTwoSecondsOfSafety()
    {
        // A zero up-ratio launches flat, so the player hits something within about 0.3 s and the
        // boom lands near y = 0.
        PlayerAvatar player = Game.Start("TripAndExplosion.LaunchUpRatio = 0");
        Game.Spawn(new Vector3(0.5f, 0f, 0f));
        Game.FinishTrip();
        Assert.Matches(@"detected via collision after 0\.3\ds at \([-\d.]+, -?0\.00, 0\.00\)", Game.Log);
        Assert.Equal(Game.PointAfter("via collision"), Named("Explosion(Clone)").Single().transform.position.ToString());

        // A force of 200 keeps the player from landing in time, so the timeout triggers the boom.
        player = Game.Start("TripAndExplosion.LaunchForce = 200");
        Game.Spawn(new Vector3(0.5f, 0f, 0f));
        Game.FinishTrip();
        Assert.Contains("Ground impact fallback timeout reached; triggering non-lethal boom.", Game.Log);
        // Protection lasts about 2 s after the boom: a hurt at 1.9 s is ignored, and one at 2.1 s
        // applies.
        StandIn.Run(1.9f);
        player.playerHealth.Hurt(10);
        Assert.Equal(100, player.playerHealth.health);
        StandIn.Run(0.2f);
        player.playerHealth.Hurt(10);
        Assert.Equal(90, player.playerHealth.health);
    }

    [Fact]
    public void ExplosionSizeHasAFloorAndFallsBackToAProceduralBlast()
    {
        Game.Start("TripAndExplosion.ExplosionSize = 0.1");
        WilsonExplosion.Spawn(new Vector3(3f, 0f, 3f), false);
        // An ExplosionSize of 0.1 is raised to a scale of 0.4.
        Assert.Equal(Vector3.one * 0.4f, Named("Explosion(Clone)").Single().transform.localScale);

        Game.Start();
        // Removing the prefab forces the procedural blast. The crate 3 m along +x must be pushed
        // along +x.
        Resources.FindObjectsOfTypeAll<ParticleScriptExplosion>().Single().explosionPrefab = null;
        Rigidbody crate = new GameObject("Crate").AddComponent<Rigidbody>();
        crate.gameObject.AddComponent<SphereCollider>();
        crate.transform.position = new Vector3(6f, 0.5f, 3f);
        WilsonExplosion.Spawn(new Vector3(3f, 0f, 3f), false);
        Assert.Contains("Spawning procedural fallback explosion at (3.00, 0.00, 3.00).", Game.Log);
        Light flash = Named("FlashLight").Single().GetComponent<Light>();
        Assert.Equal((LightType.Point, 18f), (flash.type, flash.range));
        ParticleSystem burst = Named("FireBurst").Single().GetComponent<ParticleSystem>();
        Assert.Equal(65, burst.emission.GetBurst(0).count);
        Assert.True(burst.isPlaying);
        Assert.True(crate.linearVelocity.x > 0f);
        // The flash light is gone by 0.5 s, and the whole fallback object by 3 s.
        StandIn.Run(0.5f);
        Assert.True(flash == null);
        StandIn.Run(2.5f);
        Assert.Empty(Named("WilsonFallbackExplosion"));

        Game.Start("TripAndExplosion.ExplosionForce = 0");
        Resources.FindObjectsOfTypeAll<ParticleScriptExplosion>().Single().explosionPrefab = null;
        crate = new GameObject("Crate").AddComponent<Rigidbody>();
        crate.gameObject.AddComponent<SphereCollider>();
        crate.useGravity = false;
        WilsonExplosion.Spawn(new Vector3(1f, 0f, 0f), false);
        // With zero force and no gravity, a nearby crate must not move at all.
        Assert.Equal(Vector3.zero, crate.linearVelocity);
    }

    [Fact]
    public void SoundFiltersFollowTheirSettingsAndTheFallbackSourceCleansUp()
    {
        Game.Start("Audio.EchoDelayMs = 1", "Audio.EchoDecay = 2", "Audio.EchoWetMix = 5", "Audio.ExtraReverbFilter = false");
        AudioSource source = ModAudio.PlayEchoReverb(WilsonPlugin.SorryWilsonClip, Vector3.zero, 1f, 65f);
        AudioEchoFilter echo = source.GetComponent<AudioEchoFilter>();
        // A 1 ms delay rises to 10, a decay of 2 caps at 0.9, and a wet mix of 5 caps at 1. The
        // reverb filter is left off.
        Assert.Equal((10f, 0.9f, 1f), (echo.delay, echo.decayRatio, echo.wetMix));
        Assert.Null(source.GetComponent<AudioReverbFilter>());

        Game.Start("Audio.EchoWetMix = 0.01");
        // A wet mix of 0.01 adds no echo filter. With AudioManager gone, a fallback source is
        // built that is destroyed between 1.4 and 1.6 s after the clip ends.
        Object.Destroy(AudioManager.instance.gameObject);
        StandIn.Step();
        source = ModAudio.PlayEchoReverb(WilsonPlugin.SorryWilsonClip, Vector3.zero, 1f, 65f);
        Assert.Null(source.GetComponent<AudioEchoFilter>());
        Assert.Equal((AudioRolloffMode.Logarithmic, 5.2f, 65f), (source.rolloffMode, source.minDistance, source.maxDistance));
        StandIn.Run(WilsonPlugin.SorryWilsonClip.length + 1.4f);
        Assert.False(source == null);
        StandIn.Run(0.2f);
        Assert.True(source == null);

        WilsonPlugin.SorryWilsonClip = null;
        // With no clip loaded, the RPC only logs a warning.
        Game.Spawn(new Vector3(9f, 0f, 9f)).PlayerExplodedRPC(Vector3.zero);
        Assert.Contains("[Warning:Wilson Volleyball] SorryWilsonClip not loaded yet; cannot play audio.", Game.Log);
    }

    [Fact]
    public void AfterATripWilsonWandersFarOffThenRoamsAgain()
    {
        PlayerAvatar player = Game.Start("Wilson.WanderOffSeconds = 1");
        WilsonBrain wilson = Game.Spawn(new Vector3(0.5f, 0f, 0f));
        StandIn.Step();
        float trippedAt = Time.time;
        Vector3 from = wilson.Position;
        StandIn.Step();

        // Even with WanderOffSeconds = 1, the log reports about 8 s.
        Assert.Contains("Wilson knocked a player around — wandering off to another part of the map for ~8s.", Game.Log);
        Vector3 target = wilson.enemy.NavMeshAgent.destination;
        Assert.Contains(LevelGenerator.Instance.LevelPathPoints, p => !p.Truck && p.transform.position == target);
        // The wander target is a non-truck path point at least 10 m from where Wilson was.
        Assert.True(Flat(target, from) >= 10f);
        Vector3 at = wilson.transform.position;
        StandIn.Run(1f);
        // In 1 s Wilson covers at least 95% of 4.4 m.
        Assert.True(Flat(at, wilson.transform.position) >= 0.95f * 4.4f - 0.01f);
        Game.FinishTrip();

        // Wandering does not finish before 5.2 s (0.65 × 8) after the trip, and it does finish
        // within a further 6 s (0.75 × 8).
        Assert.False(Game.RunUntil(() => Game.Log.Contains("finished wandering off"), trippedAt + 8f * 0.65f - Time.time));
        Assert.True(Game.RunUntil(() => Game.Log.Contains("Wilson finished wandering off — resuming normal roaming."), 8f * (1.4f - 0.65f)));
    }

    [Fact]
    public void InMultiplayerTheOtherClientsCopyWandersOffAndBoomsAtTheSamePoint()
    {
        PlayerAvatar player = Game.Start();
        SemiFunc.Multiplayer = true;
        WilsonBrain wilson = Game.Spawn(new Vector3(0.5f, 0f, 0f));
        WilsonBrain copy = Game.Spawn(new Vector3(-20f, 0f, 20f)); // the other client's copy
        // The copy shares the view id, so it also wanders off and booms at the same point, and the
        // line plays twice.
        copy.GetComponent<Photon.Pun.PhotonView>().ViewID = wilson.GetComponent<Photon.Pun.PhotonView>().ViewID;
        Game.FinishTrip();
        Assert.Equal(2, Game.Count("wandering off to another part of the map"));
        Assert.Equal(new[] { Game.PointAfter("detected via"), Game.PointAfter("detected via") }, Named("Explosion(Clone)").Select(e => e.transform.position.ToString()));
        Assert.Equal(2, Game.Count("Playing 'I'm sorry Wilson!'"));

        foreach (bool multiplayer in new[] { false, true })
        {
            Game.Start();
            SemiFunc.Multiplayer = multiplayer;
            wilson = Game.Spawn(new Vector3(0.5f, 0f, 0f));
            copy = Game.Spawn(new Vector3(-20f, 0f, 20f));
            // Wilsons sharing the view id 7 when not in multiplayer, or the view id 0 in
            // multiplayer, produce only one reaction and one explosion.
            copy.GetComponent<Photon.Pun.PhotonView>().ViewID = wilson.GetComponent<Photon.Pun.PhotonView>().ViewID = multiplayer ? 0 : 7;
            Game.FinishTrip();
            Assert.Equal(1, Game.Count("wandering off to another part of the map"));
            Assert.Single(Named("Explosion(Clone)"));
        }
    }
}
