/*
 * Exercises strap attach, wear and feel through host commands on the shared game, judging the
 * results by popups in the output and by the live objects the mod builds, above all the band mesh
 * whose vertices show where the strap hangs. Band and Lowest read that mesh, and Move turns a
 * point into a move command, so a hand can be sent to the strap's lowest point and grip it there.
 * Each test opens with Play.Fresh, so only its own strap is in the scene, which Band needs;
 * settings changed along the way are set back in finally.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SlingMod.Tests
{
    // Jobs 1-4: start, attach a strap, wear it, strap feel; and the body rules wearing rests on.
    [Collection("game")]
    public sealed class StrapJobsTests
    {
        private const string Physics = "Sling/Settings/Strap physics/";
        private const string Length = "Sling/Color and look/Strap length/";
        private const string AutoAttach = "Sling/Settings/Guns, sharing and diagnostics/Auto-attach strap on grab";
        private const string StretchBuzz = "Sling/Settings/Realism and comfort/Sounds, buzz and hints/Buzz in the hand when the strap is stretched";

        public StrapJobsTests(Play play) { }

        // The band of the (only) strap in the scene, as the player sees it.
        private static Vector3[] Band()
        {
            // Single throws unless exactly one active band is live, so each caller starts from
            // Play.Fresh with one strap; inactive bands are passed over.
            GameObject band = GameObject.Live.Single(g => g != null && g.name == "SlingStrapBand" && g.activeSelf);
            // The tests compare these vertices directly with world heights and hand positions.
            return band.GetComponent<MeshFilter>()!.sharedMesh!.vertices;
        }

        private static Vector3 Lowest(Vector3[] points) => points.OrderBy(v => v.y).First();

        /// <summary>
        /// Invariant formatting writes a dot as the decimal mark whatever the machine's culture, so
        /// the host reads the numbers as meant.
        /// </summary>
        private static string Move(string who, Vector3 p) => FormattableString.Invariant($"move {who} {p.x} {p.y} {p.z}");

        [Fact]
        public void StartBuildsTheMenuAndQuitKeepsTheSettingsForTheNextStart()
        {
            string menu = Play.Run("menu Sling");
            foreach (string page in new[] { "Wrap tape", "Wear spots", "Color and look", "Remove and forget", "Settings" })
                Assert.Contains("[page] " + page + " >", menu);
            // The version line in the loader log shows that the mod loaded at start.
            Assert.Contains("Sling 0.18.0 loaded.", File.ReadAllText(Path.Combine(Play.Folder, "MelonLoader", "Latest.log")));

            // A separate host process in its own folder: the first start changes Stiffness and
            // quits, and the second must read 555 back from MelonPreferences.cfg.
            string folder = Directory.CreateTempSubdirectory("sling-start-").FullName;
            Play.NewGame(folder, "set " + Physics + "Stiffness 555", "quit");
            string cfg = File.ReadAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"));
            foreach (string section in new[] { "[Sling]", "[Sling_Style]", "[Sling_Wear]", "Stiffness = 555" })
                Assert.Contains(section, cfg);
            Assert.Contains("[float] Stiffness: 555", Play.NewGame(folder, "menu Sling/Settings/Strap physics"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AttachHangsASwingingStrapOrSaysWhyNot()
        {
            Assert.Contains("Pick up an item first", Play.Fresh("press Sling/Attach strap to last held item"));
            // With the mod switched off the attach is refused; it is switched on again before the
            // next step.
            string seen = Play.Run("spawn StrapJobGun", "grab right StrapJobGun", "set Sling/Enabled off",
                "press Sling/Attach strap to last held item", "set Sling/Enabled on");
            Assert.Contains("[popup] Sling: The mod is switched off.", seen);

            // One frame builds the meshes: the band, both fittings and the adjuster must each have
            // vertices.
            Assert.Contains("[popup] Sling: Strap added to the item.", Play.Run("press Sling/Attach strap to last held item", "frames 1"));
            foreach (string part in new[] { "SlingStrapBand", "SlingStrapFitA", "SlingStrapFitB", "SlingStrapAdjuster" })
                Assert.Contains(GameObject.Live, g => g != null && g.name == part && g.GetComponent<MeshFilter>()?.sharedMesh?.vertexCount > 0);
            Vector3[] before = Band();
            Play.Run("frames 1");
            Vector3[] after = Band();
            // Any vertex moving more than 0.1 mm between two frames shows that the strap is
            // simulated rather than drawn still.
            Assert.True(Enumerable.Range(0, before.Length).Any(i => (before[i] - after[i]).magnitude > 1e-4f), "the band did not move");
            Play.Run("frames 90");
            // After 90 frames the lowest vertex must be under 1.15 − 0.3 = 0.85.
            Assert.True(Lowest(Band()).y < 1.15f - 0.3f, "the strap does not hang below the gun");
        }

        [Fact]
        public void AutoAttachOnGrabPutsAStrapOnEveryGun()
        {
            // AutoAttach is stored as a number; the enum's name is kept so that finally can set it
            // back through the menu, which takes names.
            string was = ((AutoMode)SlingSettings.AutoAttach.Value).ToString();
            try
            {
                Play.Fresh("set " + AutoAttach + " Always", "spawn StrapJobAuto", "grab right StrapJobAuto", "frames 2");
                Assert.Contains(GameObject.Live, g => g != null && g.name == "SlingStrapBand");
            }
            finally { Play.Run("set " + AutoAttach + " " + was); }
        }

        [Fact]
        public void GripTheStrapBringItToTheShoulderThenTakeItOff()
        {
            Play.Fresh("spawn StrapJobWear", "grab right StrapJobWear", "press Sling/Attach strap to last held item", "frames 90");
            var shoulder = new Vector3(-0.2f, 1.45f, 0f);   // head (0, 1.7, 0) + the left shoulder's (-0.2, -0.25, 0)
            // The left hand grips the strap's lowest point, passes a point in front of the chest
            // and lets go at the shoulder, which hooks the strap there and adds a clip object.
            string seen = Play.Run(Move("left", Lowest(Band())), "frames 2", "hold left grip", "frames 5",
                Move("left", new Vector3(-0.1f, 1.2f, 0.1f)), "frames 5", Move("left", shoulder), "frames 5", "let left grip", "frames 5");
            Assert.Contains("[popup] Sling attached: left shoulder", seen);
            Assert.Contains(GameObject.Live, g => g != null && g.name == "SlingStrapClip");

            // A second point by hand with the default "which spot catches": off the right shoulder and back on.
            var right = new Vector3(0.2f, 1.45f, 0f);
            seen = Play.Run("frames 30", Move("left", right), "frames 2", "hold left grip", "frames 5",
                Move("left", new Vector3(0.2f, 1.0f, 0.8f)), "frames 5", Move("left", right), "frames 5", "let left grip", "frames 5");
            // Both popups come from this one run: pulling the hand away to z 0.8 frees the second
            // point, and returning hooks it again.
            Assert.Contains("[popup] Second point removed", seen);
            Assert.Contains("[popup] Second point attached: left shoulder + right shoulder", seen);

            // Gripping at the left shoulder and letting go 0.8 m in front, away from any spot,
            // takes the whole sling off.
            seen = Play.Run(Move("left", shoulder), "frames 2", "hold left grip", "frames 5", Move("left", new Vector3(-0.2f, 1.0f, 0.8f)), "frames 5", "let left grip", "frames 5");
            Assert.Contains("[popup] Sling removed", seen);

            // The strap is hung on again by hand, then taken off with the menu button instead.
            seen = Play.Run(Move("left", Lowest(Band())), "frames 2", "hold left grip", "frames 5",
                Move("left", shoulder), "frames 5", "let left grip", "frames 5", "press Sling/Remove and forget/Take strap off body");
            Assert.Contains("[popup] Sling attached: left shoulder", seen);
            Assert.Contains("[popup] Sling removed: Strap taken off the body.", seen);
        }

        [Fact]
        public void TheBodyShadowTakesAPathShorterThanItWasMadeFor()
        {
            Play.Fresh("frames 10");
            // Room for 8 points, fed only 4.
            var shadow = new BodyShadow(8);
            try
            {
                // Four points down the right side of the body, on the shaded ellipse below the head.
                shadow.Update(Enumerable.Range(0, 4).Select(i => new Vector3(0.1975f, 1.3f - 0.05f * i, 0f)).ToArray(), 0.04f);
                // Destroy in finally removes the shadow object from the shared scene.
                Assert.Contains(GameObject.Live, g => g != null && g.name == "SlingBodyShadow" && g.activeSelf);
            }
            finally { shadow.Destroy(); }
        }

        [Fact]
        public void LengthButtonsChangeTheRestLength()
        {
            Play.Fresh("spawn StrapJobLength", "grab right StrapJobLength", "press Sling/Attach strap to last held item", "frames 120");
            float low = Lowest(Band()).y;
            string seen = Play.Run("press " + Length + "Longer (last held item)", "press " + Length + "Longer (last held item)", "frames 120");
            Assert.Contains("[popup] Strap length:", seen);
            // Two presses must lower the lowest point by more than 5 cm once the strap has settled
            // again.
            Assert.True(Lowest(Band()).y < low - 0.05f, "a longer strap does not hang lower");
        }

        [Fact]
        public void AStretchedStrapBuzzesTheHandHoldingItWhenTensionBuzzIsOn()
        {
            bool was = SlingSettings.TensionBuzz.Value;
            // Builds the strap from scratch on each call, grips its lowest point and pulls the
            // hand 2.5 m forward for 30 frames, giving back what the player saw during the pull.
            string Pull()
            {
                Play.Fresh("spawn StrapJobBuzz", "grab right StrapJobBuzz", "press Sling/Attach strap to last held item", "frames 90");
                Play.Run(Move("left", Lowest(Band())), "frames 2", "hold left grip", "frames 5");
                return Play.Run("move left 0.2 1.15 2.5", "frames 30", "let left grip");
            }
            try
            {
                Assert.Contains("[buzz] left", Pull());
                Play.Run("set " + StretchBuzz + " off");
                Assert.DoesNotContain("[buzz] left", Pull());
            }
            finally { Play.Run("set " + StretchBuzz + (was ? " on" : " off")); }
        }

        [Fact]
        public void TheBodyTurnsAfterTheHeadOnlyPastTheTurnZone()
        {
            float zone = SlingSettings.BodyTurnZone.Value;
            // Body yaw in degrees from straight ahead, measured around the up axis.
            float Yaw() => Vector3.SignedAngle(Vector3.forward, BodyFrame.Forward, Vector3.up);
            try
            {
                Play.Fresh("frames 120");
                Assert.Equal(0f, Yaw(), 1);
                // Inside the zone the head turns alone: 60 frames later the body still faces
                // straight ahead.
                Play.Run(FormattableString.Invariant($"turn head {zone - 10f}"), "frames 60");
                Assert.Equal(0f, Yaw(), 1);
                // At zone + 20 the body must already have turned about 20° after one frame,
                // keeping the head no more than the zone away from it.
                Play.Run(FormattableString.Invariant($"turn head {zone + 20f}"), "frames 1");
                Assert.True(Yaw() >= 20f - 0.5f, "the body lags more than the zone");
                Play.Run("frames 90");
                // Given 90 frames the body catches up with the head, to within 2.5° short or 0.5°
                // past.
                Assert.InRange(Yaw(), zone + 20f - 2.5f, zone + 20f + 0.5f);
            }
            finally { Play.Run("turn head 0", "frames 90"); }
        }

        [Fact]
        public void TryNearestFindsTheNearestAllowedEnabledSpotWithinReach()
        {
            bool[] was = WearPoints.Spots.Select(s => s.Enabled.Value).ToArray();
            try
            {
                Play.Fresh("frames 60");
                foreach (WearSlot s in new[] { WearSlot.LeftShoulder, WearSlot.RightShoulder, WearSlot.Chest, WearSlot.Back })
                    WearPoints.Spots[(int)s].Enabled.Value = true;
                WearPoints.Spots[(int)WearSlot.Neck].Enabled.Value = false;
                // 5 cm in front of the left shoulder anchor.
                Vector3 at = WearPoints.Anchor(WearSlot.LeftShoulder) + new Vector3(0f, 0f, 0.05f);

                Assert.True(WearPoints.TryNearest(at, 0.2f, out WearSlot slot, out float d, -1));
                Assert.Equal((WearSlot.LeftShoulder, 0.05f), (slot, MathF.Round(d, 3)));
                // A metre to the left, no enabled spot lies within 0.2.
                Assert.False(WearPoints.TryNearest(at + Vector3.left, 0.2f, out _, out _, -1));
                // With LeftShoulder excluded through the last argument, Chest is the nearest
                // enabled spot within 0.4.
                Assert.True(WearPoints.TryNearest(at, 0.4f, out slot, out _, (int)WearSlot.LeftShoulder));
                Assert.Equal(WearSlot.Chest, slot);
                WearPoints.PreferMask = 1 << (int)WearSlot.Back;
                // A preferred spot wins even when it is not the nearest.
                Assert.True(WearPoints.TryNearest(at, 1f, out slot, out _, -1));
                Assert.Equal(WearSlot.Back, slot);
                WearPoints.PreferMask = 1 << (int)WearSlot.Neck;   // only a spot that is off: any enabled one
                Assert.True(WearPoints.TryNearest(at, 1f, out slot, out _, -1));
                Assert.Equal(WearSlot.LeftShoulder, slot);
            }
            finally
            {
                // PreferMask is static, so it is cleared; the Enabled flags are set back without a
                // save.
                WearPoints.PreferMask = 0;
                for (int i = 0; i < was.Length; i++) WearPoints.Spots[i].Enabled.Value = was[i];
            }
        }
    }
}
