using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example;

/// <summary>
/// The host's part and no more: loads the plug-in from this program's folder as the loader does,
/// starts a run, steps frames, lets the bot play the local player and reports what a player sees.
/// </summary>
public sealed class Host
{
    public const string BossLevelName = "Level - Alranix Bowser";

    private static BaseUnityPlugin _plugin;
    private readonly bool _print;
    private string _lastLevel;
    private int _lastHealth = -1;
    private int _lastCurrency;
    private bool _bossLevelPlayed;

    /// <summary>Loads the plug-in once per process, its config file in configDirectory.</summary>
    public Host(string configDirectory, bool print)
    {
        _print = print;
        if (_plugin == null)
        {
            Paths.ConfigPath = Path.GetFullPath(configDirectory);
            _plugin = PluginLoader.Load(Path.Combine(AppContext.BaseDirectory, "Alranix.REPO.Bowser.dll")).Single();
        }

        SemiFunc.FocusTextShown += text => Report("[screen] " + text.Replace("\n", " | "));
        SceneManager.sceneLoaded += _ => OnLevelStarted();
    }

    public BaseUnityPlugin Plugin => _plugin;
    public Bot Bot { get; } = new Bot();
    public List<string> Lines { get; } = new List<string>();

    /// <summary>True once a level has begun after the boss level.</summary>
    public bool LevelAfterBossBegun { get; private set; }

    public void StartRun(int seed)
    {
        _bossLevelPlayed = false;
        LevelAfterBossBegun = false;
        _lastCurrency = 0;
        RunManager.StartRun(seed);
    }

    /// <summary>One frame: the bot's input, the game, then what changed for the player.</summary>
    public void Step()
    {
        Bot.Tick();
        Engine.Step();
        PlayerAvatar avatar = PlayerController.instance != null ? PlayerController.instance.playerAvatarScript : null;
        if (avatar != null && avatar.playerHealth.health != _lastHealth)
        {
            _lastHealth = avatar.playerHealth.health;
            Report("[health] " + _lastHealth);
        }

        int currency = SemiFunc.StatGetRunCurrency();
        if (currency != _lastCurrency)
        {
            _lastCurrency = currency;
            Report("[currency] " + currency);
        }
    }

    /// <summary>Steps until the condition holds; false if maxFrames passed first.</summary>
    public bool StepUntil(Func<bool> condition, int maxFrames)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (condition())
            {
                return true;
            }

            Step();
        }

        return condition();
    }

    private void OnLevelStarted()
    {
        _lastLevel = RunManager.instance.levelCurrent.name;
        _lastHealth = -1;
        Report("[level] " + _lastLevel);
        LevelAfterBossBegun |= _bossLevelPlayed;
        _bossLevelPlayed |= _lastLevel == BossLevelName;
    }

    private void Report(string line)
    {
        Lines.Add(line);
        if (_print)
        {
            Console.WriteLine(line);
        }
    }
}
