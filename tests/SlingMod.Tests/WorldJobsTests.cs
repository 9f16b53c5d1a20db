/*
 * Scripted game tests for a strap's reaction to a shot, straps shared over a Fusion link, the
 * report, self-test, support and clean-up buttons, settings reset and backup, and clearing on a
 * level change. Direct tests also check that the strap packet round-trips through serialization
 * and how Safe.Run counts failures. Where a test changes state that later tests see (the Fusion
 * link, settings, the error count), a finally block puts it back, because the tests share one
 * game.
 */
using System;
using System.IO;
using System.Linq;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using UnityEngine;
using Xunit;

namespace SlingMod.Tests
{
    // Jobs 14-17: shots, other players, reports and safety, level change; and the packet and the
    // error count they rest on.
    [Collection("game")]
    public sealed class WorldJobsTests
    {
        /// <summary>
        /// Menu prefixes joined with button names to build press and set commands.
        /// </summary>
        private const string Safety = "Sling/Settings/Guns, sharing and diagnostics/Safety and backups/";
        private const string Fusion = "Sling/Settings/Other players (Fusion)/";
        private const string Attach = "press Sling/Attach strap to last held item";

        /// <summary>
        /// Taking Play lets xUnit hand in the collection's shared fixture; nothing of it is kept.
        /// </summary>
        public WorldJobsTests(Play play) { }

        /// <summary>
        /// Unlike the tape tests' lookup, this one skips null entries and inactive objects, so a
        /// hidden copy left from an earlier test does not break Single.
        /// </summary>
        private static GameObject Named(string name) => GameObject.Live.Single(g => g != null && g.name == name && g.activeSelf);

        // How far a rotation turned, in degrees (the larger of its forward and up axes).
        private static float Turned(Quaternion a, Quaternion b) =>
            Math.Max(Vector3.Angle(a * Vector3.forward, b * Vector3.forward), Vector3.Angle(a * Vector3.up, b * Vector3.up));

        private static string Data(string file) => File.ReadAllText(Path.Combine(Play.DataDir, file));

        [Fact]
        public void AShotSwingsTheFittingsAndDirtiesTheStrap()
        {
            // The 180 frames let the strap settle before anything is measured.
            Play.Fresh("spawn ShotGun", "grab right ShotGun", Attach, "frames 180");
            Strap strap = StrapManager.StrapOn(Named("ShotGun").GetComponent<Rigidbody>()!);
            float dirt = strap.Dirt;
            Quaternion before = Named("SlingStrapFitA").transform.rotation;
            Play.Run("frames 6");
            // still is the turn over 6 frames with no shot, the baseline the shot is measured
            // against.
            float still = Turned(before, Named("SlingStrapFitA").transform.rotation);

            before = Named("SlingStrapFitA").transform.rotation;
            Play.Run("fire ShotGun", "frames 6");
            float shot = Turned(before, Named("SlingStrapFitA").transform.rotation);
            // The shot must turn the fitting by more than one degree and by more than five times
            // the baseline.
            Assert.True(shot > 1f && shot > 5f * still, $"the fitting turned {shot} degrees after a shot, {still} without");
            Assert.True(strap.Dirt > dirt);
        }

        [Fact]
        public void SharedStrapsGoOutEightTimesASecondAndComeBackAtTheOtherHead()
        {
            try
            {
                // Sharing is switched on in settings before the link starts, so straps are sent
                // from the first frame.
                Play.Fresh("spawn NetGun", "grab right NetGun", Attach, "set " + Fusion + "Show my straps to other players on", "fusion on", "frames 10");
                int sent = FusionLink.Sent;
                Play.Run("frames 90");
                // 90 frames at one send every 12 frames is 7.5, so 7 or 8 sends depending on where
                // the count starts.
                Assert.InRange(FusionLink.Sent - sent, 7, 8);   // every 12th frame at 90 a second
                Vector3 other = GameObject.Live.Single(g => g != null && g.name == "Fusion player 1 head").transform.position;
                // Passes only if a fitting is drawn within 1 m of the simulated other player's
                // head.
                Assert.Contains(GameObject.Live, g => g != null && g.name == "SlingStrapFitA" && Vector3.Distance(g.transform.position, other) < 1f);

                string seen = Play.Run("press " + Fusion + "Fusion link: tell me what is going on");
                Assert.Matches(@"\[popup\] Fusion link: .*Sent \d+ packet\(s\); 1 strap\(s\) of other players drawn", seen);
            }
            finally { Play.Run("fusion off", "unload", "load"); }
        }

        [Fact]
        public void ReportSelfTestAndSupportFilesAreWrittenAndCleanUpWaitsForNoStraps()
        {
            // Two seconds after a start, before any strap is made, every check is fine.
            string folder = Directory.CreateTempSubdirectory("sling-selftest-").FullName;
            // Runs in a fresh game with its own temporary folder, so no strap from earlier tests
            // exists.
            Assert.Matches(@"\[popup\] Self-test: All \d+ checks are fine\.",
                Play.NewGame(folder, "frames 180", "press " + Safety + "Run the self-test (selftest.txt)"));
            // Deletes the temporary folder and everything in it.
            Directory.Delete(folder, true);

            Play.Fresh("spawn ReportGun", "grab right ReportGun", Attach, "frames 120",
                "press Sling/Settings/Guns, sharing and diagnostics/Write a diagnostics report",
                "press " + Safety + "Write one support file (support.txt)");
            Assert.Contains("ReportGun: model", Data("report.txt"));
            string support = Data("support.txt");
            Assert.Contains("---- self-test ----", support);
            // Searches only from the log section onward, so the strap message must come from the
            // copied log.
            Assert.Contains("[Sling] Sling - Strap added to the item.", support.Substring(support.IndexOf("MelonLoader/Latest.log")));

            // With a strap still attached, clean up does not sweep but asks for the straps to be
            // taken off.
            Assert.Contains("[popup] Clean up: Take off all straps", Play.Run("press " + Safety + "Clean up objects left behind (no strap or tape in use)"));
            // Once all straps are removed, clean up either finds nothing or reports a count of
            // objects.
            Assert.Matches(@"\[popup\] Clean up: (Nothing was left behind|\d+ object)",
                Play.Run("press Sling/Remove and forget/Remove all straps", "press " + Safety + "Clean up objects left behind (no strap or tape in use)"));
        }

        [Fact]
        public void ResetAsksTwiceAndTheBackupBringsTheSettingsBack()
        {
            float was = SlingSettings.Stiffness.Value;
            // The backup is taken before the change, so the restore in finally brings back the
            // starting value.
            Play.Run("press " + Safety + "Back up my settings");
            try
            {
                Play.Run("set Sling/Settings/Strap physics/Stiffness 555");
                // The first reset press only asks, which the next assert shows by the value still
                // being 555.
                Assert.Contains("[popup] Reset ALL settings?", Play.Run("press " + Safety + "Reset ALL settings to normal"));
                Assert.Equal(555f, SlingSettings.Stiffness.Value);
                Assert.Contains("[popup] Settings reset", Play.Run("press " + Safety + "Reset ALL settings to normal"));
                // The second press resets stiffness to 400.
                Assert.Equal(400f, SlingSettings.Stiffness.Value);
            }
            finally { Assert.Contains("[popup] Settings restored", Play.Run("press " + Safety + "Restore my settings from the backup")); }
            Assert.Equal(was, SlingSettings.Stiffness.Value);
        }

        [Fact]
        public void ALevelChangeClearsStrapsTapeFittingRoomAndOtherPlayers()
        {
            string seen;
            try
            {
                // Sets up one strap, one tape wrap, the fitting room and a Fusion link, so each
                // part has something to clear.
                Play.Fresh("spawn LevelGun", "grab right LevelGun", Attach, "press Sling/Wrap tape/Start wrapping (last held item)",
                    "aim left 0.2 1.15 0.3", "frames 2", "hold left trigger", "frames 2", "let left trigger", "frames 30",
                    "press Sling/Wrap tape/Stop wrapping", "press Sling/Color and look/Strap model/Fitting room (on / off): a strap hangs in front of you",
                    "fusion on", "frames 60");
                Assert.True(StrapManager.Count == 1 && TapeTool.TotalWraps == 1 && FittingRoom.On && RemoteStraps.Count == 1);
                // The unload sits inside try so that finally still stops the link and reloads if
                // an assert above fails.
                seen = Play.Run("unload");
            }
            finally { Play.Run("fusion off", "load"); }
            Assert.True(StrapManager.Count == 0 && TapeTool.TotalWraps == 0 && !FittingRoom.On && RemoteStraps.Count == 0);
            Assert.DoesNotContain("Cleaned up", seen);   // what was in use was closed by its own code, not swept
            // What the mod keeps from level to level: the body mounts, and its lasers, dots and tape preview, hidden.
            Assert.All(GameObject.Live.Where(g => g != null && g.name.StartsWith("Sling") && !g.name.StartsWith("SlingMount")), g =>
                Assert.Matches(@"^Sling(Laser|Cursor|RearMark|TapeBeam|TapeCursor|TapePreview|SpotHint\d+|GrabHint\d|Mark\d+|SwapHint) \(hidden\)$",
                    g.name + (g.activeSelf ? "" : " (hidden)")));
        }

        [Fact]
        public void AStrapPacketSurvivesTheWireAndAnotherVersionIsNotTaken()
        {
            var sent = new StrapPacket();
            // The second snap leaves most fields at their defaults and has a negative width, so
            // defaults and signs must survive too.
            sent.Straps.Add(new StrapSnap { Id = 3, Flags = 1, Look = "1,2,3", Patch = 4, Text = "HELLO", Width = 350 });
            sent.Straps.Add(new StrapSnap { Id = 7, Width = -20 });
            // The first snap's points run from -17000 upward in steps of 1000, the second's count
            // down from 0, covering both signs of short.
            for (int i = 0; i < StrapNet.Points * 3; i++) { sent.Straps[0].Pts[i] = (short)(i * 1000 - 17000); sent.Straps[1].Pts[i] = (short)-i; }
            var writer = new NetWriter();
            // The same Serialize method writes when given a writer and reads when given a reader.
            new SlingStrapData { Packet = sent }.Serialize(writer);
            byte[] bytes = writer.ToArray();

            var read = new SlingStrapData();
            read.Serialize(new NetReader(bytes, 0));
            Assert.Equal(2, read.Packet.Straps.Count);
            for (int s = 0; s < 2; s++)
            {
                StrapSnap a = sent.Straps[s], b = read.Packet.Straps[s];
                Assert.Equal((a.Id, a.Flags, a.Look, a.Patch, a.Text, a.Width), (b.Id, b.Flags, b.Look, b.Patch, b.Text, b.Width));
                Assert.Equal(a.Pts, b.Pts);
            }

            bytes[0] = 2;   // the layout's version
            var other = new SlingStrapData();
            // A reader that finds a different layout version ends with an empty packet instead of
            // reading the bytes.
            other.Serialize(new NetReader(bytes, 0));
            Assert.Empty(other.Packet.Straps);
        }

        [Fact]
        public void AFailingPartIsCountedNamedAndNotRepeatedInTheLog()
        {
            // Saved so that finally can restore the global count for later tests.
            int was = Safe.TotalErrors;
            // The GUID makes the part name unique, so log lines from earlier runs are not counted.
            string name = "world test part " + Guid.NewGuid().ToString("N");
            int after = 0;
            try
            {
                for (int i = 0; i < 5; i++)
                {
                    Safe.Run(name, () => throw new InvalidOperationException("broken"));
                    // A part that fails does not stop the next call, which must run all five
                    // times.
                    Safe.Run("world test next", () => after++);
                }
                Assert.Equal(was + 5, Safe.TotalErrors);
                Assert.Equal(5, after);
            }
            finally { Safe.TotalErrors = was; }
            string log = File.ReadAllText(Path.Combine(Play.Folder, "MelonLoader", "Latest.log"));
            // Five failures are counted but only three matching lines are logged for the name.
            Assert.Equal(3, log.Split('\n').Count(l => l.Contains("'" + name + "' failed") && l.Contains("broken")));
        }
    }
}
