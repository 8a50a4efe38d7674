// Stand-in for the IL2CPP interop runtime: a native struct array backed by a managed array, and
// the attributes namespace the mod imports.
using System;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] _items;
        public Il2CppStructArray(long size) => _items = new T[size];
        public Il2CppStructArray(T[] items) => _items = (T[])items.Clone();

        public long Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public Span<T> AsSpan() => _items;
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// <summary>Keeps a member out of the IL2CPP domain.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
