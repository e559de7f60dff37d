using System;

namespace KelvinFights.Logic
{
    /// <summary>One move of a JSON move library.</summary>
    public sealed class Move
    {
        public string Id = "";
        public string[] Styles = Array.Empty<string>();
        public MoveKind Kind;
        public string Direction = "";
        public string Limb = "";
        public float Reach;
        public float[] ImpactTimes = Array.Empty<float>();
        /// <summary>The attack kinds, not the defences or the guard.</summary>
        public bool IsAttack => Kind is MoveKind.Punch or MoveKind.Kick or MoveKind.Knee
            or MoveKind.WeaponSwing or MoveKind.WeaponCombo or MoveKind.Elbow or MoveKind.Head;
        /// <summary>
        /// The first of the move's impact times, 0 with none.
        /// </summary>
        public float FirstImpact => ImpactTimes.Length == 0 ? 0 : ImpactTimes[0];
        /// <summary>A weapon combo, a kick other than a front kick, or an uppercut, overhead or heavy move.</summary>
        public bool IsPower => Kind == MoveKind.WeaponCombo ||
            (Kind == MoveKind.Kick && Direction != "front") ||
            Direction is "uppercut" or "overhead" or "heavy";
        /// <summary>
        /// Null for every kind that is not a defence. A dodge whose direction names no slip, sway
        /// or roll counts as a plain dodge.
        /// </summary>
        public Defence? DefenceKind => Kind switch
        {
            MoveKind.Block => Defence.Block,
            MoveKind.Duck => Defence.Duck,
            MoveKind.Dodge => Direction switch
            {
                "slip_left" or "slip_right" => Defence.Slip,
                "sway_back" => Defence.Sway,
                "roll" => Defence.Roll,
                _ => Defence.Dodge
            },
            _ => null
        };
    }
}
