/*
 * Starts the plug-in and gives the rest of the code static access to its logger, folder, settings
 * and registered boss level. Awake sets these in order: the logger, the folder, the settings and
 * the level come first, then the patches, the audio loading and the tail prefab run. Boss traffic
 * leaves through RaiseBossState and RaiseBossAction as Photon events sent only to the other
 * players. It comes back through OnEvent, which EnsurePhotonHooked subscribes once and which hands
 * each event to the live BowserRuntime.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace Alranix.REPO.Bowser;

/// <summary>
/// The plug-in's start: binds the settings, registers the boss level and the tail, applies the
/// patches, loads the sounds, and carries the boss's network events between the clients.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(REPOLib.Dependency.Guid)]
public sealed class AlranixBowserPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "Alranix.REPO.Bowser";
    public const string PluginName = "Alranix Bowser";
    public const string PluginVersion = "1.0.0";

    /// <summary>The plug-in's own Photon event codes: boss state (unreliable) and actions (reliable).</summary>
    private const byte BossStateEventCode = 171;
    /// <summary>
    /// OnEvent sorts incoming events only by these two codes, so every other event code in the room
    /// passes it by untouched.
    /// </summary>
    private const byte BossActionEventCode = 172;

    /// <summary>
    /// Set on the first EnsurePhotonHooked call and never cleared, so OnEvent is added to
    /// EventReceived at most once, however often the hook is requested.
    /// </summary>
    private static bool _photonHooked;

    /// <summary>
    /// All four properties are assigned only in Awake, so they read null until the plug-in's Awake
    /// has run.
    /// </summary>
    internal static BowserSettings Settings { get; private set; }
    internal static Level BowserLevel { get; private set; }
    internal static string PluginDirectory { get; private set; }
    internal static ManualLogSource Log { get; private set; }

    private void Awake()
    {
        Log = Logger;
        // Info.Location is the plug-in's assembly file, so PluginDirectory is the folder that file
        // was loaded from.
        PluginDirectory = Path.GetDirectoryName(Info.Location);
        Settings = new BowserSettings(Config);
        // The registered level is kept so that IsBowserLevel can recognise it later by comparison.
        BowserLevel = BowserLevelRegistry.RegisterLevel();
        // PatchAll applies every Harmony patch class found in this assembly, after Settings and
        // BowserLevel are already set.
        new Harmony(PluginGuid).PatchAll(typeof(AlranixBowserPlugin).Assembly);
        // The loader keeps this object across loads, so it can run the sound loading.
        BowserAudio.Initialize(PluginDirectory, this, Log);
        BowserTail.RegisterPrefab();
        Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
    }

    internal static bool IsBowserLevel(Level level)
    {
        // The null check comes first, so a null level is never reported as the boss level, even
        // while BowserLevel itself is still null.
        return level != null && level == BowserLevel;
    }

    internal static void RaiseBossState(object[] data)
    {
        // Boss state goes out unreliably, so a lost packet is never resent. Actions use reliable
        // sending, so they are resent until delivered.
        Raise(BossStateEventCode, data, SendOptions.SendUnreliable);
    }

    internal static void RaiseBossAction(object[] data)
    {
        Raise(BossActionEventCode, data, SendOptions.SendReliable);
    }

    /// <summary>Nothing is sent outside a room.</summary>
    private static void Raise(byte code, object[] data, SendOptions sendOptions)
    {
        if (!PhotonNetwork.InRoom)
        {
            return;
        }

        // Receivers is Others, so the sender never gets its own event back. Whatever it raises
        // must already have been applied on its own side.
        PhotonNetwork.RaiseEvent(code, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, sendOptions);
    }

    internal static void EnsurePhotonHooked()
    {
        // Until this has run once, incoming boss events are not received at all and are simply
        // lost.
        if (_photonHooked)
        {
            return;
        }

        _photonHooked = true;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    private static void OnEvent(EventData photonEvent)
    {
        // An event is dropped when no BowserRuntime instance is live or when its payload is not an
        // object array. A state array is passed on with no length check.
        if (BowserRuntime.Instance == null || photonEvent.CustomData is not object[] data)
        {
            return;
        }

        if (photonEvent.Code == BossStateEventCode)
        {
            BowserRuntime.Instance.ReceiveBossState(data);
        }
        else if (photonEvent.Code == BossActionEventCode && data.Length > 0 && data[0] is byte)
        {
            // An action is forwarded only when its array is non-empty and starts with a byte. That
            // byte is passed separately and also stays at index 0 of the data passed along with
            // it.
            BowserRuntime.Instance.ReceiveBossAction((byte)data[0], data);
        }
    }

    /// <summary>The settings, each bound in the plug-in's config file.</summary>
    internal sealed class BowserSettings
    {
        public readonly ConfigEntry<bool> ForceBowserLevel;
        public readonly ConfigEntry<float> GraceSeconds;
        public readonly ConfigEntry<int> ThrowsToWin;
        public readonly ConfigEntry<float> DamageScale;
        public readonly ConfigEntry<float> GrabWindowSeconds;
        public readonly ConfigEntry<float> SfxVolume;
        public readonly ConfigEntry<float> MusicVolume;
        public readonly ConfigEntry<float> ExitDelaySeconds;

        /// <summary>
        /// Each Bind takes any value already in the config file under its section and key, so the
        /// defaults here apply only where the file has none.
        /// </summary>
        public BowserSettings(ConfigFile config)
        {
            ForceBowserLevel = config.Bind("General", "ForceBowserLevel", false, "Replace every level the game picks with the boss level.");
            GraceSeconds = config.Bind("Fight", "GraceSeconds", 10f, "Seconds between the warning and the boss's drop.");
            ThrowsToWin = config.Bind("Fight", "ThrowsToWin", 3, "Throws into the lava that defeat the boss.");
            DamageScale = config.Bind("Fight", "DamageScale", 1f, "Multiplier on the damage the boss deals.");
            GrabWindowSeconds = config.Bind("Fight", "GrabWindowSeconds", 6f, "Seconds the tail can be grabbed after an attack.");
            ExitDelaySeconds = config.Bind("Fight", "ExitDelaySeconds", 5f, "Seconds from the star's pickup to the next level (at least 2).");
            SfxVolume = config.Bind("Audio", "SfxVolume", 0.85f, "Volume of the boss's sound effects.");
            MusicVolume = config.Bind("Audio", "MusicVolume", 0.25f, "Volume of the boss music.");
        }
    }
}
