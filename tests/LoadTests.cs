/*
 * Checks what loading the plugin leaves in place. The config written at load holds the defaults,
 * the boss level is registered among the run's levels, and Harmony has patched the six game
 * methods it hooks. A second test shows that ForceBowserLevel makes every SetRunLevel pick the
 * boss level and that turning it off gives the game's own picks back.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void LoaderStartsPluginWithSettingsLevelAndPatches()
    {
        // The config text as written when the plugin loaded; each line below is a default value.
        string config = Game.ConfigAtLoad;
        foreach (string line in new[]
        {
            "ForceBowserLevel = false", "GraceSeconds = 10", "ThrowsToWin = 3", "DamageScale = 1",
            "GrabWindowSeconds = 6", "SfxVolume = 0.85", "MusicVolume = 0.25", "ExitDelaySeconds = 5",
        })
        {
            Assert.Contains(line, config);
        }

        Game.StartRun();
        Assert.Contains(RunManager.instance.levels, l => l.name == "Level - Alranix Bowser" && l.NarrativeName == "Alranix - Bowser");
        // Each method must appear among Harmony's patched methods; the two given by string are
        // private.
        MethodBase[] patched =
        {
            AccessTools.Method(typeof(RunManager), nameof(RunManager.SetRunLevel)),
            AccessTools.Method(typeof(LevelGenerator), nameof(LevelGenerator.Generate)),
            AccessTools.Method(typeof(LevelPoint), "NavMeshCheck"),
            AccessTools.Method(typeof(EnvironmentDirector), nameof(EnvironmentDirector.Setup)),
            AccessTools.Method(typeof(LoadingUI), nameof(LoadingUI.LevelAnimationStart)),
            AccessTools.Method(typeof(ItemManager), "TurnOffIconLights"),
        };
        Assert.All(patched, m => Assert.Contains(m, Harmony.GetAllPatchedMethods()));
    }

    [Fact]
    public void ForcedLevelReplacesTheGamesPickOnlyWhenOn()
    {
        Game.StartRun(1, true, ("ForceBowserLevel", true));
        Assert.Equal("Level - Alranix Bowser", RunManager.instance.levelCurrent.name);
        // Repeated picks must keep the boss level while forcing is on.
        for (int i = 0; i < 5; i++)
        {
            RunManager.instance.SetRunLevel();
            Assert.Equal("Level - Alranix Bowser", RunManager.instance.levelCurrent.name);
        }

        Game.StartRun(1, true, ("ForceBowserLevel", false));
        // Eight picks with forcing off; at least one must differ, which allows the random pick to
        // land on the boss level sometimes.
        var picks = Enumerable.Range(0, 8).Select(_ =>
        {
            RunManager.instance.SetRunLevel();
            return RunManager.instance.levelCurrent.name;
        }).ToList();
        Assert.Contains(picks, p => p != "Level - Alranix Bowser");
    }
}
