// Stand-in for the game's level, director, item, effect and sound classes (the host program the mod is
// made for). Not the game: plain classes with the members the mod uses and the behaviour it relies on.
// See README.md.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public static class SemiFunc
{
    // Host switches: the kind of session and this client's part in it.
    public static bool Multiplayer;
    public static bool MasterClient = true;

    public static bool IsMultiplayer() => Multiplayer;
    public static bool IsMasterClientOrSingleplayer() => !Multiplayer || MasterClient;
    public static List<PlayerAvatar> PlayerGetAll() => Resources.FindObjectsOfTypeAll<PlayerAvatar>().ToList();
    public static Camera MainCamera() => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault();

    // Nothing is drawn here, so there is no camera to shake.
    public static void CameraShake(float strength, float duration) { }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    private static int _lastViewId = 1000;

    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public bool Generated, NavMeshReady;

    private void Awake() { Instance = this; }

    /// <summary>As the game's network spawn: each spawn object of the setup is loaded by its resource
    /// path, instantiated at the position with new view IDs, and spawned.</summary>
    public void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        foreach (PrefabRef spawnObject in enemySetup.spawnObjects)
        {
            GameObject enemy = Instantiate((GameObject)Resources.Load(spawnObject.ResourcePath, typeof(GameObject)));
            foreach (PhotonView view in enemy.GetComponentsInChildren<PhotonView>(true)) view.ViewID = ++_lastViewId;
            enemy.GetComponent<EnemyParent>()?.Spawn(position);
        }
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }

    public static GameDirector instance;
    public gameState currentState = gameState.Load;

    private void Awake() { instance = this; }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public bool levelIsShop;

    private void Awake() { instance = this; }
}

public class Item : ScriptableObject
{
    public PrefabRef prefab;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    private void Awake() { instance = this; }
}

public class ParticleScriptExplosion : MonoBehaviour
{
    public GameObject explosionPrefab;

    /// <summary>Puts the explosion prefab at the position, scaled by size.</summary>
    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti,
                      bool onlyParticleEffect, bool disableSound, float cameraShakeMultiplier, float cameraShakeDistance)
    {
        GameObject explosion = Instantiate(explosionPrefab);
        explosion.transform.position = position;
        explosion.transform.localScale = Vector3.one * size;
    }
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default, Sounds }

    public static AudioManager instance;
    public GameObject AudioDefault;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake() { instance = this; }
}

/// <summary>The game's sound: plays a clip from a copy of AudioManager's AudioDefault at a position.</summary>
public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f, VolumeRandom, Pitch = 1f, PitchRandom, SpatialBlend = 1f, Doppler = 1f, ReverbMix = 1f;
    public float FalloffMultiplier = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f;
    public List<Collider> LowPassIgnoreColliders = new List<Collider>();

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
                            float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        AudioClip clip = Sounds[Random.Range(0, Sounds.Length)];
        GameObject go = Object.Instantiate(AudioManager.instance.AudioDefault);
        go.transform.position = position;
        AudioSource source = go.GetComponent<AudioSource>();
        source.clip = clip;
        source.volume = (Volume + Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = Pitch + Random.Range(-PitchRandom, PitchRandom);
        source.spatialBlend = SpatialBlend;
        source.dopplerLevel = Doppler;
        source.reverbZoneMix = ReverbMix;
        source.minDistance *= FalloffMultiplier * falloffMultiplier;
        source.maxDistance *= FalloffMultiplier * falloffMultiplier;
        source.Play();
        Object.Destroy(go, clip.length / source.pitch);
        return source;
    }
}
