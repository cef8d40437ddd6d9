// Stand-in for the Unity engine: objects, game objects, components and behaviours (no Unity code).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct EntityId : IEquatable<EntityId>
    {
        readonly int value;
        internal EntityId(int value) { this.value = value; }
        public bool Equals(EntityId o) => value == o.value;
        public override bool Equals(object o) => o is EntityId e && e.value == value;
        public override int GetHashCode() => value;
        public static bool operator ==(EntityId a, EntityId b) => a.value == b.value;
        public static bool operator !=(EntityId a, EntityId b) => a.value != b.value;
        public override string ToString() => value.ToString();
    }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public EntityId GetEntityId() => new EntityId(id);
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) { if (!IsNull(obj)) Lifetime.pending.Add(obj); }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var go in Lifetime.objects)
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is T t && !c.destroyed) return t;
            return null;
        }

        // Called when the deferred destroy actually happens.
        internal virtual void DestroyNow() { destroyed = true; }
    }

    // Bookkeeping shared by the object model and EngineHost.
    static class Lifetime
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pending = new List<Object>();

        internal static void ProcessDestroys()
        {
            while (pending.Count > 0)
            {
                var batch = pending.ToArray();
                pending.Clear();
                foreach (var o in batch) if (!o.destroyed) o.DestroyNow();
            }
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        internal static void Log(Exception e)
        {
            if (e is System.Reflection.TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Debug.LogError(e.ToString());
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;
        Transform transformValue;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Type tt = typeof(Transform);
            foreach (var t in types) if (typeof(Transform).IsAssignableFrom(t)) tt = t;
            transformValue = (Transform)Activator.CreateInstance(tt, true);
            Attach(transformValue);
            Lifetime.objects.Add(this);
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => transformValue;
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = transformValue; t != null; t = t.parentValue)
                    if (!t.gameObject.activeSelfValue) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            ActiveChanged(was);
        }

        // After a change of activeSelf or parent: OnDisable when leaving the active hierarchy, deferred Awake when entering it.
        internal void ActiveChanged(bool was)
        {
            // Becoming active wakes only behaviours not yet awoken and sends no OnEnable, whereas
            // Unity sends OnEnable to each enabled behaviour that enters the active hierarchy.
            bool now = activeInHierarchy;
            if (was && !now) Cascade(transformValue, b => { if (b.awoken && b.enabled) b.Send(Messages.OnDisable); });
            else if (!was && now) Cascade(transformValue, b => { if (!b.awoken) b.Wake(); });
        }

        static void Cascade(Transform t, Action<MonoBehaviour> act)
        {
            foreach (var c in t.gameObject.components.ToArray()) if (c is MonoBehaviour b && !b.destroyed) act(b);
            foreach (var ch in t.children.ToArray()) if (ch.gameObject.activeSelfValue) Cascade(ch, act);
        }

        void Attach(Component c) { c.gameObjectValue = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) Attach(new ParticleSystemRenderer());
            if (c is MonoBehaviour b)
            {
                Lifetime.behaviours.Add(b);
                if (activeInHierarchy) b.Wake();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }

        internal T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transformValue, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }
        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transformValue, includeInactive, list, false);
            return list.ToArray();
        }

        static bool Collect<T>(Transform t, bool inactive, List<T> list, bool first)
        {
            var go = t.gameObject;
            if (!inactive && !go.activeInHierarchy) return false;
            foreach (var c in go.components)
                if (c is T x && !c.destroyed) { list.Add(x); if (first) return true; }
            foreach (var ch in t.children)
                if (Collect(ch, inactive, list, first) && first) return true;
            return false;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            bool active = activeInHierarchy;
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour b && !b.destroyed) b.Teardown(active);
            foreach (var ch in transformValue.children.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in components) c.destroyed = true;
            transformValue.parentValue?.children.Remove(transformValue);
            transformValue.parentValue = null;
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectValue;
        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue?.transform;
        public override string name { get => gameObjectValue?.name; set { if (gameObjectValue != null) gameObjectValue.name = value; } }
        public T GetComponent<T>() => gameObjectValue.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObjectValue.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => gameObjectValue.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectValue.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Unity logs an error when a Transform is destroyed on its own; this stub returns
            // without any message.
            if (this is Transform) return; // a Transform goes only with its GameObject
            if (this is MonoBehaviour b) b.Teardown(gameObjectValue.activeInHierarchy);
            gameObjectValue.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                // Disabling sends OnDisable as in Unity, but re-enabling sends no OnEnable, which
                // Unity sends to an awoken behaviour on an active object.
                if (value == enabledValue) return;
                enabledValue = value;
                if (!value && this is MonoBehaviour b && b.awoken && gameObjectValue != null && gameObjectValue.activeInHierarchy)
                    b.Send(Messages.OnDisable);
            }
        }
        public bool isActiveAndEnabled => enabledValue && gameObjectValue != null && gameObjectValue.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            EngineHost.Step(co);
            return co;
        }

        /// <summary>
        /// Only Awake is sent here, whereas Unity sends OnEnable right after Awake for an enabled
        /// behaviour.
        /// </summary>
        internal void Wake() { awoken = true; Send(Messages.Awake); }

        internal void Teardown(bool wasActive)
        {
            if (awoken && wasActive && enabled) Send(Messages.OnDisable);
            if (awoken) Send(Messages.OnDestroy);
        }

        internal void Send(string message, params object[] args) => Messages.Send(this, message, args);
    }

    // Reflection dispatch of the engine messages, cached per type.
    static class Messages
    {
        internal const string Awake = "Awake", Update = "Update", LateUpdate = "LateUpdate", OnDestroy = "OnDestroy",
            OnDisable = "OnDisable", OnApplicationQuit = "OnApplicationQuit", OnApplicationFocus = "OnApplicationFocus";
        static readonly Dictionary<(Type, string), System.Reflection.MethodInfo> cache = new Dictionary<(Type, string), System.Reflection.MethodInfo>();

        static System.Reflection.MethodInfo Find(Type type, string message)
        {
            if (cache.TryGetValue((type, message), out var m)) return m;
            var argTypes = message == OnApplicationFocus ? new[] { typeof(bool) } : Type.EmptyTypes;
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, flags, null, argTypes, null);
            if (m != null && m.ReturnType != typeof(void) && m.ReturnType != typeof(IEnumerator)) m = null;
            cache[(type, message)] = m;
            return m;
        }

        internal static void Send(MonoBehaviour b, string message, object[] args)
        {
            var m = Find(b.GetType(), message);
            if (m == null) return;
            try
            {
                var r = m.Invoke(b, args != null && args.Length == 0 ? null : args);
                if (r is IEnumerator e) b.StartCoroutine(e);
            }
            catch (Exception e) { Lifetime.Log(e); }
        }
    }
}
