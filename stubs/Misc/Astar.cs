// Stand-in for the A* Pathfinding Project (the global AstarPath and namespace Pathfinding): a path search is a
// straight line from start to end, completed at once, its callback called.
using UnityEngine;

/// <summary>The pathfinder of the scene.</summary>
public class AstarPath : MonoBehaviour
{
    /// <summary>The scene's pathfinder, once it is made; null before.</summary>
    public static AstarPath active;

    /// <summary>The scene's graphs.</summary>
    public Pathfinding.AstarData data = new Pathfinding.AstarData();

    /// <summary>Searches <paramref name="path"/>; here the search completes before this returns.</summary>
    public static void StartPath(Pathfinding.Path path, bool pushToFront, bool assumeInPlayMode) => path.Calculate();

    // Made with the scene: from now on it is the pathfinder.
    private void Awake() => active = this;
}

namespace Pathfinding
{
    /// <summary>Called when a path is complete.</summary>
    public delegate void OnPathDelegate(Path p);

    /// <summary>The graphs of a scene.</summary>
    public class AstarData : Il2CppSystem.Object
    {
        /// <summary>The navmesh graph built from the scene's geometry; null when the scene has none.</summary>
        public RecastGraph recastGraph;
    }

    /// <summary>A navmesh graph.</summary>
    public class RecastGraph : Il2CppSystem.Object
    {
        /// <summary>The steepest walkable slope, in degrees (A*'s default 30).</summary>
        public float maxSlope = 30f;
    }

    /// <summary>A path search and its result.</summary>
    public abstract class Path : Il2CppSystem.Object
    {
        private bool _calculated;

        /// <summary>Called once the path is complete.</summary>
        public OnPathDelegate callback;

        /// <summary>The path's corners, start first; null until it is complete.</summary>
        public Il2CppSystem.Collections.Generic.List<Vector3> vectorPath;

        /// <summary>True when the search failed.</summary>
        public bool error { get; protected set; }

        /// <summary>Why the search failed.</summary>
        public string errorLog { get; protected set; } = "";

        /// <summary>Completes the search now when it is not complete yet.</summary>
        public void BlockUntilCalculated() => Calculate();

        /// <summary>Runs the search once, then calls the callback.</summary>
        internal void Calculate()
        {
            if (_calculated)
            {
                return;
            }
            _calculated = true;
            Search();
            callback?.Invoke(this);
        }

        /// <summary>Finds the path and fills vectorPath.</summary>
        protected abstract void Search();
    }

    /// <summary>A path from one point to another.</summary>
    public class ABPath : Path
    {
        /// <summary>Where the path starts.</summary>
        public Vector3 startPoint;

        /// <summary>Where the path ends.</summary>
        public Vector3 endPoint;

        /// <summary>A path from <paramref name="start"/> to <paramref name="end"/>, to search with AstarPath.StartPath.</summary>
        public static ABPath Construct(Vector3 start, Vector3 end, OnPathDelegate callback)
            => new ABPath { startPoint = start, endPoint = end, callback = callback };

        /// <inheritdoc/>
        protected override void Search()
        {
            // No navmesh here: the way is the straight line.
            vectorPath = new Il2CppSystem.Collections.Generic.List<Vector3>();
            vectorPath.Add(startPoint);
            vectorPath.Add(endPoint);
        }
    }
}
