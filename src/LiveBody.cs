using System;
using System.Collections.Generic;
using BelneTro.SotfCommon;
using Sons.Ai.Vail;
using UnityEngine;
using KelvinFights.Logic;
using static KelvinFights.Logic.LiveLayers;

namespace KelvinFights;

/// <summary>
/// His living body, for the living-body levels of his settings: he stops doing the same thing
/// every time.
///
///  * Lean. The whole torso turns into the way he is accelerating (`LiveLayers.Lean`).
///  * Breathing. He bounces with a step, bottoming when the foot comes down (`LiveLayers.BobDrop`).
///  * Follow through. His arms come on behind their pose by a spring when he changes direction,
///    and settle again (`LiveLayers.ArmTick`).
///  * Head and chest. When he sees the enemy, he watches them: the chest turns toward them a step
///    behind, and the head past the chest (`LiveLayers.Look`). He throws his chest and head when
///    an enemy blow lands, and a heavy one makes him reel over; both settle (`ImpactSpring`).
///  * The crouch under it all. A landing or a blow that lands on him presses him down and lets go
///    (`LiveLayers.Landing`).
/// </summary>
internal static class LiveBody
{
    private const string SpineBone = "Spine";
    private const string AbdomenBone = "Spine1";
    private const string ChestBone = "Spine2";
    private const string NeckBone = "Neck";
    private const string HeadBone = "Head";
    private const string LeftArmBone = "LeftArm";
    private const string RightArmBone = "RightArm";

    /// <summary>What each arm is bent on: the four outer bones of the arms the move poses.</summary>
    private static readonly string[] ArmBones =
    {
        "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand",
        "RightShoulder", "RightArm", "RightForeArm", "RightHand",
    };

    /// <summary>
    /// Filled by FindBones, so only valid once Apply has run.
    /// </summary>
    private static int[] _arms = null!;
    private static int _abdomen, _chest, _neck, _head, _left, _right;

    /// <summary>Each layer's name, for the log.</summary>
    internal static readonly string[] Names =
    {
        "lean into his acceleration", "bounce with his stride", "arms that follow by a spring",
        "crouch that absorbs landings and blows", "head and chest toward his enemy",
        "readiness to parry and dodge", "recoil from a light blow",
        "flinch of chest and head under a light blow", "reel before a fall",
        "aggression", "strength of his blows", "share of parries against dodges",
        "success of his defences", "endurance of his guard",
        "marked key poses of his blows, defences, staggers, falls and leaps",
    };

    /// <summary>Each Kelvin's state, by his pointer.</summary>
    private static readonly Dictionary<nint, Live> Of = new();
    /// <summary>
    /// A Kelvin not posed for more than this many frames, once all three impact springs rest,
    /// counts as out of the fight: his summary is logged and his springs start over.
    /// </summary>
    private const int EndedFrames = 60;

    /// <summary>Kelvins to drop after this frame's pass.</summary>
    private static readonly List<nint> Gone = new();

    /// <summary>The arm clock's steps through this frame (`LiveLayers.Clock.Advance`).</summary>
    private static readonly float[] Starts = new float[LiveLayers.MostTicks];

    /// <summary>
    /// -2 means the bones have not been looked up yet, and Apply calls FindBones while it still
    /// reads -2. Any negative index from MovePlayer.Bone counts as a missing bone in Need and Ok.
    /// </summary>
    private static int _spine = -2;

    /// <summary>Layers turned off by a missing bone or a setting that makes no sense.</summary>
    private static readonly bool[] Missing = new bool[LiveLayers.Count];

    /// <summary>Every level at normal.</summary>
    private static byte[] NormalLevels()
    {
        // 15 is the layer count, and it must match Names, Missing, the bound in LevelOf, the
        // length test in SetLevels and the loop in ReadLevels. Level 2 is normal on the scale 0
        // off, 1 soft, 2 normal, 3 strong.
        byte[] levels = new byte[LiveLayers.Count];
        for (int i = 0; i < levels.Length; i++)
        {
            levels[i] = LiveLevels.Normal;
        }

        return levels;
    }

    /// <summary>His bones as posed this frame; null where he was not posed this frame.</summary>
    internal static UnityEngine.Transform[]? BonesOf(VailActor kelvin)
        => kelvin != null && Of.TryGetValue(kelvin.Pointer, out Live l) && l.PosedFrame == Time.frameCount ? l.Bones : null;

    /// <summary>Each Kelvin's state, made on his first frame.</summary>
    private static Live Get(VailActor kelvin)
    {
        // The pointer is the key. An entry whose stored actor now compares equal to null is
        // replaced by fresh state under the same pointer rather than reused.
        if (!Of.TryGetValue(kelvin.Pointer, out Live l) || l.Kelvin == null)
        {
            Of[kelvin.Pointer] = l = new Live { Kelvin = kelvin };
        }

        return l;
    }

    /// <summary>
    /// Whether a layer runs on him: its setting on, his level for it not off, and its settings and
    /// bones all sound.
    /// </summary>
    private static bool On(Live l, LiveLayer layer, BepInEx.Configuration.ConfigEntry<bool> toggle)
        => toggle.Value && l.Levels[(int)layer] != LiveLevels.Off && !Missing[(int)layer];

    /// <summary>How hard one layer reads on him, his level for it times what the setting scales it
    /// by.</summary>
    private static float Strength(Live l, LiveLayer layer, float config)
        => config * LiveLevels.Share(l.Levels[(int)layer], Plugin.LiveNotepadSoftShare.Value, Plugin.LiveNotepadStrongShare.Value);

    private static LeanLaw LeanLaw(float strength) => new()
    {
        PerSpeed = Plugin.LeanDegreesPerSpeed.Value, PerAccel = Plugin.LeanDegreesPerAccel.Value,
        AccelKeep = Plugin.LeanAccelSmoothing.Value, Inertia = Plugin.LeanInertia.Value,
        MaxDegrees = Plugin.LeanMaxDegrees.Value, Intensity = strength,
    };

    private static BobLaw BobLaw(float strength) => new()
    {
        Share = Plugin.BobShare.Value, MaxMeters = Plugin.BobMaxMeters.Value,
        Phase = Plugin.BobPhase.Value, Intensity = strength,
    };

    private static ArmLaw ArmLaw(float strength) => new()
    {
        Accel = Plugin.ArmSpringAccel.Value, Inertia = Plugin.ArmSpringInertia.Value,
        MaxSpeed = Plugin.ArmMaxDegreesPerSecond.Value * (float)(Math.PI / 180.0),
        MaxLagRadians = Plugin.ArmMaxLagDegrees.Value * (float)(Math.PI / 180.0),
        Intensity = strength,
    };

    private static AbsorbLaw AbsorbLaw(float strength) => new()
    {
        LandFromSpeed = Plugin.AbsorbLandFromSpeed.Value, LandShare = Plugin.AbsorbLandShare.Value,
        MaxPerSecond = Plugin.AbsorbMaxCrouchPerSecond.Value, Intensity = strength,
    };

    private static LookLaw HeadLaw(float strength) => new()
    {
        Accel = Plugin.HeadSpringAccel.Value, Inertia = Plugin.HeadSpringInertia.Value,
        AccelKeep = Plugin.HeadAccelKeep.Value, AccelDamping = Plugin.HeadAccelDamping.Value,
        MaxRadians = Plugin.HeadMaxDegrees.Value * (float)(Math.PI / 180.0),
        PitchMaxRadians = Plugin.HeadPitchMaxDegrees.Value * (float)(Math.PI / 180.0),
        FlipRadians = Plugin.LookFlipDegrees.Value * (float)(Math.PI / 180.0),
        MaxSpeed = Plugin.LookMaxDegreesPerSecond.Value * (float)(Math.PI / 180.0),
        Intensity = strength,
    };

    private static LookLaw ChestLaw(float strength) => new()
    {
        Accel = Plugin.ChestSpringAccel.Value, Inertia = Plugin.ChestSpringInertia.Value,
        AccelKeep = 0f, AccelDamping = 0f,
        MaxRadians = Plugin.ChestMaxDegrees.Value * (float)(Math.PI / 180.0), PitchMaxRadians = 0f,
        FlipRadians = Plugin.LookFlipDegrees.Value * (float)(Math.PI / 180.0),
        MaxSpeed = Plugin.LookMaxDegreesPerSecond.Value * (float)(Math.PI / 180.0),
        Intensity = strength,
    };

    /// <summary>
    /// Flinch and reel springs share FlinchMaxDegrees as their cap.
    /// </summary>
    private static ImpactLaw FlinchChestLaw() => new()
    {
        Accel = Plugin.FlinchChestSpringAccel.Value, Inertia = Plugin.FlinchChestSpringInertia.Value,
        MaxDegrees = Plugin.FlinchMaxDegrees.Value,
    };

    private static ImpactLaw FlinchHeadLaw() => new()
    {
        Accel = Plugin.FlinchHeadSpringAccel.Value, Inertia = Plugin.FlinchHeadSpringInertia.Value,
        MaxDegrees = Plugin.FlinchMaxDegrees.Value,
    };

    private static ImpactLaw ReelLaw() => new()
    {
        Accel = Plugin.ReelSpringAccel.Value, Inertia = Plugin.ReelSpringInertia.Value,
        MaxDegrees = Plugin.FlinchMaxDegrees.Value,
    };

    /// <summary>Logged once, so a number the mod ignored is visible.</summary>
    internal static void SayLayers()
    {
        Check(LiveLayer.Lean, Plugin.LiveLean.Value, Plugin.LiveLeanIntensity.Value, ("LeanInertia", Plugin.LeanInertia.Value, true),
            ("LeanAccelSmoothing", Plugin.LeanAccelSmoothing.Value, true), ("LeanMaxDegrees", Plugin.LeanMaxDegrees.Value, false));
        Check(LiveLayer.Bob, Plugin.LiveBob.Value, Plugin.LiveBobIntensity.Value, ("BobShare", Plugin.BobShare.Value, false), ("BobMaxMeters", Plugin.BobMaxMeters.Value, false));
        Check(LiveLayer.Arms, Plugin.LiveArms.Value, Plugin.LiveArmsIntensity.Value, ("ArmSpringInertia", Plugin.ArmSpringInertia.Value, true),
            ("ArmSpringAccel", Plugin.ArmSpringAccel.Value, false), ("ArmMaxLagDegrees", Plugin.ArmMaxLagDegrees.Value, false));
        Check(LiveLayer.Absorb, Plugin.LiveAbsorb.Value, Plugin.LiveAbsorbIntensity.Value,
            ("AbsorbLandShare", Plugin.AbsorbLandShare.Value, false), ("AbsorbMaxCrouchPerSecond", Plugin.AbsorbMaxCrouchPerSecond.Value, false));
        Check(LiveLayer.Look, Plugin.LiveLook.Value, Plugin.LiveLookIntensity.Value, ("HeadSpringInertia", Plugin.HeadSpringInertia.Value, true),
            ("ChestSpringInertia", Plugin.ChestSpringInertia.Value, true), ("HeadAccelKeep", Plugin.HeadAccelKeep.Value, true),
            ("HeadMaxDegrees", Plugin.HeadMaxDegrees.Value, false));
        Check(LiveLayer.Recoil, Plugin.LiveRecoil.Value, Plugin.LiveRecoilIntensity.Value, ("RecoilMetersPerSecond", Plugin.RecoilMetersPerSecond.Value, false),
            ("RecoilSeconds", Plugin.RecoilSeconds.Value, false), ("ImpactSideShare", Plugin.ImpactSideShare.Value, true));
        Check(LiveLayer.Flinch, Plugin.LiveFlinch.Value, Plugin.LiveFlinchIntensity.Value, ("FlinchChestSpringInertia", Plugin.FlinchChestSpringInertia.Value, true),
            ("FlinchHeadSpringInertia", Plugin.FlinchHeadSpringInertia.Value, true), ("FlinchChestSpringAccel", Plugin.FlinchChestSpringAccel.Value, false),
            ("FlinchHeadSpringAccel", Plugin.FlinchHeadSpringAccel.Value, false), ("FlinchMaxDegrees", Plugin.FlinchMaxDegrees.Value, false));
        Check(LiveLayer.Reel, Plugin.LiveReel.Value, Plugin.LiveReelIntensity.Value, ("ReelSpringInertia", Plugin.ReelSpringInertia.Value, true),
            ("ReelSpringAccel", Plugin.ReelSpringAccel.Value, false), ("ReelFromKnockdownShare", Plugin.ReelFromKnockdownShare.Value, false));
        Plugin.Logger.LogInfo($"Light blows (under weight {Plugin.LightBlowBelowWeight.Value:0.##}): {(Plugin.LightBlowBelowWeight.Value <= 0 ? "none, every blow keeps the game's hit reaction" : Plugin.LightReactionsReplaceGame.Value ? "his own reaction instead of the game's hit animation" : "his own reaction on top of the game's hit animation")}; heavier blows: the game's reaction");
        Check(LiveLayer.KeyPoses, Plugin.LiveKeyPoses.Value, Plugin.LiveKeyPosesIntensity.Value);
        Plugin.Logger.LogInfo($"Kelvin's mind: aggression {Plugin.Aggression.Value:0.##} (each Kelvin's notepad Aggression level multiplies it; 0 = he only defends); " +
            $"enemy's blow read as a threat: {(Plugin.ThreatRead.Value && Plugin.ThreatBaitAbove.Value > 0 ? $"on, he waits for it above {Plugin.ThreatBaitAbove.Value:0.##}, guard {Plugin.ThreatGuard.Value:0.##}" : "off")}; " +
            $"pause after a missed blow: {(Plugin.MissPauseMaxSeconds.Value > 0 ? $"up to {Plugin.MissPauseMaxSeconds.Value:0.##} s" : "none")}");
    }

    private static void Check(LiveLayer layer, bool on, float strength, params (string Name, float Value, bool Unit)[] laws)
    {
        int i = (int)layer;
        // Cleared first, so a corrected value turns the layer back on the next time SayLayers
        // runs.
        Missing[i] = false;
        foreach ((string name, float value, bool unit) in laws)
        {
            // The IsNaN test is needed because NaN fails both `< 0` and `> 1`, so without it a NaN
            // would pass. A unit value must lie in 0..1 and any other in 0 or more: LeanInertia
            // 1.2 turns Lean off, and BobMaxMeters -0.1 turns Bob off.
            if (float.IsNaN(value) || value < 0 || (unit && value > 1))
            {
                Missing[i] = true;
                Plugin.Logger.LogWarning($"Living body, {Names[i]}: setting {name} = {value} makes no sense ({(unit ? "a share from 0 to 1" : "0 or more")}): this layer is off until it is set again");
            }
        }

        // A layer turned off here gets only the warning above, not the info line.
        if (!Missing[i])
        {
            Plugin.Logger.LogInfo($"Living body, {Names[i]}: {(on ? $"on, strength {strength:0.##} (each Kelvin's level in his settings section multiplies it: Soft {Plugin.LiveNotepadSoftShare.Value:0.##}, Strong {Plugin.LiveNotepadStrongShare.Value:0.##})" : "off (its setting)")}");
        }
    }

    /// <summary>The game has posed him this frame: his bones, for the layers to bend.</summary>
    internal static void Posed(VailActor kelvin, UnityEngine.Transform[] bones)
    {
        if (kelvin == null || bones == null)
        {
            return;
        }

        Live l = Get(kelvin);
        l.Bones = bones;
        l.PosedFrame = Time.frameCount;
        if (!l.LevelsRead)
        {
            ReadLevels(l);
        }
    }

    /// <summary>How far his enemy is now, for the moves' strike range.</summary>
    internal static float EnemyDistance(VailActor kelvin)
    {
        if (kelvin == null || !Of.TryGetValue(kelvin.Pointer, out Live l) || l.Target == null)
        {
            // float.MaxValue for an unknown Kelvin or no target, so any range test reads out of
            // range. The distance ignores height.
            return float.MaxValue;
        }

        Vector3 d = l.Target.transform.position - kelvin.transform.position;
        d.y = 0f;
        return d.magnitude;
    }

    internal static void Target(VailActor kelvin, VailActor? enemy)
    {
        if (kelvin == null)
        {
            return;
        }

        Live l = Get(kelvin);
        // The first test covers both null and the same wrapper. The second matches two wrappers of
        // one actor by pointer, so an unchanged target is never resent.
        if (l.Target == enemy || (l.Target != null && enemy != null && l.Target.Pointer == enemy.Pointer))
        {
            return;
        }

        l.Target = enemy;
        // A guest's Kelvin's state belongs to the host.
        if (!Plugin.IsGuest)
        {
            // Guests get the target and levels only when the target changes.
            GuestView.Live(kelvin, enemy, LiveLevels.Join(l.Levels));
        }
    }

    /// <summary>Kelvin has taken a blow: brace for it, as the crouch that answers the step.</summary>
    internal static void Jolt(VailActor kelvin)
    {
        if (kelvin == null)
        {
            return;
        }

        Live l = Get(kelvin);
        if (On(l, LiveLayer.Absorb, Plugin.LiveAbsorb))
        {
            float s = Strength(l, LiveLayer.Absorb, Plugin.LiveAbsorbIntensity.Value);
            // Kick adds up over several blows until TakeKick reads it.
            l.Kick += LiveLayers.Kick(Plugin.AbsorbBlowCrouchPerSecond.Value, AbsorbLaw(s));
            l.Blows++;
        }

        // A guest's Kelvin gets the blow from the host.
        if (!Plugin.IsGuest)
        {
            // The blow goes to guests even when Absorb is off on the host.
            GuestView.Jolt(kelvin);
        }
    }

    /// <summary>
    /// Whether the game's hit reaction gives way to his own, for a blow too light to be one: his
    /// flinch or his recoil.
    /// </summary>
    internal static bool LightReplacesGame(VailActor kelvin)
    {
        // A weight bound of 0 or less means no blow is light, so the game's reaction always stays.
        if (kelvin == null || !Plugin.LightReactionsReplaceGame.Value || Plugin.LightBlowBelowWeight.Value <= 0f)
        {
            return false;
        }

        Live l = Get(kelvin);
        // Levels are read here too, since a blow can come before his first pose.
        if (!l.LevelsRead)
        {
            ReadLevels(l);
        }

        return On(l, LiveLayer.Recoil, Plugin.LiveRecoil) || On(l, LiveLayer.Flinch, Plugin.LiveFlinch);
    }

    /// <summary>How far this blow's toss of his body reads on him (0 when the layer is off).</summary>
    internal static float RecoilStrength(VailActor kelvin)
    {
        if (kelvin == null)
        {
            return 0f;
        }

        Live l = Get(kelvin);
        if (!l.LevelsRead)
        {
            ReadLevels(l);
        }

        return On(l, LiveLayer.Recoil, Plugin.LiveRecoil) ? Strength(l, LiveLayer.Recoil, Plugin.LiveRecoilIntensity.Value) : 0f;
    }

    /// <summary>
    /// An enemy's blow has landed on Kelvin: throw his chest and head along the way it hit him,
    /// and his whole body with it when the blow was heavy enough to reel him, each within its own
    /// number.
    /// </summary>
    internal static void Flinch(VailActor kelvin, float dx, float dz, bool low, bool reel)
    {
        if (kelvin == null)
        {
            return;
        }

        Live l = Get(kelvin);
        if (!l.LevelsRead)
        {
            ReadLevels(l);
        }

        // A high blow throws his chest and head back, a low one his belly bows (`Reactions`).
        float tilt = Reactions.Tilt(low ? BlowKind.Low : BlowKind.Horizontal, 1f);
        if (On(l, LiveLayer.Flinch, Plugin.LiveFlinch))
        {
            float s = Strength(l, LiveLayer.Flinch, Plugin.LiveFlinchIntensity.Value);
            l.FlinchChest.Kick(dx, dz, tilt * Plugin.FlinchChestDegrees.Value * s, FlinchChestLaw());
            l.FlinchHead.Kick(dx, dz, tilt * Plugin.FlinchHeadDegrees.Value * s, FlinchHeadLaw());
            l.Flinches++;
        }

        // The reel needs both the blow's reel flag and the Reel layer, and its amount does not
        // depend on Flinch being on.
        if (reel && On(l, LiveLayer.Reel, Plugin.LiveReel))
        {
            l.Reel.Kick(dx, dz, tilt * Plugin.ReelDegrees.Value * Strength(l, LiveLayer.Reel, Plugin.LiveReelIntensity.Value), ReelLaw());
            l.Reels++;
        }

        // What Kelvin feels goes to a guest's Kelvin too.
        if (!Plugin.IsGuest)
        {
            // The blow's raw direction and flags go to guests, not the computed degrees.
            GuestView.React(kelvin, dx, dz, low, reel);
        }
    }

    /// <summary>How far his stride is throwing him down this frame, for the blows' bands.</summary>
    internal static float BobDrop(VailActor kelvin)
    {
        // TryGetValue, not Get: asking for the drop never creates state.
        if (kelvin == null || !Of.TryGetValue(kelvin.Pointer, out Live l) || !On(l, LiveLayer.Bob, Plugin.LiveBob)
            || !OwnSteps.Gait(kelvin, out double gait, out float speed, out float stride, out float moving))
        {
            return 0f;
        }

        float drop = LiveLayers.BobDrop(gait, speed, stride, moving, BobLaw(Strength(l, LiveLayer.Bob, Plugin.LiveBobIntensity.Value)));
        if (drop > l.MostBob)
        {
            l.MostBob = drop;
        }

        return drop;
    }

    /// <summary>How far his body has come down since the blow's band was read, and nothing again.</summary>
    internal static float TakeKick(VailActor kelvin)
    {
        if (kelvin == null || !Of.TryGetValue(kelvin.Pointer, out Live l) || l.Kick <= 0f)
        {
            return 0f;
        }

        // The kick is handed out once and then cleared: a Kick of 0.5 with CrouchMeters 0.2 gives
        // 0.1 m, and 0 on the next call.
        float meters = l.Kick * Plugin.CrouchMeters.Value;
        l.Kick = 0f;
        return meters;
    }

    /// <summary>
    /// Kelvin's levels for one Kelvin changed: read again, sent to the guests and logged.
    /// </summary>
    internal static void LevelsChanged(nint kelvin)
    {
        // Host only. A Kelvin with no state yet reads his levels on his first pose instead.
        if (!Plugin.IsGuest && Of.TryGetValue(kelvin, out Live l) && l.Kelvin != null)
        {
            ReadLevels(l);
            GuestView.Live(l.Kelvin, l.Target, LiveLevels.Join(l.Levels));
            Plugin.Logger.LogInfo($"{ActionLog.Who(l.Kelvin)}: living-body levels from his Mods menu section: {LiveLevels.Join(l.Levels)} (0 off, 1 soft, 2 normal, 3 strong)");
        }
    }

    /// <summary>One of his living-body levels; normal for an unknown layer.</summary>
    internal static int LevelOf(VailActor kelvin, int layer)
    {
        if (kelvin == null || layer < 0 || layer >= LiveLayers.Count)
        {
            // Normal (2) for a null Kelvin or a layer outside 0..14.
            return LiveLevels.Normal;
        }

        Live l = Get(kelvin);
        if (!l.LevelsRead)
        {
            ReadLevels(l);
        }

        return l.Levels[layer];
    }

    /// <summary>
    /// Replaces Kelvin's whole set at once, the host's for a guest's Kelvin.
    /// </summary>
    internal static void SetLevels(VailActor kelvin, byte[]? levels)
    {
        if (kelvin == null || levels == null || levels.Length != LiveLayers.Count)
        {
            return;
        }

        Live l = Get(kelvin);
        // Copied into the existing array. LevelsRead stops any later read from overwriting the
        // host's set.
        Array.Copy(levels, l.Levels, levels.Length);
        l.LevelsRead = true;
    }

    /// <summary>His living-body levels from his Mods menu section. Off the host they stay as the
    /// host sent them (`SetLevels`).</summary>
    private static void ReadLevels(Live l)
    {
        // Marked read first, so a guest or a lost Kelvin also counts as read and keeps normal or
        // host-sent levels.
        l.LevelsRead = true;
        if (Plugin.IsGuest || l.Kelvin == null)
        {
            return;
        }

        for (int i = 0; i < LiveLayers.Count; i++)
        {
            l.Levels[i] = (byte)KelvinSettings.LevelOf(l.Kelvin, i);
        }
    }

    /// <summary>Kelvin is gone (killed or restored); his bones are left as they are.</summary>
    internal static void Forget(VailActor kelvin)
    {
        // `is null` tests the reference alone and bypasses any == overload, so his entry is still
        // found and removed.
        if (kelvin is null || !Of.TryGetValue(kelvin.Pointer, out Live l))
        {
            return;
        }

        // The summary of how much it read on him goes out before he is forgotten.
        Summary(l);
        Of.Remove(kelvin.Pointer);
    }

    internal static void Apply(float dt)
    {
        // dt of 0 or less is skipped, since the step below divides by dt.
        if (Of.Count == 0 || dt <= 0f)
        {
            return;
        }

        if (_spine == -2)
        {
            FindBones();
        }

        int frame = Time.frameCount;
        foreach (KeyValuePair<nint, Live> pair in Of)
        {
            Live l = pair.Value;
            if (l.Kelvin == null)
            {
                // Removal waits for Gone because changing a Dictionary while enumerating it
                // throws.
                Gone.Add(pair.Key);
                continue;
            }

            bool posed = l.PosedFrame == frame;
            // Summary clears Fought, so this fires once per fight.
            if (!posed && l.Fought && frame - l.PosedFrame > EndedFrames && l.FlinchChest.Resting && l.FlinchHead.Resting && l.Reel.Resting)
            {
                Summary(l);
            }

            // A failure drops only this Kelvin's state. His next Posed call creates it fresh.
            try
            {
                if (posed)
                {
                    Layers(l, dt);
                }

                // Shake runs even when he was not posed this frame.
                Shake(l, dt);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"{ActionLog.Who(l.Kelvin)}: his living body stopped: {e.Message}");
                Gone.Add(pair.Key);
            }
        }

        foreach (nint k in Gone)
        {
            Of.Remove(k);
        }

        Gone.Clear();
    }

    /// <summary>The bone indexes each layer moves, and the layers whose bones are missing.</summary>
    private static void FindBones()
    {
        _spine = MovePlayer.Bone(SpineBone);
        _abdomen = MovePlayer.Bone(AbdomenBone);
        _chest = MovePlayer.Bone(ChestBone);
        _neck = MovePlayer.Bone(NeckBone);
        _head = MovePlayer.Bone(HeadBone);
        _left = MovePlayer.Bone(LeftArmBone);
        _right = MovePlayer.Bone(RightArmBone);
        Need(LiveLayer.Flinch, (AbdomenBone, _abdomen), (ChestBone, _chest), (NeckBone, _neck), (HeadBone, _head));
        Need(LiveLayer.Reel, (SpineBone, _spine), (AbdomenBone, _abdomen));
        _arms = new int[ArmBones.Length];
        for (int i = 0; i < ArmBones.Length; i++)
        {
            _arms[i] = MovePlayer.Bone(ArmBones[i]);
        }

        Need(LiveLayer.Lean, (SpineBone, _spine));
        Need(LiveLayer.Look, (AbdomenBone, _abdomen), (ChestBone, _chest), (NeckBone, _neck), (HeadBone, _head), (LeftArmBone, _left), (RightArmBone, _right));
        // Arm bones are checked one by one so the warning names the first one missing.
        for (int i = 0; i < ArmBones.Length; i++)
        {
            Need(LiveLayer.Arms, (ArmBones[i], _arms[i]));
        }
    }

    /// <summary>
    /// A layer with a missing bone is turned off, with one warning, so a layer that silently does
    /// nothing cannot happen.
    /// </summary>
    private static void Need(LiveLayer layer, params (string Name, int Bone)[] bones)
    {
        foreach ((string name, int bone) in bones)
        {
            // The second test keeps this to one warning per layer.
            if (bone < 0 && !Missing[(int)layer])
            {
                Missing[(int)layer] = true;
                Plugin.Logger.LogWarning($"Living body, {Names[(int)layer]}: cannot run, no {name} bone in the moves file (logged once): this layer is off");
            }
        }
    }

    /// <summary>The layers of this frame's pose: the crouch, the lean, the look and the arms.</summary>
    private static void Layers(Live l, float dt)
    {
        VailActor kelvin = l.Kelvin;
        UnityEngine.Transform[] bones = l.Bones;
        l.Fought = true;

        // The body's step each frame; a jump past the teleport distance starts the lean and the
        // landing over.
        Vector3 now = kelvin.transform.position;
        Vector3 step = Vector3.zero;
        if (l.HasPos)
        {
            Vector3 along = now - l.LastPos;
            // A jump longer than StepTeleportMeters resets the lean and the landing and leaves the
            // step at zero for this frame. Without that, 2 m in one 0.02 s frame would read as 100
            // m/s.
            if (along.magnitude > Plugin.StepTeleportMeters.Value)
            {
                l.Lean.Reset();
                l.Landing.Reset();
            }
            else
            {
                // A per-second velocity: 0.05 m over 0.0167 s gives about 3 m/s.
                step = along / dt;
            }
        }

        // LastPos is updated after a teleport too, so the next frame measures from the new place.
        l.LastPos = now;
        l.HasPos = true;

        if (On(l, LiveLayer.Absorb, Plugin.LiveAbsorb))
        {
            float given = l.Landing.Step(now.y, dt, AbsorbLaw(Strength(l, LiveLayer.Absorb, Plugin.LiveAbsorbIntensity.Value)));
            if (given > 0f)
            {
                // The crouch adds up in Kick until TakeKick hands it out.
                l.Kick += given;
                l.Landings++;
            }
        }

        if (On(l, LiveLayer.Lean, Plugin.LiveLean) && Ok(bones, _spine))
        {
            l.Lean.Step(step.x, step.z, dt, LeanLaw(Strength(l, LiveLayer.Lean, Plugin.LiveLeanIntensity.Value)));
            float degrees = l.Lean.Degrees;
            if (degrees > l.MostLean)
            {
                l.MostLean = degrees;
            }

            // Under 0.001° the tip is skipped, and a bone PoseSmoother.Stale reports is left as
            // the game posed it.
            if (degrees > 0.001f && !PoseSmoother.Stale(kelvin, _spine))
            {
                Vector3 axis = Vector3.Cross(Vector3.up, new Vector3(l.Lean.X, 0f, l.Lean.Z) / degrees);
                bones[_spine].rotation = Quaternion.AngleAxis(degrees, axis) * bones[_spine].rotation;
            }
        }

        if (On(l, LiveLayer.Look, Plugin.LiveLook) && Ok(bones, _abdomen) && Ok(bones, _chest) && Ok(bones, _neck) && Ok(bones, _head)
            && Ok(bones, _left) && Ok(bones, _right))
        {
            float s = Strength(l, LiveLayer.Look, Plugin.LiveLookIntensity.Value);

            LookState state = LookOf(kelvin);
            LookGate.Weights(state, Plugin.LookWhileBlocking.Value, out float headWeight, out float chestWeight);
            // A dead target counts as no target.
            VailActor? enemy = l.Target != null && !l.Target.IsDead() ? l.Target : null;

            // The chest goes first, with the spring behind it.
            float chest = enemy != null && chestWeight > 0f
                ? chestWeight * YawTo(bones, StrikeAim.LookPoint(enemy, false) - bones[_chest].position)
                : 0f;
            // The chest is stepped even with no enemy, toward 0, so it eases back instead of
            // holding its last turn.
            l.Chest.Step(chest, 0f, dt, ChestLaw(s));
            float chestDegrees = Math.Abs(l.Chest.Yaw);
            if (chestDegrees > l.MostChest)
            {
                l.MostChest = chestDegrees;
            }

            // The chest gets no pitch, so the zero facing only picks the body's side axis, and
            // that axis is unused.
            Turn(kelvin, bones, _abdomen, _chest, l.Chest.Yaw, 0f, Vector3.zero);

            // The head past the chest, with its pitch to the enemy.
            float head = 0f, pitch = 0f;
            if (enemy != null && headWeight > 0f)
            {
                Vector3 around = StrikeAim.LookPoint(enemy, true) - bones[_head].position;
                head = headWeight * YawTo(bones, around);
                // The pitch is the angle above the ground plane: an aim point 1 m up and 2 m away
                // gives atan2(1, 2) ≈ 0.46 rad, about 26.6°. Yaw and pitch are in radians, so
                // MostHead and MostChest are too, and the summary multiplies them by Rad2Deg,
                // unlike MostLean.
                pitch = headWeight * Mathf.Atan2(around.y, new Vector2(around.x, around.z).magnitude);
            }

            l.Head.Step(head, pitch, dt, HeadLaw(s));
            float headDegrees = Math.Abs(l.Head.Yaw);
            if (headDegrees > l.MostHead)
            {
                l.MostHead = headDegrees;
            }

            // Each of his sight states keeps its own figure.
            switch (state)
            {
                case LookState.Free:
                    l.MostHeadFree = Math.Max(l.MostHeadFree, headDegrees);
                    l.MostChestFree = Math.Max(l.MostChestFree, chestDegrees);
                    break;
                case LookState.Off:
                    l.MostHeadOff = Math.Max(l.MostHeadOff, headDegrees);
                    l.MostChestOff = Math.Max(l.MostChestOff, chestDegrees);
                    break;
                default:
                    l.MostHeadStriking = Math.Max(l.MostHeadStriking, headDegrees);
                    break;
            }

            // The head's yaw is read after the chest turn is put on the bones, so Facing uses the
            // shoulders as they stand after it.
            Turn(kelvin, bones, _neck, _head, l.Head.Yaw, l.Head.Pitch, Facing(bones));
        }

        // His own strike takes his arms over once it is started.
        if (On(l, LiveLayer.Arms, Plugin.LiveArms) && !MovePlayer.IsPlaying(kelvin, false))
        {
            Arms(l, dt);
            return;
        }

        l.ArmHas = false;
    }

    /// <summary>His look state: off while he is dying or the game holds him.</summary>
    private static LookState LookOf(VailActor kelvin)
        => kelvin.IsDying() || FightDriver.HeldByGame(kelvin) ? LookState.Off : MovePlayer.LookOf(kelvin);

    private static bool Ok(UnityEngine.Transform[] bones, int i)
        => i >= 0 && i < bones.Length && bones[i] != null;

    /// <summary>The blows' springs: stepped while any of them moves, and put on his bones.</summary>
    private static void Shake(Live l, float dt)
    {
        UnityEngine.Transform[] bones = l.Bones;
        // The springs are stepped only while one still moves. Shake runs on frames he was not
        // posed too, so a blow's spring keeps settling.
        if (bones is null || (l.FlinchChest.Resting && l.FlinchHead.Resting && l.Reel.Resting))
        {
            return;
        }

        l.FlinchChest.Step(dt, FlinchChestLaw());
        l.FlinchHead.Step(dt, FlinchHeadLaw());
        l.Reel.Step(dt, ReelLaw());

        if (l.FlinchChest.Degrees > l.MostFlinch)
        {
            l.MostFlinch = l.FlinchChest.Degrees;
        }

        if (l.Reel.Degrees > l.MostReel)
        {
            l.MostReel = l.Reel.Degrees;
        }

        // The reel bends him low, from the spine; the flinch his chest and, apart, his head.
        if (!Missing[(int)LiveLayer.Reel])
        {
            Tip(l.Kelvin, bones, _spine, _abdomen, l.Reel);
        }

        if (!Missing[(int)LiveLayer.Flinch])
        {
            Tip(l.Kelvin, bones, _abdomen, _chest, l.FlinchChest);
            Tip(l.Kelvin, bones, _neck, _head, l.FlinchHead);
        }
    }

    /// <summary>Tips a pair of bones by a spring, half on each, along the way it was thrown.</summary>
    private static void Tip(VailActor kelvin, UnityEngine.Transform[] bones, int lower, int upper, ImpactSpring spring)
    {
        float degrees = spring.Degrees;
        if (degrees < 0.001f || !Ok(bones, lower) || !Ok(bones, upper))
        {
            return;
        }

        // Half the angle goes on each bone, so the pair together tips the full amount: a 20°
        // spring tips each bone 10°. Impact springs work in degrees, so MostFlinch and MostReel
        // are logged without conversion.
        Quaternion tip = Quaternion.AngleAxis(degrees * 0.5f, Vector3.Cross(Vector3.up, new Vector3(spring.X, 0f, spring.Z) / degrees));
        if (!PoseSmoother.Stale(kelvin, lower))
        {
            bones[lower].rotation = tip * bones[lower].rotation;
        }

        if (!PoseSmoother.Stale(kelvin, upper))
        {
            bones[upper].rotation = tip * bones[upper].rotation;
        }
    }

    /// <summary>
    /// His facing this frame: square to the line across his shoulders, on the ground; zero where
    /// that line has no length.
    /// </summary>
    private static Vector3 Facing(UnityEngine.Transform[] bones)
    {
        Vector3 along = bones[_right].position - bones[_left].position;
        along.y = 0f;
        Vector3 ahead = Vector3.Cross(along, Vector3.up);
        // Zero when the shoulders coincide on the ground plane, which callers treat as having no
        // facing.
        return ahead.sqrMagnitude > 1e-8f ? ahead.normalized : Vector3.zero;
    }

    /// <summary>The signed yaw from his facing to a direction, in radians.</summary>
    private static float YawTo(UnityEngine.Transform[] bones, Vector3 to)
    {
        Vector3 facing = Facing(bones);
        to.y = 0f;
        // With no facing, or an aim point within about 1 mm horizontally (straight above or
        // below), the yaw is 0 rather than an undefined angle.
        if (facing == Vector3.zero || to.sqrMagnitude < 1e-6f)
        {
            return 0f;
        }

        return Vector3.SignedAngle(facing, to, Vector3.up) * (float)(Math.PI / 180.0);
    }

    /// <summary>Turns a pair of bones by a yaw and a pitch in radians, half on each; the pitch is
    /// about the side of his facing, or of his body where there is none.</summary>
    private static void Turn(VailActor kelvin, UnityEngine.Transform[] bones, int lower, int upper, float yaw, float pitch, Vector3 facing)
    {
        if (Math.Abs(yaw) < 1e-5f && Math.Abs(pitch) < 1e-5f)
        {
            return;
        }

        Vector3 side = facing != Vector3.zero ? Vector3.Cross(Vector3.up, facing) : kelvin.transform.right;
        // The radians are turned to degrees and halved for each bone. The yaw is applied first and
        // then the pitch, and the pitch is negated. A yaw of 0.6 rad turns each bone about 17.2°,
        // about 34.4° over the pair.
        Quaternion turn = Quaternion.AngleAxis(-pitch * 0.5f * (float)(180.0 / Math.PI), side)
            * Quaternion.AngleAxis(yaw * 0.5f * (float)(180.0 / Math.PI), Vector3.up);
        if (!PoseSmoother.Stale(kelvin, lower))
        {
            bones[lower].rotation = turn * bones[lower].rotation;
        }

        if (!PoseSmoother.Stale(kelvin, upper))
        {
            bones[upper].rotation = turn * bones[upper].rotation;
        }
    }

    /// <summary>
    /// His arms trail their pose by a spring, stepped by the arm clock and held within the lag
    /// cap, then blended over the pose by the layer's strength.
    /// </summary>
    private static void Arms(Live l, float dt)
    {
        UnityEngine.Transform[] bones = l.Bones;
        // One missing arm bone stops the whole trail and restarts it from the pose next time.
        foreach (int i in _arms)
        {
            if (!Ok(bones, i))
            {
                l.ArmHas = false;
                return;
            }
        }

        // A frame the hit reactions posed: the trail starts again where the pose ends.
        foreach (int i in _arms)
        {
            if (PoseSmoother.Stale(l.Kelvin, i))
            {
                l.ArmHas = false;
                return;
            }
        }

        if (!l.ArmHas)
        {
            // On a restart every arm starts at its current pose, with no velocity and a fresh
            // clock, so the arms do not snap.
            for (int i = 0; i < _arms.Length; i++)
            {
                l.ArmShown[i] = l.ArmPrev[i] = l.ArmPosed[i] = bones[_arms[i]].localRotation;
            }

            for (int i = 0; i < _arms.Length; i++)
            {
                l.ArmVel[i] = Vector3.zero;
            }

            l.ArmClock = default;
            l.ArmHas = true;
        }

        float strength = Strength(l, LiveLayer.Arms, Plugin.LiveArmsIntensity.Value);
        ArmLaw law = ArmLaw(strength);
        // Advance writes each sub-step's start, as a fraction of this frame, into Starts and
        // returns how many sub-steps fall in this frame.
        int steps = l.ArmClock.Advance(dt, Starts);
        // The cap is turned back to degrees because Quaternion.Angle and RotateTowards work in
        // degrees: 30° goes to 0.5236 rad in ArmLaw and back to 30° here.
        float maxLag = law.MaxLagRadians * (float)(180.0 / Math.PI);
        float share = l.ArmClock.Share;

        for (int i = 0; i < _arms.Length; i++)
        {
            UnityEngine.Transform arm = bones[_arms[i]];
            Quaternion posed = arm.localRotation;
            for (int t = 0; t < steps; t++)
            {
                // The goal for each sub-step is the pose slid from last frame's to this frame's by
                // that sub-step's start. A start of 0.5 aims halfway between the two poses.
                Quaternion goal = Quaternion.Slerp(l.ArmPosed[i], posed, Starts[t]);
                (goal * Quaternion.Inverse(l.ArmShown[i])).ToAngleAxis(out float angle, out Vector3 axis);
                // ToAngleAxis gives 0..360°, so folding past 180 takes the short way round: 350°
                // becomes -10°.
                if (angle > 180f)
                {
                    angle -= 360f;
                }

                // A NaN axis to zero: the step is then left to the lag cap below.
                Vector3 error = float.IsInfinity(axis.x) || float.IsNaN(axis.x) ? Vector3.zero : axis * (angle * (float)(Math.PI / 180.0));
                // Starts has 8 entries and the loop below reads Starts[t] for every step. Advance
                // must therefore return at most 8, or the index throws and Apply drops this
                // Kelvin.
                Vector3 velocity = l.ArmVel[i];
                LiveLayers.ArmTick(ref velocity.x, ref velocity.y, ref velocity.z,
                    error.x, error.y, error.z, law,
                    out float rx, out float ry, out float rz);
                l.ArmVel[i] = velocity;
                Vector3 rotation = new(rx, ry, rz);
                float advance = rotation.magnitude;
                // ArmPrev keeps the shown rotation from before the last sub-step, so the blend
                // below can sit between the last two sub-steps by the clock's Share.
                l.ArmPrev[i] = l.ArmShown[i];
                // A near-zero advance is skipped rather than dividing the rotation by almost
                // nothing.
                if (advance > 1e-7f)
                {
                    l.ArmShown[i] = Quaternion.AngleAxis(advance * (float)(180.0 / Math.PI), rotation / advance) * l.ArmShown[i];
                }

                // The arms never trail further than the lag cap.
                if (Quaternion.Angle(goal, l.ArmShown[i]) > maxLag)
                {
                    // RotateTowards moves from the goal toward the shown rotation by exactly
                    // maxLag, which pins the arm on the edge of the cap.
                    l.ArmShown[i] = Quaternion.RotateTowards(goal, l.ArmShown[i], maxLag);
                }
            }

            // This frame's pose is kept as the start of next frame's interpolation.
            l.ArmPosed[i] = posed;
            Quaternion shown = Quaternion.Slerp(l.ArmPrev[i], l.ArmShown[i], share);
            float lag = Quaternion.Angle(posed, shown);
            if (lag > l.MostArmLag)
            {
                l.MostArmLag = lag;
            }

            // Unclamped, so a strength above 1 throws the arm past its trail. 0 keeps the pose, 1
            // shows the trail, and 0.5 lands halfway between them.
            arm.localRotation = Quaternion.SlerpUnclamped(posed, shown, strength);
        }
    }

    /// <summary>How much the layers read on him in this fight, logged once it is over, and his
    /// springs and figures started over.</summary>
    private static void Summary(Live l)
    {
        if (!l.Fought)
        {
            return;
        }

        // Cleared before the counts, so each fight is summed and logged once.
        l.Fought = false;
        if (ModLog.Full)
        {
            ModLog.Trace($"{ActionLog.Who(l.Kelvin)}: living body in this fight: leaned up to {l.MostLean:0.0}°, bounced up to {l.MostBob * 100f:0.0} cm, arms up to {l.MostArmLag:0}° behind their pose, " +
                $"crouch given by {l.Landings} landing(s) and {l.Blows} blow(s), chest turned up to {l.MostChest * Mathf.Rad2Deg:0}° and head up to {l.MostHead * Mathf.Rad2Deg:0}° toward his enemy " +
                $"(in his guard chest {l.MostChestFree * Mathf.Rad2Deg:0}° and head {l.MostHeadFree * Mathf.Rad2Deg:0}°, in his strikes and blocks head {l.MostHeadStriking * Mathf.Rad2Deg:0}°, " +
                $"look off in dodges, reactions, the game's pose and down: chest {l.MostChestOff * Mathf.Rad2Deg:0}° and head {l.MostHeadOff * Mathf.Rad2Deg:0}° as they relaxed)" +
                $", flinched {l.Flinches} time(s) up to {l.MostFlinch:0}°, reeled {l.Reels} time(s) up to {l.MostReel:0}° (levels {LiveLevels.Join(l.Levels)})");
        }

        l.MostLean = l.MostBob = l.MostArmLag = l.MostChest = l.MostHead = l.MostFlinch = l.MostReel = 0f;
        l.MostHeadFree = l.MostChestFree = l.MostHeadStriking = l.MostHeadOff = l.MostChestOff = 0f;
        l.Landings = l.Blows = l.Flinches = l.Reels = 0;
        l.FlinchChest.Reset();
        l.FlinchHead.Reset();
        l.Reel.Reset();
        l.Lean.Reset();
        l.Landing.Reset();
        l.Chest.Reset();
        l.Head.Reset();
        l.ArmHas = false;
        l.HasPos = false;
        l.Kick = 0f;
    }

    /// <summary>One Kelvin's living body: his springs, his arm trail and his figures for the fight.</summary>
    private sealed class Live
    {
        public VailActor Kelvin = null!;
        public UnityEngine.Transform[] Bones = null!;
        public bool Fought;
        public Vector3 LastPos;
        public bool HasPos;
        public float Kick;
        public VailActor? Target;
        public bool LevelsRead;
        public bool ArmHas;
        public Clock ArmClock;
        public float MostLean;
        public float MostHead;
        public float MostChest;
        public float MostArmLag;
        public float MostBob;
        public float MostHeadFree;
        public float MostChestFree;
        public float MostHeadStriking;
        public float MostHeadOff;
        public float MostChestOff;
        public int Landings;
        public int Blows;
        public float MostFlinch;
        public float MostReel;
        public int Flinches;
        public int Reels;
        /// <summary>
        /// Starts below any frame count, so new state never counts as posed.
        /// </summary>
        public int PosedFrame = -10;
        public readonly Lean Lean = new Lean();
        public readonly Landing Landing = new Landing();
        public readonly Look Chest = new Look();
        public readonly Look Head = new Look();
        /// <summary>
        /// Normal levels until ReadLevels or SetLevels fills them.
        /// </summary>
        public readonly byte[] Levels = NormalLevels();
        public readonly Quaternion[] ArmShown = new Quaternion[ArmBones.Length];
        public readonly Quaternion[] ArmPrev = new Quaternion[ArmBones.Length];
        public readonly Quaternion[] ArmPosed = new Quaternion[ArmBones.Length];
        public readonly Vector3[] ArmVel = new Vector3[ArmBones.Length];
        public readonly ImpactSpring FlinchChest = new ImpactSpring();
        public readonly ImpactSpring FlinchHead = new ImpactSpring();
        public readonly ImpactSpring Reel = new ImpactSpring();
    }
}
