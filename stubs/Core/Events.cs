// Stand-in for UnityEngine.Events: native delegate types converted from managed ones, and events
// whose runtime listeners are not carried over by Instantiate.
namespace UnityEngine.Events
{
    public sealed class UnityAction : Il2CppSystem.Object
    {
        internal System.Action action;
        public static implicit operator UnityAction(System.Action action) => new() { action = action };
    }

    public sealed class UnityAction<T> : Il2CppSystem.Object
    {
        internal System.Action<T> action;
        public static implicit operator UnityAction<T>(System.Action<T> action) => new() { action = action };
    }

    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        internal abstract UnityEventBase Fresh();
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new();
        /// <summary>
        /// Only adding is offered here; Unity's UnityEvent also has RemoveListener and
        /// RemoveAllListeners.
        /// </summary>
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToList()) call.action(); }
        internal override UnityEventBase Fresh() => (UnityEventBase)Activator.CreateInstance(GetType());
    }

    public class UnityEvent<T> : UnityEventBase
    {
        readonly List<UnityAction<T>> listeners = new();
        public void AddListener(UnityAction<T> call) => listeners.Add(call);
        public void Invoke(T value) { foreach (var call in listeners.ToList()) call.action(value); }
        internal override UnityEventBase Fresh() => (UnityEventBase)Activator.CreateInstance(GetType());
    }
}
