/*
 * Runs a per-frame state machine that lets the player mark two strap ends on a held gun with a
 * hand laser. StartForLastHeld or StartLaserTest set the stage, the target body and a deadline,
 * and Update must then be called every frame: it draws the beam and cursor, watches the place and
 * back buttons for fresh presses, and records hits in the gun's own space. After the second valid
 * hit the stored points go to StrapManager.AddCalibrated. Cancel resets the shared static state,
 * and the beam and dots are created once and reused.
 */
using BoneLib;
using UnityEngine;

namespace SlingMod
{
    /// <summary>
    /// Teaches the mod where the strap sits on a gun. Aim the laser, press the
    /// place button once for the rear end of the strap, once for the front end, done.
    /// The strap is then added between those two spots on that gun.
    /// </summary>
    internal static class Calibration
    {
        /// <summary>
        /// Rear and Front wait for the two strap ends; Test only draws the laser and never places
        /// anything.
        /// </summary>
        private enum Stage { Idle, Rear, Front, Test }

        private static Stage stage = Stage.Idle;
        /// <summary>
        /// True in the Test stage too, not only while placing ends.
        /// </summary>
        public static bool Active => stage != Stage.Idle;

        private static Rigidbody target;
        /// <summary>
        /// Both points are kept in the target's local space, so the rear mark can be redrawn on the
        /// gun as it moves.
        /// </summary>
        private static Vector3 localA, localB;
        private static float deadline;
        /// <summary>
        /// Button states from the previous frame; a press counts only on the frame it goes from up
        /// to down.
        /// </summary>
        private static bool wasPlace, wasBack;
        private static Beam beam;
        private static Dot cursor, markA;

        private static readonly Color LaserColor = new(0.30f, 0.9f, 1f);
        private static readonly Color AimColor = new(1f, 0.9f, 0.2f);
        private static readonly Color HitColor = new(0.3f, 1f, 0.4f);
        private static readonly Color RearColor = new(0.3f, 0.5f, 1f);

        public static void StartForLastHeld()
        {
            if (!StrapManager.RequireEnabled()) return;
            var rb = StrapManager.BodyOf(StrapManager.LastGrabbed);
            if (rb == null)
            {
                Notify.Send("Sling", "Pick up the gun first, then press this again.", 2f);
                return;
            }

            StrapManager.RemoveFromItem(rb);
            TapeTool.Stop(false);
            target = rb;
            stage = Stage.Rear;
            // 180 seconds to finish; Update cancels with a notice once Time.time passes this.
            deadline = Time.time + 180f;
            wasPlace = true; wasBack = true; // ignore the press that opened this
            EnsureVisuals();
            markA.Hide();
            Notify.Send("Calibration 1/2", "Close the menu. Place the REAR end of the strap: aim at the gun and press " +
                ControllerButton.NameOf(PlaceButton) + ".", 5f);
        }

        /// <summary>
        /// Target stays null here, so Cast takes the nearest hit on any collider, and only the 20
        /// second deadline or a Cancel ends the test.
        /// </summary>
        public static void StartLaserTest()
        {
            if (!StrapManager.RequireEnabled()) return;
            TapeTool.Stop(false);
            stage = Stage.Test;
            target = null;
            deadline = Time.time + 20f;
            wasPlace = true; wasBack = true;
            EnsureVisuals();
            markA.Hide();
            Notify.Send("Laser test", "20 seconds. If the beam does not follow your hand, change Laser direction in the menu.", 4f);
        }

        public static void Cancel(bool announce)
        {
            // Only a calibration that was running gets the cancelled notice, so calling this while
            // idle stays silent.
            bool was = stage != Stage.Idle;
            stage = Stage.Idle;
            target = null;
            HideAll();
            if (was && announce) Notify.Send("Calibration", "Cancelled.", 2f);
        }

        public static void Update()
        {
            if (stage == Stage.Idle) return;
            if (Time.time > deadline) { Cancel(announce: true); return; }

            // The gun went away while calibrating.
            if (stage != Stage.Test && (target == null || !Player.HandsExist)) { Cancel(announce: true); return; }

            // The laser comes from the hand set in the menu, or from the other one
            // when that hand holds the gun being calibrated.
            bool right = SlingSettings.CalibHand.Value == 1;
            Il2CppSLZ.Marrow.Hand hand = right ? Player.RightHand : Player.LeftHand;
            // Example: the menu picks the right hand (1) but the right hand holds the target, so
            // the beam moves to the left hand. The buttons below are read from this same hand.
            if (target != null && hand != null && StrapManager.BodyOf(Player.GetObjectInHand(hand)) == target)
            {
                right = !right;
                hand = right ? Player.RightHand : Player.LeftHand;
            }

            // With no hand the frame is skipped, but the deadline check above still runs.
            if (hand == null) return;

            Vector3 origin = hand.transform.position;
            Vector3 dir = LaserDirection(hand.transform);
            origin += dir * 0.04f;

            // Short settings are raised to half a metre, so 0.2 gives 0.5.
            float range = Mathf.Max(0.5f, SlingSettings.LaserRange.Value);
            Vector3 end;
            bool hit = Cast(origin, dir, range, out end);
            // On a miss the beam runs to full range and the cursor is drawn at 70% size in the aim
            // colour, turning green only on a hit.
            Vector3 shown = hit ? end : origin + dir * range;

            beam.Show(origin, shown, 0.004f, LaserColor);
            cursor.Show(Visuals.Lift(shown, 0.004f), SlingSettings.DotSize.Value * (hit ? 1f : 0.7f),
                hit ? HitColor : AimColor);

            // No buttons are read in the test stage.
            if (stage == Stage.Test) return;

            if (stage == Stage.Front)
                markA.Show(Visuals.Lift(target.transform.TransformPoint(localA), 0.004f), SlingSettings.DotSize.Value, RearColor);

            bool place = ControllerButton.IsPressed(PlaceButton, right);
            bool placeDown = place && !wasPlace;
            // Updated every frame, even when nothing happens, so a held button cannot fire again.
            wasPlace = place;

            bool back = ControllerButton.IsPressed(Btn.Secondary, right);
            bool backDown = back && !wasBack;
            wasBack = back;

            // Back steps from Front to Rear (localA is overwritten by the next rear press); from
            // Rear it cancels the whole calibration.
            if (backDown)
            {
                if (stage == Stage.Front) { stage = Stage.Rear; markA.Hide(); Notify.Send("Calibration 1/2", "Back one step. Place the REAR end.", 2f); }
                else Cancel(announce: true);
                return;
            }

            if (!placeDown) return;
            // A press without a hit only shows a hint; the stage does not advance.
            if (!hit) { Notify.Send("Calibration", "Aim the laser at the gun.", 2f); return; }

            Vector3 local = target.transform.InverseTransformPoint(end);
            if (stage == Stage.Rear)
            {
                localA = local;
                stage = Stage.Front;
                markA.Show(Visuals.Lift(end, 0.004f), SlingSettings.DotSize.Value, RearColor);
                Feedback.Pulse(right);
                Notify.Send("Calibration 2/2", "Place the FRONT end of the strap.", 4f);
                return;
            }

            // Checked in world space: a front end within 5 cm of the rear is refused and the stage
            // stays at Front.
            if (Vector3.Distance(target.transform.TransformPoint(localA), end) < 0.05f)
            {
                Notify.Send("Calibration", "The ends are too close together. Pick another spot.", 2f);
                return;
            }

            localB = local;
            // Cancel clears the target, so keep what the strap needs first.
            Rigidbody body = target;
            Vector3 rear = localA, front = localB;
            Feedback.Pulse(right);
            Feedback.Sound(end, true);
            // The strap is added only after Cancel has made the state idle and hidden the visuals.
            Cancel(false);
            StrapManager.AddCalibrated(body, rear, front);
        }

        // The button that places a strap end.
        private static Btn PlaceButton => (Btn)Mathf.Clamp(SlingSettings.CalibButton.Value, 0, 3);

        /// <summary>
        /// The visuals are created lazily, so Cancel may run before they exist.
        /// </summary>
        private static void HideAll()
        {
            if (beam != null) beam.Hide();
            if (cursor != null) cursor.Hide();
            if (markA != null) markA.Hide();
        }

        // Which way the laser line points from the hand.
        internal static Vector3 LaserDirection(Transform hand)
        {
            // Any unknown setting value falls back to forward.
            Vector3 axis = (LaserAxis)SlingSettings.LaserAxis.Value switch
            {
                LaserAxis.Up => Vector3.up,
                LaserAxis.Right => Vector3.right,
                LaserAxis.Back => Vector3.back,
                LaserAxis.Down => Vector3.down,
                LaserAxis.Left => Vector3.left,
                _ => Vector3.forward
            };
            Vector3 dir = hand.TransformDirection(axis).normalized;

            float tilt = SlingSettings.LaserTilt.Value;
            if (Mathf.Abs(tilt) > 0.01f)
            {
                // The pitch axis is horizontal and at right angles to the beam. When the beam
                // points almost straight up or down the cross product is near zero, so the hand's
                // right axis is used instead.
                Vector3 pitchAxis = Vector3.Cross(Vector3.up, dir);
                if (pitchAxis.sqrMagnitude < 0.0001f) pitchAxis = hand.right;
                dir = (Quaternion.AngleAxis(-tilt, pitchAxis.normalized) * dir).normalized;
            }
            return dir;
        }

        private static bool Cast(Vector3 origin, Vector3 dir, float range, out Vector3 point)
        {
            point = Vector3.zero;
            bool found = false;
            float best = float.MaxValue;
            // All layers are searched and triggers are ignored. RaycastAll gives no order, so the
            // loop keeps the shortest distance itself.
            foreach (var hit in Physics.RaycastAll(origin, dir, range, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider c = hit.collider;
                if (c == null) continue;
                // Only the gun itself counts, not the wall behind it or your own hand.
                if (target != null && !BelongsToTarget(c)) continue;
                if (hit.distance < best) { best = hit.distance; point = hit.point; found = true; }
            }
            return found;
        }

        /// <summary>
        /// A collider counts if it is attached to the target or sits anywhere under its transform.
        /// </summary>
        private static bool BelongsToTarget(Collider c) =>
            c.attachedRigidbody == target || c.transform.IsChildOf(target.transform);

        /// <summary>
        /// Each object is built once and kept for later sessions.
        /// </summary>
        private static void EnsureVisuals()
        {
            if (beam == null) beam = new Beam("SlingLaser");
            if (cursor == null) cursor = new Dot("SlingCursor");
            if (markA == null) markA = new Dot("SlingRearMark");
        }
    }
}
