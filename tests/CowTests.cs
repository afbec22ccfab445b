// Jobs 5 to 8: grazing and fleeing, the vanilla Animal's logic, hurting and killing, the rampage;
// and the rules they rest on.
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static Session;

/// <summary>
/// Each test builds its own Session, whose arguments are config lines (a section header, then key =
/// value settings). It drives the Session with text commands and checks the returned log or the cow
/// through Session's static helpers.
/// </summary>
public class CowTests
{
    [Fact]
    public void Grazing_ACalmCowWandersAndASpookedOneFleesUntil3sAfterThePlayerLeaves()
    {
        Session s = new Session();
        s.Run("wait 2");
        Vector3 start = Pos(Cow);
        s.Run("wait 3");
        // The first wait 2 lets the cow spawn before its start is sampled; 1.6 is the calm wander
        // speed.
        Assert.Equal(1.6f, Agent(Cow).speed);
        Assert.NotEqual(start, Pos(Cow));

        s.GoNear(Cow, 8f);
        s.Run("wait 1");
        float near = FromPlayer(Cow);
        s.Run("wait 1");
        // Inside 8 m the cow runs at 4.2 and its distance from the player grows between the two
        // samples a second apart.
        Assert.Equal(4.2f, Agent(Cow).speed);
        Assert.True(FromPlayer(Cow) > near);

        // These two checks bracket the 3 s calm-down: the cow is still fleeing 2.8 s after the
        // player leaves for (500, 500) and is back to 1.6 by 3.3 s.
        s.Run("goto 500 500", "wait 2.8");
        Assert.Equal(4.2f, Agent(Cow).speed);
        s.Run("wait 0.5");
        Assert.Equal(1.6f, Agent(Cow).speed);
    }

    [Fact]
    public void AnimalLogic_IsSkippedForCowsOnly()
    {
        Session s = new Session();
        s.Run("wait 2");
        // Single() also proves exactly one vanilla Animal is present.
        EnemyParent animal = Enemies("Animal").Single();
        Vector3 start = Pos(animal);
        s.Run("wait 2");
        Assert.NotEqual(start, Pos(animal));

        s.GoNear(Cow, 1f);
        // The same hit makes only the Animal run off at 6, so the cow's copy of that logic is
        // bypassed while the Animal keeps its own.
        Assert.DoesNotContain("the animal runs off", s.Run("hit 10"));
        s.GoNear(animal, 1f);
        Assert.Contains("the animal runs off", s.Run("hit 10", "wait 0.1"));
        Assert.Equal(6f, Agent(animal).speed);
    }

    [Fact]
    public void Killing_HitsFlashAndSpookTheCowAndAKillCancelsTheRampage()
    {
        Session s = new Session("[Spawning]", "Rampage timer = 10");
        s.Run("wait 2");
        s.GoNear(Cow, 20f);
        // 30 damage takes the cow from 120 to 90 and spooks it to 4.2. The CowModel's green
        // channel is dimmed during the flash and back at 1 after 0.5 s.
        s.Run("hit 30", "wait 0.1");
        Renderer model = Cow.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "CowModel");
        Assert.InRange(model.sharedMaterial.color.g, 0.25f, 0.9f);
        Assert.Equal((90, 4.2f), (Health(Cow).healthCurrent, Agent(Cow).speed));
        s.Run("wait 0.5");
        Assert.Equal(1f, model.sharedMaterial.color.g);

        // The remaining 90 kills it. The despawn falls between 2.8 and 3.1 s after death, and once
        // the kill is logged no rampage fires even 10 s later.
        string log = s.Run("hit 90", "wait 0.1");
        Assert.Contains("[Game] Cow died", log);
        Assert.Contains("A cow was slain before the timer ran out. No rampage this level.", log);
        Assert.DoesNotContain("despawned", s.Run("wait 2.8"));
        Assert.Contains("[Game] Cow despawned", s.Run("wait 0.3"));
        Assert.DoesNotContain("RAMPAGE", s.Run("wait 10"));
    }

    [Fact]
    public void Rampage_TheTimerBringsTheSwarmAndTheBannerAndCowsChaseAndHitPlayers()
    {
        Session s = new Session("[Spawning]", "Rampage timer = 10");
        // The cow appears about 1.5 s in and starts the 10 s timer, so there is no banner at 10.9
        // s and one by 11.4 s.
        Assert.Contains("A cow appeared. Kill one within 10s or the cows come.", s.Run("wait 1.5"));
        Assert.DoesNotContain("RAMPAGE", s.Run("wait 9.4"));
        string log = s.Run("wait 0.5", "screen");
        Assert.Contains("RAMPAGE: 4/4 swarm cows spawning for 1 living player(s).", log);
        Assert.Contains("[Screen] label: THE COWS HAVE COME", log);
        Assert.Contains("[Game] the camera shakes (strength 2, 1 s)", log);
        s.Run("wait 1");
        // Five cows: the level cow plus the 4 swarm cows, all chasing at 6.
        Assert.Equal(5, Enemies("Cow").Length);
        Assert.All(Enemies("Cow"), c => Assert.Equal(6f, Agent(c).speed));

        log = s.Run("wait 6", "screen");
        Assert.DoesNotContain("THE COWS HAVE COME", log);
        // s.All is the whole log, so this 25 damage hit may have landed at any time during the
        // chase.
        Assert.Contains("[Game] Player 1 hurt for 25 (Hurt), health 75", s.All);
        log = s.Run("wait 10", "status");
        // With the only player at health 0 no living player is left, and every cow drops back to
        // 1.6.
        Assert.Contains("[Status] Player 1 (you) at (0.0, 0.0), health 0", log);
        Assert.All(Enemies("Cow"), c => Assert.Equal(1.6f, Agent(c).speed));

        // A new level clears the banner, restarts the timer and leaves the cows calm.
        s.Run("level", "wait 0.1", "screen");
        Assert.DoesNotContain("THE COWS HAVE COME", Engine.Drawn);
        Assert.Contains("A cow appeared. Kill one within 10s", s.Run("wait 1.5"));
        Assert.All(Enemies("Cow"), c => Assert.Equal(1.6f, Agent(c).speed));
    }

    [Fact]
    public void Rampage_UnkillableCowsIgnoreHitsOnlyOnceItStarts()
    {
        Session s = new Session("[Spawning]", "Rampage timer = 10", "Rampage cows are unkillable = true");
        s.Run("wait 2");
        EnemyParent cow = Cow;
        s.GoNear(cow, 2f);
        s.Run("hit 20");
        // This hit lands, taking the cow from 120 to 100, because the rampage has not begun. After
        // the debug menu starts it, the same hit leaves 100.
        Assert.Equal(100, Health(cow).healthCurrent);
        s.Run("key F6", "click Start rampage", "hit 20");
        Assert.Equal(100, Health(cow).healthCurrent);
    }

    [Fact]
    public void Swarm_IsClampedTo24AndSpawnsAwayFromPlayersAndOutOfView()
    {
        Session s = new Session("[Spawning]", "Rampage timer = 10", "Swarm cows per player = 10");
        s.Run("players 3", "wait 1.5");
        string log = s.Run("wait 10");
        // 10 per player for 3 players would be 30, so the log shows the clamp to 24.
        Assert.Contains("RAMPAGE: 24/24 swarm cows spawning for 3 living player(s).", log);
        foreach (Match m in Regex.Matches(log, @"Cow spawned at \((\S+), 0.0, (\S+)\)"))
        {
            Vector3 p = new Vector3(float.Parse(m.Groups[1].Value), 0f, float.Parse(m.Groups[2].Value));
            Assert.All(SemiFunc.PlayerGetAll(), player => Assert.True(Vector3.Distance(p, player.transform.position) >= 20f));
            // A spawn counts as in view when z > 0 and |x| ≤ 1.1·z. For example, (2, 0, 5) fails
            // since 2 ≤ 5.5, while (7, 0, 5) or any negative z passes.
            Assert.True(p.z <= 0f || System.Math.Abs(p.x) > 1.1f * p.z, $"{p} is in view");
        }
    }

    [Fact]
    public void NewLevel_ResetsTheKillSoTheTimerRunsAgain()
    {
        Session s = new Session("[Spawning]", "Rampage timer = 10");
        s.Run("wait 2");
        s.GoNear(Cow, 20f);
        // A kill in one level must not block the next: after level, both the appear message and
        // the rampage return.
        s.Run("hit 500", "level", "goto 0 0");
        Assert.Contains("A cow appeared.", s.Run("wait 1.5"));
        Assert.Contains("RAMPAGE", s.Run("wait 10"));
    }

    [Fact]
    public void Stuck_AChasingCowThatCannotMoveIsMovedNearItsTarget()
    {
        // With damage 1 the player stays alive through the wait, so the swarm keeps chasing
        // instead of calming as at health 0.
        Session s = new Session("[Spawning]", "Rampage timer = 10", "[Cow]", "Attack damage = 1");
        s.Run("wait 11.5");
        EnemyParent far = Enemies("Cow").OrderBy(FromPlayer).Last();
        // Disabling the farthest swarm cow's agent leaves it unable to move. Only the stuck
        // handling can then place it 9.5 to 16.5 m away within 8 s.
        Agent(far).enabled = false;
        Assert.True(FromPlayer(far) > 16.5f);
        s.Run("wait 8");
        Assert.InRange(FromPlayer(far), 9.5f, 16.5f);
    }
}
