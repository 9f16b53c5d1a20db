/*
 * Keeps the list of straps attached to rigidbodies and drives what the player's two hands do with
 * them. Each frame, Update drops dead straps and clears everything when the mod is off. It then
 * runs each hand through grabbing, length adjustment, look cycling, moving the strap onto the
 * other held item, and hanging it on or pulling it off body spots, followed by quick draw, spot
 * hints and coloured marks. FixedStep and Render pass the physics step and drawing on to every
 * strap. Per-hand state sits in two-element arrays where 0 is left and 1 is right, and each strap
 * records through HandIdx which point each hand holds, so a hand must be released before its strap
 * is destroyed. Menu actions work on the rigidbody of LastGrabbed and store per-gun choices
 * through GunMemory.
 */
using System.Collections.Generic;
using System.Text;
using BoneLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace SlingMod
{
    /// <summary>
    /// All members are static, so the strap list, hand states and hint dots are shared by every
    /// caller for the whole session.
    /// </summary>
    internal static class StrapManager
    {
        /// <summary>
        /// Live straps in the order they were added; AddStrap keeps at most one per rigidbody and
        /// refuses new ones once MaxStraps is reached.
        /// </summary>
        private static readonly List<Strap> straps = new List<Strap>();

        /// <summary>
        /// What one hand is doing with a strap; ReleaseHand resets most of it, but not
        /// BlockUntilRelease or LookWas.
        /// </summary>
        private sealed class HandState
        {
            /// <summary>
            /// The strap this hand grips, or null while the hand is free of straps.
            /// </summary>
            public Strap Strap;
            /// <summary>
            /// Index of the strap point gripped, -1 when none; it is copied into the strap's
            /// HandIdx each frame.
            /// </summary>
            public int Idx = -1;
            /// <summary>
            /// Set at grab time when the gripped point is near a wear pin; pulling far enough from
            /// that pin then takes the strap off.
            /// </summary>
            public bool Yank;
            /// <summary>
            /// Set after hanging or moving a strap, so the same grip press cannot grab again until
            /// the grip is let go.
            /// </summary>
            public bool BlockUntilRelease;
            /// <summary>
            /// Length-adjust mode, entered only when the grab starts with the trigger held near the
            /// adjuster.
            /// </summary>
            public bool Adjust;
            /// <summary>
            /// True once the length really changed during this adjust, so FinishAdjust saves and
            /// reports only then.
            /// </summary>
            public bool Adjusted;
            /// <summary>
            /// Keeps a failed second-point error to one notice until the hand leaves the spot's
            /// range again.
            /// </summary>
            public bool Told;
            /// <summary>
            /// A second point may attach only after the hand has been outside every other spot's
            /// radius at least once since the grab, so a grab right on a spot does not attach at
            /// once.
            /// </summary>
            public bool Armed;
            /// <summary>
            /// Trigger state last frame, for edge detection in HandleSwap.
            /// </summary>
            public bool TrigWas;
            /// <summary>
            /// Look button state last frame, for edge detection in HandleLookButton.
            /// </summary>
            public bool LookWas;
            /// <summary>
            /// Hand position last frame while adjusting, used to measure how far the hand moved.
            /// </summary>
            public Vector3 LastPos;
            /// <summary>
            /// Hand travel summed since the last haptic tick while adjusting.
            /// </summary>
            public float TickAcc;
        }

        /// <summary>
        /// Index 0 is the left hand and 1 the right, as in every side loop below.
        /// </summary>
        private static readonly HandState[] hands = { new HandState(), new HandState() };

        /// <summary>
        /// One grab-hint dot per hand, created on first use and then only shown or hidden.
        /// </summary>
        private static readonly Dot[] grabDots = new Dot[2];

        // strap marks: 0,1 = the two swivels on the gun (green), 2 = length adjuster (yellow), 3,4 = clips on the body (orange)
        private static readonly Dot[] markDots = new Dot[5];
        /// <summary>
        /// A single swap dot for both hands; swapSeen records whether either hand showed it this
        /// frame, so Update can hide it when neither did.
        /// </summary>
        private static Dot swapDot;
        private static bool swapSeen;
        /// <summary>
        /// One-time tips: once shown they stay set for the rest of the session.
        /// </summary>
        private static bool tipMarks;
        private static bool tipSwap;

        /// <summary>
        /// Hover tick state: whether the hint hand was at a spot last frame, and which spot.
        /// </summary>
        private static bool hadNear;
        private static WearSlot lastNear;

        /// <summary>
        /// Reach of the blue grab hint and the strap marks; it also sets the fade range and the
        /// smallest mark scale in UpdateStrapMarks.
        /// </summary>
        private const float HintRange = 0.4f;

        /// <summary>
        /// Hand side waiting to save a custom spot, or -1 when none is pending.
        /// </summary>
        private static int customHand = -1;

        /// <summary>
        /// Gives every strap on the firing gun a kick; with no body given, every strap whose body
        /// is in either hand is kicked.
        /// </summary>
        public static void OnShot(Rigidbody body, int count)
        {
            // each next shot a little off the last one
            float a = count * 2.39996f;
            // A horizontal unit vector whose angle grows by 2.39996 radians per shot: count 1
            // gives about (-0.74, 0, 0.68), count 2 points elsewhere again.
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            for (int i = 0; i < straps.Count; i++)
            {
                Strap s = straps[i];
                if (s == null)
                {
                    continue;
                }

                // With a body, only the strap on that exact rigidbody counts; otherwise any strap
                // whose gun is held counts.
                bool mine = body != null
                    ? s.Body == body
                    : GunHeldBy(s.Body, out _);
                if (mine)
                {
                    s.Kick(dir);
                }
            }
        }

        /// <summary>
        /// Number of straps in the list, dead ones included until the next Update removes them.
        /// </summary>
        public static int Count => straps.Count;

        /// <summary>Up to <paramref name="max"/> alive straps for remote display: the worn
        /// ones first, then the ones carried in a hand.</summary>
        public static void CollectShared(List<Strap> into, int max)
        {
            // The list is cleared first, then filled in two passes: pass 0 takes worn straps, pass
            // 1 held ones, and Contains keeps a strap that is both worn and held from being added
            // twice. With max 2 and three worn straps, only the first two worn in list order are
            // returned.
            into.Clear();
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < straps.Count && into.Count < max; i++)
                {
                    Strap s = straps[i];
                    if (s == null || !s.Alive || into.Contains(s))
                    {
                        continue;
                    }
                    if (pass == 0 ? s.Worn : GunHeldBy(s.Body, out _))
                    {
                        into.Add(s);
                    }
                }
            }
        }

        /// <summary>
        /// True as soon as any non-null strap is worn; false for an empty list.
        /// </summary>
        public static bool AnyWorn()
        {
            for (int i = 0; i < straps.Count; i++)
            {
                if (straps[i] != null && straps[i].Worn)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One header line with the count, then one line per strap from its own Describe.
        /// </summary>
        public static void Describe(StringBuilder sb)
        {
            sb.AppendLine("Straps: " + straps.Count);
            foreach (Strap s in straps)
            {
                sb.AppendLine("  " + s.Describe());
            }
        }

        /// <summary>
        /// The setting limited to 1..8: a setting of 0 gives 1 and 12 gives 8.
        /// </summary>
        private static int MaxStraps => Mathf.Clamp(SlingSettings.MaxStraps.Value, 1, 8);

        /// <summary>
        /// The nearest rigidbody on g or its parents, or failing that the first one found below it;
        /// null when g is null or none exists.
        /// </summary>
        public static Rigidbody BodyOf(GameObject g)
        {
            if (g == null)
            {
                return null;
            }
            Rigidbody rb = g.GetComponentInParent<Rigidbody>();
            return rb != null ? rb : g.GetComponentInChildren<Rigidbody>();
        }

        /// <summary>
        /// Linear search returning the first strap on this rigidbody, or null.
        /// </summary>
        public static Strap StrapOn(Rigidbody rb)
        {
            if (rb == null)
            {
                return null;
            }
            foreach (Strap s in straps)
            {
                if (s.Body == rb)
                {
                    return s;
                }
            }
            return null;
        }

        // BoneLib's GetObjectInHand is a search per call, and several checks ask it the same
        // frame, so the result is kept once per hand per frame (side 0 = left, 1 = right).
        private static readonly GameObject[] heldObject = new GameObject[2];
        /// <summary>
        /// Flags for which hand has already been asked this frame; they are all cleared when the
        /// frame number changes.
        /// </summary>
        private static readonly bool[] heldKnown = new bool[2];
        private static int heldFrame = -1;

        /// <summary>
        /// The first call for a hand in a frame asks BoneLib; later calls that frame return the
        /// stored answer, a null one included.
        /// </summary>
        private static GameObject HeldObject(Hand h)
        {
            if (h == null)
            {
                return null;
            }
            int frame = Time.frameCount;
            if (heldFrame != frame)
            {
                heldFrame = frame;
                heldKnown[0] = false;
                heldKnown[1] = false;
            }
            // Any hand that is not BoneLib's right hand is treated as side 0.
            int side = h == BoneLib.Player.RightHand ? 1 : 0;
            if (!heldKnown[side])
            {
                heldKnown[side] = true;
                heldObject[side] = BoneLib.Player.GetObjectInHand(h);
            }
            return heldObject[side];
        }

        /// <summary>
        /// The left hand is checked first, so right is true only when the right hand holds the body
        /// and the left does not.
        /// </summary>
        public static bool GunHeldBy(Rigidbody body, out bool right)
        {
            right = false;
            if (body == null)
            {
                return false;
            }
            if (HeldBody(BoneLib.Player.LeftHand) == body)
            {
                return true;
            }
            if (HeldBody(BoneLib.Player.RightHand) == body)
            {
                right = true;
                return true;
            }
            return false;
        }

        // The rigidbody of a held object is memoised per hand and looked up again only when
        // the held object changes.
        private static readonly GameObject[] heldKey = new GameObject[2];
        private static readonly Rigidbody[] heldValue = new Rigidbody[2];

        private static Rigidbody HeldBody(Hand h)
        {
            // re-resolving the rigidbody only when the object changes means a gun taken out of
            // one hand and into the other never carries a stale body across
            GameObject held = HeldObject(h);
            if (held == null)
            {
                return null;
            }
            int side = h == BoneLib.Player.RightHand ? 1 : 0;
            // A hit needs the same object and a non-null stored body, so a held object without a
            // rigidbody is looked up again on every call.
            if (heldKey[side] == held && heldValue[side] != null)
            {
                return heldValue[side];
            }
            Rigidbody rb = BodyOf(held);
            heldKey[side] = held;
            heldValue[side] = rb;
            return rb;
        }

        /// <summary>
        /// Returns null, adding nothing, when rb is null, already has a strap, or the list is at
        /// MaxStraps. Given points are used as they are; otherwise remembered points are used if
        /// useMemory allows, else automatic swivels.
        /// </summary>
        public static Strap AddStrap(Rigidbody rb, bool useMemory, bool hasPoints, Vector3 a, Vector3 b)
        {
            if (rb == null || StrapOn(rb) != null || straps.Count >= MaxStraps)
            {
                return null;
            }

            // The code treats a null entry as nothing remembered for this gun.
            string key = GunMemory.KeyFor(rb);
            GunMemory.Entry mem;
            GunMemory.TryGet(key, out mem);

            if (!hasPoints)
            {
                // The remembered points must be more than 0.02 apart (0.0004 is that squared);
                // closer points fall back to AutoSwivels.
                if (useMemory && mem != null && mem.HasPoints && (mem.B - mem.A).sqrMagnitude > 0.0004f)
                {
                    a = mem.A;
                    b = mem.B;
                }
                else
                {
                    Strap.AutoSwivels(rb, out a, out b);
                }
            }

            Strap s = new Strap(rb, a, b, key);

            // Remembered style, length and dirt are applied even when useMemory is false, which
            // only governs the swivel points.
            if (mem != null && mem.HasStyle)
            {
                s.HasOwnStyle = true;
                s.OwnLook = mem.GetLook();
            }
            if (mem != null && mem.Length > 0f)
            {
                // Only a stored length above zero counts, so saving 0 means "use the automatic
                // length".
                s.LengthFactor = mem.Length;
            }
            if (mem != null && mem.Dirt > 0f)
            {
                s.SetDirt(mem.Dirt);
            }

            straps.Add(s);
            return s;
        }

        /// <summary>
        /// Replaces any strap on rb with one at the given local points, then stores those points
        /// and clears the gun's auto-off mark.
        /// </summary>
        public static void AddCalibrated(Rigidbody rb, Vector3 localA, Vector3 localB)
        {
            Strap old = StrapOn(rb);
            if (old != null)
            {
                // Removing the old strap first frees both the one-strap-per-body check and its
                // place toward MaxStraps.
                RemoveStrap(old);
            }
            Strap s = AddStrap(rb, false, true, localA, localB);
            if (s == null)
            {
                Notify.Send("Sling", $"Could not add the strap (limit of {MaxStraps} reached?).", 2f);
                return;
            }
            GunMemory.SavePoints(s.Key, localA, localB);
            GunMemory.SetAutoOff(s.Key, false);
            Notify.Send("Strap created", "Grab it with your free hand.", 2f);
        }

        /// <summary>
        /// Returns whether the mod is enabled, telling the player how to switch it on when it is
        /// not.
        /// </summary>
        public static bool RequireEnabled()
        {
            if (SlingSettings.Enabled.Value)
            {
                return true;
            }
            Notify.Send("Sling", "The mod is switched off. Turn on \"Enabled\" at the top of the Sling menu first.", 2f);
            return false;
        }

        // ---- attach / remove per held gun ------------------------------------

        public static void AttachToLastHeld()
        {
            // Each failed check gets its own notice so the player knows which step is missing.
            if (!RequireEnabled())
            {
                return;
            }
            Rigidbody rb = BodyOf(LastGrabbed);
            if (rb == null)
            {
                Notify.Send("Sling", "Pick up an item first, then press this again.", 2f);
                return;
            }
            if (StrapOn(rb) != null)
            {
                Notify.Send("Sling", "That item already has a strap.", 2f);
                return;
            }
            Strap s = AddStrap(rb, true, false, Vector3.zero, Vector3.zero);
            if (s == null)
            {
                Notify.Send("Sling", $"Limit of {MaxStraps} straps reached.", 2f);
                return;
            }
            // Clearing auto-off lets OnGrabbed attach a strap to this gun again later.
            GunMemory.SetAutoOff(s.Key, false);
            Notify.Send("Sling", "Strap added to the item.", 2f);
        }

        /// <summary>
        /// Removes silently and leaves the gun's memory unchanged.
        /// </summary>
        public static void RemoveFromItem(Rigidbody rb)
        {
            Strap s = StrapOn(rb);
            if (s != null)
            {
                RemoveStrap(s);
            }
        }

        public static void RemoveFromLastHeld()
        {
            Strap s = StrapOn(BodyOf(LastGrabbed));
            if (s == null)
            {
                Notify.Send("Sling", "That item has no strap.", 2f);
                return;
            }
            // Setting auto-off stops OnGrabbed from putting the strap straight back on at the next
            // grab.
            GunMemory.SetAutoOff(s.Key, true);
            RemoveStrap(s);
            Notify.Send("Sling", "Strap removed from the item.", 2f);
        }

        public static void ResetLastHeld()
        {
            Rigidbody rb = BodyOf(LastGrabbed);
            if (rb == null)
            {
                Notify.Send("Sling", "Pick up an item first, then press this again.", 2f);
                return;
            }

            // Memory is dropped before the strap is rebuilt; useMemory false then makes the new
            // strap take automatic swivel points.
            GunMemory.Forget(GunMemory.KeyFor(rb));
            Strap s = StrapOn(rb);
            if (s != null)
            {
                RemoveStrap(s);
                // A gun without a strap only has its memory forgotten; no strap is added.
                AddStrap(rb, false, false, Vector3.zero, Vector3.zero);
            }
            Notify.Send("Sling", "Saved settings of this gun were forgotten.", 2f);
        }

        public static void PaintLastHeld()
        {
            Strap s = StrapOn(BodyOf(LastGrabbed));
            if (s == null)
            {
                Notify.Send("Sling", "That item has no strap.", 2f);
                return;
            }
            // Copies the current global look onto this strap, then stores it under the gun's key.
            s.PaintWithCurrentStyle();
            GunMemory.SaveStyle(s.Key, s.OwnLook);
            Notify.Send("Sling", "Strap painted and remembered for this gun.", 2f);
        }

        public static void PaintAll()
        {
            if (straps.Count == 0)
            {
                Notify.Send("Sling", "There are no straps to paint.", 2f);
                return;
            }
            foreach (Strap s in straps)
            {
                // Each strap is painted and remembered, so all of them keep this look even if the
                // global look changes later.
                s.PaintWithCurrentStyle();
                GunMemory.SaveStyle(s.Key, s.OwnLook);
            }
            Notify.Send("Sling", $"{straps.Count} strap(s) painted and remembered.", 2f);
        }

        public static void AdjustLengthLastHeld(float step)
        {
            Strap s = StrapOn(BodyOf(LastGrabbed));
            if (s == null)
            {
                Notify.Send("Sling", "That item has no strap.", 2f);
                return;
            }
            // The factor stays within 0.5..2.2: 2.1 plus a step of 0.2 gives 2.2.
            s.LengthFactor = Mathf.Clamp(s.LengthFactor + step, 0.5f, 2.2f);
            GunMemory.SaveLength(s.Key, s.LengthFactor);
            // RestLength is shown multiplied by 100 and rounded to whole centimetres.
            Notify.Send("Strap length", (s.RestLength() * 100f).ToString("0") + " cm (remembered for this gun)", 2f);
        }

        public static void ResetLengthLastHeld()
        {
            Strap s = StrapOn(BodyOf(LastGrabbed));
            if (s == null)
            {
                Notify.Send("Sling", "That item has no strap.", 2f);
                return;
            }
            // Storing 0 clears the remembered length, since AddStrap applies only values above
            // zero.
            GunMemory.SaveLength(s.Key, 0f);
            // SmartLength picks a factor from the swivel points; otherwise the factor returns to
            // 1.
            s.LengthFactor = SlingSettings.SmartLength.Value ? Strap.SmartFactor(s.LocalA, s.LocalB) : 1f;
            Notify.Send("Strap length", (s.RestLength() * 100f).ToString("0") + " cm (automatic)", 2f);
        }

        // ---- look slots: three looks to flip between in the palm menu --------

        private static MelonPreferences_Entry<string> SlotEntry(int slot)
        {
            // 1 and 2 map to their slots; 3 and any other value map to Slot3.
            switch (slot)
            {
                case 2: return SlingSettings.Slot2;
                case 1: return SlingSettings.Slot1;
                default: return SlingSettings.Slot3;
            }
        }

        public static void SaveSlot(int slot)
        {
            // The current global look is serialized into the slot and preferences are saved at
            // once.
            SlotEntry(slot).Value = Look.FromGlobal().Serialize();
            SlingSettings.Save();
            Notify.Send("Look slot " + slot, "Saved: " + Look.FromGlobal().Describe(), 2f);
        }

        public static void LoadSlot(int slot)
        {
            // A slot whose text does not parse counts as empty.
            if (!Look.TryParse(SlotEntry(slot).Value, out Look look))
            {
                Notify.Send("Look slot " + slot, "Empty. Save a look into it first.", 2f);
                return;
            }
            look.ApplyToGlobal();
            // Remembering the slot makes NextSlot continue from it.
            lastSlot = slot;
            Notify.Send("Look slot " + slot, "Loaded: " + look.Describe(), 2f);
        }

        private static int lastSlot;

        public static void NextSlot()
        {
            // cycle 1 → 2 → 3, skipping empty slots; only say so if all three are empty
            for (int step = 1; step <= 3; step++)
            {
                // From lastSlot 0 the steps try 1, 2, 3; from 2 they try 3, 1, 2; the current slot
                // comes last, so a single filled slot is simply reapplied.
                int slot = ((lastSlot + step - 1) % 3) + 1;
                if (Look.TryParse(SlotEntry(slot).Value, out Look look))
                {
                    look.ApplyToGlobal();
                    lastSlot = slot;
                    Notify.Send("Look " + slot + " of 3", look.Describe(), 2f);
                    return;
                }
            }
            Notify.Send("Looks", "The three look slots are empty. Set up a look, then save it with Sling > Color and look > Paint and look slots.", 4f);
        }

        // pressing the look button while holding a strap switches to the next saved look
        private static void HandleLookButton(bool right, HandState hs)
        {
            // off, or while calibrating or taping:
            int code = SlingSettings.LookButton.Value;
            // LookWas is forced true here, so a button already held when the blocking ends is not
            // taken as a new press.
            if (code <= 0 || TapeTool.Active || Calibration.Active)
            {
                hs.LookWas = true;
                return;
            }
            // Setting 1 uses the primary button and any other positive value the secondary one.
            bool now = ControllerButton.IsPressed(code == 1 ? Btn.Primary : Btn.Secondary, right);
            if (now && !hs.LookWas)
            {
                NextSlot();
                Feedback.Pulse(right, 0.2f);
            }
            hs.LookWas = now;
        }

        public static void CleanLastHeld()
        {
            Strap s = StrapOn(BodyOf(LastGrabbed));
            if (s == null)
            {
                Notify.Send("Sling", "That item has no strap.", 2f);
                return;
            }
            // Only the strap is cleaned; GunMemory is not touched here.
            s.Clean();
            Notify.Send("Sling", "The strap on this item is clean.", 2f);
        }

        public static void CleanAll()
        {
            foreach (Strap s in straps)
            {
                s.Clean();
            }
            // GunMemory is told to clean as well as the live straps.
            GunMemory.CleanAll();
            Notify.Send("Sling", "All straps are clean.", 2f);
        }

        public static void ForgetCarryLastHeld()
        {
            Rigidbody rb = BodyOf(LastGrabbed);
            if (rb == null)
            {
                Notify.Send("Sling", "Pick up an item first, then press this again.", 2f);
                return;
            }
            // Only the remembered carry is forgotten; any current strap and its wear stay as they
            // are.
            GunMemory.ForgetCarry(GunMemory.KeyFor(rb));
            Notify.Send("Sling", "Forgotten where this gun was worn.", 2f);
        }

        public static void UnpaintLastHeld()
        {
            Strap s = StrapOn(BodyOf(LastGrabbed));
            if (s == null)
            {
                // Returns with no notice when the item has no strap.
                return;
            }
            // Without its own style the strap follows the global look again.
            s.HasOwnStyle = false;
            s.OwnLook = null;
            GunMemory.ClearStyle(s.Key);
            Notify.Send("Sling", "Strap follows the global look again.", 2f);
        }

        public static void ClearAll()
        {
            // Removing from the end keeps indices of the entries not yet visited valid.
            for (int i = straps.Count - 1; i >= 0; i--)
            {
                RemoveAt(i);
            }
            // The hands are released after removal as well, so neither keeps any per-grab state.
            ReleaseHand(0);
            ReleaseHand(1);
            WearPoints.HideHints();
            Calibration.Cancel(false);
        }

        /// <summary>
        /// Unwears every worn strap but leaves them on their guns; the notice appears only if one
        /// was worn.
        /// </summary>
        public static void DetachAllFromBody()
        {
            bool any = false;
            foreach (Strap s in straps)
            {
                if (s.Worn)
                {
                    s.Unwear();
                    any = true;
                }
            }
            if (any)
            {
                Notify.Send("Sling removed", "Strap taken off the body.", 2f);
            }
        }

        /// <summary>
        /// Only records the hand and a time 4 seconds ahead; UpdateCustomSave does the save.
        /// Calling again restarts the wait.
        /// </summary>
        public static void BeginSaveCustom(bool rightHand)
        {
            customHand = rightHand ? 1 : 0;
            customAt = Time.time + 4f;
            Notify.Send("Custom spot", "Hold your " + (rightHand ? "right" : "left") + " hand where the strap should hang. Saving in 4 seconds.", 3f);
        }

        // ---- auto attach on grab ----------------------------------------------

        public static GameObject LastGrabbed;
        /// <summary>
        /// Time.time at which the pending custom spot is saved.
        /// </summary>
        private static float customAt;

        public static void OnGrabbed(GameObject grabbed)
        {
            LastGrabbed = grabbed;

            if (SlingSettings.Enabled.Value)
            {
                // Tape is restored on any grab while enabled, before the auto-attach checks.
                TapeTool.RestoreFor(BodyOf(grabbed));
            }

            // Mode 0 never attaches; mode 1 only attaches to guns whose memory says they use a
            // strap; other values attach to any item not marked auto-off.
            int mode = SlingSettings.AutoAttach.Value;
            if (mode == 0 || !SlingSettings.Enabled.Value || Calibration.Active)
            {
                return;
            }
            Rigidbody rb = BodyOf(grabbed);
            if (rb == null || StrapOn(rb) != null || straps.Count >= MaxStraps)
            {
                return;
            }
            GunMemory.Entry mem;
            GunMemory.TryGet(GunMemory.KeyFor(rb), out mem);
            if (mem != null && mem.AutoOff)
            {
                return;
            }
            if (mode == 1 && (mem == null || !mem.UsesStrap))
            {
                return;
            }
            Strap s = AddStrap(rb, true, false, Vector3.zero, Vector3.zero);
            if (s != null)
            {
                MelonLogger.Msg("[Sling] Auto-attached a strap to '" + s.Key + "'.");
            }
        }

        // ---- main tick --------------------------------------------------------

        public static void Update()
        {
            // Body frame, wear level and scene light are refreshed before anything reads them this
            // frame.
            float dt = Time.deltaTime;
            BodyFrame.Refresh(dt);
            Finishes.Wear = SlingSettings.WearLevel.Value;
            SceneLight.Update(dt);

            // Dead straps go first, backwards, so nothing later in this frame touches them.
            for (int i = straps.Count - 1; i >= 0; i--)
            {
                if (!straps[i].Alive)
                {
                    RemoveAt(i);
                }
            }

            // The custom spot save runs even when the mod is off or there are no straps.
            UpdateCustomSave();

            if (!SlingSettings.Enabled.Value)
            {
                // Switching the mod off clears straps and calibration once; afterwards the early
                // return below runs every frame.
                if (straps.Count > 0 || Calibration.Active)
                {
                    ClearAll();
                }
            }
            if (!SlingSettings.Enabled.Value || straps.Count == 0 || !BoneLib.Player.HandsExist || BoneLib.Player.Head == null)
            {
                // With nothing to do, both hands, all hints and the hover state are reset, and
                // Mounts still gets a frame with no hint hand.
                ReleaseHand(0);
                ReleaseHand(1);
                WearPoints.HideHints();
                HideGrabHints();
                hadNear = false;
                Mounts.Update(dt, false, Vector3.zero, -1);
                return;
            }

            Rigidbody leftBody = HeldBody(BoneLib.Player.LeftHand);
            Rigidbody rightBody = HeldBody(BoneLib.Player.RightHand);

            Hand leftH = BoneLib.Player.LeftHand;
            Hand rightH = BoneLib.Player.RightHand;
            Vector3 leftP = leftH != null ? leftH.transform.position : Vector3.zero;
            Vector3 rightP = rightH != null ? rightH.transform.position : Vector3.zero;
            foreach (Strap s in straps)
            {
                // A strap whose gun is in either hand is marked, so marks and quick draw skip its
                // swivels.
                s.SuppressPull = s.Body == leftBody || s.Body == rightBody;
                // Each strap learns where the palms are; a missing hand is passed as not present.
                s.SetPalms(leftH != null, leftP, rightH != null, rightP);
            }

            // Reset before the hand loop, which sets it when either hand shows the swap dot.
            swapSeen = false;
            for (int side = 0; side < 2; side++)
            {
                UpdateHand(side);
            }
            if (!swapSeen && swapDot != null)
            {
                swapDot.Hide();
            }
            // Quick draw runs after both hands are updated, so a hand that grabbed a strap this
            // frame does not draw.
            for (int side = 0; side < 2; side++)
            {
                QuickDraw(side);
            }
            // Hints and marks come last, reading the hand states as they ended this frame.
            UpdateHints();
            UpdateStrapMarks();
        }

        /// <summary>
        /// Does nothing while disabled; otherwise refreshes the body frame with the physics step,
        /// then steps every strap and the fitting room.
        /// </summary>
        public static void FixedStep(float dt)
        {
            if (!SlingSettings.Enabled.Value)
            {
                return;
            }
            BodyFrame.Refresh(dt);
            foreach (Strap s in straps)
            {
                s.FixedStep(dt);
            }
            FittingRoom.FixedStep(dt);
        }

        /// <summary>
        /// No enabled check here; with the mod off ClearAll has already emptied the list.
        /// </summary>
        public static void Render()
        {
            foreach (Strap s in straps)
            {
                s.Render();
            }
            FittingRoom.Render();
        }

        private static void UpdateCustomSave()
        {
            // Waits until a save is pending and its time has come.
            if (customHand < 0 || Time.time < customAt)
            {
                return;
            }
            Hand h = customHand == 1 ? BoneLib.Player.RightHand : BoneLib.Player.LeftHand;
            // The pending save is cleared first, so it happens once even if the hand is missing
            // and nothing is saved.
            customHand = -1;
            if (h != null)
            {
                WearPoints.SaveCustom(h.transform.position);
            }
        }

        // Shows the spots a held strap can hang on, from the hand that holds it: any spot while
        // the strap is not worn, or a second spot (not the first one) while it is worn on one.
        private static void UpdateHints()
        {
            Vector3 hintHand = Vector3.zero;
            bool have = false;
            int hintSide = 0;
            int exclude = -1;
            int hintMask = 0;
            // Hands are tried left then right; the first one holding a strap that may hang
            // somewhere decides the hints.
            for (int side = 0; side < 2; side++)
            {
                HandState hs = hands[side];
                Strap s = hs.Strap;
                if (s == null)
                {
                    continue;
                }
                // A second spot needs the two-point setting, no second pin yet, and a grab that is
                // not a pull to take the strap off.
                bool firstSpot = !s.Worn;                                     // first spot
                bool secondSpot = s.Worn && SlingSettings.TwoPoint.Value      // two points
                    && !s.HasPin1 && !hs.Yank;                                // ready for the 2nd
                if (!firstSpot && !secondSpot)
                {
                    continue;
                }
                Hand h = side == 1 ? BoneLib.Player.RightHand : BoneLib.Player.LeftHand;
                if (h == null)
                {
                    continue;
                }
                hintHand = h.transform.position;
                have = true;
                hintSide = side;
                // While picking a second spot, the first spot's slot is excluded so it is not
                // offered again.
                exclude = secondSpot ? (int)s.Slot : -1;
                hintMask = CarryChoice.MaskFor(s);            // what you've asked to see
                break;
            }
            WearPoints.PreferMask = hintMask;

            // hover tick: a tap as you reach a spot, so you know without looking
            if (have && SlingSettings.HoverTick.Value
                && WearPoints.TryNearest(hintHand, SlingSettings.WearRadius.Value, out WearSlot nearSlot, out _, exclude))
            {
                // A pulse only when arriving at a spot or moving to a different one; staying on
                // the same spot keeps hadNear set and stays quiet.
                if (!hadNear || nearSlot != lastNear)
                {
                    Feedback.Pulse(hintSide == 1, 0.15f);
                }
                hadNear = true;
                lastNear = nearSlot;
            }
            else
            {
                hadNear = false;
            }

            // Mounts get the same hand and exclusion; WearPoints' first argument is false while
            // Mounts.Active.
            Mounts.Update(Time.deltaTime, have, hintHand, exclude);
            WearPoints.UpdateHints(have && !Mounts.Active, hintHand, have, exclude);
        }

        private static void UpdateHand(int side)
        {
            bool right = side == 1;
            // A missing hand loses any strap it held.
            Hand h = right ? BoneLib.Player.RightHand : BoneLib.Player.LeftHand;
            if (h == null)
            {
                ReleaseHand(side);
                return;
            }

            HandState hs = hands[side];
            Vector3 handPos = h.transform.position;
            bool gripIsDown = ControllerButton.IsPressed(Btn.Grip, right);
            // The grab hint may show only for a hand that is open, free of straps and objects, and
            // not calibrating or taping.
            UpdateGrabHint(side, handPos,
                !gripIsDown && hs.Strap == null && HeldObject(h) == null && !Calibration.Active && !TapeTool.Active);

            // Letting go of the grip ends any block and drops the strap.
            if (!gripIsDown)
            {
                hs.BlockUntilRelease = false;
                if (hs.Strap != null)
                {
                    ReleaseHand(side);
                }
                return;
            }

            if (hs.Strap == null)
            {
                // A blocked hand or one holding an object cannot grab a strap.
                if (hs.BlockUntilRelease || HeldObject(h) != null)
                {
                    return;
                }
                if (QuickDrawTarget(side, out _) != null)
                {
                    return;   // the strap you'd draw is the nearest thing — draw, don't grab
                }
                TryGrab(side, handPos);
                return;
            }

            Strap s = hs.Strap;
            // The strap is dropped beyond three times the length setting, never less than 1.5: a
            // setting of 1.2 gives 3.6, and 0.3 gives 1.5.
            float tooFar = Mathf.Max(0.5f, SlingSettings.StrapLength.Value) * 3f;
            if (HeldObject(h) != null || Vector3.Distance(handPos, s.Body.position) > tooFar)
            {
                ReleaseHand(side);
                return;
            }

            // The strap gets this hand's position and gripped index every frame it is held.
            s.HandPos[side] = handPos;
            s.HandIdx[side] = hs.Idx;

            // Adjusting lasts while the trigger stays down; releasing it saves and reports the new
            // length.
            if (hs.Adjust)
            {
                if (ControllerButton.IsPressed(Btn.Trigger, right))
                {
                    AdjustByHand(side, hs, s, handPos);
                }
                else
                {
                    FinishAdjust(hs);
                }
            }

            HandleLookButton(right, hs);

            // A true result means the strap was moved on a fresh trigger press; the old strap is
            // then gone, so wear handling must not run with it.
            if (HandleSwap(side, hs, s, handPos))
            {
                return;
            }

            HandleWear(side, hs, s, handPos);
        }

        /// <summary>
        /// Picks the nearest strap point within GrabRadius over all straps and makes this hand hold
        /// it.
        /// </summary>
        private static void TryGrab(int side, Vector3 pos)
        {
            Strap best = null;
            int bestIdx = -1;
            // The search radius shrinks to each hit, so a later strap must be closer to win.
            float bestDist = SlingSettings.GrabRadius.Value;
            foreach (Strap s in straps)
            {
                // NearestPoint is given the index the other hand holds on that strap.
                int other = s.HandIdx[1 - side];
                int i = s.NearestPoint(pos, bestDist, other, out float dist);
                if (i >= 0)
                {
                    best = s;
                    bestIdx = i;
                    bestDist = dist;
                }
            }
            if (best == null)
            {
                return;
            }

            HandState hs = hands[side];
            hs.Strap = best;
            hs.Idx = bestIdx;
            // A grab near a wear pin starts a pull that can take the strap off; the pin position
            // itself is not needed here.
            hs.Yank = best.TryGetWearPinNear(bestIdx, out _);
            hs.Told = false;
            hs.Armed = false;
            hs.TrigWas = true;   // don't count a trigger that was already down as a new press
            hs.LookWas = true;   // same for the look button
            hs.Adjusted = false;
            hs.TickAcc = 0f;
            hs.LastPos = pos;
            // Adjusting starts only with HandLength on, a grab that is not a pull, a strap not
            // worn, the trigger already held, and the adjuster within 0.09 of the hand.
            hs.Adjust = SlingSettings.HandLength.Value && !hs.Yank && !best.Worn
                && ControllerButton.IsPressed(Btn.Trigger, side == 1)
                && best.TryGetAdjuster(out Vector3 adjPos)
                && Vector3.Distance(pos, adjPos) <= 0.09f;
            if (hs.Adjust)
            {
                Feedback.Pulse(side == 1, 0.25f);
            }
            // The strap is told at once which point this hand holds.
            best.HandIdx[side] = bestIdx;
            best.HandPos[side] = pos;
        }

        // Moving the hand away from the gun lets the strap out, moving it in takes it up.
        private static void AdjustByHand(int side, HandState hs, Strap strap, Vector3 pos)
        {
            // Distance is measured from the gun's centre of mass, so the radial direction is
            // outward from it.
            Vector3 outward = pos - strap.Body.worldCenterOfMass;
            float dist = outward.magnitude;
            Vector3 prev = hs.LastPos;
            hs.LastPos = pos;
            // Closer than 0.05 the outward direction is too unreliable to use; LastPos is still
            // updated.
            if (dist < 0.05f)
            {
                return;
            }

            float moved = Vector3.Dot(pos - prev, outward / dist);   // + away / − in
            if (Mathf.Abs(moved) > 0.2f)
            {
                return;                                              // a jump, not a movement
            }

            // With RestLength 0.9 at factor 1.5, perUnit is 0.6, so moving 0.03 outward adds 0.05
            // to the factor; perUnit under 0.2 is treated as 0.2.
            float perUnit = strap.RestLength() / Mathf.Max(0.1f, strap.LengthFactor);  // metres of length per 1.0 factor
            strap.LengthFactor = Mathf.Clamp(strap.LengthFactor + moved / Mathf.Max(0.2f, perUnit), 0.5f, 2.2f);
            hs.Adjusted = true;

            // a tick every 2 cm of travel, not per frame
            hs.TickAcc += Mathf.Abs(moved);
            // The accumulator is reset at each tick, so a tick fires after each further 0.02 of
            // travel.
            if (hs.TickAcc > 0.02f)
            {
                hs.TickAcc = 0f;
                Feedback.Pulse(side == 1, 0.12f);
            }
        }

        // How close the hand holding a strap has to be to the item in the other hand to move the strap onto it.
        private const float SwapReach = 0.12f;

        /// <summary>
        /// Searches for the nearest strap point within GrabRadius, widened to HintRange when
        /// StrapHints is on, and shows one dot for it.
        /// </summary>
        private static void UpdateGrabHint(int side, Vector3 handPos, bool allowed)
        {
            Strap best = null;
            int bestIdx = -1;
            float grabRadius = SlingSettings.GrabRadius.Value;
            float reach = SlingSettings.StrapHints.Value ? Mathf.Max(grabRadius, HintRange) : grabRadius;
            if (allowed && SlingSettings.GrabHint.Value)
            {
                foreach (Strap s in straps)
                {
                    int other = s.HandIdx[1 - side];
                    int i = s.NearestPoint(handPos, reach, other, out float dist);
                    if (i >= 0)
                    {
                        best = s;
                        bestIdx = i;
                        // reach shrinks to each hit, so after the loop it holds the best distance.
                        reach = dist;
                    }
                }
            }

            if (best == null)
            {
                if (grabDots[side] != null)
                {
                    grabDots[side].Hide();
                }
                return;
            }

            if (grabDots[side] == null)
            {
                grabDots[side] = new Dot("SlingGrabHint" + side);
            }
            // With GrabRadius 0.1 and HintRange 0.4, a point 0.08 away gets the big white dot and
            // one 0.25 away the small blue one.
            bool inReach = reach <= grabRadius;
            grabDots[side].Show(Visuals.Lift(best.PointPos(bestIdx), 0.012f), inReach ? 0.016f : 0.009f,
                inReach ? new Color(1f, 1f, 1f) : new Color(0.55f, 0.75f, 1f));
        }

        /// <summary>
        /// Hides both grab dots, the swap dot and all strap marks.
        /// </summary>
        private static void HideGrabHints()
        {
            for (int side = 0; side < grabDots.Length; side++)
            {
                if (grabDots[side] != null)
                {
                    grabDots[side].Hide();
                }
            }
            if (swapDot != null)
            {
                swapDot.Hide();
            }
            HideMarks();
        }

        // Colour legend (shown once, in the tip):
        //   green  — where the strap is fixed to the gun (the two swivels)
        //   yellow — the length adjuster on the loop
        //   orange — the clip on your body (pull it to take the strap off)
        private static void HideMarks()
        {
            // Every mark dot that has been created is hidden.
            for (int i = 0; i < markDots.Length; i++)
            {
                if (markDots[i] != null)
                {
                    markDots[i].Hide();
                }
            }
        }

        /// <summary>
        /// Hides mark i when on is false; otherwise creates its dot if needed and shows it lifted
        /// slightly off the strap.
        /// </summary>
        private static void ShowMark(int i, bool on, Vector3 pos, float size, Color color)
        {
            if (!on)
            {
                if (markDots[i] != null)
                {
                    markDots[i].Hide();
                }
                return;
            }
            if (markDots[i] == null)
            {
                markDots[i] = new Dot("SlingMark" + i);
            }
            markDots[i].Show(Visuals.Lift(pos, 0.01f), size, color);
        }

        /// <summary>
        /// Picks one strap to mark, the one nearest either hand within HintRange, and shows its
        /// swivels, adjuster and body clips.
        /// </summary>
        private static void UpdateStrapMarks()
        {
            Strap best = null;
            // marks are for reaching the strap by hand, so take it from the hand that's
            // close, not a blend of both controllers
            float bestDist = HintRange;

            if (SlingSettings.StrapHints.Value && !Calibration.Active && !TapeTool.Active)
            {
                for (int side = 0; side < 2; side++)
                {
                    Hand h = side == 1 ? BoneLib.Player.RightHand : BoneLib.Player.LeftHand;
                    // A hand that holds an object but no strap is skipped.
                    if (h == null || (hands[side].Strap == null && HeldObject(h) != null))
                    {
                        continue;
                    }
                    Vector3 handPos = h.transform.position;
                    foreach (Strap s in straps)
                    {
                        float dist = 0f;
                        // The strap a hand holds skips the search and keeps dist 0, so it always
                        // wins with full fade.
                        if (hands[side].Strap != s && s.NearestPoint(handPos, bestDist, -1, out dist) < 0)
                        {
                            continue;
                        }
                        if (dist <= bestDist)
                        {
                            best = s;
                            bestDist = dist;
                        }
                    }
                }
            }

            // Distance 0 gives fade 1, 0.3 gives 0.4, and 0.39 gives 0.04, which hides the marks.
            float fade = Mathf.Clamp01((HintRange - bestDist) / 0.25f);
            if (best == null || fade < 0.05f)
            {
                HideMarks();
                return;
            }

            if (!tipMarks)
            {
                tipMarks = true;
                Notify.Send("Marks on the strap", "Green: where the strap is fixed to the gun. Yellow: length adjuster (grip + trigger). Orange: the clip on your body (pull it away to take the strap off).", 7f);
            }

            // Marks shrink as the hand draws away: fade 1 gives 0.016 and fade 0.4 gives about
            // 0.010.
            float big = 0.016f * Mathf.Lerp(HintRange, 1f, fade);
            bool parked = best.SuppressPull;         // gun in a hand: no swivel marks
            best.GetSwivels(out Vector3 wA, out Vector3 wB);

            Vector3 adjusterPos = Vector3.zero;
            // The adjuster mark follows the same conditions as starting adjustment in TryGrab:
            // HandLength on and the strap not worn.
            bool haveAdjuster = SlingSettings.HandLength.Value && !best.Worn && best.TryGetAdjuster(out adjusterPos);
            Vector3 pin0 = Vector3.zero, pin1 = Vector3.zero;
            bool havePin0 = best.TryGetPinPoint(0, out pin0);
            bool havePin1 = best.TryGetPinPoint(1, out pin1);

            Color green = new Color(0.35f, 1f, 0.45f);
            // Indices follow markDots: 0 and 1 for the swivels, 2 for the adjuster, 3 and 4 for
            // the clips.
            ShowMark(0, !parked, wA, big, green);
            ShowMark(1, !parked, wB, big, green);
            ShowMark(2, haveAdjuster, adjusterPos, big, new Color(1f, 0.9f, 0.3f));
            // orange: the clips on your body
            ShowMark(3, havePin0, pin0, big, new Color(1f, 0.5f, 0.2f));
            ShowMark(4, havePin1, pin1, big, new Color(1f, 0.5f, 0.2f));
        }

        // Squeeze the trigger while the held strap is near the item in the other hand: it moves
        // the strap onto that item, keeping where it's worn.
        private static bool HandleSwap(int side, HandState hs, Strap strap, Vector3 handPos)
        {
            // Trigger edge detection is updated before any early return, so it stays in step while
            // swapping is blocked.
            bool right = side == 1;
            bool trig = ControllerButton.IsPressed(Btn.Trigger, right);
            bool pressed = trig && !hs.TrigWas;
            hs.TrigWas = trig;

            if (!SlingSettings.SwapByHand.Value || hs.Adjust || Calibration.Active || TapeTool.Active)
            {
                return false;
            }
            Rigidbody other = HeldBody(right ? BoneLib.Player.LeftHand : BoneLib.Player.RightHand);
            // The other hand must hold a different body that has no strap of its own.
            if (other == null || other == strap.Body || StrapOn(other) != null)
            {
                return false;
            }
            // The nearest point on the other item's bounds decides the reach and places the dot.
            Vector3 onOther = other.ClosestPointOnBounds(handPos);
            if (Vector3.Distance(onOther, handPos) > SwapReach)
            {
                return false;
            }

            swapSeen = true;
            if (swapDot == null)
            {
                swapDot = new Dot("SlingSwapHint");
            }
            // The dot shows whenever the hand is in reach; the move itself needs a fresh trigger
            // press.
            swapDot.Show(Visuals.Lift(onOther, 0.01f), 0.024f, new Color(0.3f, 0.9f, 1f));
            if (!tipSwap)
            {
                tipSwap = true;
                Notify.Send("Move the strap", "Squeeze the trigger to hang the strap on the item in your other hand.", 4f);
            }
            // Returns true exactly when the trigger was newly pressed, since SwapStrap always
            // returns true.
            return pressed && SwapStrap(side, hs, strap, other);
        }

        private static bool SwapStrap(int side, HandState hs, Strap from, Rigidbody to)
        {
            // Wear state is read before RemoveStrap destroys the old strap.
            bool right = side == 1;
            bool wasWorn = from.Worn;
            WearSlot slot = from.Slot;
            bool cross = from.Cross;
            bool haveSecond = from.Second;
            WearSlot slot2 = from.Slot2;
            // the strap points that sat on the body spots, so the new strap hangs the same way
            int keepIdx = wasWorn ? from.WearIdx0 : hs.Idx;
            int keepIdx2 = from.WearIdx1;
            string oldKey = from.Key;

            // Removing the old strap also releases this hand and frees a place toward MaxStraps.
            RemoveStrap(from);

            // Blocks a new grab until the grip is let go, because the hand was just released.
            hs.BlockUntilRelease = true;
            Strap fresh = AddStrap(to, true, false, Vector3.zero, Vector3.zero);
            if (fresh == null)
            {
                Notify.Send("Sling", "The strap could not be put on that item.", 2f);
                // Returns true here too, since the old strap is already gone.
                return true;
            }
            GunMemory.SetAutoOff(fresh.Key, false);

            if (wasWorn)
            {
                // The new strap is hung on the same spot, with the same cross setting and strap
                // point, then on the second spot if there was one.
                fresh.Wear(slot, keepIdx, cross, right);
                if (haveSecond)
                {
                    fresh.WearSecond(slot2, keepIdx2, right, out _);
                }
                CarryChoice.Remember(fresh);
            }

            Feedback.Pulse(right, 0.6f);
            Feedback.Latch(to.worldCenterOfMass);
            Notify.Send("Strap moved",
                oldKey + " -> " + fresh.Key + (wasWorn ? ", still on " + WearPoints.NameOf(slot) : ""), 3f);
            return true;
        }

        // Auto second point: the second spot remembered for this gun, or else the other shoulder.
        private static void TryAutoSecond(Strap strap, bool right)
        {
            // Only for a worn, non-cross strap that has no second point yet.
            if (strap == null || !strap.Worn || strap.Cross || strap.Second)
            {
                return;
            }
            // A remembered second spot wins; otherwise, with AutoSecond on and the strap on a
            // shoulder, the other shoulder is used.
            if (!CarryChoice.SecondFor(strap, out WearSlot second))
            {
                if (!SlingSettings.AutoSecond.Value || !WearPoints.IsShoulder(strap.Slot))
                {
                    return;
                }
                second = strap.Slot == WearSlot.RightShoulder ? WearSlot.LeftShoulder : WearSlot.RightShoulder;
            }
            // The second spot must differ from the first and be enabled.
            if (second == strap.Slot || !WearPoints.Spots[(int)second].Enabled.Value)
            {
                return;
            }
            int n = strap.N;
            int idx0 = strap.WearIdx0;
            // With n = 20, a first point at 3 gives 13 (capped at 18) and at 15 gives 5 (at least
            // 1): about half the strap away and never an end point.
            int secondIdx = idx0 < n / 2 ? Mathf.Min(n - 2, idx0 + n / 2) : Mathf.Max(1, idx0 - n / 2);
            if (strap.WearSecond(second, secondIdx, right, out _))
            {
                Notify.Send(WearPoints.IsShoulder(strap.Slot) && WearPoints.IsShoulder(second) ? "Both shoulders" : "Two points",
                    "The strap hangs on " + WearPoints.NameOf(strap.Slot) + " and " + WearPoints.NameOf(second) + ".", 3f);
            }
        }

        /// <summary>
        /// Three cases for a held strap: hang it when not worn, take it off during a pull, or else
        /// try a second spot.
        /// </summary>
        private static void HandleWear(int side, HandState hs, Strap strap, Vector3 handPos)
        {
            bool right = side == 1;

            if (!strap.Worn)
            {
                WearPoints.PreferMask = CarryChoice.MaskFor(strap);   // where you asked to carry it
                // Hangs the strap on the nearest preferred spot within WearRadius using the
                // gripped point.
                if (WearPoints.TryNearest(handPos, SlingSettings.WearRadius.Value, out WearSlot slot, out _, -1))
                {
                    strap.Wear(slot, hs.Idx, CarryChoice.CrossFor(strap, slot), right);
                    // The hand lets go and is blocked until the grip is released, so the same
                    // press cannot grab the strap again.
                    ReleaseHand(side);
                    hs.BlockUntilRelease = true;
                    string onWhere = WearPoints.NameOf(slot) + (strap.Cross ? " (cross-body)" : "");
                    Notify.Send("Sling attached", onWhere, 2f);
                    TryAutoSecond(strap, right);
                    CarryChoice.Remember(strap);
                    Feedback.Pulse(right, 0.3f);
                }
                return;
            }

            if (hs.Yank)
            {
                // A pull needs a pin near the gripped point; with none it turns back into a normal
                // grip.
                int pin = strap.PinNear(hs.Idx, out Vector3 pinPos);
                if (pin < 0)
                {
                    hs.Yank = false;
                    return;
                }

                // The detach distance is always at least 0.05 beyond WearRadius: detach 0.2 with
                // radius 0.25 gives 0.3.
                float off = Mathf.Max(SlingSettings.DetachDistance.Value, SlingSettings.WearRadius.Value + 0.05f);
                if (Vector3.Distance(handPos, pinPos) > off)
                {
                    // Pulling the second pin of a two-point strap removes only that point; any
                    // other pull takes the whole strap off.
                    if (pin == 1 && strap.Second)
                    {
                        strap.UnwearSecond();
                        CarryChoice.Remember(strap);
                        Notify.Send("Second point removed", "The strap still hangs on " + WearPoints.NameOf(strap.Slot) + ".", 2f);
                    }
                    else
                    {
                        strap.Unwear();
                        Notify.Send("Sling removed", "Strap taken off the body.", 2f);
                    }
                    hs.Yank = false;   // this pull is done; back to normal follow mode
                    Feedback.Pulse(right);
                    Feedback.Sound(handPos, false);
                }
                return;
            }

            if (SlingSettings.TwoPoint.Value && !strap.HasPin1)
            {
                TrySecondPoint(side, hs, strap, handPos);
            }
        }

        /// <summary>
        /// Looks for a spot other than the first within WearRadius and attaches the second point
        /// there once armed.
        /// </summary>
        private static void TrySecondPoint(int side, HandState hs, Strap strap, Vector3 handPos)
        {
            WearPoints.PreferMask = CarryChoice.MaskFor(strap);
            if (!WearPoints.TryNearest(handPos, SlingSettings.WearRadius.Value, out WearSlot slot, out _, (int)strap.Slot))
            {
                // Out of range of every spot: arm the hand and allow the error notice again.
                hs.Told = false;
                hs.Armed = true;
                return;
            }

            // In range but not yet armed: the hand started on a spot, so nothing attaches.
            if (!hs.Armed)
            {
                return;
            }

            bool right = side == 1;
            if (strap.WearSecond(slot, hs.Idx, right, out string error))
            {
                // On success the hand lets go and is blocked, as when hanging the first point.
                ReleaseHand(side);
                hs.BlockUntilRelease = true;
                Notify.Send("Second point attached", WearPoints.NameOf(strap.Slot) + " + " + WearPoints.NameOf(slot), 2f);
                CarryChoice.Remember(strap);                // same gun next time: same two spots
                Feedback.Pulse(right, 0.3f);
            }
            else if (!hs.Told)
            {
                // A failed attempt shows its error once until the hand leaves range.
                hs.Told = true;
                Notify.Send("Sling", error, 3f);
            }
        }

        // A worn strap near an empty hand is drawn toward that hand while the trigger is squeezed.
        private static void QuickDraw(int side)
        {
            // A hand already gripping a strap never draws another one.
            if (hands[side].Strap != null)
            {
                return;   // a hand holding a strap doesn't draw one
            }
            Strap near = QuickDrawTarget(side, out Vector3 handPos);
            if (near != null)
            {
                near.DrawToward(handPos);
            }
        }

        // The worn strap whose clip is nearest the empty hand, within the draw radius, while the
        // trigger is squeezed; null otherwise.
        private static Strap QuickDrawTarget(int side, out Vector3 handPos)
        {
            handPos = Vector3.zero;
            // Needs QuickDraw on and a valid body frame, and is off while taping or calibrating.
            if (!SlingSettings.QuickDraw.Value || !BodyFrame.Valid || TapeTool.Active || Calibration.Active)
            {
                return null;
            }
            bool right = side == 1;
            Hand h = right ? BoneLib.Player.RightHand : BoneLib.Player.LeftHand;
            // A hand holding an object does not draw.
            if (h == null || HeldObject(h) != null)
            {
                return null;
            }
            handPos = h.transform.position;

            float radius = SlingSettings.QuickDrawRadius.Value;
            Strap best = null;
            float bestD = float.MaxValue;
            foreach (Strap s in straps)
            {
                // Skips straps not worn and straps whose gun is in a hand.
                if (!s.Worn || s.SuppressPull)
                {
                    continue;     // gun in a hand: not drawn
                }
                // The distance is to the nearer of the strap's pin anchors, the second counting
                // only when it exists.
                float d = Vector3.Distance(handPos, s.PinAnchor(0));
                if (s.HasPin1)
                {
                    d = Mathf.Min(d, Vector3.Distance(handPos, s.PinAnchor(1)));
                }
                if (d <= radius && d < bestD)
                {
                    bestD = d;
                    best = s;
                }
            }
            // The trigger is checked last: in range without the trigger gives null, though handPos
            // is already set.
            if (best == null || !ControllerButton.IsPressed(Btn.Trigger, right))
            {
                return null;
            }
            return best;
        }

        // Saves and reports the length once, when adjusting ends.
        private static void FinishAdjust(HandState hs)
        {
            // Saves only when adjusting actually changed the length and the strap is still held.
            if (hs.Adjust && hs.Adjusted && hs.Strap != null)
            {
                GunMemory.SaveLength(hs.Strap.Key, hs.Strap.LengthFactor);
                Notify.Send("Strap length", (hs.Strap.RestLength() * 100f).ToString("0") + " cm (remembered for this gun)", 2f);
            }
            hs.Adjust = false;
            hs.Adjusted = false;
        }

        private static void ReleaseHand(int side)
        {
            HandState hs = hands[side];
            // FinishAdjust must run while hs.Strap is still set, because it needs the strap's key
            // and length.
            FinishAdjust(hs);             // letting go saves an adjusted length
            if (hs.Strap != null)
            {
                // The strap forgets this hand's point, so the other hand's searches no longer pass
                // it.
                hs.Strap.HandIdx[side] = -1;
            }
            hs.Strap = null;
            hs.Idx = -1;
            hs.Yank = false;
            hs.Told = false;
            hs.Armed = false;
            // BlockUntilRelease and LookWas are left as they are, so callers that block after
            // releasing keep the block.
            hs.TrigWas = false;
        }

        /// <summary>
        /// Does nothing for a strap not in the list.
        /// </summary>
        private static void RemoveStrap(Strap s)
        {
            int i = straps.IndexOf(s);
            if (i >= 0)
            {
                RemoveAt(i);
            }
        }

        private static void RemoveAt(int index)
        {
            // Any hand holding this strap is released before it is destroyed, so no hand keeps a
            // destroyed strap.
            Strap s = straps[index];
            for (int side = 0; side < 2; side++)
            {
                if (ReferenceEquals(hands[side].Strap, s))
                {
                    ReleaseHand(side);
                }
            }
            s.Destroy();
            straps.RemoveAt(index);
        }
    }
}
