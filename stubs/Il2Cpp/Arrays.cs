// Stand-in for Il2CppInterop's array wrappers (Il2CppInterop.Runtime.InteropTypes.Arrays): here a managed array
// behind the interop surface (Length, indexer, foreach, conversion from T[]).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An interop array: fixed length, indexable, enumerable.</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        /// <summary>The elements.</summary>
        protected readonly T[] Items;

        /// <summary>Wraps <paramref name="items"/> (not copied).</summary>
        protected Il2CppArrayBase(T[] items) { Items = items; }

        /// <summary>Number of elements.</summary>
        public int Length => Items.Length;

        /// <summary>Element at <paramref name="index"/>.</summary>
        public virtual T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        /// <inheritdoc/>
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Array of interop objects.</summary>
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        /// <summary>An array of <paramref name="size"/> nulls.</summary>
        public Il2CppReferenceArray(long size) : base(new T[size]) { }

        /// <summary>Wraps <paramref name="items"/>.</summary>
        public Il2CppReferenceArray(T[] items) : base(items) { }

        /// <summary>Wraps a managed array.</summary>
        public static implicit operator Il2CppReferenceArray<T>(T[] arr) => arr == null ? null : new Il2CppReferenceArray<T>(arr);
    }

    /// <summary>Array of plain values.</summary>
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        /// <summary>An array of <paramref name="size"/> default values.</summary>
        public Il2CppStructArray(long size) : base(new T[size]) { }

        /// <summary>Wraps <paramref name="items"/>.</summary>
        public Il2CppStructArray(T[] items) : base(items) { }

        /// <summary>Wraps a managed array.</summary>
        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
    }

    /// <summary>Array of strings.</summary>
    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        /// <summary>An array of <paramref name="size"/> nulls.</summary>
        public Il2CppStringArray(long size) : base(new string[size]) { }

        /// <summary>Wraps <paramref name="items"/>.</summary>
        public Il2CppStringArray(string[] items) : base(items) { }

        /// <summary>Wraps a managed array.</summary>
        public static implicit operator Il2CppStringArray(string[] arr) => arr == null ? null : new Il2CppStringArray(arr);
    }
}
