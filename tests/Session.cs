// Runs the example host in the test process, with a config file of the test's own, and reads what
// it prints and the state of the game stand-in.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using CowMod;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class Session
{
    private readonly StringWriter _out = new StringWriter();

    public Session(params string[] configLines)
    {
        Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "test-config");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllLines(ConfigFile, configLines);
        // A new game process starts without the clips and without the other mod.
        CowPlugin.Moos.Clear();
        CowPlugin.AltSounds.Clear();
        (ChaosMod.ChaosPlugin.Active, ChaosMod.ChaosPlugin.Multiplier) = (false, 1f);
        UnityEngine.Random.InitState(7);
        // Games in one process: let the time between two runs of the game pass.
        Engine.Reset();
        for (int i = 0; i < 90; i++) Engine.Frame();
        Console.SetOut(_out);
        Host.Start();
    }

    public string ConfigFile => Path.Combine(Paths.ConfigPath, CowPlugin.Guid + ".cfg");
    public string All => _out.ToString();

    /// <summary>Runs host commands and returns what they printed.</summary>
    public string Run(params string[] commands)
    {
        int from = _out.GetStringBuilder().Length;
        foreach (string command in commands) Host.Run(command);
        return _out.ToString().Substring(from);
    }

    public void GoNear(EnemyParent enemy, float metres) => Run($"goto {Pos(enemy).x + metres} {Pos(enemy).z}");

    public static EnemyParent[] Enemies(string name) => Object.FindObjectsOfType<EnemyParent>().Where(e => e.enemyName == name).ToArray();
    public static EnemyParent Cow => Enemies("Cow").Single();
    public static NavMeshAgent Agent(EnemyParent enemy) => enemy.GetComponentInChildren<NavMeshAgent>(true);
    public static EnemyHealth Health(EnemyParent enemy) => enemy.GetComponentInChildren<EnemyHealth>(true);
    public static Vector3 Pos(EnemyParent enemy) => Agent(enemy).transform.position;
    public static float FromPlayer(EnemyParent enemy) => Vector3.Distance(Pos(enemy), PlayerAvatar.instance.transform.position);
}
