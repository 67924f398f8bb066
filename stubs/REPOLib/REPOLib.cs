// Stand-in for REPOLib, the game's modding library: Levels.RegisterLevel puts a content's level
// into the game's level list (now, or when the run manager wakes); NetworkPrefabs registers a
// prefab by id and spawns it: offline a plain instance, in a room one on every client.
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib
{
    public static class Dependency
    {
        /// <summary>The loader's id of this library, for a plug-in's dependency.</summary>
        public const string Guid = "REPOLib";
    }
}

namespace REPOLib.Objects.Sdk
{
    public sealed class LevelContent : ScriptableObject
    {
        private Level _level;
        private List<GameObject> _startRooms;
        private List<GameObject> _modulesNormal1;
        private List<GameObject> _modulesNormal2;
        private List<GameObject> _modulesNormal3;
        private List<GameObject> _modulesPassage1;
        private List<GameObject> _modulesPassage2;
        private List<GameObject> _modulesPassage3;
        private List<GameObject> _modulesDeadEnd1;
        private List<GameObject> _modulesDeadEnd2;
        private List<GameObject> _modulesDeadEnd3;
        private List<GameObject> _modulesExtraction1;
        private List<GameObject> _modulesExtraction2;
        private List<GameObject> _modulesExtraction3;
        private GameObject _connectObject;
        private GameObject _blockObject;

        public Level Level => _level;
    }
}

namespace REPOLib.Modules
{
    public static class Levels
    {
        internal static readonly List<Level> Registered = new List<Level>();

        public static void RegisterLevel(LevelContent levelContent)
        {
            Registered.Add(levelContent.Level);
            if (RunManager.instance != null)
            {
                RunManager.instance.levels.Add(levelContent.Level);
            }
        }
    }

    public static class NetworkPrefabs
    {
        public static void RegisterNetworkPrefab(string prefabId, GameObject prefab) => PhotonNetwork.RegisterPrefab(prefabId, prefab);

        public static GameObject SpawnNetworkPrefab(string prefabId, Vector3 position, Quaternion rotation) => PhotonNetwork.InstantiateRoomObject(prefabId, position, rotation);
    }
}
