using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The plug-in as the loader starts it, once per process as in the game, and the game as the
/// example runs it. Each test sets the config file as a user does and starts a new run.
/// </summary>
internal static class Game
{
    public const int Fps = 30;

    private static readonly string ConfigDirectory = Path.Combine(Path.GetTempPath(), "bowser-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly Dictionary<string, string> Sections = new Dictionary<string, string>
    {
        ["ForceBowserLevel"] = "General", ["GraceSeconds"] = "Fight", ["ThrowsToWin"] = "Fight", ["DamageScale"] = "Fight",
        ["GrabWindowSeconds"] = "Fight", ["ExitDelaySeconds"] = "Fight", ["SfxVolume"] = "Audio", ["MusicVolume"] = "Audio",
    };

    public static readonly Host Host = new Host(ConfigDirectory, false);

    /// <summary>The config file as the plug-in wrote it at load.</summary>
    public static readonly string ConfigAtLoad = File.ReadAllText(ConfigPath);

    public static string ConfigPath => Path.Combine(ConfigDirectory, "Alranix.REPO.Bowser.cfg");

    /// <summary>Writes the given settings (the rest at their defaults) and starts a new run.</summary>
    public static void StartRun(int seed = 1, bool bot = true, params (string Key, object Value)[] settings)
    {
        File.WriteAllLines(ConfigPath, settings.GroupBy(s => Sections[s.Key])
            .SelectMany(g => new[] { $"[{g.Key}]" }.Concat(g.Select(s => $"{s.Key} = {Convert.ToString(s.Value, System.Globalization.CultureInfo.InvariantCulture)}"))));
        Host.Plugin.Config.Reload();
        Host.Bot.Enabled = bot;
        Host.Lines.Clear();
        Host.StartRun(seed);
    }

    public static void Until(Func<bool> condition, float maxSeconds = 300f)
    {
        Assert.True(Host.StepUntil(condition, (int)(maxSeconds * Fps)), "timed out");
    }

    public static void Seconds(float seconds) => Host.StepUntil(() => false, (int)(seconds * Fps));

    public static bool Shown(string text) => Host.Lines.Any(l => l.Contains(text));

    public static int LineIndex(string text) => Host.Lines.FindIndex(l => l.Contains(text));

    public static Transform Find(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);

    public static bool OnStage() => Find("Alranix Bowser") != null && LevelGenerator.Instance.Generated && GameDirector.instance.currentState == GameDirector.gameState.Main;
}
