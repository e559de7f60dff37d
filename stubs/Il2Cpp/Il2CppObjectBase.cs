// Stand-in for Il2CppInterop's object base (Il2CppInterop.Runtime.InteropTypes): every game and Unity object derives
// from it. There is no native runtime here, so a "pointer" is a unique number that names the managed object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every interop object: a pointer that names it, and the interop casts.</summary>
    public class Il2CppObjectBase
    {
        static long s_lastPointer;
        static int s_sweepAt = 1024;
        static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> s_byPointer = new Dictionary<IntPtr, WeakReference<Il2CppObjectBase>>();

        /// <summary>The (stand-in) native pointer of the object; never 0.</summary>
        public IntPtr Pointer { get; }

        /// <summary>Wraps the object at <paramref name="pointer"/>; the first object made for a pointer stays the one it names.</summary>
        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
            lock (s_byPointer)
            {
                if (!s_byPointer.TryGetValue(pointer, out var known) || !known.TryGetTarget(out _))
                    s_byPointer[pointer] = new WeakReference<Il2CppObjectBase>(this);
                // Short-lived wrappers (arrays handed out each frame) leave dead entries: swept as the table doubles.
                if (s_byPointer.Count >= s_sweepAt)
                {
                    foreach (var dead in s_byPointer.Where(e => !e.Value.TryGetTarget(out _)).Select(e => e.Key).ToList()) s_byPointer.Remove(dead);
                    s_sweepAt = Math.Max(1024, 2 * s_byPointer.Count);
                }
            }
        }

        /// <summary>Makes a new object under a fresh pointer.</summary>
        public Il2CppObjectBase() : this(NewPointer()) { }

        /// <summary>A fresh unique pointer (a counter, never 0).</summary>
        public static IntPtr NewPointer() => (IntPtr)Interlocked.Increment(ref s_lastPointer);

        /// <summary>The object first made under <paramref name="pointer"/>, or null.</summary>
        public static Il2CppObjectBase FromPointer(IntPtr pointer)
        {
            lock (s_byPointer)
                return s_byPointer.TryGetValue(pointer, out var known) && known.TryGetTarget(out var obj) ? obj : null;
        }

        /// <summary>This object as <typeparamref name="T"/>, or null if it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        /// <summary>This object as <typeparamref name="T"/>; throws if it is not one.</summary>
        public T Cast<T>() where T : Il2CppObjectBase
            => this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().FullName} to type {typeof(T).FullName}");
    }
}
