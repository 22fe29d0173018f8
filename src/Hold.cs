/*
 * Poses medical items in the holder's hand each frame and drives that player's arm to match. The
 * Pose postfix runs after the game's item LateUpdate and computes a camera-space pose from the
 * item's definition and use progress. For the local player it writes mode, clip and target fields
 * into a per-player Arm. The Reach postfix runs after the player's LateUpdate, reads those fields,
 * and then plays the clip rig or welds the hand with two-bone IK before seating the item. Pose
 * also fires one-shot sounds when use progress crosses set points, and sets a pen's liquid level.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace FrailtyMedical
{
    [HarmonyPatch]
    internal static class Hold
    {
        /// <summary>
        /// Distance from the hand to the kit's centre along its hang direction, scaled with the kit
        /// model. At a model scale of 1 this is 0.112 units, and Get subtracts it along hangA.
        /// </summary>
        private static float KitHang => 0.112f * MedItems.ModelScale(MedId.FirstAidKit);

        // The item's held pose, written after the game has placed it at the hand.
        [HarmonyPatch(typeof(GrabbableObject), "LateUpdate")]
        [HarmonyPostfix, HarmonyPriority(Priority.Low)]
        private static void Pose(GrabbableObject __instance)
        {
            // The item is posed only when it is held, not pocketed, and parented to a hand, and
            // its holder has a gameplay camera.
            PlayerControllerB holder = __instance.playerHeldBy;
            if (holder == null || !__instance.isHeld || __instance.isPocketed
                || __instance.parentObject == null || holder.gameplayCamera == null) return;
            MedItem med = __instance.GetComponent<MedItem>();
            // Pills and items without a MedItem or definition keep the game's own placement.
            if (med == null || med.def == null || med.def.pill) return;
            // An exception thrown while posing is caught here, so it does not propagate out of the
            // patched LateUpdate.
            try { Apply(__instance, med, holder); }
            catch { }
        }

        private static bool IsPen(MedDef def) => def.pen;

        /// <summary>
        /// True only during a use of the antifungal by the local player while Using.PurgeBlooming
        /// is set.
        /// </summary>
        private static bool BloomShot(PlayerControllerB player, MedDef def, bool using_) =>
            using_ && def.id == MedId.Antifungal && Using.PurgeBlooming && Local.Is(player);

        // The finished shot the arm plays for this pen, or null when it has none.
        private static KitShot KitShotOf(PlayerControllerB player, MedDef def, bool using_) =>
            using_ && IsPen(def)
                ? (BloomShot(player, def, using_) ? ArmAnims.BloomShot
                   : Using.OnTeammateOf(player) ? ArmAnims.TeammateShot : null)
                : null;

        /// <summary>
        /// Builds the idle pose, then picks one of four paths: idle or uncached (write the idle
        /// pose), kit (drive the kit sequence), local pen or bandage (hand the work to an arm
        /// clip), or remote (use the synthesized pose). After that it handles sounds and the pen's
        /// liquid level.
        /// </summary>
        private static void Apply(GrabbableObject item, MedItem d, PlayerControllerB player)
        {
            Transform cam = player.gameplayCamera.transform;
            bool using_ = Using.IsUsing(player, d);
            // Use progress; Get treats it as running from 0 to 1.
            float p = using_ ? Using.ProgressOf(player) : 0f;
            bool teammate = using_ && Using.OnTeammateOf(player);
            // Starts as the position the game just gave the item at the hand. During a cached use
            // it is replaced by the camera-anchored point.
            Vector3 groundC = item.transform.position;

            Arm arm = Arm.For(player);
            // The bone the arm code treats as the hand is the parent of the item's parentObject,
            // or parentObject itself when it has no parent.
            Transform bHand = item.parentObject.parent != null ? item.parentObject.parent : item.parentObject;
            arm.SetHand(bHand);
            arm.item = item;
            // Read before this frame writes anything, so Settled reflects the blend weights Reach
            // left from earlier frames.
            bool settled = arm.Settled;

            // While idle and settled, capture the pose relative to the camera so a use can start from it.
            if (!using_)
            {
                // Clearing mode and wanted makes Reach fade the weld and clip weights back toward
                // zero.
                arm.mode = Arm.Mode.None;
                arm.wanted = arm.leftWanted = false;
                if (settled)
                {
                    // The item anchor and hand bone are stored relative to the camera. A use then
                    // starts from where the camera carries them, not from the hand the animation
                    // is moving.
                    arm.anchorLocal = cam.InverseTransformPoint(groundC); arm.boneLocalPos = cam.InverseTransformPoint(bHand.position);
                    arm.boneLocalRot = Quaternion.Inverse(cam.rotation) * bHand.rotation;
                    // The support hand's pose is captured only when SetHand found it.
                    if (arm.left != null)
                    {
                        arm.leftLocalPos = cam.InverseTransformPoint(arm.left.position);
                        arm.leftLocalRot = Quaternion.Inverse(cam.rotation) * arm.left.rotation;
                    }
                    // Stays true after the first settled idle frame; nothing in this class clears
                    // it.
                    arm.cached = true;
                }
            }
            else if (arm.cached)
                groundC = cam.TransformPoint(arm.anchorLocal);

            // The idle pose is always computed. The kit and remote paths reuse c and rot as the
            // hand-side pose.
            Get(d.def.id, player, cam, groundC, false, 0f, false, out Vector3 c, out Quaternion rot);

            if (!using_ || !arm.cached)
            {
                // Get returns the model's orientation; removing ModelTurn gives the transform's
                // own rotation. PlaceItem and PlaceAnimItem undo the turn the same way.
                item.transform.rotation = rot * Quaternion.Inverse(MedItems.ModelTurn);
                item.transform.position = c;
                // The hand-relative offset is captured only when the arm is at rest, so it never
                // records a blended IK pose.
                if (!using_ && settled) arm.HoldItemHere(item);
            }
            else if (d.def.id == MedId.FirstAidKit)
            {
                KitSeq seq = ArmAnims.Kit;
                // Progress is turned into seconds and unrolled into sequence time. For example, a
                // 6 second use at p = 0.5 passes 3 to Unroll.
                float dur = MedDefs.UseTime(d.def, false);
                KitSeq.Plan plan = seq.PlanFor(dur);
                float u = seq.Unroll(plan, p * dur);
                // Stored on the arm so Reach's PlaceKit can repeat the placement after the rig has
                // moved the hand.
                arm.kitSeq = seq; arm.kitPlan = plan; arm.kitU = u;
                if (Local.Is(player))
                {
                    // The clip's play-head comes from the plan through Tau, not from raw progress.
                    arm.anim = seq.Anim; arm.animP = seq.Tau(plan, u, out _);
                    arm.mode = Arm.Mode.Anim; arm.wanted = true;
                    arm.PlaceKit(item, cam, player);
                }
                else PlaceKitAt(item, player, cam, c, rot, seq, plan, u);
                // Kit sounds fire for every holder, local or remote, from the same sequence time.
                KitSounds(player, d, seq, plan, u);
            }
            else if (Local.Is(player))
            {
                // Clip choice in order of precedence: bloom shot, then the teammate shot or
                // self-injection for pens, otherwise the bandage clip.
                arm.anim = BloomShot(player, d.def, using_) ? ArmAnims.BloomShot.Anim
                    : IsPen(d.def) ? (teammate ? ArmAnims.TeammateShot.Anim : ArmAnims.Inject)
                    : ArmAnims.Bandage;
                // For these clips the raw use progress is the play-head that AnimWeight and the
                // rig read.
                arm.animP = p;
                arm.mode = Arm.Mode.Anim;
                arm.wanted = true;
                arm.PlaceAnimItem(item);
            }
            else
            {
                // Another player's use is the synthesized pose.
                Get(d.def.id, player, cam, groundC, true, p, teammate, out c, out rot);
                item.transform.rotation = rot * Quaternion.Inverse(MedItems.ModelTurn);
                item.transform.position = c;
            }

            float prev = d.lastProgress;
            // Stored for next frame's edge test. Resetting it to 0 when idle lets the next use
            // fire its beats from the start.
            d.lastProgress = using_ ? p : 0f;
            // -1 tells KitSounds that the next kit frame is a fresh start.
            if (!using_) d.lastKitU = -1f;

            // One-shot sounds at their points in the use: the shot's event times when it has one, else fixed beats.
            KitShot kitShot = KitShotOf(player, d.def, using_);
            // Each sound fires once, on the frame progress first reaches its time. For example,
            // prev = 0.30 and p = 0.33 fires the pierce sound at a Pierce time of 0.32.
            if (kitShot != null)
            {
                if (prev < kitShot.Pierce && p >= kitShot.Pierce) Sfx.Named(player, "InjectorPierce");
                if (prev < kitShot.Press && p >= kitShot.Press) Sfx.Named(player, "InjectorClick");
                if (prev < kitShot.Hiss && p >= kitShot.Hiss) Sfx.Named(player, "InjectorHiss");
            }
            else if (using_)
            {
                // Pens without a finished shot use fixed beats: pierce at 0.32 and hiss at 0.36.
                if (IsPen(d.def) && prev < 0.32f && p >= 0.32f) Sfx.Named(player, "InjectorPierce");
                if (IsPen(d.def) && prev < 0.36f && p >= 0.36f) Sfx.Named(player, "InjectorHiss");
            }

            // The pen's liquid level: full or empty at rest, draining through the use.
            if (IsPen(d.def))
            {
                // With a shot, the level falls linearly from Press to Empty; for example, Press
                // 0.4, Empty 0.6 and p 0.5 gives 0.5. Otherwise it drains eased from 0.36 to 0.78,
                // so p = 0.57 gives Ease(0.5) = 0.5. The 0.01 floor avoids dividing by zero.
                float level = !using_ ? (d.Empty ? 0f : 1f)
                    : kitShot != null ? 1f - Mathf.Clamp01(
                        (p - kitShot.Press) / Mathf.Max(0.01f, kitShot.Empty - kitShot.Press))
                    : 1f - Ease(Mathf.Clamp01((p - 0.36f) / 0.42f));
                d.SetLiquid(level);
            }
        }

        // The same pose from the holder's point of view, for another player's item.
        internal static void OtherView(GrabbableObject item, MedItem d, PlayerControllerB player)
        {
            // Uses the item's current position as the hand point. It keeps no arm state and fires
            // no sounds.
            if (player.gameplayCamera == null) return;
            Transform cam = player.gameplayCamera.transform;
            bool using_ = Using.IsUsing(player, d);
            float p = using_ ? Using.ProgressOf(player) : 0f;
            bool teammate = using_ && Using.OnTeammateOf(player);
            // The idle pose is also the hand-side pose the kit eases from.
            Get(d.def.id, player, cam, item.transform.position, false, 0f, false, out Vector3 c, out Quaternion rot);
            if (using_ && d.def.id == MedId.FirstAidKit)
            {
                KitSeq seq = ArmAnims.Kit;
                float dur = MedDefs.UseTime(d.def, false);
                KitSeq.Plan plan = seq.PlanFor(dur);
                PlaceKitAt(item, player, cam, c, rot, seq, plan, seq.Unroll(plan, p * dur));
                return;
            }
            // Replaces the idle pose with the synthesized use pose for pens and bandages.
            if (using_) Get(d.def.id, player, cam, item.transform.position, true, p, teammate, out c, out rot);
            item.transform.rotation = rot * Quaternion.Inverse(MedItems.ModelTurn);
            item.transform.position = c;
        }

        // The wrap targets: the roll turns 3.5 times over the use, eased in and out.
        private static void BandageTargets(Transform cam, Arm arm, float p)
        {
            // Sets the right hand's targets for Mode.Bandage, and the support hand's targets too
            // when that hand was found; Reach's Wrap then moves the right hand around the forearm.
            Vector3 cr = cam.right, cu = cam.up;
            // Ramps in over the first 12% of the use and out over the last 10%. At p = 0.06 the
            // ramp-in term is Ease(0.5) = 0.5.
            float key = Ease(Mathf.Clamp01(p / 0.12f)) * (1f - Ease(Mathf.Clamp01((p - 0.9f) / 0.1f)));
            // 3.5 turns are 1260 degrees, so p = 0.5 gives a wrap angle of 630.
            arm.wrapK = key; arm.wrapAngle = p * 360f * 3.5f;
            // The weld target follows the camera-relative bone pose captured while idle.
            arm.pos = cam.TransformPoint(arm.boneLocalPos); arm.rot = cam.rotation * arm.boneLocalRot;
            // The item spins twice as fast as the wrap angle, scaled by the same ramp.
            arm.slide = 0f; arm.roll = 0f; arm.thumb = 0f; arm.spin = arm.wrapAngle * 2f * key;
            if (arm.left != null)
            {
                // The support hand is requested only while the ramp is above zero, and its weight
                // target follows the ramp.
                arm.leftWanted = key > 0.001f;
                arm.leftWeightTarget = key;
                // A fixed point in camera space, slightly left of centre, below the view and in
                // front.
                arm.leftPos = cam.TransformPoint(new Vector3(-0.02f, -0.15f, 0.42f));
                arm.leftRot = arm.LeftHandFacing(cr, -cu);
            }
            arm.mode = Arm.Mode.Bandage;
        }

        // The kit's rest at the player's hip, level with the world's up.
        private static void KitHip(Transform cam, out Vector3 pos, out Quaternion rot)
        {
            Vector3 up = Vector3.up;
            // Camera forward flattened onto the ground plane. Looking straight up or down leaves
            // almost nothing, so camera up is flattened instead.
            Vector3 fwd = Vector3.ProjectOnPlane(cam.forward, up);
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.ProjectOnPlane(cam.up, up);
            fwd.Normalize();
            Vector3 right = Vector3.Cross(up, fwd);
            // 1.1 below the camera, 0.3 to the right and 0.1 ahead, in the level frame.
            pos = cam.position - up * 1.1f + right * 0.3f + fwd * 0.1f;
            // The kit faces forward, turned partly toward the player's left.
            rot = Quaternion.LookRotation((fwd - 0.5f * right).normalized, up);
        }

        // The kit eased from the hand onto the hip rest between its set-down and pick-up beats.
        private static void PlaceKitAt(GrabbableObject kit, PlayerControllerB player, Transform cam,
            Vector3 handC, Quaternion handR, KitSeq seq, KitSeq.Plan plan, float u)
        {
            // The hip window runs from KitDown to KitUp mapped through the plan.
            float a0 = seq.KitDown, a1 = seq.After(plan, seq.KitUp);
            // Rises over 0.12 of sequence time after a0 and falls over the 0.12 before a1. For
            // example, with a0 = 1 and a1 = 5, u = 1.06 and u = 4.94 both give 0.5; from a1 on the
            // result is 0.
            float tilt = Mathf.Clamp01((u - a0) / 0.12f) * (1f - Mathf.Clamp01((u - (a1 - 0.12f)) / 0.12f));
            Hold.KitHip(cam, out Vector3 c, out Quaternion rot);
            float kw = Hold.Ease(tilt);
            // A weight of 0 leaves the kit on the hand pose, and 1 puts it on the hip rest.
            kit.transform.rotation = Quaternion.Slerp(handR, rot, kw) * Quaternion.Inverse(MedItems.ModelTurn);
            kit.transform.position = Vector3.Lerp(handC, c, kw);
        }

        // Every one-shot in the kit sequence, edge-fired off the previous frame's u.
        private static void KitSounds(PlayerControllerB player, MedItem d, KitSeq s,
            KitSeq.Plan pl, float u)
        {
            // The local function reads prev through its closure, so the reset two lines below
            // changes what it compares against.
            float prev = d.lastKitU;
            void At(float t, string name) { if (prev < t && u >= t) Sfx.Named(player, name); }
            // Stored before prev is adjusted, so the next frame compares against this frame's real
            // u.
            d.lastKitU = u;
            // On a fresh start (-1) or when u runs backwards, every beat from 0 up to the current
            // u fires once.
            if (prev < 0f || u < prev) prev = -0.001f;
            At(s.SndKitDown, "KitSetDown"); At(s.SndZip, "KitZip"); At(s.SndSearch, "KitSearch");
            At(s.SndPierce, "InjectorPierce"); At(s.SndPress, "InjectorClick");
            At(s.SndHiss, "InjectorHiss"); At(s.SndPutPen, "ClothDrop");
            // Only KitUp's time goes through the plan, like a1 in PlaceKitAt; the other beat times
            // are used as stored.
            At(s.SndPickDressing, "ClothGrab"); At(s.SndWrap, "BandageWrap"); At(s.After(pl, s.SndKitUp), "KitPickUp");
        }

        // The held pose in the holder's own camera space. p runs 0..1.
        private static void Get(MedId id, PlayerControllerB player, Transform cam, Vector3 hand,
            bool using_, float p, bool teammate, out Vector3 center, out Quaternion rot)
        {
            // Returns the model's pose (ModelTurn not yet removed), built from the camera's axes.
            // Time.time drives the sways, so every holder's item sways in step.
            Vector3 cr = cam.right, cu = cam.up, fwd = cam.forward;
            float t = Time.time;

            switch (id)
            {
                case MedId.Bandage:
                {
                    // The roll's axis points mostly to the camera's right, tipped back and up;
                    // side is the camera's up made perpendicular to it.
                    Vector3 up = (cr - 0.35f * fwd + 0.2f * cu).normalized;
                    Vector3 side = Vector3.ProjectOnPlane(cu - 0.3f * fwd, up).normalized;
                    Quaternion route = Quaternion.LookRotation(Vector3.Cross(up, side), side);
                    center = hand + cu * 0.035f + fwd * 0.01f;
                    rot = route;
                    if (using_)
                    {
                        // Ramps in over the first 20% of the use and out over the last 8%. For
                        // example, p = 0.1 gives Ease(0.5) = 0.5.
                        float k = Hold.Ease(Mathf.Clamp01(p * 5f)) * (1f - Hold.Ease(Mathf.Clamp01((p - 0.92f) / 0.08f)));
                        // Moves down, left and forward by up to about 0.14, and circles with a
                        // 0.03 radius at 9 radians per second.
                        center += (-cu * 0.1f - cr * 0.08f + fwd * 0.04f) * k
                            + (cr * Mathf.Sin(t * 9f) + cu * Mathf.Cos(t * 9f)) * 0.03f * k;
                        // 900 degrees over the use, which is 2.5 turns about the model's x axis.
                        rot *= Quaternion.AngleAxis(p * 900f, Vector3.right);
                    }
                    return;
                }

                case MedId.FirstAidKit:
                {
                    // Hung off the hand, swaying with time and the player's speed.
                    Vector3 hangA = (0.75f * cu - 0.55f * fwd + 0.12f * cr).normalized;
                    float swayCap = 2.5f;
                    // Idle sway of up to ±2.5 degrees about the kit's up axis.
                    float rollBob = Mathf.Sin(t * 1.7f) * swayCap;
                    // Speed is clamped to 0..8, giving up to ±5.6 degrees of extra swing. A speed
                    // of 4 swings ±2.8 degrees at 7 radians per second.
                    float velBob = player.thisController != null
                        ? Mathf.Clamp(player.thisController.velocity.magnitude, 0f, 8f) * Mathf.Sin(t * 7f) * 0.7f : 0f;
                    Quaternion route = Look(-0.55f * fwd - 0.6f * cr - 0.25f * cu, hangA)
                        * Quaternion.AngleAxis(rollBob + velBob, Vector3.up);
                    center = hand - hangA * KitHang;
                    rot = route;
                    return;
                }

                default:
                {
                    // Every id other than the bandage and kit takes this branch: the pen-style
                    // pose.
                    Vector3 aim = -fwd - 0.65f * cr;
                    Vector3 carry = (0.12f * cr + 0.95f * cu + 0.2f * fwd).normalized;
                    Quaternion idle = Look(aim, carry);
                    Vector3 handC = hand + cu * 0.01f;

                    center = handC; rot = idle;
                    if (!using_) return;

                    Vector3 holdAxis, other;
                    float jab, pressT, emptyT, pierceT, vacateT;
                    // The keyframes need pressT < emptyT < pierceT < vacateT to divide cleanly.
                    // For example, a teammate shot with Pierce 0.5 gives press 0.275 and empty
                    // 0.415; a self-shot uses 0.2, 0.3, 0.36 and 0.8.
                    if (teammate)
                    {
                        holdAxis = (-0.65f * cu + 0.75f * fwd).normalized;
                        other = hand + cu * 0.06f + fwd * 0.06f - cr * 0.04f;
                        jab = 0.15f;
                        // The keyframes follow the teammate shot's own event times.
                        KitShot tm = ArmAnims.TeammateShot;
                        pierceT = tm.Pierce;
                        pressT = pierceT * 0.55f;
                        emptyT = pierceT * 0.83f;
                        vacateT = tm.Out;
                    }
                    else
                    {
                        holdAxis = (-0.3f * cr - 0.55f * cu - 0.78f * fwd).normalized; // syringe
                        other = hand + cu * 0.1f + fwd * 0.1f - cr * 0.07f;            // bottle apex
                        jab = 0.16f;
                        pressT = 0.2f;
                        emptyT = 0.3f;
                        pierceT = 0.36f;
                        vacateT = 0.8f;
                    }

                    // The use orientation: the model's up runs against holdAxis.
                    Quaternion outR = Look(Vector3.Cross(-fwd - 0.2f * cr, -holdAxis), -holdAxis);
                    // Eases toward the other point by pressT, then back over the 0.18 that starts
                    // 0.02 after vacateT.
                    float pulled = Hold.Ease(Mathf.Clamp01(p / pressT)) * (1f - Hold.Ease(Mathf.Clamp01((p - vacateT - 0.02f) / 0.18f)));
                    // Rises from press to empty, then falls linearly to pierce; it pulls back 0.04
                    // along the axis before the jab. For a self-shot at p = 0.33 this is 1 × (1 −
                    // 0.5) = 0.5.
                    float pierced = Hold.Ease(Mathf.Clamp01((p - pressT) / (emptyT - pressT))) * (1f - Mathf.Clamp01((p - emptyT) / (pierceT - emptyT)));
                    // The forward jab, eased from empty to pierce and released over 0.12 after
                    // vacateT. At p = 0.33 on a self-shot it is 0.5, so the jab adds 0.08 and the
                    // pull-back removes 0.02.
                    float thrust = Hold.Ease(Mathf.Clamp01((p - emptyT) / (pierceT - emptyT))) * (1f - Hold.Ease(Mathf.Clamp01((p - vacateT) / 0.12f)));
                    // A small jitter is added only while the pen is in, between the pierce and
                    // vacate times.
                    float shake = p > pierceT && p < vacateT ? 0.004f : 0f;
                    center = Vector3.Lerp(handC, other, pulled) - holdAxis * 0.04f * pierced + holdAxis * jab * thrust
                        + (cr * Mathf.Sin(t * 41f) + cu * Mathf.Cos(t * 37f)) * shake;
                    rot = Quaternion.Slerp(idle, outR, pulled);
                    return;
                }
            }
        }

        // A rotation with the given front and up vectors.
        private static Quaternion Look(Vector3 front, Vector3 up)
        {
            // When front runs along up, the projection vanishes, so world forward is projected
            // instead.
            up = up.normalized;
            Vector3 f = Vector3.ProjectOnPlane(front, up);
            if (f.sqrMagnitude < 0.0001f) f = Vector3.ProjectOnPlane(Vector3.forward, up);
            return Quaternion.LookRotation(f.normalized, up);
        }

        // The ease-in-out the whole mod uses, one copy.
        internal static float Ease(float x) => x * x * (3f - 2f * x);

        // ---------- the local arm + item ------------------------------------------
        [HarmonyPatch]
        internal class Arm
        {
            /// <summary>
            /// One Arm per player, created on demand by For; nothing in this class removes entries.
            /// </summary>
            private static readonly Dictionary<PlayerControllerB, Arm> arms = new Dictionary<PlayerControllerB, Arm>();

            internal ArmAnim anim;                      // the playing clip
            internal float animP;                       // its play-head
            internal float animFade;                    // cross-fade weight of the clip
            internal KitSeq kitSeq;                     // the kit sequence being played
            internal KitSeq.Plan kitPlan;
            internal float kitU;
            private ArmAnims.Rig rig;                   // the cached transform rig
            /// <summary>
            /// Pose sets None or Anim, and BandageTargets sets Bandage; Reach branches on Anim, Pen
            /// and Bandage.
            /// </summary>
            internal enum Mode { None, Kit, Pen, Bandage, Anim }
            internal Mode mode;
            /// <summary>
            /// wanted: Pose asks Reach to drive the arm. cached: the camera-relative captures are
            /// valid. leftWanted: the support hand should blend in.
            /// </summary>
            internal bool wanted, cached, leftWanted;
            internal Quaternion boneLocalRot = Quaternion.identity;
            /// <summary>
            /// The idle item anchor in camera space, used to rebuild groundC during a use.
            /// </summary>
            internal Vector3 anchorLocal;
            /// <summary>
            /// boneLocalPos and leftLocalPos are camera-space captures; pos and leftPos are
            /// world-space IK targets.
            /// </summary>
            internal Vector3 boneLocalPos, pos, leftLocalPos, leftPos;
            internal Quaternion rot = Quaternion.identity;
            internal Quaternion leftLocalRot = Quaternion.identity, leftRot = Quaternion.identity;
            internal Transform hand, left;
            internal GrabbableObject item;
            /// <summary>
            /// The item's pose relative to the hand bone, set by HoldItemHere and read by
            /// PlaceItem, PlaceAnimItem and Wrap.
            /// </summary>
            internal Quaternion itemLocalRot = Quaternion.identity;
            internal bool itemHeld;
            internal float slide;                       // pen: extra travel along its own down axis
            internal float leftWeightTarget;            // bandage: the holding hand's target weight
            internal float wrapK, wrapAngle;
            internal float roll;                        // the item's roll about its own up axis, degrees
            internal float spin;                        // the item's spin about its +x, degrees
            internal Vector3 itemLocalPos;
            internal float thumb;                       // pen: the thumb's press on the cap
            private Transform thumb1, thumb2, thumbEnd; // the hand's thumb chain
            /// <summary>
            /// IK blend weights that Reach moves toward their targets each frame; they are zeroed
            /// while a clip owns the arm.
            /// </summary>
            private float weight, leftWeight;
            private Transform leftF3;                   // the support hand's middle finger
            /// <summary>
            /// True only when the weld, the support hand and the clip fade are all at rest, for
            /// example just after a use has fully faded out.
            /// </summary>
            internal bool Settled => weight <= 0.001f && leftWeight <= 0.001f && animFade <= 0.001f;

            internal static Arm For(PlayerControllerB p)
            {
                if (!arms.TryGetValue(p, out Arm a)) arms[p] = a = new Arm();
                return a;
            }

            internal void SetHand(Transform h)
            {
                // The same hand keeps its resolved bones and captured item offset.
                if (h == hand) return;
                hand = h; left = null;
                thumb1 = thumb2 = thumbEnd = leftF3 = null;
                itemHeld = false;
                if (h == null) return;
                // Side comes from a ".L" suffix, otherwise right. For "hand.R" the opposite hand's
                // path is "shoulder.L/arm.L_upper/arm.L_lower/hand.L", looked up from the
                // transform four levels above the hand.
                string s = h.name.EndsWith(".L") ? "L" : "R", o = s == "R" ? "L" : "R";
                Transform root = h.parent != null && h.parent.parent != null && h.parent.parent.parent != null
                    ? h.parent.parent.parent.parent : null;
                if (root != null)
                    left = root.Find("shoulder." + o + "/arm." + o + "_upper/arm." + o + "_lower/hand." + o);
                thumb1 = h.Find("finger1." + s);
                thumb2 = thumb1 != null ? thumb1.Find("finger1." + s + ".001") : null;
                thumbEnd = thumb2 != null ? thumb2.Find("finger1." + s + ".001_end") : null;
                leftF3 = left != null ? left.Find("finger3." + o) : null;
            }

            // The clip's crossfade weight at a head time.
            internal float AnimWeight(float p)
            {
                if (anim == null) return 0f;
                // Fades in over [0, Start] and out over [End, Duration], with 0.01 floors against
                // division by zero. For example, Start 0.1 and p 0.05 gives 0.5.
                float blend = Ease(Mathf.Clamp01(p / Mathf.Max(0.01f, anim.Start)));
                float release = 1f - Ease(Mathf.Clamp01((p - anim.End) / Mathf.Max(0.01f, anim.Duration - anim.End)));
                return blend * release;
            }

            // The item eased from its captured held pose into the clip's item track.
            internal void PlaceAnimItem(GrabbableObject it)
            {
                if (hand == null || it == null || anim == null) return;
                float k = AnimWeight(animP);
                // Starts from the captured hand-relative pose when there is one. Otherwise it
                // starts from the clip's own pose, so the blend changes nothing.
                Quaternion o = itemHeld ? itemLocalRot * MedItems.ModelTurn : anim.ItemRot;
                Vector3 oPos = itemHeld ? itemLocalPos : anim.ItemPos;
                Quaternion targetRot = Quaternion.Slerp(o, anim.ItemRot, k);
                Vector3 c = Vector3.Lerp(oPos, anim.ItemPos, k);
                Quaternion r = hand.rotation * targetRot;
                // The clip's spin track turns the item about its x axis on top of the blended
                // pose.
                if (anim.Spin != null) r *= Quaternion.AngleAxis(anim.SampleSpin(animP), Vector3.right);
                it.transform.rotation = r * Quaternion.Inverse(MedItems.ModelTurn);
                it.transform.position = hand.position + hand.rotation * c;
            }

            // The kit and its props (pen, dressing) placed along the kit sequence.
            internal void PlaceKit(GrabbableObject kit, Transform cam, PlayerControllerB player)
            {
                if (kitSeq == null || hand == null || kit == null) return;
                KitSeq seq = kitSeq; KitSeq.Plan pl = kitPlan; float u = kitU;
                // The kit hangs from parentObject when it has one, otherwise from the hand bone.
                Vector3 handC = kit.parentObject != null ? kit.parentObject.position : hand.position;
                Hold.Get(MedId.FirstAidKit, player, cam, handC, false, 0f, false,
                    out Vector3 c, out Quaternion rot);
                Hold.PlaceKitAt(kit, player, cam, c, rot, seq, pl, u);
                int layer = kit.gameObject.layer;
                // 1 at PenPress, falling to 0 at PenEmpty.
                float drain = 1f - Mathf.Clamp01((u - seq.PenPress) / Mathf.Max(0.01f, seq.PenEmpty - seq.PenPress));
                // The pen prop shows only in [PenShow, PenHide). The dressing shows in
                // [DressingShow, DressingHide mapped through the plan).
                KitProps.Place(true, u >= seq.PenShow && u < seq.PenHide, hand, seq.PenPos, seq.PenRot, layer, drain);
                // The dressing uses the clip's item orientation plus the sequence's spin at u.
                Quaternion dru = seq.Anim.ItemRot * Quaternion.AngleAxis(seq.Spin(pl, u), Vector3.right);
                KitProps.Place(false, u >= seq.DressingShow && u < seq.After(pl, seq.DressingHide),
                    hand, seq.Anim.ItemPos, dru, layer, 1f);
            }

            // Captures the item's current pose relative to the hand.
            internal void HoldItemHere(GrabbableObject it)
            {
                if (hand == null || it == null) return;
                // The inverse of PlaceItem with roll, spin and slide at zero.
                Quaternion inv = Quaternion.Inverse(hand.rotation);
                itemLocalPos = inv * (it.transform.position - hand.position);
                itemLocalRot = inv * it.transform.rotation;
                itemHeld = true;
            }

            internal void PlaceItem(GrabbableObject it)
            {
                if (hand == null || it == null || !itemHeld) return;
                // Rebuilds the captured pose and then adds roll, spin and the slide along the
                // model's up. With all three at zero the item lands exactly where HoldItemHere
                // recorded it.
                Quaternion r = hand.rotation * itemLocalRot * MedItems.ModelTurn;
                if (roll != 0) r *= Quaternion.AngleAxis(roll, Vector3.up);
                if (spin != 0) r *= Quaternion.AngleAxis(spin, Vector3.right);
                it.transform.rotation = r * Quaternion.Inverse(MedItems.ModelTurn);
                it.transform.position = hand.position + hand.rotation * itemLocalPos
                    - r * Vector3.up * slide;   // motion down the pen's own axis
            }

            // A hand's rotation with its fingers along `fingers` and its palm along `palm`.
            internal Quaternion LeftHandFacing(Vector3 fingers, Vector3 palm)
            {
                if (left == null) return Quaternion.identity;
                // The direction from the support hand to its middle finger, in the hand's local
                // space, taken as the bone's finger axis; it falls back to local up.
                Vector3 fy = leftF3 != null ? Quaternion.Inverse(left.rotation) * (leftF3.position - left.position) : Vector3.up;
                if (fy.sqrMagnitude < 1e-8f) fy = Vector3.up;
                fy.Normalize();
                // The result turns this finger axis onto `fingers` and the bone's local −z side,
                // projected, onto `palm`.
                Quaternion bone = Quaternion.LookRotation(Vector3.ProjectOnPlane(-Vector3.forward, fy).normalized, fy);
                return Quaternion.LookRotation(Vector3.ProjectOnPlane(palm, fingers).normalized,
                                               fingers.normalized) * Quaternion.Inverse(bone);
            }

            // The wrap: the hand circles the support forearm, rolling with the wrap angle.
            private void Wrap(Transform cam)
            {
                if (left == null || left.parent == null) return;
                // The forearm axis runs from the support hand's parent to the hand. The wrap
                // centre sits 30% of the way from the hand.
                Vector3 eb0 = left.position, eb1 = left.parent.position;
                Vector3 axis = (eb0 - eb1).normalized;
                Vector3 sc = Vector3.Lerp(eb0, eb1, 0.3f);
                Vector3 face = Vector3.ProjectOnPlane(cam.up, axis).normalized;
                Vector3 roll = Vector3.Cross(axis, face);
                float a = wrapAngle * Mathf.Deg2Rad;
                // A unit vector circling the forearm at the wrap angle, starting from the side
                // facing camera up.
                Vector3 sf = face * Mathf.Cos(a) + roll * Mathf.Sin(a);
                Vector3 spB = sc + sf * 0.08f;
                // The hand rolls up to ±45 degrees about the forearm as it circles.
                float tilt = 45f * Mathf.Sin(a);
                Quaternion handR = cam.rotation * boneLocalRot;
                Quaternion boneR = Quaternion.AngleAxis(tilt, axis) * handR;
                // The hand position that puts the held item's offset on the circle point 0.08 from
                // the axis.
                Vector3 respot = spB - boneR * itemLocalPos;
                // wrapK blends from the camera-held bone pose to the circling pose.
                pos = Vector3.Lerp(cam.TransformPoint(boneLocalPos), respot, wrapK);
                rot = Quaternion.Slerp(handR, boneR, wrapK);
            }

            [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
            [HarmonyPostfix, HarmonyPriority(Priority.Low)]
            private static void Reach(PlayerControllerB __instance)
            {
                // Only players that Pose has created an Arm for are driven.
                if (!arms.TryGetValue(__instance, out Arm a)) return;
                try
                {
                    Transform cam = __instance.gameplayCamera != null ? __instance.gameplayCamera.transform : null;
                    GrabbableObject held = __instance.currentlyHeldObjectServer;
                    MedItem med = held != null ? held.GetComponent<MedItem>() : null;
                    // The arm is driven only while Pose asked for it and the player is alive and
                    // using an unpocketed medical item.
                    bool active = a.wanted && !__instance.isPlayerDead && held != null
                                  && !held.isPocketed && med != null && Using.IsUsing(__instance, med);
                    if (!active) a.wanted = a.leftWanted = false;
                    // The weld moves at 7 per second, so it goes from 0 to 1 in about 0.14 s; the
                    // support hand moves at 5 per second toward its target.
                    a.weight = Mathf.MoveTowards(a.weight, active ? 1f : 0f, Time.deltaTime * 7f);
                    a.leftWeight = Mathf.MoveTowards(a.leftWeight, active && a.leftWanted ? a.leftWeightTarget : 0f, Time.deltaTime * 5f);

                    // The weights above still update without a camera, so a fade continues while
                    // posing stops.
                    if (cam == null) return;
                    Vector3 cr = cam.right, cu = cam.up, fwd = cam.forward;
                    bool local = GameNetworkManager.Instance != null
                        && __instance == GameNetworkManager.Instance.localPlayerController;

                    // The clip playing must be the kit sequence's own clip.
                    bool kitPose = a.kitSeq != null && a.anim == a.kitSeq.Anim && a.mode == Arm.Mode.Anim;
                    // The local player's kit props stay visible only while an active use plays the
                    // kit sequence's own clip.
                    if (local && !(active && kitPose)) KitProps.HideAll();

                    if (local && a.mode != Arm.Mode.Anim && a.animFade <= 0f) NearFocus.Set(0f);

                    // An authored clip replaces the bone weld while it plays or fades out.
                    if (a.mode == Arm.Mode.Anim || a.animFade > 0f)
                    {
                        // While active, the fade follows the clip's own weight curve. Otherwise it
                        // decays at 5 per second, about 0.2 s from 1.
                        a.animFade = active && a.mode == Arm.Mode.Anim
                            ? a.AnimWeight(a.animP)
                            : Mathf.MoveTowards(a.animFade, 0f, Time.deltaTime * 5f);
                        if (local) NearFocus.Set(a.animFade);
                        if (a.anim != null && a.hand != null && a.animFade > 0f
                            && !__instance.isPlayerDead)
                        {
                            // The rig is rebuilt only when the hand bone changes.
                            if (a.rig == null || a.rig.hand != a.hand) a.rig = ArmAnims.Rig.From(a.hand);
                            a.rig.Apply(a.anim, a.animP, a.animFade);
                            // The item is placed after the rig so it follows the animated hand.
                            if (active && a.item == held)
                            {
                                if (kitPose) a.PlaceKit(held, cam, __instance);
                                else a.PlaceAnimItem(held);
                            }
                        }
                        // The IK weights are zeroed while a clip owns the arm, so a weld after it
                        // ramps up from 0.
                        a.weight = 0f; a.leftWeight = 0f;
                        if (a.mode == Arm.Mode.Anim || a.animFade > 0f) return;
                    }

                    // The support hand is solved first, so Wrap reads its solved position.
                    if (a.leftWeight > 0f && a.left != null)
                        TwoBone(a.left, a.leftPos, a.leftRot, Hold.Ease(a.leftWeight),
                            -0.8f * cu - 0.6f * cr - 0.1f * fwd);

                    // Wrap replaces pos and rot before the weld below uses them.
                    if (active && a.mode == Arm.Mode.Bandage) a.Wrap(cam);

                    // Weld the hand onto the item.
                    if (a.weight > 0f && a.hand != null)
                        TwoBone(a.hand, a.pos, a.rot, Hold.Ease(a.weight),
                            -0.8f * cu + 0.6f * cr - 0.1f * fwd);  // pole

                    // Seat the item after the weld.
                    if (active && (a.mode == Arm.Mode.Pen || a.mode == Arm.Mode.Bandage)
                        && a.item == held)
                    {
                        // Runs after IK so the item sits on the solved hand, not the animated one.
                        a.PlaceItem(held);
                        if (a.mode == Arm.Mode.Pen && a.thumb > 0.001f) a.ThumbOnCap(held, Hold.Ease(a.weight) * a.thumb);
                    }
                }
                catch { }
            }

            // Turns the thumb joints so the thumb tip reaches the pen's cap, each turn clamped.
            private void ThumbOnCap(GrabbableObject pen, float w)
            {
                if (thumb1 == null || thumb2 == null || thumbEnd == null) return;
                Quaternion modelRot = pen.transform.rotation * MedItems.ModelTurn;
                // The cap sits on the model's up axis, 0.004 past the body radius.
                float body = 0.111f * MedItems.ModelScale(MedId.Morphine);  // the capping end's body radius
                Vector3 capC = pen.transform.position + modelRot * Vector3.up * (body + 0.004f);
                // Two passes, outer joint first, each turning a joint so its tip-to-joint vector
                // points at the cap. Each turn is clamped to ±40 degrees and scaled by w.
                for (int pass = 0; pass < 2; pass++)
                    foreach (Transform b in new[] { thumb2, thumb1 })
                    {
                        Vector3 p0 = thumbEnd.position - b.position, p1 = capC - b.position;
                        if (p0.sqrMagnitude < 1e-8f || p1.sqrMagnitude < 1e-8f) continue;  // no axis to turn on
                        Quaternion q = Quaternion.FromToRotation(p0, p1);
                        q.ToAngleAxis(out float ang, out Vector3 ax);
                        // ToAngleAxis gives 0..360; this maps the angle into −180..180 so the
                        // clamp keeps the short turn.
                        if (ang > 180f) ang -= 360f;
                        b.rotation = Quaternion.AngleAxis(Mathf.Clamp(ang, -40f, 40f) * w, ax) * b.rotation;
                    }
            }

            // Two-bone IK: the hand toward a world point with a world rotation, the elbow toward the pole.
            private static void TwoBone(Transform hand, Vector3 target, Quaternion targetRot, float w, Vector3 pole)
            {
                // The hand's parent is treated as the forearm and its parent as the upper arm. s,
                // e and h are the shoulder, elbow and hand joint positions.
                Transform arm = hand.parent, shoulder = arm != null ? arm.parent : null;
                if (shoulder == null) return;
                Quaternion r0s = shoulder.localRotation, r0a = arm.localRotation, r0h = hand.localRotation;
                Vector3 s = shoulder.position, e = arm.position, h = hand.position;
                float L1 = (e - s).magnitude, L2 = (h - e).magnitude;
                if (L1 < 0.001f || L2 < 0.001f) return;
                // The reach is clamped just inside what the two lengths can form. For example, L1
                // = 0.3, L2 = 0.25 and a target 0.7 away gives d = 0.548.
                float d = Mathf.Clamp((target - s).magnitude, Mathf.Abs(L1 - L2) + 0.002f, L1 + L2 - 0.002f);
                float a1 = Vector3.Angle(s - e, h - e);
                // Law of cosines for the elbow angle needed at distance d. With L1 = L2 = d = 0.3
                // this is acos(0.5) = 60 degrees.
                float a2 = Mathf.Acos(Mathf.Clamp((L1 * L1 + L2 * L2 - d * d) / (2f * L1 * L2), -1f, 1f)) * Mathf.Rad2Deg;
                Vector3 norm = Vector3.Cross(e - s, h - e);
                // A straight arm has no bend plane, so the upper arm's up axis defines one.
                if (norm.sqrMagnitude < 1e-8f) norm = Vector3.Cross(e - s, shoulder.up);
                norm.Normalize();
                arm.rotation = Quaternion.AngleAxis(a1 - a2, norm) * arm.rotation;
                // Turned the wrong way: turn back across.
                if (Mathf.Abs(Vector3.Angle(s - e, hand.position - e) - a2) > 1f)
                    arm.rotation = Quaternion.AngleAxis(2f * (a2 - a1), norm) * arm.rotation;
                // The shoulder carries the hand onto the target, then turns the arm toward the pole.
                shoulder.rotation = Quaternion.FromToRotation(hand.position - s, target - s) * shoulder.rotation;
                // The swing toward the pole is about the shoulder-to-target axis, so the hand
                // stays on the target.
                Vector3 axs = (target - s).normalized;
                Vector3 from = Vector3.ProjectOnPlane(arm.position - s, axs), to = Vector3.ProjectOnPlane(pole, axs);
                if (from.sqrMagnitude > 1e-8f && to.sqrMagnitude > 1e-8f)
                    shoulder.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(from, to, axs), axs) * shoulder.rotation;
                // Twist the forearm toward the hand's target roll.
                Vector3 bend = (hand.position - arm.position).normalized;
                // The rotation the hand's local pose would need, in forearm space. Its twist about
                // the forearm's bend direction is 85% applied to the forearm.
                Quaternion need = Quaternion.Inverse(arm.rotation) * targetRot * Quaternion.Inverse(hand.localRotation);
                Vector3 bendArm = Quaternion.Inverse(arm.rotation) * bend;
                float twist = TwistAngle(need, bendArm);
                arm.rotation = Quaternion.AngleAxis(twist * 0.85f, bend) * arm.rotation;
                // The hand takes the exact target rotation after the forearm twist.
                hand.rotation = targetRot;
                // Blend the whole pose with the rest pose by w.
                if (w < 0.999f)
                {
                    // r0 values are the bone poses before this solve, so w = 0.5 lands halfway
                    // between that pose and the solved one.
                    shoulder.localRotation = Quaternion.Slerp(r0s, shoulder.localRotation, w);
                    arm.localRotation = Quaternion.Slerp(r0a, arm.localRotation, w);
                    hand.localRotation = Quaternion.Slerp(r0h, hand.localRotation, w);
                }
            }

            // The signed angle a rotation turns about an axis.
            private static float TwistAngle(Quaternion q, Vector3 axis)
            {
                // Swing-twist split: the vector part is projected onto the axis, and the
                // normalized result gives the twist. For 90 degrees about the axis, proj = t.w =
                // 0.707 and mag = 1, so 2·atan2(0.707, 0.707) = 90.
                axis.Normalize();
                float proj = Vector3.Dot(new Vector3(q.x, q.y, q.z), axis);
                Quaternion t = new Quaternion(axis.x * proj, axis.y * proj, axis.z * proj, q.w);
                float mag = Mathf.Sqrt(t.x * t.x + t.y * t.y + t.z * t.z + t.w * t.w);
                if (mag < 1e-6f) return 0f;
                float twist = 2f * Mathf.Atan2(proj / mag, t.w / mag) * Mathf.Rad2Deg;
                // The result is wrapped into −180..180 degrees.
                if (twist > 180f) twist -= 360f;
                if (twist < -180f) twist += 360f;
                return twist;
            }
        }
    }
}
