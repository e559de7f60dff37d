using System;
using System.Collections.Generic;
using System.Globalization;

namespace KelvinFights.Logic
{
    // The facts the picker is given: nothing it has to reach into the game for, so
    // it runs, and is proved, with nothing but this file. Meters, angles, seconds.
    public sealed class Situation
    {
        public float Distance;
        public float Facing;      // how far off its eyes the enemy is, degrees
        public float FightSeconds; // how long it has been in this fight
    }

    // One thought: what it does, where it holds, how long it stays at it, and
    // what stops it.
    public sealed class Thought
    {
        public Act Act;
        /// <summary>
        /// Bounds left unset never restrict, and distance and facing bounds are inclusive.
        /// </summary>
        public float MaxMeters = float.MaxValue;
        public float MinMeters;
        public float MaxFacing = 180f;     // straight ahead is zero
        public float MinFacing;
        public float MinFightSeconds;      // how long it has been in the fight
        public float Chance = 1f;          // rolled each time it is checked
        public Tier RunTier;               // what cuts it short: anything above this tier
        public float RunDelay;             // for this much of its time, nothing up to its group's tier does
        public float MinSeconds;           // how long it means to stay at it...
        public float MaxSeconds;           // ...a new roll for it, between the two
        /// <summary>
        /// With the stop defaults, Stops is false unless facing exceeds 180. Every stop test is
        /// strict.
        /// </summary>
        public float StopBelow;  // how close it lets the enemy come
        public float StopBeyond = float.MaxValue;
        public float StopFacing = 180f;
        public float ToMeters;   // how close it means to be when it stops walking
        public float HoldSeconds; // with it still this close before the next thought
        public float AngleMin;    // to the side it means to be, degrees off the enemy
        public float AngleMax;
        public float OutMin;      // and how far past the enemy, to walk the long way around
        public float OutMax;

        public bool Stops(Situation s) =>
            s.Distance < StopBelow || s.Distance > StopBeyond || s.Facing > StopFacing;

        /// <summary>
        /// The chance is rolled last and only when below one, so roll() is called only for a
        /// thought whose other bounds already hold. Tests that count rolls depend on this.
        /// </summary>
        public bool Holds(Situation s, Func<float> roll) =>
            s.Distance >= MinMeters && s.Distance <= MaxMeters
            && s.Facing <= MaxFacing && s.Facing >= MinFacing
            && s.FightSeconds >= MinFightSeconds
            && (Chance >= 1f || roll() < Chance);
    }

    // One case and the thoughts it may take, in order.
    public sealed class Group
    {
        public string Name;
        public Tier Tier;
        public float CooldownMin;
        public float CooldownMax;
        public bool Fallback;    // only when nothing listed holds
        /// <summary>
        /// Order matters: the first thought that holds is taken, and a later one is tried only
        /// after an earlier one fails, its chance roll included.
        /// </summary>
        public Thought[] Thoughts;
    }

    // What was chosen, and the group it came from, so that group's cooldown can
    // be started with it.
    public sealed class Choice
    {
        public Group Group;
        public Thought Thought;
    }

    public static class CannibalChoice
    {
        // How it reads its distance to the enemy.
        const float VeryClose = 2f, Near = 20f, Far = 60f;

        // Chosen in order within a tier.
        public static readonly Group[] Table =
        {
            new Group { Name = "Attack Reaction", Tier = Tier.High,
                Thoughts = new[] { new Thought { Act = Act.Strike, MaxMeters = VeryClose, RunTier = Tier.VeryHigh } },
            },
            new Group { Name = "Combo Attack Reaction", Tier = Tier.High, CooldownMin = 1f, CooldownMax = 1f,
                Thoughts = new[] { new Thought { Act = Act.Combo, MaxMeters = VeryClose, MaxFacing = 50f, RunTier = Tier.VeryHigh } },
            },
            new Group { Name = "Back Away Reaction", Tier = Tier.High,
                Thoughts = new[]
                {
                    new Thought { Act = Act.BackAway, MaxMeters = VeryClose, MaxFacing = 85f,
                                  MinSeconds = 1f, MaxSeconds = 3f, RunDelay = 1f },
                },
            },

            new Group { Name = "Circle Enemy Reaction", Tier = Tier.High, CooldownMin = 6f, CooldownMax = 12f,
                Thoughts = new[]
                {
                    new Thought { Act = Act.CircleLeft, MinMeters = 1.2f, MaxMeters = 3.8f, MaxFacing = 50f,
                                  Chance = 0.55f, MinSeconds = 5f, MaxSeconds = 9f,
                                  StopBelow = 1.2f, StopBeyond = 4f, StopFacing = 50f, RunDelay = 1.5f },
                    new Thought { Act = Act.CircleRight, MinMeters = 1f, MaxMeters = 3.6f, MaxFacing = 55f,
                                  MinSeconds = 5f, MaxSeconds = 9f,
                                  StopBelow = 1f, StopBeyond = 3.8f, StopFacing = 55f, RunDelay = 1.5f },
                },
            },
            new Group { Name = "Block Anticipate", Tier = Tier.High, CooldownMin = 3f, CooldownMax = 8f,
                Thoughts = new[]
                {
                    new Thought { Act = Act.Block, MaxMeters = VeryClose, MaxFacing = 75f,
                                  MinSeconds = 1f, MaxSeconds = 3f, StopFacing = 75f, RunTier = Tier.High },
                },
            },
            new Group { Name = "Dodge Anticipate", Tier = Tier.High, CooldownMin = 3f, CooldownMax = 8f,
                Thoughts = new[]
                {
                    new Thought { Act = Act.Dodge, MaxMeters = VeryClose, MaxFacing = 75f, Chance = 0.4f, RunTier = Tier.High },
                    new Thought { Act = Act.Dodge, MaxMeters = VeryClose, MinFacing = 90f, RunTier = Tier.High },
                },
            },

            // Close in on the enemy  (Low).
            new Group { Name = "Attack", Tier = Tier.Low, CooldownMin = 2f, CooldownMax = 2f,
                Thoughts = new[]
                {
                    new Thought { Act = Act.Lunge, MinMeters = 1.8f, MaxMeters = 3.4f, MaxFacing = 50f, Chance = 0.5f },
                    new Thought { Act = Act.WalkIn, MinMeters = 1.5f, MaxMeters = 10f, Chance = 0.6f, RunTier = Tier.High },
                },
            },
            new Group { Name = "Run To Attack", Tier = Tier.Low, CooldownMin = 3f, CooldownMax = 4f,
                Thoughts = new[]
                {
                    new Thought { Act = Act.JumpAttack, MinMeters = 5.5f, MaxMeters = Near, Chance = 0.36f, RunTier = Tier.High },
                    new Thought { Act = Act.RunAttack, MinMeters = 4f, MaxMeters = Far, Chance = 0.8f, RunTier = Tier.High },
                },
            },
            new Group { Name = "Step Back Cautious", Tier = Tier.Low, CooldownMin = 4f, CooldownMax = 6f,
                Thoughts = new[]
                {
                    new Thought { Act = Act.StepBack, MaxMeters = 15f, MaxFacing = 60f,
                                  MinSeconds = 2.4f, MaxSeconds = 2.4f, StopFacing = 90f },
                },
            },
            new Group { Name = "Taunt", Tier = Tier.Low, CooldownMin = 15f, CooldownMax = 25f,
                Thoughts = new[]
                {
                    new Thought { Act = Act.Taunt, MinMeters = 3f, MaxMeters = Near, MinFightSeconds = 6f },
                    new Thought { Act = Act.Taunt, MinMeters = 2f, MaxMeters = Near, MinFightSeconds = 10f },
                    new Thought { Act = Act.Taunt, MaxMeters = Far, MinFightSeconds = 10f },
                },
            },
            new Group { Name = "Watch Enemy", Tier = Tier.Low, CooldownMin = 1f, CooldownMax = 1f,
                Thoughts = new[]
                {
                    // standing far off first; then closer by, until it comes too near
                    new Thought { Act = Act.WatchLong, MinMeters = 5.5f, MaxMeters = Far, MaxFacing = 90f, Chance = 0.4f,
                                  MinSeconds = 6f, MaxSeconds = 12f, StopBelow = 5f, StopFacing = 90f },
                    new Thought { Act = Act.Watch, MinMeters = 2.5f, MaxMeters = Far, MinSeconds = 2f, MaxSeconds = 4f,
                                  StopBelow = 2.5f },
                },
            },
            new Group { Name = "Move Closer", Tier = Tier.Low, CooldownMin = 1f, CooldownMax = 1f,
                Thoughts = new[]
                {
                    new Thought { Act = Act.MoveCloser, MinMeters = 10f, MaxMeters = Far, ToMeters = 8f, HoldSeconds = 2f },
                },
            },
            new Group { Name = "Flank Enemy", Tier = Tier.Low, CooldownMin = 2f, CooldownMax = 2f,
                Thoughts = new[]
                {
                    // a long way to the side, running
                    new Thought { Act = Act.FlankRun, MinMeters = 8f, MaxMeters = Near, Chance = 0.6f,
                                  AngleMin = 35f, AngleMax = Far, ToMeters = 3f, HoldSeconds = 2f },
                    // started too close to get the long way around: a pace back out first
                    new Thought { Act = Act.FlankWalkBack, MaxMeters = 4.5f, MaxFacing = 45f, Chance = 0.5f,
                                  AngleMin = 15f, AngleMax = 55f, OutMin = 3f, OutMax = 6f, ToMeters = 1f },
                    new Thought { Act = Act.FlankWalk, MaxMeters = Near, MaxFacing = 60f,
                                  AngleMin = 25f, AngleMax = 50f, ToMeters = 1f },
                },
            },
            // Nothing asked and nothing known: face it and stand.
            new Group { Name = "Idle Face Enemy", Tier = Tier.Low, Fallback = true,
                Thoughts = new[] { new Thought { Act = Act.IdleFace, MaxMeters = Far, MinSeconds = 1f, MaxSeconds = 2f } },
            },
        };

        // Answers to events, outside the table: nothing below VeryHigh stops these.
        public static readonly Choice Revenge = Event("Attack On Damaged", Act.Strike, 0f, 0f);
        /// <summary>
        /// Counter alone cools down, for 1–2 s, and the others have none. With RunTier VeryHigh,
        /// InterruptFrom gives the tier above VeryHigh.
        /// </summary>
        public static readonly Choice Counter = Event("Counter Reaction", Act.Strike, 1f, 2f);
        public static readonly Choice HurtBackOff = Event("Hurt Back Off", Act.BackAway, 0f, 0f);
        public static readonly Choice Punish = Event("Punish Stunned", Act.Combo, 0f, 0f);

        public const float CounterChance = 0.7f;
        public const float VeryCloseMeters = 2f;

        /// <summary>
        /// The group and its choice share one thought, so Choice.Thought is always the group's only
        /// entry. These groups are not in Table, so Pick never returns them.
        /// </summary>
        static Choice Event(string name, Act act, float cdMin, float cdMax)
        {
            var t = new Thought { Act = act, RunTier = Tier.VeryHigh };
            return new Choice { Group = new Group { Name = name, Tier = Tier.VeryHigh, CooldownMin = cdMin, CooldownMax = cdMax, Thoughts = new[] { t } }, Thought = t };
        }

        // Highest tier first. Within a tier, the groups off cooldown, not weighted
        // out, and with a thought that holds are rolled between by their weights.
        // A fallback is taken only when nothing else at its tier holds; with
        // nothing at all, the next tier down is tried.
        public static Choice Pick(Situation s, IReadOnlyDictionary<string, float> coolUntil,
                                  float now, IReadOnlyDictionary<string, float> weights, Func<float> roll,
                                  Tier from = Tier.Low)
        {
            var ties = new List<Choice>();
            // Relies on Tier being ordered by value, from VeryHigh down to from, inclusive.
            // Passing InterruptFrom's result as from limits the search to tiers that may cut short
            // what is running.
            for (Tier tier = Tier.VeryHigh; tier >= from; tier--)
            {
                ties.Clear();
                Choice fallback = null;
                float total = 0f;
                foreach (var g in Table)
                {
                    if (g.Tier != tier) continue;
                    // Cooldowns are keyed by group name. A group with no entry, or whose time has
                    // come, is free.
                    if (coolUntil != null && coolUntil.TryGetValue(g.Name, out float free) && now < free) continue;
                    // The weight dictionary's own comparer decides whether names match by case,
                    // and Weights builds one that ignores it.
                    float w = weights != null && weights.TryGetValue(g.Name, out float given) ? given : 1f;
                    if (w <= 0f) continue; // switched off in the config
                    Thought held = null;
                    foreach (var t in g.Thoughts)
                        if (t.Holds(s, roll)) { held = t; break; }
                    if (held == null) continue;
                    var c = new Choice { Group = g, Thought = held };
                    // A fallback still has to be off cooldown, weighted in and holding. Only the
                    // first such one is kept, and it adds nothing to the total.
                    if (g.Fallback) { fallback ??= c; continue; }
                    ties.Add(c);
                    total += w;
                }
                if (ties.Count == 0)
                {
                    if (fallback != null) return fallback;
                    continue; // nothing held at this tier, and there's no fallback: down one
                }

                // weighted roll between the groups that hold
                float r = roll() * total;
                // Ties stay in Table order. With Attack 1, Taunt 0.5 and Watch Enemy 1.5 the total
                // is 3, and a roll of 0.4 gives 1.2. That is 0.2 after Attack and −0.3 after
                // Taunt, so Taunt is chosen.
                foreach (var c in ties)
                {
                    r -= weights != null && weights.TryGetValue(c.Group.Name, out float w) ? w : 1f;
                    if (r < 0f) return c;
                }
                // Reached only if roll() returns 1 or more, or rounding leaves r at zero.
                return ties[ties.Count - 1];
            }
            // Callers must expect null: beyond 60 m nothing in the table holds, not even the
            // fallback.
            return null;
        }

        // The lowest tier that can interrupt Choice c while it's still running
        public static Tier InterruptFrom(Choice c, float runningFor)
        {
            // Walk In has RunTier High in a Low group, so it can be cut short from the tier above
            // High. For its first second, Back Away Reaction is lifted to its group's High when
            // its RunTier is lower.
            Tier cut = c.Thought.RunTier;
            // a thought can hold for a while, not just an instant
            if (runningFor < c.Thought.RunDelay && c.Group.Tier > cut) cut = c.Group.Tier;
            // The tier just above cut, by enum value.
            return cut + 1;
        }

        /// <summary>
        /// Linear between the bounds: Circle Left's 5–9 s with a roll of 0.5 gives 7 s. Equal
        /// bounds, as Step Back Cautious's 2.4, ignore the roll.
        /// </summary>
        public static float Seconds(Thought t, float roll) =>
            t.MinSeconds + roll * (t.MaxSeconds - t.MinSeconds);

        /// <summary>
        /// Taunt's 15–25 s with a roll of 0.3 gives 18 s. The event answers other than Counter give
        /// 0.
        /// </summary>
        public static float Cooldown(Group g, float roll) =>
            g.CooldownMin + roll * (g.CooldownMax - g.CooldownMin);

        // "Taunt=0,Move Closer=2.5": a weight per case; a case not named keeps
        // a weight of one, a zero leaves it out.
        public static Dictionary<string, float> Weights(string list, List<string> bad = null)
        {
            var w = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // The last '=' splits, so a name may contain '='. A repeated name keeps its last
                // value, and negative or unreadable values go to bad instead.
                int eq = raw.LastIndexOf('=');
                if (eq > 0 && float.TryParse(raw.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v >= 0f)
                    w[raw.Substring(0, eq).Trim()] = v;
                else bad?.Add(raw);
            }
            return w;
        }
    }
}
