// Stand-in for the game's level data and level parts: Level, LevelValuables, the module, start
// room, room volume, spawn and level points. Fields that the plug-in reaches by name keep those
// names and types.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class PrefabRef
{
}

public sealed class LevelAmbience : ScriptableObject
{
}

public sealed class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny;
    public List<PrefabRef> small;
    public List<PrefabRef> medium;
    public List<PrefabRef> big;
    public List<PrefabRef> wide;
    public List<PrefabRef> tall;
    public List<PrefabRef> veryTall;
}

public sealed class Level : ScriptableObject
{
    public string NarrativeName = "";
    public int ModuleAmount = 6;
    public int PassageMaxAmount = 2;
    public bool HasEnemies = true;
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
    public List<LevelAmbience> AmbiencePresets = new List<LevelAmbience>();
    public Color FogColor = new Color(0.2f, 0.2f, 0.25f);
    public float FogStartDistance = 5f;
    public float FogEndDistance = 40f;
    public Color AmbientColor = new Color(0.3f, 0.3f, 0.35f);
    public Color AmbientColorAdaptation = new Color(0.1f, 0.1f, 0.12f);
    public float ColorTemperature;
    public Color ColorFilter = Color.white;
    public float BloomIntensity = 1f;
    public float BloomThreshold = 1f;
    public Color VignetteColor;
    public float VignetteIntensity = 0.3f;
    public float VignetteSmoothness = 0.5f;
    public string DiscordIcon = "";
    public Sprite LoadingGraphic01;
    public Sprite LoadingGraphic02;
    public Sprite LoadingGraphic03;
    public GameObject ConnectObject;
    public GameObject BlockObject;
}

public sealed class Module : MonoBehaviour
{
    private bool SetupDone;
    private bool StartRoom;
    private int GridX;
    private int GridY;

    private void SetAllChecklist()
    {
    }
}

public sealed class StartRoom : MonoBehaviour
{
}

public sealed class RoomVolume : MonoBehaviour
{
}

public sealed class SpawnPoint : MonoBehaviour
{
}

public sealed class LevelPoint : MonoBehaviour
{
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();
    public RoomVolume Room;
    public bool Truck;
    public bool ModuleConnect;
    private bool inStartRoom;

    private void Start() => StartCoroutine(NavMeshCheck());

    /// <summary>Waits for the level to be generated, then checks the point once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator NavMeshCheck()
    {
        while (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            yield return new WaitForSeconds(0.1f);
        }

        NavMeshChecked = true;
    }

    /// <summary>Set when the check ran to its end after generation.</summary>
    public bool NavMeshChecked { get; private set; }
}
