/*
 * Replaces the stock behaviour of certain animal enemies with a state machine that roams, flees
 * from nearby players, or chases and damages them while a rampage is active, and plays sounds that
 * are synced to other clients. Each CowBrain registers itself in static sets in Awake, so the
 * Harmony prefixes at the end can skip the stock animal logic for it and, when configured, block
 * damage to it during a rampage. Update runs on every client to detect spawn and death, adjust
 * health and flash on hits, but only the host calls Think, which chooses a state and steers the
 * navmesh agent. ChaosLink reads another plugin's static fields by reflection to scale chase
 * speed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace CowMod
{
    /// <summary>
    /// Finds another assembly's plugin type by name and caches its static Active and Multiplier
    /// fields, throttling the search until it succeeds.
    /// </summary>
    internal static class ChaosLink
    {
        private static FieldInfo _active, _mult;
        /// <summary>
        /// Unscaled time keeps the throttle running even when the time scale is zero.
        /// </summary>
        private static float _nextSearch;

        private static bool Find()
        {
            // Once Active has been found, the search never runs again, and the result depends only
            // on whether Multiplier was also found.
            if (_active != null) return _mult != null;
            if (Time.unscaledTime < _nextSearch) return false;
            // Retries at most every 2 seconds, so a plugin that loads later can still be picked up
            // without scanning every assembly each frame.
            _nextSearch = Time.unscaledTime + 2f;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                // With throwOnError false, an absent type returns null; the catch covers
                // assemblies whose types cannot be resolved.
                try { t = asm.GetType("ChaosMod.ChaosPlugin", false); }
                catch { /* reflection failure (e.g. missing dependency assembly) */ }
                if (t == null) continue;
                _active = t.GetField("Active", BindingFlags.Public | BindingFlags.Static);
                _mult = t.GetField("Multiplier", BindingFlags.Public | BindingFlags.Static);
                return _active != null && _mult != null;
            }
            return false;
        }

        /// <summary>
        /// Find runs first so the field is non-null before GetValue; the cast assumes the field
        /// holds a bool.
        /// </summary>
        internal static bool Active => Find() && (bool)_active.GetValue(null);
        /// <summary>
        /// Clamped to at least 1, so the link can only speed cows up: a multiplier of 0.5 gives 1,
        /// and 3 gives 3 (Chase then caps it at 2).
        /// </summary>
        internal static float Multiplier => Active ? Mathf.Max(1f, (float)_mult.GetValue(null)) : 1f;
    }

    public class CowBrain : MonoBehaviour
    {
        /// <summary>
        /// Static registries shared by all instances; the Harmony prefixes test membership in
        /// Animals and Healths, so OnDestroy must remove each entry.
        /// </summary>
        internal static readonly List<CowBrain> All = new();
        internal static readonly HashSet<EnemyAnimal> Animals = new();
        internal static readonly HashSet<EnemyHealth> Healths = new();

        internal Enemy enemy;
        internal EnemyParent parent;
        internal EnemyHealth health;
        private EnemyRigidbody _body;
        private EnemyNavMeshAgent _agent;
        private EnemyAnimal _animal;
        private PhotonView _view;
        private Material _material;
        /// <summary>
        /// Renderers of the stock model, which LateUpdate disables every frame.
        /// </summary>
        private readonly List<Renderer> _vanillaRenderers = new();

        private enum State { Roam, Flee, Chase }
        private State _state = State.Roam;
        /// <summary>
        /// Previous-frame values, used to act only on the frame where spawn or death begins.
        /// </summary>
        private bool _wasSpawned, _wasDead;
        /// <summary>
        /// -1 means there is no baseline yet, so the first reading is not counted as damage.
        /// </summary>
        private int _lastHealth = -1;
        /// <summary>
        /// Time at which health gets overwritten; -1 means no adjustment is pending.
        /// </summary>
        private float _healthSetAt = -1f;
        private float _repath, _roamWait;
        private bool _hasRoamTarget;
        private Vector3 _roamTarget;
        private float _spookUntil, _calmTimer, _attackCooldown;
        private float _stuckCheck;
        private Vector3 _stuckPos;
        private float _stuckSeconds;
        private float _nextMoo, _flash, _deathTime;
        /// <summary>
        /// Sound indices at or above this offset select from AltSounds and lower ones from Moos, so
        /// a single int identifies a clip in the RPC.
        /// </summary>
        private const int AltOffset = 1000;

        internal bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();
        internal bool Alive => parent != null && parent.Spawned && health != null && !health.dead;
        internal Vector3 Position => _body != null ? _body.transform.position : transform.position;

        private void Awake()
        {
            // Components are gathered from the EnemyParent root, inactive children included,
            // because this script can sit on a different child than the enemy parts.
            parent = GetComponentInParent<EnemyParent>();
            var root = parent != null ? parent.gameObject : gameObject;
            enemy = root.GetComponentInChildren<Enemy>(true);
            health = root.GetComponentInChildren<EnemyHealth>(true);
            _body = root.GetComponentInChildren<EnemyRigidbody>(true);
            _animal = root.GetComponentInChildren<EnemyAnimal>(true);
            _view = GetComponent<PhotonView>();
            _agent = enemy != null ? enemy.NavMeshAgent : null;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Reading renderer.material creates an instance this component owns and destroys
                // in OnDestroy; every other mesh renderer is treated as stock and gets hidden.
                if (renderer.gameObject.name == "CowModel") _material = renderer.material;
                else if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) _vanillaRenderers.Add(renderer);
            }
            if (_animal != null) Animals.Add(_animal);
            if (health != null) Healths.Add(health);
            All.Add(this);
            _nextMoo = Time.time + Random.Range(2f, 8f);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (_animal != null) Animals.Remove(_animal);
            if (health != null) Healths.Remove(health);
            if (_material != null) Destroy(_material);
        }

        private void Update()
        {
            if (parent == null || health == null) return;
            // The agent may not exist yet during Awake, so it is fetched again until it appears.
            if (_agent == null && enemy != null) _agent = enemy.NavMeshAgent;

            bool spawned = parent.Spawned;
            if (spawned && !_wasSpawned) OnSpawned();
            _wasSpawned = spawned;

            // late health adjustment applied on every client
            if (_healthSetAt > 0f && Time.time >= _healthSetAt)
            {
                _healthSetAt = -1f;
                // With HealthPerPlayer 100 and 3 living players the target is 300; with no living
                // players it is still 100 because of the Max(1, …).
                int target = CowPlugin.HealthPerPlayer.Value * Math.Max(1, CowDirector.CountAlive(SemiFunc.PlayerGetAll()));
                // Setting _lastHealth as well stops a lower target from being read as a hit on the
                // next check.
                health.health = target; health.healthCurrent = target; _lastHealth = target;
            }
            // Any drop since the last frame starts a 0.2 s red flash and an 8 s spook on every
            // client; only the host acts on the spook, in Think.
            if (_lastHealth >= 0 && health.healthCurrent < _lastHealth) { _flash = 0.2f; _spookUntil = Time.time + 8f; }
            _lastHealth = health.healthCurrent;

            bool dead = health.dead;
            // The host reports each death once, on the frame health.dead turns true.
            if (dead && !_wasDead) { _deathTime = Time.time; if (IsHost) CowDirector.OnCowKilled(this); }
            _wasDead = dead;
            // The host despawns the cow 3 s after death; resetting _deathTime makes it retry every
            // 3 s if Spawned stays true.
            if (dead && IsHost && spawned && Time.time - _deathTime > 3f)
            {
                _deathTime = Time.time;
                parent.Despawn();
            }

            if (!spawned || dead) return;
            UpdateFlash();
            if (!IsHost) return;

            // While the rampage lasts, the parent's SpawnedTimer is kept from dropping below 60.
            if (CowDirector.RampageActive) parent.SpawnedTimer = Mathf.Max(parent.SpawnedTimer, 60f);
            UpdateMoo();

            bool grabbed = _body != null && _body.grabbed;
            // Each grabbed frame pushes the spook forward, so the cow keeps fleeing for 8 s after
            // it is released.
            if (grabbed) _spookUntil = Time.time + 8f;
            if (_agent == null || grabbed || (enemy != null && enemy.IsStunned())) return;
            Think();
        }

        private void LateUpdate()
        {
            for (int i = 0; i < _vanillaRenderers.Count; i++)
                if (_vanillaRenderers[i] != null && _vanillaRenderers[i].enabled) _vanillaRenderers[i].enabled = false;
        }

        private void OnSpawned()
        {
            // Resets state for every (re)spawn; the health adjustment is queued half a second
            // ahead on every client.
            _state = CowDirector.RampageActive ? State.Chase : State.Roam;
            _hasRoamTarget = false;
            _spookUntil = 0f;
            _healthSetAt = Time.time + 0.5f;
            _nextMoo = Time.time + Random.Range(0.5f, 3f);
            if (IsHost) CowDirector.OnCowSpawned(this);
        }

        /// <summary>
        /// Forces chase at once: a zero _repath makes Chase path on its next call, and the moo
        /// timer fires on the next UpdateMoo.
        /// </summary>
        internal void EnterRampage()
        {
            _state = State.Chase;
            _repath = 0f;
            _nextMoo = Time.time;
        }

        private void Think()
        {
            float dt = Time.deltaTime;
            _attackCooldown -= dt;

            var player = NearestPlayer(out float flat, out float dy);

            if (CowDirector.RampageActive)
            {
                _state = State.Chase;
                if (player != null) Chase(player, flat, dy); else Roam();
            }
            else
            {
                // Hysteresis: with SpookRange 5, fleeing starts at 5 m and continues until the
                // nearest player is beyond 7 m. With no players, flat is float.MaxValue, so only
                // _spookUntil can spook the cow.
                bool spooked = flat <= CowPlugin.SpookRange.Value * (_state == State.Flee ? 1.4f : 1f) || Time.time < _spookUntil;
                if (spooked)
                {
                    if (_state != State.Flee)
                    {
                        _state = State.Flee;
                        _repath = 0f;
                        // Half the time, a newly spooked cow moos within 0.2 s.
                        if (Random.value < 0.5f) _nextMoo = Mathf.Min(_nextMoo, Time.time + 0.2f);
                    }
                    _calmTimer = 0f;
                }
                else if (_state == State.Flee && (_calmTimer += dt) > 3f)
                {
                    // Fleeing ends only after more than 3 s without a spook; the calm timer counts
                    // only while the cow flees and is not spooked.
                    _state = State.Roam;
                    _hasRoamTarget = false;
                    _roamWait = Random.Range(1f, 3f);
                }

                if (_state == State.Flee) Flee(); else Roam();
            }

            FaceMovement(player, flat);
            CheckStuck(flat);
        }

        private void Roam()
        {
            // Speed is reapplied every frame, even while the cow waits in place.
            Move(CowPlugin.RoamSpeed.Value);
            if (_roamWait > 0f) { _roamWait -= Time.deltaTime; return; }
            bool arrived = _hasRoamTarget && FlatDistance(Position, _roamTarget) < 1.5f;
            // A new target is needed when there is none, when the cow is within 1.5 m of it, or
            // when the agent has lost its path. Arriving starts a 2–6 s pause, and a failed pick
            // retries after 2 s.
            if (!_hasRoamTarget || arrived || !_agent.HasPath())
            {
                if (arrived) { _hasRoamTarget = false; _roamWait = Random.Range(2f, 6f); _agent.ResetPath(); }
                else if (PickRoamTarget(out _roamTarget)) { _hasRoamTarget = true; _agent.SetDestination(_roamTarget); }
                else _roamWait = 2f;
            }
        }

        private void Flee()
        {
            Move(CowPlugin.FleeSpeed.Value);
            _repath -= Time.deltaTime;
            // Repaths every 0.8 s, or sooner when the path runs out, because players keep moving.
            if (_repath > 0f && _agent.HasPath()) return;
            _repath = 0.8f;
            _agent.SetDestination(PickFleeTarget());
        }

        private void Chase(PlayerAvatar target, float flat, float dy)
        {
            // With RampageSpeed 4 and a multiplier of 3, the speed is 4 × 2 = 8, since the
            // multiplier is capped at 2.
            Move(CowPlugin.RampageSpeed.Value * Math.Min(2f, ChaosLink.Multiplier));
            var dest = PlayerPosition(target);
            // In reach means within AttackRange horizontally and less than 2.5 m of height
            // difference; while in reach the cow never repaths, even during cooldown.
            if (flat <= CowPlugin.AttackRange.Value && Math.Abs(dy) < 2.5f)
            {
                if (_attackCooldown <= 0f)
                {
                    _attackCooldown = CowPlugin.AttackCooldown.Value;
                    _agent.Stop(0.25f);
                    HurtPlayer(target);
                }
                return;
            }
            _repath -= Time.deltaTime;
            if (_repath > 0f) return;
            // Repaths every 0.35 s. The player's position is snapped to navmesh within 4 m; if
            // none is found, the raw position is used.
            _repath = 0.35f;
            if (NavMesh.SamplePosition(dest, out var hit, 4f, NavMesh.AllAreas)) dest = hit.position;
            _agent.SetDestination(dest);
        }

        private void Move(float speed)
        {
            // Acceleration is at least 12 and otherwise four times the speed: speed 5 gives 20,
            // and speed 2 gives 12.
            _agent.OverrideAgent(speed, Math.Max(12f, speed * 4f), 0.3f);
        }

        // Vanilla visuals are hidden, so the head orientation has to be driven manually.
        private void FaceMovement(PlayerAvatar target, float flat)
        {
            // The body's followTarget serves as the head transform, since the stock visuals that
            // would orient it are hidden.
            var head = _body != null && _body.followTarget != null ? _body.followTarget : null;
            if (head == null || _agent.Agent == null) return;
            var direction = _agent.Agent.velocity;
            // Near its target in chase, the cow faces the player rather than its velocity, so it
            // looks at whoever it is hitting while stopped.
            if (_state == State.Chase && target != null && flat <= CowPlugin.AttackRange.Value + 0.5f)
                direction = PlayerPosition(target) - Position;
            direction.y = 0f;
            // A squared length under 0.04 (under 0.2 m/s) leaves the rotation alone, avoiding
            // jitter when nearly still.
            if (direction.sqrMagnitude < 0.04f) return;
            // Frame-rate independent smoothing: at 60 fps the blend factor is 1 − e^−0.1 ≈ 0.095
            // per frame.
            head.rotation = Quaternion.Slerp(head.rotation, Quaternion.LookRotation(direction.normalized, Vector3.up),
                1f - Mathf.Exp(-6f * Time.deltaTime));
        }

        /// <summary>
        /// Samples horizontal movement once per second and counts the seconds with under 0.3 m of
        /// progress.
        /// </summary>
        private void CheckStuck(float flat)
        {
            _stuckCheck += Time.deltaTime;
            if (_stuckCheck < 1f) return;
            _stuckCheck = 0f;
            float moved = FlatDistance(Position, _stuckPos);
            _stuckPos = Position;
            // Standing still counts as stuck only while fleeing, or while chasing more than 1 m
            // beyond attack range.
            bool shouldBeMoving = _state == State.Flee || (_state == State.Chase && flat > CowPlugin.AttackRange.Value + 1f);
            if (!shouldBeMoving || moved > 0.3f) { _stuckSeconds = 0f; return; }
            _stuckSeconds += 1f;
            // From 2 s stuck on, each check forces a repath. At 6 s a chasing cow teleports, and a
            // fleeing one drops the flee and its spook.
            if (_stuckSeconds >= 2f) _repath = 0f;
            if (_stuckSeconds >= 6f)
            {
                _stuckSeconds = 0f;
                if (_state == State.Chase) TeleportNearTarget();
                else { _state = State.Roam; _hasRoamTarget = false; _spookUntil = 0f; }
            }
        }

        private void TeleportNearTarget()
        {
            var player = NearestPlayer(out _, out _);
            if (player == null) return;
            var origin = PlayerPosition(player);
            // Makes up to 16 tries on a ring 10–16 m around the nearest player, snapped to navmesh
            // within 4 m, skipping spots CowVision reports as visible; if every try fails, nothing
            // happens.
            for (int i = 0; i < 16; i++)
            {
                var offset = Random.insideUnitCircle.normalized * Random.Range(10f, 16f);
                var candidate = origin + new Vector3(offset.x, 0f, offset.y);
                if (!NavMesh.SamplePosition(candidate, out var hit, 4f, NavMesh.AllAreas)) continue;
                if (CowVision.CanSeePosition(hit.position, 40f)) continue;
                _agent.Warp(hit.position, true);
                enemy.EnemyTeleported(hit.position);
                _repath = 0f;
                return;
            }
        }

        /// <summary>
        /// Runs on the host. The local player is hurt directly with a camera shake, and other
        /// players through HurtOther with the cow's position. Exceptions are logged so that Think
        /// carries on.
        /// </summary>
        private void HurtPlayer(PlayerAvatar player)
        {
            if (player == null || player.playerHealth == null) return;
            int dmg = CowPlugin.AttackDamage.Value;
            try
            {
                if (player.isLocal)
                {
                    player.playerHealth.Hurt(dmg, false, -1, false);
                    SemiFunc.CameraShake(1.5f, 0.25f);
                }
                else player.playerHealth.HurtOther(dmg, Position, false, -1, false);
            }
            catch (Exception ex) { CowPlugin.Log.LogError($"Failed to hurt player:\n{ex}"); }
        }

        /// <summary>
        /// Distance is horizontal only, and disabled or zero-health players are skipped. With no
        /// candidate, flat stays float.MaxValue and null is returned.
        /// </summary>
        private PlayerAvatar NearestPlayer(out float flat, out float dy)
        {
            flat = float.MaxValue; dy = 0f;
            PlayerAvatar best = null;
            var players = SemiFunc.PlayerGetAll();
            if (players == null) return null;
            foreach (var player in players)
            {
                if (player == null || player.isDisabled || (player.playerHealth != null && player.playerHealth.health <= 0)) continue;
                var delta = PlayerPosition(player) - Position;
                float d = new Vector2(delta.x, delta.z).magnitude;
                if (d < flat) { flat = d; dy = delta.y; best = player; }
            }
            return best;
        }

        private bool PickRoamTarget(out Vector3 result)
        {
            result = Vector3.zero;
            var points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points != null && points.Count > 0)
            {
                // Up to 12 random level path points, excluding truck points, between 6 and 40 m
                // away. After that, a random point 6–14 m away is snapped to navmesh within 6 m.
                for (int i = 0; i < 12; i++)
                {
                    var point = points[Random.Range(0, points.Count)];
                    if (point == null || point.Truck) continue;
                    float d = Vector3.Distance(point.transform.position, Position);
                    if (d < 6f || d > 40f) continue;
                    if (NavMesh.SamplePosition(point.transform.position, out var hit, 4f, NavMesh.AllAreas))
                    {
                        result = hit.position;
                        return true;
                    }
                }
            }
            var offset = Random.insideUnitCircle.normalized * Random.Range(6f, 14f);
            if (NavMesh.SamplePosition(Position + new Vector3(offset.x, 0f, offset.y), out var fallbackHit, 6f, NavMesh.AllAreas))
            {
                result = fallbackHit.position;
                return true;
            }
            return false;
        }

        private Vector3 PickFleeTarget()
        {
            var points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
            Vector3 best = Position;
            float bestScore = float.MinValue;
            if (points != null)
            {
                // Scores 14 random path points, with the Count check keeping Random.Range off an
                // empty list.
                for (int i = 0; i < 14 && points.Count > 0; i++)
                {
                    var point = points[Random.Range(0, points.Count)];
                    if (point == null || point.Truck) continue;
                    float d = Vector3.Distance(point.transform.position, Position);
                    if (d < 6f) continue;
                    if (!NavMesh.SamplePosition(point.transform.position, out var hit, 4f, NavMesh.AllAreas)) continue;
                    // The score favours distance from players but charges for travel: a point 20 m
                    // from players and 12 m away scores 17, which beats one 24 m from players and
                    // 30 m away (16.5). If nothing qualifies, the cow's own position is returned.
                    float away = CowDirector.NearestPlayerDistance(hit.position) - 0.25f * d;
                    if (away > bestScore) { bestScore = away; best = hit.position; }
                }
            }
            return best;
        }

        private static Vector3 PlayerPosition(PlayerAvatar p) =>
            p.playerTransform != null ? p.playerTransform.position : p.transform.position;

        private static float FlatDistance(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }

        private void UpdateMoo()
        {
            if (Time.time < _nextMoo || (CowPlugin.Moos.Count + CowPlugin.AltSounds.Count) == 0) return;
            // An alt sound is used when the alt list has clips and either there are no moos or a
            // roll falls below AltSoundChance.
            bool useAlt = CowPlugin.AltSounds.Count > 0 && (CowPlugin.Moos.Count == 0 || Random.value < CowPlugin.AltSoundChance.Value);
            int index = useAlt ? AltOffset + Random.Range(0, CowPlugin.AltSounds.Count) : Random.Range(0, CowPlugin.Moos.Count);

            float pitch = Random.Range(0.88f, 1.1f) * (CowDirector.RampageActive ? 0.85f : 1f);
            // Length is scaled by pitch: a 2 s clip at pitch 0.8 plays for 2.5 s, so the next
            // sound waits for this one to finish.
            float length = ClipFor(index).length / pitch;
            float pauseMin = CowPlugin.SoundPauseMin.Value;
            // The pause maximum is clamped to at least the minimum, and the pause is halved during
            // a rampage.
            _nextMoo = Time.time + length + Random.Range(pauseMin, Mathf.Max(pauseMin, CowPlugin.SoundPauseMax.Value)) * (CowDirector.RampageActive ? 0.5f : 1f);

            PlayMoo(index, pitch);
            // The host plays locally, then sends the same index and pitch to the others; a ViewID
            // of 0 means the view is not networked.
            if (SemiFunc.IsMultiplayer() && _view != null && _view.ViewID != 0)
                _view.RPC(nameof(CowMooRPC), RpcTarget.Others, index, pitch);
        }

        [PunRPC]
        public void CowMooRPC(int index, float pitch) => PlayMoo(index, pitch);

        /// <summary>
        /// Out-of-range indices return null, so PlayMoo ignores an index from a peer whose sound
        /// lists differ.
        /// </summary>
        private static AudioClip ClipFor(int index)
        {
            if (index >= AltOffset) return index - AltOffset < CowPlugin.AltSounds.Count ? CowPlugin.AltSounds[index - AltOffset] : null;
            return index >= 0 && index < CowPlugin.Moos.Count ? CowPlugin.Moos[index] : null;
        }

        private void PlayMoo(int index, float pitch)
        {
            var clip = ClipFor(index);
            if (clip == null) return;
            var source = _body != null ? _body.transform : transform;
            ModAudio.Play(clip, source, source.position, CowPlugin.SoundVolume.Value, CowPlugin.SoundRange.Value, pitch);
        }

        private void UpdateFlash()
        {
            if (_material == null || !_material.HasProperty("_Color")) return;
            if (_flash > 0f) _flash = Mathf.Max(0f, _flash - Time.deltaTime);
            // The tint fades from red back to white as _flash falls from 0.2 to 0.
            _material.color = Color.Lerp(Color.white, new Color(1f, 0.25f, 0.25f), _flash / 0.2f);
        }
    }

    /// <summary>
    /// Prefixes that return false skip the original EnemyAnimal methods for registered cows, so the
    /// stock animal logic never runs on them.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAnimal))]
    internal static class AnimalPatches
    {
        private static bool NotCow(EnemyAnimal a) => !CowBrain.Animals.Contains(a);

        [HarmonyPrefix, HarmonyPatch("Update")] static bool Update(EnemyAnimal __instance) => NotCow(__instance);
        [HarmonyPrefix, HarmonyPatch("OnHurt")] static bool OnHurt(EnemyAnimal __instance) => NotCow(__instance);
        [HarmonyPrefix, HarmonyPatch("OnVision")] static bool OnVision(EnemyAnimal __instance) => NotCow(__instance);
        [HarmonyPrefix, HarmonyPatch("OnInvestigate")] static bool OnInvestigate(EnemyAnimal __instance) => NotCow(__instance);
        [HarmonyPrefix, HarmonyPatch("OnGrabbed")] static bool OnGrabbed(EnemyAnimal __instance) => NotCow(__instance);
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    internal static class CowHurtPatch
    {
        /// <summary>
        /// Hurt is skipped only when a rampage is active, SwarmInvulnerable is on and the health
        /// belongs to a registered cow.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(EnemyHealth __instance) =>
            !(CowDirector.RampageActive && CowPlugin.SwarmInvulnerable.Value) || !CowBrain.Healths.Contains(__instance);
    }
}
