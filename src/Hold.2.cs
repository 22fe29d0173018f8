/*
 * Keeps one Arm per player and, as a postfix on the player's LateUpdate, bends that player's arm
 * bones toward targets Hold.Apply fills in. Apply calls SetHand, sets mode, wanted and the
 * targets, and captures the item's grip. Reach eases the IK weights, then either plays the
 * authored rig animation or solves two-bone IK with TwoBone, and places the item again against the
 * hand it has moved. While an animation plays or fades out, Reach zeroes the IK weights and
 * returns before the IK step.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace FrailtyMedical
{
	internal static partial class Hold
	{
		[HarmonyPatch]
		internal class Arm
		{
			internal enum Mode { None, Kit, Pen, Bandage, Anim }
			/// <summary>
			/// anim plays at progress animP; animFade is the blend Reach last applied, and it
			/// decays after the animation stops.
			/// </summary>
			internal ArmAnim anim;
			internal float animP, animFade;
			internal KitSeq kitSeq;
			internal KitSeq.Plan kitPlan;
			internal float kitU;
			ArmAnims.Rig rig;
			internal Mode mode = Mode.None;
			/// <summary>
			/// wanted is set by Hold.Apply during use and cleared by Reach when use stops; cached
			/// marks that a camera-relative rest pose has been captured.
			/// </summary>
			internal bool wanted, cached, leftWanted;
			/// <summary>
			/// The Local fields are camera-space rest poses captured while settled; pos, rot,
			/// leftPos and leftRot are world-space IK targets.
			/// </summary>
			internal Vector3 anchorLocal, boneLocalPos, pos, leftLocalPos, leftPos;
			internal Transform hand, left;
			internal GrabbableObject item;
			internal float leftWeightTarget, wrapK, wrapAngle;
			internal Quaternion boneLocalRot = Quaternion.identity, rot = Quaternion.identity;
			internal Quaternion leftLocalRot = Quaternion.identity, leftRot = Quaternion.identity;
			internal Vector3 itemLocalPos;
			internal Quaternion itemLocalRot = Quaternion.identity;
			internal bool itemHeld;
			/// <summary>
			/// Offsets on top of the grip: slide in metres against the model up axis, roll and spin
			/// in degrees, and thumb a 0 to 1 blend.
			/// </summary>
			internal float slide, roll, spin, thumb;
			Transform thumb1, thumb2, thumbEnd, leftF3;
			float weight, leftWeight;

			// Resting and done wearing off: the accumulating paths may stop.
			internal bool Settled => weight <= 0.001f && leftWeight <= 0.001f && animFade <= 0.001f;
			static readonly Dictionary<PlayerControllerB, Arm> arms = new Dictionary<PlayerControllerB, Arm>();
			internal static Arm For(PlayerControllerB p)
			{
				Arm a;
				if (!arms.TryGetValue(p, out a)) arms[p] = a = new Arm();
				return a;
			}

			// Resolve the opposite hand and the thumb bones when the hand changes.
			internal void SetHand(Transform h)
			{
				if (h == hand) return;
				hand = h;
				left = null;
				thumb1 = thumb2 = thumbEnd = leftF3 = null;
				itemHeld = false;
				if (h == null) return;
				// Any name not ending in .L counts as right, so hand.R gives side R and other L.
				string side = h.name.EndsWith(".L") ? "L" : "R", other = side == "R" ? "L" : "R";
				// Climbs lower arm, upper arm and shoulder to the body, then walks the mirrored
				// chain down to the other hand.
				Transform body = h.parent != null && h.parent.parent != null && h.parent.parent.parent != null
					? h.parent.parent.parent.parent : null;
				if (body != null) left = body.Find("shoulder." + other + "/arm." + other + "_upper/arm." + other + "_lower/hand." + other);
				// finger1 serves as the thumb chain; a missing link leaves the rest null and
				// ThumbOnCap does nothing.
				thumb1 = h.Find("finger1." + side);
				thumb2 = thumb1 != null ? thumb1.Find("finger1." + side + ".001") : null;
				thumbEnd = thumb2 != null ? thumb2.Find("finger1." + side + ".001_end") : null;
				leftF3 = left != null ? left.Find("finger3." + other) : null;
			}

			// Ramps in over Start, out from End to Duration.
			internal float AnimWeight(float p)
			{
				if (anim == null) return 0;
				// With Start 0.1, End 0.8, Duration 1: p 0.05 gives Ease(0.5) = 0.5, and p 0.9
				// gives 1 - Ease(0.5) = 0.5. Max(0.01) stops a zero span from dividing by zero.
				float on = Hold.Ease(Mathf.Clamp01(p / Mathf.Max(0.01f, anim.Start)));
				float off = 1f - Hold.Ease(Mathf.Clamp01((p - anim.End) / Mathf.Max(0.01f, anim.Duration - anim.End)));
				return on * off;
			}

			// Blends the item from its captured grip into the animation's item
			// pose, with the animation's spin on top.
			internal void PlaceAnimItem(GrabbableObject it)
			{
				if (hand == null || it == null || anim == null) return;
				float aw = AnimWeight(animP);
				// Without a captured grip both ends are the animation pose, so only the spin is
				// added. ModelTurn takes the grip into the model frame that anim.ItemRot is in,
				// and the final assignment removes it again.
				var from = itemHeld ? itemLocalRot * MedItems.ModelTurn : anim.ItemRot;
				var pos = itemHeld ? itemLocalPos : anim.ItemPos;
				var r = Quaternion.Slerp(from, anim.ItemRot, aw);
				var back = Vector3.Lerp(pos, anim.ItemPos, aw);
				var q = hand.rotation * r;
				if (anim.Spin != null) q *= Quaternion.AngleAxis(anim.SampleSpin(animP), Vector3.right);
				it.transform.rotation = q * Quaternion.Inverse(MedItems.ModelTurn);
				it.transform.position = hand.position + hand.rotation * back;
			}

			// Kit path: the kit moves between hand and hip; the pen and dressing
			// props ride the hand bone (KitProps).
			internal void PlaceKit(GrabbableObject kit, Transform cam, PlayerControllerB player)
			{
				if (kitSeq == null || hand == null || kit == null) return;
				var seq = kitSeq; var plan = kitPlan; float u = kitU;
				var dropAt = kit.parentObject != null ? kit.parentObject.position : hand.position;
				Vector3 handC; Quaternion handR;
				// Rest carry pose at the kit's parent point or the hand; PlaceKitAt then moves the
				// kit between it and the hip by u.
				Hold.Get(MedId.FirstAidKit, player, cam, dropAt, false, 0f, false, out handC, out handR);
				Hold.PlaceKitAt(kit, player, cam, handC, handR, seq, plan, u);
				int layer = kit.gameObject.layer;
				// Pen fill is 1 up to PenPress and falls linearly to 0 at PenEmpty; with PenPress
				// 2 and PenEmpty 3, u 2.5 gives 0.5.
				float pen = 1f - Mathf.Clamp01((u - seq.PenPress) / Mathf.Max(0.01f, seq.PenEmpty - seq.PenPress));
				KitProps.Place(true, u >= seq.PenShow && u < seq.PenHide, hand, seq.PenPos, seq.PenRot, layer, pen);
				var roll = seq.Anim.ItemRot * Quaternion.AngleAxis(seq.Spin(plan, u), Vector3.right);
				// The dressing's window ends at a plan-shifted time, and the dressing rolls by the
				// sequence spin about its x axis.
				KitProps.Place(false, u >= seq.DressingShow && u < seq.After(plan, seq.DressingHide), hand, seq.Anim.ItemPos, roll, layer, 1f);
			}

			// Capture the item's current grip relative to the hand.
			internal void HoldItemHere(GrabbableObject it)
			{
				if (hand == null || it == null) return;
				// Inverse of PlaceItem at zero roll, spin and slide, so placing right after a
				// capture leaves the item in place.
				var inv = Quaternion.Inverse(hand.rotation);
				itemLocalPos = inv * (it.transform.position - hand.position);
				itemLocalRot = inv * it.transform.rotation;
				itemHeld = true;
			}

			// Places the item at its captured grip, with roll, spin and a slide
			// along its own up axis on top.
			internal void PlaceItem(GrabbableObject it)
			{
				if (hand == null || it == null || !itemHeld) return;
				var tip = hand.rotation * itemLocalRot * MedItems.ModelTurn;
				if (roll != 0f) tip *= Quaternion.AngleAxis(roll, Vector3.up);
				if (spin != 0f) tip *= Quaternion.AngleAxis(spin, Vector3.right);
				it.transform.rotation = tip * Quaternion.Inverse(MedItems.ModelTurn);
				it.transform.position = hand.position + hand.rotation * itemLocalPos - tip * Vector3.up * slide;
			}

			// Rotation for the left hand bone so its fingers and palm face the
			// given world directions.
			internal Quaternion LeftHandFacing(Vector3 fingers, Vector3 palm)
			{
				if (left == null) return Quaternion.identity;
				// Finger axis of the other hand bone in its own space, taken from finger3; local
				// up is used if that bone is missing or coincident.
				var twist = leftF3 != null ? Quaternion.Inverse(left.rotation) * (leftF3.position - left.position) : Vector3.up;
				if (twist.sqrMagnitude < 1e-8f) twist = Vector3.up;
				twist.Normalize();
				// rest maps local up to that axis with local -forward as the palm side; composing
				// turns that frame onto the wanted fingers and palm.
				var rest = Quaternion.LookRotation(Vector3.ProjectOnPlane(-Vector3.forward, twist).normalized, twist);
				return Quaternion.LookRotation(Vector3.ProjectOnPlane(palm, fingers).normalized, fingers.normalized) * Quaternion.Inverse(rest);
			}

			// Circles the hand around the other forearm, blended by wrapK.
			void Wrap(Transform cam)
			{
				if (left == null || left.parent == null) return;
				Vector3 elbow = left.position, shoulder = left.parent.position;
				// The axis runs from the parent to the other hand bone; the circle centre sits 30%
				// back toward the parent, radius 0.08 m.
				Vector3 axis = (elbow - shoulder).normalized;
				Vector3 start = Vector3.Lerp(elbow, shoulder, 0.3f);
				Vector3 right = Vector3.ProjectOnPlane(cam.up, axis).normalized;
				Vector3 fwd = Vector3.Cross(axis, right);
				float a = wrapAngle * Mathf.Deg2Rad;
				Vector3 dir = right * Mathf.Cos(a) + fwd * Mathf.Sin(a);
				Vector3 handC = start + dir * 0.08f;
				Quaternion baseRot = cam.rotation * boneLocalRot, target = Quaternion.AngleAxis(45f * Mathf.Sin(a), axis) * baseRot;
				// Offset by the grip so that the item, not the wrist, lands on the circle.
				Vector3 want = handC - target * itemLocalPos;
				pos = Vector3.Lerp(cam.TransformPoint(boneLocalPos), want, wrapK);
				rot = Quaternion.Slerp(baseRot, target, wrapK);
			}

			[HarmonyPostfix]
			[HarmonyLib.HarmonyPriority(200)]
			[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "LateUpdate")]
			static void Reach(GameNetcodeStuff.PlayerControllerB __instance)
			{
				Arm s;
				if (!arms.TryGetValue(__instance, out s)) return;
				try
				{
					var held = __instance.currentlyHeldObjectServer;
					var item = held != null ? held.GetComponent<MedItem>() : null;
					// Active only while Apply asked for it and the player is alive and holds an
					// unpocketed MedItem that Using reports in use.
					bool act = s.wanted && !__instance.isPlayerDead && held != null
						&& !held.isPocketed && item != null && Using.IsUsing(__instance, item);
					if (!act) s.wanted = s.leftWanted = false;
					// Going from 0 to 1 takes about 0.14 s here and 0.2 s for the left hand.
					s.weight = Mathf.MoveTowards(s.weight, act ? 1f : 0f, Time.deltaTime * 7f);
					s.leftWeight = Mathf.MoveTowards(s.leftWeight, act && s.leftWanted ? s.leftWeightTarget : 0f, Time.deltaTime * 5f);
					var cam = __instance.gameplayCamera != null ? __instance.gameplayCamera.transform : null;
					// No camera, no pose.
					if (cam == null) return;
					Vector3 right = cam.right, up = cam.up, fwd = cam.forward;
					bool local = GameNetworkManager.Instance != null && __instance == GameNetworkManager.Instance.localPlayerController;
					bool kitting = s.kitSeq != null && s.anim == s.kitSeq.Anim && s.mode == Mode.Anim;
					// KitProps and NearFocus change only for the local player; props are hidden
					// unless this arm is active in the kit animation.
					if (local && !(act && kitting)) KitProps.HideAll();
					if (local && s.mode != Mode.Anim && s.animFade <= 0f) NearFocus.Set(0f);
					if (s.mode == Mode.Anim || s.animFade > 0f)
					{
						// While active, the fade tracks AnimWeight; once the animation stops it
						// decays from there at 5 per second, taking 0.2 s at most.
						s.animFade = act && s.mode == Mode.Anim ? s.AnimWeight(s.animP)
							: Mathf.MoveTowards(s.animFade, 0f, Time.deltaTime * 5f);
						if (local) NearFocus.Set(s.animFade);
						if (s.anim != null && s.hand != null && s.animFade > 0f && !__instance.isPlayerDead)
						{
							if (s.rig == null || s.rig.hand != s.hand) s.rig = ArmAnims.Rig.From(s.hand);
							s.rig.Apply(s.anim, s.animP, s.animFade);
							if (act && s.item == held)
							{
								if (kitting) s.PlaceKit(held, cam, __instance);
								else s.PlaceAnimItem(held);
							}
						}

						// IK restarts from zero after an animation, and returning while the
						// animation still plays or fades keeps IK from stacking on it.
						s.weight = 0f; s.leftWeight = 0f;
						if (s.mode == Mode.Anim || s.animFade > 0f) return;
					}

					// The other hand goes first because Wrap reads its bones.
					if (s.leftWeight > 0f && s.left != null)
						TwoBone(s.left, s.leftPos, s.leftRot, Hold.Ease(s.leftWeight), -0.8f * up - 0.6f * right - 0.1f * fwd);
					if (act && s.mode == Mode.Bandage) s.Wrap(cam);
					if (s.weight > 0f && s.hand != null)
						TwoBone(s.hand, s.pos, s.rot, Hold.Ease(s.weight), -0.8f * up + 0.6f * right - 0.1f * fwd);
					// Item and thumb come after the hand IK so they use the moved bone.
					if (act && (s.mode == Mode.Pen || s.mode == Mode.Bandage))
						if (s.item == held)
						{
							s.PlaceItem(held);
							if (s.mode == Mode.Pen && s.thumb > 0.001f) s.ThumbOnCap(held, Hold.Ease(s.weight) * s.thumb);
						}
				}
				catch { }
			}

			// Bends the thumb bones so the thumb tip reaches the pen's cap.
			void ThumbOnCap(GrabbableObject pen, float w)
			{
				if (thumb1 == null || thumb2 == null || thumbEnd == null) return;
				var model = pen.transform.rotation * MedItems.ModelTurn;
				float top = 0.111f * MedItems.ModelScale(MedId.Morphine);
				// The target sits 4 mm past the pen's scaled top along its model up axis.
				var target = pen.transform.position + model * Vector3.up * (top + 0.004f);
				for (int i = 0; i < 2; i++)
					foreach (var b in new[] { thumb2, thumb1 })
					{
						Vector3 d0 = thumbEnd.position - b.position, d1 = target - b.position;
						if (d0.sqrMagnitude < 1e-8f || d1.sqrMagnitude < 1e-8f) continue;
						var q = Quaternion.FromToRotation(d0, d1);
						// Fold to a signed angle, then clamp each step to 40 degrees and scale it
						// by w.
						q.ToAngleAxis(out float ang, out Vector3 ax);
						if (ang > 180f) ang -= 360f;
						ang = Mathf.Clamp(ang, -40f, 40f) * w;
						b.rotation = Quaternion.AngleAxis(ang, ax) * b.rotation;
					}
			}

			// Two-bone IK: reach `target` with the end bone at `targetRot`, bending toward `pole`.
			static void TwoBone(Transform hand, Vector3 target, Quaternion targetRot, float w, Vector3 pole)
			{
				Transform f2 = hand.parent, f1 = f2 != null ? f2.parent : null;
				if (f1 == null) return;
				var b0 = f1.localRotation;
				var b1 = f2.localRotation;
				var b2 = hand.localRotation;
				Vector3 A = f1.position, B = f2.position, C = hand.position;
				float l1 = (B - A).magnitude, l2 = (C - B).magnitude;
				if (l1 < .001f || l2 < .001f) return;
				// Clamped 2 mm inside the reach so the cosine stays defined and the limb never
				// locks straight.
				float d = Mathf.Clamp((target - A).magnitude, Mathf.Abs(l1 - l2) + 0.002f, l1 + l2 - 0.002f);
				float oldElbow = Vector3.Angle(A - B, C - B);
				// Law of cosines: l1 0.3, l2 0.25 and d 0.4 give cos -0.05, about 92.9 degrees.
				float newElbow = Mathf.Acos(Mathf.Clamp((l1 * l1 + l2 * l2 - d * d) / (2 * l1 * l2), -1f, 1f)) * Mathf.Rad2Deg;
				Vector3 axis = Vector3.Cross(B - A, C - B);
				if (axis.sqrMagnitude < 1e-8f) axis = Vector3.Cross(B - A, f1.up);
				axis.Normalize();
				f2.rotation = Quaternion.AngleAxis(oldElbow - newElbow, axis) * f2.rotation;
				if (Mathf.Abs(Vector3.Angle(A - B, hand.position - B) - newElbow) > 1f)
					f2.rotation = Quaternion.AngleAxis((newElbow - oldElbow) * 2f, axis) * f2.rotation;
				// Swing the upper bone so the end lies on the line to target, then spin about that
				// line so the elbow faces the pole.
				f1.rotation = Quaternion.FromToRotation(hand.position - A, target - A) * f1.rotation;
				Vector3 dir = (target - A).normalized;
				Vector3 curPole = Vector3.ProjectOnPlane(f2.position - A, dir), wantPole = Vector3.ProjectOnPlane(pole, dir);
				if (curPole.sqrMagnitude > 1e-8f && wantPole.sqrMagnitude > 1e-8f)
					f1.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(curPole, wantPole, dir), dir) * f1.rotation;
				Vector3 cur = (hand.position - f2.position).normalized;
				// This is the change the hand's local rotation needs, in f2's frame; 85% of its
				// twist about the forearm moves into f2.
				Quaternion aim = Quaternion.Inverse(f2.rotation) * targetRot * Quaternion.Inverse(hand.localRotation);
				Vector3 local = Quaternion.Inverse(f2.rotation) * cur;
				float twist = TwistAngle(aim, local);
				f2.rotation = Quaternion.AngleAxis(twist * 0.85f, cur) * f2.rotation;
				hand.rotation = targetRot;
				if (w < 0.999f)
				{
					f1.localRotation = Quaternion.Slerp(b0, f1.localRotation, w);
					f2.localRotation = Quaternion.Slerp(b1, f2.localRotation, w);
					hand.localRotation = Quaternion.Slerp(b2, hand.localRotation, w);
				}
			}

			static float TwistAngle(Quaternion q, Vector3 axis)
			{
				// Swing-twist split. A 90 degree turn about axis gives proj 0.707 and w 0.707, so
				// 90; a pure 180 degree swing has zero magnitude and returns 0.
				axis.Normalize();
				float proj = Vector3.Dot(new Vector3(q.x, q.y, q.z), axis);
				var twist = new Quaternion(axis.x * proj, axis.y * proj, axis.z * proj, q.w);
				float mag = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
				if (mag < 1e-6f) return 0f;
				float ang = 2f * Mathf.Atan2(proj / mag, twist.w / mag) * Mathf.Rad2Deg;
				if (ang > 180f) ang -= 360f;
				if (ang < -180f) ang += 360f;
				return ang;
			}
		}
	}
}
