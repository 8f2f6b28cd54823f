/*
 * Drives a ball-shaped enemy that sits on the game's duck enemy. It hides the stock renderers,
 * spins a pivot so the ball appears to roll, and checks whether the local player touched the ball
 * so it can start a trip sequence. On the master client it runs a three-state navigation loop:
 * roam between level path points, roll toward the last place a player was seen, or wander far from
 * players after tripping someone. NotifyPlayerTripped and TriggerExplosionAndSound act locally and
 * mirror themselves to other clients through Photon RPCs. The static All and Ducks collections are
 * filled in Awake and emptied in OnDestroy; DuckPatches reads Ducks to silence the duck's own
 * logic.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace WilsonMod
{
    public class WilsonBrain : MonoBehaviour
    {
        /// <summary>
        /// These three and the private components below are found in Awake under the EnemyParent
        /// root, or under this object when there is no parent. Inactive children are included.
        /// </summary>
        internal Enemy enemy;
        internal EnemyParent parent;
        internal EnemyHealth health;
        private EnemyRigidbody _body;
        private EnemyNavMeshAgent _agent;
        private EnemyDuck _duck;
        private PhotonView _view;
        /// <summary>
        /// This is the child named "WilsonRollPivot". Position prefers it, and UpdateVisualRoll
        /// overwrites its rotation every LateUpdate.
        /// </summary>
        private Transform _rollPivot;
        /// <summary>
        /// This holds the mesh and skinned renderers that are not on the "WilsonModel" object.
        /// LateUpdate forces them off every frame.
        /// </summary>
        private readonly List<Renderer> _vanillaRenderers = new List<Renderer>();

        /// <summary>
        /// A brain is added in Awake and removed in OnDestroy, so the list only holds brains that
        /// have not been destroyed.
        /// </summary>
        internal static readonly List<WilsonBrain> All = new List<WilsonBrain>();
        /// <summary>
        /// DuckPatches checks membership here to decide whether EnemyDuck's own methods run.
        /// </summary>
        internal static readonly HashSet<EnemyDuck> Ducks = new HashSet<EnemyDuck>();

        private enum State
        {
            Roam,
            RollToPlayer,
            WanderOff
        }

        internal bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

        /// <summary>
        /// The brain counts as alive only while its parent reports Spawned and its health is not
        /// dead.
        /// </summary>
        internal bool Alive => parent != null && parent.Spawned && health != null && !health.dead;

        /// <summary>
        /// The roll pivot is preferred because it follows the visible ball. The rigidbody's
        /// transform comes next, then this object's transform.
        /// </summary>
        internal Vector3 Position
        {
            get
            {
                if (_rollPivot != null) return _rollPivot.position;
                if (_body != null) return _body.transform.position;
                return transform.position;
            }
        }

        void Awake()
        {
            parent = GetComponentInParent<EnemyParent>();
            var root = parent != null ? parent.gameObject : gameObject;
            // The searches pass true so they also find components on inactive children.
            enemy = root.GetComponentInChildren<Enemy>(true);
            health = root.GetComponentInChildren<EnemyHealth>(true);
            _body = root.GetComponentInChildren<EnemyRigidbody>(true);
            _duck = root.GetComponentInChildren<EnemyDuck>(true);
            _view = GetComponent<PhotonView>();
            _agent = enemy != null ? enemy.NavMeshAgent : null;

            // Only the first transform with the pivot name is used.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != "WilsonRollPivot") continue;
                _rollPivot = t;
                break;
            }

            // Renderers on the custom model object are kept. Every other mesh or skinned renderer
            // is collected so it can be hidden.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r.gameObject.name == "WilsonModel") continue;
                if (r is MeshRenderer || r is SkinnedMeshRenderer) _vanillaRenderers.Add(r);
            }

            // Registering the duck here lets the Harmony prefixes skip its vanilla behaviour from
            // the first frame.
            if (_duck != null) Ducks.Add(_duck);
            All.Add(this);
        }

        void OnDestroy()
        {
            All.Remove(this);
            if (_duck != null) Ducks.Remove(_duck);
        }

        void Update()
        {
            if (parent == null || health == null) return;
            // The agent can still be null in Awake, so it is fetched again every frame until it
            // exists.
            if (_agent == null && enemy != null) _agent = enemy.NavMeshAgent;

            // Comparing with last frame's value makes OnSpawned run once on each spawn edge, not
            // every frame.
            bool spawned = parent.Spawned;
            if (spawned && !_wasSpawned) OnSpawned();
            _wasSpawned = spawned;

            bool dead = health.dead;
            // The death time is recorded once, on the frame health first reports dead.
            if (dead && !_wasDead)
            {
                _deathTime = Time.time;
                WilsonPlugin.Log.LogInfo("Wilson was defeated.");
            }
            _wasDead = dead;

            // The host despawns 3 s after death. Resetting _deathTime keeps the next despawn call
            // at least 3 s away if Spawned stays true.
            if (dead && IsHost && spawned && Time.time - _deathTime > 3f)
            {
                _deathTime = Time.time;
                parent.Despawn();
            }

            if (!spawned || dead) return;

            // These two run on every client against that client's own player. Everything after the
            // IsHost check runs only on the host.
            UpdateLocalGrabGrace();
            CheckLocalPlayerTrip();

            if (!IsHost) return;

            // Every host frame, the parent's SpawnedTimer is lifted to at least 60.
            parent.SpawnedTimer = Mathf.Max(parent.SpawnedTimer, 60f);

            bool grabbed = _body != null && _body.grabbed;
            // Navigation pauses while there is no agent, while the ball is grabbed, or while the
            // enemy is stunned.
            if (_agent == null || grabbed || (enemy != null && enemy.IsStunned())) return;

            Think();
        }

        void LateUpdate()
        {
            // This runs on every client, so renderers re-enabled by other code are switched off
            // again before rendering.
            for (int i = 0; i < _vanillaRenderers.Count; i++)
            {
                var r = _vanillaRenderers[i];
                if (r != null && r.enabled) r.enabled = false;
            }
            UpdateVisualRoll();
        }

        private bool _wasSpawned;
        private bool _wasDead;
        private float _deathTime;

        /// <summary>
        /// Resets navigation and roll tracking for a fresh spawn. Clearing _hasLastPos makes the
        /// next UpdateVisualRoll adopt the pivot's rotation instead of spinning from a stale
        /// position.
        /// </summary>
        void OnSpawned()
        {
            _state = State.Roam;
            _hasRoamTarget = false;
            _hasWanderTarget = false;
            _roamWait = 0.5f;
            _hasLastPos = false;
            _rollRotation = Quaternion.identity;
            WilsonPlugin.Log.LogInfo("Wilson spawned into level at " + Position + ".");
        }

        /// <summary>
        /// Turns this frame's horizontal displacement into rolling spin. The angle is distance over
        /// radius, in radians. For example, with a diameter of 1 the radius is 0.5, so moving 0.05
        /// m gives 0.1 rad, about 5.7 degrees, around the axis Cross(up, motion). That axis is
        /// horizontal and perpendicular to the motion.
        /// </summary>
        void UpdateVisualRoll()
        {
            if (_rollPivot == null) return;
            Vector3 current = _rollPivot.position;
            // On the first frame there is no previous position, so it only records the pivot's
            // current state.
            if (!_hasLastPos)
            {
                _lastWorldPos = current;
                _hasLastPos = true;
                _rollRotation = _rollPivot.rotation;
                return;
            }

            bool holding = _body != null && _body.grabbed;
            // While the ball is held, its physics rotation is adopted so the spin continues from
            // there after release, without a jump.
            if (holding)
            {
                _rollRotation = _rollPivot.rotation;
                _lastWorldPos = current;
                return;
            }

            Vector3 delta = current - _lastWorldPos;
            _lastWorldPos = current;
            var flat = new Vector3(delta.x, 0f, delta.z);
            float speed = flat.magnitude;
            // The configured diameter is clamped to 0.25–1.5 before halving. A setting of 2, for
            // example, gives a radius of 0.75.
            float radius = Mathf.Clamp(WilsonPlugin.BallDiameter.Value, 0.25f, 1.5f) * 0.5f; // the ball as WilsonEnemy built it

            // Motion under 0.0004 m per frame counts as still. A jump of 3 m or more is treated as
            // a teleport and adds no spin.
            if (speed > 0.0004f && speed < 3f)
            {
                Vector3 axis = Vector3.Cross(Vector3.up, flat).normalized;
                float angle = (speed / radius) * Mathf.Rad2Deg;
                _rollRotation = Quaternion.AngleAxis(angle, axis) * _rollRotation;
            }
            else if (speed <= 0.0004f && _state != State.WanderOff)
            {
                // When idle and not wandering off, the ball turns to face the nearest visible
                // player within 14 m. The slerp factor 1 − e^(−2.5·dt) keeps the turn rate
                // frame-rate independent, about 0.039 at 60 fps.
                var target = FindVisiblePlayer(14f, out _);
                if (target != null)
                {
                    Vector3 toPlayer = PlayerPosition(target) - current;
                    toPlayer.y = 0f;
                    // Skipped when the player is within 0.1 m horizontally, where the look
                    // direction would be degenerate.
                    if (toPlayer.sqrMagnitude > 0.01f)
                    {
                        Quaternion face = Quaternion.LookRotation(toPlayer.normalized, Vector3.up);
                        _rollRotation = Quaternion.Slerp(_rollRotation, face, 1f - Mathf.Exp(-2.5f * Time.deltaTime));
                    }
                }
            }

            // The stored rotation is always written back, which overrides any rotation the pivot
            // got from elsewhere.
            _rollPivot.rotation = _rollRotation;
        }

        /// <summary>
        /// Tracks whether the local player's grabber holds this ball. On the frame it lets go, it
        /// opens a 0.65 s window in which CheckLocalPlayerTrip does nothing, so a dropped ball does
        /// not trip its holder.
        /// </summary>
        void UpdateLocalGrabGrace()
        {
            var avatar = PlayerAvatar.instance;
            bool grabbedByLocal = false;
            if (avatar != null && avatar.physGrabber != null && _body != null && _body.physGrabObject != null)
            {
                grabbedByLocal = avatar.physGrabber.grabbed &&
                                 avatar.physGrabber.grabbedPhysGrabObject == _body.physGrabObject;
            }

            // Grace begins when Wilson transitions from grabbed → released (ball was floating in hand).
            if (_wasGrabbedByLocal && !grabbedByLocal)
                _releaseGraceUntil = Time.time + 0.65f;
            _wasGrabbedByLocal = grabbedByLocal;
        }

        /// <summary>
        /// A trip needs no active trip sequence, no cooldown or release grace, the ball not held,
        /// and a live local player with a tumble component standing close to the ball.
        /// </summary>
        void CheckLocalPlayerTrip()
        {
            if (WilsonTripSequence.IsActive) return;
            if (Time.time < _localTripCooldownUntil || Time.time < _releaseGraceUntil) return;
            if (_body != null && _body.grabbed) return;

            var player = PlayerAvatar.instance;
            if (player == null || player.isDisabled || player.tumble == null) return;
            if (player.playerHealth != null && player.playerHealth.health <= 0) return;

            Vector3 playerPos = PlayerPosition(player);
            Vector3 ballPos = Position;
            Vector3 delta = playerPos - ballPos;
            float vertical = Mathf.Abs(delta.y);
            delta.y = 0f;
            // The radius never goes below 0.35 m. The vertical limit of 1.35 m ignores players
            // standing on floors above or below.
            float radius = Mathf.Max(0.35f, WilsonPlugin.TripRadius.Value);

            if (delta.magnitude <= radius && vertical <= 1.35f)
            {
                // The cooldown is at least 6 s, whatever the configured value.
                _localTripCooldownUntil = Time.time +
                                          Mathf.Max(6f, WilsonPlugin.TripCooldown.Value);
                WilsonTripSequence.Begin(this, ballPos);
            }
        }

        private State _state = State.Roam;
        private float _lastSeenTime = -999f;
        private Quaternion _rollRotation = Quaternion.identity;
        private float _repath;
        /// <summary>
        /// This is the time of the next vision query. Think spaces the queries 0.2 s apart.
        /// </summary>
        private float _sightCheck;
        private float _roamWait;
        private bool _hasRoamTarget;
        private Vector3 _roamTarget;
        private Vector3 _lastSeenPos;
        private bool _hasWanderTarget;
        private Vector3 _wanderTarget;
        private float _wanderStartedAt;
        private float _wanderMinUntil;
        private float _wanderMaxUntil;
        /// <summary>
        /// These three fields carry CheckStuck's sampling timer, last sampled position, and
        /// accumulated time without movement.
        /// </summary>
        private float _stuckCheck;
        private Vector3 _stuckPos;
        private float _stuckSeconds;
        private Vector3 _lastWorldPos;
        private bool _hasLastPos;
        private float _localTripCooldownUntil;
        private bool _wasGrabbedByLocal;
        private float _releaseGraceUntil;

        /// <summary>
        /// On the host, WanderOff ignores vision until it ends. Otherwise vision can move Roam into
        /// RollToPlayer, and RollToPlayer gives up on a timeout or on arrival. CheckStuck runs
        /// after every state.
        /// </summary>
        private void Think()
        {
            if (_state == State.WanderOff)
            {
                UpdateWanderOff();
            }
            else
            {
                if (Time.time >= _sightCheck)
                {
                    _sightCheck = Time.time + 0.2f;
                    // The range grows 25 % while chasing, so a chase is not dropped at the edge of
                    // the range that started it. For example, a range of 20 m starts a chase that
                    // lasts out to 25 m.
                    float maxRange = _state == State.RollToPlayer
                        ? WilsonPlugin.ChaseRange.Value * 1.25f
                        : WilsonPlugin.ChaseRange.Value;
                    var target = FindVisiblePlayer(maxRange, out float flat);
                    if (target != null)
                    {
                        _lastSeenPos = PlayerPosition(target);
                        _lastSeenTime = Time.time;
                        if (_state != State.RollToPlayer)
                        {
                            _state = State.RollToPlayer;
                            // Zeroing the repath timer makes RollTowardLastSeen set a destination
                            // in the same frame.
                            _repath = 0f;
                            WilsonPlugin.Log.LogInfo("Wilson spotted '" + target.playerName +
                                                     "' in line of sight (" + flat.ToString("F1") + "m away) — rolling after them.");
                        }
                    }
                }

                if (_state == State.RollToPlayer)
                {
                    float lostFor = Time.time - _lastSeenTime;
                    bool reachedLastSeen = FlatDistance(Position, _lastSeenPos) < 1.5f;
                    // The chase ends when the player has been unseen longer than LoseSightMemory,
                    // or once unseen for 0.4 s after reaching within 1.5 m of where they were last
                    // seen.
                    if (lostFor > WilsonPlugin.LoseSightMemory.Value || (lostFor > 0.4f && reachedLastSeen))
                    {
                        WilsonPlugin.Log.LogInfo("Wilson lost line of sight — going back to roaming.");
                        _state = State.Roam;
                        _hasRoamTarget = false;
                        _roamWait = UnityEngine.Random.Range(0.8f, 2f);
                        // Clearing the path stops the ball from finishing the chase route during
                        // the roam pause.
                        _agent.ResetPath();
                    }
                    else RollTowardLastSeen();
                }
                else Roam();
            }

            CheckStuck();
        }

        void RollTowardLastSeen()
        {
            // Speed is at least 0.5 and acceleration at least 10 or four times the speed. A
            // ChaseSpeed of 4, for example, gives an acceleration of 16.
            float speed = Mathf.Max(0.5f, WilsonPlugin.ChaseSpeed.Value);
            _agent.OverrideAgent(speed, Mathf.Max(10f, speed * 4f), 0.3f);

            _repath -= Time.deltaTime;
            if (_repath > 0f) return;
            // The destination is refreshed at most every 0.25 s. The last-seen point is snapped to
            // the NavMesh within 4 m when possible, and otherwise used as it stands.
            _repath = 0.25f;

            Vector3 dest = _lastSeenPos;
            if (UnityEngine.AI.NavMesh.SamplePosition(dest, out var hit, 4f, -1))
                dest = hit.position;
            _agent.SetDestination(dest);
        }

        void UpdateWanderOff()
        {
            // Wandering moves at roam speed or 95 % of chase speed, whichever is larger.
            float speed = Mathf.Max(WilsonPlugin.RoamSpeed.Value, WilsonPlugin.ChaseSpeed.Value * 0.95f);
            _agent.OverrideAgent(speed, Mathf.Max(10f, speed * 4f), 0.3f);

            if (!_hasWanderTarget)
            {
                // A distant, player-avoiding point is preferred, with an ordinary roam target as
                // the fallback. If both fail, another attempt is made next frame.
                if (PickDistantWanderTarget(out _wanderTarget))
                {
                    _hasWanderTarget = true;
                    _agent.SetDestination(_wanderTarget);
                    WilsonPlugin.Log.LogInfo("Wilson wandering off to distant area " +
                                             _wanderTarget + " (" +
                                             FlatDistance(Position, _wanderTarget).ToString("F1") + "m away).");
                }
                else if (PickRoamTarget(out _wanderTarget))
                {
                    _hasWanderTarget = true;
                    _agent.SetDestination(_wanderTarget);
                }
            }

            bool reachedWander = _hasWanderTarget && FlatDistance(Position, _wanderTarget) < 2.5f;
            bool minTimeReached = Time.time >= _wanderMinUntil;
            bool maxTimeReached = Time.time >= _wanderMaxUntil;

            // Arriving before the minimum time clears the target, so a new distant point is picked
            // on the next frame.
            if (reachedWander && !minTimeReached)
            {
                _hasWanderTarget = false; // keep wandering a bit
                return;
            }

            // Wandering ends on arrival after the minimum time, or when the maximum time passes
            // even without arrival.
            if ((reachedWander && minTimeReached) || maxTimeReached)
            {
                WilsonPlugin.Log.LogInfo("Wilson finished wandering off — resuming normal roaming.");
                _state = State.Roam;
                _hasWanderTarget = false;
                _hasRoamTarget = false;
                _roamWait = UnityEngine.Random.Range(1f, 3f);
            }
        }

        /// <summary>
        /// Counts down any pause first. On arrival it pauses 0.8–2.5 s. It picks a new target when
        /// there is none or the agent has lost its path, and retries after 1.5 s if no target can
        /// be found.
        /// </summary>
        void Roam()
        {
            float speed = Mathf.Max(0.5f, WilsonPlugin.RoamSpeed.Value);
            _agent.OverrideAgent(speed, Mathf.Max(8f, speed * 3.5f), 0.3f);

            if (_roamWait > 0f)
            {
                _roamWait -= Time.deltaTime;
                return;
            }

            bool reached = _hasRoamTarget && FlatDistance(Position, _roamTarget) < 1.5f;
            if (!_hasRoamTarget || reached || !_agent.HasPath())
            {
                if (reached)
                {
                    _hasRoamTarget = false;
                    _roamWait = UnityEngine.Random.Range(0.8f, 2.5f);
                    _agent.ResetPath();
                    return;
                }
                if (PickRoamTarget(out _roamTarget))
                {
                    _hasRoamTarget = true;
                    _agent.SetDestination(_roamTarget);
                }
                else _roamWait = 1.5f;
            }
        }

        /// <summary>
        /// Every 1.2 s it compares the position with the last sample. Two samples in a row with
        /// 0.25 m or less of movement reach 2.4 s, which clears the targets and forces a repath so
        /// the next update picks a fresh destination. Roam pauses reset the count.
        /// </summary>
        void CheckStuck()
        {
            _stuckCheck += Time.deltaTime;
            if (_stuckCheck < 1.2f) return;
            _stuckCheck = 0f;

            float moved = FlatDistance(Position, _stuckPos);
            _stuckPos = Position;

            if (_state == State.Roam && _roamWait > 0f) { _stuckSeconds = 0f; return; }
            if (moved > 0.25f) { _stuckSeconds = 0f; return; }

            _stuckSeconds += 1.2f;
            if (_stuckSeconds >= 2.4f)
            {
                _repath = 0f;
                _hasRoamTarget = false;
                if (_state == State.WanderOff) _hasWanderTarget = false;
                _stuckSeconds = 0f;
            }
        }

        /// <summary>
        /// Makes up to 14 random draws from the level path points, skipping truck points. It keeps
        /// the first point 5–45 m away in a straight line that snaps to the NavMesh within 4 m.
        /// Otherwise it tries a random direction 6–15 m out, snapped within 6 m.
        /// </summary>
        bool PickRoamTarget(out Vector3 result)
        {
            result = Vector3.zero;
            var path = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;

            if (path != null && path.Count > 0)
            {
                for (int i = 0; i < 14; i++)
                {
                    var p = path[UnityEngine.Random.Range(0, path.Count)];
                    if (p == null || p.Truck) continue;
                    float d = Vector3.Distance(p.transform.position, Position);
                    if (d < 5f || d > 45f) continue;
                    if (UnityEngine.AI.NavMesh.SamplePosition(p.transform.position, out var hit, 4f, -1))
                    {
                        result = hit.position;
                        return true;
                    }
                }
            }

            var offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(6f, 15f);
            if (UnityEngine.AI.NavMesh.SamplePosition(Position + new Vector3(offset.x, 0f, offset.y), out var h2, 6f, -1))
            {
                result = h2.position;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Samples up to 28 random path points, repeats possible, and ignores points within 10 m of
        /// the ball. It scores each one by distance from the nearest player (capped at 50) × 1.4
        /// plus distance from the ball (capped at 45) × 0.4. A point 20 m from players and 30 m
        /// from the ball scores 28 + 12 = 40.
        /// </summary>
        bool PickDistantWanderTarget(out Vector3 result)
        {
            result = Vector3.zero;
            var path = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
            if (path == null || path.Count == 0) return false;

            var players = SemiFunc.PlayerGetAll();
            Vector3 best = Vector3.zero;
            float bestScore = float.MinValue;
            bool found = false;
            int attempts = Mathf.Min(path.Count, 28);

            for (int i = 0; i < attempts; i++)
            {
                var p = path[UnityEngine.Random.Range(0, path.Count)];
                if (p == null || p.Truck) continue;
                if (!UnityEngine.AI.NavMesh.SamplePosition(p.transform.position, out var hit, 4f, -1)) continue;

                float flatFromWilson = FlatDistance(hit.position, Position);
                if (flatFromWilson < 10f) continue;

                float nearestPlayer = NearestPlayerDistance(hit.position, players);
                float score = nearestPlayer * 1.4f + Mathf.Min(flatFromWilson, 45f) * 0.4f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = hit.position;
                    found = true;
                }
            }

            if (found)
            {
                result = best;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the horizontally nearest living, enabled player within maxRange and 4.5 m
        /// vertically that is in line of sight. Raycasts run only for candidates nearer than the
        /// current best. bestFlat stays at float.MaxValue when nobody qualifies.
        /// </summary>
        PlayerAvatar FindVisiblePlayer(float maxRange, out float bestFlat)
        {
            bestFlat = float.MaxValue;
            PlayerAvatar best = null;
            var players = SemiFunc.PlayerGetAll();
            if (players == null) return null;


            foreach (var p in players)
            {
                if (p == null || p.isDisabled) continue;
                if (p.playerHealth != null && p.playerHealth.health <= 0) continue;

                Vector3 playerPos = PlayerPosition(p);
                Vector3 delta = playerPos - Position;
                float vertical = Mathf.Abs(delta.y);
                if (vertical > 4.5f) continue;

                float flat = new Vector2(delta.x, delta.z).magnitude;
                if (flat > maxRange || flat >= bestFlat) continue;

                // Wilson must SEE the player with no walls in between, or he keeps his current course.
                if (!HasLineOfSight(playerPos)) continue;

                bestFlat = flat;
                best = p;
            }
            return best;
        }

        // Raycasts from Wilson's eye toward the player, ignoring Wilson himself and players along the way.
        bool HasLineOfSight(Vector3 playerPos)
        {
            // Rays start 0.35 m above the ball. The player counts as visible if either the torso
            // or the lower-body point is clear.
            Vector3 from = Position + Vector3.up * 0.35f;

            if (IsRayClear(from, playerPos + Vector3.up * 1.05f)) return true; // torso
            if (IsRayClear(from, playerPos + Vector3.up * 0.45f)) return true; // lower body / feet
            return false;
        }

        /// <summary>
        /// Targets closer than 0.35 m count as visible. The ray checks all layers, ignores
        /// triggers, and stops 0.15 m short of the target. Any hit outside a WilsonBrain,
        /// PlayerAvatar or PlayerTumble hierarchy blocks the view, so hit order does not matter.
        /// </summary>
        static bool IsRayClear(Vector3 from, Vector3 to)
        {
            Vector3 diff = to - from;
            float dist = diff.magnitude;
            if (dist < 0.35f) return true;

            var hits = Physics.RaycastAll(from, diff / dist, dist - 0.15f, ~0, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<WilsonBrain>() != null) continue;
                if (h.collider.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (h.collider.GetComponentInParent<PlayerTumble>() != null) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts at 50, so the result is capped at 50 m. It returns 50 when the list is null or
        /// has no enabled players.
        /// </summary>
        static float NearestPlayerDistance(Vector3 pos, List<PlayerAvatar> players)
        {
            float best = 50f;
            if (players == null) return best;
            foreach (var p in players)
            {
                if (p == null || p.isDisabled) continue;
                best = Mathf.Min(best, FlatDistance(pos, PlayerPosition(p)));
            }
            return best;
        }

        static Vector3 PlayerPosition(PlayerAvatar p)
        {
            // The player's dedicated transform is preferred, with the avatar's own transform as
            // the fallback.
            return p.playerTransform != null ? p.playerTransform.position : p.transform.position;
        }

        static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Called when a player has been tripped. The brain switches to wandering here, then asks
        /// every other client's copy to do the same. That also extends the trip cooldown on each of
        /// those clients, not just this one. A ViewID of 0 means no network ID is assigned, so the
        /// RPC is not sent.
        /// </summary>
        internal void NotifyPlayerTripped()
        {
            BeginWanderOff();
            if (SemiFunc.IsMultiplayer() && _view != null && _view.ViewID != 0)
                _view.RPC("OnPlayerTrippedRPC", RpcTarget.Others);
        }

        [PunRPC]
        public void OnPlayerTrippedRPC()
        {
            BeginWanderOff();
        }

        void BeginWanderOff()
        {
            _state = State.WanderOff;
            _hasWanderTarget = false;
            _wanderStartedAt = Time.time;
            // The wander lasts at least 8 s. A setting of 10, for example, gives a minimum of 6.5
            // s and a maximum of 14 s.
            float durationMax = Mathf.Max(8f, WilsonPlugin.WanderOffSeconds.Value);
            _wanderMinUntil = Time.time + durationMax * 0.65f;
            _wanderMaxUntil = Time.time + durationMax * 1.4f;
            _localTripCooldownUntil = Mathf.Max(_localTripCooldownUntil,
                Time.time + Mathf.Max(6f, WilsonPlugin.TripCooldown.Value));
            WilsonPlugin.Log.LogInfo("Wilson knocked a player around — wandering off to another part of the map for ~" +
                                     durationMax.ToString("F0") + "s.");
        }

        /// <summary>
        /// Plays the effect here, then sends the impact position so other clients play it at the
        /// same spot.
        /// </summary>
        internal void TriggerExplosionAndSound(Vector3 impactPos)
        {
            PlayExplosionAndSoundLocal(impactPos);

            if (SemiFunc.IsMultiplayer() && _view != null && _view.ViewID != 0)
                _view.RPC("PlayerExplodedRPC", RpcTarget.Others, impactPos);
        }

        [PunRPC]
        public void PlayerExplodedRPC(Vector3 impactPos)
        {
            PlayExplosionAndSoundLocal(impactPos);
        }

        /// <summary>
        /// Spawns the explosion and, if the clip is loaded, plays it with echo and reverb at the
        /// impact point. Otherwise it logs a warning.
        /// </summary>
        void PlayExplosionAndSoundLocal(Vector3 impactPos)
        {
            WilsonExplosion.Spawn(impactPos, false);

            if (WilsonPlugin.SorryWilsonClip != null)
            {
                var src = ModAudio.PlayEchoReverb(
                    WilsonPlugin.SorryWilsonClip, impactPos, WilsonPlugin.SoundVolume.Value,
                    WilsonPlugin.SoundRange.Value, 1f);
                WilsonPlugin.Log.LogInfo("Playing 'I'm sorry Wilson!' with 3D echo+reverb at " + impactPos +
                                         " (src=" + (src != null ? "ok" : "null") + ").");
            }
            else
                WilsonPlugin.Log.LogWarning("SorryWilsonClip not loaded yet; cannot play audio.");
        }
    }

    // Skips EnemyDuck's own update and event handling for ducks that are driven by a WilsonBrain.
    [HarmonyPatch(typeof(EnemyDuck))]
    internal static class DuckPatches
    {
        /// <summary>
        /// Harmony skips the original method when a prefix returns false, so registered ducks never
        /// run the methods patched below.
        /// </summary>
        private static bool NotWilson(EnemyDuck d) => !WilsonBrain.Ducks.Contains(d);

        /// <summary>
        /// Harmony passes the patched duck through the parameter named __instance, which is how
        /// each prefix knows which duck is being updated.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("Update")]               static bool Update(EnemyDuck __instance) => NotWilson(__instance);
        [HarmonyPrefix, HarmonyPatch("OnSpawn")]               static bool OnSpawn(EnemyDuck __instance) => NotWilson(__instance);
        [HarmonyPrefix, HarmonyPatch("OnHurt")]                static bool OnHurt(EnemyDuck __instance) => NotWilson(__instance);
        [HarmonyPrefix, HarmonyPatch("OnVision")]              static bool OnVision(EnemyDuck __instance) => NotWilson(__instance);
        [HarmonyPrefix, HarmonyPatch("OnInvestigate")]         static bool OnInvestigate(EnemyDuck __instance) => NotWilson(__instance);
        [HarmonyPrefix, HarmonyPatch("OnGrabbed")]             static bool OnGrabbed(EnemyDuck __instance) => NotWilson(__instance);
        [HarmonyPrefix, HarmonyPatch("OnObjectHurt")]          static bool OnObjectHurt(EnemyDuck __instance) => NotWilson(__instance);
        [HarmonyPrefix, HarmonyPatch("OnDeath")]               static bool OnDeath(EnemyDuck __instance) => NotWilson(__instance);
    }
}
