# Writes kelvin-moves.bin, Kelvin's move bank (KFMB version 3), from the compact description below.
# The recorded motion can't be had: every move is a placeholder posed by hand here (keyed poses, two-bone
# reach for hands and feet, eased between keys), carrying the timing, impacts, striking bone and travel the code uses.
"""Run: python3 make-kelvin-moves.py [out.bin] (default: kelvin-moves.bin beside this script).

The bones are the stand-in Kelvin's (stubs/Game/Skeleton.cs), paths under his animator's transform. Every
rotation is the bone's turn in that transform's space; the skeleton's rest pose has identity local rotations,
so identity here is the rest pose (standing, arms hanging). Slot 0 of a frame is the hips height as a share of
the standing hips (0.95 m); travel is in standing-hip units, x to his right and z ahead.
"""
import math
import os
import struct
import sys

FPS = 30.0
STAND = 0.95  # standing hips height, metres

# Bank bones, parents first: path, offset from the parent (metres, rest pose). The hand's offset spans the
# forearm twist bone between it and the forearm (RightForeArmTwistNew4 keeps the forearm's turn).
SPINE2 = "Hips/Spine/Spine1/Spine2"
BONES = [
    ("Hips", (0, STAND, 0)),
    ("Hips/Spine", (0, 0.10, 0)),
    ("Hips/Spine/Spine1", (0, 0.12, 0)),
    (SPINE2, (0, 0.13, 0)),
    (SPINE2 + "/Neck", (0, 0.18, 0)),
    (SPINE2 + "/Neck/Head", (0, 0.10, 0)),
    (SPINE2 + "/LeftShoulder", (-0.04, 0.13, 0)),
    (SPINE2 + "/LeftShoulder/LeftArm", (-0.14, 0, 0)),
    (SPINE2 + "/LeftShoulder/LeftArm/LeftForeArm", (0, -0.29, 0)),
    (SPINE2 + "/LeftShoulder/LeftArm/LeftForeArm/LeftHand", (0, -0.26, 0)),
    (SPINE2 + "/RightShoulder", (0.04, 0.13, 0)),
    (SPINE2 + "/RightShoulder/RightArm", (0.14, 0, 0)),
    (SPINE2 + "/RightShoulder/RightArm/RightForeArm", (0, -0.29, 0)),
    (SPINE2 + "/RightShoulder/RightArm/RightForeArm/RightForeArmTwistNew4/RightHand", (0, -0.26, 0)),
    ("Hips/LeftUpLeg", (-0.10, -0.05, 0)),
    ("Hips/LeftUpLeg/LeftLeg", (0, -0.42, 0)),
    ("Hips/LeftUpLeg/LeftLeg/LeftFoot", (0, -0.40, 0)),
    ("Hips/LeftUpLeg/LeftLeg/LeftFoot/LeftToeBase", (0, -0.06, 0.13)),
    ("Hips/RightUpLeg", (0.10, -0.05, 0)),
    ("Hips/RightUpLeg/RightLeg", (0, -0.42, 0)),
    ("Hips/RightUpLeg/RightLeg/RightFoot", (0, -0.40, 0)),
    ("Hips/RightUpLeg/RightLeg/RightFoot/RightToeBase", (0, -0.06, 0.13)),
]
NAMES = [p.rsplit("/", 1)[-1] for p, _ in BONES]
INDEX = {n: i for i, n in enumerate(NAMES)}
PARENT = {}
for p, _ in BONES:
    up = p.split("/")[:-1]
    while up and up[-1] not in INDEX:   # the twist bone is not banked
        up = up[:-1]
    PARENT[p.rsplit("/", 1)[-1]] = up[-1] if up else None
OFFSET = {p.rsplit("/", 1)[-1]: o for p, o in BONES}
ARM, FORE = 0.29, 0.26
THIGH, SHIN = 0.42, 0.40
DOWN = (0.0, -1.0, 0.0)


# ---- quaternions (x, y, z, w) and vectors ----
def q_axis(axis, deg):
    h = math.radians(deg) / 2
    s = math.sin(h)
    return (axis[0] * s, axis[1] * s, axis[2] * s, math.cos(h))


def q_mul(a, b):
    ax, ay, az, aw = a
    bx, by, bz, bw = b
    return (aw * bx + ax * bw + ay * bz - az * by, aw * by - ax * bz + ay * bw + az * bx,
            aw * bz + ax * by - ay * bx + az * bw, aw * bw - ax * bx - ay * by - az * bz)


def q_rot(q, v):
    p = q_mul(q_mul(q, (v[0], v[1], v[2], 0.0)), (-q[0], -q[1], -q[2], q[3]))
    return p[:3]


def q_slerp(a, b, t):
    d = sum(x * y for x, y in zip(a, b))
    if d < 0:
        b, d = tuple(-x for x in b), -d
    if d > 0.9995:
        r = tuple(x + (y - x) * t for x, y in zip(a, b))
    else:
        th = math.acos(d)
        sa, sb = math.sin((1 - t) * th) / math.sin(th), math.sin(t * th) / math.sin(th)
        r = tuple(x * sa + y * sb for x, y in zip(a, b))
    n = math.sqrt(sum(x * x for x in r))
    return tuple(x / n for x in r)


def v_add(a, b): return tuple(x + y for x, y in zip(a, b))
def v_sub(a, b): return tuple(x - y for x, y in zip(a, b))
def v_mul(a, s): return tuple(x * s for x in a)
def v_dot(a, b): return sum(x * y for x, y in zip(a, b))
def v_len(a): return math.sqrt(v_dot(a, a))
def v_unit(a): return v_mul(a, 1.0 / v_len(a))


def v_cross(a, b):
    return (a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0])


def from_to(a, b):
    """The shortest turn taking direction a onto direction b."""
    a, b = v_unit(a), v_unit(b)
    c, d = v_cross(a, b), v_dot(a, b)
    if d < -0.9999:
        return q_axis((1, 0, 0), 180)
    q = (c[0], c[1], c[2], 1 + d)
    n = math.sqrt(v_dot(q, q))
    return tuple(x / n for x in q)


IDENTITY = (0.0, 0.0, 0.0, 1.0)
X, Y, Z = (1, 0, 0), (0, 1, 0), (0, 0, 1)


def turn(yaw=0.0, pitch=0.0, roll=0.0):
    """Yaw about up (+ turns his front to his right), pitch about his right (+ bends forward), roll about ahead (+ leans left)."""
    return q_mul(q_axis(Y, yaw), q_mul(q_axis(X, pitch), q_axis(Z, roll)))


# ---- poses ----
def positions(rot, hips):
    """Where each bone sits in the rig for the given turns and hips share."""
    pos = {}
    for p, _ in BONES:
        n = p.rsplit("/", 1)[-1]
        par = PARENT[n]
        if par is None:
            pos[n] = (0.0, STAND * hips, 0.0)
        else:
            pos[n] = v_add(pos[par], q_rot(rot.get(par, IDENTITY), OFFSET[n]))
    return pos


def two_bone(root, end, a, b, hint):
    """Upper and lower limb directions reaching from root toward end, the middle joint bent toward hint."""
    to = v_sub(end, root)
    d = min(max(v_len(to), abs(a - b) + 1e-3), (a + b) * 0.9999)
    u = v_unit(to)
    c = (a * a + d * d - b * b) / (2 * a * d)
    s = math.sqrt(max(0.0, 1 - c * c))
    v = v_sub(hint, v_mul(u, v_dot(hint, u)))
    v = v_unit(v) if v_len(v) > 1e-6 else v_unit(v_cross(u, X if abs(u[0]) < 0.9 else Y))
    mid = v_add(root, v_mul(v_add(v_mul(u, c), v_mul(v, s)), a))
    tip = v_add(root, v_mul(u, d))
    return v_unit(v_sub(mid, root)), v_unit(v_sub(tip, mid))


def body(yaw=0.0, pitch=0.0, roll=0.0, hips=1.0, lean=0.0, R=None, L=None, RF=None, LF=None,
         RK=None, LK=None, point=()):
    """A pose: the chest turned by yaw/pitch/roll (the spine taking it in thirds), the pelvis pitched by lean,
    hands and feet reaching their targets (target, bend hint) in rig metres, feet planted by default.
    RK/LK set a thigh and shin by the knee's and the foot's points. `point` lists feet pointed along the shin."""
    rot = {"Hips": turn(pitch=lean)}
    for n, f in (("Spine", 0.35), ("Spine1", 0.7), ("Spine2", 1.0)):
        rot[n] = turn(yaw * f, pitch * f, roll * f)
    rot["Neck"] = turn(yaw * 0.5, pitch * 0.3, roll * 0.5)
    rot["Head"] = turn(yaw * 0.3, 0.0, roll * 0.3)
    rot["LeftShoulder"] = rot["RightShoulder"] = rot["Spine2"]
    pos = positions(rot, hips)
    for side, hand in (("Right", R), ("Left", L)):
        if hand is None:
            continue
        up, low = two_bone(pos[side + "Arm"], hand[0], ARM, FORE, hand[1])
        rot[side + "Arm"] = from_to(DOWN, up)
        rot[side + "ForeArm"] = rot[side + "Hand"] = from_to(DOWN, low)
    sides = (("Right", RF, RK, 0.10), ("Left", LF, LK, -0.10))
    for side, foot, knee, x in sides:
        if knee is not None:
            up, low = v_unit(v_sub(knee[0], pos[side + "UpLeg"])), v_unit(v_sub(knee[1], knee[0]))
        else:
            target = foot or ((x, 0.08, 0.0), Z)
            up, low = two_bone(pos[side + "UpLeg"], target[0], THIGH, SHIN, target[1])
        rot[side + "UpLeg"] = from_to(DOWN, up)
        rot[side + "Leg"] = from_to(DOWN, low)
        if side in point:
            rot[side + "Foot"] = rot[side + "Leg"]
    return {"rot": rot, "hips": hips}


REST = {"rot": {}, "hips": 1.0}


def mirror_pose(p):
    rot = {}
    for n, q in p["rot"].items():
        other = "Right" + n[4:] if n.startswith("Left") else "Left" + n[5:] if n.startswith("Right") else n
        rot[other] = (q[0], -q[1], -q[2], q[3])
    return {"rot": rot, "hips": p["hips"]}


def ease(t): return t * t * (3 - 2 * t)


def foot_at(plan, x, t):
    """Where a foot is over the ground (rig metres from where the move starts, x to his right, z ahead) and how
    high its ankle is: planted where its last step set it down, or in a step (t0, t1, x, z, lift) under way,
    lifted in an arc. It starts under his hip at `x`."""
    at = (x, 0.0)
    for t0, t1, tx, tz, lift in plan:
        if t < t0:
            break
        if t < t1:
            u = (t - t0) / (t1 - t0)
            w = ease(u)
            return at[0] + (tx - at[0]) * w, 0.08 + lift * math.sin(math.pi * u), at[1] + (tz - at[1]) * w
        at = (tx, tz)
    return at[0], 0.08, at[1]


class Move:
    def __init__(self, id, kind, bone, keys, impacts, travel=None, feet=None):
        self.id, self.kind, self.bone, self.keys, self.impacts, self.travel = id, kind, bone, keys, impacts, travel
        # The feet's steps over the ground, by side ("Right"/"Left"): a foot with a plan stands where it was set
        # down while the body travels over it, so a planted foot never slides under the travel.
        self.feet = feet or {}

    @property
    def length(self): return self.keys[-1][0]

    def frames(self): return int(round(self.length * FPS)) + 1

    def pose_at(self, t):
        return self.legs_at(self.keyed_at(t), t)

    def keyed_at(self, t):
        keys = self.keys
        for (t0, p0), (t1, p1) in zip(keys, keys[1:]):
            if t <= t1 + 1e-9:
                w = ease(min(1.0, max(0.0, (t - t0) / (t1 - t0))))
                rot = {n: q_slerp(p0["rot"].get(n, IDENTITY), p1["rot"].get(n, IDENTITY), w) for n in NAMES}
                return {"rot": rot, "hips": p0["hips"] + (p1["hips"] - p0["hips"]) * w}
        return {"rot": {n: keys[-1][1]["rot"].get(n, IDENTITY) for n in NAMES}, "hips": keys[-1][1]["hips"]}

    def legs_at(self, p, t):
        """The legs of a planned foot reach where it stands over the ground, less the body's travel so far."""
        if not self.feet:
            return p
        pos = positions(p["rot"], p["hips"])
        tx, tz = self.travel_at(t) if self.travel else (0.0, 0.0)
        for side, plan in self.feet.items():
            x, y, z = foot_at(plan, 0.10 if side == "Right" else -0.10, t)
            up, low = two_bone(pos[side + "UpLeg"], (x - tx * STAND, y, z - tz * STAND), THIGH, SHIN, Z)
            p["rot"][side + "UpLeg"] = from_to(DOWN, up)
            p["rot"][side + "Leg"] = from_to(DOWN, low)
        return p

    def travel_at(self, t):
        keys = self.travel
        for (t0, x0, z0), (t1, x1, z1) in zip(keys, keys[1:]):
            if t <= t1 + 1e-9:
                w = ease(min(1.0, max(0.0, (t - t0) / (t1 - t0))))
                return x0 + (x1 - x0) * w, z0 + (z1 - z0) * w
        return keys[-1][1], keys[-1][2]

    def mirrored(self, id):
        bone = self.bone and ("Left" + self.bone[5:] if self.bone.startswith("Right") else "Right" + self.bone[4:])
        travel = self.travel and [(t, -x, z) for t, x, z in self.travel]
        feet = {("Left" if side == "Right" else "Right"): [(t0, t1, -x, z, lift) for t0, t1, x, z, lift in plan]
                for side, plan in self.feet.items()}
        return Move(id, self.kind, bone, [(t, mirror_pose(p)) for t, p in self.keys], self.impacts, travel, feet)


# ---- the moves ----
GUARD_R, GUARD_L = ((0.12, 1.42, 0.30), (1, -1, 0)), ((-0.10, 1.45, 0.33), (-1, -1, 0))
GUARD = body(pitch=5, R=GUARD_R, L=GUARD_L)


def punch(id, dur, hit, to, hook=False, yaw=-30, pitch=12, hips=1.0, step=0.0, kind="punch"):
    """A right-hand punch: from rest to a chambered guard, out to `to` at the impact, back to guard, to rest."""
    hint = (1, 0.2, 0) if hook else (0.6, -1, 0)
    chamber = body(yaw=8, pitch=5, hips=hips, R=GUARD_R, L=GUARD_L)
    impact = body(yaw=yaw, pitch=pitch, hips=hips, R=(to, hint), L=GUARD_L,
                  RF=((0.12, 0.08, -0.10), Z), LF=((-0.10, 0.08, 0.15), Z))
    keys = [(0.0, REST), (hit * 0.5, chamber), (hit, impact), (hit + (dur - hit) * 0.45, GUARD), (dur, REST)]
    travel = [(0.0, 0, 0), (hit, 0, step), (dur, 0, step)] if step else None
    # The left foot steps ahead into the blow and the right one follows as far as the body went; both come
    # back under him after it.
    go, back = step * STAND, hit + (dur - hit) * 0.45
    left = [(0.0, hit * 0.5, -0.10, go + 0.15, 0.05), (back, (back + dur) / 2, -0.10, go, 0.04)]
    right = ([(hit * 0.5, hit, 0.12, go - 0.10, 0.05)] if go > 0.12 else []) + \
        ([((back + dur) / 2, dur, 0.10, go, 0.04)] if go > 0.0 else [])
    return Move(id, kind, "RightHand", keys, [hit], travel, {"Left": left, "Right": right})


def kick(id, dur, hit, to, lean=-12, pitch=-8, yaw=0, step=0.0):
    """A right kick: knee chambered, the leg out to `to` with the foot pointed at the impact, chambered, rest."""
    chamber = body(pitch=pitch * 0.5, lean=lean * 0.5, R=GUARD_R, L=GUARD_L,
                   RK=((0.12, 0.80, 0.36), (0.12, 0.45, 0.22)), point=("Right",))
    impact = body(yaw=yaw, pitch=pitch, lean=lean, R=((0.20, 1.25, 0.15), (1, -1, 0)), L=GUARD_L,
                  RF=(to, (0, 1, 1)), point=("Right",))
    keys = [(0.0, REST), (hit * 0.55, chamber), (hit, impact), (hit + (dur - hit) * 0.45, chamber), (dur, REST)]
    travel = [(0.0, 0, 0), (hit, 0, step), (dur, 0, step)] if step else None
    # The standing foot stays where it is until the kick is back, then steps after the body.
    feet = {"Left": [(hit + (dur - hit) * 0.45, dur, -0.10, step * STAND, 0.04)]} if step else None
    return Move(id, "kick", "RightFoot", keys, [hit], travel, feet)


def knee(id, dur, hit, up=1.0, step=0.0):
    """A right knee: both hands reach for the enemy's neck, the knee rises ahead to `up` metres."""
    clinch = ((0.12, 1.45, 0.48), (1, -1, 0)), ((-0.12, 1.45, 0.48), (-1, -1, 0))
    impact = body(pitch=6, lean=-8, R=clinch[0], L=clinch[1],
                  RK=((0.10, up, 0.40), (0.10, up - 0.32, 0.22)), point=("Right",))
    keys = [(0.0, REST), (hit * 0.5, body(pitch=4, R=clinch[0], L=clinch[1])), (hit, impact),
            (hit + (dur - hit) * 0.45, body(pitch=4, R=clinch[0], L=clinch[1])), (dur, REST)]
    travel = [(0.0, 0, 0), (hit, 0, step), (dur, 0, step)] if step else None
    feet = {"Left": [(hit + (dur - hit) * 0.45, dur, -0.10, step * STAND, 0.04)]} if step else None
    return Move(id, "knee", "RightLeg", keys, [hit], travel, feet)


def loop(id, pose, low, dur=1.0):
    """A guard held and bouncing a little, as a loop: same pose at both ends."""
    return Move(id, "guard", None, [(0.0, pose), (dur * 0.5, low), (dur, pose)], [])


def step(id, dx, dz, dur=0.5):
    """A guard step: while the body travels (dx, dz) hips, the leading foot steps the whole way in the first
    half, the other one follows in the second, each standing where it was set down meanwhile."""
    lead = "Right" if dx > 0 else "Left"
    trail = "Left" if lead == "Right" else "Right"
    x = 0.10 if lead == "Right" else -0.10
    mid = body(pitch=5, R=GUARD_R, L=GUARD_L, hips=0.98)
    feet = {lead: [(0.0, dur * 0.5, x + dx * STAND, dz * STAND, 0.10)],
            trail: [(dur * 0.5, dur, -x + dx * STAND, dz * STAND, 0.10)]}
    return Move(id, "guard", None, [(0.0, GUARD), (dur * 0.5, mid), (dur, GUARD)], [],
                [(0.0, 0, 0), (dur, dx, dz)], feet)


def moves():
    out = []
    # Punches (left ones are mirrored right ones).
    out.append(punch("cmu_13_17_215_punch_right_hand", 0.80, 0.42, (0.02, 1.40, 0.80), step=0.10))
    out.append(punch("cmu_13_18_1375_punch_left_hand_r", 0.70, 0.35, (-0.04, 1.45, 0.55), hook=True, yaw=-34)
               .mirrored("cmu_13_18_1375_punch_left_hand"))
    out.append(punch("cmu_14_02_1967_punch_left_hand_r", 0.50, 0.22, (0.00, 1.42, 0.80), yaw=-18)
               .mirrored("cmu_14_02_1967_punch_left_hand"))
    out.append(punch("cmu_14_02_4437_punch_right_hand", 0.60, 0.28, (0.00, 1.40, 0.80), step=0.05))
    out.append(punch("cmu_135_09_1281_punch_right_hand", 0.70, 0.32, (0.00, 1.28, 0.80), hips=0.93, step=0.15))
    out.append(punch("cmu_15_13_1575_punch_right_hand", 0.60, 0.30, (0.00, 1.38, 0.80), step=0.05))
    out.append(punch("cmu_15_13_1776_punch_right_hand", 0.90, 0.45, (0.00, 1.40, 0.80), pitch=14, step=0.35))
    # Kicks.
    mid, low, high = (0.08, 0.95, 1.00), (-0.02, 0.50, 0.85), (0.06, 1.45, 0.80)
    out.append(kick("cmu_144_06_848_kick_right_foot", 0.90, 0.45, mid))
    out.append(kick("accad_g9_1_54_kick_right_foot", 0.80, 0.40, low, lean=-4, yaw=-15))
    out.append(kick("cmu_143_24_92_kick_left_foot_r", 0.90, 0.45, high, lean=-22, pitch=-14)
               .mirrored("cmu_143_24_92_kick_left_foot"))
    out.append(kick("cmu_144_05_2196_kick_right_foot", 0.95, 0.50, (-0.02, 1.20, 0.90), lean=-16, yaw=-20))
    out.append(kick("cmu_144_05_731_kick_right_foot", 0.80, 0.40, low, lean=-4))
    out.append(kick("cmu_90_07_670_kick_left_foot_r", 0.90, 0.45, mid, step=0.05).mirrored("cmu_90_07_670_kick_left_foot"))
    out.append(kick("mixamo_m121200901_4_kick_left_foot_r", 1.10, 0.60, high, lean=-24, pitch=-16, yaw=-25)
               .mirrored("mixamo_m121200901_4_kick_left_foot"))
    out.append(kick("mixamo_c9cba193_4_kick_right_foot", 1.00, 0.50, (-0.02, 1.20, 0.90), lean=-18, yaw=-25))
    out.append(kick("cmu_135_04_764_kick_right_foot", 0.90, 0.45, (0.02, 1.00, 1.00), lean=-16))
    out.append(kick("cmu_135_07_70_kick_right_foot", 0.85, 0.42, mid))
    out.append(kick("cmu_135_11_312_kick_right_foot", 0.90, 0.45, high, lean=-22, pitch=-14))
    out.append(kick("cmu_135_04_331_kick_right_foot", 0.90, 0.45, low, lean=-6, yaw=-10))
    # Knees.
    out.append(knee("cmu_86_06_6473_knee_right_knee", 0.80, 0.40))
    out.append(knee("mixamo_c9c7a323_47_knee_right_knee", 0.90, 0.45, up=1.05, step=0.10))
    out.append(knee("cmu_135_02_4364_knee_right_knee", 0.75, 0.38, up=0.95))
    # Guards (looped footwork) and guard steps.
    out.append(loop("kf_guard_high", GUARD, body(pitch=7, hips=0.97, R=((0.12, 1.40, 0.30), (1, -1, 0)),
                                                 L=((-0.10, 1.43, 0.33), (-1, -1, 0)))))
    crouch_r, crouch_l = ((0.25, 1.15, 0.45), (1, -1, 0)), ((-0.25, 1.15, 0.45), (-1, -1, 0))
    out.append(loop("kf_guard_low", body(pitch=22, hips=0.90, R=crouch_r, L=crouch_l),
                    body(pitch=25, hips=0.88, R=crouch_r, L=crouch_l)))
    weapon_r = ((0.20, 1.15, 0.38), (1, -1, 0))
    out.append(loop("kf_guard_weapon", body(pitch=5, R=weapon_r, L=GUARD_L),
                    body(pitch=7, hips=0.98, R=weapon_r, L=GUARD_L)))
    aim_r, aim_l = ((0.08, 1.42, 0.62), (1, -1, 0)), ((0.02, 1.38, 0.50), (-1, -1, 0))
    aim = body(yaw=-10, R=aim_r, L=aim_l)
    out.append(loop("kf_guard_aim", aim, body(yaw=-10, hips=0.99, R=aim_r, L=aim_l)))
    out.append(step("kf_step_forward", 0.0, 0.35))
    out.append(step("kf_step_back", 0.0, -0.35))
    out.append(step("kf_step_right", 0.35, 0.0))
    out.append(step("kf_step_left", -0.35, 0.0))
    # Defences.
    cover = body(pitch=10, R=((0.08, 1.62, 0.25), (0.5, -1, 0.3)), L=((-0.08, 1.62, 0.25), (-0.5, -1, 0.3)))
    out.append(Move("kf_block_high", "block", None, [(0.0, REST), (0.18, cover), (0.55, cover), (0.80, REST)], []))
    # Dodges step with their travel: the foot on the side he goes first, the other after it, then the first
    # one back under him.
    go = 0.50 * STAND
    back = body(pitch=-18, lean=-6, hips=0.92, R=GUARD_R, L=GUARD_L)
    out.append(Move("kf_dodge_back", "dodge", None, [(0.0, REST), (0.25, back), (0.45, back), (0.70, REST)], [],
                    [(0.0, 0, 0), (0.35, 0, -0.50), (0.70, 0, -0.50)],
                    {"Right": [(0.0, 0.18, 0.10, -go - 0.075, 0.08), (0.48, 0.70, 0.10, -go, 0.05)],
                     "Left": [(0.18, 0.36, -0.10, -go + 0.075, 0.08)]}))
    go = 0.35 * STAND
    side = body(roll=-16, pitch=8, hips=0.94, R=GUARD_R, L=GUARD_L)
    dodge_r = Move("kf_dodge_right", "dodge", None, [(0.0, REST), (0.22, side), (0.45, side), (0.70, REST)], [],
                   [(0.0, 0, 0), (0.32, 0.35, 0), (0.70, 0.35, 0)],
                   {"Right": [(0.0, 0.18, 0.10 + go + 0.10, 0.0, 0.08), (0.48, 0.70, 0.10 + go, 0.0, 0.05)],
                    "Left": [(0.18, 0.36, -0.10 + go, 0.0, 0.08)]})
    out.append(dodge_r)
    out.append(dodge_r.mirrored("kf_dodge_left"))
    # On the ground: a punch down kneeling, a stomp, an armed chop; and the leap over a body lying down.
    kneel = dict(pitch=55, hips=0.55, RF=((0.12, 0.08, -0.45), (0, 0, 1)), LF=((-0.12, 0.08, 0.30), Z))
    out.append(Move("kf_ground_punch_right_hand", "punch", "RightHand",
                    [(0.0, REST), (0.30, body(L=GUARD_L, R=((0.20, 1.05, 0.20), (1, -1, 0)), **kneel)),
                     (0.55, body(L=GUARD_L, R=((0.08, 0.22, 0.70), (1, 0, 0)), **kneel)),
                     (0.80, body(L=GUARD_L, R=GUARD_R, **kneel)), (1.10, REST)], [0.55]))
    lift = body(pitch=8, R=GUARD_R, L=GUARD_L, RK=((0.12, 0.85, 0.35), (0.12, 0.45, 0.35)))
    out.append(Move("kf_stomp_right_foot", "kick", "RightFoot",
                    [(0.0, REST), (0.30, lift), (0.50, body(pitch=12, R=GUARD_R, L=GUARD_L,
                                                             RF=((0.10, 0.10, 0.55), (0, 1, 1)))),
                     (0.65, lift), (0.90, REST)], [0.50]))
    chop_kneel = dict(pitch=30, hips=0.75, RF=((0.12, 0.08, -0.35), Z), LF=((-0.12, 0.08, 0.25), Z))
    out.append(Move("kf_chop_down_right_hand", "weapon_swing", "RightHand",
                    [(0.0, REST), (0.35, body(L=GUARD_L, R=((0.15, 1.75, 0.10), (1, 0, -1)), **chop_kneel)),
                     (0.55, body(L=GUARD_L, R=((0.08, 0.55, 0.60), (1, 0, 0)), **chop_kneel)),
                     (0.85, body(L=GUARD_L, R=weapon_r, **chop_kneel)), (1.10, REST)], [0.55]))
    tuck = body(pitch=20, hips=1.35, R=GUARD_R, L=GUARD_L, RK=((0.12, 1.05, 0.30), (0.12, 0.75, 0.05)),
                LK=((-0.12, 1.05, 0.30), (-0.12, 0.75, 0.05)))
    squat = body(pitch=25, hips=0.80, R=GUARD_R, L=GUARD_L)
    out.append(Move("kf_leap_over", "body", None,
                    [(0.0, REST), (0.20, squat), (0.55, tuck), (0.90, squat), (1.10, REST)], [],
                    [(0.0, 0, 0), (0.20, 0, 0), (0.90, 0, 2.80), (1.10, 0, 2.80)],
                    {"Right": [(0.20, 0.90, 0.10, 2.80 * STAND, 0.45)],
                     "Left": [(0.20, 0.90, -0.10, 2.80 * STAND, 0.45)]}))
    # Armed: a slash across, an overhead chop, and a shot.
    out.append(Move("kf_swing_right_hand", "weapon_swing", "RightHand",
                    [(0.0, REST), (0.30, body(yaw=25, R=((0.45, 1.45, -0.05), (1, -1, -1)), L=GUARD_L)),
                     (0.45, body(yaw=-30, pitch=8, R=((0.00, 1.25, 0.62), (1, -1, 0)), L=GUARD_L)),
                     (0.65, body(yaw=-40, pitch=8, R=((-0.35, 1.10, 0.35), (0, -1, 0)), L=GUARD_L)),
                     (0.95, REST)], [0.45]))
    out.append(Move("kf_chop_right_hand", "weapon_swing", "RightHand",
                    [(0.0, REST), (0.40, body(pitch=-8, R=((0.15, 1.85, 0.05), (1, 0, -1)), L=GUARD_L)),
                     (0.60, body(pitch=20, R=((0.08, 1.15, 0.62), (1, -1, 0)), L=GUARD_L)),
                     (0.90, body(pitch=22, R=((0.05, 0.85, 0.45), (1, 0, 0)), L=GUARD_L)), (1.20, REST)], [0.60]))
    out.append(Move("kf_aim_right_hand", "aim", "RightHand",
                    [(0.0, REST), (0.30, aim), (0.80, aim), (1.00, REST)], [0.50]))
    return out


# ---- writing ----
def frame_floats(move, t):
    p = move.pose_at(t)
    data = [p["hips"]]
    for n in NAMES:
        data.extend(p["rot"][n])
    return data


def text(s):
    b = s.encode("utf-8")
    return struct.pack("<i", len(b)) + b


def write(path):
    all_moves = moves()
    out = bytearray(b"KFMB") + struct.pack("<ii", 3, len(BONES))
    for p, _ in BONES:
        out += text(p)
    out += struct.pack("<i", len(all_moves))
    for m in all_moves:
        n = m.frames()
        out += text(m.id) + struct.pack("<fi", FPS, n) + text(m.kind)
        out += struct.pack("<i", INDEX[m.bone] if m.bone else -1)
        out += struct.pack("<i", len(m.impacts)) + struct.pack("<%df" % len(m.impacts), *m.impacts)
        for f in range(n):
            out += struct.pack("<%df" % (1 + 4 * len(BONES)), *frame_floats(m, f / FPS))
        if m.travel:
            out += struct.pack("<i", n)
            for f in range(n):
                out += struct.pack("<ff", *m.travel_at(f / FPS))
        else:
            out += struct.pack("<i", 0)
    with open(path, "wb") as f:
        f.write(out)
    return all_moves


if __name__ == "__main__":
    target = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "kelvin-moves.bin")
    made = write(target)
    print("%s: %d moves on %d bones" % (target, len(made), len(BONES)))
