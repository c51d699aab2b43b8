// Stand-in for UnityEngine's object model: objects that compare equal to null once destroyed,
// GameObjects with components and a transform hierarchy, Instantiate as a copy of the hierarchy,
// and Time/Application/Debug/Resources. The player loop itself is in Engine.cs.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        internal static readonly List<Object> all = new();
        internal bool destroyed, persistent;
        string objectName = "";

        public Object() { lock (all) all.Add(this); }
        public Object(nint pointer) : base(pointer) { lock (all) all.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => (int)Pointer;

        static bool Gone(Object value) => value is null || value.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object value) => !Gone(value);
        public override bool Equals(object other) => other is Object value ? this == value : other == null && destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>
        /// Destruction happens at once in this stub, so the object compares equal to null straight
        /// after the call. Unity defers Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (Gone(target)) return;
            if (target is GameObject go) go.DestroyTree();
            else if (target is Component component) component.DestroyComponent();
            else target.destroyed = true;
        }
        public static void DestroyImmediate(Object target) => Destroy(target);
        /// <summary>
        /// Only the given object's flag is set, and UnloadScene checks the flag on root
        /// GameObjects, so passing a component keeps nothing. Unity preserves the component's
        /// GameObject instead.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => target.persistent = true;

        /// <summary>
        /// worldPositionStays is ignored. The copy keeps the source's name, whereas Unity's
        /// Instantiate appends "(Clone)".
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var copy = GameObject.Copy(source, parent);
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var candidate in Live<T>())
                if (candidate is not Component c || c.gameObject.activeInHierarchy) return candidate;
            return null;
        }

        internal static List<T> Live<T>() where T : Object
        {
            lock (all) { all.RemoveAll(x => x.destroyed); return all.OfType<T>().ToList(); }
        }

        public override string ToString() => name;
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        /// <summary>
        /// Always true here; Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
    }

    public static class Debug
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void LogException(Il2CppSystem.Exception exception) => Console.WriteLine($"[Unity] Exception: {exception}");
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => components.Count > 0 ? (Transform)components[0] : null;
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            Component component;
            if (type == typeof(RectTransform) && transform is { } existing && existing is not RectTransform)
            {
                component = new RectTransform();
                component.Attach(this);
                ((Transform)component).Adopt(existing);
                components[0] = component;
                return component;
            }
            component = type.GetConstructor(new[] { typeof(nint) }) is { } pointerConstructor
                ? (Component)pointerConstructor.Invoke(new object[] { NewPointer() })
                : (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            if (!activeInHierarchy) return component;
            component.Awaken();
            if (component is Behaviour behaviour) behaviour.Lifecycle("OnEnable");
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        internal Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>() where T : class => transform.GetComponentInChildren<T>();
        public T GetComponentInParent<T>() where T : class => transform.GetComponentInParent<T>();

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) transform.ActiveChanged(!was);
        }

        internal void DestroyTree()
        {
            if (activeInHierarchy) transform.ActiveChanged(false);
            foreach (var part in transform.Descendants().Select(t => t.gameObject).ToList())
            {
                // Every component gets OnDestroy here, awakened or not. Unity calls OnDestroy only
                // on objects that have been active.
                foreach (var component in part.components) { component.DestroyedNotice(); component.destroyed = true; }
                part.destroyed = true;
            }
            transform.SetParent(null, false);
        }

        /// <summary>Instantiate: copies the hierarchy and its components, remapping references inside it.</summary>
        internal static GameObject Copy(GameObject source, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CopyTree(source, map);
            foreach (var copy in map.Values.OfType<Component>()) copy.Remap(map);
            root.transform.SetParent(parent, false);
            foreach (var copy in map.Values.OfType<Component>())
                if (copy.gameObject.activeInHierarchy) copy.Awaken();
            return root;
        }

        static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { active = source.active };
            map[source] = copy;
            copy.components.Clear();
            foreach (var component in source.components)
            {
                var clone = component.Clone();
                clone.Attach(copy);
                copy.components.Add(clone);
                map[component] = clone;
            }
            copy.transform.ResetHierarchy();
            foreach (var child in source.transform.Children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal bool awakened, started;

        public Component() { }
        public Component(nint pointer) : base(pointer) { }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set => owner.name = value; }

        internal void Attach(GameObject gameObject) => owner = gameObject;
        internal virtual void Awaken() { }
        internal virtual void DestroyedNotice() { }
        internal void DestroyComponent() { DestroyedNotice(); destroyed = true; owner.components.Remove(this); }

        internal Component Clone()
        {
            var copy = (Component)MemberwiseClone();
            copy.Renew();
            copy.awakened = copy.started = false;
            lock (all) all.Add(copy);
            copy.Cloned();
            return copy;
        }

        /// <summary>Gives a copy its own serialized data objects, as Instantiate does.</summary>
        internal virtual void Cloned() { }

        internal void Remap(Dictionary<object, object> map)
        {
            for (var type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(this);
                    if (value != null && map.TryGetValue(value, out var replacement)) field.SetValue(this, replacement);
                    else if (value is Events.UnityEventBase unityEvent) field.SetValue(this, unityEvent.Fresh());
                }
        }

        public T GetComponent<T>() where T : class => owner.GetComponent<T>();
        public Il2CppReferenceArray<T> GetComponents<T>() where T : class => owner.components.OfType<T>().ToArray();
        /// <summary>
        /// Inactive children are searched too. Unity's GetComponentInChildren without
        /// includeInactive finds components only on active GameObjects.
        /// </summary>
        public T GetComponentInChildren<T>() where T : class =>
            transform.Descendants().SelectMany(t => t.gameObject.components).OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() where T : class
        {
            for (var node = transform; node != null; node = node.parent)
                if (node.gameObject.GetComponent<T>() is { } found) return found;
            return null;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public Behaviour() { }
        public Behaviour(nint pointer) : base(pointer) { }
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                bool was = isActiveAndEnabled;
                isEnabled = value;
                if (was != isActiveAndEnabled) Lifecycle(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
        internal virtual void Lifecycle(string message) { }
    }
}
