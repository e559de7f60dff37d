// Stand-in for the IL2CPP copy of System (namespace Il2CppSystem): the interop Object, ValueType and Type.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    /// <summary>Il2CppSystem.Object: base of the interop objects that are not plain .NET ones.</summary>
    public class Object : Il2CppObjectBase
    {
        /// <summary>Makes a new object under a fresh pointer.</summary>
        public Object() { }

        /// <summary>Wraps the object at <paramref name="pointer"/>.</summary>
        public Object(System.IntPtr pointer) : base(pointer) { }

        /// <summary>The object's runtime type, named like the CLR type.</summary>
        public Type GetIl2CppType() => new Type(GetType());
    }

    /// <summary>Il2CppSystem.ValueType: what the interop makes of a non-blittable struct (a class).</summary>
    public class ValueType : Object
    {
        /// <summary>Makes a new value under a fresh pointer.</summary>
        public ValueType() { }

        /// <summary>Wraps the value at <paramref name="pointer"/>.</summary>
        public ValueType(System.IntPtr pointer) : base(pointer) { }
    }

    /// <summary>Il2CppSystem.Type: the names of a runtime type.</summary>
    public class Type : Object
    {
        readonly System.Type _type;

        /// <summary>Describes the CLR type <paramref name="type"/>.</summary>
        public Type(System.Type type) { _type = type; }

        /// <summary>Namespace-qualified name.</summary>
        public string FullName => _type.FullName;

        /// <summary>Simple name.</summary>
        public string Name => _type.Name;
    }
}
