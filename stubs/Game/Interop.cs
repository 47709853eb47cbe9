// Stand-in for Il2CppInterop.Runtime: the managed wrapper base of every game object, and the
// wrapped arrays the game's API takes and returns.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long lastPointer;

        /// <summary>Unique per object, like the native object's address.</summary>
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref lastPointer));

        public virtual bool WasCollected => false;

        public T TryCast<T>() where T : Il2CppObjectBase { return this as T; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A wrapped array, made from an array or any sequence.</summary>
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] items;
        protected Il2CppArrayBase(IEnumerable<T> items) { this.items = new List<T>(items).ToArray(); }
        public int Length => items.Length;
        public T this[int i] { get { return items[i]; } set { items[i] = value; } }
        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)items).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(IEnumerable<T> items) : base(items) { }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(IEnumerable<T> items) : base(items) { }
    }
}
