// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, Transform, Resources). Not the engine: one scene, objects live until destroyed,
// Awake runs on AddComponent (or when an inactive object is first activated), OnDestroy on Destroy,
// and a destroyed object compares equal to null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;
        private string _name;

        public Object()
        {
            lock (Live) Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        internal bool IsAlive => !_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Unlike Unity, which defers destruction to the end of the frame, this stub runs
        /// OnDestroy, marks the object destroyed and drops it from Live at once, so it compares
        /// equal to null right after the call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.OnDestroyed();
            obj._destroyed = true;
            lock (Live) Live.Remove(obj);
        }

        private protected virtual void OnDestroyed()
        {
        }

        /// <summary>There is only one scene and it is never unloaded, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>Copies the object and its components (shallow field copies) under "(Clone)".</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Only the components of the source object are copied, not its children, and the
            // rotation argument is ignored; Unity clones the whole hierarchy and applies the
            // rotation.
            GameObject copy = source.CloneAt(position);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { Owner = this };
            Components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _active = value;
            // Only this object's own components get a pending Awake here; Unity also wakes
            // components of children that become active in the hierarchy, and sends OnEnable,
            // which this stub never sends.
            if (value)
                foreach (Component c in Components.ToArray()) c.WakeIfNeeded();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Owner = this;
            Components.Add(component);
            component.WakeIfNeeded();
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => c != null && type.IsInstanceOfType(c));

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.Components.Where(c => c != null).OfType<T>());
            foreach (Transform child in go.transform.Children.ToArray())
                Collect(child.gameObject, includeInactive, found);
        }

        private protected override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in Components.ToArray()) Destroy(c);
        }

        internal GameObject CloneAt(Vector3 position)
        {
            var copy = new GameObject(name + "(Clone)");
            copy.transform.position = position;
            foreach (Component c in Components.Where(c => c is not Transform && c != null))
            {
                Component clone = c.ShallowCopy();
                clone.Owner = copy;
                copy.Components.Add(clone);
                clone.WakeIfNeeded();
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        private bool _awoken;

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;

        public override string name
        {
            get => Owner?.name;
            set => Owner.name = value;
        }

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public Component GetComponent(Type type) => Owner.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Owner.GetComponentsInChildren<T>(includeInactive);

        internal Component ShallowCopy()
        {
            var copy = (Component)MemberwiseClone();
            copy._awoken = false;
            lock (Live) Live.Add(copy);
            return copy;
        }

        internal void WakeIfNeeded()
        {
            if (_awoken || !Owner.activeInHierarchy) return;
            _awoken = true;
            Call("Awake");
        }

        internal void Call(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception thrown by a message and carries on.
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo FindMessage(Type type, string message)
        {
            lock (Messages)
            {
                if (Messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Messages[(type, message)] = found;
            }
        }

        private protected override void OnDestroyed()
        {
            if (_awoken) Call("OnDestroy");
            Owner?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here; Unity sends OnEnable and OnDisable when it changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                value?.Children.Add(this);
            }
        }

        /// <summary>Translation only: the stand-in keeps no rotation or scale in its points.</summary>
        public Vector3 TransformPoint(Vector3 local) => position + local;
        public Vector3 InverseTransformPoint(Vector3 world) => world - position;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.Live) return Object.Live.OfType<T>().Where(o => o.IsAlive).ToArray();
        }
    }

    public static class Debug
    {
        public static event Action<string> Logged;

        public static void LogError(object message) => Logged?.Invoke("Error: " + message);
        public static void LogException(Exception exception) => Logged?.Invoke("Exception: " + exception);
    }
}
