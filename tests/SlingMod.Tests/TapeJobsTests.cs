/*
 * Drives the running game through scripted commands and checks the popups it prints, the named
 * objects left live, and the gun's line in guns.txt. Play.Fresh starts each test, and Play.Run
 * carries on from the state it left. The calibration tests aim the left laser and click the
 * trigger to place points, then compare where the fitting objects sit and the saved pts= numbers
 * with the aimed spots. The tape tests wrap, undo, remove and reload, counting SlingTape meshes
 * rooted on the gun. The last test calls TapeFitter directly and samples the plan to check that it
 * rings a box closely.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SlingMod.Tests
{
    // Jobs 5-6: calibrate a strap with the laser, wrap tape; and the fit the tape rests on.
    [Collection("game")]
    public sealed class TapeJobsTests
    {
        /// <summary>
        /// Menu paths pressed as commands. Both act on the last held item, so the gun must be
        /// grabbed before they are pressed.
        /// </summary>
        private const string Calibrate = "press Sling/Calibrate strap on last held item";
        private const string StartWrap = "press Sling/Wrap tape/Start wrapping (last held item)";

        /// <summary>
        /// Taking Play lets xUnit hand in the collection's shared fixture; nothing of it is kept.
        /// </summary>
        public TapeJobsTests(Play play) { }

        /// <summary>
        /// Single throws if no live object has the name or if several do, so a duplicate fitting or
        /// laser also fails the test.
        /// </summary>
        private static GameObject Named(string name) => GameObject.Live.Single(g => g.name == name);

        /// <summary>
        /// Invariant formatting keeps a decimal point whatever the culture, so 0.175 is never sent
        /// as 0,175.
        /// </summary>
        private static string Aim(Vector3 p) => FormattableString.Invariant($"aim left {p.x} {p.y} {p.z}");

        // Aim the left hand's laser at a spot and click the trigger (the place button).
        private static string[] Place(Vector3 p) => new[] { Aim(p), "frames 2", "hold left trigger", "frames 2", "let left trigger", "frames 2" };

        // The tape meshes on a gun.
        private static List<GameObject> Tapes(string gun) =>
            GameObject.Live.Where(g => g.name == "SlingTape" && g.transform.root.gameObject.name == gun).ToList();

        /// <summary>
        /// The tab after the name keeps "TapeGun" from matching a line for a longer name that
        /// starts the same. An empty string comes back when no line matches, so later Contains and
        /// Split checks fail instead of throwing on null.
        /// </summary>
        private static string GunLine(string gun) =>
            File.ReadAllLines(Path.Combine(Play.DataDir, "guns.txt")).FirstOrDefault(l => l.StartsWith(gun + "\t")) ?? "";

        [Fact]
        public void CalibrateSetsRearThenFrontAndRemembersThem()
        {
            // The right hand holds the rifle, so the laser comes from the left; B steps back to the rear end.
            Vector3 firstRear = new(0.175f, 1.15f, 0.26f), rear = new(0.175f, 1.15f, 0.18f), front = new(0.1875f, 1.17f, 0.45f);
            // The B press after the first click drops firstRear, so the rear end is placed again
            // at rear before front is placed.
            string seen = Play.Fresh(new[] { "spawn CalibGun", "grab right CalibGun", Calibrate, "frames 2" }
                .Concat(Place(firstRear)).Concat(new[] { "hold left b", "frames 2", "let left b", "frames 2" })
                .Concat(Place(rear)).Concat(Place(front)).ToArray());
            Assert.Contains("[popup] Calibration 2/2", seen);
            Assert.Contains("[popup] Calibration 1/2: Back one step", seen);
            Assert.Contains("[popup] Strap created", seen);
            // firstRear and rear are 8 cm apart in z (0.26 against 0.18), so within 1 cm this only
            // passes if the stepped-back point replaced the first one.
            Assert.True(Vector3.Distance(Named("SlingStrapFitA").transform.position, rear) < 0.01f);
            Assert.True(Vector3.Distance(Named("SlingStrapFitB").transform.position, front) < 0.01f);

            string pts = GunLine("CalibGun").Split('\t').Single(f => f.StartsWith("pts="));
            // pts= holds six comma-separated numbers, rear then front, parsed with the invariant
            // culture.
            float[] n = pts.Substring(4).Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Transform gun = Named("CalibGun").transform;
            // The saved numbers are in the gun's local space, so TransformPoint turns them back
            // into world positions to compare with the aimed spots.
            Assert.True(Vector3.Distance(gun.TransformPoint(new Vector3(n[0], n[1], n[2])), rear) < 0.01f);
            Assert.True(Vector3.Distance(gun.TransformPoint(new Vector3(n[3], n[4], n[5])), front) < 0.01f);
        }

        [Fact]
        public void CancelCalibrationStopsTheLaser()
        {
            // Cancel is pressed before any point is placed, so the trigger click that follows must
            // not place a point.
            string seen = Play.Fresh(new[] { "spawn CancelGun", "grab right CancelGun", Calibrate, "frames 2",
                "press Sling/Settings/Laser and calibration/Cancel calibration" }.Concat(Place(new Vector3(0.175f, 1.15f, 0.2f))).ToArray());
            Assert.Contains("[popup] Calibration: Cancelled.", seen);
            Assert.DoesNotContain("Calibration 2/2", seen);
            // The laser object still exists, because Named found it, but it is switched off.
            Assert.False(Named("SlingLaser").activeSelf);
        }

        [Fact]
        public void WrapWindsTapeOnAndItComesBackOnTheGunNextTime()
        {
            // Aiming without clicking is enough to show the preview and the beam.
            string seen = Play.Fresh("spawn TapeGun", "grab right TapeGun", StartWrap, Aim(new Vector3(0.2f, 1.15f, 0.3f)), "frames 5");
            Assert.Contains("[popup] Wrap tape: Close the menu.", seen);
            Assert.True(Named("SlingTapePreview").activeSelf);
            Assert.True(Named("SlingTapeBeam").activeSelf);

            // After the click, 60 frames pass before wrapping is stopped.
            seen = Play.Run(Place(new Vector3(0.2f, 1.15f, 0.3f)).Concat(new[] { "frames 60", "press Sling/Wrap tape/Stop wrapping" }).ToArray());
            Assert.Contains("[popup] Wrap tape: Wrap 1 of 12", seen);
            Assert.Contains("[popup] Wrap tape: Finished.", seen);
            Assert.False(Named("SlingTapePreview").activeSelf);
            // The tape goes round the receiver (5 x 9 cm).
            Bounds b = Tapes("TapeGun").Single().GetComponent<MeshFilter>()!.sharedMesh!.bounds;
            // The bounds are in the mesh's own space and must reach beyond ±2.5 cm in x and ±4.5
            // cm in y, half of each receiver side, so the tape encloses the receiver.
            Assert.True(b.min.x < -0.025f && b.max.x > 0.025f && b.min.y < -0.045f && b.max.y > 0.045f, b.ToString());
            Assert.Contains("tape=", GunLine("TapeGun"));

            // After unload and load, spawning and grabbing the gun again reads the tape back from
            // the saved data.
            seen = Play.Run("unload", "load", "spawn TapeGun", "grab right TapeGun", "frames 5");
            Assert.Contains("Restored 1 tape wrap(s) on 'TapeGun'", seen);
            Assert.Single(Tapes("TapeGun"));
        }

        [Fact]
        public void UndoTakesTheLastWrapOffAndRemoveAllTakesTheRest()
        {
            // Two spots at different heights and depths along the gun give two separate wraps.
            Play.Fresh(new[] { "spawn UndoGun", "grab right UndoGun", StartWrap }
                .Concat(Place(new Vector3(0.2f, 1.15f, 0.3f))).Concat(Place(new Vector3(0.2f, 1.17f, 0.6f)))
                .Concat(new[] { "frames 60", "press Sling/Wrap tape/Stop wrapping" }).ToArray());
            Assert.Equal(2, Tapes("UndoGun").Count);

            string seen = Play.Run("press Sling/Wrap tape/Undo last wrap on last held item", "frames 60");
            Assert.Contains("[popup] Wrap tape: Last wrap removed.", seen);
            Assert.Single(Tapes("UndoGun"));
            // After undo the line still holds exactly one tape= field, now for the remaining wrap.
            Assert.Single(GunLine("UndoGun").Split('\t'), f => f.StartsWith("tape="));

            seen = Play.Run("press Sling/Remove and forget/Remove all tape from last held item", "frames 2");
            Assert.Contains("[popup] Wrap tape: All tape removed from this item.", seen);
            Assert.Empty(Tapes("UndoGun"));
            // Removing all tape drops the field from the gun's line.
            Assert.DoesNotContain("tape=", GunLine("UndoGun"));
        }

        [Fact]
        public void FitAroundABoxPartIsARingJustOutsideTheBox()
        {
            // Turning the gun by 30 makes its local axes differ from the world's, so a mix-up
            // between the two spaces would show.
            Play.Fresh("spawn FitGun", "turn FitGun 30");
            Transform gun = Named("FitGun").transform;
            TapeSurface surface = TapeSurface.Build(gun.GetComponent<Rigidbody>()!);
            foreach (string name in new[] { "Barrel", "Stock" })
            {
                BoxCollider box = Named("FitGun " + name).GetComponent<BoxCollider>()!;
                Transform part = box.transform;
                Vector3 half = box.size * 0.5f;
                // Fits around a single box collider, centred on the part and running along the
                // gun's forward axis.
                TapePlan plan = TapeFitter.Fit(surface, new List<Collider> { box }, part.position, gun.forward, new TapeSpec(), false);
                Assert.NotNull(plan);

                float least = float.MaxValue, most = float.MinValue;
                var sectors = new HashSet<int>();
                // Sweeps z in 5 mm steps from half a tape width before the first turn to half a
                // width past the last, at 72 values of PointAt's second argument.
                for (float z = plan.Z0 - plan.Width * 0.5f; z <= plan.Z0 + plan.Turns * plan.Pitch + plan.Width * 0.5f; z += 0.005f)
                    for (int f = 0; f < 72; f++)
                    {
                        Vector2 r = plan.PointAt(z, f);
                        // Builds the point in gun space from the plan's origin and axes, moves it
                        // to world space, then into the box's local frame.
                        Vector3 p = part.InverseTransformPoint(gun.TransformPoint(plan.Origin + plan.U * r.x + plan.V * r.y + plan.Axis * z));
                        Assert.InRange(p.z, -half.z, half.z);
                        float ox = Mathf.Abs(p.x) - half.x, oy = Mathf.Abs(p.y) - half.y;
                        // Signed distance to the box's rectangle: outside it is the distance to
                        // the nearest edge or corner, inside it is negative. With half sizes 0.02
                        // by 0.01, the point (0.023, 0.012) gives ox 0.003 and oy 0.002, so the
                        // gap is about 0.0036.
                        float gap = ox > 0f || oy > 0f ? new Vector2(Mathf.Max(ox, 0f), Mathf.Max(oy, 0f)).magnitude : Mathf.Max(ox, oy);
                        least = Mathf.Min(least, gap);
                        most = Mathf.Max(most, gap);
                        // The angle is scaled by the half sizes and split into 8 sectors. The % 8
                        // folds the value 8, reached at angle π, back to 0.
                        sectors.Add((int)((Mathf.Atan2(p.y / half.y, p.x / half.x) + Mathf.PI) / (2f * Mathf.PI) * 8f) % 8);
                    }
                // Every sample must lie outside the box and no more than 6 mm from it.
                Assert.True(least > 0f && most < 0.006f, $"{name}: tape {least} to {most} m off the box");
                // Reaching all 8 sectors shows the tape goes all the way round.
                Assert.Equal(8, sectors.Count);
            }
        }
    }
}
