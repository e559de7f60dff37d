// Stand-in for the core of UnityEngine's object model: Object (with Unity's "destroyed equals null"), GameObject,
// Component, Behaviour, MonoBehaviour, ScriptableObject and Resources. Live objects are kept in a registry so the
// finds, the frame loop (EngineLoop) and the physics stand-in can walk them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>How an object is shown and saved in the editor.</summary>
    [Flags]
    public enum HideFlags
    {
        /// <summary>Shown and saved.</summary>
        None = 0,
        /// <summary>Not shown in the hierarchy.</summary>
        HideInHierarchy = 1,
        /// <summary>Not shown in the inspector.</summary>
        HideInInspector = 2,
        /// <summary>Not saved with the scene in the editor.</summary>
        DontSaveInEditor = 4,
        /// <summary>Not editable.</summary>
        NotEditable = 8,
        /// <summary>Not saved in a build.</summary>
        DontSaveInBuild = 16,
        /// <summary>Not unloaded by UnloadUnusedAssets.</summary>
        DontUnloadUnusedAsset = 32,
        /// <summary>Not saved at all.</summary>
        DontSave = 52,
        /// <summary>Not shown and not saved.</summary>
        HideAndDontSave = 61,
    }

    /// <summary>Base of everything Unity owns. A destroyed object compares equal to null.</summary>
    public class Object : Il2CppSystem.Object
    {
        static int s_lastInstanceId;
        static readonly List<Object> s_live = new List<Object>();
        static readonly Dictionary<int, Object> s_byInstanceId = new Dictionary<int, Object>();
        static readonly List<Object> s_pendingDestroy = new List<Object>();

        readonly int _instanceId;
        string _name = "";
        internal bool _destroyed;
        internal bool _keptOnLoad;

        /// <summary>Makes a new object under a fresh pointer.</summary>
        public Object() : this(NewPointer()) { }

        /// <summary>Wraps the object at <paramref name="pointer"/>; a new pointer makes a new live object.</summary>
        public Object(IntPtr pointer) : base(pointer)
        {
            if (FromPointer(pointer) is Object original && !ReferenceEquals(original, this))
            {
                // A second wrapper of a known object: same identity, same state.
                _instanceId = original._instanceId;
                _name = original._name;
                return;
            }
            _instanceId = ++s_lastInstanceId;
            s_live.Add(this);
            s_byInstanceId[_instanceId] = this;
        }

        /// <summary>The object's name.</summary>
        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        /// <summary>Editor visibility and save flags (kept, no effect here).</summary>
        public HideFlags hideFlags { get; set; }

        /// <summary>A number unique to this object while the process runs.</summary>
        public int GetInstanceID() => _instanceId;

        /// <summary>True until the object is destroyed.</summary>
        internal bool IsAlive => !_destroyed && (FromPointer(Pointer) is not Object o || !o._destroyed);

        /// <summary>The live object with this instance id, or null.</summary>
        internal static Object FindByInstanceId(int id) => s_byInstanceId.TryGetValue(id, out var o) && o.IsAlive ? o : null;

        /// <summary>Live objects, in creation order (a copy, safe to change the world while walking it).</summary>
        internal static List<Object> Live() => new List<Object>(s_live);

        /// <summary>True when the object is alive (Unity's bool conversion).</summary>
        public static implicit operator bool(Object exists) => exists != null;

        /// <summary>Same object, or both null/destroyed.</summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || !x.IsAlive, yNull = y is null || !y.IsAlive;
            if (xNull || yNull) return xNull && yNull;
            return x.Pointer == y.Pointer;
        }

        /// <summary>Not the same object.</summary>
        public static bool operator !=(Object x, Object y) => !(x == y);

        /// <inheritdoc/>
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive;

        /// <inheritdoc/>
        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>The name, like Unity prints an object.</summary>
        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>Destroys the object at the end of the current frame (a GameObject with its components and children).</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null && !s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        /// <summary>Destroys the object now.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.DestroyNow();
        }

        /// <summary>Keeps the object (a root GameObject with all below it) through scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (target != null) target._keptOnLoad = true;
        }

        /// <summary>Runs the Destroy calls made during the frame (called by the frame loop at its end).</summary>
        internal static void FlushDestroyed()
        {
            var pending = s_pendingDestroy.ToArray();
            s_pendingDestroy.Clear();
            foreach (var obj in pending) DestroyImmediate(obj);
        }

        /// <summary>Marks this object dead and drops it from the registry; subclasses also destroy what they own.</summary>
        internal virtual void DestroyNow()
        {
            _destroyed = true;
            s_live.Remove(this);
            s_byInstanceId.Remove(_instanceId);
        }

        /// <summary>A copy of <paramref name="original"/> (a GameObject with its children and components, or
        /// the GameObject of a component) under <paramref name="parent"/>.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException($"Can't instantiate a {original.GetType().Name}");
            GameObject copy = GameObject.CopyOf(source);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            copy.WakeIfActive();
            if (original is GameObject) return (T)(Object)copy;
            int index = source.AllComponents.IndexOf((Component)(Object)original);
            return (T)(Object)copy.AllComponents[index];
        }

        /// <summary>Live objects of type T that are active in a scene.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
            => new Il2CppReferenceArray<T>(s_live.OfType<T>().Where(o => o.IsAlive && o.InActiveScene).ToArray());

        /// <summary>True for an object a scene-wide find sees: not a GameObject part that is inactive or a prefab.</summary>
        internal virtual bool InActiveScene => true;
    }

    /// <summary>Base of assets that are not attached to GameObjects.</summary>
    public class ScriptableObject : Object
    {
        /// <summary>Makes a new asset.</summary>
        public ScriptableObject() { }

        /// <summary>Wraps the asset at <paramref name="pointer"/>.</summary>
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>A thing in the scene: a Transform plus components, with children.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> AllComponents = new List<Component>();
        bool _activeSelf = true;
        bool _prefab;

        /// <summary>Makes an active, empty GameObject at the top of the hierarchy.</summary>
        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        /// <summary>Its Transform.</summary>
        public Transform transform => (Transform)AllComponents[0];

        /// <summary>Its layer (0 to 31).</summary>
        public int layer { get; set; }

        /// <summary>Its own active flag.</summary>
        public bool activeSelf => _activeSelf;

        /// <summary>Active, and every parent active too.</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }

        /// <summary>The scene it is in: invalid for a prefab (an asset, not in any scene).</summary>
        public SceneManagement.Scene scene
        {
            get
            {
                GameObject root = transform.root.gameObject;
                if (root._prefab) return default;
                return new SceneManagement.Scene(root._keptOnLoad ? "DontDestroyOnLoad" : "Game");
            }
        }

        /// <summary>Stand-in only: makes this GameObject (and all below it) a prefab, an asset outside every scene
        /// that the frame loop, physics and scene finds skip, and that Instantiate copies into the scene.</summary>
        public void MarkAsPrefab() => _prefab = true;

        /// <summary>True when the root of its hierarchy is a prefab.</summary>
        internal bool IsPrefab => transform.root.gameObject._prefab;

        internal override bool InActiveScene => activeInHierarchy && !IsPrefab;

        /// <summary>Activates or deactivates it; waking components that become active for the first time.</summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
            if (value) WakeIfActive();
        }

        /// <summary>Adds a component of type T and returns it; its Awake runs at once on an active GameObject
        /// (on an inactive one when it becomes active, on a prefab in each copy).</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component of <paramref name="componentType"/> and returns it; Awake as for AddComponent&lt;T&gt;.</summary>
        public Component AddComponent(Type componentType)
        {
            Component c = Component.Create(componentType);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy && !IsPrefab) mb.Wake();
            return c;
        }

        void Attach(Component c)
        {
            c._gameObject = this;
            AllComponents.Add(c);
        }

        /// <summary>Removes a destroyed component.</summary>
        internal void Detach(Component c) => AllComponents.Remove(c);

        /// <summary>Its first component of type T, or null.</summary>
        public T GetComponent<T>() where T : Component => AllComponents.OfType<T>().FirstOrDefault(c => c.IsAlive);

        /// <summary>All its components of type T.</summary>
        public Il2CppArrayBase<T> GetComponents<T>() where T : Component
            => new Il2CppReferenceArray<T>(AllComponents.OfType<T>().Where(c => c.IsAlive).ToArray());

        /// <summary>Components of type T on it and below it, depth first (inactive ones only if asked).</summary>
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
            => new Il2CppReferenceArray<T>(InChildren<T>(includeInactive).ToArray());

        /// <summary>Components of type T on it and below it that are active.</summary>
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Component => GetComponentsInChildren<T>(false);

        /// <summary>The first component of type T on it or below it, depth first (inactive ones only if asked).</summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => InChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>The first active component of type T on it or below it.</summary>
        public T GetComponentInChildren<T>() where T : Component => GetComponentInChildren<T>(false);

        /// <summary>The first component of type T on it or above it.</summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        IEnumerable<T> InChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in AllComponents.ToArray())
                if (c is T t && c.IsAlive) yield return t;
            foreach (var child in transform.Children.ToArray())
                foreach (var c in child.gameObject.InChildren<T>(includeInactive))
                    yield return c;
        }

        /// <summary>Runs Awake on the MonoBehaviours on it and below it that are now active in the hierarchy and not awake yet.</summary>
        internal void WakeIfActive()
        {
            if (!activeInHierarchy || IsPrefab) return;
            foreach (var mb in InChildren<MonoBehaviour>(false)) mb.Wake();
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null, true);
            foreach (var c in AllComponents.ToArray()) c.DestroyNow();
            base.DestroyNow();
        }

        /// <summary>A deep copy of <paramref name="source"/>: its children and components, with references into
        /// the copied hierarchy turned to the copies (as Unity's Instantiate does).</summary>
        internal static GameObject CopyOf(GameObject source)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyShape(source, map);
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform))
                    Component.CopyFields(c, (Component)pair.Value, map);
            return copy;
        }

        static GameObject CopyShape(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { _activeSelf = source._activeSelf, layer = source.layer, hideFlags = source.hideFlags };
            map[source] = copy;
            Transform from = source.transform, to = copy.transform;
            map[from] = to;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            foreach (var c in source.AllComponents)
                if (!(c is Transform) && c.IsAlive)
                {
                    Component made = Component.Create(c.GetType());
                    copy.Attach(made);
                    map[c] = made;
                }
            foreach (var child in from.Children)
                CopyShape(child.gameObject, map).transform.SetParent(to, false);
            return copy;
        }
    }

    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject _gameObject;

        /// <summary>Makes a component (attached by GameObject.AddComponent).</summary>
        public Component() { }

        /// <summary>Wraps the component at <paramref name="pointer"/>.</summary>
        public Component(IntPtr pointer) : base(pointer)
        {
            if (FromPointer(pointer) is Component original && !ReferenceEquals(original, this)) _gameObject = original._gameObject;
        }

        /// <summary>The GameObject it is attached to.</summary>
        public GameObject gameObject => _gameObject;

        /// <summary>The Transform of its GameObject.</summary>
        public Transform transform => _gameObject?.transform;

        /// <summary>The GameObject's name.</summary>
        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set
            {
                if (_gameObject != null) _gameObject.name = value;
                else base.name = value;
            }
        }

        internal override bool InActiveScene => _gameObject != null && _gameObject.InActiveScene;

        /// <summary>The first component of type T on its GameObject.</summary>
        public T GetComponent<T>() where T : Component => _gameObject.GetComponent<T>();

        /// <summary>All components of type T on its GameObject.</summary>
        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => _gameObject.GetComponents<T>();

        /// <summary>The first component of type T on its GameObject or below.</summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => _gameObject.GetComponentInChildren<T>(includeInactive);

        /// <summary>The first active component of type T on its GameObject or below.</summary>
        public T GetComponentInChildren<T>() where T : Component => _gameObject.GetComponentInChildren<T>(false);

        /// <summary>Components of type T on its GameObject and below.</summary>
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component => _gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Active components of type T on its GameObject and below.</summary>
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Component => _gameObject.GetComponentsInChildren<T>(false);

        /// <summary>The first component of type T on its GameObject or above.</summary>
        public T GetComponentInParent<T>() where T : Component => _gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            // Destroying a Transform alone is not allowed in Unity; it goes with its GameObject.
            if (this is Transform && _gameObject != null && !_gameObject._destroyed) return;
            _gameObject?.Detach(this);
            base.DestroyNow();
        }

        /// <summary>Makes a component of <paramref name="type"/>: through its (IntPtr) constructor with a fresh
        /// pointer if it has one (as injected types do), else through its parameterless one.</summary>
        internal static Component Create(Type type)
        {
            // As in the game, a managed type must be registered with the runtime before it can be a component.
            if (!Il2CppInterop.Runtime.Injection.ClassInjector.Known(type))
                throw new ArgumentException($"Type {type.FullName} is not registered in il2cpp (ClassInjector.RegisterTypeInIl2Cpp)");
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            ConstructorInfo withPointer = type.GetConstructor(any, null, new[] { typeof(IntPtr) }, null);
            if (withPointer != null) return (Component)withPointer.Invoke(new object[] { NewPointer() });
            return (Component)Activator.CreateInstance(type, true);
        }

        // Fields that belong to the object model itself, not to what a component holds.
        static readonly HashSet<Type> s_modelTypes = new HashSet<Type>
        {
            typeof(Il2CppObjectBase), typeof(Il2CppSystem.Object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour),
        };

        /// <summary>Copies the fields a component holds from <paramref name="from"/> to <paramref name="to"/>,
        /// turning references to objects of the copied hierarchy into their copies.</summary>
        internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && !s_modelTypes.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(to, Remap(f.GetValue(from), map));
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case Array array:
                    {
                        var copied = (Array)array.Clone();
                        for (int i = 0; i < copied.Length; i++) copied.SetValue(Remap(copied.GetValue(i), map), i);
                        return copied;
                    }
                case Il2CppSystem.Collections.Generic.IInstantiateCopy collection:
                    // An interop collection a component holds is its own: copied, with its values remapped.
                    return collection.CopyWith(item => Remap(item, map));
                default:
                    return value;
            }
        }
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        /// <summary>Makes an enabled behaviour.</summary>
        public Behaviour() { }

        /// <summary>Wraps the behaviour at <paramref name="pointer"/>.</summary>
        public Behaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>Whether it runs.</summary>
        public bool enabled { get; set; } = true;

        /// <summary>Enabled and its GameObject active in the hierarchy.</summary>
        public bool isActiveAndEnabled => enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    /// <summary>A scripted component: the frame loop (EngineLoop) calls its Awake, Start, Update, LateUpdate,
    /// OnAnimatorMove and OnTriggerEnter.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _started;

        /// <summary>Makes a behaviour.</summary>
        public MonoBehaviour() { }

        /// <summary>Wraps the behaviour at <paramref name="pointer"/> (the constructor injected types call).</summary>
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>Runs Awake once.</summary>
        internal void Wake()
        {
            if (_awoken) return;
            _awoken = true;
            EngineLoop.Send(this, "Awake");
        }
    }

    /// <summary>Finds loaded objects.</summary>
    public static class Resources
    {
        /// <summary>Every live object of type T, prefabs and inactive ones included.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object
            => new Il2CppReferenceArray<T>(Object.Live().OfType<T>().Where(o => o.IsAlive).ToArray());
    }
}
