/*
 * Plays the boss fight in-process through the Game helpers: StartRun sets a seed and settings,
 * Until steps the game until a condition holds, and Shown and LineIndex check the texts put on
 * screen. Each test instance subscribes to SemiFunc.FocusTextShown and keeps the game time at
 * which each text's first line appeared, so that gaps between screens can be measured. The tests
 * cover the order of the phases, damage scaling, the tail's grab window and the star payout.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests;

public class FightTests
{
    /// <summary>
    /// Keyed by the first line of each focus text, so a text shown again overwrites the earlier
    /// time.
    /// </summary>
    private readonly Dictionary<string, float> _shownAt = new Dictionary<string, float>();

    public FightTests()
    {
        SemiFunc.FocusTextShown += text => _shownAt[text.Split('\n')[0]] = Time.time;
    }

    /// <summary>
    /// First throws if no tail grab object exists yet, so call this only after the fight screen is
    /// up.
    /// </summary>
    private static Transform Tail() => Object.FindObjectsOfType<PhysGrabObject>().First(g => g.name.StartsWith("Alranix Bowser Tail")).transform;

    private static bool Glowing() => Game.Find("Alranix Bowser Tail Glow") != null;

    /// <summary>
    /// Moving both the controller and the avatar to the tail's x and z at height 0 puts the player
    /// within reach, so a refused grab comes from the fight rules rather than from distance.
    /// </summary>
    private static bool GrabFromBeside(Transform tail)
    {
        Vector3 beside = new Vector3(tail.position.x, 0f, tail.position.z);
        PlayerController.instance.transform.position = beside;
        PlayerAvatar avatar = PlayerController.instance.playerAvatarScript;
        avatar.transform.position = beside;
        return avatar.physGrabber.Grab(tail.GetComponent<PhysGrabObject>());
    }

    [Fact]
    public void FightRunsFromTheDropThroughThreePhasesToHisDeath()
    {
        Game.StartRun(1, true, ("ForceBowserLevel", true), ("GraceSeconds", 3f));
        bool lavaRain = false;
        // The |= sits left of the && so that it runs on every step. Bombs can vanish before the
        // star shows, so the flag keeps true once any bomb has been seen.
        Game.Until(() => (lavaRain |= Game.Find("Bowser Lava Bomb") != null) && Game.Shown("A POWER STAR!"));

        string[] order = { "SOMETHING BIG IS COMING...", "BOWSER | Dodge", "BOWSER GOES DOWN! 1 / 3", "BOWSER RETURNS ANGRIER!", "BOWSER GOES DOWN! 2 / 3", "BOWSER IS FURIOUS!", "BOWSER GOES DOWN! 3 / 3", "A POWER STAR!" };
        // The indexes equal their sorted copy only when the texts came in this order; the next
        // line separately rules out a missing text, which gives -1.
        Assert.Equal(order.Select(Game.LineIndex).OrderBy(i => i), order.Select(Game.LineIndex));
        Assert.DoesNotContain(-1, order.Select(Game.LineIndex));
        // GraceSeconds of 3 should separate the warning from the first BOWSER screen, compared to
        // one decimal place.
        Assert.Equal(3f, _shownAt["BOWSER"] - _shownAt["SOMETHING BIG IS COMING..."], 1);
        Assert.True(lavaRain);
    }

    [Fact]
    public void AttacksHurtAStandingPlayerScaledByDamageScale()
    {
        Game.StartRun(1, false, ("ForceBowserLevel", true), ("GraceSeconds", 1f), ("DamageScale", 0.5f));
        PlayerHealth health = null;
        // ??= keeps polling until the avatar and its health exist. Health starts at 100, so the
        // first hit ends the wait; 18 × 0.5 = 9 gives 91.
        Game.Until(() => (health ??= PlayerController.instance.playerAvatarScript?.playerHealth) != null && health.health < 100, 60f);

        // A fireball, the first attack to land in this run, deals 18, halved.
        Assert.Equal(91, health.health);
    }

    [Fact]
    public void TailCanBeGrabbedOnlyInAWindowOfGrabWindowSeconds()
    {
        Game.StartRun(1, false, ("ForceBowserLevel", true), ("GraceSeconds", 1f), ("GrabWindowSeconds", 4f), ("DamageScale", 0.1f));
        Game.Until(() => Game.Shown("BOWSER |"), 60f);
        // 4.5 s after the fight screen the tail rests 0.35 above Tail4, and the grab is refused
        // even though it is within PhysGrabber.Range of the player's hold point 1.5 up.
        Game.Seconds(4.5f);
        Transform tail = Tail();
        Assert.True(Vector3.Distance(Game.Find("Tail4").position + Vector3.up * 0.35f, tail.position) < 0.1f);
        Assert.False(GrabFromBeside(tail));
        Assert.True(Vector3.Distance(tail.position, PlayerController.instance.transform.position + Vector3.up * 1.5f) < PhysGrabber.Range);

        Game.Until(Glowing, 60f);
        float opened = Time.time;
        Game.Until(() => !Glowing(), 10f);
        // The first window of this run follows his jump, which gives 0.75 of the setting.
        Assert.Equal(3f, Time.time - opened, 1);
        Assert.False(Game.Shown("BOWSER GOES DOWN!"));

        Game.Until(Glowing, 60f);
        // Half a second into the next glow lies inside the window, so the grab succeeds and counts
        // the first throw.
        Game.Seconds(0.5f);
        Assert.True(GrabFromBeside(Tail()));
        Game.Until(() => Game.Shown("BOWSER GOES DOWN! 1 / 3"), 5f);
    }

    [Fact]
    public void StarSettlesThenPaysTheTeamAndTheLevelChangesAfterTheDelay()
    {
        float levelStarted = 0f;
        // Records the game time of each scene load, so after the run it holds the time the next
        // level began.
        SceneManager.sceneLoaded += _ => levelStarted = Time.time;
        // ExitDelaySeconds of 0.5 is raised to the 2 s floor checked below; ThrowsToWin of 1 ends
        // the fight after one throw.
        Game.StartRun(1, true, ("ForceBowserLevel", true), ("GraceSeconds", 1f), ("ThrowsToWin", 1), ("ExitDelaySeconds", 0.5f));
        Game.Until(() => Game.Host.LevelAfterBossBegun);

        Assert.True(Game.LineIndex("BOWSER GOES DOWN! 1 / 1") < Game.LineIndex("A POWER STAR!"));
        // At least 4.3 s must pass between the star appearing and it being collected.
        Assert.True(_shownAt["STAR GET!"] - _shownAt["A POWER STAR!"] >= 4.3f);
        // The reward is the number between "$" and "K" in the host's STAR GET line, and it must
        // match both run stats and the logged currency line.
        int reward = int.Parse(Regex.Match(Game.Host.Lines.First(l => l.Contains("STAR GET!")), @"\$(\d+)K").Groups[1].Value);
        Assert.InRange(reward, 55, 70);
        Assert.Equal(reward, SemiFunc.StatGetRunCurrency());
        Assert.Equal(reward, SemiFunc.StatGetRunTotalHaul());
        Assert.Contains("[currency] " + reward, Game.Host.Lines);
        // The delay is never below 2 s.
        Assert.Equal(2f, levelStarted - _shownAt["STAR GET!"], 1);
    }
}
