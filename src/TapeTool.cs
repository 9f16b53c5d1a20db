/*
 * Runs a laser-aimed tool that wraps tape bands around a held item, and keeps those bands alive
 * and remembered afterwards. StartForLastHeld caches a TapeSurface and its colliders for one body
 * and sets the tool active. Update runs every frame: it ticks placed wraps and unwinding ones,
 * draws one queued restore, and, while active, runs UpdateActive to aim, preview and react to
 * button presses. Placing a wrap goes Plan, Group, ChooseAxis, SafeFit, AddWrap, then Remember
 * saves the item's specs to GunMemory. RestoreFor queues those specs later, and StepRestore fits
 * them again one per frame.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace SlingMod
{
    /// <summary>
    /// Wrap tape around a gun.
    /// 
    /// Aim the beam at a part of the gun and press the button to wrap that part. The axis of the
    /// band is picked from the gun's own axes and those of the aimed part, by which cross-section
    /// fits best. Wraps can be undone or erased, and the tape on each item is remembered and drawn
    /// back on it later.
    /// </summary>
    internal static class TapeTool
    {
        public static bool Active => active;
        /// <summary>
        /// Makes every check before touching any state, so a failed start leaves the previous
        /// surface and collider cache as they were.
        /// </summary>
        public static void StartForLastHeld()
        {
            if (!StrapManager.RequireEnabled()) return;
            Rigidbody rb = StrapManager.BodyOf(StrapManager.LastGrabbed);
            if (rb == null)
            {
                Notify.Send("Sling", "Pick up the gun first, then press this again.", 2f);
                return;
            }
            TapeSurface built = TapeSurface.Build(rb);
            if (built.Colliders.Count == 0)
            {
                Notify.Send("Wrap tape", "This item has no solid parts to wrap.", 2f);
                return;
            }
            // The surface and the collider list that CastTarget tests against are swapped in
            // together, and only after the empty check.
            surface = built;
            colliders.Clear();
            colliders.AddRange(built.Colliders);
            axisCollider = null; // a new gun, so pick its axis afresh
            MelonLogger.Msg($"[Sling] Wrap tape on '{GunMemory.KeyFor(rb)}': {built.Colliders.Count} solid collider(s), {built.ReadableMeshes} readable mesh(es) " +
                            $"({built.Verts.Length} vertices), {built.HiddenMeshes} mesh(es) the game does not let us read (their bounding boxes are used).");
            // Any calibration run is cancelled before this tool takes over.
            Calibration.Cancel(false);
            target = rb;
            active = true;
            // Each later action pushes the deadline to 150 s from that moment, so only an idle
            // tool reaches this first limit.
            deadline = Time.time + 180f; // safety only
            // Buttons start as if already held. A press carried over from the menu cannot fire on
            // the first frame, because edge detection needs a release first.
            wasPlace = true;
            wasColor = true;
            wasUndo = true;
            // A zero nextPreview makes the first active frame compute a preview at once.
            previewPlan = null;
            nextPreview = 0f;
            EnsureVisuals();
            GetRoles(out Btn place, out bool hasColor, out Btn color, out bool hasUndo, out Btn undo);
            // The color hint is left out in eraser mode, where color does not apply.
            string text = SlingSettings.TapeErase.Value
                ? $"Eraser mode is ON. Close the menu. Aim at a wrap, press {ControllerButton.NameOf(place)} to take it off."
                : "Close the menu. Aim at a part of the gun, press " + ControllerButton.NameOf(place) + ".";
            if (hasColor && !SlingSettings.TapeErase.Value) text += " " + ControllerButton.NameOf(color) + " = next color.";
            if (hasUndo) text += " " + ControllerButton.NameOf(undo) + " = undo.";
            Notify.Send("Wrap tape", text, 6f);
        }
        /// <summary>
        /// Clears only the session state; wraps, dying and pending are left alone, so placed tape
        /// stays on the items.
        /// </summary>
        public static void Stop(bool announce)
        {
            bool was = active;
            active = false;
            target = null;
            previewPlan = null;
            colliders.Clear();
            surface = null;
            axisCollider = null;
            // Clearing tintBody makes WrapColour read the gun's color again next session.
            tintBody = null;
            HideVisuals();
            if (was && announce) Notify.Send("Wrap tape", "Finished.", 2f);
        }

        /// <summary>Remove the most recent wrap on an item.</summary>
        public static void UndoLast(Rigidbody rb)
        {
            for (int i = wraps.Count - 1; i >= 0; i--)
            {
                if (wraps[i].Body != rb) continue;
                TakeOff(wraps[i]);
                wraps.RemoveAt(i);
                Remember(rb);
                return;
            }
        }

        /// <summary>
        /// Moves a wrap into the unwinding list. The caller must still remove it from wraps.
        /// MaxPerItem also caps how many can unwind at once.
        /// </summary>
        private static void TakeOff(TapeWrap w)
        {
            if (dying.Count >= MaxPerItem)
            {
                w.Destroy(); // cannot have hundreds unwinding at once
                return;
            }
            w.StartUnwind();
            dying.Add(w);
        }

        private static void DestroyDying()
        {
            foreach (TapeWrap d in dying) d.Destroy();
            dying.Clear();
        }
        /// <summary>Remove the last wrap on the item last picked up.</summary>
        public static void UndoLastOnLastHeld()
        {
            // The count is checked here only to pick the message, since UndoLast itself is silent
            // when there is nothing to remove.
            Rigidbody rb = StrapManager.BodyOf(StrapManager.LastGrabbed);
            if (rb == null || CountOn(rb) == 0)
            {
                Notify.Send("Wrap tape", "That item has no tape.", 2f);
                return;
            }
            UndoLast(rb);
            Notify.Send("Wrap tape", "Last wrap removed.", 2f);
        }

        /// <summary>Remove every wrap on the item last picked up, and forget its memory.</summary>
        public static void RemoveAllOnLastHeld()
        {
            // Unlike undo, these wraps are destroyed at once with no unwinding. Any queued restore
            // for the body is dropped too, so StepRestore cannot put them back.
            Rigidbody rb = StrapManager.BodyOf(StrapManager.LastGrabbed);
            if (rb == null)
            {
                Notify.Send("Sling", "Pick up an item first, then press this again.", 2f);
                return;
            }
            for (int i = wraps.Count - 1; i >= 0; i--)
                if (wraps[i].Body == rb) { wraps[i].Destroy(); wraps.RemoveAt(i); }
            pending.RemoveAll(q => q.Body == rb);
            Remember(rb); // empty memory, so they do not come back
            Notify.Send("Wrap tape", "All tape removed from this item.", 2f);
        }

        /// <summary>
        /// Tears down every live, unwinding and queued wrap. Remember is not called, so saved
        /// memory survives the level change.
        /// </summary>
        public static void OnLevelUnloaded()
        {
            Stop(false);
            pending.Clear();
            foreach (TapeWrap w in wraps) w.Destroy();
            wraps.Clear();
            DestroyDying();
        }

        /// <summary>
        /// Counts unwinding wraps as well as placed ones; CountOn counts only placed ones.
        /// </summary>
        public static int TotalWraps => wraps.Count + dying.Count;
        public static string Describe()
        {
            return $"{wraps.Count} wrap(s) on items, {dying.Count} being pulled off, {pending.Count} item(s) waiting to get their tape back, " +
                   "eraser " + (SlingSettings.TapeErase.Value ? "on" : "off");
        }
        public static int CountOn(Rigidbody rb)
        {
            int n = 0;
            foreach (TapeWrap w in wraps) if (w.Body == rb) n++;
            return n;
        }
        /// <summary>
        /// Turning the mod off destroys all tape in the scene but leaves GunMemory untouched.
        /// </summary>
        public static void Update()
        {
            if (!SlingSettings.Enabled.Value)
            {
                if (active) Stop(false);
                if (wraps.Count > 0 || pending.Count > 0 || dying.Count > 0)
                {
                    pending.Clear();
                    foreach (TapeWrap w in wraps) w.Destroy();
                    wraps.Clear();
                    DestroyDying();
                }
                return;
            }
            // Every frame, not only while the tool is open.
            for (int i = wraps.Count - 1; i >= 0; i--)
            {
                TapeWrap w = wraps[i];
                if (!w.Alive) { w.Destroy(); wraps.RemoveAt(i); continue; }
                w.Tick(i + Time.frameCount);
            }
            for (int i = dying.Count - 1; i >= 0; i--)
            {
                TapeWrap d = dying[i];
                // An unwinding wrap leaves the list when it is finished or no longer alive.
                if (!d.Alive || d.Finished) { d.Destroy(); dying.RemoveAt(i); continue; }
                d.Tick(i);
            }
            // Restores proceed even when the tool is not open.
            StepRestore();

            if (!active) return;
            UpdateActive();
        }
        private static void UpdateActive()
        {
            // Ends the session on timeout, a destroyed target, missing hands or the mod being off.
            // The next check ends it when the head is more than 8 m from the target.
            if (Time.time > deadline || target == null || !Player.HandsExist || !SlingSettings.Enabled.Value)
            {
                Stop(true);
                return;
            }
            Transform head = Player.Head;
            if (head != null && Vector3.Distance(head.position, target.position) > 8f)
            {
                Stop(true);
                return;
            }
            // CalibHand 1 selects the right hand. If that hand is holding the target itself, the
            // beam moves to the other hand.
            bool rightHand = SlingSettings.CalibHand.Value == 1;
            Hand hand = rightHand ? Player.RightHand : Player.LeftHand;
            if (hand != null && StrapManager.BodyOf(Player.GetObjectInHand(hand)) == target)
            {
                rightHand = !rightHand;
                hand = rightHand ? Player.RightHand : Player.LeftHand;
            }
            if (hand == null) return;
            Vector3 dir = Calibration.LaserDirection(hand.transform);
            // The beam starts 4 cm ahead of the hand along its own direction.
            Vector3 origin = hand.transform.position + dir * 0.04f;
            float range = Mathf.Max(0.5f, SlingSettings.LaserRange.Value);
            // Only the cached colliders of the target are tested, so the beam passes through
            // everything else.
            bool hit = CastTarget(origin, dir, range, out Vector3 point, out Vector3 normal, out Collider hitCollider);

            bool erase = SlingSettings.TapeErase.Value;
            Color tape = erase ? EraseColor : WrapColour();
            Vector3 end = hit ? point : origin + dir * range;
            beam.Show(origin, end, 0.003f, new Color(tape.r, tape.g, tape.b, 0.9f));

            // Eraser mode plans nothing.
            bool noFit = false;
            if (hit && !erase)
            {
                // The plan is refitted at most every 0.12 s. Between refreshes the last plan is
                // shown even if the aim has moved.
                if (Time.time >= nextPreview)
                {
                    nextPreview = Time.time + 0.12f;
                    previewPlan = Plan(target, hitCollider, point, normal, NewSpec(), preview: true);
                }
                // A null plan means no fit at this spot, which turns the cursor EraseColor below.
                noFit = previewPlan == null;
                ShowPreview(tape);
            }
            else
            {
                previewPlan = null;
                preview.Hide();
            }
            // Cursor color is AimColor on a miss, EraseColor on a hit with no fit, and the tape
            // color otherwise.
            Color dc = hit ? (noFit ? EraseColor : tape) : AimColor;
            // In eraser mode the cursor turns white when a wrap lies within PickWrap's 6 cm of the
            // hit.
            if (erase && hit && PickWrap(target, point) != null) dc = Color.white;
            cursor.Show(Visuals.Lift(end, 0.004f), SlingSettings.DotSize.Value * (hit ? 1f : 0.7f), dc);
            // While any wrap on the target is still winding, the hand buzzes every 0.09 s.
            if (Time.time >= nextBuzz && AnyWinding(target))
            {
                nextBuzz = Time.time + 0.09f;
                Feedback.Pulse(rightHand);
            }
            GetRoles(out Btn place, out bool hasColor, out Btn color, out bool hasUndo, out Btn undo);
            // Each action fires only on the frame its button goes from up to down.
            bool hp = ControllerButton.IsPressed(place, rightHand);
            bool placePress = hp && !wasPlace;
            wasPlace = hp;
            bool hc = hasColor && ControllerButton.IsPressed(color, rightHand);
            bool colorPress = hc && !wasColor;
            wasColor = hc;
            bool hu = hasUndo && ControllerButton.IsPressed(undo, rightHand);
            bool undoPress = hu && !wasUndo;
            wasUndo = hu;

            // Color, then undo, then place; each branch returns, so one frame performs at most one
            // action.
            if (colorPress)
            {
                deadline = Time.time + 150f;
                SlingSettings.TapeColorMode.Value = 0; // a manual pick turns off tracking the gun
                tintBody = null;
                Notify.Send("Tape color", TapePresets.Next(), 1.5f);
                Feedback.Pulse(rightHand);
                // Zeroing nextPreview refreshes the preview in the new color on the next frame.
                nextPreview = 0f;
                return;
            }
            if (undoPress)
            {
                // Pressing undo when the target has no tape ends the tool instead.
                if (CountOn(target) > 0)
                {
                    deadline = Time.time + 150f;
                    UndoLast(target);
                    Feedback.Pulse(rightHand);
                    Feedback.Sound(target.position, false);
                    Notify.Send("Wrap tape", "Last wrap removed.", 1.5f);
                }
                else Stop(true);
                return;
            }
            if (!placePress) return;
            if (!hit)
            {
                Notify.Send("Wrap tape", "Aim the beam at the gun.", 1.5f);
                return;
            }
            if (erase)
            {
                // Erase picks the nearest wrap, starts its unwind, drops it from wraps and saves
                // the shorter list.
                TapeWrap w = PickWrap(target, point);
                if (w == null)
                {
                    Notify.Send("Wrap tape", "No tape here. Aim at a wrap to take it off.", 1.5f);
                    return;
                }
                deadline = Time.time + 150f;
                TakeOff(w);
                wraps.Remove(w);
                Remember(target);
                Feedback.Pulse(rightHand);
                Feedback.Sound(point, false);
                Notify.Send("Wrap tape", "Wrap taken off (" + CountOn(target) + " left).", 1.5f);
                return;
            }
            // Caps are 12 wraps per item and 40 across all items.
            if (CountOn(target) >= MaxPerItem || wraps.Count >= MaxTotal)
            {
                Notify.Send("Wrap tape", "That is enough tape for one gun. Undo a wrap first.", 2f);
                return;
            }
            // The full fit (preview false) is recomputed here rather than reusing previewPlan.
            TapePlan plan = Plan(target, hitCollider, point, normal, NewSpec(), preview: false);
            if (plan == null)
            {
                Notify.Send("Wrap tape", "Could not wrap here. Aim at a thicker part, or choose the axis in Wrap tape > Shape and pattern.", 2f);
                return;
            }
            deadline = Time.time + 150f;
            if (!AddWrap(target, plan, animate: true))
            {
                Notify.Send("Wrap tape", "The tape could not be drawn here (see the log).", 2f);
                return;
            }
            Remember(target);
            MelonLogger.Msg($"[Sling] Tape wrap placed: {TapeFitter.Note}.");
            Notify.Send("Wrap tape", "Wrap " + CountOn(target) + " of " + MaxPerItem, 1.2f);
            Feedback.Pulse(rightHand);
            Feedback.Rip(point);
            // With random color on, the preset changes after each placement, so the next wrap gets
            // a new color.
            if (SlingSettings.TapeRandom.Value)
            {
                TapePresets.Apply(UnityEngine.Random.Range(0, TapePresets.Colors.Length));
            }
            nextBuzz = Time.time + 0.09f;
            nextPreview = Time.time + 0.4f; // the new wrap has to show first
        }

        // ---- wraps on the items ----
        private static TapeWrap PickWrap(Rigidbody rb, Vector3 world)
        {
            // Only wraps on rb closer than 6 cm qualify; each closer or equal distance replaces
            // the current best.
            TapeWrap best = null;
            float bd = 0.06f;
            foreach (TapeWrap w in wraps)
            {
                if (w.Body != rb) continue;
                float d = w.DistanceTo(world);
                if (d > bd) continue;
                bd = d;
                best = w;
            }
            return best;
        }
        /// <summary>
        /// Wrap construction may throw. Only the first failure is logged, because wrapWarned is
        /// never cleared in this class.
        /// </summary>
        private static bool AddWrap(Rigidbody body, TapePlan plan, bool animate)
        {
            try
            {
                wraps.Add(new TapeWrap(body, plan, animate));
                return true;
            }
            catch (Exception e)
            {
                if (!wrapWarned)
                {
                    wrapWarned = true;
                    MelonLogger.Warning($"[Sling] A tape wrap could not be drawn ({e.GetType().Name}: {e.Message}).");
                }
                return false;
            }
        }
        private static bool AnyWinding(Rigidbody rb)
        {
            foreach (TapeWrap w in wraps) if (w.Body == rb && w.Winding) return true;
            return false;
        }
        /// <summary>
        /// Draws one ring at the middle of the band along its axis. For example, Z0 = 0.01, Turns =
        /// 3 and Pitch = 0.02 give z = 0.01 + 3 × 0.02 × 0.5 = 0.04. Each of the 72 side points is
        /// built in the target's local frame from Origin, U, V and Axis, turned into world space,
        /// and lifted 1 mm along that side's bisector.
        /// </summary>
        private static void ShowPreview(Color tape)
        {
            if (previewPlan == null || target == null)
            {
                preview.Hide();
                return;
            }
            TapePlan plan = previewPlan;
            Transform t = target.transform;
            float z = plan.Z0 + plan.Turns * plan.Pitch * 0.5f;
            for (int s = 0; s < Sides; s++)
            {
                Vector2 r = plan.PointAt(z, s);
                Vector2 n = TapeShape.Bisector(s);
                Vector3 local = plan.Origin + plan.U * r.x + plan.V * r.y + plan.Axis * z;
                Vector3 localN = plan.U * n.x + plan.V * n.y;
                previewWorld[s] = t.TransformPoint(local) + t.TransformDirection(localN) * 0.001f;
            }
            preview.Show(previewWorld, plan.Spec.Width, new Color(tape.r, tape.g, tape.b, 0.55f));
        }

        private static void GetRoles(out Btn place, out bool hasColor, out Btn color, out bool hasUndo, out Btn undo)
        {
            // Never let two roles share a button.
            place = (Btn)Mathf.Clamp(SlingSettings.CalibButton.Value, 0, 3);
            hasColor = hasUndo = true;
            color = Btn.Primary;
            undo = Btn.Secondary;
            if (place == Btn.Primary)
            {
                color = Btn.Secondary;
                hasUndo = false;
            }
            else if (place == Btn.Secondary)
            {
                hasUndo = false;
            }
        }
        /// <summary>
        /// Mode 0 returns the current preset. Other modes cache a tint per target and mode: mode 1
        /// uses the gun's own color, and the others use StandOut of it. If the gun's color cannot
        /// be read, the live preset is returned instead.
        /// </summary>
        private static Color WrapColour()
        {
            Color picked = TapePresets.Current;
            int mode = SlingSettings.TapeColorMode.Value;
            if (mode == 0 || target == null) return picked;
            if (tintBody != target || tintMode != mode)
            {
                tintBody = target;
                tintMode = mode;
                tintOk = StrapStyle.TryGunColor(target, out Color gun);
                tintColor = tintOk ? (mode == 1 ? gun : TapePresets.StandOut(gun)) : picked;
            }
            return tintOk ? tintColor : picked;
        }
        /// <summary>
        /// Every setting is clamped before use. Tail is 1.2 × width, kept within 0.02..0.07: width
        /// 0.05 gives 0.06, and width 0.01 gives 0.012, raised to 0.02. Tail is 0 when the tail
        /// setting is off.
        /// </summary>
        private static TapeSpec NewSpec()
        {
            float width = Mathf.Clamp(SlingSettings.TapeWidth.Value, 0.01f, 0.15f);
            return new TapeSpec
            {
                Color     = WrapColour(),
                Width     = width,
                Turns     = Mathf.Clamp(SlingSettings.TapeTurns.Value, 1, 8),
                Offset    = Mathf.Clamp(SlingSettings.TapeOffset.Value, 0f, 0.03f),
                Pattern   = TapePatterns.Clamp(SlingSettings.TapePattern.Value),
                Finish    = Mathf.Clamp(SlingSettings.TapeFinish.Value, 0, 4),
                Thickness = Mathf.Clamp(SlingSettings.TapeThickness.Value, 0.0002f, 0.003f),
                Worn      = Mathf.Clamp(SlingSettings.TapeWear.Value, 0, 3),
                Tail      = SlingSettings.TapeTail.Value ? Mathf.Clamp(width * 1.2f, 0.02f, 0.07f) : 0f
            };
        }

        private static bool CastTarget(Vector3 origin, Vector3 dir, float range, out Vector3 point, out Vector3 normal,
                                       out Collider collider)
        {
            point = Vector3.zero;
            normal = Vector3.up;
            collider = null;
            Ray ray = new Ray(origin, dir);
            // Each collider is tested only up to the nearest hit found so far, so only a closer
            // hit can replace it. Null colliders are skipped.
            float nearest = range;
            bool got = false;
            foreach (Collider c in colliders)
            {
                if (c == null) continue;
                if (!c.Raycast(ray, out RaycastHit hit, nearest)) continue;
                nearest = hit.distance;
                point = hit.point;
                normal = hit.normal;
                collider = c;
                got = true;
            }
            return got;
        }
        private static TapePlan Plan(Rigidbody rb, Collider hitCollider, Vector3 hitPoint, Vector3 hitNormal,
                                     TapeSpec spec, bool preview)
        {
            // Returns null unless the cached surface belongs to rb.
            if (surface == null || surface.Body != rb) return null;
            // The center is pushed 5 mm inside along the reversed normal, so it lies in the part
            // rather than on its skin.
            Vector3 c0 = hitPoint - hitNormal.normalized * 0.005f;
            // partScratch is a shared buffer that Plan and StepRestore both refill before use.
            Group(surface.Colliders, hitCollider, c0, partScratch);
            if (partScratch.Count == 0) return null;
            Vector3 axis = ChooseAxis(rb, partScratch, c0, hitCollider);
            return SafeFit(surface, partScratch, c0, axis, spec, preview);
        }
        /// <summary>
        /// Fit a tape, without letting one unexpected gun stop the mod.
        /// If the fit throws, the wrap is simply not added and a warning is logged once.
        /// </summary>
        private static TapePlan SafeFit(TapeSurface surf, List<Collider> part, Vector3 c, Vector3 axis, TapeSpec spec, bool preview)
        {
            try
            {
                return TapeFitter.Fit(surf, part, c, axis, spec, preview);
            }
            catch (Exception e)
            {
                if (!fitWarned)
                {
                    fitWarned = true;
                    MelonLogger.Warning($"[Sling] The tape could not be fitted ({e.GetType().Name}: {e.Message}). {e.StackTrace}");
                }
                return null;
            }
        }

        /// <summary>
        /// Fills result with the aimed collider plus every collider whose bounds overlap it. Each
        /// box is grown by 0.02 in size first, so gaps up to about 2 cm still count. The search
        /// goes only one step out from the aimed collider.
        /// </summary>
        private static void Group(List<Collider> cols, Collider aimed, Vector3 near, List<Collider> result)
        {
            result.Clear();
            // With nothing aimed, the collider with the nearest bounds is taken. Ties within 1e-6
            // go to the smaller box volume, which matters when the point lies inside several boxes
            // at distance 0.
            if (aimed == null)
            {
                float best = float.MaxValue, bestSize = float.MaxValue;
                foreach (Collider c in cols)
                {
                    if (c == null) continue;
                    Bounds b = c.bounds;
                    float d = b.SqrDistance(near);
                    float size = b.size.x * b.size.y * b.size.z;
                    if (d < best - 1e-6f || (d <= best + 1e-6f && size < bestSize))
                    {
                        best = d;
                        bestSize = size;
                        aimed = c;
                    }
                }
            }
            if (aimed == null) return;
            Bounds aimedBounds = aimed.bounds;
            aimedBounds.Expand(0.02f);
            foreach (Collider c in cols)
            {
                if (c == null) continue;
                if (c == aimed) { result.Add(c); continue; }
                Bounds b = c.bounds;
                b.Expand(0.02f);
                if (aimedBounds.Intersects(b)) result.Add(c);
            }
        }
        private static Vector3 ChooseAxis(Rigidbody rb, List<Collider> part, Vector3 c0, Collider hitCollider)
        {
            Transform t = rb.transform;
            int mode = SlingSettings.TapeAxis.Value;
            // Axis modes 1 to 3 force the body's right, up or forward; any other value selects
            // automatically.
            if (mode == 1) return t.right;
            if (mode == 2) return t.up;
            if (mode == 3) return t.forward;
            Vector3 local = t.InverseTransformPoint(c0);
            // The cached axis is reused only for the same collider and mode, and a point within 2
            // cm in body space.
            if (hitCollider != null && hitCollider == axisCollider && axisMode == mode)
            {
                // Same part and nearly the same spot as last time: keep its axis.
                if ((local - axisPointLocal).sqrMagnitude < 0.02f * 0.02f)
                    return t.TransformDirection(axisLocal);
            }
            // Candidates are the body's three axes plus those of the hit collider's transform,
            // unless one nearly repeats an axis already listed.
            List<Vector3> candidates = new List<Vector3> { t.right, t.up, t.forward };
            if (hitCollider != null)
            {
                Transform p = hitCollider.transform;
                AddCandidate(candidates, p.right);
                AddCandidate(candidates, p.up);
                AddCandidate(candidates, p.forward);
            }
            TapePart tp = new TapePart(part);
            Vector3 best = candidates[0];
            float bestCost = float.MaxValue;
            foreach (Vector3 cand in candidates)
            {
                // The smallest cross-section that is still wide enough to wrap.
                float cost = TapeFitter.CrossSection(tp, c0, cand, Sides);
                // Cross-sections at or below 2.5e-05 are rejected. If every candidate is rejected,
                // the body's right axis from candidates[0] is used.
                if (cost > 2.5e-05f && cost < bestCost)
                {
                    bestCost = cost;
                    best = cand;
                }
            }
            axisCollider = hitCollider;
            axisMode = mode;
            axisPointLocal = local;
            // The cache is stored in body space, so it stays right as the gun moves.
            axisLocal = t.InverseTransformDirection(best); // re-expressed each frame so the gun can move
            return best;
        }
        private static void AddCandidate(List<Vector3> list, Vector3 axis)
        {
            // An absolute dot above 0.98 (about 11.5°) rejects both nearly parallel and nearly
            // opposite axes.
            foreach (Vector3 have in list)
                if (Mathf.Abs(Vector3.Dot(have, axis)) > 0.98f) return;
            list.Add(axis);
        }

        // ---- memory ----
        /// <summary>
        /// Remember the tape on an item.
        /// 
        /// Only the specs are saved, not the geometry, so each wrap is fitted again when it is restored.
        /// </summary>
        private static void Remember(Rigidbody rb)
        {
            if (rb == null) return;
            // Specs are collected in wraps order. Unwinding wraps are no longer in wraps, so they
            // are left out. An empty list is saved too, which clears the item's memory.
            List<TapeSpec> specs = new List<TapeSpec>();
            foreach (TapeWrap w in wraps)
                if (w.Body == rb) specs.Add(w.Spec);
            GunMemory.SaveTapes(GunMemory.KeyFor(rb), specs);
        }
        /// <summary>
        /// Queue an item's remembered tape to be drawn back on it.
        /// 
        /// The wraps are drawn gradually, one spec per frame, rather than all at once.
        /// 
        /// Only the specs are queued, and each one is still checked against the gun's current
        /// boxes when it is drawn, so anything added or removed since then is respected.
        /// </summary>
        public static void RestoreFor(Rigidbody rb)
        {
            if (rb == null || !SlingSettings.RememberGuns.Value) return;
            if (CountOn(rb) > 0) return; // it already has some, so do not stack more on it
            // Skips a body that is already queued.
            foreach (PendingRestore q in pending) if (q.Body == rb) return;
            if (!GunMemory.TryGet(GunMemory.KeyFor(rb), out GunMemory.Entry entry) || entry.Tapes.Count == 0) return;
            List<TapeSpec> copy = new List<TapeSpec>();
            // Queues each spec's Clone() rather than the memory entry's own objects.
            foreach (TapeSpec s in entry.Tapes) copy.Add(s.Clone());
            pending.Add(new PendingRestore { Body = rb, Specs = copy });
        }
        /// <summary>Draw one queued wrap each frame, until every item that is waiting has its tape back.</summary>
        private static void StepRestore()
        {
            if (pending.Count == 0) return;
            PendingRestore q = pending[0];
            // Only the head of the queue is served, so items restore one after another. The head
            // is dropped when its body is gone, all its specs are done, or a cap is reached.
            if (q.Body == null || q.Next >= q.Specs.Count || wraps.Count >= MaxTotal || CountOn(q.Body) >= MaxPerItem)
            {
                if (q.Restored > 0 && q.Body != null)
                    MelonLogger.Msg($"[Sling] Restored {q.Restored} tape wrap(s) on '{GunMemory.KeyFor(q.Body)}'.");
                pending.RemoveAt(0);
                return;
            }
            if (q.Surface == null)
            {
                // Building the surface uses up this item's first frame; wraps start on the next
                // one.
                q.Surface = TapeSurface.Build(q.Body);
                if (q.Surface.Colliders.Count == 0) pending.RemoveAt(0); // unreadable this time round
                return;
            }
            TapeSpec s = q.Specs[q.Next];
            // Next advances before fitting, so a spec that fails is skipped, not retried.
            q.Next++;
            Transform t = q.Body.transform;
            // Saved Center and Axis are in body space and are turned into world space here.
            Vector3 c = t.TransformPoint(s.Center);
            Vector3 axis = t.TransformDirection(s.Axis);
            // With no aimed collider, Group starts from the collider nearest to the saved center.
            Group(q.Surface.Colliders, null, c, partScratch);
            if (partScratch.Count == 0) return;
            // The axis comes from the memory; the fit then adapts the length of the band to the
            // gun as it is now, so changed parts and boxes can be respected.
            TapePlan plan = SafeFit(q.Surface, partScratch, c, axis, s, false);
            if (plan == null) return;
            if (AddWrap(q.Body, plan, animate: false)) q.Restored++;
        }

        /// <summary>
        /// Ring resolution shared by the preview points, the RingLine and CrossSection sampling.
        /// </summary>
        private const int Sides = 72;
        /// <summary>
        /// Placed wraps on all items in insertion order, newest last, which UndoLast depends on.
        /// </summary>
        private static readonly List<TapeWrap> wraps = new List<TapeWrap>();
        /// <summary>
        /// Wraps taken off and still unwinding, ticked until finished.
        /// </summary>
        private static readonly List<TapeWrap> dying = new List<TapeWrap>();
        /// <summary>
        /// The current target's solid colliders, copied from surface at start.
        /// </summary>
        private static readonly List<Collider> colliders = new List<Collider>();
        private static readonly List<Collider> partScratch = new List<Collider>();
        private static readonly Vector3[] previewWorld = new Vector3[Sides];
        /// <summary>
        /// Starts at -1 so the axis cache cannot match before the first automatic choice.
        /// </summary>
        private static int axisMode = -1;
        private static readonly List<PendingRestore> pending = new List<PendingRestore>();
        /// <summary>
        /// Starts at -1 so the first colored call always reads the gun's color.
        /// </summary>
        private static int tintMode = -1;
        private static readonly Color AimColor   = new Color(1f, 0.90f, 0.20f);
        private static readonly Color EraseColor = new Color(1.00f, 0.25f, 0.20f);
        private static void EnsureVisuals()
        {
            if (beam == null) beam = new Beam("SlingTapeBeam");
            if (cursor == null) cursor = new Dot("SlingTapeCursor");
            if (preview == null) preview = new RingLine("SlingTapePreview", Sides);
        }
        private static void HideVisuals()
        {
            if (beam != null) beam.Hide();
            if (cursor != null) cursor.Hide();
            if (preview != null) preview.Hide();
        }
        /// <summary>
        /// Also caps the number of wraps unwinding at once in TakeOff.
        /// </summary>
        private const int MaxPerItem = 12;

        private const int MaxTotal = 40;
        private static TapeSurface surface;
        /// <summary>
        /// Cache of the last automatic axis: the hit collider, the point in body space and the axis
        /// in body space.
        /// </summary>
        private static Collider axisCollider;
        private static Vector3 axisPointLocal;
        private static Vector3 axisLocal;
        private static bool active;
        private static Rigidbody target;
        /// <summary>
        /// Time.time after which UpdateActive ends the session.
        /// </summary>
        private static float deadline;
        /// <summary>
        /// Button states from the last frame, used for press edges.
        /// </summary>
        private static bool wasPlace, wasColor, wasUndo;
        private static float nextPreview, nextBuzz;
        private static TapePlan previewPlan;
        /// <summary>
        /// Body and mode the cached tint was computed for, whether the read worked, and its color.
        /// </summary>
        private static Rigidbody tintBody;
        private static bool tintOk;
        private static Color tintColor;

        private static Beam beam;
        private static Dot cursor;
        private static RingLine preview;
        private static bool wrapWarned;
        private static bool fitWarned;
        /// <summary>
        /// One item waiting for its tape. Next indexes the spec to fit next, Restored counts the
        /// successes logged at the end, and Surface is built on the first step.
        /// </summary>
        private sealed class PendingRestore
        {
            public Rigidbody Body;
            public TapeSurface Surface;
            public List<TapeSpec> Specs;
            public int Next;
            public int Restored;
        }
    }
}
