using System;

namespace KelvinFights.Logic;

// What a fight is drawn with: the game's own generator, or one seeded for a replay. Nothing
// here reads the clock or takes a global roll, so the same seed writes the same fight.
public sealed class Dice
{
    readonly Func<float> _next;

    /// <summary>
    /// The same seed gives the same sequence of rolls from System.Random on the same runtime.
    /// </summary>
    public Dice(int seed)
    {
        var r = new Random(seed);
        _next = () => (float)r.NextDouble();
    }

    public Dice(Func<float> next) => _next = next;

    // A fresh roll in [0, 1).
    public float Roll() => _next();

    /// <summary>
    /// Heads when a roll comes in under half.
    /// </summary>
    public bool Coin() => _next() < 0.5f;
}
