// Stand-in for the game's stat system (Sons.StatSystem): an actor's stats, of which the plug-in reads and
// writes the health stat. The real values live in the game; here a stat is a current value held under a max.
namespace Sons.StatSystem
{
    /// <summary>One of an actor's stats: a current value between 0 and its max.</summary>
    public class Stat : Il2CppSystem.Object
    {
        /// <summary>The stat's name, as the game lists it.</summary>
        public string _name;
        /// <summary>The value now.</summary>
        public float _currentValue;
        /// <summary>The most the value can be.</summary>
        public float _max;

        /// <summary>The value now.</summary>
        public float GetCurrentValue() => _currentValue;

        /// <summary>Sets the value, kept between 0 and the max.</summary>
        public void SetCurrentValue(float v) => _currentValue = System.Math.Clamp(v, 0f, _max);

        /// <summary>Sets the max; a current value above the new max is brought down to it.</summary>
        public void SetMax(float v)
        {
            _max = System.Math.Max(0f, v);
            if (_currentValue > _max) _currentValue = _max;
        }
    }

    /// <summary>An actor's health: at 0 the actor dies.</summary>
    public class HealthStat : Stat
    {
        /// <summary>A full health stat of the given max.</summary>
        public HealthStat(float max)
        {
            _name = "Health";
            _max = max;
            _currentValue = max;
        }
    }

    /// <summary>The list of an actor's stats.</summary>
    public class StatsManager : Il2CppSystem.Object
    {
        /// <summary>The stats, health among them.</summary>
        public Il2CppSystem.Collections.Generic.List<Stat> Stats = new Il2CppSystem.Collections.Generic.List<Stat>();
    }
}
