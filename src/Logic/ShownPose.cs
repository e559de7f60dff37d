/*
 * Turns a writer's skeleton pose, held as packed x,y,z joint positions, into a shown pose and a
 * list of bone operations that reproduce it. Frame first lets each bone's direction lag the
 * writer's through ShownTurn unless Own or the flags hand it over. It then records per-bone
 * quaternion turns and moves that carry a scratch copy of the writer's pose onto that result.
 * After ShownBody shifts the whole body, Leg re-solves each leg as a two-bone chain toward a foot
 * target and records its turns from ShiftAt on. The constructor must find Hips and all eight leg
 * bones for Ready to hold; otherwise Frame does nothing.
 */
using System;

namespace KelvinFights.Logic
{
    public sealed class ShownPose
    {
        /// <summary>
        /// Stand starts as Bind and is handed to Body.Step on every Frame.
        /// </summary>
        public Standing Stand = Bind;
        public static readonly Standing Bind = new Standing
        {
            Ankle = 0.0708f,
            Toe = -0.0081f,
            Hips = 0.983f,
        };

        private readonly int _n;
        private readonly int _hips;
        private readonly int[] _parent;
        /// <summary>
        /// _main[p] is the lowest-index child sharing p's Left/Right/no prefix; Frame aims p by
        /// this child and places the other children, kept in _others, by position.
        /// </summary>
        private readonly int[] _main;
        /// <summary>
        /// _order lists every bone with each parent ahead of its children, so a pass over it always
        /// sees final parent positions.
        /// </summary>
        private readonly int[] _order;
        private readonly int[][] _others;
        /// <summary>
        /// _below[j] holds every descendant of j, not just direct children, so a turn or move of j
        /// drags all of them.
        /// </summary>
        private readonly int[][] _below;
        private readonly ShownTurn _turn = new ShownTurn();
        /// <summary>
        /// Per-bone lag acceleration in radians per second squared; it is zero for names ShownTurn
        /// does not list, which leaves those bones unlagged.
        /// </summary>
        private readonly float[] _accel;
        private readonly bool[] _legBone;
        private readonly float[] _pose, _scratch;
        private readonly ShownTurn.Seg[] _segs;
        private readonly ShownTurn.Seg[] _sides = { new ShownTurn.Seg(), new ShownTurn.Seg() };
        private readonly ShownTurn.Seg[] _thighs = { new ShownTurn.Seg(), new ShownTurn.Seg() };

        /// <summary>
        /// Op list refilled by each Frame. Each of the first Ops entries is either a turn, with
        /// OpRot holding x,y,z,w of a unit quaternion and OpMove false, or a move, with OpRot
        /// holding the absolute target position, w 0 and OpMove true.
        /// </summary>
        public readonly int[] OpBone;
        public readonly bool[] OpMove;
        public readonly float[] OpRot;
        public int Ops;

        /// <summary>
        /// ShiftAt is the op index where leg ops begin; ShiftX..Z is the body shift applied to p
        /// between the two groups.
        /// </summary>
        public int ShiftAt;
        public float ShiftX, ShiftY, ShiftZ;

        /// <summary>
        /// For side 0 (left) and 1 (right): the UpLeg, Leg, Foot and ToeBase indices, or -1 when a
        /// name is missing.
        /// </summary>
        private readonly int[,] _leg = new int[2, 4];

        public int Ankle(int side) => _leg[side, 2];
        public int Toe(int side) => _leg[side, 3];

        public ShownPose(string[] names, int[] parents)
        {
            _n = names.Length;
            _parent = (int[])parents.Clone();
            // A root bone whose name ends in "Hand" is hung under the same-named "ForeArm" bone,
            // or stays at -1 when there is none.
            for (int i = 0; i < _n; i++)
                if (_parent[i] < 0 && names[i] != null && names[i].EndsWith("Hand"))
                    _parent[i] = Array.IndexOf(names, names[i].Replace("Hand", "ForeArm"));

            _main = new int[_n];
            _accel = new float[_n];
            _segs = new ShownTurn.Seg[_n];
            _legBone = new bool[_n];
            for (int i = 0; i < _n; i++)
            {
                _main[i] = -1;
                _segs[i] = new ShownTurn.Seg();
                string n = names[i] ?? "";
                // UpperShare is read only here, so changing it after construction leaves the lag
                // unchanged. Example: "Spine" gives 10000 × 0.4 = 4000 degrees, about 69.8 radians
                // per second squared.
                _accel[i] = ShownTurn.CaptureAccelDegrees(n)
                    * ((n.StartsWith("Spine") || n.StartsWith("Neck") || n == "Head")
                        ? UpperShare : 1f) * (float)Math.PI / 180f;
                // Marks the Leg, Foot and ToeBase bones but not the UpLeg; with Own above zero
                // these follow the writer's directions exactly.
                _legBone[i] = (n.EndsWith("Leg") && !n.EndsWith("UpLeg"))
                    || n.EndsWith("Foot") || n.EndsWith("ToeBase");
            }
            // Example: for a bone with no Left/Right prefix, children starting "Left" or "Right"
            // are passed over and the first unprefixed child becomes main.
            for (int i = 0; i < _n; i++)
                if (_parent[i] >= 0 && _main[_parent[i]] < 0
                    && Side(names[i]) == Side(names[_parent[i]]))
                    _main[_parent[i]] = i;

            _others = new int[_n][];
            for (int p = 0; p < _n; p++)
            {
                int k = 0;
                for (int i = 0; i < _n; i++) if (_parent[i] == p && i != _main[p]) k++;
                _others[p] = new int[k];
                k = 0;
                for (int i = 0; i < _n; i++) if (_parent[i] == p && i != _main[p]) _others[p][k++] = i;
            }

            _pose = new float[3 * _n];
            _scratch = new float[3 * _n];
            _order = new int[_n];
            var done = new bool[_n];
            int m = 0;
            // Add reaches the root before listing a bone, so _order is parents-first whatever
            // order the arrays use.
            for (int i = 0; i < _n; i++) Add(i, done, ref m);

            _below = new int[_n][];
            for (int j = 0; j < _n; j++)
            {
                int k = 0;
                for (int i = 0; i < _n; i++) if (Under(i, j)) k++;
                _below[j] = new int[k];
                k = 0;
                for (int i = 0; i < _n; i++) if (Under(i, j)) _below[j][k++] = i;
            }

            _hips = Array.IndexOf(names, "Hips");
            var left = new[] { "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase" };
            var right = new[] { "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase" };
            Ready = _hips >= 0;
            for (int k = 0; k < 4; k++)
            {
                _leg[0, k] = Array.IndexOf(names, left[k]);
                _leg[1, k] = Array.IndexOf(names, right[k]);
                Ready &= _leg[0, k] >= 0 && _leg[1, k] >= 0;
            }

            // Capacity: the main pass records at most one turn per bone and at most one move per
            // bone, since each bone is an "other" of one parent at most. That gives 2n, and Leg
            // adds two turns per side.
            OpBone = new int[2 * _n + 4];
            OpMove = new bool[2 * _n + 4];
            OpRot = new float[4 * (2 * _n + 4)];
        }

        /// <summary>
        /// Depth-first placement; done keeps a bone from being listed twice when several children
        /// lead back to it.
        /// </summary>
        private void Add(int i, bool[] done, ref int k)
        {
            if (i < 0 || done[i]) return;
            Add(_parent[i], done, ref k);
            done[i] = true;
            _order[k++] = i;
        }

        /// <summary>
        /// True when p is a strict ancestor of i, found by walking i's parent chain up to a root.
        /// </summary>
        private bool Under(int i, int p)
        {
            for (int a = _parent[i]; a >= 0; a = _parent[a]) if (a == p) return true;
            return false;
        }

        /// <summary>
        /// 1 for Left, 2 for Right, and 0 otherwise, including null; used only to pick main
        /// children.
        /// </summary>
        private static int Side(string name)
        {
            return name == null ? 0
                : name.StartsWith("Left") ? 1
                : name.StartsWith("Right") ? 2 : 0;
        }

        // How much of the writer's pose is shown, 0..1.
        public float Own;

        /// <summary>
        /// Factor on the capture acceleration of bones starting "Spine" or "Neck" and of "Head".
        /// </summary>
        public float UpperShare = 0.4f;

        /// <summary>
        /// Lag acceleration of the knee's sideways hint, in degrees per second squared, used only
        /// when Own is not above zero.
        /// </summary>
        public float KneeSideDegrees = 8000f;
        public bool Turns = true, Legs = true, Arms = true;

        public bool Floor = true;
        public float GroundLeft = float.NaN, GroundRight = float.NaN;
        public readonly ShownBody Body = new ShownBody();
        public readonly ShownLaw Law = new ShownLaw();

        /// <summary>
        /// Clears ShownBody and every lag state, so each lagged direction snaps to its next target
        /// instead of easing from old state.
        /// </summary>
        public void Reset()
        {
            Body.Reset();
            foreach (var s in _segs) s.Has = false;
            _sides[0].Has = _sides[1].Has = _thighs[0].Has = _thighs[1].Has = false;
        }

        public readonly bool Ready;

        /// <summary>
        /// p is the writer's pose on entry and the shown pose on exit, 3 floats per bone. When not
        /// Ready or dt is not positive, p is left as is and Ops stays 0.
        /// </summary>
        public void Frame(float dt, float[] p, float rootY, float fwdX, float fwdZ, bool air)
        {
            ShiftAt = Ops = 0;
            ShiftX = ShiftY = ShiftZ = 0;
            if (!Ready || dt <= 0f) return;
            Array.Copy(p, _pose, 3 * _n);

            // Parents come first, so p[parent] is already final. Each bone keeps its own length and
            // only its direction may lag.
            for (int k = 0; k < _n; k++)
            {
                int i = _order[k], parent = _parent[i];
                if (parent < 0) continue;
                float x = _pose[3 * i] - _pose[3 * parent], y = _pose[3 * i + 1] - _pose[3 * parent + 1], z = _pose[3 * i + 2] - _pose[3 * parent + 2];
                float len = Len(x, y, z);
                if (len < 1e-6f) { p[3 * i] = p[3 * parent]; p[3 * i + 1] = p[3 * parent + 1]; p[3 * i + 2] = p[3 * parent + 2]; continue; }
                // With Own above zero, leg bones follow the writer exactly; with Arms on and Own
                // at 1, every bone does.
                if ((Own > 0f && _legBone[i]) || (Arms && Own >= 1f))
                {
                    _segs[i].Has = false;
                    x /= len; y /= len; z /= len;
                }
                else if (Turns && _accel[i] > 0f)
                {
                    float wx = x / len, wy = y / len, wz = z / len;
                    // Step hands back a unit direction, and the writer's len is applied below, so
                    // bone lengths are kept.
                    _turn.Step(_segs[i], dt, ref x, ref y, ref z, _accel[i]);
                    if (Arms && Own > 0f)
                    {
                        // Blended between the turn actually made (lagging)
                        // and the segment he wanted.
                        x += (wx - x) * Own; y += (wy - y) * Own; z += (wz - z) * Own;
                        // When the blend cancels out, as with opposite lagged and wanted
                        // directions at Own 0.5, the wanted direction is used.
                        float bl = Len(x, y, z);
                        if (bl > 1e-6f) { x /= bl; y /= bl; z /= bl; }
                        else { x = wx; y = wy; z = wz; }
                    }
                }
                else { x /= len; y /= len; z /= len; }
                p[3 * i] = p[3 * parent] + x * len;
                p[3 * i + 1] = p[3 * parent + 1] + y * len;
                p[3 * i + 2] = p[3 * parent + 2] + z * len;
            }

            // Work in a scratch copy, rotating and moving bones there; the
            // writer's own pose is untouched.
            Array.Copy(_pose, _scratch, 3 * _n);
            // Turn each bone so its main child points as in p, then move the others to p. _scratch
            // follows where the bones land after the ops so far, so each op is measured from the
            // result of the previous ones.
            for (int k = 0; k < _n; k++)
            {
                int i = _order[k], m = _main[i];
                // Turn gets _scratch, so Put rotates the scratch descendants as well and later
                // bones are measured from where this turn left them.
                if (m >= 0)
                    Turn(i, _scratch[3 * m] - _scratch[3 * i], _scratch[3 * m + 1] - _scratch[3 * i + 1], _scratch[3 * m + 2] - _scratch[3 * i + 2],
                        p[3 * m] - p[3 * i], p[3 * m + 1] - p[3 * i + 1], p[3 * m + 2] - p[3 * i + 2], _scratch);
                // Move skips bones already within 1e-6 of their target and shifts their scratch
                // descendants with them.
                foreach (var o in _others[i])
                    Move(o, p[3 * o], p[3 * o + 1], p[3 * o + 2]);
            }

            ShiftAt = Ops;
            Body.Own = Own;
            Body.GroundLeft = GroundLeft;
            Body.GroundRight = GroundRight;
            int lA = _leg[0, 2], lT = _leg[0, 3], rA = _leg[1, 2], rT = _leg[1, 3];
            {
                // Floor room is the lowest joint height of the shown pose before the body shift,
                // measured above rootY; it is NaN when Floor is off.
                float floor = float.MaxValue;
                for (int k = 0; k < _n; k++) floor = Math.Min(floor, p[3 * k + 1]);
                Body.FloorRoom = Floor ? floor - rootY : float.NaN;
            }
            // Body.Step receives the hips, both ankles and both toe heights; its BodyX..Z is then
            // added to every joint.
            Body.Step(dt, rootY,
                p[3 * _hips], p[3 * _hips + 1], p[3 * _hips + 2],
                p[3 * lA], p[3 * lA + 1], p[3 * lA + 2], p[3 * lT + 1],
                p[3 * rA], p[3 * rA + 1], p[3 * rA + 2], p[3 * rT + 1],
                Stand, air, Law);

            ShiftX = Body.BodyX; ShiftY = Body.BodyY; ShiftZ = Body.BodyZ;
            for (int i = 0; i < _n; i++) { p[3 * i] += ShiftX; p[3 * i + 1] += ShiftY; p[3 * i + 2] += ShiftZ; }

            // With Legs off, the legs keep their lagged positions after the shift and no leg ops
            // are added.
            if (!Legs) return;
            Leg(0, dt, p, fwdX, fwdZ);
            Leg(1, dt, p, fwdX, fwdZ);
        }

        /// <summary>
        /// Solves hip joint a, knee t, ankle an and toe to in the shifted p; the turns it records
        /// follow ShiftAt.
        /// </summary>
        private void Leg(int side, float dt, float[] p, float fwdX, float fwdZ)
        {
            int a = _leg[side, 0], t = _leg[side, 1], an = _leg[side, 2], to = _leg[side, 3];
            float ax = p[3 * a], ay = p[3 * a + 1], az = p[3 * a + 2];
            float ex = p[3 * t], ey = p[3 * t + 1], ez = p[3 * t + 2];
            float lx = p[3 * an], ly = p[3 * an + 1], lz = p[3 * an + 2];
            float qx = lx, qy = ly, qz = lz;
            // The target q is the current ankle unless ShownBody has moved that foot.
            if (Body.Moved(side)) Body.FootAt(side, out qx, out qy, out qz);

            if (Own > 0f)
            {
                // With Own, the target is pulled back toward the writer's ankle by Own, plus a
                // lift that is zero at Own 0 and 1. Example: Own 0.5 gives mix 0.5 and sin(π/2) =
                // 1, so the full clamped lift is added halfway.
                float mix = Math.Max(0f, 1f - Own);
                float writer = Len(qx - lx, 0, qz - lz);
                float carry = writer > Law.OwnJoinMeters
                    ? Math.Max(Law.StepLiftMin, Math.Min(Law.StepLiftMax, writer * Law.StepLiftPerMeter))
                        * (float)Math.Sin(Math.PI * Math.Min(1f, Own))
                    : 0f;
                qx = lx + (qx - lx) * mix;
                qy = ly + (qy - ly) * mix + carry;
                qz = lz + (qz - lz) * mix;
            }

            qy += Body.GroundLift(side);
            // A target on the ankle needs no solve; clearing both lag states makes them snap when
            // solving resumes.
            if (Own > 0f && Len(qx - lx, qy - ly, qz - lz) < 1e-4f)
            { _sides[side].Has = _thighs[side].Has = false; return; }

            float thighLen = Len(ex - ax, ey - ay, ez - az);
            float shinLen = Len(lx - ex, ly - ey, lz - ez);

            float dx = qx - ax, dy = qy - ay, dz = qz - az;
            float dist = Len(dx, dy, dz);
            if (dist < 1e-4f || thighLen < 1e-4f || shinLen < 1e-4f) return;
            float ux = dx / dist, uy = dy / dist, uz = dz / dist;

            // Reach is capped just short of full extension, so the knee solve below always has a
            // triangle.
            float range = Math.Min(Math.Max(dist, 0.01f), thighLen + shinLen - 1e-3f);

            // With Own, the leg is never stretched past the writer's own hip-to-ankle span.
            if (Own > 0f)
                range = Math.Min(range, Math.Max(0.01f, Len(lx - ax, ly - ay, lz - az)));

            // Knee hint: the current knee's offset across the hip-target line, plus a small
            // forward bias so a straight leg still bends forward.
            float rx = ex - ax, ry = ey - ay, rz = ez - az;
            float along = rx * ux + ry * uy + rz * uz;
            float fx = fwdX * ux + fwdZ * uz;
            float wx = rx - along * ux + 0.05f * (fwdX - fx * ux);
            float wy = ry - along * uy + 0.05f * (0 - fx * uy);
            float wz = rz - along * uz + 0.05f * (fwdZ - fx * uz);

            if (Own > 0f)
            {
                wx = rx - along * ux; wy = ry - along * uy; wz = rz - along * uz;
                // With Own, the forward bias is added only when the leg is nearly straight.
                if (Len(wx, wy, wz) < 1e-2f)
                { wx += 0.05f * (fwdX - fx * ux); wy += 0.05f * (0 - fx * uy); wz += 0.05f * (fwdZ - fx * uz); }
            }
            else _turn.Step(_sides[side], dt, ref wx, ref wy, ref wz, KneeSideDegrees * (float)Math.PI / 180f);

            // Removes any part along u left by the lag or bias, so w is a unit vector across the
            // hip-target line; (0,0,1) is the fallback.
            float wd = wx * ux + wy * uy + wz * uz;
            wx -= wd * ux; wy -= wd * uy; wz -= wd * uz;
            float wl = Len(wx, wy, wz);
            if (wl < 1e-6f) { wx = 0; wy = 0; wz = 1; }
            else { wx /= wl; wy /= wl; wz /= wl; }

            // Law of cosines: along2 is how far along u the knee sits, and off is its distance
            // across. Example: thigh 0.45, shin 0.45 and range 0.6 give along2 0.3 and off about
            // 0.335.
            float along2 = (thighLen * thighLen - shinLen * shinLen + range * range) / (2 * range);
            float off = (float)Math.Sqrt(Math.Max(0.0, thighLen * thighLen - along2 * along2));
            float ex2 = ux * along2 + wx * off, ey2 = uy * along2 + wy * off, ez2 = uz * along2 + wz * off;
            // ex2 has length thighLen here; both branches leave it a unit direction, lagged when
            // Own is not above zero.
            if (!(Own > 0f))
            {
                _turn.Step(_thighs[side], dt, ref ex2, ref ey2, ref ez2, _accel[t]);
            }
            else
            {
                float bl = Len(ex2, ey2, ez2);
                if (bl < 1e-6f) return;
                ex2 /= bl; ey2 /= bl; ez2 /= bl;
            }
            float nex = ax + ex2 * thighLen, ney = ay + ey2 * thighLen, nez = az + ez2 * thighLen;
            // The shin points from the new knee at the target, so a lagging thigh can leave the
            // ankle short of q.
            float ctx = qx - nex, cty = qy - ney, ctz = qz - nez;
            float ctl = Len(ctx, cty, ctz);
            if (ctl < 1e-6f) { ctx = ux; cty = uy; ctz = uz; ctl = 1f; }
            float tx = nex + ctx / ctl * shinLen;
            float ty = ney + cty / ctl * shinLen;
            float tz = nez + ctz / ctl * shinLen;
            // The toe offset is taken before the turns below rotate toe positions in p.
            float ox = p[3 * to] - p[3 * an], oy = p[3 * to + 1] - p[3 * an + 1], oz = p[3 * to + 2] - p[3 * an + 2];

            // The hip turn rotates all descendants in p, so the knee turn reads the already
            // rotated shin; knee, ankle and toe are then written exactly.
            Turn(a, ex - ax, ey - ay, ez - az, nex - ax, ney - ay, nez - az, p);
            Turn(t, p[3 * an] - p[3 * t], p[3 * an + 1] - p[3 * t + 1], p[3 * an + 2] - p[3 * t + 2], tx - nex, ty - ney, tz - nez, p);
            p[3 * t] = nex; p[3 * t + 1] = ney; p[3 * t + 2] = nez;
            p[3 * an] = tx; p[3 * an + 1] = ty; p[3 * an + 2] = tz;
            p[3 * to] = tx + ox; p[3 * to + 1] = ty + oy; p[3 * to + 2] = tz + oz;
        }

        /// <summary>
        /// Turn the bone so the direction (ax,ay,az) points along (bx,by,bz),
        /// the short way round, as a unit quaternion.
        /// </summary>
        private void Turn(int b, float ax, float ay, float az, float bx, float by, float bz, float[] p)
        {
            // Builds (a×b, 1+a·b) and normalizes it, which is the half-angle form. Example: a
            // (1,0,0) and b (0,1,0) give (0,0,1,1)/√2, 90° about z. Opposite or zero-length
            // directions record nothing.
            float al = Len(ax, ay, az), bl = Len(bx, by, bz);
            if (al < 1e-6f || bl < 1e-6f) return;
            ax /= al; ay /= al; az /= al;
            bx /= bl; by /= bl; bz /= bl;
            float w = 1f + ax * bx + ay * by + az * bz;
            float x = ay * bz - az * by, y = az * bx - ax * bz, z = ax * by - ay * bx;
            if (w < 1e-6f) return;
            float ql = (float)Math.Sqrt(w * w + x * x + y * y + z * z);
            Put(b, x / ql, y / ql, z / ql, w / ql, p);
        }

        /// <summary>
        /// Records a move to the absolute target and shifts the bone and all its descendants in
        /// _scratch.
        /// </summary>
        private void Move(int e, float x, float y, float z)
        {
            float dx = x - _scratch[3 * e], dy = y - _scratch[3 * e + 1], dz = z - _scratch[3 * e + 2];
            if (dx * dx + dy * dy + dz * dz < 1e-12f) return;
            int k = Ops++;
            OpBone[k] = e; OpMove[k] = true;
            OpRot[4 * k] = x; OpRot[4 * k + 1] = y; OpRot[4 * k + 2] = z; OpRot[4 * k + 3] = 0;
            _scratch[3 * e] = x; _scratch[3 * e + 1] = y; _scratch[3 * e + 2] = z;
            // Descendants in _scratch shift with the bone, so later ops see where they now lie.
            foreach (var d in _below[e]) { _scratch[3 * d] += dx; _scratch[3 * d + 1] += dy; _scratch[3 * d + 2] += dz; }
        }

        /// <summary>
        /// The pivot is the bone's own position, so only its descendants move.
        /// </summary>
        private void Put(int b, float x, float y, float z, float w, float[] p)
        {
            if (1f - Math.Abs(w) < 1e-9f) return;   // no turn
            int k = Ops++;
            OpBone[k] = b; OpMove[k] = false;
            OpRot[4 * k] = x; OpRot[4 * k + 1] = y; OpRot[4 * k + 2] = z; OpRot[4 * k + 3] = w;
            float bx = p[3 * b], by = p[3 * b + 1], bz = p[3 * b + 2];
            foreach (var d in _below[b])
            {
                float vx = p[3 * d] - bx, vy = p[3 * d + 1] - by, vz = p[3 * d + 2] - bz;
                Rotate(x, y, z, w, ref vx, ref vy, ref vz);
                p[3 * d] = bx + vx; p[3 * d + 1] = by + vy; p[3 * d + 2] = bz + vz;
            }
        }

        /// <summary>
        /// Computes v + 2w(q×v) + 2q×(q×v), which turns v by a unit quaternion without building a
        /// matrix.
        /// </summary>
        private static void Rotate(float x, float y, float z, float w, ref float vx, ref float vy, ref float vz)
        {
            float cx = y * vz - z * vy, cy = z * vx - x * vz, cz = x * vy - y * vx;
            float cc = y * cz - z * cy, cd = z * cx - x * cz, ce = x * cy - y * cx;
            vx += 2 * (w * cx + cc); vy += 2 * (w * cy + cd); vz += 2 * (w * cz + ce);
        }

        private static float Len(float x, float y, float z)
        {
            return (float)Math.Sqrt(x * x + y * y + z * z);
        }
    }
}
