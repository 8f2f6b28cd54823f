// Stand-in for the game's player classes (the host program the mod is made for). Not the game: plain
// classes with the members the mod uses and the behaviour it relies on. See README.md.
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player.</summary>
    public static PlayerAvatar instance;

    public string playerName = "Player";
    public bool isDisabled;
    public Transform playerTransform;
    public PlayerTumble tumble;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;

    private void Awake()
    {
        if (instance == null) instance = this;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    private float _invincibleUntil;

    public void InvincibleSet(float time) { _invincibleUntil = Time.time + time; }

    // Host switch: the player takes damage, none while invincible.
    public void Hurt(int damage)
    {
        if (Time.time < _invincibleUntil) return;
        health = Mathf.Max(0, health - damage);
    }
}

/// <summary>While tumbling, for the override time, the player's body moves with the tumble's
/// Rigidbody; the tumble starts on the frame after it is requested.</summary>
public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public Rigidbody rb;
    public PlayerAvatar playerAvatar;
    private bool _requested;
    private float _until;
    private Vector3 _offset;

    public void TumbleRequest(bool isTumbling, bool playerInput) { _requested = isTumbling; }

    public void TumbleOverrideTime(float time) { _until = Time.time + time; }

    public void TumbleForce(Vector3 force) { rb.AddForce(force, ForceMode.Impulse); }

    public void TumbleTorque(Vector3 torque) { rb.angularVelocity += torque / rb.mass; }

    private void Update()
    {
        if (_requested && !isTumbling)
        {
            isTumbling = true;
            _offset = rb.transform.localPosition;
            rb.isKinematic = false;
        }
        if (!isTumbling) return;
        Vector3 body = rb.position;
        playerAvatar.transform.position = body - _offset;
        rb.transform.localPosition = _offset;
        if (Time.time < _until && _requested) return;
        isTumbling = _requested = false;
        rb.isKinematic = true;
        rb.linearVelocity = rb.angularVelocity = Vector3.zero;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;

    // Host switch: the player grabs an object, or lets go with null.
    public void Grab(PhysGrabObject target)
    {
        EnemyRigidbody held = grabbedPhysGrabObject != null ? grabbedPhysGrabObject.GetComponent<EnemyRigidbody>() : null;
        if (held != null) held.grabbed = false;
        grabbed = target != null;
        grabbedPhysGrabObject = target;
        held = target != null ? target.GetComponent<EnemyRigidbody>() : null;
        if (held != null) held.grabbed = true;
    }
}
