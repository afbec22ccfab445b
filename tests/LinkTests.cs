// Jobs 9 to 11: sounds, the link with the other mod, multiplayer; and the rules they rest on.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CowMod;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static Session;

public class LinkTests
{
    /// <summary>
    /// Counts plays of one clip at the configured volume 0.50 and range 20.0 m, with a pitch from
    /// 0.88 to 1.10.
    /// </summary>
    private static int Plays(string log, string clip) => Regex.Matches(log, $@"\[Audio\] {clip} plays at \S+ \S+ \S+ volume 0.50, pitch (0.8[89]|0.9\d|1.0\d|1.10), range 20.0 m").Count;

    [Fact]
    public void Sounds_CowsMooWithPausesThroughTheGameOrTheFallbackAndABadClipIsLogged()
    {
        // A text file named like a clip beside the plugin assembly must fail to load. It is
        // deleted in finally even if the Session constructor throws.
        string bad = Path.Combine(Path.GetDirectoryName(typeof(CowPlugin).Assembly.Location), "moo2.ogg");
        File.WriteAllText(bad, "not a sound");
        Session s;
        try { s = new Session("[Audio]", "Sound volume = 0.5", "Sound range = 20", "Pause between sounds min = 2", "Pause between sounds max = 2", "Alternative sound chance = 0"); }
        finally { File.Delete(bad); }
        Assert.Matches(@"\[Error  :    Cow\] Failed to load moo2.ogg: .+", s.Run("wait 1.5"));
        string log = s.Run("wait 12");
        // With both pauses at 2 s, 12 s gives 3 to 5 moos, each played through the game's sound
        // and tagged Sound moo1. The zero alternative chance keeps cow_alt1 silent.
        Assert.InRange(Plays(log, "moo1"), 3, 5);
        Assert.Equal(Plays(log, "moo1"), Regex.Matches(log, @"m \(Sound moo1\)").Count);
        Assert.DoesNotContain("cow_alt1", log);

        // Without the AudioManager the moos go on through the fallback, tagged ModSound_moo1.
        Object.DestroyImmediate(AudioManager.instance.gameObject);
        log = s.Run("wait 6");
        Assert.InRange(Plays(log, "moo1"), 1, 3);
        Assert.Equal(Plays(log, "moo1"), Regex.Matches(log, @"m \(ModSound_moo1\)").Count);
    }

    [Fact]
    public void Sounds_TheAlternativeIndexSelectsTheOtherListAndOutOfRangeStaysSilent()
    {
        Session s = new Session("[Spawning]", "In enemy pool = false");
        s.Run("key F6", "click Spawn cow", "wait 1");
        PhotonView view = Cow.GetComponentInChildren<PhotonView>();
        // Returns only the log this one RPC wrote: the tail after the length taken before it.
        string Moo(int index)
        {
            int before = s.All.Length;
            view.RPC(nameof(CowBrain.CowMooRPC), RpcTarget.All, index, 1f);
            return s.All.Substring(before);
        }
        // Indices from 1000 pick the alternative list and lower ones the moo list. With one clip
        // in each, 1001, 1 and -1 are out of range and log nothing.
        Assert.Contains("[Audio] cow_alt1 plays", Moo(1000));
        Assert.Contains("[Audio] moo1 plays", Moo(0));
        Assert.Empty(Moo(1001) + Moo(1) + Moo(-1));
    }

    [Fact]
    public void Chaos_HalvesTheTimerBringsAnExtraCowAndDoublesTheSwarmAndChase()
    {
        Session s = new Session("[Spawning]", "Rampage timer = 20");
        // Chaos 2 halves the 20 s timer to 10 s, adds a second level cow and doubles the chase
        // speed from 6 to 12.
        s.Run("chaos 2");
        string log = s.Run("wait 2");
        Assert.Contains("Kill one within 10s or the cows come.", log);
        Assert.Equal(2, Enemies("Cow").Length);
        Assert.Contains("RAMPAGE: 6/6 swarm cows spawning", s.Run("wait 9.5"));
        s.Run("wait 0.5");
        Assert.All(Enemies("Cow"), c => Assert.Equal(12f, Agent(c).speed));

        // Chaos 0 and a new level restore the 20 s timer and a single cow.
        log = s.Run("chaos 0", "level", "wait 2");
        Assert.Contains("Kill one within 20s or the cows come.", log);
        Assert.Single(Enemies("Cow"));
    }

    [Fact]
    public void Chaos_TheMultiplierIsAtLeast1AndSpeedsTheChaseUpToTwice()
    {
        Session s = new Session("[Spawning]", "Rampage timer = 20");
        // 0.5 is raised to 1, so the timer and the cow count stay as they are without chaos.
        s.Run("chaos 0.5");
        Assert.Contains("Kill one within 20s", s.Run("wait 2"));
        Assert.Single(Enemies("Cow"));

        // A multiplier of 3 still gives 12, the cap of twice the chase speed of 6.
        s.Run("chaos 3", "key F6", "click Start rampage", "wait 0.5");
        Assert.Contains("RAMPAGE: 9/9", s.All);
        Assert.All(Enemies("Cow"), c => Assert.Equal(12f, Agent(c).speed));

        // Found without a Multiplier field, the other mod counts as absent and the chase goes on.
        FieldInfo multiplier = typeof(ChaosLink).GetField("_mult", BindingFlags.NonPublic | BindingFlags.Static);
        object found = multiplier.GetValue(null);
        multiplier.SetValue(null, null);
        // The value found by reflection is put back in finally, so the link is restored even when
        // an assertion inside fails.
        try
        {
            Assert.DoesNotContain("Exception", s.Run("wait 0.5"));
            Assert.All(Enemies("Cow"), c => Assert.Equal(6f, Agent(c).speed));
        }
        finally { multiplier.SetValue(null, found); }
    }

    [Fact]
    public void Multiplayer_TheHostScalesToThePlayersAndSendsTheRampageAndMoos()
    {
        Session s = new Session("[Spawning]", "Rampage timer = 10");
        s.Run("players 3");
        s.Run("wait 2");
        // Health scales with players: 3 × 120 = 360.
        Assert.Equal(360, Health(Cow).healthCurrent);
        string log = s.Run("wait 10");
        Assert.Contains("RAMPAGE: 9/9 swarm cows spawning for 3 living player(s).", log);
        // The host raises event 181 to Others and sends moos by RPC to Others. A later hit on
        // another player logs as HurtOther.
        Assert.Contains("[Photon] event 181 raised to Others", log);
        Assert.Matches(@"\[Photon\] RPC CowMooRPC\(\d+, [\d.]+\) from view \d+ to Others", log);
        Assert.Contains("(HurtOther)", s.Run("wait 10"));
    }

    [Fact]
    public void Multiplayer_AClientRunsNoTimerOrAIAndTakesTheRampageFromTheHost()
    {
        Session s = new Session("[Spawning]", "Rampage timer = 10");
        // As a client, a new level and 12 s bring no cow spawn and no rampage. Receiving event 181
        // alone brings the shake and the banner.
        s.Run("wait 1.5", "client");
        string log = s.Run("level", "wait 12");
        Assert.DoesNotContain("Cow spawned", log);
        Assert.DoesNotContain("RAMPAGE", log);
        log = s.Run("receive 181", "wait 0.1", "screen");
        Assert.Contains("[Game] the camera shakes (strength 2, 1 s)", log);
        Assert.Contains("[Screen] label: THE COWS HAVE COME", log);
    }
}
