// Stand-in for the game's override locks and singletons (Nivalis assembly): a lock holds until
// released; a value is true while any owner holds it.
namespace Nivalis
{
    public class OverrideableBool : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object> _overrideOwners = new();
        public bool Value => _overrideOwners.Count > 0;

        public OverrideLock Override(Il2CppSystem.Object owner)
        {
            if (!_overrideOwners.Contains(owner)) _overrideOwners.Add(owner);
            return new OverrideLock { _target = this, _owner = owner };
        }

        public void ReleaseOverride(Il2CppSystem.Object owner) => _overrideOwners.Remove(owner);

        public class OverrideLock : Il2CppSystem.Object
        {
            public OverrideableBool _target;
            public Il2CppSystem.Object _owner;
            public bool IsReleased { get; private set; }
            public void Release()
            {
                IsReleased = true;
                _target.ReleaseOverride(_owner);
            }
        }
    }

    public class Singleton<T> : UnityEngine.MonoBehaviour where T : Singleton<T>
    {
        static T instance;
        public static T Instance => instance == null ? null : instance;
        public static bool InstanceExist() => instance != null;
        public Singleton() => instance = (T)this;
    }
}
