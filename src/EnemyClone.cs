/*
 * Builds a new enemy from a loaded vanilla enemy prefab. EnsureBuilt keeps calling FindBase until
 * some EnemySetup references a root prefab that contains the requested component. It then
 * instantiates that prefab into an inactive hidden holder, renames it, passes it to the caller's
 * customise callback and registers it in ByPath under its resource path. A copied EnemySetup
 * points at the clone through a new PrefabRef, and the Harmony prefix on Resources.Load answers
 * that path with the template. Two static helpers strip the clone's vanilla meshes, animators and
 * body colliders during customisation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace WilsonMod;

/// <summary>
/// Builds a REPO enemy out of a vanilla, already-working enemy prefab instead of a
/// hand-rolled one.
///
/// <see cref="EnemyClone"/> finds a loaded vanilla enemy whose prefab carries the wanted
/// behaviour, instantiates that prefab, lets the caller customise it, and keeps a copy
/// of the vanilla <see cref="EnemySetup"/> whose <c>spawnObjects</c> points at the clone.
/// </summary>
internal sealed class EnemyClone
{
    /// <summary>Resource paths of built clones, mapped to their template prefabs.</summary>
    internal static readonly Dictionary<string, GameObject> ByPath = new Dictionary<string, GameObject>();

    /// <summary>
    /// Shared by all clones and created once. It is kept inactive so templates parented to it stay
    /// inactive in the hierarchy, and it is hidden and survives scene loads.
    /// </summary>
    private static GameObject _holder; // inactive parking lot for the template (DontDestroyOnLoad)

    internal readonly string ResourcePath;
    internal readonly string DisplayName;

    private readonly Type _baseComponent;
    private readonly Action<GameObject> _customise;

    /// <summary>
    /// _nextTry is the unscaled time before which EnsureBuilt will not search again. _failed is set
    /// only when a build threw, and it stops all further attempts.
    /// </summary>
    private float _nextTry;
    private bool _failed;

    /// <summary>Parked template prefab - what Resources.Load(ResourcePath) returns.</summary>
    internal GameObject Template;
    /// <summary>Plugin-owned copy of the vanilla enemy's EnemySetup, pointing at the clone.</summary>
    internal EnemySetup Setup;
    /// <summary>The source vanilla setup (never modified).</summary>
    internal EnemySetup BaseSetup;

    internal EnemyClone(string resourcePath, string displayName, Type baseComponent, Action<GameObject> customise)
    {
        ResourcePath = resourcePath;
        DisplayName = displayName;
        _baseComponent = baseComponent;
        _customise = customise;
    }

    /// <summary>
    /// Template and Setup are assigned together only after a build has fully finished, so a build
    /// that throws part way leaves Ready false.
    /// </summary>
    internal bool Ready => Template != null && Setup != null;

    /// <summary>Builds the clone on first use. While no suitable vanilla enemy is loaded
    /// yet it tries again two seconds later; a failed build is logged and not retried.</summary>
    internal bool EnsureBuilt()
    {
        if (Ready) return true;
        if (_failed || Time.unscaledTime < _nextTry) return false;
        // The next slot is booked before the attempt, so a search that finds no base is
        // rate-limited: a call at 10.0 s that fails lets the next search run no earlier than 12.0
        // s. Unscaled time keeps the throttle moving when the time scale is zero.
        _nextTry = Time.unscaledTime + 2f;

        try
        {
            if (!FindBase(out EnemySetup baseSetup, out PrefabRef basePrefabRef, out GameObject sourcePrefab))
                return false;

            // Created lazily on the first build; later clones reuse the same holder.
            if (_holder == null)
            {
                _holder = new GameObject("WilsonModEnemyTemplates");
                _holder.SetActive(false);
                _holder.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            // Instantiate the vanilla, already-registered enemy prefab.
            GameObject template = UnityEngine.Object.Instantiate(sourcePrefab, _holder.transform);
            // Renaming replaces the clone suffix Unity appends to instantiated objects.
            template.name = "Enemy - " + DisplayName;

            // Inactive children are searched too, since the template sits under an inactive
            // holder. A prefab without EnemyParent keeps its vanilla enemy name.
            EnemyParent parent = template.GetComponentInChildren<EnemyParent>(true);
            if (parent != null) parent.enemyName = DisplayName;

            // The callback runs before the PrefabRef and setup exist and before anything is
            // registered, so an exception it throws lands in the catch and marks this clone as
            // failed for good.
            _customise(template);

            PrefabRef cloneRef = new PrefabRef();
            // This reference carries ResourcePath. Once ByPath holds the template,
            // EnemyCloneResourcesPatch answers GameObject loads of that path.
            cloneRef.SetPrefab(template, ResourcePath);

            // A plugin-owned copy of the setup, pointing at the clone, keeps the vanilla
            // asset intact.
            EnemySetup setup = UnityEngine.Object.Instantiate(baseSetup);
            // This uses the same prefix that FindBase checks with StartsWith. Together with the
            // DontSave flag, it keeps this copy from ever being picked as a base.
            setup.name = "Enemy - " + DisplayName;
            setup.hideFlags = HideFlags.HideAndDontSave;
            // A fresh list means the vanilla setup's list is never edited. Entries are matched by
            // reference, so only the exact PrefabRef that FindBase returned is swapped; all other
            // spawn objects are shared as they are.
            setup.spawnObjects = new List<PrefabRef>();
            foreach (PrefabRef pr in baseSetup.spawnObjects)
                setup.spawnObjects.Add(ReferenceEquals(pr, basePrefabRef) ? cloneRef : pr);

            Template = template;
            Setup = setup;
            BaseSetup = baseSetup;
            // Registering last, after every step succeeded, makes the Resources.Load patch start
            // returning the template and makes FindBase skip it as a candidate.
            ByPath[ResourcePath] = template;
            WilsonPlugin.Log.LogInfo($"[{DisplayName}] built from vanilla '{baseSetup.name}' ({sourcePrefab.name}).");
            return true;
        }
        catch (Exception e)
        {
            _failed = true;
            WilsonPlugin.Log.LogError($"[{DisplayName}] failed to build from vanilla enemy:\n{e}");
            return false;
        }
    }

    /// <summary>Finds a loaded vanilla <see cref="EnemySetup"/> asset with a prefab that
    /// actually carries the behaviour we are replacing, returning that prefab.</summary>
    private bool FindBase(out EnemySetup setup, out PrefabRef prefabRef, out GameObject prefab)
    {
        setup = null;
        prefabRef = null;
        prefab = null;

        // Scans every loaded EnemySetup, including inactive objects and assets, and takes the
        // first acceptable entry in enumeration order. The result depends on which enemies are
        // loaded right now, which is why EnsureBuilt retries.
        foreach (EnemySetup s in Resources.FindObjectsOfTypeAll<EnemySetup>())
        {
            if (s == null || s.spawnObjects == null) continue;
            if (s.name.StartsWith("Enemy - " + DisplayName, StringComparison.Ordinal)) continue; // our own clone
            // Setups made by EnsureBuilt carry HideAndDontSave, which includes DontSave, so they
            // are skipped even if their name no longer matches.
            if ((s.hideFlags & HideFlags.DontSave) != 0) continue;

            foreach (PrefabRef pr in s.spawnObjects)
            {
                GameObject prefabCandidate = null;
                // Reading Prefab may throw for an entry that cannot be resolved; such entries are
                // treated like a missing prefab.
                try { prefabCandidate = pr != null ? pr.Prefab : null; }
                catch { /* unresolved prefab ref - skip */ }

                if (prefabCandidate == null) continue;
                if (ByPath.ContainsValue(prefabCandidate)) continue;                       // never clone our own clone
                // Inactive children count, so a prefab whose behaviour component sits on a
                // disabled child still qualifies.
                if (prefabCandidate.GetComponentInChildren(_baseComponent, true) == null) continue;
                // Only root objects are accepted, which also excludes templates parented under the
                // holder.
                if (prefabCandidate.transform.parent != null) continue;

                setup = s;
                prefabRef = pr;
                prefab = prefabCandidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>Disables a cloned enemy's mesh renderers, animators and, if given, its
    /// animation component.</summary>
    internal static void HideVanillaVisuals(GameObject template, Type animComponent)
    {
        // Only mesh and skinned mesh renderers are turned off; other renderer kinds, such as
        // particle or line renderers, keep their state.
        foreach (Renderer r in template.GetComponentsInChildren<Renderer>(true))
            if (r is MeshRenderer || r is SkinnedMeshRenderer) r.enabled = false;

        foreach (Animator anim in template.GetComponentsInChildren<Animator>(true)) anim.enabled = false;

        if (animComponent != null)
            foreach (Component c in template.GetComponentsInChildren(animComponent, true))
                if (c is Behaviour b) b.enabled = false;
    }

    /// <summary>Replaces a vanilla enemy body's solid colliders with one small sphere
    /// resting on the ground, and returns the enemy's local ground offset
    /// (mid-X/Z of the footprint, min-Y).</summary>
    internal static Vector3 ReplaceBodySphereCollider(EnemyRigidbody body, float radius,
                                                      out SphereCollider sphere)
    {
        // min and max start at opposite extremes so the first corner sets both. Together they
        // collect the bounding box of all solid colliders in the body's local space.
        Transform root = body.transform;
        Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        Collider template = null;

        foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
        {
            // Triggers and the body's player collision collider are neither measured nor disabled.
            if (c.isTrigger || c == body.playerCollision) continue;

            foreach (Vector3 corner in LocalCorners(c))
            {
                // Each corner goes from collider space to world space to root space, so child
                // offsets, rotations and scales are folded into the box.
                Vector3 p = root.InverseTransformPoint(c.transform.TransformPoint(corner));
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            // The first solid collider supplies layer, tag, physic material and grab marker for
            // the sphere. Every solid collider is disabled, even one whose type LocalCorners
            // cannot measure.
            if (template == null) template = c;
            c.enabled = false;
        }

        // For example, colliders spanning x -0.3..0.5, y 0.1..1.2 and z -0.2..0.2 give a ground
        // point of (0.1, 0.1, 0). With no solid collider, the origin is used.
        Vector3 ground = template != null
            ? new Vector3((min.x + max.x) * 0.5f, min.y, (min.z + max.z) * 0.5f)
            : Vector3.zero;

        var holder = new GameObject("WilsonBodyCollider");
        holder.transform.SetParent(root, false);
        if (template != null) { holder.layer = template.gameObject.layer; holder.tag = template.gameObject.tag; }
        sphere = holder.AddComponent<SphereCollider>();
        sphere.radius = radius;
        // Raising the centre by the radius puts the sphere's bottom exactly on the ground point:
        // radius 0.3 with the ground above gives a centre of (0.1, 0.4, 0).
        sphere.center = ground + new Vector3(0, radius, 0);
        if (template != null) sphere.sharedMaterial = template.sharedMaterial;
        // Keep the new collider grabbable like the one it replaces.
        if (template != null && template.GetComponent<PhysGrabObjectCollider>() != null)
            holder.AddComponent<PhysGrabObjectCollider>();
        return ground;
    }

    /// <summary>The eight corners of a supported primitive collider's local bounds.</summary>
    private static IEnumerable<Vector3> LocalCorners(Collider c)
    {
        Vector3 center, half;
        switch (c)
        {
            case BoxCollider box:
                center = box.center;
                half = box.size * 0.5f;
                break;
            case SphereCollider sp:
                center = sp.center;
                half = Vector3.one * sp.radius;
                break;
            case CapsuleCollider cap:
                center = cap.center;
                half = Vector3.one * cap.radius;
                // The capsule's own axis gets half its height, but never less than the radius:
                // radius 0.25, height 1.2 and direction 1 give half extents of (0.25, 0.6, 0.25).
                half[cap.direction] = Mathf.Max(cap.radius, cap.height * 0.5f);
                break;
            // Mesh bounds are in the mesh's local space, which matches the collider transform the
            // caller applies. A mesh collider without a mesh yields no corners.
            case MeshCollider mesh when mesh.sharedMesh != null:
                center = mesh.sharedMesh.bounds.center;
                half = mesh.sharedMesh.bounds.extents;
                break;
            default:
                yield break;
        }
        // Bits 0, 1 and 2 of i pick the sign on x, y and z, so the eight values cover every corner
        // exactly once; i = 5 gives (+x, -y, +z).
        for (int i = 0; i < 8; i++)
            yield return center + new Vector3((i & 1) == 0 ? -half.x : half.x,
                                              (i & 2) == 0 ? -half.y : half.y,
                                              (i & 4) == 0 ? -half.z : half.z);
    }
}

/// <summary>Redirects <c>Resources.Load(path, typeof(GameObject))</c> for our clone
/// resource paths to the clone's template prefab.</summary>
[HarmonyPatch(typeof(Resources), nameof(Resources.Load), new[] { typeof(string), typeof(Type) })]
internal static class EnemyCloneResourcesPatch
{
    [HarmonyPrefix]
    private static bool Prefix(string path, Type systemTypeInstance, ref UnityEngine.Object __result)
    {
        // Other requested types and null paths return true, which lets the normal Resources.Load
        // run.
        if (systemTypeInstance != typeof(GameObject) || path == null) return true;
        // The Unity null check also rejects a destroyed template, in which case the original
        // lookup runs instead.
        if (EnemyClone.ByPath.TryGetValue(path, out GameObject clone) && clone != null)
        {
            __result = clone;
            // Returning false skips the original method and hands back the parked template object
            // itself.
            return false;
        }
        return true;
    }
}
