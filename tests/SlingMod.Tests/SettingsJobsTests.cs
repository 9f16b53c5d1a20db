/*
 * Drives the mod's settings, gun memory and carry choice, partly through host commands to the
 * shared game via Play and partly by calling its static classes directly, then checks the popups
 * in the output, the live scene objects and the files under UserData. These classes keep their
 * values from one test to the next, so each test first reads the settings it will change and
 * writes them back in a finally block, most then calling SlingSettings.Save so the preferences
 * file matches again. The language test starts two separate host processes in a temporary folder,
 * so the shared game keeps its language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace SlingMod.Tests
{
    // Jobs 11-13: remove and forget, wear spots, settings; and the rules they rest on: carry choice by
    // size, the guns.txt memory, the settings backup and the range check of the settings.
    [Collection("game")]
    public sealed class SettingsJobsTests
    {
        /// <summary>
        /// Remove already holds the press command, so button names are appended to it as they are;
        /// Tips and Guns are bare menu paths that need "set " or "press " in front.
        /// </summary>
        private const string Remove = "press Sling/Remove and forget/";
        private const string Tips = "Sling/Settings/Language, popups and tips/";
        private const string Guns = "Sling/Settings/Guns, sharing and diagnostics/";

        public SettingsJobsTests(Play play) { }

        /// <summary>
        /// Read from disk on every use, so each assertion sees what the mod has written to guns.txt
        /// by then.
        /// </summary>
        private static string GunsTxt => File.ReadAllText(Path.Combine(Play.DataDir, "guns.txt"));

        /// <summary>
        /// Skips null entries of GameObject.Live; the tests count one band per strap, so this is
        /// also the number of straps in the scene.
        /// </summary>
        private static int Bands => GameObject.Live.Count(g => g != null && g.name == "SlingStrapBand");

        private static Rigidbody Body(string name) => GameObject.Live.First(g => g != null && g.name == name).GetComponent<Rigidbody>()!;

        [Fact]
        public void RemoveAndForgetTakeStrapsOffAndWipeTheGunMemory()
        {
            // Attaching a strap already records the gun in guns.txt; the tab after the name
            // matches the whole key, so a longer name that merely begins with SpotsRifle would not
            // pass.
            Play.Fresh("spawn SpotsRifle", "grab right SpotsRifle", "press Sling/Attach strap to last held item");
            Assert.Contains("SpotsRifle\t", GunsTxt);
            Assert.Contains("[popup] Sling: Strap removed from the item.", Play.Run(Remove + "Remove strap from last held item"));
            Assert.Equal(0, Bands);
            // The forget button, pressed after the strap is gone, takes the gun's line out of
            // guns.txt.
            Assert.Contains("[popup] Sling: Saved settings of this gun were forgotten.", Play.Run(Remove + "Forget saved settings of last held gun"));
            Assert.DoesNotContain("SpotsRifle\t", GunsTxt);

            // The rifle is still the last held item, so the first attach puts its strap back;
            // grabbing the pistol then makes it the target of the second attach, which gives two
            // bands.
            Play.Run("press Sling/Attach strap to last held item", "spawn SpotsPistol 0.2", "grab left SpotsPistol",
                "press Sling/Attach strap to last held item");
            Assert.Equal(2, Bands);
            Play.Run(Remove + "Remove all straps");
            Assert.Equal(0, Bands);
            Assert.Contains("[popup] Sling: All saved guns were forgotten.", Play.Run(Remove + "Forget all saved guns"));
            // Forgetting all guns leaves guns.txt in place with exactly one non-empty line.
            Assert.Single(GunsTxt.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void CustomSpotIsSavedWhereTheHandWasAfterFourSeconds()
        {
            // The custom spot's four values are kept here and written back in finally, because the
            // spot lives in static settings shared by every test.
            WearPoints.Spot spot = WearPoints.Spots[(int)WearSlot.Custom];
            (bool on, float r, float u, float f) was = (spot.Enabled.Value, spot.Right.Value, spot.Up.Value, spot.Forward.Value);
            try
            {
                // Switched off first, so the assertion below can see the save turning it on.
                spot.Enabled.Value = false;
                // The save waits 4 seconds: after 300 frames only the countdown notice has shown,
                // and 70 more frames carry it past the delay.
                string seen = Play.Fresh("move right 0.1 1.0 0.2", "press Sling/Wear spots/Waist and hips/Custom spot/Save here: right hand (4 s)",
                    "frames 300");
                Assert.Contains("Saving in 4 seconds", seen);
                Assert.DoesNotContain("Saved where your hand was", seen);
                Assert.Contains("[popup] Custom spot: Saved where your hand was.", Play.Run("frames 70"));
                Assert.True(spot.Enabled.Value);
                // The stored offset is the hand less a point at (0, 1.7, 0): hand (0.1, 1.0, 0.2)
                // gives right 0.1, up 1.0 − 1.7 = −0.7, forward 0.2; rounding to 3 places absorbs
                // float error.
                Assert.Equal((0.1f, -0.7f, 0.2f), (MathF.Round(spot.Right.Value, 3), MathF.Round(spot.Up.Value, 3), MathF.Round(spot.Forward.Value, 3)));
                Assert.Contains("Custom_On = true", File.ReadAllText(Path.Combine(Play.Folder, "UserData", "MelonPreferences.cfg")));
            }
            finally
            {
                (spot.Enabled.Value, spot.Right.Value, spot.Up.Value, spot.Forward.Value) = was;
                // Saving after the restore keeps the file on disk in step with the restored values
                // for later tests that read it.
                SlingSettings.Save();
            }
        }

        [Fact]
        public void CarryPresetSwitchesTheSpots()
        {
            // The enabled flag of every spot and CrossBody are kept, so all of them can be put
            // back whatever the preset changes.
            bool[] was = WearPoints.Spots.Select(s => s.Enabled.Value).ToArray();
            bool cross = SlingSettings.CrossBody.Value;
            try
            {
                // Custom is on before the preset and is still in the expected list: the leg-rig
                // preset sets the other spots and leaves Custom as it was.
                WearPoints.Spots[(int)WearSlot.Custom].Enabled.Value = true;
                string seen = Play.Run("press Sling/Wear spots/Carry presets (which spots are on)/Leg rig");
                Assert.Contains("[popup] Carry preset: Leg rig: thighs and shins.", seen);
                // Where keeps the order of WearPoints.Spots, so the expected array must follow
                // slot order, not just hold the same slots.
                var on = WearPoints.Spots.Where(s => s.Enabled.Value).Select(s => s.Slot);
                Assert.Equal(new[] { WearSlot.LeftThigh, WearSlot.RightThigh, WearSlot.LeftShin, WearSlot.RightShin, WearSlot.Custom }, on);
            }
            finally
            {
                for (int i = 0; i < was.Length; i++) WearPoints.Spots[i].Enabled.Value = was[i];
                SlingSettings.CrossBody.Value = cross;
                SlingSettings.Save();
            }
        }

        [Fact]
        public void PopupsOffAndMostStrapsAtOnce()
        {
            int max = SlingSettings.MaxStraps.Value;
            try
            {
                // With a limit of 1, SpotsA takes the only strap, and SpotsB becomes the last held
                // item.
                Play.Fresh("set " + Guns + "Most straps at the same time 1", "spawn SpotsA", "spawn SpotsB",
                    "grab right SpotsA", "press Sling/Attach strap to last held item", "grab left SpotsB");
                Assert.Contains("[popup] Sling: Limit of 1 straps reached.", Play.Run("press Sling/Attach strap to last held item"));
                Assert.Equal(1, Bands);

                // SpotsB has no strap, so the remove says so; with notifications off the message
                // still reaches the output, only without the [popup] mark.
                string quiet = Play.Run("set " + Tips + "Notifications off", Remove + "Remove strap from last held item");
                Assert.Contains("That item has no strap.", quiet);
                Assert.DoesNotContain("[popup]", quiet);
            }
            finally
            {
                Play.Run("set " + Tips + "Notifications on");
                SlingSettings.MaxStraps.Value = max;
                SlingSettings.Save();
            }
        }

        [Fact]
        public void TipsComeAgainAndRussianMenuAfterARestart()
        {
            // TipsSeen is a bit set; bit 0 is the first tip, the one this test expects to see.
            int seenBits = SlingSettings.TipsSeen.Value;
            try
            {
                string seen = Play.Fresh("press " + Tips + "Show the tips again from the start", "frames 2");
                // Single fails if the first tip shows twice or not at all in these two frames.
                Assert.Single(seen.Split('\n'), l => l.StartsWith("[popup] Tip: Open the menu"));
                Assert.Equal(1, SlingSettings.TipsSeen.Value & 1);
            }
            finally
            {
                SlingSettings.TipsSeen.Value = seenBits;
                SlingSettings.Save();
            }

            // A new temporary folder gives the second game its own preferences: the first start
            // picks Russian and quits, which saves Language = 1, and the next start reads it back.
            string folder = Directory.CreateTempSubdirectory("sling-lang-").FullName;
            Assert.Contains("[popup] Language: Restart the game", Play.NewGame(folder, "set " + Tips + "Language / Язык (restart the game) Russian", "quit"));
            Assert.Contains("Language = 1", File.ReadAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg")));
            // The page name is the Russian menu entry for Remove and forget, which shows the menu
            // was built in the saved language.
            Assert.Contains("[page] Снять и забыть >", Play.NewGame(folder, "menu Sling", "quit"));
        }

        [Fact]
        public void CarryChoicePrefersSpotsByGunSizeOrMemory()
        {
            // CarryPick sets where the mask comes from: with 2 a remembered spot wins, otherwise
            // the gun's size; with 1 only memory counts; 0 gives no mask, as traced below.
            int pick = SlingSettings.CarryPick.Value;
            try
            {
                Play.Fresh("spawn SpotsShort 0.2", "spawn SpotsLong 0.7");
                // Straps are added directly, without the menu; clearing any remembered carry spot
                // makes MaskFor fall back to size.
                Strap pistol = StrapManager.AddStrap(Body("SpotsShort"), false, false, Vector3.zero, Vector3.zero);
                Strap rifle = StrapManager.AddStrap(Body("SpotsLong"), false, false, Vector3.zero, Vector3.zero);
                GunMemory.ForgetCarry(pistol.Key);
                GunMemory.ForgetCarry(rifle.Key);
                // Size edges: 0.29 is Small, 0.30 is already Medium, and 0.55 is Large.
                Assert.Equal((CarryChoice.Small, CarryChoice.Medium, CarryChoice.Large),
                    (CarryChoice.SizeOfLength(0.29f), CarryChoice.SizeOfLength(0.30f), CarryChoice.SizeOfLength(0.55f)));

                SlingSettings.CarryPick.Value = 2;
                Assert.Equal(CarryChoice.SizeMask(CarryChoice.Small), CarryChoice.MaskFor(pistol));
                Assert.Equal(CarryChoice.SizeMask(CarryChoice.Large), CarryChoice.MaskFor(rifle));
                Play.Run("frames 1");
                // The search starts at the chest anchor with 1 m of reach and no slot excluded
                // (-1); Chest itself is nearest, yet the preferred mask decides which spots may
                // answer.
                Vector3 chest = WearPoints.Anchor(WearSlot.Chest);
                WearPoints.PreferMask = CarryChoice.MaskFor(pistol);
                Assert.True(WearPoints.TryNearest(chest, 1f, out WearSlot slot, out _, -1));
                Assert.Contains(slot, new[] { WearSlot.LeftHip, WearSlot.RightHip, WearSlot.LeftThigh, WearSlot.RightThigh });
                WearPoints.PreferMask = CarryChoice.MaskFor(rifle);
                Assert.True(WearPoints.TryNearest(chest, 1f, out slot, out _, -1));
                Assert.Contains(slot, new[] { WearSlot.LeftShoulder, WearSlot.RightShoulder, WearSlot.Back });

                // Remembering Chest, with no second slot and not cross-body, replaces the size
                // mask with the Chest bit alone.
                GunMemory.SaveCarry(rifle.Key, (int)WearSlot.Chest, -1, false);
                Assert.Equal(1 << (int)WearSlot.Chest, CarryChoice.MaskFor(rifle));
                SlingSettings.CarryPick.Value = 1;
                // With CarryPick 1 only memory counts, and the pistol has none, so its mask is 0.
                Assert.Equal(0, CarryChoice.MaskFor(pistol));
                SlingSettings.CarryPick.Value = 0;
                // With CarryPick 0 even the remembered rifle gets no mask.
                Assert.Equal(0, CarryChoice.MaskFor(rifle));
                GunMemory.ForgetCarry(rifle.Key);
            }
            finally
            {
                // PreferMask is static and would steer every later TryNearest, so it is cleared
                // here.
                WearPoints.PreferMask = 0;
                SlingSettings.CarryPick.Value = pick;
                Play.Run(Remove + "Remove all straps");
            }
        }

        [Fact]
        public void GunMemoryReadsBackWhatItWroteAndSkipsBadLines()
        {
            // what the next start does: the memory read again from guns.txt
            static void Reload()
            {
                // Resets the private loaded flag and empties the entries dictionary by reflection,
                // so the next lookup reads guns.txt from disk again.
                Type t = typeof(GunMemory);
                t.GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
                ((Dictionary<string, GunMemory.Entry>)t.GetField("entries", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
            }

            // Every key this test may write is forgotten in finally, so guns.txt ends without
            // them.
            string[] keys = { "SpotsMemA", "SpotsMemB", "SpotsMemC" };
            try
            {
                GunMemory.SavePoints("SpotsMemA", new Vector3(0.1f, 0.2f, -0.3f), new Vector3(0f, 0.05f, 0.4f));
                GunMemory.SaveCarry("SpotsMemA", (int)WearSlot.Back, (int)WearSlot.LeftHip, true);
                GunMemory.SaveLength("SpotsMemA", 1.3f);
                GunMemory.SaveDirt("SpotsMemA", 0.25f);
                GunMemory.SetAutoOff("SpotsMemB", true);
                // Appends a comment, a blank line and a line whose carry slot, length, points and
                // look cannot be used, to show that such a line still loads with those values
                // dropped or reset.
                File.AppendAllText(Path.Combine(Play.DataDir, "guns.txt"), "# a note\n\nSpotsMemC\tcarry=99\tlen=9\tpts=x,y\tlook=1,2\n");
                Reload();

                Assert.True(GunMemory.TryGet("SpotsMemA", out GunMemory.Entry a));
                Assert.Equal((true, new Vector3(0.1f, 0.2f, -0.3f), new Vector3(0f, 0.05f, 0.4f)), (a.HasPoints, a.A, a.B));
                // Slots come back as their numbers: Back is 5 and LeftHip is 6.
                Assert.Equal((5, 6, true, 1.3f, 0.25f), (a.CarrySlot, a.CarrySlot2, a.CarryCross, a.Length, a.Dirt));
                Assert.True(GunMemory.TryGet("SpotsMemB", out GunMemory.Entry b) && b.AutoOff);
                Assert.True(GunMemory.TryGet("SpotsMemC", out GunMemory.Entry c));
                // carry=99 becomes -1, len=9 comes back as 2.5, and the unreadable points and look
                // leave HasPoints and HasStyle false.
                Assert.Equal((-1, 2.5f, false, false), (c.CarrySlot, c.Length, c.HasPoints, c.HasStyle));
                // A line starting with # is not read as a gun.
                Assert.False(GunMemory.TryGet("# a note", out _));
            }
            finally
            {
                foreach (string k in keys) GunMemory.Forget(k);
            }
        }

        [Fact]
        public void RestoreTakesTheGoodValuesOfAHandEditedBackup()
        {
            float volume = SlingSettings.SoundVolume.Value, size = SlingSettings.BodySize.Value;
            // MaxStraps is not written back in finally, because the test expects the restore to
            // leave it unchanged.
            int max = SlingSettings.MaxStraps.Value;
            const string safety = "press Sling/Settings/Guns, sharing and diagnostics/Safety and backups/";
            try
            {
                Play.Run(safety + "Back up my settings");
                string path = Path.Combine(Play.DataDir, "settings_backup.txt");
                // SoundVolume gets a valid value, BodySize one out of range and MaxStraps one that
                // is not a number; two lines that name no setting follow.
                List<string> lines = File.ReadAllLines(path)
                    .Select(l => l.StartsWith("SoundVolume=") ? "SoundVolume=0.25"
                        : l.StartsWith("BodySize=") ? "BodySize=5"
                        : l.StartsWith("MaxStraps=") ? "MaxStraps=lots" : l).ToList();
                lines.AddRange(new[] { "NoSuchSetting=1", "just some words" });
                File.WriteAllLines(path, lines);

                // The restore reports 2 skipped lines; volume 0.25 is taken, BodySize 5 is brought
                // down to 2, and MaxStraps stays as it was.
                Assert.Contains(", 2 skipped.", Play.Run(safety + "Restore my settings from the backup"));
                Assert.Equal((0.25f, 2f, max), (SlingSettings.SoundVolume.Value, SlingSettings.BodySize.Value, SlingSettings.MaxStraps.Value));
            }
            finally
            {
                SlingSettings.SoundVolume.Value = volume;
                SlingSettings.BodySize.Value = size;
                SlingSettings.Save();
            }
        }

        [Fact]
        public void SanitizeBringsValuesBackIntoRange()
        {
            var was = (SlingSettings.SoundVolume.Value, SlingSettings.BodySize.Value, SlingSettings.WearRadius.Value,
                SlingSettings.MaxStraps.Value, SlingSettings.CarryPick.Value, SlingSettings.Language.Value);
            try
            {
                // A first pass brings any leftover value into range, so Corrected after the second
                // pass counts only the values set here.
                SlingSettings.Sanitize();
                (SlingSettings.SoundVolume.Value, SlingSettings.BodySize.Value, SlingSettings.WearRadius.Value) = (5f, -1f, float.NaN);
                (SlingSettings.MaxStraps.Value, SlingSettings.CarryPick.Value, SlingSettings.Language.Value) = (99, -3, 1);
                SlingSettings.Sanitize();
                // Five of the six values are out of range; Language 1 is allowed and not counted.
                Assert.Equal(5, SlingSettings.Corrected);
                // Volume 5 drops to 1, BodySize −1 rises to 0.5, and a NaN WearRadius becomes
                // 0.05.
                Assert.Equal((1f, 0.5f, 0.05f), (SlingSettings.SoundVolume.Value, SlingSettings.BodySize.Value, SlingSettings.WearRadius.Value));
                // MaxStraps 99 drops to 8 and CarryPick −3 rises to 0.
                Assert.Equal((8, 0, 1), (SlingSettings.MaxStraps.Value, SlingSettings.CarryPick.Value, SlingSettings.Language.Value));
            }
            finally
            {
                (SlingSettings.SoundVolume.Value, SlingSettings.BodySize.Value, SlingSettings.WearRadius.Value,
                    SlingSettings.MaxStraps.Value, SlingSettings.CarryPick.Value, SlingSettings.Language.Value) = was;
                SlingSettings.Save();
            }
        }
    }
}
