using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelneTro.SotfCommon;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using Sons.Gameplay.GameSetup;
using Sons.Item;
using Sons.Multiplayer;
using Sons.Save;
using Sons.StatSystem;
using UnityEngine;
using Endnight.Extensions;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace KelvinFights
{
	public partial class FightDriver : MonoBehaviour
	{
		[HarmonyPatch(typeof(VailActor), "DamageActor")]
		internal static class DamageCap
		{
			private static void Prefix(VailActor __instance, ref float damage, MonoBehaviourStimuli source)
			{
				// Only a positive hit on a fighting one is touched; zero or negative damage passes
				// through unchanged.
				if (!Plugin.Enabled.Value || !Kelvins.Is(__instance) || !Kelvins.Fights(__instance) || damage <= 0)
					return;

				// Asked with the blow's attacker, as TakesHits asks, so one blow gets one answer.
				Guard guard = GuardOf(__instance, Time.time, SourceOf(source));

				if (guard != null && guard.Effect == StrikeEffect.Dodge && guard.Works)
				{
					if (ModLog.Full)
						ModLog.Trace($"{ActionLog.Who(__instance)} hit while dodging on time ({guard.Defence?.Name}): {damage:0.#} damage outside the blow's impact, cancelled");

					// Damage is taken by ref, so zero here cancels the hit in the game's own
					// handler; a dodge on time is never also capped.
					damage = 0;
					return;
				}

				damage = Capped(__instance, damage);
			}
		}

		// ----------------------------------------------------------------- the game's save --

		[HarmonyPatch(typeof(SaveGameManager), nameof(SaveGameManager.Save), new[] { typeof(string), typeof(string), typeof(bool) })]
		private static class SaveHealth
		{
			private static void Prefix(bool savePlayerOnly)
			{
				// Cleared first, so entries from an earlier save whose postfix never ran are not
				// put back by this one.
				SavedAtSave.Clear();

				if (savePlayerOnly || Boosted.Count == 0)
					return;

				foreach (VailActor kelvin in Kelvins.All())
				{
					if (kelvin == null || !Boosted.TryGetValue(kelvin.Pointer, out var fight))
						continue;

					try
					{
						HealthStat stat = HealthStatOf(kelvin, out _);

						if (stat == null)
							continue;

						float fightHealth = kelvin.GetHealth();
						// The file gets his real health, not the boosted one, and his max goes
						// back to the unboosted value.
						stat.SetCurrentValue(FightPlan.SavedHealth(fightHealth, fight.Boost, fight.Saved));
						stat.SetMax(fight.Saved);
						// Taken out of the boosted set for the length of the save; the postfix
						// puts him back only from what is recorded here.
						Boosted.Remove(kelvin.Pointer);
						SavedAtSave[kelvin.Pointer] = (fight.Saved, fight.Boost, fightHealth);

						if (ModLog.Full)
							ModLog.Trace($"{ActionLog.Who(kelvin)}: game save during his fight: saved with his real health {kelvin.GetHealth():0.#} of {fight.Saved:0.#}, not his fight health {fightHealth:0.#}");
					}
					catch (Exception e)
					{
						Plugin.Logger.LogError($"{ActionLog.Who(kelvin)}: real health not set for the game's save: {e.Message}");
					}
				}
			}

			private static void Postfix()
			{
				if (SavedAtSave.Count == 0)
					return;

				foreach (VailActor kelvin in Kelvins.All())
				{
					if (kelvin == null || !SavedAtSave.TryGetValue(kelvin.Pointer, out var real))
						continue;

					// Boosted again in the meantime, so his current fight numbers win over the
					// ones recorded at the save.
					if (Boosted.ContainsKey(kelvin.Pointer))
						continue;

					try
					{
						HealthStat stat = HealthStatOf(kelvin, out _);

						if (stat == null)
							continue;

						// Max first, so the fight health set next is not held under the smaller
						// saved max.
						stat.SetMax(real.Saved * real.Boost);
						stat.SetCurrentValue(real.Health);
						Boosted[kelvin.Pointer] = (real.Saved, real.Boost);
					}
					catch (Exception e)
					{
						Plugin.Logger.LogError($"{ActionLog.Who(kelvin)}: fight health not put back after the game's save (set again at the next tick): {e.Message}");
					}
				}

				SavedAtSave.Clear();
			}
		}

		private sealed class Blow
		{
			public VailActor From;
			public float Weight;
			public string Limb;
			public BlowKind Kind;
		}
	}

	/// <summary>
	/// Keeps his feet planted while his body is moved: the no-slide lock holds his body back against a planted
	/// foot, and the anchors step his legs onto where his feet should be.
	/// </summary>
	internal static class FootPlant
	{
		private const string Stance = "his stance";
		private const string Turn = "turn";
		private const float SlideWarnMeters = 0.15f;
		// the share of his hip to ankle length a leg is asked to reach
		private const float ReachShare = 0.98f;
		private const float NotFollowedSeconds = 0.25f;
		// 'Held so far' is logged as it grows, but never for a hold too small to be a carry.
		private const float HeldLogMeters = 0.05f;

		// ----------------------------------------------------------------- the anchors ----

		/// <summary>The setting's numbers, read on demand.</summary>
		private static AnchorLaw Law()
		{
			// Built on every call, so a changed setting takes effect on the next tick.
			return new AnchorLaw
			{
				StepMeters             = Plugin.FootAnchorStepMeters.Value,
				MinRate                = Plugin.FootAnchorMinStepsPerSecond.Value,
				RatePerSpeed           = Plugin.FootAnchorStepsPerSpeed.Value,
				RateBase               = Plugin.FootAnchorBaseStepsPerSecond.Value,
				LiftMax                = Plugin.FootAnchorLiftMaxMeters.Value,
				LiftPerSpeedSquared    = Plugin.FootAnchorLiftPerSpeedSquared.Value,
				ReachMeters            = Plugin.FootAnchorReachMeters.Value,
				ReleaseSeconds         = Plugin.FootReleaseSeconds.Value,
			};
		}

		/// <summary>
		/// He has been carried by this much outside his own steps; the next tick does not count it as a step.
		/// </summary>
		internal static void HandedOver(VailActor kelvin, Vector3 shift)
		{
			if (kelvin == null || !Of.TryGetValue(kelvin.Pointer, out Feet f))
				return;

			f.Handed += shift;
		}

		internal static float HeldSoFar(VailActor kelvin)
		{
			// Includes the hold of the action still open, not only the closed ones.
			return kelvin == null || !Of.TryGetValue(kelvin.Pointer, out Feet f) ? 0 : f.TotalHeld + f.Held;
		}

		/// <summary>
		/// The ground under his feet moved by this much, the player having pushed him along it.
		/// </summary>
		internal static void Pushed(VailActor kelvin, float metres)
		{
			if (kelvin != null && Of.TryGetValue(kelvin.Pointer, out Feet f))
				f.Pushed += metres;
		}

		internal static void Forget(VailActor kelvin)
		{
			if (kelvin == null || !Of.TryGetValue(kelvin.Pointer, out Feet f))
				return;

			// Closed first, so the open action's counts reach the totals and logs before his state
			// is dropped.
			Close(f);
			Of.Remove(kelvin.Pointer);
		}

		/// <summary>
		/// Both legs written for this update.
		/// </summary>
		internal static void Apply(VailActor kelvin, Transform[] bones, float dt)
		{
			if (kelvin == null || dt <= 0)
				return;

			int[] leg = CannibalSteps.Leg();

			if (leg == null)
				return;

			// Checked before any state is made; a bad index leaves him untouched for this tick.
			for (int i = 0; i < leg.Length; i++)
				if (leg[i] < 0 || leg[i] >= bones.Length)
					return;

			if (!Of.TryGetValue(kelvin.Pointer, out Feet f) || f.Kelvin == null)
			{
				f = new Feet { Kelvin = kelvin };
				Of[kelvin.Pointer] = f;
			}

			// after a gap with no update his feet start over
			float now = Time.time;

			if (now - f.LastTime > NotFollowedSeconds)
			{
				f.Anchors.Restart();
				f.HasRoot = f.Applied = f.WasPlanted[ 0 ] = f.WasPlanted[ 1 ] = f.HasFeet = false;
				f.Velocity = f.Handed = Vector3.zero;
				// recorded since the last write, not since the game went away - the min-watch on a legitimately
				// new ankle height would otherwise turn a lift into a lock to a height it never wanted
				f.Low[ 0 ] = f.Low[ 1 ] = float.MaxValue;
			}

			f.LastTime = now;

			Vector3 root = kelvin.transform.position;
			// the move he was handed over this tick is not a step
			Vector3 handed = f.Handed;
			f.Handed = Vector3.zero;
			// Only his own movement counts as a step: with 0.3 m of root movement and 0.2 m handed
			// over, the step is 0.1 m.
			Vector3 step = f.HasRoot ? root - f.LastRoot - handed : Vector3.zero;
			step.y = 0;
			f.LastRoot = root;
			f.HasRoot = true;

			// A jump longer than the teleport distance is not walked, so it must not spike his
			// velocity or drag his anchors.
			bool teleported = step.magnitude > Plugin.StepTeleportMeters.Value;

			if (teleported)
			{
				step = Vector3.zero;
				f.Velocity = Vector3.zero;
				f.Anchors.Restart();
			}

			// the velocity his anchors step with, smoothed over a window
			float smooth = Plugin.FootSpeedSmoothingSeconds.Value;
			// Moves dt/smooth of the way each tick: at dt 0.02 s and 0.1 s of smoothing, 20%
			// toward this tick's speed; zero or less takes the raw speed.
			f.Velocity = smooth > 0 ? Vector3.Lerp(f.Velocity, step / dt, Mathf.Clamp01(dt / smooth)) : step / dt;

			// how he is standing this update
			int posing = CannibalSteps.Posing(kelvin);
			bool playing = MovePlayer.IsPlaying(kelvin, false);
			bool carrying = OwnSteps.Carries(kelvin);
			bool turning = !playing && OwnSteps.Turning(kelvin);
			bool gameOwns = !playing && !carrying && posing == CannibalSteps.NoLegs;
			// what he is doing now; a change closes the counts of the last
			string action = playing ? MovePlayer.PlayingName(kelvin) : turning ? Turn : carrying || gameOwns ? null : Stance;

			if (action != f.Action)
			{
				Close(f);
				f.Action = action;
			}

			// both feet, where he is standing on them, and where the ground is under each of them
			Transform lFoot = bones[leg[2]];
			Transform rFoot = bones[leg[5]];
			Vector3 lNow = lFoot.position;
			Vector3 rNow = rFoot.position;
			float lHeight = lNow.y - root.y;
			float rHeight = rNow.y - root.y;
			float footY = Plugin.FootLockHeightMeters.Value;
			float standFoot = CannibalSteps.StandFoot(kelvin);

			if (lHeight < f.Low[ 0 ]) f.Low[ 0 ] = lHeight;
			if (rHeight < f.Low[ 1 ]) f.Low[ 1 ] = rHeight;

			bool lDown = FootAnchors.Down(lHeight, f.Low[ 0 ], standFoot, footY);
			bool rDown = FootAnchors.Down(rHeight, f.Low[ 1 ], standFoot, footY);

			bool slide = Plugin.NoSlide.Value && !gameOwns && !MovePlayer.FeetFree(kelvin) && !Plugin.IsGuest;

			// Needs last tick's foot samples, so the first slide tick after a gap only records
			// them.
			if (slide && f.HasFeet && !teleported)
			{
				Vector3 clawed = Lock(f, lNow, rNow, root, lDown, rDown, dt);

				if (clawed.sqrMagnitude > 1e-10f)
				{
					// His feet move with his body, so this tick's samples match where he now
					// stands.
					root = root + clawed;
					kelvin.SetPositionAndRotation(root, kelvin.transform.rotation, false);
					// Told of the move so none of them counts it as his own (his cannibal steps read their speed from it).
					OwnSteps.Shifted(kelvin, clawed);
					MovePlayer.Shifted(kelvin, clawed);
					CannibalSteps.Held(kelvin, clawed);

					lNow = lNow + clawed;
					rNow = rNow + clawed;
					// Keeps the next tick from seeing the correction as a step.
					f.LastRoot = root;
					f.Held += clawed.magnitude;
				}
			}

			// Locks on the next tick only if this one was eligible too.
			f.HasFeet = slide;
			f.FootWorld[ 0 ] = lNow;
			f.FootWorld[ 1 ] = rNow;
			f.FootPose[ 0 ] = lNow - root;
			f.FootPose[ 1 ] = rNow - root;
			f.FootLow[ 0 ] = lDown;
			f.FootLow[ 1 ] = rDown;

			bool free = BodyRules.FeetFree(gameOwns, carrying, turning, MovePlayer.FeetFree(kelvin), !playing && posing == CannibalSteps.OwnFeet);
			bool anchors = Plugin.FootAnchors.Value && !free;
			AnchorLaw law = Law();
			bool written = false;

			if (anchors)
			{
				f.Anchors.Step(lNow.x, lNow.z, lDown, rNow.x, rNow.z, rDown, f.Velocity.x, f.Velocity.z, dt, law, playing || posing != CannibalSteps.StepClip);
				f.Applied = written = true;
			}
			else if (f.Applied)
			{
				// Eases the legs back off their anchors; once it writes nothing they are cleared
				// for a fresh start.
				written = f.Anchors.LetGo(lNow.x, lNow.z, rNow.x, rNow.z, dt, law);

				if (!written)
				{
					f.Applied = false;
					f.Anchors.Restart();
				}
			}

			if (written)
				Write(f, bones, leg, lNow, rNow);

			// nothing is counted while no action is open
			if (f.Action == null)
			{
				f.WasPlanted[ 0 ] = f.WasPlanted[ 1 ] = false;
				return;
			}

			// Non-short-circuit or on bools; both sides are plain reads, so the result is the
			// same.
			bool footWork = !free | turning;
			// Measured where the foot ends up, after the legs are rewritten if they were.
			Count(f, 0, written ? lFoot.position : lNow, footWork && !teleported && lDown && (!anchors || f.Anchors.Mode(0) == FootMode.Planted));
			Count(f, 1, written ? rFoot.position : rNow, footWork && !teleported && rDown && (!anchors || f.Anchors.Mode(1) == FootMode.Planted));

			f.Body += step.magnitude;
			f.Steps += f.Anchors.Steps;
			f.Hurried += f.Anchors.Hurried;
			f.Anchors.Steps = f.Anchors.Hurried = 0;
		}

		/// <summary>
		/// <para>The correctable part of this tick's hold, back along his own forward and along the line across it.</para>
		/// <para>The decision is in <see cref="NoSlide" />.</para>
		/// </summary>
		private static Vector3 Lock(Feet f, Vector3 l, Vector3 r, Vector3 root, bool lDown, bool rDown, float dt)
		{
			System.Func<int, Vector3, bool, FootSample> sample = ( side, now, low ) =>
			{
				Vector3 world = now - f.FootWorld[ side ];
				Vector3 body = now - root - f.FootPose[ side ];
				return new FootSample
				{
					Low     = low,
					WasLow  = f.FootLow[ side ],
					WorldDx = world.x,
					WorldDz = world.z,
					PoseDx  = body.x,
					PoseDz  = body.z,
				};
			};

			NoSlide.Correction(sample(0, l, lDown), sample(1, r, rDown), dt, Plugin.NoSlideMetersPerSecond.Value, Plugin.NoSlideSwingMetersPerSecond.Value, out float forward, out float across);

			return new Vector3(forward, 0, across);
		}

		// ----------------------------------------------------- performed vs admitted --

		private static void Count(Feet f, int side, Vector3 now, bool planted)
		{
			// Slide is measured only between two ticks both planted, so a lift and set-down is not
			// counted as sliding.
			if (planted && f.WasPlanted[ side ])
			{
				float dx = now.x - f.Shown[ side ].x;
				float dz = now.z - f.Shown[ side ].z;
				f.Slide += Mathf.Sqrt(dx * dx + dz * dz);
			}

			f.Shown[ side ] = now;
			f.WasPlanted[ side ] = planted;
		}

		private static void Write(Feet f, Transform[] bones, int[] leg, Vector3 l, Vector3 r)
		{
			FootAnchors a = f.Anchors;
			Vector3 lWant = new Vector3(a.X[ 0 ], l.y + a.Lift[ 0 ], a.Z[ 0 ]);
			Vector3 rWant = new Vector3(a.X[ 1 ], r.y + a.Lift[ 1 ], a.Z[ 1 ]);

			// a leg only gets its bones rewritten when its anchor is away from the foot
			bool ld = (lWant - l).sqrMagnitude > 1e-08f;
			// Squared threshold: about 0.1 mm of distance.
			bool rd = (rWant - r).sqrMagnitude > 1e-08f;

			if (!ld && !rd)
				return;

			// The reach is read once, from his own two leg bones.
			if (f.Reach <= 0)
				f.Reach = ((bones[ leg[ 1 ] ].position - bones[ leg[ 0 ] ].position).magnitude
						 + (bones[ leg[ 2 ] ].position - bones[ leg[ 1 ] ].position).magnitude) * ReachShare;

			// The larger need of the two legs, but never more than the setting allows.
			float drop = Math.Min(Plugin.FootAnchorHipsDropMeters.Value,
				Math.Max(ld ? Drop(bones[ leg[ 0 ] ].position, lWant, f.Reach) : 0,
						 rd ? Drop(bones[ leg[ 3 ] ].position, rWant, f.Reach) : 0));

			if (drop > 0.0001f)
			{
				// his pelvis comes down, so both legs are written again from it
				bones[ 0 ].position = bones[ 0 ].position - Vector3.up * drop;
				ld = rd = true;
			}

			if (ld) StrikeAim.TwoBone(bones[ leg[ 0 ] ], bones[ leg[ 1 ] ], bones[ leg[ 2 ] ], lWant, 1f);
			if (rd) StrikeAim.TwoBone(bones[ leg[ 3 ] ], bones[ leg[ 4 ] ], bones[ leg[ 5 ] ], rWant, 1f);
		}

		/// <summary>
		/// How far his pelvis has to come down so a foot's anchor is still reached
		/// (<see cref="FootAnchors.HipsDrop"/>).
		/// </summary>
		private static float Drop(Vector3 hip, Vector3 want, float reach)
		{
			float dx = want.x - hip.x;
			float dz = want.z - hip.z;

			return FootAnchors.HipsDrop(Mathf.Sqrt(dx * dx + dz * dz), hip.y - want.y, reach);
		}

		// ----------------------------------------------------------------- logging ------

		private static void Close(Feet f)
		{
			if (f.Action != null)
			{
				bool anchors = Plugin.FootAnchors.Value;

				f.TotalSlide  += f.Slide;
				f.TotalBody   += f.Body;
				f.TotalPushed += f.Pushed;
				f.TotalSteps  += f.Steps;
				f.TotalHurried += f.Hurried;

				f.TotalHeld += f.Held;

				if (f.Held > HeldLogMeters && ModLog.Full)
					ModLog.Trace($"{ActionLog.Who(f.Kelvin)}: the no-slide lock held his body back {f.Held:0.00} m during {f.Action} (his feet planted; {f.TotalHeld:0.0} m in all)");

				bool turning = f.Action == Turn;

				if ((anchors || turning) && f.Slide > Situations.SlideLimit(turning, SlideWarnMeters))
				{
					f.Worst ??= new Dictionary<string, int>();

					// Kept in tenths, so a warning for an action repeats only when it beats its
					// worst by a tenth: 0.37 m stores 3, then 0.39 m is silent and 0.41 m warns.
					int tenths = (int)(f.Slide * 10);

					if (!f.Worst.TryGetValue(f.Action, out int worst) || tenths > worst)
					{
						f.Worst[ f.Action ] = tenths;

						Plugin.Logger.LogWarning(
							$"{ActionLog.Who(f.Kelvin)}: slide by {f.Action}: his planted feet slid {f.Slide:0.00} m " +
							$"({f.Steps} steps on his anchors, {f.Hurried} hurried, " +
							$"his body moved {f.Body:0.00} m, {f.Pushed:0.00} m of it pushed out of a body)");
					}
				}

				int stepped = anchors ? f.TotalSteps : (int)f.TotalBody;

				// Logs at 1, 10, 100 and so on; with 250 stepped and the milestone at 100, it
				// jumps to 1000.
				if (stepped >= f.Milestone)
				{
					while (f.Milestone <= stepped)
						f.Milestone *= 10;

					if (ModLog.Full)
						ModLog.Trace(
							$"{ActionLog.Who(f.Kelvin)}: his feet have stepped {f.TotalSteps} times on their anchors so far " +
							$"({f.TotalHurried} hurried at {Plugin.FootAnchorReachMeters.Value:0.00} m, anchors {(anchors ? "on" : "off")}): " +
							$"his body moved {f.TotalBody:0.0} m under his stance and his moves, {f.TotalPushed:0.0} m of it pushed out of a body, " +
							$"his planted feet slid {f.TotalSlide:0.00} m in all");
				}
			}

			// Zeroed even with no action open, so counts from a gap never carry into the next
			// action.
			f.Slide = f.Body = f.Pushed = f.Held = 0;
			f.Steps = f.Hurried = 0;
		}

		/// <summary>
		/// Keyed by the native pointer of each actor.
		/// </summary>
		private static readonly Dictionary<nint, Feet> Of = new Dictionary<nint, Feet>();

		private sealed class Feet
		{
			public VailActor Kelvin;

			public Vector3 LastRoot;
			public Vector3 Velocity;
			public Vector3 Handed;
			public bool HasRoot;
			public bool Applied;
			public float LastTime;
			public float Reach;

			public string Action;
			public float Slide;
			public float Body;
			public float Pushed;
			public int Steps;
			public int Hurried;

			public float TotalSlide;
			public float TotalBody;
			public float TotalPushed;
			public int TotalSteps;
			public int TotalHurried;
			public Dictionary<string, int> Worst;

			public readonly FootAnchors Anchors = new FootAnchors();
			public readonly Vector3[] Shown = new Vector3[ 2 ];
			public readonly bool[] WasPlanted = new bool[ 2 ];
			public readonly float[] Low = { float.MaxValue, float.MaxValue };
			public int Milestone = 1;

			// the lock's feet as they were last tick, in the world and against his body, and whether each was down
			public readonly Vector3[] FootWorld = new Vector3[ 2 ];
			public readonly Vector3[] FootPose = new Vector3[ 2 ];
			public readonly bool[] FootLow = new bool[ 2 ];
			public bool HasFeet;

			public float Held;
			public float TotalHeld;
		}
	}
}
