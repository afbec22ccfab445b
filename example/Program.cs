// The example host: does the part of BepInEx and of the game that the plug-in needs, and no more.
// It loads the plug-in, starts the game with one player and the first level, then runs the
// commands read from standard input, one a line.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using CowMod;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

public static class Host
{
    public static void Main()
    {
        Start();
        // Reading stops at the end of input, when ReadLine returns null; each line runs in full,
        // frames included, before the next one is read.
        for (string line; (line = Console.ReadLine()) != null;) Run(line);
    }

    /// <summary>As BepInEx does, adds each [BepInPlugin] type of the plug-in's assembly to its
    /// manager object; then the game starts.</summary>
    public static void Start()
    {
        // The invariant culture makes float.Parse take a dot as the decimal point, as in "wait
        // 1.5", and keeps printed numbers in that form on any machine locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Engine.Reset();
        GameObject manager = new GameObject("BepInEx_Manager");
        // The plug-ins are added before Game.Start, so they already exist when the managers, the
        // players and the first level are made.
        foreach (Type type in typeof(CowPlugin).Assembly.GetTypes())
            if (type.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(type);
        Game.Start();
    }

    public static void Run(string line)
    {
        // Text after '#' is dropped, and the rest splits at the first space only, so "goto 5 -3"
        // gives the command "goto" and the argument "5 -3"; a blank or comment-only line gives ""
        // and does nothing.
        string[] words = line.Split('#')[0].Trim().Split(new[] { ' ' }, 2);
        string arg = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "": break;
            // The seconds are rounded to a whole number of frames, so a wait of half a frame or
            // less runs no frame at all.
            case "wait": for (int i = Mathf.RoundToInt(float.Parse(arg) / Engine.FrameTime); i > 0; i--) Engine.Frame(); break;
            // One frame runs after the input, so the game handles it before the next command is
            // read.
            case "key": Engine.Press(Enum.Parse<KeyCode>(arg)); Engine.Frame(); break;
            case "click": Engine.Click(arg); Engine.Frame(); break;
            case "screen": foreach (string drawn in Engine.Drawn) Console.WriteLine("[Screen] " + drawn); break;
            case "goto":
                // Only x and z are given and y is set to 0, so "goto 5 -3" puts the local player
                // at (5, 0, -3).
                float[] xz = arg.Split(' ').Select(float.Parse).ToArray();
                PlayerAvatar.instance.transform.position = new Vector3(xz[0], 0f, xz[1]);
                break;
            case "hit": Hit(int.Parse(arg)); break;
            case "players": Game.SetPlayers(int.Parse(arg)); break;
            case "client": Game.JoinAsClient(); break;
            // Delivers an event that carries only the given code, as if it had come from the
            // network.
            case "receive": PhotonNetwork.NetworkingClient.OnEvent(new ExitGames.Client.Photon.EventData { Code = byte.Parse(arg) }); break;
            // One number sets both fields: "chaos 2" turns the other mod on with multiplier 2, and
            // "chaos 0" turns it off with multiplier 0.
            case "chaos": (ChaosMod.ChaosPlugin.Active, ChaosMod.ChaosPlugin.Multiplier) = (float.Parse(arg) > 0f, float.Parse(arg)); break;
            case "level": Game.NextLevel(); break;
            case "status": Status(); break;
            default: Console.WriteLine("Unknown command: " + line); break;
        }
    }

    /// <summary>The local player hits the nearest living enemy.</summary>
    private static void Hit(int damage)
    {
        Vector3 me = PlayerAvatar.instance.transform.position;
        // Dead enemies are skipped; of the rest, the one nearest the player in 3D distance is
        // picked, and null comes back when none is left.
        EnemyHealth target = Object.FindObjectsOfType<EnemyHealth>()
            .Where(h => !h.dead).OrderBy(h => Vector3.Distance(h.transform.position, me)).FirstOrDefault();
        if (target == null) { Console.WriteLine("[Host] no enemy to hit"); return; }
        Console.WriteLine($"[Host] you hit {target.GetComponentInParent<EnemyParent>().enemyName} for {damage}");
        // The hit direction is the unit vector from the player to the enemy.
        target.Hurt(damage, (target.transform.position - me).normalized);
    }

    private static void Status()
    {
        foreach (EnemyParent enemy in Object.FindObjectsOfType<EnemyParent>())
        {
            // Passing true also finds components on inactive children, so an enemy whose inner
            // object has been turned off is still listed.
            EnemyHealth health = enemy.GetComponentInChildren<EnemyHealth>(true);
            NavMeshAgent agent = enemy.GetComponentInChildren<NavMeshAgent>(true);
            // The dead flag wins over the spawn flag: a dead enemy reads "dead" even while it is
            // still spawned.
            string state = health.dead ? "dead" : enemy.Spawned ? "spawned" : "despawned";
            Console.WriteLine($"[Status] {enemy.enemyName} at {Flat(agent.transform.position)}, health {health.healthCurrent}, speed {agent.speed:0.0}, {state}");
        }
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
            Console.WriteLine($"[Status] {player.name}{(player.isLocal ? " (you)" : "")} at {Flat(player.transform.position)}, health {player.playerHealth.health}");
        // Each difficulty list is paired with its index, so the lines read difficulty 1, 2 and 3
        // in that order.
        foreach (var list in new[] { EnemyDirector.instance.enemiesDifficulty1, EnemyDirector.instance.enemiesDifficulty2, EnemyDirector.instance.enemiesDifficulty3 }.Select((l, i) => (l, i)))
            Console.WriteLine($"[Status] difficulty {list.i + 1}: {string.Join(", ", list.l.Select(s => s.name))}");
    }

    /// <summary>
    /// Drops y, so (5, 0, -3) prints as (5.0, -3.0).
    /// </summary>
    private static string Flat(Vector3 v) => $"({v.x:0.0}, {v.z:0.0})";
}
