/*
 * Runs a fixed list of checks against the running game and the mod's own builders, and returns a
 * plain-text report with a pass and fail count. Each check is a lambda handed to Try, which turns
 * a false result or a thrown exception into one FAIL line in a shared Tally, so one broken part
 * never hides the rest. Checks that build meshes, models, materials, files or GameObjects destroy
 * or delete what they made, and any global setting they change (Finishes.Wear) is put back in a
 * finally block. Run calls Build, then logs the report, writes it to selftest.txt and shows a
 * short notice.
 */
using System;
using System.IO;
using System.Text;
using BoneLib;
using MelonLoader;
using UnityEngine;

// The "Check everything" button. Builds something of each kind (meshes, a material, the pictures)
// off screen, checks the buttons and reports, so a bad game update shows up as one failed line
// rather than a missing button on two hands.
namespace SlingMod
{
    internal static class SelfTest
    {
        /// <summary>
        /// Gathers the report text and the two counters; every check adds exactly one OK or FAIL
        /// line through Check, while Info lines add detail without being counted.
        /// </summary>
        private sealed class Tally
        {
            public readonly StringBuilder Sb = new StringBuilder();
            public int Ok;
            public int Bad;

            public void Check(string name, bool good, string ifBad)
            {
                if (good) { Ok++; Sb.AppendLine("  OK    " + name); }
                else { Bad++; Sb.AppendLine("  FAIL  " + name + " -> " + ifBad); }
            }

            public void Info(string text)
            {
                Sb.AppendLine("        " + text);
            }
        }

        // One risky block per line: a single failure must not skip the rest of the report.
        private static void Try(Tally t, string name, Func<bool> test, string ifBad)
        {
            bool good;
            // A throw counts as a failure with the exception's type and message in place of ifBad;
            // the early return keeps Check from being called a second time for the same line.
            try { good = test(); }
            catch (Exception e) { t.Check(name, false, "it threw " + e.GetType().Name + ": " + e.Message); return; }
            t.Check(name, good, ifBad);
        }
        /// <summary>
        /// Player and controller checks come first because many later ones only pass inside a
        /// level. The ifBad strings are built when Try is called, so counters such as
        /// GunMemory.BadLines are read at that moment. Lambdas may also write Info lines into t
        /// before returning false, which puts their detail above the FAIL line.
        /// </summary>
        public static string Build(out int ok, out int bad)
        {
            var t = new Tally();
            t.Sb.AppendLine("Sling 0.18.0 self-test, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Try(t, "Head found", () => Player.Head != null,
                "wear spots and light need the head; try again once you are in a level");
            Try(t, "Both hands found", () => Player.LeftHand != null && Player.RightHand != null,
                "grabbing and the laser need the hands; try again once you are in a level");
            Try(t, "Controllers found", () => Player.ControllersExist,
                "buttons cannot be read before the controllers exist");
            Try(t, "Body frame valid", () => BodyFrame.Valid,
                "the wear spots follow the head; this is false outside a level");
            Try(t, "Buttons readable", () => ControllerButton.BrokenCount() == 0,
                "a button could not be read; see the log lines about the controller type");
            // Printed whatever the button check found, so the report always shows how each button
            // was read.
            t.Info(ControllerButton.DescribeAll());
            Try(t, "Controller buzz available", () => Feedback.HapticsOk,
                "the buzz was found to be unavailable; the rest works without it");
            Try(t, "Sounds available", () => Feedback.SoundsOk,
                "the sounds failed and were turned off; the rest works without them");

            // Passes only when there is one name per finish and Get returns both a strap and a gun
            // finish for every index.
            Try(t, "Metal finishes (12)", () =>
            {
                if (Finishes.Names.Length != Finishes.Count) return false;
                for (int i = 0; i < Finishes.Count; i++)
                {
                    Finishes.Get(i, out var strap, out var gun);
                    if (strap == null || gun == null) return false;
                }
                return true;
            }, "a table of finishes is shorter than the list of names");

            Try(t, "Strap pictures (11)", () =>
            {
                for (int i = 0; i < Textures.Count; i++)
                {
                    if (i != 1 && Textures.Get(i) == null) return false;   // 1 = Plain: no picture
                }
                return true;
            }, "a picture of the strap could not be made");
            Try(t, "Tape patterns (" + TapePatterns.Count + ")", () =>
            {
                for (int i = 0; i < TapePatterns.Count; i++)
                {
                    if (Textures.TapePattern(i) == null) return false;
                    // Written as a negated "greater than zero" so that NaN, which compares false
                    // both ways, also fails.
                    if (!(TapePatterns.Repeat(i, 0.04f) > 0f)) return false;
                }
                return true;
            }, "a pattern of the tape could not be made");
            // The loop starts at shape 1, which is why the label shows Length - 1. Each shape must
            // give at least 8 vertices, none NaN and none more than 0.2 m from the origin.
            Try(t, "Charm shapes (" + (StrapKinds.CharmNames.Length - 1) + ")", () =>
            {
                for (int shape = 1; shape < StrapKinds.CharmNames.Length; shape++)
                {
                    var data = new MeshData();
                    Parts.Charm(data, shape);
                    if (data.V.Count < 8) return false;
                    for (int i = 0; i < data.V.Count; i++)
                    {
                        var p = data.V[i];
                        if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)) return false;
                        if (p.magnitude > 0.2f) return false;   // a charm is small, near its hook
                    }
                }
                return true;
            }, "a charm could not be built, or has a point far away from its hook");
            // The label subtracts two because index 0 is never tested and index 9 is skipped
            // below.
            Try(t, "Patches (" + (TextArt.PatchNames.Length - 2) + ")", () =>
            {
                for (int kind = 1; kind < TextArt.PatchNames.Length; kind++)
                {
                    if (kind == 9) continue;   // text comes from what the player wrote
                    if (TextArt.Patch(kind, "TEST") == null) return false;
                }
                return true;
            }, "a patch could not be drawn");
            Try(t, "Tape colors (" + TapePresets.Names.Length + ")",
                () => TapePresets.Names.Length == TapePresets.Colors.Length,
                "the names and the colors of the tape do not match");

            // Fourteen points in a vertical line, 5 cm apart, stand in for a strap hanging
            // straight down; every model kind except 1 is built on them and checked for non-finite
            // points.
            Try(t, "Strap models (14)", () =>
            {
                if (StrapKinds.Names.Length != StrapKinds.Count) return false;
                var pts = new Vector3[14];
                for (int p = 0; p < pts.Length; p++) pts[p] = new Vector3(0f, -p * 0.05f, 0f);
                var look = new Look();
                // Finishes.Wear is global; it is restored after every model in the finally block
                // below, and the test model is destroyed there even when Update throws.
                int saved = Finishes.Wear;
                for (int k = 0; k < StrapKinds.Count; k++)
                {
                    if (k == 1) continue;   // index 1 is not in use
                    StrapModel m = null;
                    try
                    {
                        m = new StrapModel(pts.Length, k);
                        look.Model = k;
                        m.Update(pts, Vector3.right, Vector3.up, look, look.Color, Textures.Get(0), 0.03f, true, 1f);
                        // The Info line names the model before returning false, so the FAIL line
                        // that Try adds has the detail just above it.
                        if (!m.AllFinite()) { t.Info("model " + k + " (" + StrapKinds.Names[k] + ") has a point that is not a number"); return false; }
                    }
                    catch (Exception fail)
                    {
                        t.Info("model " + k + " (" + StrapKinds.Names[k] + ") threw " + fail.GetType().Name + ": " + fail.Message);
                        return false;
                    }
                    finally { Finishes.Wear = saved; if (m != null) m.Destroy(); }
                }
                return true;
            }, "a strap model could not be built or drawn; that model would turn into a plain line in the game");
            Try(t, "Fitting room bar", () =>
            {
                // The bar needs a surface, at least 24 vertices, and every vertex finite and
                // within 1 m of the origin.
                var shape = FittingRoom.BarShape(out var surf);
                if (surf == null) return false;
                if (shape.V.Count < 24) return false;
                for (int i = 0; i < shape.V.Count; i++)
                {
                    var p = shape.V[i];
                    if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z) || p.magnitude > 1f) return false;
                }
                return true;
            }, "the bar of the fitting room could not be built; the fitting room would not open");

            Try(t, "Part cache", () =>
            {
                // Shared parts come back as the same object; another wear or another kind
                // gets its own parts.
                int save = Finishes.Wear;
                try
                {
                    Finishes.Wear = 0;
                    // Two calls with the same arguments must return the same object and the same
                    // two out values; changing Wear, or the first argument from 3 to 2, must
                    // return a different object.
                    var a = PartCache.Fitting(3, 0, 0f, 0f, Color.white, out float ua, out float va);
                    var b = PartCache.Fitting(3, 0, 0f, 0f, Color.white, out float ub, out float vb);
                    if (!ReferenceEquals(a, b) || ua != ub || va != vb) return false;
                    Finishes.Wear = 2;
                    var c = PartCache.Fitting(3, 0, 0f, 0f, Color.white, out float uc, out float vc);
                    if (ReferenceEquals(a, c)) return false;
                    Finishes.Wear = 0;
                    var d = PartCache.Fitting(2, 0, 0f, 0f, Color.white, out float ud, out float vd);
                    if (ReferenceEquals(a, d) || d.V.Count == 0) return false;
                    // Charms: cached per shape.
                    var c1 = PartCache.Charm(1);
                    var c2 = PartCache.Charm(1);
                    if (!ReferenceEquals(c1, c2) || c1.V.Count == 0) return false;
                    return true;
                }
                finally { Finishes.Wear = save; }
            }, "the shared hardware shapes do not behave; delete PartCache calls or send support.txt");

            Try(t, "Strap sharing (packet maths)", () =>
            {
                // Metres to millimetre shorts and back: what travels, with its rounding.
                for (float v = -9.5f; v < 9.6f; v += 0.37f)
                {
                    if (Mathf.Abs(StrapNet.FromShort(StrapNet.ToShort(v)) - v) > 0.0006f) return false;
                }
                // The head frame: facing the way it points on the ground, not leaning with the head.
                var head = new GameObject("SlingSelfTestHead");
                try
                {
                    // Pitch 35 with yaw 90 leans forward down toward +x; Frame zeroes the y part,
                    // so yaw must turn forward into right within 0.01.
                    head.transform.rotation = Quaternion.Euler(35f, 90f, 0f);   // looking east, nodding
                    if (!StrapNet.Frame(head.transform, out Vector3 mid, out Quaternion yaw)) return false;
                    if (Vector3.Distance(yaw * Vector3.forward, Vector3.right) > 0.01f) return false;
                    // At pitch 88 the forward y is about -0.999, past the 0.97 limit in Frame, so
                    // Frame uses head.up instead. After this rotation up is about (0.999, 0.035,
                    // 0); flattened it points along +x again, checked with a looser 0.2.
                    head.transform.rotation = Quaternion.Euler(88f, 90f, 0f);
                    if (!StrapNet.Frame(head.transform, out mid, out Quaternion tilted)) return false;
                    if (Vector3.Distance(tilted * Vector3.forward, Vector3.right) > 0.2f) return false;
                }
                finally { UnityEngine.Object.Destroy(head); }
                // What may travel is text and nothing else, a short line.
                return StrapNet.CleanText("Hi é!\n") == "Hi !" && StrapNet.CleanText(new string('A', 40)).Length == 16;
            }, "the numbers for sharing straps with other players do not add up; set 'Show my straps to other players' to off and send support.txt");

            Try(t, "Themes", () =>
            {
                foreach (var th in StrapStyle.Themes)
                {
                    // Each theme field must be a valid index into its list of names, with Wear and
                    // Neon from 0 to 3; Finish is compared against Finishes.Count with a
                    // greater-than test.
                    if (th.Model < 0 || th.Model >= StrapKinds.Names.Length) return false;
                    if (th.Finish < 0 || th.Finish > Finishes.Count) return false;
                    if (th.Charm < 0 || th.Charm >= StrapKinds.CharmNames.Length) return false;
                    if (th.Charm2 < 0 || th.Charm2 >= StrapKinds.CharmNames.Length) return false;
                    if (th.Stripe < 0 || th.Stripe >= StrapKinds.StripeNames.Length) return false;
                    if (th.Patch < 0 || th.Patch >= TextArt.PatchNames.Length) return false;
                    if (th.Wear < 0 || th.Wear > 3 || th.Neon < 0 || th.Neon > 3) return false;
                }
                return true;
            }, "a theme points at something that does not exist");

            Try(t, "Carry presets (" + CarryPresets.All.Length + ")", () =>
            {
                foreach (var p in CarryPresets.All)
                {
                    // A preset must list at least one spot, and each spot must index a non-null
                    // entry of WearPoints.Spots.
                    if (p.Spots == null || p.Spots.Length == 0) return false;
                    foreach (var s in p.Spots)
                    {
                        if ((int)s < 0 || (int)s >= WearPoints.Spots.Length) return false;
                        if (WearPoints.Spots[(int)s] == null) return false;
                    }
                }
                return true;
            }, "a carry preset points at a wear spot that does not exist");

            Try(t, "Wear spots (14)", () =>
            {
                // The table and the WearSlot enum must both have 14 entries, and each spot's Slot
                // must equal its position, so casting a slot to int finds its own spot.
                if (WearPoints.Spots.Length != 14) return false;
                if (Enum.GetValues(typeof(WearSlot)).Length != 14) return false;
                for (int i = 0; i < WearPoints.Spots.Length; i++)
                {
                    var s = WearPoints.Spots[i];
                    if (s == null || (int)s.Slot != i || s.Enabled == null) return false;
                }
                return true;
            }, "a wear spot is missing or sits at the wrong number");

            // Lang.Seen.Count is read when the label is built; any name without a Russian text
            // fails the whole check.
            Try(t, "Russian menu (" + Lang.Seen.Count + " names)", () =>
            {
                foreach (var name in Lang.Seen)
                    if (!Lang.HasRussian(name)) return false;
                return true;
            }, "a menu name has no Russian translation (it stays in English)");
            Try(t, "Carry choice", () =>
            {
                // One mask per size, none empty; a short, a middle and a long gun each in its own size.
                for (int s = 0; s <= CarryChoice.Large; s++) if (CarryChoice.SizeMask(s) == 0) return false;
                // Sample lengths of 0.20, 0.40 and 0.90 m must land in Small, Medium and Large in
                // that order.
                if (CarryChoice.SizeOfLength(0.20f) != CarryChoice.Small) return false;
                if (CarryChoice.SizeOfLength(0.40f) != CarryChoice.Medium) return false;
                if (CarryChoice.SizeOfLength(0.90f) != CarryChoice.Large) return false;
                return true;
            }, "the sizes of guns are not sorted into small, medium and large");
            Try(t, "A mesh can be built", () =>
            {
                // Four corners joined by one quad; Fill must leave exactly 4 vertices in the mesh,
                // which is then destroyed whatever the result.
                var data = new MeshData();
                int a = data.Add(Vector3.zero, Vector2.zero, Color.white);
                int b = data.Add(Vector3.right, Vector2.zero, Color.white);
                int c = data.Add(Vector3.up, Vector2.zero, Color.white);
                int d = data.Add(Vector3.one, Vector2.zero, Color.white);
                data.Quad(a, b, d, c);
                var mesh = new Mesh();
                data.Fill(mesh);
                bool good = mesh.vertexCount == 4;
                UnityEngine.Object.Destroy(mesh);
                return good;
            }, "meshes cannot be filled; nothing can be drawn");

            Try(t, "A material can be made", () =>
            {
                // The material is only made to see that creation works, and is destroyed at once.
                var m = Visuals.NewMaterial(Color.white);
                bool good = m != null;
                if (m != null) UnityEngine.Object.Destroy(m);
                return good;
            }, "no shader was usable; the strap and the tape would be invisible or pink");
            Try(t, "Shader that takes vertex colours", () => Visuals.VertexColors,
                "the strap and the tape would be drawn flat, without light and shade");

            Try(t, "Data folder can be written", () =>
            {
                // Writes a small file, reads it back and deletes it; an exception from any of the
                // three steps is reported by Try as a failure with its message.
                string f = Path.Combine(Paths.DataDir, "selftest.tmp");
                File.WriteAllText(f, "ok");
                bool good = File.ReadAllText(f) == "ok";
                File.Delete(f);
                return good;
            }, "UserData/WeaponSling cannot be written: nothing can be remembered or exported");
            Try(t, "guns.txt read without trouble", () => GunMemory.BadLines == 0,
                GunMemory.BadLines + " line(s) of guns.txt could not be read and were skipped");
            // Corrected values still count as a failed line, although the text says they were
            // repaired.
            Try(t, "Settings were in range at start", () => SlingSettings.Corrected == 0,
                SlingSettings.Corrected + " value(s) were out of range and were put back (not an error)");
            Try(t, "No part of the mod has failed", () => Safe.TotalErrors == 0,
                Safe.TotalErrors + " call(s) failed since the game started; see the time table in the report");
            Try(t, "Simplification not needed", () => Governor.Level == 0,
                "the mod was slow and made the strap simpler (level " + Governor.Level + ")");
            // The average in milliseconds is formatted to two decimals only for the message; the
            // comparison uses the raw value.
            Try(t, "Time per frame", () => Governor.AverageMs < 2.5f,
                "the mod used " + Governor.AverageMs.ToString("0.00") + " ms per frame lately");
            Try(t, "Objects of the mod", () => MeshObject.Alive() < 300,
                MeshObject.Alive() + " objects are alive; some may have been left behind");
            t.Info(MeshObject.Describe());
            t.Info("Clean-up: " + Cleanup.Describe());
            t.Info("Shots: " + ShotWatch.Describe());
            // With 30 fine and 2 failed checks the last line reads "Result: 30 fine, 2 to look
            // at."
            t.Sb.AppendLine("Result: " + t.Ok + " fine, " + t.Bad + " to look at.");
            ok = t.Ok;
            bad = t.Bad;
            return t.Sb.ToString();
        }

        public static void Run()
        {
            // Build cannot fail as a whole because each check is wrapped; only the file write
            // below needs its own catch, and a failed write still leaves the report in the log.
            string report = Build(out int ok, out int bad);
            MelonLogger.Msg("[Sling] " + report);
            try { File.WriteAllText(Path.Combine(Paths.DataDir, "selftest.txt"), report); }
            catch (Exception e) { MelonLogger.Warning("[Sling] Could not write selftest.txt: " + e.Message); }
            // ok + bad is the total number of checks; with 30 fine and 2 failed the notice reads
            // "2 of 32 checks need a look".
            Notify.Send("Self-test", bad == 0
                ? "All " + ok + " checks are fine."
                : bad + " of " + (ok + bad) + " checks need a look. Details: UserData/WeaponSling/selftest.txt", 6f);
        }
    }
}
