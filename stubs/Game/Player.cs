// Stand-ins for the game's small shared pieces: the local player's handles (TheForest.Utils.LocalPlayer), the
// singleton base (Endnight.Types), the virtual cursor anchor (TheForest.UI), the movement speed set
// (Sons.Animation.Mae), and the namespaces the plug-in imports without taking anything from them
// (Sons, Endnight.Extensions, Endnight.Rendering, AnimatorEvent).
using Sons.Inventory;
using UnityEngine;

namespace TheForest.Utils
{
    /// <summary>The local player, as the game hands him out: set by the world when the player comes into it.</summary>
    public static class LocalPlayer
    {
        /// <summary>The player's root transform; null while no player is in the world.</summary>
        public static Transform Transform { get; set; }

        /// <summary>The player's inventory; null while no player is in the world.</summary>
        public static PlayerInventory Inventory { get; set; }
    }
}

namespace TheForest.UI
{
    /// <summary>A point of a menu page the virtual cursor snaps to; it only marks a place.</summary>
    public class VirtualCursorSnapAnchor : MonoBehaviour
    {
    }
}

namespace Endnight.Types
{
    /// <summary>A component the game keeps one of: the last one woken is the instance.</summary>
    public class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
    {
        /// <summary>The live instance, or null.</summary>
        public static T _instance;

        /// <summary>Made the instance as soon as it is added.</summary>
        protected virtual void Awake() => _instance = (T)this;

        /// <summary>The live instance; false when there is none (none made yet, or it was destroyed).</summary>
        public static bool TryGetInstance(out T instance)
        {
            if (_instance == null)
                // A subclass with its own Awake never ran the one above: the instance is found among the live objects.
                foreach (T found in Resources.FindObjectsOfTypeAll<T>())
                    if (found != null) { _instance = found; break; }
            instance = _instance;
            return instance != null;
        }
    }
}

namespace Sons.Animation.Mae
{
    /// <summary>A locomotion speed band in the game's speed units (0.3 walk, 0.6 jog, 1 full run).</summary>
    public struct SpeedRangeSet
    {
        /// <summary>The slowest and fastest speed of the band, in the game's units.</summary>
        public float Min, Max;

        /// <summary>The band of one speed.</summary>
        public static SpeedRangeSet Convert(float speed) => new SpeedRangeSet { Min = speed, Max = speed };
    }
}

namespace Sons
{
    /// <summary>Holds nothing the plug-in uses; the namespace exists because the plug-in imports it.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Endnight.Extensions
{
    /// <summary>Holds nothing the plug-in uses; the namespace exists because the plug-in imports it.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Endnight.Rendering
{
    /// <summary>Holds nothing the plug-in uses; the namespace exists because the plug-in imports it.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace AnimatorEvent
{
    /// <summary>Holds nothing the plug-in uses; the namespace exists because the plug-in imports it.</summary>
    internal static class NamespaceMarker
    {
    }
}
