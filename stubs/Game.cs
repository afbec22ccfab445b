// Stand-in for the game itself: the classes the mod uses (SemiFunc, players, levels, the enemy
// director and the enemy parts, the vanilla Animal's logic, the audio manager and Sound) and the
// game's content (the Animal's prefab and setup, the audio manager, the players and the levels),
// which the host starts through Game; and the other mod's ChaosPlugin.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static List<PlayerAvatar> PlayerGetAll() => Resources.FindObjectsOfTypeAll<PlayerAvatar>().ToList();
    public static Camera MainCamera() => PlayerAvatar.instance != null ? PlayerAvatar.instance.GetComponentInChildren<Camera>() : null;
    /// <summary>
    /// This stub only prints the strength and time, and no camera moves; the game shakes the
    /// player's camera.
    /// </summary>
    public static void CameraShake(float strength, float time) => Debug.Log(FormattableString.Invariant($"[Game] the camera shakes (strength {strength}, {time} s)"));
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal, isDisabled;
    public PlayerHealth playerHealth;
    public Transform playerTransform;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public PlayerAvatar playerAvatar;

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByOther = false) => Take(damage, "Hurt");

    /// <summary>Hurts another client's player; that client takes the health.</summary>
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtByOther = false) => Take(damage, "HurtOther");

    private void Take(int damage, string how)
    {
        if (health <= 0) return;
        health = Mathf.Max(0, health - damage);
        Debug.Log($"[Game] {name} hurt for {damage} ({how}), health {health}");
        if (health == 0) playerAvatar.isDisabled = true;
    }
}

public class LevelPoint : MonoBehaviour { public bool Truck; }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake() => Instance = this;

    public void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        foreach (PrefabRef reference in enemySetup.spawnObjects)
        {
            if (Resources.Load(reference.ResourcePath, typeof(GameObject)) is GameObject prefab && prefab != null)
                Object.Instantiate(prefab, position, Quaternion.identity);
            else Debug.LogError("No enemy prefab at " + reference.ResourcePath);
        }
    }
}

public class EnemySetup : ScriptableObject { public List<PrefabRef> spawnObjects = new List<PrefabRef>(); }

public class PrefabRef
{
    public string ResourcePath;
    private GameObject _prefab;

    public GameObject Prefab => _prefab != null ? _prefab : _prefab = Resources.Load(ResourcePath, typeof(GameObject)) as GameObject;

    public void SetPrefab(GameObject prefab, string resourcePath) => (_prefab, ResourcePath) = (prefab, resourcePath);
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    private LevelGenerator _level;
    private float _spawnAt;

    private void Awake() => instance = this;

    /// <summary>About 1 s into each level, spawns every setup of difficulty list 1 once, at level points away from the truck.</summary>
    private void Update()
    {
        LevelGenerator level = LevelGenerator.Instance;
        if (level == null || level == _level || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (_spawnAt == 0f) _spawnAt = Time.time + 1f;
        if (Time.time < _spawnAt) return;
        (_level, _spawnAt) = (level, 0f);
        List<LevelPoint> points = level.LevelPathPoints.Where(p => !p.Truck && p.transform.position.magnitude >= 20f).ToList();
        foreach (EnemySetup setup in enemiesDifficulty1)
            level.EnemySpawn(setup, points[Random.Range(0, points.Count)].transform.position);
    }
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned;
    public float SpawnedTimer;
    public GameObject EnableObject;

    private void Start()
    {
        Spawned = true;
        Debug.Log($"[Game] {enemyName} spawned at {transform.position}");
    }

    public void Despawn()
    {
        Spawned = false;
        EnableObject.SetActive(false);
        Debug.Log($"[Game] {enemyName} despawned");
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;

    /// <summary>Nothing stuns an enemy here.</summary>
    public bool IsStunned() => false;

    public void EnemyTeleported(Vector3 teleportPosition) => Rigidbody.transform.position = teleportPosition;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;

    private void Awake() => healthCurrent = health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead) return;
        healthCurrent = Mathf.Max(0, healthCurrent - damage);
        SendMessage("OnHurt");
        if (healthCurrent > 0) return;
        dead = true;
        Debug.Log($"[Game] {GetComponentInParent<EnemyParent>().enemyName} died");
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed;
    private float _overrideTimer, _stopTimer;

    private void Awake() => DefaultSpeed = Agent.speed;

    private void Update()
    {
        if ((_overrideTimer -= Time.deltaTime) <= 0f) Agent.speed = DefaultSpeed;
        if (_stopTimer > 0f && (_stopTimer -= Time.deltaTime) <= 0f) Agent.isStopped = false;
    }

    /// <summary>Sets the agent's speed and acceleration for the given seconds.</summary>
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        (Agent.speed, Agent.acceleration, _overrideTimer) = (speed, acceleration, time);
    }

    public void SetDestination(Vector3 position) => Agent.SetDestination(position);
    public bool HasPath() => Agent.hasPath;
    public void ResetPath() => Agent.ResetPath();
    public void Warp(Vector3 position, bool keepVelocity) => Agent.Warp(position);

    public void Stop(float time)
    {
        Agent.isStopped = true;
        _stopTimer = time;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Transform followTarget;
    public bool grabbed;
    public Collider playerCollision;

    private void Update()
    {
        transform.position = followTarget.position;
        transform.rotation = followTarget.rotation;
    }
}

/// <summary>The vanilla Animal: wanders between level points, and runs off when hurt.</summary>
public class EnemyAnimal : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        EnemyNavMeshAgent agent = GetComponent<Enemy>().NavMeshAgent;
        List<LevelPoint> points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (!agent.HasPath() && points != null && points.Count > 0 && !GetComponent<EnemyHealth>().dead)
            agent.SetDestination(points[Random.Range(0, points.Count)].transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHurt()
    {
        EnemyNavMeshAgent agent = GetComponent<Enemy>().NavMeshAgent;
        agent.OverrideAgent(agent.DefaultSpeed * 2f, 20f, 3f);
        Debug.Log("[Game] the animal runs off");
    }

    [MethodImpl(MethodImplOptions.NoInlining)] private void OnVision() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnInvestigate() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnGrabbed() { }
}

public class EnemyAnimalAnim : MonoBehaviour { }
public class PhysGrabObjectCollider : MonoBehaviour { }

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default }

    public static AudioManager instance;
    public GameObject AudioDefault;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake() => instance = this;
}

public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f, VolumeRandom, Pitch = 1f, PitchRandom, SpatialBlend = 1f, Doppler = 1f, ReverbMix = 1f,
        FalloffMultiplier = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f;
    public List<Collider> LowPassIgnoreColliders = new List<Collider>();

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f) =>
        Spawn(null, position, volumeMultiplier, falloffMultiplier);

    public AudioSource Play(Transform followTransform, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f) =>
        Spawn(followTransform, followTransform.position, volumeMultiplier, falloffMultiplier);

    /// <summary>An AudioSource at the place, or following the transform, whose range is the default
    /// sound's range times the falloff multipliers; it goes when the clip ends.</summary>
    private AudioSource Spawn(Transform follow, Vector3 position, float volumeMultiplier, float falloffMultiplier)
    {
        AudioManager manager = AudioManager.instance;
        if (manager == null || Sounds == null || Sounds.Length == 0) return null;
        AudioClip clip = Sounds[Random.Range(0, Sounds.Length)];
        GameObject go = new GameObject("Sound " + clip.name);
        go.transform.position = position;
        if (follow != null) go.transform.SetParent(follow, true);
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = (Volume + Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = Pitch + Random.Range(-PitchRandom, PitchRandom);
        (source.spatialBlend, source.dopplerLevel, source.reverbZoneMix) = (SpatialBlend, Doppler, ReverbMix);
        source.maxDistance = manager.AudioDefault.GetComponent<AudioSource>().maxDistance * FalloffMultiplier * falloffMultiplier;
        source.outputAudioMixerGroup = manager.SoundMasterGroup;
        source.Play();
        Object.Destroy(go, clip.length / Mathf.Max(0.1f, source.pitch));
        return source;
    }
}

/// <summary>The game's content and scene flow, for the host.</summary>
public static class Game
{
    public const string AnimalPath = "Enemies/Enemy - Animal";
    private static int _level;

    /// <summary>Starts the game: its managers, the vanilla Animal, one local player and the first level.</summary>
    public static void Start()
    {
        AudioManager audio = Kept("Audio Manager").AddComponent<AudioManager>();
        audio.AudioDefault = new GameObject("Audio Default") { asset = true };
        audio.AudioDefault.AddComponent<AudioSource>().maxDistance = 30f;
        audio.SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };

        Resources.Add(AnimalPath, BuildAnimal());
        EnemySetup setup = new EnemySetup { name = "Enemy - Animal" };
        setup.spawnObjects.Add(new PrefabRef { ResourcePath = AnimalPath });
        Kept("Enemy Director").AddComponent<EnemyDirector>().enemiesDifficulty1.Add(setup);

        _level = 0;
        SetPlayers(1);
        NextLevel();
    }

    /// <summary>Unloads the level and loads the next: a grid of level points around the truck at the origin.</summary>
    public static void NextLevel()
    {
        Engine.UnloadScene();
        LevelGenerator level = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        for (int x = -40; x <= 40; x += 10)
            for (int z = -40; z <= 40; z += 10)
            {
                GameObject point = new GameObject("Level Point");
                point.transform.SetParent(level.transform);
                point.transform.position = new Vector3(x, 0f, z);
                LevelPoint levelPoint = point.AddComponent<LevelPoint>();
                levelPoint.Truck = x == 0 && z == 0;
                level.LevelPathPoints.Add(levelPoint);
            }
        int i = 0;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
        {
            player.transform.position = new Vector3(2f * i++, 0f, 0f);
            (player.playerHealth.health, player.isDisabled) = (100, false);
        }
        Debug.Log($"[Game] level {++_level} starts");
    }

    /// <summary>This client and count - 1 others; more than one player hosts a room.</summary>
    public static void SetPlayers(int count)
    {
        List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
        for (int i = players.Count; i < count; i++) AddPlayer(i == 0);
        foreach (PlayerAvatar extra in players.Skip(Math.Max(1, count))) Object.DestroyImmediate(extra.gameObject);
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = count > 1;
    }

    /// <summary>Joins another player's room as a client.</summary>
    public static void JoinAsClient()
    {
        if (SemiFunc.PlayerGetAll().Count < 2) AddPlayer(false);
        (PhotonNetwork.InRoom, PhotonNetwork.IsMasterClient) = (true, false);
    }

    private static void AddPlayer(bool local)
    {
        int n = SemiFunc.PlayerGetAll().Count + 1;
        GameObject go = Kept("Player " + n);
        go.transform.position = new Vector3(2f * (n - 1), 0f, 0f);
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        (avatar.isLocal, avatar.playerTransform) = (local, go.transform);
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        if (!local) return;
        PlayerAvatar.instance = avatar;
        GameObject eyes = Child(go, "Camera");
        eyes.tag = "MainCamera";
        eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        eyes.AddComponent<Camera>();
    }

    /// <summary>The vanilla Animal's prefab asset: the parent, its controller (view, agent, health,
    /// enemy, Animal logic) and its body (collider, player collision, animated visuals).</summary>
    private static GameObject BuildAnimal()
    {
        GameObject root = new GameObject("Enemy - Animal") { asset = true };
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Animal";
        parent.EnableObject = Child(root, "Enable");
        GameObject controller = Child(parent.EnableObject, "Controller");
        controller.AddComponent<PhotonView>();
        EnemyNavMeshAgent agent = controller.AddComponent<EnemyNavMeshAgent>();
        agent.Agent = controller.AddComponent<NavMeshAgent>();
        agent.Agent.speed = 3f;
        controller.AddComponent<EnemyHealth>();
        Enemy enemy = controller.AddComponent<Enemy>();
        controller.AddComponent<EnemyAnimal>();

        GameObject body = Child(parent.EnableObject, "Rigidbody");
        (enemy.NavMeshAgent, enemy.Rigidbody) = (agent, body.AddComponent<EnemyRigidbody>());
        enemy.Rigidbody.followTarget = controller.transform;
        BoxCollider box = body.AddComponent<BoxCollider>();
        (box.center, box.size) = (new Vector3(0f, 0.45f, 0f), new Vector3(0.6f, 0.9f, 1.2f));
        body.AddComponent<PhysGrabObjectCollider>();
        enemy.Rigidbody.playerCollision = Child(body, "Player Collision").AddComponent<CapsuleCollider>();
        GameObject visuals = Child(body, "Visuals");
        visuals.AddComponent<Animator>();
        visuals.AddComponent<EnemyAnimalAnim>();
        visuals.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        return root;
    }

    private static GameObject Kept(string name)
    {
        GameObject go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}

namespace ChaosMod
{
    /// <summary>Stand-in for the other mod that the cow links with: off by default.</summary>
    public static class ChaosPlugin
    {
        public static bool Active;
        public static float Multiplier = 1f;
    }
}
