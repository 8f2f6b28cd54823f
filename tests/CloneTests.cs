/*
 * Checks that Wilson's template is built from the vanilla duck prefab. The duck's renderers,
 * animation, particles and bucket collider are disabled, a grab sphere collider and a roll pivot
 * with a generated ball mesh and material are added, grab and health values are tuned, and the
 * vanilla duck itself is left untouched. The file also covers clamping of ball size and health,
 * waiting until the duck setup is a loaded one, giving up once on a broken duck, the
 * Resources.Load redirect to the template, and the duck event methods that do nothing on Wilson.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace WilsonMod.Tests;

public class CloneTests
{
    /// <summary>
    /// Includes inactive children, because the template holds disabled parts.
    /// </summary>
    private static T[] All<T>(GameObject go) => go.GetComponentsInChildren<T>(true);

    [Fact]
    public void WilsonIsBuiltFromTheVanillaDuckWhichStaysAsItWas()
    {
        Game.Start();
        GameObject template = WilsonEnemy.Clone.Template;
        GameObject duck = (GameObject)Resources.Load(SampleLevel.DuckPath, typeof(GameObject));

        Assert.Contains("[Wilson] built from vanilla 'Enemy - Duck' (Enemy - Duck).", Game.Log);
        // Particle renderers are excluded. Every other renderer except WilsonModel must be off.
        Assert.All(All<Renderer>(template).Where(r => r.name != "WilsonModel" && !(r is ParticleSystemRenderer)), r => Assert.False(r.enabled));
        Assert.False(template.GetComponentInChildren<Animator>(true).enabled);
        Assert.False(template.GetComponentInChildren<EnemyDuckAnim>(true).enabled);
        Assert.False(template.GetComponentInChildren<ParticleSystem>(true).gameObject.activeSelf);
        Assert.False(template.GetComponentInChildren<DuckBucketCollider>(true).enabled);
        // The brain must sit on the same object as the PhotonView.
        Assert.NotNull(template.GetComponentInChildren<Photon.Pun.PhotonView>(true).GetComponent<WilsonBrain>());

        EnemyRigidbody body = template.GetComponentInChildren<EnemyRigidbody>(true);
        Assert.False(body.GetComponentInChildren<BoxCollider>(true).enabled);
        // There must be exactly one sphere. The default radius of 0.275 is half of a 0.55
        // diameter, and the centre is lifted by the radius so the ball rests on the ground.
        SphereCollider sphere = All<SphereCollider>(template).Single();
        Assert.Equal(0.275f, sphere.radius);
        Assert.Equal(new Vector3(0f, 0.275f, 0f), sphere.center);
        Assert.NotNull(sphere.GetComponent<PhysGrabObjectCollider>());
        Assert.Equal((16, "Phys Grab Object"), (sphere.gameObject.layer, sphere.gameObject.tag));
        Transform pivot = All<Transform>(template).Single(t => t.name == "WilsonRollPivot");
        Assert.Equal(body.transform, pivot.parent);
        // The pivot is a child of the rigidbody's transform and sits at the ball's centre, so
        // rotating it spins the model in place.
        Assert.Equal(new Vector3(0f, 0.275f, 0f), pivot.localPosition);

        Mesh mesh = pivot.GetComponentInChildren<MeshFilter>(true).sharedMesh;
        // The exact vertex and triangle counts are fixed, so any change to how the ball mesh is
        // generated fails here.
        Assert.Equal((2109, 3920), (mesh.vertices.Length, mesh.triangles.Length / 3));
        // Every vertex lies between 98.5% of the radius and the radius, with 1e-5 of tolerance, so
        // surface detail only dents inward.
        Assert.All(mesh.vertices, v => Assert.InRange(v.magnitude, 0.985f * 0.275f - 1e-5f, 0.275f + 1e-5f));
        Material material = pivot.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
        Assert.Equal("Standard", material.shader.name);
        Assert.Equal((256, 128), (material.mainTexture.width, material.mainTexture.height));
        Assert.NotNull(material.GetTexture("_BumpMap"));
        Assert.True(material.IsKeywordEnabled("_NORMALMAP"));

        Assert.Equal((0.2f, 0f, false), (body.grabForceNeeded.amount, body.grabTimeNeeded, body.hasShakeRelease));
        Assert.Equal(120, template.GetComponentInChildren<EnemyHealth>(true).health);

        // The vanilla prefab keeps all its renderers, its box collider, its health of 50 and no
        // brain, so the build must work on a copy.
        Assert.All(All<Renderer>(duck), r => Assert.True(r.enabled));
        Assert.True(duck.GetComponentInChildren<BoxCollider>(true).enabled);
        Assert.Empty(All<WilsonBrain>(duck));
        Assert.Equal(50, duck.GetComponentInChildren<EnemyHealth>(true).health);
        // BaseSetup still points at the duck's path, while Setup points at Wilson's own resource
        // path.
        Assert.Equal(SampleLevel.DuckPath, WilsonEnemy.Clone.BaseSetup.spawnObjects.Single().ResourcePath);
        Assert.Equal(WilsonEnemy.ResourcePath, WilsonEnemy.Clone.Setup.spawnObjects.Single().ResourcePath);
    }

    [Fact]
    public void BallSizeAndHealthAreClamped()
    {
        // A diameter of 5 clamps to a 0.75 radius, and a health of 3 rises to the floor of 10.
        Game.Start("Wilson.BallDiameter = 5", "Wilson.Health = 3");
        Assert.Equal(0.75f, WilsonEnemy.Clone.Template.GetComponentInChildren<SphereCollider>(true).radius);
        Assert.Equal(10, WilsonEnemy.Clone.Template.GetComponentInChildren<EnemyHealth>(true).health);

        // A diameter of 0.1 is raised to a 0.25 diameter, which is a 0.125 radius.
        Game.Start("Wilson.BallDiameter = 0.1");
        Assert.Equal(0.125f, WilsonEnemy.Clone.Template.GetComponentInChildren<SphereCollider>(true).radius);
    }

    [Fact]
    public void BuildWaitsForTheDuckAndGivesUpOnABrokenOne()
    {
        // Game.Open is used here instead of Start, so the test loads the plugins itself.
        Game.Open();
        EnemySetup duckSetup = EnemyDirector.instance.enemiesDifficulty1[0];
        duckSetup.hideFlags = HideFlags.DontSave; // not a loaded vanilla setup
        WilsonHost.Host.LoadPlugins(WilsonHost.Host.PluginPath);
        StandIn.Run(3f);
        // While the duck setup carries DontSave, no clone is built in 3 s. Once the flag is
        // cleared the clone is ready within 2.05 s, so the build keeps checking.
        Assert.False(WilsonEnemy.Clone.Ready);

        duckSetup.hideFlags = HideFlags.None;
        Assert.True(Game.RunUntil(() => WilsonEnemy.Clone.Ready, 2.05f));

        // The private _failed flag is reset by reflection in finally so that later tests can build
        // the clone again.
        FieldInfo failed = typeof(EnemyClone).GetField("_failed", BindingFlags.Instance | BindingFlags.NonPublic);
        try
        {
            Game.Open();
            // Removing the duck's EnemyRigidbody breaks the build. Over 6 s exactly one failure is
            // logged, so the build gives up instead of failing again on every check.
            Object.Destroy(((GameObject)Resources.Load(SampleLevel.DuckPath, typeof(GameObject))).GetComponentInChildren<EnemyRigidbody>(true));
            StandIn.Step();
            WilsonHost.Host.LoadPlugins(WilsonHost.Host.PluginPath);
            StandIn.Run(6f);
            Assert.Equal(1, Game.Count("[Wilson] failed to build from vanilla enemy"));
            Assert.False(WilsonEnemy.Clone.Ready);
        }
        finally
        {
            failed.SetValue(WilsonEnemy.Clone, false);
        }
    }

    [Fact]
    public void ResourceLoadRedirectsOnlyWilsonsPathForGameObjects()
    {
        Game.Start();

        // Only a GameObject request for Wilson's path returns the template. A Mesh request for the
        // same path, the duck's path and an unknown path are all left alone.
        Assert.Same(WilsonEnemy.Clone.Template, Resources.Load(WilsonEnemy.ResourcePath, typeof(GameObject)));
        Assert.Null(Resources.Load(WilsonEnemy.ResourcePath, typeof(Mesh)));
        Assert.Equal("Enemy - Duck", Resources.Load(SampleLevel.DuckPath, typeof(GameObject)).name);
        Assert.Null(Resources.Load("Enemies/Enemy - Nobody", typeof(GameObject)));
    }

    [Fact]
    public void WilsonsDuckRunsNoneOfItsOwnLogicWhileAVanillaDuckDoes()
    {
        Game.Start();
        LevelGenerator.Instance.EnemySpawn(EnemyDirector.instance.enemiesDifficulty1[0], new Vector3(16f, 0f, 16f));
        EnemyDuck vanilla = Resources.FindObjectsOfTypeAll<EnemyDuck>().Last();
        EnemyDuck wilsons = Game.Spawn(new Vector3(-16f, 0f, 16f)).GetComponent<EnemyDuck>();
        StandIn.Run(1f);

        // The vanilla duck roams while Wilson's duck stays Idle.
        Assert.Equal(("Roam", "Idle"), (vanilla.currentState, wilsons.currentState));
        // Each duck event method is invoked on both. The vanilla duck leaves Roam while Wilson's
        // stays Idle, and the vanilla state is reset so the next event's change can be seen.
        foreach (string e in new[] { "OnSpawn", "OnHurt", "OnVision", "OnInvestigate", "OnGrabbed", "OnObjectHurt", "OnDeath" })
        {
            MethodInfo method = typeof(EnemyDuck).GetMethod(e);
            method.Invoke(vanilla, null);
            method.Invoke(wilsons, null);
            Assert.NotEqual("Roam", vanilla.currentState);
            Assert.Equal("Idle", wilsons.currentState);
            vanilla.currentState = "Roam";
        }
    }
}
