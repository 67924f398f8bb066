// Stand-in for Photon PUN and its realtime client. Offline (single player) by default. Added for
// the host's part: a plain local room over TCP on 127.0.0.1, HostLocalRoom(port) making this
// process the master client and JoinLocalRoom(port) joining it. The master relays every message;
// RaiseEvent, PhotonView.RPC (buffered RPCs reach later joiners), Instantiate of registered
// prefabs (RegisterPrefab) and the owner's transform of instantiated objects cross it, dispatched
// once a frame by a kept PhotonHandler.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code { get; internal set; }
        public object CustomData { get; internal set; }
    }

    /// <summary>Every message crosses the local room's TCP stream, so both send the same way.</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
        public static readonly SendOptions SendUnreliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte
    {
        Others
    }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }

    /// <summary>
    /// Player carries no data in this stub, unlike PUN's Player, which has an ActorNumber, a
    /// NickName and custom properties; PlayerList only gives one empty Player per actor.
    /// </summary>
    public sealed class Player
    {
    }

    public sealed class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        internal void Raise(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        AllBuffered
    }

    /// <summary>
    /// This is empty in this stub, so an RPC method that takes it gets no sender, view or
    /// timestamp, unlike PUN, which fills these in.
    /// </summary>
    public struct PhotonMessageInfo
    {
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }

        /// <summary>The owner's actor number; 0 for a scene or room object, which the master owns.</summary>
        public int OwnerActorNr { get; set; }

        public List<Component> ObservedComponents { get; set; } = new List<Component>();

        internal bool Instantiated;
        [NonCopied] internal Vector3 SentPosition = new Vector3(float.NaN, 0f, 0f);

        public bool IsMine => !PhotonNetwork.InRoom || (OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalActor);

        /// <summary>Runs the named method on this object's behaviours here and, in a room, on every
        /// other client's view with the same id; buffered, it also reaches later joiners.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.Send(new object[] { PhotonNetwork.KindRpc, ViewID, methodName, parameters }, target == RpcTarget.AllBuffered);
            }

            Invoke(methodName, parameters);
        }

        internal void Invoke(string methodName, object[] parameters)
        {
            foreach (MonoBehaviour behaviour in GetComponents())
            {
                foreach (MethodInfo method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    ParameterInfo[] declared = method.GetParameters();
                    bool withInfo = declared.Length == parameters.Length + 1 && declared[declared.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                    // Any method with this name and a matching parameter count is called, whether
                    // or not it has the [PunRPC] attribute, unlike PUN, which only calls methods
                    // that have it.
                    if (method.Name != methodName || (declared.Length != parameters.Length && !withInfo))
                    {
                        continue;
                    }

                    object[] args = withInfo ? parameters.Concat(new object[] { new PhotonMessageInfo() }).ToArray() : parameters;
                    method.Invoke(behaviour, args);
                    return;
                }
            }

            Debug.LogWarning($"PhotonView {ViewID}: no method {methodName}");
        }

        private IEnumerable<MonoBehaviour> GetComponents() => gameObject.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.gameObject == gameObject);
    }

    public static class PhotonNetwork
    {
        internal const byte KindEvent = 1, KindRpc = 2, KindInstantiate = 3, KindSync = 4, KindWelcome = 5, KindPlayers = 6;

        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static readonly ConcurrentQueue<(Connection From, object[] Message, bool Buffered)> Inbox = new ConcurrentQueue<(Connection, object[], bool)>();
        private static readonly List<Connection> Clients = new List<Connection>();
        private static readonly List<object[]> Buffered = new List<object[]>();
        private static Connection _server;
        private static TcpListener _listener;
        private static int _nextViewId = 1;
        private static int[] _actors = new int[0];

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static bool InRoom { get; private set; }
        public static bool IsMasterClient => !InRoom || LocalActor == 1;
        public static Player[] PlayerList => InRoom ? _actors.Select(a => new Player()).ToArray() : new[] { new Player() };
        internal static int LocalActor { get; private set; } = 1;

        /// <summary>Makes this process the master client of a room on 127.0.0.1:port.</summary>
        public static void HostLocalRoom(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            LocalActor = 1;
            _actors = new[] { 1 };
            InRoom = true;
            EnsureHandler();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>Joins the room on 127.0.0.1:port; returns once the master has welcomed it.</summary>
        public static void JoinLocalRoom(int port)
        {
            TcpClient tcp;
            for (int attempt = 0; ; attempt++)
            {
                tcp = new TcpClient();
                try
                {
                    tcp.Connect(IPAddress.Loopback, port);
                    break;
                }
                catch (SocketException) when (attempt < 100)
                {
                    tcp.Dispose();
                    Thread.Sleep(100);
                }
            }

            _server = new Connection(tcp, 1);
            object[] welcome = _server.Read();
            LocalActor = (int)welcome[2];
            _actors = (int[])welcome[3];
            InRoom = true;
            EnsureHandler();
            _server.StartReading();
        }

        /// <summary>The prefab that Instantiate makes under this id, on every client.</summary>
        public static void RegisterPrefab(string prefabId, GameObject prefab) => Prefabs[prefabId] = prefab;

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation) => Spawn(prefabName, position, rotation, LocalActor);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation) => Spawn(prefabName, position, rotation, 0);

        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, int owner)
        {
            int viewId = LocalActor * 100000 + _nextViewId++;
            if (InRoom)
            {
                // The instantiation is sent unbuffered here, so a client that joins later never
                // creates this object, unlike PUN, which keeps instantiations in the room cache
                // for later joiners.
                Send(new object[] { KindInstantiate, prefabName, viewId, owner, position, rotation }, false);
            }

            return Create(prefabName, viewId, owner, position, rotation);
        }

        private static GameObject Create(string prefabName, int viewId, int owner, Vector3 position, Quaternion rotation)
        {
            // Prefabs come only from RegisterPrefab in this stub, and a name that was never
            // registered throws KeyNotFoundException, unlike PUN, which loads the prefab from
            // Resources by name.
            GameObject instance = Object.Instantiate(Prefabs[prefabName], position, rotation);
            PhotonView view = instance.GetComponent<PhotonView>();
            view.ViewID = viewId;
            view.OwnerActorNr = owner;
            view.Instantiated = true;
            instance.SetActive(true);
            return instance;
        }

        /// <summary>To the other clients; nothing is sent outside a room.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (InRoom)
            {
                Send(new object[] { KindEvent, eventCode, eventContent }, false);
            }

            return InRoom;
        }

        /// <summary>Drops the buffered RPCs, as the master does when it loads a new level.</summary>
        public static void RemoveBufferedRPCs()
        {
            lock (Buffered)
            {
                Buffered.Clear();
            }
        }

        internal static void Send(object[] message, bool buffered)
        {
            object[] framed = new object[] { LocalActor }.Concat(message).ToArray();
            if (_server != null)
            {
                _server.Write(framed, buffered);
                return;
            }

            if (buffered)
            {
                lock (Buffered)
                {
                    Buffered.Add(framed);
                }
            }

            Relay(framed, null);
        }

        private static void Relay(object[] framed, Connection except)
        {
            lock (Clients)
            {
                foreach (Connection client in Clients.Where(c => c != except))
                {
                    client.Write(framed, false);
                }
            }
        }

        private static void AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp = _listener.AcceptTcpClient();
                Inbox.Enqueue((new Connection(tcp, 0), null, false));
            }
        }

        private static void EnsureHandler()
        {
            if (Object.FindObjectsOfType<PhotonHandler>().Length == 0)
            {
                var go = new GameObject("Photon Handler");
                Object.DontDestroyOnLoad(go);
                go.AddComponent<PhotonHandler>();
            }
        }

        /// <summary>Handles what arrived since the last frame, in order.</summary>
        internal static void Dispatch()
        {
            while (Inbox.TryDequeue(out (Connection From, object[] Message, bool Buffered) item))
            {
                if (item.Message == null)
                {
                    Welcome(item.From);
                    continue;
                }

                object[] m = item.Message;
                if (_server == null)
                {
                    if (item.Buffered)
                    {
                        lock (Buffered)
                        {
                            Buffered.Add(m);
                        }
                    }

                    Relay(m, item.From);
                }

                Handle(m);
            }
        }

        private static void Welcome(Connection client)
        {
            client.Actor = _actors.Max() + 1;
            _actors = _actors.Concat(new[] { client.Actor }).ToArray();
            client.Write(new object[] { 1, KindWelcome, client.Actor, _actors }, false);
            Relay(new object[] { 1, KindPlayers, _actors }, client);
            lock (Buffered)
            {
                foreach (object[] message in Buffered)
                {
                    client.Write(message, false);
                }
            }

            lock (Clients)
            {
                Clients.Add(client);
            }

            client.StartReading();
        }

        private static void Handle(object[] m)
        {
            switch ((byte)m[1])
            {
                case KindEvent:
                    NetworkingClient.Raise(new EventData { Code = (byte)m[2], CustomData = m[3] });
                    break;
                case KindRpc:
                    FindView((int)m[2])?.Invoke((string)m[3], (object[])m[4]);
                    break;
                case KindInstantiate:
                    Create((string)m[2], (int)m[3], (int)m[4], (Vector3)m[5], (Quaternion)m[6]);
                    break;
                case KindSync:
                    PhotonView synced = FindView((int)m[2]);
                    if (synced != null)
                    {
                        synced.transform.position = (Vector3)m[3];
                        synced.transform.rotation = (Quaternion)m[4];
                    }

                    break;
                case KindPlayers:
                    _actors = (int[])m[2];
                    break;
            }
        }

        private static PhotonView FindView(int viewId) => Object.FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewId);

        /// <summary>Sends the transform of each instantiated object this client owns, when it moved.</summary>
        internal static void SendOwnedTransforms()
        {
            foreach (PhotonView view in Object.FindObjectsOfType<PhotonView>())
            {
                if (view.Instantiated && view.IsMine && !view.transform.position.Equals(view.SentPosition))
                {
                    view.SentPosition = view.transform.position;
                    // PUN serializes ObservedComponents through OnPhotonSerializeView at its send
                    // rate. This stub ignores ObservedComponents and sends only the position and
                    // rotation of an owned, instantiated object. It sends them only when the
                    // position has changed, so an object that turns in place sends nothing.
                    Send(new object[] { KindSync, view.ViewID, view.transform.position, view.transform.rotation }, false);
                }
            }
        }

        /// <summary>One TCP link: framed messages of typed values.</summary>
        private sealed class Connection
        {
            private readonly BinaryReader _reader;
            private readonly BinaryWriter _writer;
            internal int Actor;

            internal Connection(TcpClient tcp, int actor)
            {
                tcp.NoDelay = true;
                NetworkStream stream = tcp.GetStream();
                _reader = new BinaryReader(stream);
                _writer = new BinaryWriter(stream);
                Actor = actor;
            }

            private bool _closed;

            /// <summary>A player that has left gets nothing more.</summary>
            internal void Write(object[] message, bool buffered)
            {
                lock (_writer)
                {
                    try
                    {
                        if (!_closed)
                        {
                            _writer.Write(buffered);
                            Wire.Write(_writer, message);
                            _writer.Flush();
                        }
                    }
                    catch (IOException)
                    {
                        _closed = true;
                    }
                }
            }

            internal object[] Read()
            {
                _reader.ReadBoolean();
                return (object[])Wire.Read(_reader);
            }

            internal void StartReading()
            {
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            bool buffered = _reader.ReadBoolean();
                            Inbox.Enqueue((this, (object[])Wire.Read(_reader), buffered));
                        }
                    }
                    catch (IOException)
                    {
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>Runs the room's traffic once a frame.</summary>
    public sealed class PhotonHandler : MonoBehaviour
    {
        private void Update() => PhotonNetwork.Dispatch();

        private void LateUpdate()
        {
            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.SendOwnedTransforms();
            }
        }
    }

    /// <summary>The values a message carries: byte, bool, int, float, string, vectors,
    /// quaternions, and arrays of these.</summary>
    internal static class Wire
    {
        private static readonly Type[] Types = { typeof(object), typeof(byte), typeof(bool), typeof(int), typeof(float), typeof(string), typeof(Vector3), typeof(Quaternion) };

        internal static void Write(BinaryWriter w, object value)
        {
            if (value == null)
            {
                w.Write((byte)255);
                return;
            }

            if (value is Array array)
            {
                w.Write((byte)254);
                w.Write((byte)Array.IndexOf(Types, array.GetType().GetElementType()));
                w.Write(array.Length);
                foreach (object item in array)
                {
                    Write(w, item);
                }

                return;
            }

            int tag = Array.IndexOf(Types, value.GetType());
            w.Write((byte)tag);
            switch (value)
            {
                case byte b: w.Write(b); break;
                case bool b: w.Write(b); break;
                case int i: w.Write(i); break;
                case float f: w.Write(f); break;
                case string s: w.Write(s); break;
                case Vector3 v: w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                case Quaternion q: w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
                default: throw new NotSupportedException(value.GetType().Name);
            }
        }

        internal static object Read(BinaryReader r)
        {
            byte tag = r.ReadByte();
            switch (tag)
            {
                case 255: return null;
                case 254:
                    Type element = Types[r.ReadByte()];
                    Array array = Array.CreateInstance(element, r.ReadInt32());
                    for (int i = 0; i < array.Length; i++)
                    {
                        array.SetValue(Read(r), i);
                    }

                    return array;
                case 1: return r.ReadByte();
                case 2: return r.ReadBoolean();
                case 3: return r.ReadInt32();
                case 4: return r.ReadSingle();
                case 5: return r.ReadString();
                case 6: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case 7: return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                default: throw new IOException("bad value tag " + tag);
            }
        }
    }
}
