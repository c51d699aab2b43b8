// Stand-in for Unity's player loop: MonoBehaviour messages found by name, as Unity does, and one
// call that runs a frame (Start, Update, the engine's own per-frame work, LateUpdate).
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(nint pointer) : base(pointer) { }

        internal override void Awaken()
        {
            if (awakened) return;
            awakened = true;
            Engine.Send(this, "Awake");
        }
        internal override void Lifecycle(string message) => Engine.Send(this, message);
        internal override void DestroyedNotice() => Engine.Send(this, "OnDestroy");
    }

    public static class Engine
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        /// <summary>Engine work after Update and before LateUpdate (animators, async continuations).</summary>
        public static event Action AfterUpdate;

        internal static void Send(MonoBehaviour target, string message)
        {
            MethodInfo method;
            lock (messages)
                if (!messages.TryGetValue((target.GetType(), message), out method))
                    messages[(target.GetType(), message)] = method = Find(target.GetType(), message);
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException error) { Debug.LogException(new Il2CppSystem.Exception(error.InnerException!.ToString())); }
        }

        static MethodInfo Find(Type type, string message)
        {
            for (; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                if (type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes) is { } method)
                    return method;
            return null;
        }

        static List<MonoBehaviour> Running() => Object.Live<MonoBehaviour>().Where(x => x.isActiveAndEnabled).ToList();

        /// <summary>Runs one frame of 1/60 s: Start for new behaviours, Update, engine work, LateUpdate.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = 1f / 60f;
            Time.deltaTime = Time.unscaledDeltaTime * Time.timeScale;
            Time.unscaledTime += Time.unscaledDeltaTime;
            Time.time += Time.deltaTime;
            foreach (var behaviour in Running()) if (!behaviour.started) { behaviour.started = true; Send(behaviour, "Start"); }
            foreach (var behaviour in Running()) if (behaviour.isActiveAndEnabled) Send(behaviour, "Update");
            AfterUpdate?.Invoke();
            foreach (var behaviour in Running()) if (behaviour.isActiveAndEnabled) Send(behaviour, "LateUpdate");
        }

        /// <summary>Application quit: OnApplicationQuit to every behaviour, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (var behaviour in Object.Live<MonoBehaviour>()) Send(behaviour, "OnApplicationQuit");
            UnloadScene(true);
        }

        /// <summary>Destroys the scene's objects, as loading another scene does; DontDestroyOnLoad roots stay unless all go.</summary>
        public static void UnloadScene(bool all = false)
        {
            foreach (var gameObject in Object.Live<GameObject>())
                if (gameObject.transform?.parent == null && (all || !gameObject.persistent)) Object.Destroy(gameObject);
            if (all) foreach (var other in Object.Live<Object>()) other.destroyed = true;
        }
    }
}
