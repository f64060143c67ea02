// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject): a registry of live objects, Unity's null equality for
// destroyed objects, components and Awake/OnDestroy messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool _destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>
        /// Unity's equality: a destroyed object equals null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>
        /// A game object is copied with its components and children; any other object is copied
        /// field by field.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject gameObject)
                return (T)(Object)gameObject.Clone(null);
            if (original is Component component)
                return (T)(Object)component.gameObject.Clone(null).GetComponent(component.GetType());
            Object copy = (Object)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            // instantiateInWorldSpace is ignored. The copy always keeps its local position under
            // the new parent. Unity does that only when the flag is false; with true, it keeps the
            // world position instead.
            return original.Clone(parent);
        }

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here. OnDestroy is sent immediately, and the object
            // already equals null on the next line. Unity defers Destroy to the end of the current
            // frame.
            if (obj is GameObject gameObject)
                gameObject.DestroyNow();
            else if (obj is Component component)
                component.gameObject.RemoveComponent(component);
            else if (obj != null)
                obj._destroyed = true;
        }

        public static Object FindFirstObjectByType(Type type)
        {
            foreach (GameObject gameObject in GameObject.All.Where(candidate => candidate.activeInHierarchy).ToList())
            {
                Component found = gameObject.GetComponent(type);
                if (found != null)
                    return found;
            }

            return null;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType(typeof(T)) as T;
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components.Where(type => type != typeof(RectTransform) && type != typeof(Transform)))
                AddComponent(type);
        }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal IReadOnlyList<Component> Components => _components;

        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Sends Awake to a new behaviour at once, as Unity does for an active object.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            _components.Add(component);
            // Awake is sent even when the object is inactive, as for the inactive item prefabs
            // built in ObjectDB. Unity would hold Awake back until the object is first activated.
            if (component is MonoBehaviour behaviour)
                behaviour.SendMessage("Awake");
            return component;
        }

        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !_active)
                return;
            found.AddRange(_components.OfType<T>());
            for (int index = 0; index < transform.childCount; index++)
                transform.GetChild(index).gameObject.CollectInChildren(found, includeInactive);
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
                behaviour.SendMessage("OnDestroy");
            component._destroyed = true;
            _components.Remove(component);
        }

        internal void DestroyNow()
        {
            if (_destroyed)
                return;
            foreach (Transform child in Enumerable.Range(0, transform.childCount).Select(transform.GetChild).ToList())
                child.gameObject.DestroyNow();
            foreach (MonoBehaviour behaviour in _components.OfType<MonoBehaviour>().ToList())
                behaviour.SendMessage("OnDestroy");
            transform.SetParent(null, false);
            foreach (Component component in _components)
                component._destroyed = true;
            _destroyed = true;
            All.Remove(this);
        }

        /// <summary>
        /// Copies this object with copies of its components and children under the new parent.
        /// </summary>
        internal GameObject Clone(Transform parent)
        {
            // Each child copy also gets the (Clone) suffix, since every level goes through this
            // constructor. A Find by the original child names therefore fails on a copy, while
            // Unity adds the suffix only to the root.
            GameObject copy = new GameObject(name + "(Clone)");
            copy._components.Clear();
            foreach (Component component in _components)
            {
                // Components are copied field by field, not added. A copied behaviour therefore
                // gets no Awake, and one whose original already ran Start keeps _started and never
                // gets Start. Unity sends both to an active copy.
                Component componentCopy = component.CloneFor(copy);
                copy._components.Add(componentCopy);
            }

            copy._active = _active;
            copy.transform.SetParent(parent, false);
            for (int index = 0; index < transform.childCount; index++)
                transform.GetChild(index).gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;

        public override string name
        {
            get => _gameObject.name;
            set => _gameObject.name = value;
        }

        internal void Attach(GameObject owner) => _gameObject = owner;

        internal virtual Component CloneFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy._gameObject = owner;
            return copy;
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }

            return default;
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

    /// <summary>
    /// Unity calls the messages Awake, Start, Update, LateUpdate and OnDestroy by name, whatever
    /// their access; so does this stand-in.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _started;

        internal void SendMessage(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    /// <summary>
    /// Not a Unity type: the host's frame loop. Each frame sets Time, then sends Update to every
    /// live, enabled behaviour of an active object (Start first, once), then LateUpdate.
    /// </summary>
    public static class FrameLoop
    {
        public const float FrameTime = 0.02f;

        public static void RunFrame(float deltaTime = FrameTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Send("Update");
            Send("LateUpdate");
        }

        public static void RunFor(float seconds)
        {
            for (float elapsed = 0f; elapsed < seconds - 1e-4f; elapsed += FrameTime)
                RunFrame();
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in GameObject.All.ToList().SelectMany(gameObject => gameObject.Components.OfType<MonoBehaviour>().ToList()))
            {
                if (behaviour == null || !behaviour.isActiveAndEnabled)
                    continue;
                // Start runs in the same pass, just before this behaviour's first message. One
                // behaviour's Start can thus come after another's Update in the same frame. A
                // behaviour made during Update gets Start and then LateUpdate with no Update that
                // frame. Unity runs every pending Start before that frame's Updates.
                if (!behaviour._started)
                {
                    behaviour._started = true;
                    behaviour.SendMessage("Start");
                }

                behaviour.SendMessage(message);
            }
        }
    }
}
