/*
 * Stage tests that start a run with named setting overrides, advance game time, then check lava
 * damage and respawn, music and effect volumes, and the removal of boss objects and sounds when
 * leaving the level. Each assertion depends on the time advanced just before it.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

public class StageTests
{
    /// <summary>
    /// Returns the AudioSource on the object found by that scene name.
    /// </summary>
    private static AudioSource Source(string name) => Game.Find(name).GetComponent<AudioSource>();

    [Fact]
    public void LavaHurtsAtMostEveryFewTenthsAndRespawnsWhileEnergyStaysFull()
    {
        Game.StartRun(1, false, ("ForceBowserLevel", true));
        Game.Until(Game.OnStage);
        PlayerController player = PlayerController.instance;
        PlayerHealth health = player.playerAvatarScript.playerHealth;

        // Energy is emptied first so the later check against EnergyStart shows that touching lava
        // refills it.
        player.EnergyCurrent = 0f;
        player.transform.position = new Vector3(20f, -3f, 0f);
        Game.Seconds(0.05f);
        Assert.Equal(85, health.health);
        Assert.Equal(player.EnergyStart, player.EnergyCurrent);
        Assert.Contains(Object.FindObjectsOfType<SpawnPoint>(), s => Vector3.Distance(s.transform.position + Vector3.up * 0.5f, player.transform.position) < 0.6f);

        // A second dip only 0.05 seconds later leaves health at 85, so damage is rate limited, yet
        // y above -1 shows the player still respawned.
        player.transform.position = new Vector3(20f, -3f, 0f);
        Game.Seconds(0.05f);
        Assert.Equal(85, health.health);
        Assert.True(player.transform.position.y > -1f);

        // After 0.6 more seconds the next dip costs another 15, taking health from 85 to 70.
        Game.Seconds(0.6f);
        player.transform.position = new Vector3(20f, -3f, 0f);
        Game.Seconds(0.05f);
        Assert.Equal(70, health.health);
    }

    [Fact]
    public void MusicAndEffectsPlayAtTheirVolumesDuringTheStage()
    {
        Game.StartRun(1, true, ("ForceBowserLevel", true), ("GraceSeconds", 1f), ("ThrowsToWin", 1), ("MusicVolume", 0.4f), ("SfxVolume", 0.5f));
        Game.Until(Game.OnStage);
        Game.Seconds(0.1f);
        AudioSource music = Source("PrivaLor Music");
        Assert.True(music.isPlaying && music.loop);
        Assert.Equal("bowser_music", music.clip.name);
        Assert.Equal(0.4f, music.volume);

        Game.Until(() => Game.Shown("BOWSER GOES DOWN!"));
        Assert.Contains(Source("PrivaLor SFX").OneShots, s => s.Clip.name == "bowser_throw" && s.Volume == 0.5f);
    }

    [Fact]
    public void LeavingTheLevelTakesTheBossMissilesStarAndMusicAway()
    {
        Game.StartRun(1, true, ("ForceBowserLevel", true), ("GraceSeconds", 1f), ("ThrowsToWin", 1));
        Game.Until(() => Game.Find("Bowser Fireball") != null);
        // Starting another run while a projectile exists must remove the boss, its projectiles and
        // both looping sounds.
        Game.StartRun(2, true);
        Game.Seconds(0.05f);
        Assert.Null(Game.Find("Alranix Bowser"));
        Assert.Null(Game.Find("Bowser Fireball"));
        Assert.False(Source("PrivaLor Music").isPlaying);
        Assert.False(Source("PrivaLor Loop SFX").isPlaying);

        Game.StartRun(1, true, ("ForceBowserLevel", true), ("GraceSeconds", 1f), ("ThrowsToWin", 1));
        Game.Until(() => Game.Find("PrivaLor Star") != null);
        // Changing level after the star appears must also remove the star, any grabbable tail
        // pieces and the music.
        RunManager.instance.ChangeLevel(false, false);
        Game.Seconds(0.05f);
        Assert.Null(Game.Find("PrivaLor Star"));
        Assert.DoesNotContain(Object.FindObjectsOfType<PhysGrabObject>(), g => g.name.StartsWith("Alranix Bowser Tail"));
        Assert.False(Source("PrivaLor Music").isPlaying);
    }
}
