/*
 * Stand-in for Il2CppInterop and Il2CppSystem: every wrapped object has a Pointer that names it, and
 * a wrapper made from that Pointer with the (IntPtr) constructor acts on the same object; type
 * objects, reference and struct arrays, and the Il2CppSystem list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static readonly Dictionary<IntPtr, Il2CppObjectBase> Objects = new Dictionary<IntPtr, Il2CppObjectBase>();
        private static long _lastPointer;

        public IntPtr Pointer { get; }

        protected Il2CppObjectBase()
        {
            Pointer = new IntPtr(Interlocked.Increment(ref _lastPointer));
            lock (Objects) Objects[Pointer] = this;
        }

        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        // The object the Pointer names; a wrapper reads and writes its state through this.
        protected Il2CppObjectBase Self { get { lock (Objects) return Objects.TryGetValue(Pointer, out var o) ? o : this; } }

        public T TryCast<T>() where T : Il2CppObjectBase => Self as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
        public static Il2CppSystem.Type From(Type type) => new Il2CppSystem.Type(type);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items; }

        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
    }
}

namespace Il2CppSystem
{
    public sealed class Type
    {
        public System.Type ManagedType { get; }
        public Type(System.Type type) { ManagedType = type; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
