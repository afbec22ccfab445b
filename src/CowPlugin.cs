/*
 * Boots the mod as a BepInEx plugin and holds its shared state in static fields. Awake records the
 * instance, logger and plugin folder, binds every config entry, applies the Harmony patches in
 * this assembly, and starts one coroutine per sound file to fill the Moos and AltSounds lists in
 * the background. After that, Update hands each frame to CowDirector and toggles a debug menu, and
 * OnGUI draws the rampage banner and the menu buttons. Other classes read the config statics
 * through their Value, so those entries are null until Awake has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace CowMod;

/// <summary>
/// A cow that mostly minds its own business: it grazes around the level, and runs when spotted.
/// Once the rampage starts, a swarm of cows turns on the players and chases them.
/// </summary>
[BepInPlugin(Guid, "Cow", Version)]
public class CowPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin id and the Harmony id, so the patches are registered under
    /// the same name as the plugin.
    /// </summary>
    public const string Guid = "com.owner.cow";
    public const string Version = "1.0.0";

    /// <summary>
    /// Set in Awake and null before it; static so code without a reference to the component can
    /// reach it.
    /// </summary>
    internal static CowPlugin Instance;
    internal static ManualLogSource Log;
    /// <summary>
    /// Folder holding the plugin assembly, where the ogg files are searched; it falls back to an
    /// empty string if GetDirectoryName returns null.
    /// </summary>
    internal static string PluginDir;

    /// <summary>
    /// These entries are static so other classes can read their Value directly; each stays null
    /// until Awake binds it.
    /// </summary>
    internal static ConfigEntry<bool> InEnemyPool;

    internal static ConfigEntry<float> RampageSeconds;
    internal static ConfigEntry<int> SwarmPerPlayer;
    internal static ConfigEntry<bool> SwarmInvulnerable;

    internal static ConfigEntry<int> HealthPerPlayer;
    internal static ConfigEntry<float> ModelScale;
    internal static ConfigEntry<float> RoamSpeed;
    internal static ConfigEntry<float> FleeSpeed;
    internal static ConfigEntry<float> SpookRange;
    internal static ConfigEntry<float> RampageSpeed;
    internal static ConfigEntry<int> AttackDamage;
    internal static ConfigEntry<float> AttackCooldown;
    internal static ConfigEntry<float> AttackRange;

    internal static ConfigEntry<float> SoundVolume;
    internal static ConfigEntry<float> SoundRange;
    internal static ConfigEntry<float> SoundPauseMin;
    internal static ConfigEntry<float> SoundPauseMax;
    internal static ConfigEntry<float> AltSoundChance;

    /// <summary>
    /// Filled asynchronously by LoadSound, one clip per finished load, so either list can be empty
    /// or partly filled for a while after startup.
    /// </summary>
    internal static readonly List<AudioClip> Moos = new List<AudioClip>();
    internal static readonly List<AudioClip> AltSounds = new List<AudioClip>();

    private Harmony _harmony;
    /// <summary>
    /// Flipped by F6 in Update and read by OnGUI to decide whether to draw the buttons.
    /// </summary>
    private bool _menuOpen;
    /// <summary>
    /// Holds the text of the last button's result so the label keeps showing it on every later
    /// OnGUI pass.
    /// </summary>
    private string _menuMessage = "";

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        PluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;

        // Unparent and hide the coroutine host so it survives level loads.
        transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(gameObject);

        // --- Config ---------------------------------------------------------------------------
        InEnemyPool = Config.Bind("Spawning", "In enemy pool", true,
            "The cow is one of the enemies the game can pick for a level, at the normal rate (it sits next to the vanilla Animal). Off = only the debug menu spawns it.");

        // AcceptableValueRange makes BepInEx clamp the stored value to the given bounds, so a
        // config edit of 5 for this entry is read back as 10.
        RampageSeconds = Config.Bind("Spawning", "Rampage timer", 600f,
            new ConfigDescription("Seconds after the first cow shows up in a level before the swarm comes, unless a cow is killed first. 600 = 10 minutes.",
                new AcceptableValueRange<float>(10f, 7200f)));
        SwarmPerPlayer = Config.Bind("Spawning", "Swarm cows per player", 3,
            new ConfigDescription("Cows spawned per living player when the rampage starts (4 to 24 total).",
                new AcceptableValueRange<int>(1, 10)));
        SwarmInvulnerable = Config.Bind("Spawning", "Rampage cows are unkillable", false,
            "Once the rampage starts, every cow ignores damage. Off = fight the swarm.");

        HealthPerPlayer = Config.Bind("Cow", "Health per player", 120,
            new ConfigDescription("Cow health = this x number of living players when it spawns. Slams, weapons and thrown objects deal the game's normal enemy damage.",
                new AcceptableValueRange<int>(10, 5000)));
        ModelScale = Config.Bind("Cow", "Model scale", 0.65f,
            new ConfigDescription("Size multiplier. 1 = ~3.2 m long and ~1.8 m tall; smaller fits through doors better. Applied when the game starts.",
                new AcceptableValueRange<float>(0.3f, 2f)));
        RoamSpeed = Config.Bind("Cow", "Graze speed", 1.6f,
            new ConfigDescription("Metres per second while calmly wandering.",
                new AcceptableValueRange<float>(0.5f, 10f)));
        FleeSpeed = Config.Bind("Cow", "Flee speed", 4.2f,
            new ConfigDescription("Metres per second while running from players (before the rampage).",
                new AcceptableValueRange<float>(0.5f, 15f)));
        SpookRange = Config.Bind("Cow", "Spook range", 14f,
            new ConfigDescription("Metres at which a player spooks the cow into running away.",
                new AcceptableValueRange<float>(2f, 100f)));
        RampageSpeed = Config.Bind("Cow", "Rampage speed", 6f,
            new ConfigDescription("Metres per second once the rampage starts.",
                new AcceptableValueRange<float>(0.5f, 20f)));
        AttackDamage = Config.Bind("Cow", "Attack damage", 25,
            new ConfigDescription("Health taken per hit during the rampage (players have 100).",
                new AcceptableValueRange<int>(1, 200)));
        AttackCooldown = Config.Bind("Cow", "Attack cooldown", 1.2f,
            new ConfigDescription("Seconds between hits.", new AcceptableValueRange<float>(0.2f, 10f)));
        AttackRange = Config.Bind("Cow", "Attack range", 2.6f,
            new ConfigDescription("Metres from the player at which a rampaging cow hits.",
                new AcceptableValueRange<float>(1f, 8f)));

        SoundVolume = Config.Bind("Audio", "Sound volume", 1f,
            new ConfigDescription("Moo volume.", new AcceptableValueRange<float>(0f, 1f)));
        SoundRange = Config.Bind("Audio", "Sound range", 40f,
            new ConfigDescription("How far away (m) you can hear a moo. Fades with distance and is muffled by walls.",
                new AcceptableValueRange<float>(5f, 200f)));
        SoundPauseMin = Config.Bind("Audio", "Pause between sounds min", 4f,
            new ConfigDescription("Minimum silence (s) between moos.", new AcceptableValueRange<float>(0f, 120f)));
        SoundPauseMax = Config.Bind("Audio", "Pause between sounds max", 14f,
            new ConfigDescription("Maximum silence (s) between moos.", new AcceptableValueRange<float>(0f, 120f)));
        AltSoundChance = Config.Bind("Audio", "Alternative sound chance", 0.25f,
            new ConfigDescription("Chance (0-1) that a cow makes its alternative sound (cow_alt*.ogg) instead of a moo.",
                new AcceptableValueRange<float>(0f, 1f)));

        // PatchAll applies every Harmony patch class in this assembly; it runs after the config
        // entries exist, so patched code can read them.
        _harmony = new Harmony(Guid);
        _harmony.PatchAll(typeof(CowPlugin).Assembly);

        // The pattern matches names such as moo1.ogg or moo_long.ogg. Only the file name is
        // passed, because LoadSound joins it back onto PluginDir, and each file gets its own
        // coroutine so the loads overlap.
        foreach (string file in Directory.GetFiles(PluginDir, "moo*.ogg"))
            StartCoroutine(LoadSound(Path.GetFileName(file), Moos));
        foreach (string file in Directory.GetFiles(PluginDir, "cow_alt*.ogg"))
            StartCoroutine(LoadSound(Path.GetFileName(file), AltSounds));

        Log.LogInfo("Cow v" + Version + " loaded.");
    }

    private void Update()
    {
        try
        {
            // Exceptions go to the plugin log, and the director is called again next frame.
            // F6 shows and hides the debug menu.
            if (Input.GetKeyDown(KeyCode.F6)) _menuOpen = !_menuOpen;
            // Called every frame; because of the catch, a throw here is logged and the next frame
            // tries again instead of the exception escaping Update.
            CowDirector.Update();
        }
        catch (Exception e)
        {
            Log.LogError(e);
        }
    }

    /// <summary>The red banner for the rampage.</summary>
    private void OnGUI()
    {
        // BannerUntil is compared against Time.time, so a value of 105 at time 100 keeps the
        // banner up for five more seconds.
        if (Time.time < CowDirector.BannerUntil)
        {
            GUIStyle style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 56,
                fontStyle = FontStyle.Bold
            };
            style.normal.textColor = new Color(0.9f, 0.05f, 0.05f);
            // The label spans the full screen width at 12% of the screen height, and the centred
            // alignment keeps the text in the middle at any resolution.
            GUI.Label(new Rect(0f, Screen.height * 0.12f, Screen.width, 90f), "THE COWS HAVE COME", style);
        }

        // The debug menu: each button shows and logs the message its action returns.
        if (!_menuOpen) return;
        // GUI.Button returns true only for the event of the click, so each action runs once per
        // click and its returned string is shown and logged.
        if (GUI.Button(new Rect(20f, 20f, 200f, 30f), "Spawn cow")) ShowMenuMessage(CowDirector.DebugSpawn());
        if (GUI.Button(new Rect(20f, 55f, 200f, 30f), "Hurt nearest cow")) ShowMenuMessage(CowDirector.DebugHurt(50));
        if (GUI.Button(new Rect(20f, 90f, 200f, 30f), "Start rampage")) ShowMenuMessage(CowDirector.DebugRampage());
        GUI.Label(new Rect(20f, 125f, 500f, 30f), _menuMessage);
    }

    /// <summary>
    /// The message stays on screen until the next button replaces it, and it also goes to the
    /// plugin log.
    /// </summary>
    private void ShowMenuMessage(string message)
    {
        _menuMessage = message;
        Log.LogInfo(message);
    }

    /// <summary>
    /// Coroutine that loads one ogg file into the given list. A missing file or a failed request is
    /// logged and ends the coroutine with the list unchanged.
    /// </summary>
    private IEnumerator LoadSound(string file, List<AudioClip> into)
    {
        string path = Path.Combine(PluginDir, file);
        if (!File.Exists(path))
        {
            Log.LogError("Sound file not found: " + path);
            yield break;
        }

        // new Uri(path).AbsoluteUri turns the local path into an escaped file URI, which
        // UnityWebRequest needs; the using disposes the request once the clip is taken.
        using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
        {
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Log.LogError("Failed to load " + file + ": " + request.error);
                yield break;
            }

            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            // The clip is named after the file without its extension, so moo2.ogg becomes moo2.
            clip.name = Path.GetFileNameWithoutExtension(file);
            // LoadAudioData asks Unity to load the sample data now, before the clip is first
            // played.
            clip.LoadAudioData();
            // Coroutines resume on the main thread, so the add does not run at the same time as
            // code reading the list.
            into.Add(clip);
        }
    }
}
