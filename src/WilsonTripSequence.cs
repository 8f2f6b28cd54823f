/*
 * When the local player trips on Wilson, this runs a one-shot coroutine that flings the player
 * into a non-lethal tumble away from Wilson, waits for the landing, then sets off an explosion and
 * sound at the landing point. Begin checks the player's state, sets the static IsActive flag and
 * creates a persistent host object with this component. Unity then runs Start as a coroutine: it
 * grants invincibility, starts the tumble and applies the launch. It also attaches a
 * GroundImpactWatcher to the tumble rigidbody and polls every physics step until a landing, death
 * or a timeout ends the flight. The finally block resets IsActive and destroys the watcher and the
 * host.
 */
using System.Collections;
using UnityEngine;

namespace WilsonMod
{
    internal class WilsonTripSequence : MonoBehaviour
    {
        /// <summary>
        /// May be null; TriggerNonLethalBoom then spawns the explosion and audio itself instead of
        /// going through Wilson.
        /// </summary>
        private WilsonBrain _wilson;
        /// <summary>
        /// Wilson's position when the trip happened, used as the origin the player is flung away
        /// from.
        /// </summary>
        private Vector3 _wilsonPos;

        /// <summary>
        /// Set by Begin before the host exists and cleared only in Start's finally, so a second
        /// Begin call during a running sequence does nothing.
        /// </summary>
        internal static bool IsActive { get; private set; }

        internal static void Begin(WilsonBrain wilson, Vector3 wilsonPos)
        {
            if (IsActive) return;

            PlayerAvatar a = PlayerAvatar.instance;
            // Begin quietly does nothing without a local avatar, when it is disabled or has no
            // tumble, or when its health is already zero or below.
            if (a == null || a.isDisabled || a.tumble == null) return;
            if (a.playerHealth != null && a.playerHealth.health <= 0) return;

            IsActive = true;

            var go = new GameObject("WilsonTripSequence");
            // Keeps the host object across scene loads so the coroutine can keep running.
            DontDestroyOnLoad(go);
            var seq = go.AddComponent<WilsonTripSequence>();
            seq._wilson = wilson;
            seq._wilsonPos = wilsonPos;
        }

        /// <summary>
        /// Because Start returns IEnumerator, Unity runs it as a coroutine. Every yield break still
        /// passes through finally, so IsActive is always reset on those paths.
        /// </summary>
        private IEnumerator Start()
        {
            GroundImpactWatcher watcher = null;
            try
            {
                PlayerAvatar me = PlayerAvatar.instance;
                PlayerTumble tumble = me != null ? me.tumble : null;
                if (me == null || tumble == null) yield break;

                WilsonPlugin.Log.LogInfo("Local player tripped on Wilson! Launching into non-lethal tumble.");

                if (_wilson != null)
                    _wilson.NotifyPlayerTripped();

                // Brief invincibility window so the launch never registers a lethal/fall trigger.
                if (me.playerHealth != null)
                {
                    // 4.5 s covers the wait of up to 0.5 s for the tumble to start plus the flight
                    // cap of 3.5 s, which is about 4.0 s in total. Any exception is swallowed so
                    // the launch still goes ahead.
                    try { me.playerHealth.InvincibleSet(4.5f); } catch { }
                }

                // Start the non-lethal tumble immediately so the fling begins on the frame of impact.
                tumble.TumbleRequest(true, false);
                tumble.TumbleOverrideTime(2.6f);
                // Waits up to 0.5 s for isTumbling to turn true, then one physics step, before any
                // force is applied.
                for (float t = 0f; t < 0.5f && !tumble.isTumbling; t += Time.deltaTime)
                    yield return null;
                yield return new WaitForFixedUpdate();

                // The avatar can be destroyed during the yields above, so it is checked again.
                if (me == null || tumble == null) yield break;

                Vector3 playerPos = BodyPos(tumble, me);
                Vector3 horiz = playerPos - _wilsonPos;
                horiz.y = 0f;
                // A player standing within 0.1 units of Wilson horizontally has no usable
                // away-direction. The flattened camera forward is used instead.
                if (horiz.sqrMagnitude < 0.01f)
                {
                    Camera cam = SemiFunc.MainCamera();
                    horiz = cam != null ? cam.transform.forward : Vector3.forward;
                    horiz.y = 0f;
                }
                // A camera looking straight up or down also flattens to almost zero, so world
                // forward is the last fallback.
                if (horiz.sqrMagnitude < 0.01f) horiz = Vector3.forward;
                horiz.Normalize();

                // With hypothetical ratios of 1 and 1, horiz (1,0,0) becomes launchDir
                // (0.707,0.707,0), a 45° launch scaled by LaunchForce.
                Vector3 launchDir = (horiz * WilsonPlugin.LaunchForwardRatio.Value + Vector3.up * WilsonPlugin.LaunchUpRatio.Value).normalized;
                float force = WilsonPlugin.LaunchForce.Value;
                tumble.TumbleForce(launchDir * force);
                tumble.TumbleTorque(UnityEngine.Random.onUnitSphere * force * 0.8f);

                try { SemiFunc.CameraShake(3.5f, 0.35f); } catch { }
                float launchTime = Time.time;
                // Collisions are ignored for the first 0.3 s, matching the loop's skip below, so
                // the ground the player leaves from does not count as a landing.
                float armTime = launchTime + 0.3f;

                if (tumble.rb != null)
                {
                    // Collision messages reach scripts on the rigidbody's GameObject, so the
                    // watcher is attached there.
                    watcher = tumble.rb.gameObject.AddComponent<GroundImpactWatcher>();
                    watcher.ArmTime = armTime;
                }

                bool grounded = false;
                Vector3 impactPos = BodyPos(tumble, me);
                // Fallback in case collision watcher / velocity check never fire.
                float maxFlightSeconds = 3.5f;

                // Each step checks, in order: death or disable, the 0.3 s arming delay, a landing
                // reported by the watcher, then the floor probe.
                while (Time.time - launchTime < maxFlightSeconds)
                {
                    yield return new WaitForFixedUpdate();
                    if (me == null || tumble == null)
                    {
                        // Fallthrough to common boom/cleanup after loop (still inside try/finally).
                        break;
                    }

                    impactPos = BodyPos(tumble, me);

                    if (me.isDisabled || (me.playerHealth != null && me.playerHealth.health <= 0))
                    {
                        grounded = true;
                        break;
                    }

                    float elapsed = Time.time - launchTime;
                    if (elapsed < 0.3f) continue; // keep physics running

                    if (watcher != null && watcher.HitGround)
                    {
                        // A contact point exactly at the origin is treated as unset, and the body
                        // position is kept instead.
                        impactPos = watcher.ImpactPoint != Vector3.zero ? watcher.ImpactPoint : impactPos;
                        WilsonPlugin.Log.LogInfo($"Non-lethal ground impact detected via collision after {elapsed:F2}s at {impactPos}.");
                        grounded = true;
                        break;
                    }

                    // Only accept dropping-down-to-ground once the flight is underway.
                    if (elapsed >= 0.4f && tumble.rb != null && tumble.rb.linearVelocity.y <= 0.6f)
                    {
                        Vector3 floorHit;
                        if (HasGroundBelow(impactPos, out floorHit))
                        {
                            if (tumble.rb.linearVelocity.y <= 0.1f || elapsed >= 0.7f)
                            {
                                // Lifts the explosion point 0.25 above the floor hit instead of
                                // placing it at the contact point.
                                impactPos = floorHit + Vector3.up * 0.25f;
                                WilsonPlugin.Log.LogInfo($"Non-lethal ground impact detected via floor check after {elapsed:F2}s at {impactPos}.");
                                grounded = true;
                                break;
                            }
                        }
                    }
                }

                if (!grounded)
                    WilsonPlugin.Log.LogInfo("Ground impact fallback timeout reached; triggering non-lethal boom.");

                // Also reached when the avatar vanished mid-flight; the boom method accepts null
                // for both arguments.
                TriggerNonLethalBoom(me, tumble, impactPos);
            }
            finally
            {
                if (watcher != null) Destroy(watcher);
                IsActive = false;
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Grants 2 s of invincibility, gives a still-tumbling player a further kick, then fires
        /// the explosion and sound through Wilson, or directly when there is no Wilson.
        /// </summary>
        private void TriggerNonLethalBoom(PlayerAvatar me, PlayerTumble tumble, Vector3 impactPos)
        {
            // Brief invincibility so any leftover flight momentum / floor contact cannot kill.
            if (me != null && me.playerHealth != null)
            {
                try { me.playerHealth.InvincibleSet(2.0f); } catch { }
            }

            // Give a small upward kick so they stay visibly airborne during the boom (stays non-lethal).
            if (tumble != null && tumble.isTumbling)
            {
                try
                {
                    // The y part is 0.6·r.y + 0.8, which is at least 0.2, so the kick always
                    // points upward before normalising. Its strength is 0.45 of the launch force.
                    Vector3 airborne = (UnityEngine.Random.onUnitSphere * 0.6f + Vector3.up * 0.8f).normalized;
                    tumble.TumbleForce(airborne * (WilsonPlugin.LaunchForce.Value * 0.45f));
                    tumble.TumbleTorque(UnityEngine.Random.onUnitSphere * 12f);
                }
                catch { }
            }

            if (_wilson != null)
            {
                _wilson.TriggerExplosionAndSound(impactPos);
            }
            else
            {
                WilsonExplosion.Spawn(impactPos, false);
                ModAudio.PlayEchoReverb(WilsonPlugin.SorryWilsonClip, impactPos,
                    WilsonPlugin.SoundVolume.Value, WilsonPlugin.SoundRange.Value, 1.0f);
            }
        }

        /// <summary>
        /// Prefers the rigidbody, then half a unit above the avatar's transforms. It returns zero
        /// only when there is no avatar.
        /// </summary>
        private static Vector3 BodyPos(PlayerTumble tumble, PlayerAvatar me)
        {
            if (tumble != null && tumble.rb != null)
                return tumble.rb.position;
            if (me != null && me.playerTransform != null)
                return me.playerTransform.position + Vector3.up * 0.5f;
            if (me != null)
                return me.transform.position + Vector3.up * 0.5f;
            return Vector3.zero;
        }

        private static bool HasGroundBelow(Vector3 pos, out Vector3 hitPoint)
        {
            hitPoint = pos;
            // The sphere starts 0.15 above pos and moves 0.55 down, so with a radius of 0.2 it
            // reaches 0.6 below pos. All layers are checked and triggers are ignored.
            var sphere = Physics.SphereCastAll(pos + Vector3.up * 0.15f, 0.2f, Vector3.down, 0.55f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            foreach (var h in sphere)
            {
                if (h.collider == null) continue;
                // The player's own colliders and Wilson are never treated as floor.
                if (h.collider.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (h.collider.GetComponentInParent<PlayerTumble>() != null) continue;
                if (h.collider.GetComponentInParent<WilsonBrain>() != null) continue;
                // Rejects walls and slopes steeper than about 63°.
                if (h.normal.y < 0.45f) continue;
                // Keeps the nearest qualifying hit.
                if (h.distance < best)
                {
                    best = h.distance;
                    hitPoint = h.point;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Records the first upward-facing contact made after ArmTime. The coroutine reads
        /// HitGround and ImpactPoint each physics step.
        /// </summary>
        private class GroundImpactWatcher : MonoBehaviour
        {
            internal float ArmTime;
            internal bool HitGround;
            internal Vector3 ImpactPoint;

            private void OnCollisionEnter(Collision collision) { Check(collision); }
            private void OnCollisionStay(Collision collision) { Check(collision); }

            private void Check(Collision collision)
            {
                // HitGround latches once set, so the first qualifying contact's point is the one
                // kept.
                if (HitGround || Time.time < ArmTime || collision == null || collision.collider == null) return;
                if (collision.collider.GetComponentInParent<PlayerAvatar>() != null) return;
                if (collision.collider.GetComponentInParent<PlayerTumble>() != null) return;
                if (collision.collider.GetComponentInParent<WilsonBrain>() != null) return;
                int count = collision.contactCount;
                for (int i = 0; i < count; i++)
                {
                    var c = collision.GetContact(i);
                    if (c.normal.y > 0.45f)
                    {
                        HitGround = true;
                        ImpactPoint = c.point;
                        return;
                    }
                }
            }
        }
    }
}
