using System;
using System.Globalization;

namespace KelvinFights.Logic
{
    /// <summary>
    /// One kind per verb that Parse accepts; the order here is not written to the wire.
    /// </summary>
    public enum FightMessageKind { Play, Demo, Stop, Impact, Guard, Steps, Clip, Hello, Body, Live, Jolt, React, Own }

    // The one text that crosses the wire. A single word each, so a format change is visible in
    // the change rather than in a spec: anything unknown is refused.
    //   KF1 play <kelvin> <target> <style> <move>    -> that Kelvin swings at that player now
    //   KF1 demo <kelvin> <moves>                    -> shadowbox these moves, nobody there
    //   KF1 stop <kelvin>                            -> put the gloves down
    //   KF1 guard <kelvin> <style|->                 -> keep your hands up (or down) in this style
    //   KF1 steps <kelvin> <1|0>                     -> light feet on, or off
    //   KF1 clip <kelvin> <move>                     -> play this one move where you are stood
    //   KF1 impact <kelvin> <target>                 -> you caught <target> with a punch
    //   KF1 hello                                    -> this client is here
    //   KF1 body <kelvin> <guardWeight> <crouch>     -> settled framing of a Kelvin
    //   KF1 live <kelvin> <target> <kelvinRising>    -> open feet from this frame on
    //   KF1 jolt <kelvin>                            -> answer the hit being walked free
    //   KF1 react <kelvin> <dirX> <dirZ> <low> <reel>-> the replayed hit's own reaction
    //   KF1 own <kelvin> <speed> <dirX> <dirZ> <turn>  -> where that Kelvin is going, judged by its owner
    public sealed class FightMessage
    {
        /// <summary>
        /// Every message must open with this word; Parse refuses any text whose first word differs.
        /// </summary>
        public const string Tag = "KF1";
        const string MirrorWord = "m", BodyWord = "body", LiveWord = "live", JoltWord = "jolt";
        const string ReactWord = "react", OwnWord = "own";
        const string PlayWord = "play", DemoWord = "demo", StopWord = "stop", GuardWord = "guard", NoGuard = "-";
        const string StepsWord = "steps", ClipWord = "clip", HelloWord = "hello", ImpactWord = "impact";
        const string OnWord = "1", OffWord = "0";

        /// <summary>
        /// Parse fills only the fields its kind uses. The rest keep their defaults, so Kelvin is 0
        /// on hello.
        /// </summary>
        public FightMessageKind Kind;
        public ulong Kelvin, Target;     // hosted ids
        public string Style, Move;
        public bool On;                  // steps
        public bool Mirrored;            // a Stance move seen in a mirrored motion set
        public float GuardWeight, CrouchShare;  // body
        public string Levels;            // live
        public float DirX, DirZ;         // react: the shove's direction
        public bool Low, Reel;           // react: stagger or push, and how far over its feet the Kelvin is
        public float Speed;              // own: metres a second, whole-body, after any clamp
        public StepRole Turn;            // own: which direction its turn wants, turning in the stance

        /// <summary>
        /// A mirrored play adds a seventh word, so Parse only accepts six words, or seven ending in
        /// "m".
        /// </summary>
        public static string Play(ulong kelvin, ulong target, string style, string move, bool mirrored = false)
            => $"{Tag} {PlayWord} {kelvin} {target} {Word(style)} {Word(move)}{(mirrored ? " " + MirrorWord : "")}";
        public static string Demo(ulong kelvin, string moves) => $"{Tag} {DemoWord} {kelvin} {Word(moves)}";
        public static string Stop(ulong kelvin) => $"{Tag} {StopWord} {kelvin}";
        public static string Guard(ulong kelvin, string style)
            => $"{Tag} {GuardWord} {kelvin} {(string.IsNullOrEmpty(style) ? NoGuard : Word(style))}";
        public static string Steps(ulong kelvin, bool on) => $"{Tag} {StepsWord} {kelvin} {(on ? OnWord : OffWord)}";
        public static string Clip(ulong kelvin, string clip) => $"{Tag} {ClipWord} {kelvin} {Word(clip)}";
        /// <summary>
        /// The trailing "0" fills the id slot, because Parse checks word 2 as an id for every kind,
        /// hello included.
        /// </summary>
        public static string Hello() => $"{Tag} {HelloWord} 0";
        public static string Impact(ulong kelvin, ulong target) => $"{Tag} {ImpactWord} {kelvin} {target}";
        public static string Body(ulong kelvin, float guard, float crouch)
            => $"{Tag} {BodyWord} {kelvin} {Num(guard)} {Num(crouch)}";
        public static string Live(ulong kelvin, ulong target, string levels)
            => $"{Tag} {LiveWord} {kelvin} {target} {Word(levels)}";
        public static string Jolt(ulong kelvin) => $"{Tag} {JoltWord} {kelvin}";
        public static string React(ulong kelvin, float dx, float dz, bool low, bool reel)
            => $"{Tag} {ReactWord} {kelvin} {Num(dx)} {Num(dz)} {(low ? OnWord : OffWord)} {(reel ? OnWord : OffWord)}";
        public static string Own(ulong kelvin, float speed, float dx, float dz, StepRole turn)
            => $"{Tag} {OwnWord} {kelvin} {Num(speed)} {Num(dx)} {Num(dz)} {(turn == StepRole.None ? NoGuard : turn.ToString())}";
        /// <summary>
        /// Invariant culture keeps a dot decimal on comma-decimal machines. "0.###" keeps three
        /// places, so 0.12345 is sent as "0.123".
        /// </summary>
        static string Num(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        public static FightMessage Parse(string text)
        {
            // Splits on single spaces only: a doubled space yields an empty word and a word count
            // Parse refuses. Null text becomes one empty word, which is refused below.
            var words = (text ?? "").Trim().Split(' ');
            // At least tag, verb and id; each kind below then insists on its exact word count.
            if (words.Length < 3 || words[0] != Tag || !Id(words[2], out var kelvin)) return null;
            ulong target;
            float dx, dz;
            switch (words[1])
            {
                case PlayWord:
                    // Six words, or seven where the seventh is the mirror word; any other seventh
                    // word is refused.
                    if (words.Length != 6 && !(words.Length == 7 && words[6] == MirrorWord)) return null;
                    if (!Id(words[3], out target)) return null;
                    return new FightMessage { Kind = FightMessageKind.Play, Kelvin = kelvin, Target = target, Style = words[4], Move = words[5], Mirrored = words.Length == 7 };
                case DemoWord:
                    if (words.Length != 4) return null;
                    return new FightMessage { Kind = FightMessageKind.Demo, Kelvin = kelvin, Move = words[3] };
                case StopWord:
                    if (words.Length != 3) return null;
                    return new FightMessage { Kind = FightMessageKind.Stop, Kelvin = kelvin };
                case GuardWord:
                    if (words.Length != 4) return null;
                    // "-" reads back as null, the same style Guard writes as "-".
                    return new FightMessage { Kind = FightMessageKind.Guard, Kelvin = kelvin, Style = words[3] == NoGuard ? null : words[3] };
                case StepsWord:
                    if (words.Length != 4 || (words[3] != OnWord && words[3] != OffWord)) return null;
                    return new FightMessage { Kind = FightMessageKind.Steps, Kelvin = kelvin, On = words[3] == OnWord };
                case ClipWord:
                    if (words.Length != 4) return null;
                    return new FightMessage { Kind = FightMessageKind.Clip, Kelvin = kelvin, Move = words[3] };
                case ImpactWord:
                    if (words.Length != 4 || !Id(words[3], out target)) return null;
                    return new FightMessage { Kind = FightMessageKind.Impact, Kelvin = kelvin, Target = target };
                case BodyWord:
                    if (words.Length != 5 || !Finite(words[3], out var guard) || !Finite(words[4], out var crouch)) return null;
                    return new FightMessage { Kind = FightMessageKind.Body, Kelvin = kelvin, GuardWeight = guard, CrouchShare = crouch };
                case LiveWord:
                    if (words.Length != 5 || !Id(words[3], out target)) return null;
                    return new FightMessage { Kind = FightMessageKind.Live, Kelvin = kelvin, Target = target, Levels = words[4] };
                case JoltWord:
                    if (words.Length != 3) return null;
                    return new FightMessage { Kind = FightMessageKind.Jolt, Kelvin = kelvin };
                case ReactWord:
                    if (words.Length != 7 || !Finite(words[3], out dx) || !Finite(words[4], out dz)
                        || !Flag(words[5], out var low) || !Flag(words[6], out var reel)) return null;
                    return new FightMessage { Kind = FightMessageKind.React, Kelvin = kelvin, DirX = dx, DirZ = dz, Low = low, Reel = reel };
                case OwnWord:
                {
                    // A negative speed is refused. The direction is taken as sent and is not
                    // normalised here.
                    if (words.Length != 7 || !Finite(words[3], out var speed) || speed < 0f || !Finite(words[4], out dx)
                        || !Finite(words[5], out dz)) return null;
                    var turn = StepRole.None;
                    // Enum.TryParse also takes numeric text such as "7", so IsDefined refuses
                    // numbers with no member. None is refused because it only travels as "-".
                    if (words[6] != NoGuard && (!Enum.TryParse<StepRole>(words[6], ignoreCase: false, out turn)
                        || turn == StepRole.None || !Enum.IsDefined(typeof(StepRole), turn))) return null;
                    return new FightMessage { Kind = FightMessageKind.Own, Kelvin = kelvin,
                        Speed = speed, DirX = dx, DirZ = dz, Turn = turn };
                }
                case HelloWord:
                    if (words.Length != 3) return null;
                    return new FightMessage { Kind = FightMessageKind.Hello };
                default: return null;
            }
        }
        // Settled framing round-trips at three places. A non-number or an infinite value is
        // refused at the wire; NaN handed to a prefab would ruin it.
        static bool Finite(string s, out float v)
            => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v);
        /// <summary>
        /// Only "1" or "0" parse; any other word returns false, with on left false.
        /// </summary>
        static bool Flag(string s, out bool on) { on = s == OnWord; return s == OnWord || s == OffWord; }
        /// <summary>
        /// NumberStyles.None takes digits only: "+5", "-1", " 5" or "1,000" are all refused.
        /// </summary>
        static bool Id(string s, out ulong id) => ulong.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out id);
        static string Word(string s)
        {
            // A space inside a field would split it into extra words and shift every field after
            // it, so the sender throws rather than write that.
            if (string.IsNullOrEmpty(s) || s.IndexOf(' ') >= 0) throw new ArgumentException($"'{s}' is not one word");
            return s;
        }

        // The gloves each player chose, as a lobby entry: anything but a positive item id reads
        // as bare hands.
        public static string WeaponKey(ulong kelvin) => $"{HostAdvert.Key}.w.{kelvin}";
        /// <summary>
        /// "12" gives 12. "0", "-3", "abc", empty and null all give -1, the bare-hands answer.
        /// </summary>
        public static int ParseWeapon(string value)
            => int.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : -1;
    }
}
