// Stand-in for Il2CppInterop and the Il2CppSystem proxies (host assemblies that only exist in a
// BepInEx IL2CPP install). A pointer is a unique id per object; casts are plain type tests; field
// access by name reads the stand-in object's member through reflection.
using System.Collections;
using System.Reflection;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long last;
        static readonly Dictionary<nint, WeakReference<Il2CppObjectBase>> live = new();
        public nint Pointer { get; private set; }

        public Il2CppObjectBase() => Register(NewPointer());

        /// <summary>A proxy for an existing pointer reaches that object; a fresh pointer registers.</summary>
        public Il2CppObjectBase(nint pointer) => Register(pointer);

        /// <summary>
        /// Pointers here come from a counter starting at 1. In Il2CppInterop, a Pointer is the
        /// native object's address.
        /// </summary>
        public static nint NewPointer() => (nint)Interlocked.Increment(ref last);

        void Register(nint pointer)
        {
            Pointer = pointer;
            lock (live) if (!live.TryGetValue(pointer, out var known) || !known.TryGetTarget(out _)) live[pointer] = new(this);
        }

        /// <summary>Gives a copied object its own identity.</summary>
        protected void Renew() => Register(NewPointer());

        public static Il2CppObjectBase Find(nint pointer)
        {
            lock (live) return live.TryGetValue(pointer, out var known) && known.TryGetTarget(out var target) ? target : null;
        }

        /// <summary>
        /// TryCast and Cast test only the managed type here. Il2CppInterop checks the native class
        /// and can hand back a new proxy of the requested type for the same object.
        /// </summary>
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}.");
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Registers managed types with the stand-in runtime, as BepInEx does before AddComponent.</summary>
    public static class ClassInjector
    {
        static readonly HashSet<Type> registered = new();
        /// <summary>
        /// This only remembers the type, and nothing here reads the set. Il2CppInterop builds a
        /// native class, which the type needs before it can be added as a component.
        /// </summary>
        public static void RegisterTypeInIl2Cpp(Type type) => registered.Add(type);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppClassPointerStore<T>
    {
        public static readonly IntPtr NativeClassPtr = IL2CPP.ClassPointer(typeof(T));
    }

    public static class IL2CPP
    {
        static readonly List<Type> classes = new();
        static readonly List<MemberInfo> fields = new();

        internal static IntPtr ClassPointer(Type type)
        {
            lock (classes) { int index = classes.IndexOf(type); if (index < 0) { classes.Add(type); index = classes.Count - 1; } return (IntPtr)(index + 1); }
        }

        public static IntPtr il2cpp_class_get_field_from_name(IntPtr klass, string name)
        {
            Type type;
            lock (classes) type = klass > 0 && klass <= classes.Count ? classes[(int)klass - 1] : null;
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Properties are matched by name as well. The IL2CPP runtime's lookup finds fields
            // only, and it gives zero for an unknown name, as this code does.
            MemberInfo member = type?.GetField(name, all) ?? (MemberInfo)type?.GetProperty(name, all);
            if (member == null) return IntPtr.Zero;
            lock (fields) { fields.Add(member); return (IntPtr)fields.Count; }
        }

        public static IntPtr il2cpp_field_get_value_object(IntPtr field, IntPtr obj)
        {
            MemberInfo member;
            lock (fields) member = fields[(int)field - 1];
            var target = InteropTypes.Il2CppObjectBase.Find(obj) ?? throw new NullReferenceException("Native object is gone.");
            var value = member is FieldInfo f ? f.GetValue(target) : ((PropertyInfo)member).GetValue(target);
            return value is InteropTypes.Il2CppObjectBase native ? native.Pointer : IntPtr.Zero;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] items;
        protected Il2CppArrayBase(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(nint pointer) : base(pointer) { }
    }

    public class Exception : Object
    {
        readonly string message;
        public Exception(string message) => this.message = message;
        /// <summary>
        /// ToString gives only the message, without the type name and stack trace that a .NET or
        /// Il2CppSystem exception's ToString includes.
        /// </summary>
        public override string ToString() => message;
    }

    /// <summary>A native delegate: converted from a managed one, combined with + and -.</summary>
    public class Delegate : Object
    {
        protected System.Delegate target;
        protected static TD Combine<TD>(TD a, TD b, bool add) where TD : Delegate, new()
        {
            var joined = add ? System.Delegate.Combine(a?.target, b?.target) : System.Delegate.Remove(a?.target, b?.target);
            return joined == null ? null : new TD { target = joined };
        }
    }

    public sealed class Action : Delegate
    {
        public static implicit operator Action(System.Action action) => new() { target = action };
        public static Action operator +(Action a, Action b) => Combine(a, b, true);
        public static Action operator -(Action a, Action b) => Combine(a, b, false);
        public void Invoke() => ((System.Action)target)?.Invoke();
    }

    public sealed class Action<T1, T2> : Delegate
    {
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> action) => new() { target = action };
        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) => Combine(a, b, true);
        public static Action<T1, T2> operator -(Action<T1, T2> a, Action<T1, T2> b) => Combine(a, b, false);
        public void Invoke(T1 first, T2 second) => ((System.Action<T1, T2>)target)?.Invoke(first, second);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public interface IReadOnlyCollection<T> { int Count { get; } }

    public class List<T> : Object, IReadOnlyCollection<T>, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> items = new();
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class HashSet<T> : Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.HashSet<T> items = new();
        public int Count => items.Count;
        public bool Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public bool Contains(T item) => items.Contains(item);
        public System.Collections.Generic.HashSet<T>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Object
    {
        readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new();
        /// <summary>
        /// A missing key reads as default here, whereas .NET's Dictionary indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public TValue this[TKey key] { get => items.TryGetValue(key, out var value) ? value : default; set => items[key] = value; }
    }
}

namespace Il2CppSystem.Threading
{
    public struct CancellationToken
    {
        internal CancellationTokenSource source;
        public static CancellationToken None => default;
        public bool IsCancellationRequested => source?.IsCancellationRequested == true;
    }

    public class CancellationTokenSource : Object
    {
        bool disposed;
        public bool IsCancellationRequested { get; private set; }
        public CancellationToken Token => new() { source = this };
        public void Cancel()
        {
            if (disposed) throw new ObjectDisposedException(nameof(CancellationTokenSource));
            IsCancellationRequested = true;
        }
        public void Dispose() => disposed = true;
    }
}
