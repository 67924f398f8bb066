// Stand-in for the game's managers, with their part of each flow done plainly. Added for the
// host's part: RunManager.StartRun() starts a run (the kept managers, stats reset, a level load);
// a level load destroys the old scene and builds the level's managers in place of the game's
// scene; SemiFunc.FocusTextShown tells the host of each focus text; PlayerController.Move is the
// player's input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public enum ChangeLevelType
    {
        Normal,
        LevelWin
    }

    public Level levelCurrent;
    private Level levelPrevious;
    public List<Level> levels = new List<Level>();
    public int levelsCompleted;

    private void Awake()
    {
        instance = this;
        foreach (string name in new[] { "Warehouse", "Mine", "Harbour" })
        {
            Level level = ScriptableObject.CreateInstance<Level>();
            level.name = "Level - " + name;
            level.NarrativeName = name;
            levels.Add(level);
        }

        levels.AddRange(REPOLib.Modules.Levels.Registered);
    }

    /// <summary>Starts a new run. The master (or single player) picks and loads the first level;
    /// a client waits for the master's.</summary>
    public static void StartRun(int seed)
    {
        if (instance == null)
        {
            var kept = new GameObject("Run Manager");
            DontDestroyOnLoad(kept);
            kept.AddComponent<PhotonView>().ViewID = 2;
            kept.AddComponent<RunManager>();
            kept.AddComponent<AudioManager>();
            LoadingUI.Create();
            PhotonNetwork.RegisterPrefab("PlayerAvatar", PlayerAvatar.CreateTemplate());
        }

        UnityEngine.Random.InitState(seed);
        StatsManager.runStats.Clear();
        instance.levelsCompleted = 0;
        instance.levelPrevious = null;
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            instance.SetRunLevel();
            instance.Load();
        }
    }

    /// <summary>Picks a level from the list, not the previous one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunLevel()
    {
        List<Level> candidates = levels.Where(l => l != levelPrevious).ToList();
        levelCurrent = candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        if (_completedLevel)
        {
            levelsCompleted++;
        }

        levelPrevious = levelCurrent;
        SetRunLevel();
        Load();
    }

    private void Load()
    {
        if (SemiFunc.IsMultiplayer())
        {
            PhotonNetwork.RemoveBufferedRPCs();
            GetComponent<PhotonView>().RPC("LoadLevelRPC", RpcTarget.AllBuffered, levelCurrent.name);
        }
        else
        {
            LoadLevelRPC(levelCurrent.name);
        }
    }

    private void LoadLevelRPC(string levelName)
    {
        levelCurrent = levels.First(l => l.name == levelName);
        LoadingUI.instance.StartLoading();
        SceneManager.LoadScene("Level");
        BuildLevelScene();
    }

    /// <summary>The level's managers, camera and local player, as the game's scene holds them.</summary>
    private static void BuildLevelScene()
    {
        var levelParent = new GameObject("Level");
        var generatorObject = new GameObject("Level Generator");
        generatorObject.AddComponent<PhotonView>().ViewID = 1;
        generatorObject.AddComponent<NavMeshSurface>();
        generatorObject.AddComponent<LevelGenerator>().LevelParent = levelParent;

        var managers = new GameObject("Managers");
        managers.AddComponent<GameDirector>();
        managers.AddComponent<EnvironmentDirector>();
        managers.AddComponent<PostProcessing>();
        managers.AddComponent<LevelMusic>();
        managers.AddComponent<ConstantMusic>();
        managers.AddComponent<ValuableDirector>();
        managers.AddComponent<RoundDirector>();
        managers.AddComponent<CurrencyUI>();
        var iconLights = new GameObject("Item Icon Lights");
        iconLights.transform.SetParent(managers.transform, false);
        managers.AddComponent<ItemManager>().itemIconLights = iconLights;

        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        var player = new GameObject("Player");
        player.AddComponent<Rigidbody>();
        player.AddComponent<PlayerController>();
        PhotonNetwork.Instantiate("PlayerAvatar", Vector3.zero, Quaternion.identity);
    }
}

public static class StatsManager
{
    public static readonly Dictionary<string, int> runStats = new Dictionary<string, int>();
}

public static class SemiFunc
{
    /// <summary>Raised with each focus text the game shows.</summary>
    public static event Action<string> FocusTextShown;

    /// <summary>The stand-in's run has no shop level.</summary>
    public static bool RunIsShop() => false;

    /// <summary>The stand-in's run has no menu level.</summary>
    public static bool MenuLevel() => false;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    /// <summary>
    /// This only raises FocusTextShown, ignoring the colours and time, and nothing is drawn. The
    /// game's UIFocusText shows the message on screen.
    /// </summary>
    public static void UIFocusText(string message, Color mainColor, Color flashColor, float time = 3f) => FocusTextShown?.Invoke(message);

    public static int StatGetRunCurrency() => Stat("currency");
    public static void StatSetRunCurrency(int value) => StatsManager.runStats["currency"] = value;
    public static int StatGetRunTotalHaul() => Stat("totalHaul");
    public static void StatSetRunTotalHaul(int value) => StatsManager.runStats["totalHaul"] = value;

    private static int Stat(string key) => StatsManager.runStats.TryGetValue(key, out int value) ? value : 0;
}

public sealed class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public enum LevelState
    {
        WaitingForPlayers,
        PathCreated,
        ModuleGeneration,
        WaitingForPosition,
        WaitingForPositionLoad,
        Done
    }

    public Level Level;
    public bool Generated;
    public LevelState State;
    public GameObject LevelParent;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;
    public PhotonView PhotonView;
    private bool AllPlayersReady;
    private bool EnemyReady;
    private int ModulesSpawned;
    private int playerSpawned;

    private void Awake()
    {
        Instance = this;
        PhotonView = GetComponent<PhotonView>();
    }

    private void Start() => StartCoroutine(Generate());

    /// <summary>Players are ready once every player in the room has an avatar in the level.</summary>
    private void Update()
    {
        if (SemiFunc.IsMultiplayer() && !AllPlayersReady && GameDirector.instance.PlayerList.Count(p => p != null) >= PhotonNetwork.PlayerList.Length)
        {
            AllPlayersReady = true;
        }
    }

    /// <summary>The game's generation, plainly: one start room with its spawn points.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Generate()
    {
        yield return new WaitForSeconds(0.2f);
        if (!SemiFunc.IsMultiplayer())
        {
            AllPlayersReady = true;
        }

        while (!AllPlayersReady)
        {
            State = LevelState.WaitingForPlayers;
            yield return new WaitForSeconds(0.1f);
        }

        Level = RunManager.instance.levelCurrent;
        State = LevelState.ModuleGeneration;
        BuildStartRoom();
        ModulesSpawned = 1;
        EnemyReady = true;
        EnvironmentDirector.Instance.Setup();
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            while (!Generated)
            {
                yield return new WaitForSeconds(0.1f);
            }

            yield break;
        }

        NavMeshSetup();
        PlayerSpawn();
        while (playerSpawned < GameDirector.instance.PlayerList.Count)
        {
            State = LevelState.WaitingForPositionLoad;
            yield return new WaitForSeconds(0.1f);
        }

        if (SemiFunc.IsMultiplayer())
        {
            PhotonView.RPC("GenerateDone", RpcTarget.AllBuffered);
        }
        else
        {
            GenerateDone(default);
        }
    }

    private void BuildStartRoom()
    {
        var room = new GameObject("Start Room");
        room.transform.SetParent(LevelParent.transform, false);
        room.AddComponent<Module>();
        room.AddComponent<StartRoom>();
        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.transform.SetParent(room.transform, false);
        floor.transform.localPosition = new Vector3(0f, -0.5f, 0f);
        floor.transform.localScale = new Vector3(24f, 1f, 24f);
        for (int i = 0; i < 4; i++)
        {
            var spawn = new GameObject("Spawn Point");
            spawn.transform.SetParent(room.transform, false);
            spawn.transform.localPosition = new Vector3(i * 1.5f - 2.25f, 0.2f, -8f);
            spawn.AddComponent<SpawnPoint>();
        }

        var point = new GameObject("Level Point");
        point.transform.SetParent(room.transform, false);
        LevelPathPoints.Add(point.AddComponent<LevelPoint>());
    }

    public void NavMeshSetup() => GetComponent<NavMeshSurface>().BuildNavMesh();

    /// <summary>Places every player, local and remote, on a spawn point.</summary>
    public void PlayerSpawn()
    {
        SpawnPoint[] points = FindObjectsOfType<SpawnPoint>();
        List<PlayerAvatar> players = GameDirector.instance.PlayerList;
        for (int i = 0; i < players.Count; i++)
        {
            Transform point = points[i % points.Length].transform;
            players[i].Spawn(point.position, point.rotation);
        }
    }

    internal void PlayerSpawned() => playerSpawned++;

    private void GenerateDone(PhotonMessageInfo _info)
    {
        Generated = true;
        State = LevelState.Done;
    }
}

public sealed class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public enum gameState
    {
        Load,
        Main
    }

    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake;
    public CameraShake CameraImpact;

    private void Awake()
    {
        instance = this;
        CameraShake = gameObject.AddComponent<CameraShake>();
        CameraImpact = gameObject.AddComponent<CameraShake>();
    }

    /// <summary>Once the level is generated the loading screen plays out, then the game is on.</summary>
    private IEnumerator Start()
    {
        while (!LevelGenerator.Instance.Generated)
        {
            yield return null;
        }

        LoadingUI.instance.LevelAnimationStart();
        while (!LoadingUI.instance.AnimationCompleted)
        {
            yield return null;
        }

        currentState = gameState.Main;
    }
}

public sealed class CameraShake : MonoBehaviour
{
    /// <summary>
    /// The body is empty in this stub, so nothing shakes. In the game this call shakes the camera
    /// more strongly the nearer the player is to the position.
    /// </summary>
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
    }
}

public sealed class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector Instance;

    private bool SetupDone;
    private Camera MainCamera;
    private Color AmbientColor, AmbientColorNew, AmbientColorPrevious;
    private Color AmbientColorAdaptation, AmbientColorAdaptationNew, AmbientColorAdaptationPrevious;
    private float DarkAdaptationLerp;
    private Color FogColor, FogColorNew, FogColorPrevious;
    private float FogStartDistance, FogStartDistanceNew, FogStartDistancePrevious;
    private float FogEndDistance, FogEndDistanceNew, FogEndDistancePrevious;

    private void Awake() => Instance = this;

    /// <summary>Fog and ambient light from the generated level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        Level level = LevelGenerator.Instance.Level;
        MainCamera = Camera.main;
        FogColor = FogColorNew = FogColorPrevious = level.FogColor;
        FogStartDistance = FogStartDistanceNew = FogStartDistancePrevious = level.FogStartDistance;
        FogEndDistance = FogEndDistanceNew = FogEndDistancePrevious = level.FogEndDistance;
        AmbientColor = AmbientColorNew = AmbientColorPrevious = level.AmbientColor;
        AmbientColorAdaptation = AmbientColorAdaptationNew = AmbientColorAdaptationPrevious = level.AmbientColorAdaptation;
        RenderSettings.fog = true;
        RenderSettings.fogColor = FogColor;
        RenderSettings.fogStartDistance = FogStartDistance;
        RenderSettings.fogEndDistance = FogEndDistance;
        RenderSettings.ambientLight = AmbientColor;
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
        SetupDone = true;
    }
}

public sealed class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;

    private void Awake() => Instance = this;

    public void Setup()
    {
    }
}

public sealed class LevelMusic : MonoBehaviour
{
    public static LevelMusic instance;

    private void Awake() => instance = this;

    public void Setup()
    {
    }
}

public sealed class ConstantMusic : MonoBehaviour
{
    public static ConstantMusic instance;

    private void Awake() => instance = this;

    public void Setup()
    {
    }
}

public sealed class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;

    private bool setupComplete;
    private bool valuablesSpawned;

    private void Awake() => instance = this;
}

public sealed class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    private int extractionPoints = 3;
    private int extractionPointsCompleted;
    private List<GameObject> extractionPointList = new List<GameObject>();

    private void Awake() => instance = this;
}

public sealed class CurrencyUI : MonoBehaviour
{
    public static CurrencyUI instance;

    private void Awake() => instance = this;

    public void FetchCurrency()
    {
    }
}

public sealed class AudioManager : MonoBehaviour
{
    public static AudioManager instance;

    public AudioMixerGroup SoundMasterGroup;
    public AudioMixerGroup MusicMasterGroup;

    private void Awake()
    {
        instance = this;
        SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
        MusicMasterGroup = new AudioMixerGroup { name = "Music Master" };
    }
}

public sealed class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;

    public TextMeshProUGUI levelNumberText;
    public TextMeshProUGUI levelNameText;
    private bool levelAnimationCompleted;

    internal bool AnimationCompleted => levelAnimationCompleted;

    private void Awake() => instance = this;

    internal static void Create()
    {
        var go = new GameObject("Loading UI");
        DontDestroyOnLoad(go);
        var ui = go.AddComponent<LoadingUI>();
        ui.levelNumberText = Text(go, "Level Number");
        ui.levelNameText = Text(go, "Level Name");
    }

    private static TextMeshProUGUI Text(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>().SetParent(parent.transform, false);
        return go.AddComponent<TextMeshProUGUI>();
    }

    internal void StartLoading()
    {
        gameObject.SetActive(true);
        levelAnimationCompleted = false;
    }

    /// <summary>Shows the level's number and name, then hides the loading screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelAnimationStart()
    {
        levelNumberText.text = "LEVEL " + (RunManager.instance.levelsCompleted + 1);
        levelNameText.text = LevelGenerator.Instance.Level.NarrativeName;
        StartCoroutine(LevelAnimation());
    }

    private IEnumerator LevelAnimation()
    {
        yield return new WaitForSeconds(1.5f);
        levelAnimationCompleted = true;
        gameObject.SetActive(false);
    }
}

public sealed class ItemManager : MonoBehaviour
{
    public static ItemManager instance;

    public GameObject itemIconLights;
    public List<ItemAttributes> spawnedItems = new List<ItemAttributes>();

    private void Awake() => instance = this;

    private void Start() => StartCoroutine(TurnOffIconLights());

    /// <summary>Once the level is generated and every item has its icon, the icon lights go off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator TurnOffIconLights()
    {
        while (!LevelGenerator.Instance.Generated || spawnedItems.Any(item => !item.HasIcon))
        {
            yield return new WaitForSeconds(0.2f);
        }

        itemIconLights.SetActive(false);
    }
}

public sealed class ItemAttributes : MonoBehaviour
{
    private bool hasIcon;

    internal bool HasIcon => hasIcon;
}
