/*
 * Poses each held, non-pill medical item after its LateUpdate through Apply. Apply reads the
 * holder's use state and progress and gets that player's Arm. While the arm is settled and not in
 * use, it records the rest pose relative to the camera. During use with a cached rest pose it
 * takes the kit sequence path, the local player's authored animation, or Get's procedural pose for
 * other players, and writes the Arm fields that Arm.Reach reads. It also fires progress-edge
 * sounds and sets the pen's liquid level.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace FrailtyMedical
{
	// Held-item placement. At rest the item sits in a pose relative to the
	// camera. During use the local player plays an authored arm animation.
	// Other players get a procedural pose built from the same rest pose.
	[HarmonyPatch]
	internal static partial class Hold
	{
		/// <summary>
		/// Distance the kit hangs from the hand point, scaled with the kit model.
		/// </summary>
		static float KitHang => 0.112f * MedItems.ModelScale(MedId.FirstAidKit);

		[HarmonyPostfix]
		[HarmonyPriority(200)]
		[HarmonyPatch(typeof(GrabbableObject), "LateUpdate")]
		static void Pose(GrabbableObject __instance)
		{
			var player = __instance.playerHeldBy;
			// Only items held in hand with a parent point and a camera are posed.
			if (player == null || !__instance.isHeld || __instance.isPocketed || __instance.parentObject == null || player.gameplayCamera == null) return;
			var med = __instance.GetComponent<MedItem>();
			if (med == null || med.def == null || med.def.pill) return;
			try
			{
				Apply(__instance, med, player);
			}
			catch { }
		}

		static bool IsPen(MedDef def) => def.id == MedId.Morphine || def.id == MedId.Epinephrine;

		static void Apply(GrabbableObject item, MedItem med, PlayerControllerB player)
		{
			Transform cam = player.gameplayCamera.transform;
			bool using_ = Using.IsUsing(player, med);
			float p = using_ ? Using.ProgressOf(player) : 0f;
			bool reviving = using_ && Using.RevivingOf(player);
			Vector3 anchor = item.transform.position;
			var arm = Arm.For(player);
			// The parent point's own parent, when present, is taken as the hand bone.
			Transform bone = item.parentObject.parent != null ? item.parentObject.parent : item.parentObject;
			arm.SetHand(bone);
			arm.item = item;
			// Read before this frame changes anything; it gates both the capture and the grip
			// below.
			bool settled = arm.Settled;
			if (!using_)
			{
				arm.mode = Arm.Mode.None;
				arm.wanted = arm.leftWanted = false;
				// Capture the rest pose relative to the camera once the arm is at rest.
				if (settled)
				{
					arm.anchorLocal = cam.InverseTransformPoint(anchor);
					arm.boneLocalPos = cam.InverseTransformPoint(bone.position);
					arm.boneLocalRot = Quaternion.Inverse(cam.rotation) * bone.rotation;
					if (arm.left != null)
					{
						arm.leftLocalPos = cam.InverseTransformPoint(arm.left.position);
						arm.leftLocalRot = Quaternion.Inverse(cam.rotation) * arm.left.rotation;
					}
					// Stays set once captured; use before any capture keeps the item at the rest
					// pose.
					arm.cached = true;
				}
			}
			else if (arm.cached)
			{
				// During use the anchor comes from the camera-space capture, not from the item
				// position that this code itself moves.
				anchor = cam.TransformPoint(arm.anchorLocal);
			}

			Get(med.def.id, player, cam, anchor, false, 0f, false, out Vector3 restC, out Quaternion restR);
			Vector3 center = restC;
			Quaternion rot = restR;
			if (!using_ || !arm.cached)
			{
				item.transform.rotation = rot * Quaternion.Inverse(MedItems.ModelTurn);
				item.transform.position = center;
				// The grip is captured only while settled, so it reflects a resting arm.
				if (!using_ && settled) arm.HoldItemHere(item);
			}
			else if (med.def.id == MedId.FirstAidKit)
			{
				KitSeq seq = ArmAnims.Kit;
				float useTime = MedDefs.UseTime(med.def, false);
				KitSeq.Plan plan = seq.PlanFor(useTime);
				// Elapsed seconds go to Unroll, so p 0.5 of a 6 s use passes 3 s.
				float u = seq.Unroll(plan, p * useTime);
				arm.kitSeq = seq;
				arm.kitPlan = plan;
				arm.kitU = u;
				// The local player drives the authored animation; other players get the
				// hand-to-hip move from the rest pose.
				if (Local.Is(player))
				{
					arm.anim = seq.Anim;
					arm.animP = seq.Tau(plan, u, out int _);
					arm.mode = Arm.Mode.Anim;
					arm.wanted = true;
					arm.PlaceKit(item, cam, player);
				}
				else
				{
					PlaceKitAt(item, player, cam, restC, restR, seq, plan, u);
				}
				KitSounds(player, med, seq, plan, u);
			}
			else if (Local.Is(player))
			{
				// Pens choose revive or inject; any other non-kit item uses the bandage animation.
				arm.anim = IsPen(med.def) ? (reviving ? ArmAnims.Revive : ArmAnims.Inject) : ArmAnims.Bandage;
				arm.animP = p;
				arm.mode = Arm.Mode.Anim;
				arm.wanted = true;
				arm.PlaceAnimItem(item);
			}
			else
			{
				// Other players get Get's procedural pose driven by the use progress.
				Get(med.def.id, player, cam, anchor, true, p, reviving, out center, out rot);
				item.transform.rotation = rot * Quaternion.Inverse(MedItems.ModelTurn);
				item.transform.position = center;
			}

			float last = med.lastProgress;
			med.lastProgress = using_ ? p : 0f;
			if (!using_) med.lastKitU = -1f;
			// Fires once as p crosses 0.32 between frames; lastProgress returns to 0 after use, so
			// the next use fires it again.
			if (using_ && IsPen(med.def) && last < 0.32f && p >= 0.32f) Sfx.Pierce(player, 1f);
			if (IsPen(med.def))
				med.SetLiquid(using_ ? 1f - Ease(Mathf.Clamp01((p - 0.36f) / 0.42f)) : med.Empty ? 0f : 1f);
		}

		// Pen: the hand turns in toward the body, rises over the top, then
		// pushes the pen in with a slight tremor while it is pressed.
		static void PenTargets(Transform cam, Arm arm, float p, bool reviving)
		{
			Vector3 right = cam.right, up = cam.up, fwd = cam.forward;
			// reach eases in by p 0.2 and out over 0.85 to 1; overTop peaks at 0.3 and is gone by
			// 0.36; eject presses from 0.3 to 0.36 and releases from 0.8 to 0.92.
			float reach = Ease(Mathf.Clamp01(p / 0.2f)) * (1f - Ease(Mathf.Clamp01((p - 0.85f) / 0.15f)));
			float overTop = Ease(Mathf.Clamp01((p - 0.2f) / 0.1f)) * (1f - Mathf.Clamp01((p - 0.3f) / 0.06f));
			float eject = Ease(Mathf.Clamp01((p - 0.3f) / 0.06f)) * (1f - Ease(Mathf.Clamp01((p - 0.8f) / 0.12f)));
			// 3 mm of wobble while pressed, at different rates on each axis.
			float tremor = p > 0.36f && p < 0.8f ? 0.003f : 0f;
			float t = Time.time;
			Quaternion restRot = cam.rotation * arm.boneLocalRot;
			Vector3 restPos = cam.TransformPoint(arm.boneLocalPos);
			// Camera-space lift of 0.15 m left, 0.08 m up and 0.12 m back, scaled by reach.
			Vector3 lift = cam.TransformVector(new Vector3(-0.15f, 0.08f, -0.12f));
			Vector3 push = reviving ? (0.6f * fwd - 0.8f * up).normalized : (-0.85f * up - 0.25f * fwd).normalized;
			float depth = reviving ? 0.22f : 0.2f;
			// Turns up to 75 degrees about camera up; a revive also tips 30 degrees about camera
			// right.
			Quaternion turn = Quaternion.AngleAxis(-75f * reach, up) * restRot;
			if (reviving) turn = Quaternion.AngleAxis(30f * reach, right) * turn;
			arm.pos = restPos + lift * reach + up * 0.03f * overTop + push * depth * eject
				+ (right * Mathf.Sin(t * 41f) + up * Mathf.Cos(t * 37f)) * tremor;
			arm.rot = turn;
			arm.slide = 0.09f * reach;
			arm.roll = 90f * reach;
			arm.spin = 0f;
			arm.thumb = reach;
			arm.mode = Arm.Mode.Pen;
		}

		// Bandage: the hand circles the other forearm while the left hand
		// comes up in front of the camera, palm down.
		static void BandageTargets(Transform cam, Arm arm, float p)
		{
			Vector3 right = cam.right, up = cam.up;
			// k eases in by p 0.12 and out over 0.9 to 1; wrapAngle reaches 1260 degrees, three
			// and a half turns, at p 1.
			float k = Ease(Mathf.Clamp01(p / 0.12f)) * (1f - Ease(Mathf.Clamp01((p - 0.9f) / 0.1f)));
			arm.wrapK = k;
			arm.wrapAngle = p * 360f * 3.5f;
			arm.pos = cam.TransformPoint(arm.boneLocalPos);
			arm.rot = cam.rotation * arm.boneLocalRot;
			arm.slide = 0f;
			arm.roll = 0f;
			arm.thumb = 0f;
			arm.spin = arm.wrapAngle * 2f * k;
			if (arm.left != null)
			{
				arm.leftWanted = k > 0.001f;
				arm.leftWeightTarget = k;
				// Left hand sits 0.42 m ahead, 0.15 m below and 0.02 m left of the camera, with
				// fingers along camera right and palm down.
				arm.leftPos = cam.TransformPoint(new Vector3(-0.02f, -0.15f, 0.42f));
				arm.leftRot = arm.LeftHandFacing(right, -up);
			}
			arm.mode = Arm.Mode.Bandage;
		}

		// Where the kit rests while set down: beside the hip, facing forward.
		static void KitHip(Transform cam, out Vector3 pos, out Quaternion rot)
		{
			Vector3 up = Vector3.up;
			// Flattened camera forward; looking straight up or down falls back to camera up.
			Vector3 fwd = Vector3.ProjectOnPlane(cam.forward, up);
			if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.ProjectOnPlane(cam.up, up);
			fwd.Normalize();
			Vector3 side = Vector3.Cross(up, fwd);
			// 1.1 m below the camera, 0.3 m right and 0.1 m ahead, facing forward turned toward
			// the left.
			pos = cam.position - up * 1.1f + side * 0.3f + fwd * 0.1f;
			rot = Quaternion.LookRotation((fwd - 0.5f * side).normalized, up);
		}

		// Kit moves from the hand to the hip while it is set down, and back.
		static void PlaceKitAt(GrabbableObject kit, PlayerControllerB player, Transform cam, Vector3 handC, Quaternion handR, KitSeq seq, KitSeq.Plan plan, float u)
		{
			float down = seq.KitDown;
			float pickUp = seq.After(plan, seq.KitUp);
			// Eases to the hip over 0.12 after KitDown and back over the 0.12 before pickup, so u
			// 0.06 past KitDown gives Ease(0.5) = 0.5.
			float onHip = Mathf.Clamp01((u - down) / 0.12f) * (1f - Mathf.Clamp01((u - (pickUp - 0.12f)) / 0.12f));
			KitHip(cam, out Vector3 hipPos, out Quaternion hipRot);
			float k = Ease(onHip);
			kit.transform.rotation = Quaternion.Slerp(handR, hipRot, k) * Quaternion.Inverse(MedItems.ModelTurn);
			kit.transform.position = Vector3.Lerp(handC, hipPos, k);
		}

		// Edge-triggered sounds as the kit sequence passes each cue.
		static void KitSounds(PlayerControllerB player, MedItem med, KitSeq seq, KitSeq.Plan plan, float u)
		{
			float last = med.lastKitU;
			void At(float t, string name, string fallback, float vol)
			{
				if (last < t && u >= t) Sfx.Named(player, name, fallback, vol);
			}
			med.lastKitU = u;
			// A reset or a backward step restarts from just below 0, so a cue at 0 fires;
			// otherwise each cue fires as u crosses it.
			if (last < 0f || u < last) last = -0.001f;
			At(seq.SndKitDown, "KitSetDown", "BagDrop", 0.55f);
			At(seq.SndZip, "KitZip", "KitOpen", 0.9f);
			At(seq.SndPickPen, "KitPick", "ClothGrab", 0.8f);
			At(seq.SndPierce, "EtgPierce", "InjectorPierce", 1f);
			At(seq.SndPress, "EtgPress", "InjectorClick", 0.9f);
			At(seq.SndHiss, "EtgHiss", "InjectorHiss", 0.8f);
			At(seq.SndPutPen, "KitPutBack", "ClothDrop", 0.6f);
			At(seq.SndPickDressing, "KitPick", "ClothGrab", 0.8f);
			At(seq.SndWrap, "DressingWrap", "BandageWrap", 0.9f);
			At(seq.After(plan, seq.SndKitUp), "KitPickUp", "BagGrab", 0.7f);
		}

		static void Get(MedId medId, GameNetcodeStuff.PlayerControllerB player, Transform cam, Vector3 hand,
			bool using_, float p, bool reviving, out Vector3 center, out Quaternion rot)
		{
			Vector3 right = cam.right, up = cam.up, fwd = cam.forward;
			float t = Time.time;
			switch (medId)
			{
				case MedId.Bandage:
					Vector3 front = (right - 0.35f * fwd + 0.2f * up).normalized;
					Vector3 sideways = Vector3.ProjectOnPlane(up - 0.3f * fwd, front).normalized;
					Quaternion look = Quaternion.LookRotation(Vector3.Cross(front, sideways), sideways);
					// Rest sits 3.5 cm above and 1 cm ahead of the hand point.
					center = hand + up * 0.035f + fwd * 0.01f;
					rot = look;
					if (using_)
					{
						// In use, s ramps in by p 0.2 and out after 0.92, moving the item 10 cm
						// down, 8 cm left and 4 cm forward with 3 cm of circling, while it turns
						// 900 degrees over the use.
						float s = Ease(Mathf.Clamp01(p * 5f)) * (1f - Ease(Mathf.Clamp01((p - 0.92f) / 0.08f)));
						center += (-up * 0.1f - right * 0.08f + fwd * 0.04f) * s
							+ (right * Mathf.Sin(t * 9f) + up * Mathf.Cos(t * 9f)) * 0.03f * s;
						rot = look * Quaternion.AngleAxis(p * 900f, Vector3.right);
					}

					break;

				case MedId.FirstAidKit:
					Vector3 dir = (0.75f * up - 0.55f * fwd + 0.12f * right).normalized;
					float sway = Mathf.Sin(t * 1.7f) * 2.5f;
					float pace = player.thisController != null ? player.thisController.velocity.magnitude : 0f;
					// Sway of 2.5 degrees plus a bob that grows with speed, capped at 8, so at
					// most 5.6 degrees more.
					float bob = sway + Mathf.Clamp(pace, 0f, 8f) * Mathf.Sin(t * 7f) * 0.7f;
					Quaternion rotation = Look(-0.55f * fwd - 0.6f * right - 0.25f * up, dir) * Quaternion.AngleAxis(bob, Vector3.up);
					center = hand - dir * KitHang;
					rot = rotation;
					break;

				default:
					Vector3 front2 = -fwd - 0.65f * right;
					Vector3 up32 = (0.12f * right + 0.95f * up + 0.2f * fwd).normalized;
					Quaternion rotation2 = Look(front2, up32);
					Vector3 rotation3 = hand + up * 0.01f;
					center = rotation3;
					rot = rotation2;

					if (using_)
					{
						Vector3 under;
						float t2;
						if (reviving)
						{
							up32 = (-0.65f * up + 0.75f * fwd).normalized;
							under = hand + up * 0.06f + fwd * 0.06f - right * 0.04f;
							t2 = 0.15f;
						}
						else
						{
							up32 = (-0.3f * right - 0.55f * up - 0.78f * fwd).normalized;
							under = hand + up * 0.1f + fwd * 0.1f - right * 0.07f;
							t2 = 0.16f;
						}

						// Pen in use: reach blends toward under and pose, overTop pulls 4 cm back
						// along up32, and eject pushes t2 along it, plus a 4 mm tremor.
						Quaternion pose = Look(Vector3.Cross(-fwd - 0.2f * right, -up32), -up32);
						float reach = Ease(Mathf.Clamp01(p / 0.2f)) * (1f - Ease(Mathf.Clamp01((p - 0.82f) / 0.18f)));
						float overTop = Ease(Mathf.Clamp01((p - 0.2f) / 0.1f)) * (1f - Mathf.Clamp01((p - 0.3f) / 0.06f));
						float eject = Ease(Mathf.Clamp01((p - 0.3f) / 0.06f)) * (1f - Ease(Mathf.Clamp01((p - 0.8f) / 0.12f)));
						float tremor = p > 0.36f && p < 0.8f ? 0.004f : 0f;

						center = Vector3.Lerp(rotation3, under, reach) - up32 * 0.04f * overTop + up32 * t2 * eject
							+ (right * Mathf.Sin(t * 41f) + up * Mathf.Cos(t * 37f)) * tremor;
						rot = Quaternion.Slerp(rotation2, pose, reach);
					}

					break;
			}
		}

		// Rotation looking along 'front' projected onto the plane of 'up', with 'up' as up.
		static Quaternion Look(Vector3 front, Vector3 up)
		{
			up = up.normalized;
			Vector3 r1q1 = Vector3.ProjectOnPlane(front, up);
			// When front is parallel to up, fall back to world forward.
			if (r1q1.sqrMagnitude < 1e-4f) r1q1 = Vector3.ProjectOnPlane(Vector3.forward, up);
			return Quaternion.LookRotation(r1q1.normalized, up);
		}

		// Smoothstep: settle slow, no retraction jerk.
		internal static float Ease(float x) => x * x * (3f - 2f * x);
	}
}
