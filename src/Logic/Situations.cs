using System;

namespace KelvinFights.Logic
{
    public static class Situations
    {
        /// <summary>The most motion spent catching the aim during a turn.</summary>
        public const float TurnSlideMeters = 0.05f;

        /// <summary>What can land on him: the world, or the player with
        /// friendly fire on.</summary>
        public static bool LetsImpact(Touched what, bool friendlyFire)
        {
            return what == Touched.Object
                || (what == Touched.Player && friendlyFire);
        }

        /// <summary>Only an enemy's own hit ends his stun.</summary>
        public static bool ClosesBlow(Touched what)
        {
            return what == Touched.Enemy;
        }

        /// <summary>Whether the blow may take a limb off: only one from an
        /// item, a heavy item or a shot.</summary>
        public static bool MayDismember(DamageSource? from)
        {
            // A null source never dismembers.
            return from == DamageSource.Item
                || from == DamageSource.ItemHeavy
                || from == DamageSource.Shot;
        }

        /// <summary>How far he backs off when the room closes in: the clear
        /// distance, when he is inside it.</summary>
        public static float WaitBack(float flatDistance, float clear)
        {
            // A clear distance of 0 or less never backs him off.
            return clear > 0f && flatDistance < clear ? clear : 0f;
        }

        /// <summary>Whether he gave up without turning for the open air when
        /// the player moves away less than the clear distance: only when
        /// there was a follow-through to give up.</summary>
        public static bool MissedOpening(float blowAt, float hitAt, float distance, float within)
        {
            // A negative blowAt means no blow was recorded.
            return blowAt >= 0f && hitAt < blowAt && within > 0f && distance <= within;
        }

        /// <summary>How much motion to spend catching the aim: a turn is
        /// allowed no more than TurnSlideMeters.</summary>
        public static float SlideLimit(bool turn, float general)
        {
            return turn ? Math.Min(TurnSlideMeters, general) : general;
        }

        /// <summary>Counted as staggered when the stun state is acting or a
        /// hit-chain blow is playing, unless he is down.</summary>
        public static bool Stunned(bool stateListed, bool inHitReaction, bool down)
        {
            return !down && (stateListed || inHitReaction);
        }

        /// <summary>
        /// Guarding counts as meeting a blow only when it is aimed at him, or
        /// when he is turned to him and the aim is not known.
        /// </summary>
        public static bool DefendsAgainst(Aim aim, bool turnedToHim)
        {
            return aim == Aim.Him || (aim == Aim.Unknown && turnedToHim);
        }

        /// <summary>A blocking answer needs a clear line, but only when that
        /// is checked.</summary>
        public static bool LineLetsDefend(bool check, bool blocked)
        {
            return !check || !blocked;
        }

        /// <summary>
        /// Whether a line stops at a body it passes: id 0 always, other bodies
        /// only when bodies block, and never the body it is asked about or
        /// the one the writer means.
        /// </summary>
        public static bool StopsRay(int owner, int him, int enemy, bool bodiesBlock)
        {
            // Owner id 0 always stops the line, even when it matches him or the enemy.
            return owner == 0 || (bodiesBlock && owner != him && owner != enemy);
        }

        /// <summary>
        /// Whether the target lies outside the cone about the facing, and if
        /// so the push away from the middle of the two directions (sideways
        /// when they are opposed).
        /// </summary>
        public static bool KeepInFront(float tx, float tz, float ox, float oz,
            float coneDegrees, out float sx, out float sz)
        {
            sx = sz = 0f;
            float tl = (float)Math.Sqrt(tx * tx + tz * tz);
            float ol = (float)Math.Sqrt(ox * ox + oz * oz);
            if (coneDegrees <= 0f || tl < 1e-4f || ol < 1e-4f) return false;
            tx /= tl; tz /= tl; ox /= ol; oz /= ol;
            if (Math.Acos(Math.Max(-1.0, Math.Min(1.0, tx * ox + tz * oz)))
                * 180.0 / Math.PI <= coneDegrees) return false;
            // The push points away from the bisector of the two directions. E.g. facing (0,1),
            // target (1,0), cone 60: 90 degrees is outside, and the push is (-0.707, -0.707).
            float mx = tx + ox, mz = tz + oz;
            float ml = (float)Math.Sqrt(mx * mx + mz * mz);
            if (ml < 1e-3f)
            {
                // Opposed directions leave no bisector, so the push is the target turned a
                // quarter.
                sx = tz; sz = -tx;
                return true;
            }
            sx = -mx / ml;
            sz = -mz / ml;
            return true;
        }

        /// <summary>
        /// Whose impact this is: his, when it landed on him and either no
        /// source is known or the source is that Kelvin.
        /// </summary>
        public static bool KelvinsImpact(bool landedOnThis, bool sourceKnown, bool sourceIsThatKelvin)
        {
            return landedOnThis && (!sourceKnown || sourceIsThatKelvin);
        }

        /// <summary>
        /// A combo's state, at the moment he chooses an answer: `blowIndex`
        /// is the blow about to open, `blows` the count, `inChain` whether
        /// one is already running, `comboLeft` its budget. True for the last
        /// blow of the combo.
        /// </summary>
        public static bool ComboEnder(int blowIndex, int blows, bool inChain, int comboLeft)
        {
            // The last blow ends a running chain only when its budget is spent. Outside a chain,
            // only a combo of two or more blows has an ender.
            if (blows <= 0 || blowIndex != blows - 1) return false;
            return inChain ? comboLeft <= 0 : blows >= 2;
        }

        /// <summary>
        /// Perfect always answers with a dodge.
        /// </summary>
        public static Answer PerfectAnswer(bool perfect, Answer chosen)
        {
            return perfect ? Answer.Dodge : chosen;
        }

        /// <summary>A perfect answer defends every time.</summary>
        public static float DefendChance(bool perfect, float chance)
        {
            return perfect ? 1f : chance;
        }

        /// <summary>Perfect succeeds at its defence every time.</summary>
        public static float DefenceSuccess(bool perfect, float success)
        {
            return perfect ? 1f : success;
        }
    }
}
