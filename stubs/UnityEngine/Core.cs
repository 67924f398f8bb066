// Stand-in for the Unity engine's object model: Object with Unity's null rules, GameObject,
// Component, Transform, MonoBehaviour with coroutines, Time, ScriptableObject and scenes.
// Added for the host's part: Engine.Step() runs one frame (Start, Update, coroutines, physics,
// LateUpdate, then the deferred destroys), at Engine.FrameSeconds a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave
    }

    public enum Space
    {
        World
    }

    public class Object
    {
        internal bool Destroyed;
        private string _name = "";

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;

        public override string ToString() => name;

        /// <summary>Deferred to the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                Engine.PendingDestroy.Add(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.KeptOnLoad = true;
            }
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            GameObject copy = GameObject.Clone(source, parent, worldPositionStays);
            if (original is Component component)
            {
                return (T)(object)copy.GetComponent(component.GetType());
            }

            return (T)(object)copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T result = Instantiate(original, null, true);
            Transform t = (result as GameObject)?.transform ?? (result as Component).transform;
            t.position = position;
            t.rotation = rotation;
            return result;
        }

        /// <summary>Components of the given type on active objects in the scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in Engine.Objects.ToArray())
            {
                if (!go.Destroyed && go.activeInHierarchy)
                {
                    // Only components are collected here, so FindObjectsOfType<GameObject>()
                    // returns an empty array, unlike Unity, which returns the active GameObjects.
                    result.AddRange(go.Components.OfType<T>());
                }
            }

            return result.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeptOnLoad;
        private bool _active = true;

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            Components.Add(new Transform { GameObjectOwner = this });
            if (!asset)
            {
                Engine.Objects.Add(this);
            }
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public string tag { get; set; }
        public bool activeSelf => _active;

        public bool activeInHierarchy
        {
            get
            {
                if (Destroyed)
                {
                    return false;
                }

                Transform parent = transform.parent;
                return _active && (parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        /// <summary>
        /// No OnEnable or OnDisable is sent here, and deactivating an object keeps its coroutines,
        /// which resume later. Unity sends both messages and stops the coroutines of a deactivated
        /// object.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value)
            {
                return;
            }

            _active = value;
            if (value)
            {
                AwakeAll();
            }
        }

        internal void AwakeAll()
        {
            if (!activeInHierarchy)
            {
                return;
            }

            foreach (Component c in Components.ToArray())
            {
                (c as MonoBehaviour)?.RunAwake();
            }

            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.AwakeAll();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // A RectTransform takes the Transform's place, keeping its place in the hierarchy.
                Transform old = transform;
                var replacement = (Transform)Activator.CreateInstance(type);
                replacement.GameObjectOwner = this;
                replacement.CopyFrom(old);
                Components[0] = replacement;
                return replacement;
            }

            var component = (Component)Activator.CreateInstance(type);
            component.GameObjectOwner = this;
            Components.Add(component);
            if (type == typeof(ParticleSystem))
            {
                AddComponent<ParticleSystemRenderer>();
            }

            if (activeInHierarchy)
            {
                (component as MonoBehaviour)?.RunAwake();
            }

            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }

            result.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children)
            {
                Collect(child.gameObject, includeInactive, result);
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var renderer = go.AddComponent<MeshRenderer>();
            // Only the Cylinder gets bounds 2 units tall here, unlike Unity, whose Capsule is also
            // 2 units tall and whose Plane is 10 by 10. No primitive gets a MeshFilter here,
            // unlike Unity.
            Vector3 size = type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            renderer.localBounds = new Bounds(Vector3.zero, size);
            renderer.sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                // Plane and Quad fall through to a CapsuleCollider in this stub, unlike Unity,
                // which gives them a MeshCollider.
                default:
                    var capsule = go.AddComponent<CapsuleCollider>();
                    capsule.height = 2f;
                    break;
            }

            return go;
        }

        /// <summary>Deep copy of a hierarchy; references inside it point at the copies.</summary>
        internal static GameObject Clone(GameObject source, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component original && !(original is Transform))
                {
                    CopyFields(original, (Component)pair.Value, map);
                }
            }

            copy.name = source.name + "(Clone)";
            if (parent != null)
            {
                copy.transform.SetParent(parent, worldPositionStays);
            }

            copy.AwakeAll();
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, _active = source._active };
            map[source] = copy;
            copy.transform.CopyFrom(source.transform, false);
            map[source.transform] = copy.transform;
            foreach (Component c in source.Components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType());
                clone.GameObjectOwner = copy;
                copy.Components.Add(clone);
                map[c] = clone;
            }

            foreach (Transform child in source.transform.Children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }

            return copy;
        }

        /// <summary>
        /// Every instance field is copied, including private and non-serialized ones, unlike
        /// Unity's Instantiate, which copies only serialized fields and leaves the rest at their
        /// defaults.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonCopiedAttribute)))
                    {
                        continue;
                    }

                    field.SetValue(to, CopyValue(field.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o when map.TryGetValue(o, out Object mapped):
                    return mapped;
                case Array array when array.GetType().GetElementType().IsClass:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++)
                    {
                        arrayCopy.SetValue(CopyValue(arrayCopy.GetValue(i), map), i);
                    }

                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        listCopy.Add(CopyValue(item, map));
                    }

                    return listCopy;
                default:
                    return value;
            }
        }
    }

    /// <summary>Marks engine bookkeeping that Instantiate does not copy.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NonCopiedAttribute : Attribute
    {
    }

    public class Component : Object
    {
        [NonCopied] internal GameObject GameObjectOwner;

        public GameObject gameObject => GameObjectOwner;
        public Transform transform => GameObjectOwner.transform;

        public override string name
        {
            get => GameObjectOwner.name;
            set => GameObjectOwner.name = value;
        }

        public T GetComponent<T>() => GameObjectOwner.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GameObjectOwner.GetComponentInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        [NonCopied] internal readonly List<Transform> Children = new List<Transform>();
        [NonCopied] private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            }

            if (newParent != null && gameObject.activeInHierarchy)
            {
                gameObject.AwakeAll();
            }
        }

        public void SetAsLastSibling()
        {
            if (_parent != null)
            {
                _parent.Children.Remove(this);
                _parent.Children.Add(this);
            }
        }

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        /// <summary>Turns the object about the world's axes.</summary>
        public void Rotate(float x, float y, float z, Space relativeTo) => rotation = Quaternion.Euler(x, y, z) * rotation;

        internal void CopyFrom(Transform other, bool takePlace = true)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
            if (!takePlace)
            {
                return;
            }

            _parent = other._parent;
            if (_parent != null)
            {
                _parent.Children[_parent.Children.IndexOf(other)] = this;
            }

            Children.AddRange(other.Children);
            foreach (Transform child in Children)
            {
                child._parent = this;
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal object Waiting;
        internal float ResumeTime;
        internal bool Done;
        internal MonoBehaviour Owner;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonCopied] internal bool Awoken;
        [NonCopied] internal bool Started;
        [NonCopied] internal readonly List<Coroutine> Coroutines = new List<Coroutine>();

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal void RunAwake()
        {
            if (Awoken)
            {
                return;
            }

            Awoken = true;
            SendMessage("Awake");
        }

        internal void SendMessage(string message)
        {
            MethodInfo method = Message(GetType(), message);
            object result = method?.Invoke(this, null);
            if (result is IEnumerator routine)
            {
                StartCoroutine(routine);
            }
        }

        internal static MethodInfo Message(Type type, string message)
        {
            lock (Messages)
            {
                if (!Messages.TryGetValue((type, message), out MethodInfo method))
                {
                    for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }

                    Messages[(type, message)] = method;
                }

                return method;
            }
        }

        /// <summary>Runs the routine at once up to its first yield, then once a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { Owner = this };
            coroutine.Frames.Push(routine);
            Coroutines.Add(coroutine);
            Engine.Advance(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null)
            {
                coroutine.Done = true;
                Coroutines.Remove(coroutine);
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Coroutines)
            {
                c.Done = true;
            }

            Coroutines.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent on creation here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public static class Debug
    {
        /// <summary>
        /// This writes to standard error rather than to Unity's console, and it has no overload
        /// that takes a context object.
        /// </summary>
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>Async work that a coroutine can wait on.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    /// <summary>The frame loop, which the host's part drives.</summary>
    public static class Engine
    {
        public const float FrameSeconds = 1f / 30f;

        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        /// <summary>Runs one frame of FrameSeconds of game time.</summary>
        public static void Step()
        {
            // deltaTime is always FrameSeconds times timeScale here, unlike Unity, which measures
            // the real length of each frame.
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.time += Time.deltaTime;

            List<MonoBehaviour> behaviours = LiveBehaviours();
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.Started && b.isActiveAndEnabled && !b.Destroyed)
                {
                    b.Started = true;
                    b.SendMessage("Start");
                }
            }

            // FixedUpdate runs exactly once a frame with the frame's step, unlike Unity, which
            // runs it zero or more times a frame at fixedDeltaTime.
            Run(behaviours, "FixedUpdate");
            Physics.Simulate(Time.deltaTime);
            Run(behaviours, "Update");
            foreach (MonoBehaviour b in behaviours)
            {
                foreach (Coroutine c in b.Coroutines.ToArray())
                {
                    // A disabled behaviour's coroutines pause here and go on once it is enabled
                    // again, unlike Unity, where disabling a behaviour leaves its coroutines
                    // running.
                    if (b.isActiveAndEnabled && !b.Destroyed)
                    {
                        Advance(c);
                    }
                }
            }

            Run(behaviours, "LateUpdate");
            FlushDestroyed();
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var result = new List<MonoBehaviour>();
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.activeInHierarchy)
                {
                    result.AddRange(go.Components.OfType<MonoBehaviour>());
                }
            }

            return result;
        }

        private static void Run(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.Started && b.isActiveAndEnabled && !b.Destroyed)
                {
                    b.SendMessage(message);
                }
            }
        }

        internal static void Advance(Coroutine c)
        {
            while (!c.Done)
            {
                switch (c.Waiting)
                {
                    case WaitForSeconds _ when Time.time < c.ResumeTime - 1e-5f:
                    case Coroutine other when !other.Done:
                    case AsyncOperation operation when !operation.isDone:
                        return;
                }

                c.Waiting = null;
                IEnumerator top = c.Frames.Peek();
                if (!top.MoveNext())
                {
                    c.Frames.Pop();
                    if (c.Frames.Count == 0)
                    {
                        c.Done = true;
                        c.Owner.Coroutines.Remove(c);
                    }

                    continue;
                }

                switch (top.Current)
                {
                    case IEnumerator nested:
                        c.Frames.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        c.Waiting = wait;
                        c.ResumeTime = Time.time + wait.Seconds;
                        return;
                    case Coroutine _:
                    case AsyncOperation _:
                        c.Waiting = top.Current;
                        continue;
                    default:
                        return;
                }
            }
        }

        internal static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object obj in batch)
                {
                    DestroyNow(obj);
                }
            }
        }

        /// <summary>
        /// No OnDisable or OnDestroy is sent to the destroyed behaviours here, unlike Unity.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj.Destroyed)
            {
                return;
            }

            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }

                foreach (Component c in go.Components)
                {
                    (c as MonoBehaviour)?.StopAllCoroutines();
                    c.Destroyed = true;
                }

                go.transform.parent?.Children.Remove(go.transform);
                Objects.Remove(go);
            }
            else if (obj is Component component && !(component is Transform))
            {
                (component as MonoBehaviour)?.StopAllCoroutines();
                component.gameObject.Components.Remove(component);
            }

            obj.Destroyed = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { handle = 1 };

        /// <summary>Raised after a load, once the old scene's objects are gone.</summary>
        public static event Action<Scene> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Destroys every root object that is not kept across loads; the new scene gets a
        /// new handle.</summary>
        public static void LoadScene(string sceneName)
        {
            // The load runs at once and ignores sceneName, creating no objects, unlike Unity,
            // which finishes a LoadScene in the next frame and builds the named scene's objects.
            foreach (GameObject go in Engine.Objects.ToArray())
            {
                if (go.transform.parent == null && !go.KeptOnLoad)
                {
                    Engine.DestroyNow(go);
                }
            }

            _active = new Scene { handle = _active.handle + 1 };
            // Subscribers get only the Scene here, unlike Unity's sceneLoaded, which also passes
            // the LoadSceneMode.
            sceneLoaded?.Invoke(_active);
        }
    }
}
