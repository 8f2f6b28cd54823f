// Stand-in for the game's enemy classes (the host program the mod is made for). Not the game: plain
// classes with the members the mod uses and the behaviour it relies on. See README.md.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

/// <summary>A prefab named by its resource path.</summary>
public class PrefabRef
{
    public string ResourcePath;
    private GameObject _prefab;

    public GameObject Prefab => _prefab != null ? _prefab : (GameObject)Resources.Load(ResourcePath, typeof(GameObject));

    public void SetPrefab(GameObject prefab, string resourcePath)
    {
        _prefab = prefab;
        ResourcePath = resourcePath;
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();

    private void Awake() { instance = this; }
}

/// <summary>The root of a spawned enemy. The host counts SpawnedTimer down and despawns at 0; a
/// despawned enemy stays in the scene and respawns a while later at a path point, healed.</summary>
public class EnemyParent : MonoBehaviour
{
    public const float SpawnTime = 45f, RespawnTime = 20f;

    public string enemyName = "Enemy";
    public bool Spawned;
    public float SpawnedTimer;
    private float _respawnAt;

    internal void Spawn(Vector3 position)
    {
        Enemy enemy = GetComponentInChildren<Enemy>(true);
        enemy.transform.position = position;
        enemy.NavMeshAgent.ResetPath();
        EnemyHealth health = enemy.GetComponent<EnemyHealth>();
        health.healthCurrent = health.health;
        health.dead = false;
        Spawned = true;
        SpawnedTimer = SpawnTime;
        enemy.GetComponent<EnemyDuck>()?.OnSpawn();
    }

    public void Despawn()
    {
        Spawned = false;
        _respawnAt = Time.time + RespawnTime;
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (Spawned)
        {
            SpawnedTimer -= Time.deltaTime;
            if (SpawnedTimer <= 0f) Despawn();
        }
        else if (Time.time >= _respawnAt && LevelGenerator.Instance != null)
        {
            List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints.Where(p => !p.Truck).ToList();
            Spawn(points[Random.Range(0, points.Count)].transform.position);
        }
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyNavMeshAgent NavMeshAgent;
    // Host switch: the enemy is stunned.
    public bool Stunned;

    public bool IsStunned() => Stunned;
}

/// <summary>Moves the enemy in a straight line toward its destination at its speed.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float Speed = 2f;
    private float _overrideSpeed, _overrideUntil = -1f;
    private Vector3 _destination;
    private bool _hasPath;

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        _overrideSpeed = speed;
        _overrideUntil = Time.time + time;
    }

    public void SetDestination(Vector3 destination)
    {
        _destination = destination;
        _hasPath = true;
    }

    public void ResetPath() { _hasPath = false; }
    public bool HasPath() => _hasPath;
    public Vector3 destination => _destination;

    private void Update()
    {
        if (!_hasPath) return;
        float speed = Time.time < _overrideUntil ? _overrideSpeed : Speed;
        transform.position = Vector3.MoveTowards(transform.position, _destination, speed * Time.deltaTime);
        if (transform.position == _destination) _hasPath = false;
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public bool objectHurt, impactHurt;

    // Host switch: the enemy takes damage.
    public void Hurt(int damage)
    {
        if (dead) return;
        healthCurrent -= damage;
        EnemyDuck duck = GetComponent<EnemyDuck>();
        duck?.OnHurt();
        if (healthCurrent > 0) return;
        dead = true;
        duck?.OnDeath();
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    // Host switch: a player holds the enemy.
    public bool grabbed;
    public PhysGrabObject physGrabObject;
    public Collider playerCollision;
    public GrabForce grabForceNeeded;
    public float grabTimeNeeded = 0.5f;
    public bool hasShakeRelease = true;
}

public class GrabForce : ScriptableObject
{
    public float amount = 1f;
}

public class PhysGrabObject : MonoBehaviour { }

public class PhysGrabObjectCollider : MonoBehaviour { }

public class EnemyDuckAnim : MonoBehaviour { }

public class DuckBucketCollider : MonoBehaviour { }

/// <summary>The Duck's own behaviour: it wanders between path points and its events set its state.
/// Not inlined, so that the mod's Harmony patches are seen by every caller.</summary>
public class EnemyDuck : MonoBehaviour
{
    public string currentState = "Idle";
    private float _wanderAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!GetComponentInParent<EnemyParent>().Spawned || Time.time < _wanderAt) return;
        _wanderAt = Time.time + 5f;
        List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints;
        GetComponent<Enemy>().NavMeshAgent.SetDestination(points[Random.Range(0, points.Count)].transform.position);
        currentState = "Roam";
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void OnSpawn() { currentState = "Spawn"; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnHurt() { currentState = "Hurt"; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnVision() { currentState = "Notice"; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnInvestigate() { currentState = "Investigate"; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnGrabbed() { currentState = "Grabbed"; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnObjectHurt() { currentState = "ObjectHurt"; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeath() { currentState = "Death"; }
}
