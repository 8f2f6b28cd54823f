using Photon.Pun;
using UnityEngine;

namespace WilsonMod;

/// <summary>
/// Injects Wilson into the game as a clone of the vanilla Duck enemy, with its model,
/// body collider, grab settings and health swapped. Everything else is inherited from Duck.
/// </summary>
internal static class WilsonEnemy
{
    internal const string ResourcePath = "Enemies/Enemy - Wilson (WilsonMod)";

    /// <summary>
    /// Built as a clone of the Duck enemy. Customise edits the cloned template, not the vanilla
    /// Duck.
    /// </summary>
    internal static readonly EnemyClone Clone = new EnemyClone(
        ResourcePath,
        "Wilson",
        typeof(EnemyDuck),
        Customise);

    private static void Customise(GameObject template)
    {
        // Hide all of Duck's own renderers.
        EnemyClone.HideVanillaVisuals(template, typeof(EnemyDuckAnim));

        EnemyDuck duck = template.GetComponentInChildren<EnemyDuck>(true);
        EnemyRigidbody body = template.GetComponentInChildren<EnemyRigidbody>(true);
        // Both components are needed below; without them the customisation cannot continue.
        if (duck == null || body == null)
            throw new System.Exception("Vanilla Duck enemy is missing EnemyDuck or EnemyRigidbody.");

        // Disable Duck's particle effects and bucket colliders.
        foreach (ParticleSystem ps in template.GetComponentsInChildren<ParticleSystem>(true))
            ps.gameObject.SetActive(false);
        foreach (DuckBucketCollider bucket in template.GetComponentsInChildren<DuckBucketCollider>(true))
            bucket.enabled = false;

        // Wilson's behaviour lives on the networked root of the enemy.
        PhotonView pv = duck.GetComponent<PhotonView>() ?? duck.GetComponentInParent<PhotonView>();
        GameObject instanceRoot = pv != null ? pv.gameObject : duck.gameObject;
        instanceRoot.AddComponent<WilsonBrain>();

        // For example, a setting of 0.8 gives a 0.4 m collider radius and a 0.4 m mesh radius.
        float ballDiameter = Mathf.Clamp(WilsonPlugin.BallDiameter.Value, 0.25f, 1.5f);
        float bodyRadius = ballDiameter * 0.5f;

        // Replace the body collider with a sphere of the ball's size; the visual model
        // sits on a pivot placed above the returned collider center.
        Vector3 animCenterOffset = EnemyClone.ReplaceBodySphereCollider(body, bodyRadius, out SphereCollider wilsonCollider);
        GameObject rollPivot = new GameObject("WilsonRollPivot");
        rollPivot.transform.SetParent(body.transform, false);
        // The pivot sits one radius above the offset from the sphere replacement, e.g. 0.4 m up
        // for a 0.8 m ball.
        rollPivot.transform.localPosition = animCenterOffset + new Vector3(0f, bodyRadius, 0f);
        rollPivot.transform.localRotation = Quaternion.identity;

        GameObject volleyball = new GameObject("WilsonModel");
        volleyball.transform.SetParent(rollPivot.transform, false);
        volleyball.transform.localPosition = Vector3.zero;
        volleyball.transform.localRotation = Quaternion.identity;
        // The identity transform keeps the mesh radius equal to the collider radius.
        volleyball.transform.localScale = Vector3.one;

        MeshFilter vf = volleyball.AddComponent<MeshFilter>();
        // GetMesh caches its first result, so later BallDiameter changes do not resize the model.
        vf.sharedMesh = WilsonMesh.GetMesh(bodyRadius);

        MeshRenderer vr = volleyball.AddComponent<MeshRenderer>();
        vr.sharedMaterial = WilsonMesh.GetMaterial();
        vr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        vr.receiveShadows = true;

        // Grab config: low grab force, no grab time, no shake release.
        GrabForce force = ScriptableObject.CreateInstance<GrabForce>();
        force.amount = 0.2f;
        force.hideFlags = HideFlags.HideAndDontSave;
        body.grabForceNeeded = force;
        body.grabTimeNeeded = 0f;
        body.hasShakeRelease = false;

        // Health
        EnemyHealth health = template.GetComponentInChildren<EnemyHealth>(true);
        if (health != null)
        {
            // Health never drops below 10, whatever the setting.
            health.health = Mathf.Max(10, WilsonPlugin.Health.Value);
            health.objectHurt = true;
            health.impactHurt = true;
        }
    }
}
