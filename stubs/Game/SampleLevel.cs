// Stand-in for the game's content: a small sample level built in code, with the vanilla Duck enemy,
// one explosive item and the local player. Not the game's level. See README.md.
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public static class SampleLevel
{
    public const string DuckPath = "Enemies/Enemy - Duck";

    /// <summary>Builds the level into the world and returns the local player.</summary>
    public static PlayerAvatar Open()
    {
        SemiFunc.Multiplayer = false;
        SemiFunc.MasterClient = true;
        Make("Game Director").AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
        Make("Run Manager").AddComponent<RunManager>();

        AudioManager audio = Make("Audio Manager").AddComponent<AudioManager>();
        audio.SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
        audio.AudioDefault = Asset("Audio/Audio Default");
        AudioSource source = audio.AudioDefault.AddComponent<AudioSource>();
        source.maxDistance = 30f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.outputAudioMixerGroup = audio.SoundMasterGroup;

        GameObject explosion = Asset("Effects/Explosion");
        explosion.AddComponent<ParticleSystem>();
        explosion.AddComponent<Light>();
        GameObject grenade = Asset("Items/Item Grenade Explosive");
        grenade.AddComponent<ParticleScriptExplosion>().explosionPrefab = explosion;
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "Item Grenade Explosive";
        item.prefab = new PrefabRef { ResourcePath = "Items/Item Grenade Explosive" };
        Make("Stats Manager").AddComponent<StatsManager>().itemDictionary[item.name] = item;

        BuildDuck();
        EnemySetup duckSetup = ScriptableObject.CreateInstance<EnemySetup>();
        duckSetup.name = "Enemy - Duck";
        duckSetup.spawnObjects.Add(new PrefabRef { ResourcePath = DuckPath });
        EnemyDirector director = Make("Enemy Director").AddComponent<EnemyDirector>();
        director.enemiesDifficulty1.Add(duckSetup);
        director.enemiesDifficulty2.Add(duckSetup);
        director.enemiesDifficulty3.Add(duckSetup);

        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
        Box("Wall", new Vector3(0f, 1.5f, 12f), new Vector3(14f, 3f, 0.5f));
        Box("Truck", new Vector3(-24f, 0.75f, -24f), new Vector3(3f, 1.5f, 5f));

        LevelGenerator level = Make("Level Generator").AddComponent<LevelGenerator>();
        for (int x = -24; x <= 24; x += 8)
            for (int z = -24; z <= 24; z += 8)
            {
                bool truck = x == -24 && z == -24;
                LevelPoint point = Make("Level Path Point", null, new Vector3(x, truck ? 1.5f : 0f, z)).AddComponent<LevelPoint>();
                point.Truck = truck;
                level.LevelPathPoints.Add(point);
            }
        level.Generated = level.NavMeshReady = true;

        return BuildPlayer();
    }

    private static PlayerAvatar BuildPlayer()
    {
        GameObject root = Make("Player");
        root.SetActive(false);
        PlayerAvatar player = root.AddComponent<PlayerAvatar>();
        player.playerName = "Tester";
        player.playerTransform = root.transform;
        player.playerHealth = root.AddComponent<PlayerHealth>();
        player.physGrabber = root.AddComponent<PhysGrabber>();

        GameObject body = Make("Tumble", root.transform, new Vector3(0f, 0.4f, 0f));
        player.tumble = body.AddComponent<PlayerTumble>();
        player.tumble.playerAvatar = player;
        player.tumble.rb = body.AddComponent<Rigidbody>();
        player.tumble.rb.mass = 4f;
        player.tumble.rb.isKinematic = true;
        body.AddComponent<SphereCollider>().radius = 0.4f;

        Make("Camera", root.transform, new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
        root.SetActive(true);
        return player;
    }

    // The vanilla Duck prefab, as the resource the game spawns it from.
    private static void BuildDuck()
    {
        GameObject root = Asset(DuckPath);
        root.AddComponent<EnemyParent>().enemyName = "Duck";
        GameObject enemyObject = Make("Enemy", root.transform);
        Enemy enemy = enemyObject.AddComponent<Enemy>();
        enemy.NavMeshAgent = enemyObject.AddComponent<EnemyNavMeshAgent>();
        enemyObject.AddComponent<EnemyDuck>();
        enemyObject.AddComponent<PhotonView>();
        enemyObject.AddComponent<EnemyHealth>().health = 50;
        enemyObject.AddComponent<Animator>();
        enemyObject.AddComponent<EnemyDuckAnim>();

        GameObject visuals = Make("Visuals", enemyObject.transform);
        Make("Duck Mesh", visuals.transform, new Vector3(0f, 0.4f, 0f)).AddComponent<MeshRenderer>();
        Make("Duck Skin", visuals.transform).AddComponent<SkinnedMeshRenderer>();
        Make("Feathers", visuals.transform).AddComponent<ParticleSystem>();
        Make("Bucket", enemyObject.transform).AddComponent<DuckBucketCollider>();

        GameObject bodyObject = Make("Rigidbody", enemyObject.transform);
        EnemyRigidbody body = bodyObject.AddComponent<EnemyRigidbody>();
        body.physGrabObject = bodyObject.AddComponent<PhysGrabObject>();
        bodyObject.AddComponent<Rigidbody>().isKinematic = true;
        GameObject colliderObject = Make("Collider", bodyObject.transform);
        colliderObject.layer = 16;
        colliderObject.tag = "Phys Grab Object";
        BoxCollider box = colliderObject.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.35f, 0f);
        box.size = new Vector3(0.5f, 0.7f, 0.8f);
        box.sharedMaterial = new PhysicsMaterial { name = "Enemy" };
        colliderObject.AddComponent<PhysGrabObjectCollider>();
    }

    private static GameObject Make(string name, Transform parent = null, Vector3 localPosition = default)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static GameObject Asset(string path)
    {
        var go = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
        StandIn.AddResource(path, go);
        return go;
    }

    private static void Box(string name, Vector3 position, Vector3 size)
    {
        Make(name, null, position).AddComponent<BoxCollider>().size = size;
    }
}
