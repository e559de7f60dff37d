// Stand-in for UnityEngine.SceneManagement.Scene: the scene a GameObject is in (none for a prefab).
namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded scene, or the default (invalid) value for objects outside every scene.</summary>
    public struct Scene
    {
        readonly string _name;

        /// <summary>Names a loaded scene.</summary>
        internal Scene(string name) { _name = name; }

        /// <summary>True for a loaded scene.</summary>
        public bool IsValid() => _name != null;
    }
}
