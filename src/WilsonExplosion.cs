/*
 * Produces Wilson's explosion. Spawn reads size, force and splash damage from config, shakes the
 * camera and hands the values to the game's ParticleScriptExplosion spawner that
 * FindVanillaSpawner locates. The spawner is searched for first among item prefabs in
 * StatsManager's dictionary and then among every loaded ParticleScriptExplosion, and it is cached
 * for reuse. If none is found or its Spawn throws, SpawnProceduralFallback builds a short-lived
 * light, particle burst and physics push instead.
 */
using System;
using UnityEngine;

namespace WilsonMod;

/// <summary>
/// Reuses the game's own explosion spawner (ParticleScriptExplosion) by borrowing a reference
/// to it from a loaded item prefab or any loaded instance. If none can be found or spawning
/// fails, a minimal procedural fallback (flash, fire burst, physics push) is used instead,
/// so the mod never silently produces nothing at all.
/// </summary>
internal static class WilsonExplosion
{
    /// <summary>
    /// Reused while it and its explosionPrefab are still alive; otherwise FindVanillaSpawner
    /// rescans.
    /// </summary>
    private static ParticleScriptExplosion _cachedSpawner;

    internal static void Spawn(Vector3 position, bool dealSplashDamage)
    {
        float size = Mathf.Max(0.4f, WilsonPlugin.ExplosionSize.Value);
        float force = Mathf.Max(0f, WilsonPlugin.ExplosionForce.Value);
        // Negative config values become 0, and size is floored at 0.4. When dealSplashDamage is
        // false, zero is passed in both damage slots below.
        int splashDamage = dealSplashDamage ? Mathf.Max(0, WilsonPlugin.ExplosionSplashDamage.Value) : 0;

        // A failing camera shake is swallowed so it cannot stop the explosion itself.
        try { SemiFunc.CameraShake(4.5f, 0.55f); } catch { }

        ParticleScriptExplosion vanilla = FindVanillaSpawner();
        if (vanilla != null)
        {
            try
            {
                vanilla.Spawn(position, size, splashDamage, splashDamage, force, false, false, 2.2f, 24f);
                WilsonPlugin.Log.LogInfo($"Spawned vanilla explosion at {position} (size={size:F1}, splash={splashDamage}).");
                // Returning here skips the fallback, which only runs when no spawner was found or
                // this call threw.
                return;
            }
            catch (Exception ex)
            {
                WilsonPlugin.Log.LogWarning($"Vanilla ParticleScriptExplosion.Spawn failed, using fallback: {ex.Message}");
            }
        }

        SpawnProceduralFallback(position, size, force);
    }

    private static ParticleScriptExplosion FindVanillaSpawner()
    {
        // A cached spawner whose explosionPrefab was lost counts as unusable and triggers a new
        // scan.
        if (_cachedSpawner != null && _cachedSpawner.explosionPrefab != null) return _cachedSpawner;

        try
        {
            if (StatsManager.instance != null && StatsManager.instance.itemDictionary != null)
            {
                foreach (Item item in StatsManager.instance.itemDictionary.Values)
                {
                    if (item == null || item.prefab == null) continue;
                    // Resolving the prefab can throw on a broken asset - guard it so one bad
                    // item doesn't abort the whole scan.
                    GameObject prefabObj = null;
                    try { prefabObj = item.prefab.Prefab; } catch { /* broken ref, skip */ }
                    if (prefabObj == null) continue;
                    ParticleScriptExplosion spawner = prefabObj.GetComponentInChildren<ParticleScriptExplosion>(true);
                    // Spawners without an explosionPrefab are passed over and the scan continues.
                    if (spawner != null && spawner.explosionPrefab != null)
                    {
                        _cachedSpawner = spawner;
                        WilsonPlugin.Log.LogInfo($"Cached vanilla ParticleScriptExplosion from item '{item.name}'.");
                        return _cachedSpawner;
                    }
                }
            }
        }
        catch { /* ignore, fall through to the generic scene/assets scan */ }

        try
        {
            // Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets, not
            // only active scene objects.
            foreach (ParticleScriptExplosion found in Resources.FindObjectsOfTypeAll<ParticleScriptExplosion>())
            {
                if (found != null && found.explosionPrefab != null)
                {
                    _cachedSpawner = found;
                    WilsonPlugin.Log.LogInfo($"Cached vanilla ParticleScriptExplosion from '{found.gameObject.name}'.");
                    return _cachedSpawner;
                }
            }
        }
        catch { }

        // Null makes Spawn use the procedural fallback.
        return null;
    }

    // Self-contained fallback: no game asset needed.
    private static void SpawnProceduralFallback(Vector3 position, float size, float forceMulti)
    {
        WilsonPlugin.Log.LogInfo($"Spawning procedural fallback explosion at {position}.");

        GameObject holder = new GameObject("WilsonFallbackExplosion");
        holder.transform.position = position;

        GameObject flashGo = new GameObject("FlashLight");
        flashGo.transform.SetParent(holder.transform, false);
        Light light = flashGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.55f, 0.15f);
        light.intensity = 12f;
        // Effects scale with size; at size 2 the light reaches 24 m, particles start at 6-18 m/s
        // and the push radius is 10 m.
        light.range = 12f * size;
        flashGo.AddComponent<FlashFade>();

        GameObject fireGo = new GameObject("FireBurst");
        fireGo.transform.SetParent(holder.transform, false);
        ParticleSystem ps = fireGo.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.duration = 0.6f;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 1.1f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(3f * size, 9f * size);
        main.startSize = new ParticleSystem.MinMaxCurve(0.35f * size, 0.9f * size);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.8f, 0.2f), new Color(0.95f, 0.25f, 0.05f));
        main.gravityModifier = 0.4f;
        var emission = ps.emission;
        emission.enabled = true;
        // One burst of 65 particles at time 0 and no looping, so the effect plays once.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 65) });
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.25f * size;
        ParticleSystemRenderer renderer = fireGo.GetComponent<ParticleSystemRenderer>();
        // If neither shader is found, the renderer keeps its default material.
        Shader shader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default");
        if (shader != null) renderer.material = new Material(shader);
        ps.Play();

        // A force of 0 skips the push entirely.
        if (forceMulti > 0f)
        {
            Collider[] hits = Physics.OverlapSphere(position, 5f * size);
            foreach (Collider c in hits)
            {
                if (c == null || c.attachedRigidbody == null) continue;
                // The impulse is 450 times the force multiplier, falling off across 5*size metres,
                // with an upward modifier of 1.2.
                c.attachedRigidbody.AddExplosionForce(450f * forceMulti, position, 5f * size, 1.2f, ForceMode.Impulse);
            }
        }

        // Three seconds outlasts the particles (0.6 s emission plus up to 1.1 s lifetime); the
        // flash child may already be gone through FlashFade.
        UnityEngine.Object.Destroy(holder, 3f);
    }

    /// <summary>
    /// Fades its Light linearly from 12 to 0 over 0.45 s (about 6 at 0.225 s), then destroys its
    /// own GameObject.
    /// </summary>
    private class FlashFade : MonoBehaviour
    {
        private Light _light;
        private float _t;
        /// <summary>
        /// The Light is added before this component, so Awake, which runs during AddComponent,
        /// finds it.
        /// </summary>
        private void Awake() { _light = GetComponent<Light>(); }
        private void Update()
        {
            if (_light == null) return;
            _t += Time.deltaTime;
            _light.intensity = Mathf.Lerp(12f, 0f, _t / 0.45f);
            if (_t >= 0.45f) Destroy(gameObject);
        }
    }
}
