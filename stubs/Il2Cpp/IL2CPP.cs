// Stand-in for Il2CppInterop's runtime entry points (Il2CppInterop.Runtime.IL2CPP) and type injection
// (Il2CppInterop.Runtime.Injection.ClassInjector). Objects here are managed, so a pointer names a managed object and
// an internal call resolves to the stand-in's own implementation.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    /// <summary>The IL2CPP runtime calls the code uses.</summary>
    public static class IL2CPP
    {
        // The engine's internal calls the stand-ins implement, by IL2CPP signature name.
        static readonly Dictionary<string, MethodInfo> s_icalls = new Dictionary<string, MethodInfo>
        {
            ["UnityEngine.AvatarBuilder::BuildHumanAvatarInternal_Injected"] =
                typeof(UnityEngine.AvatarBuilder).GetMethod("BuildHumanAvatarInternal", BindingFlags.Static | BindingFlags.NonPublic),
        };

        /// <summary>The pointer of an object; throws for null.</summary>
        public static IntPtr Il2CppObjectBaseToPtrNotNull(Il2CppObjectBase obj)
            => obj?.Pointer ?? throw new NullReferenceException("Object is null");

        /// <summary>The data of the boxed value at <paramref name="obj"/> (for HumanDescription: the buffer its
        /// summary lays out).</summary>
        public static IntPtr il2cpp_object_unbox(IntPtr obj)
            => Il2CppObjectBase.FromPointer(obj) is UnityEngine.HumanDescription boxed
                ? boxed.Unbox()
                : throw new ArgumentException($"No boxed value the stand-in can unbox at {obj}");

        /// <summary>The internal call <paramref name="signature"/> as a delegate of type T; throws if the engine has none such.</summary>
        public static T ResolveICall<T>(string signature) where T : Delegate
            => s_icalls.TryGetValue(signature, out var method)
                ? (T)Delegate.CreateDelegate(typeof(T), method)
                : throw new MissingMethodException($"Unable to resolve internal call {signature}");
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Registers managed types with the IL2CPP runtime.</summary>
    public static class ClassInjector
    {
        static readonly HashSet<Type> s_registered = new HashSet<Type>();

        /// <summary>Registers T (and, as the runtime needs, its managed bases first); a second call changes nothing.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Register(typeof(T));

        static void Register(Type type)
        {
            if (type == null || !typeof(Il2CppObjectBase).IsAssignableFrom(type) || type.Assembly == typeof(Il2CppObjectBase).Assembly) return;
            if (!s_registered.Add(type)) return;
            Register(type.BaseType);
        }

        /// <summary>True for a type the runtime knows: the game's and Unity's own (the stand-ins), or one registered.</summary>
        internal static bool Known(Type type) => type.Assembly == typeof(Il2CppObjectBase).Assembly || s_registered.Contains(type);
    }
}
