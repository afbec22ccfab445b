/*
 * Runs a per-level countdown that starts when the first cow of a level spawns and, unless a cow is
 * killed first, ends in a rampage that spawns a swarm of cows away from the players. Update is
 * called every frame. It keeps the enemy clone built, keeps the Photon event handler attached, and
 * resets the per-level static state whenever the LevelGenerator instance changes; on the host it
 * also checks the timer. OnCowSpawned and OnCowKilled feed the timer. Only the host spawns cows,
 * and it raises a Photon event so other clients mark the rampage through OnRampageSeen.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

namespace CowMod;

// Rampage timer + swarm, triggered locally or by the host over a Photon event.
internal static class CowDirector
{
    /// <summary>
    /// Photon event code for the rampage broadcast, sent by StartRampage and matched in OnEvent.
    /// </summary>
    private const byte EvRampage = 181;

    /// <summary>
    /// Set on the host by StartRampage and on other clients by OnEvent; cleared when a new level is
    /// detected.
    /// </summary>
    internal static bool RampageActive;
    /// <summary>
    /// Time.time until which the rampage banner is due, seven seconds after OnRampageSeen; 0 means
    /// no banner.
    /// </summary>
    internal static float BannerUntil;

    /// <summary>
    /// Time.time of the level's first cow spawn; -1 means the countdown has not started. This and
    /// the next two flags are per-level state reset in Update.
    /// </summary>
    private static float _timerStart = -1f;
    private static LevelGenerator? _lastLevel;
    private static bool _cowKilled;
    private static bool _chaosExtrasDone;
    /// <summary>
    /// Client that OnEvent is currently attached to, so EnsureSubscribed can detach it when
    /// PhotonNetwork hands out a different client.
    /// </summary>
    private static LoadBalancingClient? _subscribed;

    internal static void Update()
    {
        // Runs on every client, not just the host, so any client can get the cow template from
        // Resources.Load; EnsureBuilt throttles its own retries.
        CowEnemy.Clone.EnsureBuilt();
        EnsureSubscribed();

        LevelGenerator level = LevelGenerator.Instance;
        if (level == null)
        {
            _lastLevel = null;
            return;
        }
        // A different LevelGenerator instance means a new level. The countdown, kill flag, chaos
        // extras and rampage state start over. This runs before the host check, so clients clear
        // RampageActive too.
        if (level != _lastLevel)
        {
            _lastLevel = level;
            _timerStart = -1f;
            _cowKilled = false;
            _chaosExtrasDone = false;
            RampageActive = false;
            BannerUntil = 0f;
        }

        // Only the host or a single player runs the pool and timer logic; clients learn of the
        // rampage only through the event.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !CowEnemy.Clone.Ready) return;
        AddToEnemyPool();

        // Example: 120 configured seconds with a multiplier of 2 gives 60 s. The timer only fires
        // once it has started, no cow has been killed and no rampage is running.
        float timeout = CowPlugin.RampageSeconds.Value / ChaosLink.Multiplier;
        if (_timerStart >= 0f && !RampageActive && !_cowKilled
            && Time.time - _timerStart >= timeout)
            StartRampage();
    }

    // Optional: let the level director include the cow in its normal spawn pool.
    private static void AddToEnemyPool()
    {
        if (!CowPlugin.InEnemyPool.Value) return;
        EnemyDirector dir = EnemyDirector.instance;
        if (dir == null) return;
        foreach (var list in new[] { dir.enemiesDifficulty1, dir.enemiesDifficulty2, dir.enemiesDifficulty3 })
        {
            if (list == null) continue;
            // Only lists that already hold the vanilla setup the cow was cloned from get the cow,
            // and the second Contains check stops it being added again on every frame.
            if (list.Contains(CowEnemy.Clone.BaseSetup) && !list.Contains(CowEnemy.Clone.Setup))
            {
                list.Add(CowEnemy.Clone.Setup);
                CowPlugin.Log.LogInfo("Cow added to the enemy spawn pool.");
            }
        }
    }

    internal static void OnCowSpawned(CowBrain cow)
    {
        // Only the first spawn of a level starts the timer, and not if a cow was already killed.
        if (_timerStart < 0f && !_cowKilled)
        {
            _timerStart = Time.time;
            CowPlugin.Log.LogInfo($"A cow appeared. Kill one within {CowPlugin.RampageSeconds.Value / ChaosLink.Multiplier:0}s or the cows come.");
        }

        // Chaos synergy: the first cow of a level brings extra cows with it.
        if (!_chaosExtrasDone && ChaosLink.Active && !RampageActive)
        {
            _chaosExtrasDone = true;
            // Example: a multiplier of 3 gives 2 extra cows; a multiplier of 1 gives 0, and
            // SpawnCows returns without spawning. The flag is set first, so this happens at most
            // once per level.
            int extras = Mathf.RoundToInt(ChaosLink.Multiplier) - 1;
            SpawnCows(extras, 25f, 200f);
        }
    }

    internal static void OnCowKilled(CowBrain cow)
    {
        // Kills during a rampage or after the first kill change nothing; the flag keeps Update
        // from starting the rampage this level.
        if (RampageActive || _cowKilled) return;
        _cowKilled = true;
        CowPlugin.Log.LogInfo("A cow was slain before the timer ran out. No rampage this level.");
    }

    internal static void StartRampage()
    {
        if (RampageActive || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Local effects run first. ReceiverGroup.Others leaves out the host, which has already run
        // OnRampageSeen.
        OnRampageSeen();
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.RaiseEvent(EvRampage, new object[] { 1 },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);

        // At least 1, so the swarm size never comes out as zero. Example: 2 per player, 3 alive
        // and multiplier 1 give 6; 1 per player with 1 alive gives 1, clamped up to 4.
        int alive = Mathf.Max(1, CountAlive(SemiFunc.PlayerGetAll()));
        int swarm = Mathf.Clamp(
            Mathf.RoundToInt(CowPlugin.SwarmPerPlayer.Value * alive * ChaosLink.Multiplier),
            4, 24);
        int spawned = SpawnCows(swarm, 20f, 140f);
        CowPlugin.Log.LogInfo($"RAMPAGE: {spawned}/{swarm} swarm cows spawning for {alive} living player(s).");
    }

    private static void OnRampageSeen()
    {
        RampageActive = true;
        BannerUntil = Time.time + 7f;
        // A camera shake failure is swallowed so it cannot stop the cows below from entering
        // rampage.
        try { SemiFunc.CameraShake(2f, 1f); } catch { }
        foreach (CowBrain b in CowBrain.All)
            if (b != null) b.EnterRampage();
    }

    private static void EnsureSubscribed()
    {
        LoadBalancingClient? client = PhotonNetwork.NetworkingClient;
        if (client == null || client == _subscribed) return;
        // Detaching from the old client stops stale subscriptions from piling up on clients that
        // are no longer used.
        if (_subscribed != null) _subscribed.EventReceived -= OnEvent;
        client.EventReceived += OnEvent;
        _subscribed = client;
    }

    private static void OnEvent(EventData data)
    {
        // Other event codes are ignored, and so are repeats once the rampage is active.
        if (data.Code == EvRampage && !RampageActive) OnRampageSeen();
    }

    // Spawns up to `count` cows at navmesh-snapped positions away from all players.
    private static int SpawnCows(int count, float minDist, float maxDist)
    {
        // Returns the number of spawn requests made, which is below count when TryPickSpawn finds
        // no spot for some cows.
        if (count <= 0 || LevelGenerator.Instance == null || !CowEnemy.Clone.Ready) return 0;
        List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
        int done = 0;
        for (int i = 0; i < count; i++)
        {
            // Each cow picks its spot on its own, so two cows can get the same position.
            if (!TryPickSpawn(players, minDist, maxDist, out Vector3 pos)) continue;
            LevelGenerator.Instance.EnemySpawn(CowEnemy.Clone.Setup, pos);
            done++;
        }
        return done;
    }

    internal static string DebugSpawn()
    {
        if (PlayerAvatar.instance == null || LevelGenerator.Instance == null) return "Not in a level.";
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return "Only the host can spawn the cow.";
        if (!CowEnemy.Clone.EnsureBuilt()) return "Cow enemy not built yet (vanilla Animal not loaded?). See log.";

        Vector3 origin = PlayerAvatar.instance.transform.position;
        // Up to 30 tries, each a random direction 10 to 16 m from the player snapped to the
        // navmesh within 6 m; the first hit spawns.
        for (int i = 0; i < 30; i++)
        {
            Vector2 r = Random.insideUnitCircle.normalized * Random.Range(10f, 16f);
            if (NavMesh.SamplePosition(origin + new Vector3(r.x, 0f, r.y), out NavMeshHit hit, 6f, NavMesh.AllAreas))
            {
                LevelGenerator.Instance.EnemySpawn(CowEnemy.Clone.Setup, hit.position);
                return "Cow spawning ~12 m away (takes a few seconds).";
            }
        }
        return "No navmesh spot found near you.";
    }

    internal static string DebugHurt(int damage)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return "Only the host can hurt the cow.";
        if (PlayerAvatar.instance == null) return "Not in a level.";
        CowBrain? nearest = null;
        float best = float.MaxValue;
        foreach (CowBrain c in CowBrain.All)
        {
            if (c == null || !c.Alive) continue;
            // Squared distance ranks cows the same as real distance without a square root.
            float d = (c.Position - PlayerAvatar.instance.transform.position).sqrMagnitude;
            if (d < best) { best = d; nearest = c; }
        }
        if (nearest == null) return "No cow to hurt.";
        nearest.health.Hurt(damage, Vector3.up);
        return $"Hurt the nearest cow for {damage}.";
    }

    internal static string DebugRampage()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return "Only the host can start the rampage.";
        if (RampageActive) return "Rampage already active.";
        StartRampage();
        return "Rampage started.";
    }

    internal static int CountAlive(List<PlayerAvatar>? players)
    {
        int n = 0;
        if (players != null)
            foreach (PlayerAvatar p in players)
                if (p != null && p.playerHealth != null && p.playerHealth.health > 0) n++;
        return n;
    }

    private static bool TryPickSpawn(List<PlayerAvatar>? players, float minDist, float maxDist, out Vector3 position)
    {
        position = Vector3.zero;
        List<LevelPoint>? points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        // Candidate spots are rebuilt on every call from the level's path points, skipping truck
        // points and points with no navmesh within 4 m.
        if (points == null || points.Count == 0) return false;

        List<Vector3> preferred = new List<Vector3>();
        List<Vector3> fallback = new List<Vector3>();
        foreach (LevelPoint point in points)
        {
            if (point == null || point.Truck) continue;
            if (!NavMesh.SamplePosition(point.transform.position, out NavMeshHit hit, 4f, NavMesh.AllAreas)) continue;

            float d = NearestPlayerDistance(hit.position, players);
            if (d < 12f) continue; // too close to a player

            // Every spot at least 12 m from all players is a fallback. Preferred spots also lie
            // between minDist and maxDist from the nearest player and are not visible to the local
            // camera within 60 m. Example: with 20 and 140, a spot 15 m away is only a fallback.
            fallback.Add(hit.position);
            if (d >= minDist && d <= maxDist && !CowVision.CanSeePosition(hit.position, 60f))
                preferred.Add(hit.position);
        }

        // Preferred spots win whenever there is one. With no players every distance is
        // float.MaxValue, which is above maxDist, so only fallback spots exist.
        List<Vector3> pool = preferred.Count > 0 ? preferred : fallback;
        if (pool.Count == 0) return false;
        position = pool[Random.Range(0, pool.Count)];
        return true;
    }

    internal static float NearestPlayerDistance(Vector3 position) => NearestPlayerDistance(position, SemiFunc.PlayerGetAll());

    private static float NearestPlayerDistance(Vector3 position, List<PlayerAvatar>? players)
    {
        // Stays float.MaxValue when the list is null, empty or holds only nulls.
        float best = float.MaxValue;
        if (players != null)
            foreach (PlayerAvatar p in players)
                if (p != null) best = Mathf.Min(best, Vector3.Distance(position, p.transform.position));
        return best;
    }
}
