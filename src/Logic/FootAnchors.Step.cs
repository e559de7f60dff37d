using System;

namespace KelvinFights.Logic
{
    // The stepping half: a planted foot holds its spot while the body moves off it, then steps to
    // where the pose puts it, one foot at a time, higher and quicker the faster the body goes; a
    // foot the pose lifts, or all of them once the anchors are let go, eases back to the pose.
    public sealed partial class FootAnchors
    {
        /// <summary>
        /// A step whose way is longer than the law's reach runs this many times faster, to catch
        /// up.
        /// </summary>
        const float HurryRate = 2f;

        /// <summary>
        /// One frame of both feet. The pose puts the left foot at (lx, lz) and the right at
        /// (rx, rz), each down on the ground or not, and the body moves at (vx, vz) metres per
        /// second. While <paramref name="own"/> holds, the anchors keep a down foot on its spot and
        /// step it; a lifted foot, or every foot without it, goes back to the pose over the law's
        /// release time.
        /// </summary>
        internal void Step(float lx, float lz, bool lDown, float rx, float rz, bool rDown,
                           float vx, float vz, float dt, in AnchorLaw law, bool own)
        {
            _poseX[Left] = lx; _poseZ[Left] = lz;
            _poseX[Right] = rx; _poseZ[Right] = rz;
            if (!Started)
            {
                // A fresh start stands each foot where the pose has it, already handed to the
                // pose, so a down foot is planted right there on its first tick.
                for (int i = Left; i <= Right; i++)
                {
                    _oldX[i] = _toX[i] = X[i] = _poseX[i];
                    _oldZ[i] = _toZ[i] = Z[i] = _poseZ[i];
                    Lift[i] = 0f;
                    _progress[i] = 1f;
                    _free[i] = 1f;
                    _mode[i] = FootMode.Free;
                }
                Started = true;
            }

            float speed = (float)Math.Sqrt(vx * vx + vz * vz);
            float rate = Math.Max(law.MinRate, law.RateBase + law.RatePerSpeed * speed);
            float lift = Math.Min(law.LiftMax, law.LiftPerSpeedSquared * speed * speed);
            // Cut into even ticks no longer than the physics step, so a long frame can end one
            // foot's step and start the other's as the physics rate would.
            int ticks = (int)Math.Ceiling(dt / FixedStep - 1e-3f);
            for (int t = 0; t < ticks; t++)
            {
                Tick(Left, own && lDown, dt / ticks, rate, lift, in law);
                Tick(Right, own && rDown, dt / ticks, rate, lift, in law);
            }
        }

        void Tick(int i, bool held, float h, float rate, float lift, in AnchorLaw law)
        {
            if (!held)
            {
                Release(i, h, law.ReleaseSeconds);
                return;
            }
            if (_mode[i] == FootMode.Free)
            {
                // Taken back where it shows now, so nothing jumps.
                _oldX[i] = _toX[i] = X[i];
                _oldZ[i] = _toZ[i] = Z[i];
                _progress[i] = 1f;
                _free[i] = 0f;
                Lift[i] = 0f;
                _mode[i] = FootMode.Planted;
            }

            float reach2 = law.ReachMeters * law.ReachMeters;
            if (_mode[i] == FootMode.Planted)
            {
                float step2 = law.StepMeters * law.StepMeters, pose2 = Pose2(i);
                int other = Right - i;
                // One foot at a time, the one farther behind first (the left on a tie); past the
                // reach a foot goes at once.
                bool turn = _mode[other] != FootMode.Stepping
                    && (_mode[other] != FootMode.Planted || Pose2(other) <= pose2 || Pose2(other) <= step2);
                if (!(pose2 > reach2 || (pose2 > step2 && turn)))
                {
                    X[i] = _oldX[i];
                    Z[i] = _oldZ[i];
                    Lift[i] = 0f;
                    return;
                }
                _progress[i] = 0f;
                _mode[i] = FootMode.Stepping;
            }

            // Too slow a rate holds a stepping foot where it is.
            if (rate < SlowestRate) return;
            // It lands where the pose has it when it lands.
            _toX[i] = _poseX[i];
            _toZ[i] = _poseZ[i];
            float off2 = Off2(i);
            bool hurried = off2 > reach2;
            _progress[i] += (hurried ? rate * HurryRate : rate) * h;
            if (_progress[i] >= 1f)
            {
                // A foot set down a few centimetres over is settled, not a step shown.
                if (off2 > MovingSquared)
                {
                    Steps++;
                    if (hurried) Hurried++;
                }
                _oldX[i] = X[i] = _toX[i];
                _oldZ[i] = Z[i] = _toZ[i];
                _progress[i] = 1f;
                Lift[i] = 0f;
                _mode[i] = FootMode.Planted;
                return;
            }
            // Eased in and out along the ground, and lifted most halfway.
            float p = _progress[i], s = p * p * (3f - 2f * p);
            X[i] = _oldX[i] + (_toX[i] - _oldX[i]) * s;
            Z[i] = _oldZ[i] + (_toZ[i] - _oldZ[i]) * s;
            Lift[i] = lift * (float)Math.Sin(Math.PI * p);
        }

        /// <summary>
        /// Hands a foot back to the pose: its share of the pose grows to 1 over the release time,
        /// from wherever it showed when let go.
        /// </summary>
        void Release(int i, float h, float seconds)
        {
            if (_mode[i] != FootMode.Free)
            {
                _oldX[i] = X[i];
                _oldZ[i] = Z[i];
                _progress[i] = 1f;
                _mode[i] = FootMode.Free;
            }
            float was = _free[i], share = seconds > 0f ? was + h / seconds : 1f;
            // Ticks that add up to the release time end it, whatever their rounding.
            _free[i] = share < 1f - 1e-4f ? share : 1f;
            // The lift sinks with the share still held.
            Lift[i] = was < 1f ? Lift[i] * (1f - _free[i]) / (1f - was) : 0f;
            X[i] = _oldX[i] + (_poseX[i] - _oldX[i]) * _free[i];
            Z[i] = _oldZ[i] + (_poseZ[i] - _oldZ[i]) * _free[i];
        }
    }
}
