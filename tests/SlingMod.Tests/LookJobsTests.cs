/*
 * Drives the game through the Play harness with text commands (set, press, spawn, grab, fire,
 * frames, clipboard), then checks the printed output, the live GameObjects, the settings and the
 * files in the data folder. Play.Fresh and Play.Run take command lines and return the printed
 * text, which the asserts search for popup and clipboard lines. Each test that changes the look
 * runs inside KeepLook, and a test that touches slots, pictures, dirt mode or files puts them back
 * in its own finally block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SlingMod.Tests
{
    // Jobs 7-10: the look of a strap, the fitting room, paint and look slots, dirt and cleaning.
    [Collection("game")]
    public sealed class LookJobsTests
    {
        /// <summary>
        /// Prefix for pressing a menu item under Sling/Color and look; a test adds the rest of the
        /// menu path to it.
        /// </summary>
        private const string Look = "press Sling/Color and look/";

        /// <summary>
        /// The xUnit "game" collection injects the shared Play fixture here; the tests reach the
        /// game through Play's static members.
        /// </summary>
        public LookJobsTests(Play play) { }

        // Runs a test and puts the global look (with wear, patch, neon and lettering) back afterwards.
        private static void KeepLook(Action test)
        {
            // The finally block restores this text even when an assert throws, so a failed test
            // does not hand a red or blue strap to the next one.
            string look = StrapStyle.ExportText();
            try { test(); }
            finally { StrapStyle.ImportText(look); }
        }

        // A strap of the flat webbing model on a gun in the right hand.
        private static string[] Strap(string gun) =>
            new[] { "set Sling/Color and look/Strap model/Model TacticalWebbing", "spawn " + gun, "grab right " + gun, "press Sling/Attach strap to last held item", "frames 3" };

        /// <summary>
        /// The != null check uses UnityEngine.Object's operator, so a listed object that is already
        /// destroyed is skipped.
        /// </summary>
        private static GameObject[] Named(string name) =>
            GameObject.Live.Where(g => g != null && g.name == name).ToArray();

        // The band's mean vertex colour.
        private static Color Band()
        {
            // Single() throws unless exactly one band exists, so each colour check also proves
            // that only one strap band is in the scene.
            Color[] c = Named("SlingStrapBand").Single().GetComponent<MeshFilter>()!.sharedMesh!.colors;
            // The sum starts from transparent black and is scaled by 1 / count, which gives the
            // per-channel mean of all vertex colours.
            Color sum = c.Aggregate(new Color(0f, 0f, 0f, 0f), (s, x) => s + x);
            return sum * (1f / c.Length);
        }

        [Fact]
        public void ColourPresetRecoloursTheBandAndAModelChangeRebuildsIt()
        {
            KeepLook(() =>
            {
                // Append adds the preset press after the strap is attached, so the preset
                // recolours a band that already exists.
                Play.Fresh(Strap("LookGunA").Append(Look + "Presets/Blue").Append("frames 2").ToArray());
                Assert.True(Band().b > Band().r);
                string seen = Play.Run(Look + "Presets/Red", "frames 2");
                Assert.Contains("[popup] Sling: Look: Red", seen);
                // Red must give more than twice as much red as blue, the opposite of the Blue
                // check above.
                Assert.True(Band().r > 2f * Band().b);

                // With the SimpleLine model the band object is gone, and the strap is drawn by a
                // LineRenderer on the object named SlingStrap.
                Play.Run("set Sling/Color and look/Strap model/Model SimpleLine", "frames 2");
                Assert.Empty(Named("SlingStrapBand"));
                Assert.NotNull(Named("SlingStrap").Single().GetComponent<LineRenderer>());
            });
        }

        [Fact]
        public void ReloadedPictureBecomesTheBandTexture()
        {
            string png = Path.Combine(Play.DataDir, "strap.png");
            // Saved so the finally block can restore the chosen picture setting.
            int picture = SlingSettings.CustomPicture.Value;
            KeepLook(() =>
            {
                try
                {
                    // Png(12, 5) writes a 12 by 5 picture, so a texture of exactly that size shows
                    // that the band uses the reloaded file.
                    File.WriteAllBytes(png, Png(12, 5));
                    Play.Fresh(Strap("LookGunB").Append("set Sling/Color and look/Texture MyPicture").ToArray());
                    string seen = Play.Run(Look + "Color/Reload the chosen picture", "frames 2");
                    Assert.Contains("[popup] Sling: Picture loaded: strap.png", seen);
                    Texture tex = Named("SlingStrapBand").Single().GetComponent<Renderer>()!.sharedMaterial!.mainTexture!;
                    Assert.Equal((12, 5), (tex.width, tex.height));
                }
                finally
                {
                    // The file is deleted first and the setting restored, then the custom texture
                    // is reloaded so later tests do not see this picture.
                    File.Delete(png);
                    SlingSettings.CustomPicture.Value = picture;
                    Textures.ReloadCustom();
                }
            });
        }

        [Fact]
        public void FittingRoomOpensAndPutsAway()
        {
            // The same menu item is a toggle: the first press opens the room and the second puts
            // it away.
            string seen = Play.Fresh(Look + "Strap model/Fitting room (on / off): a strap hangs in front of you", "frames 3");
            Assert.Contains("[popup] Fitting room: A strap hangs", seen);
            Assert.Single(Named("SlingFittingRoom"));
            // Either object name counts, because the strap may be built as a band or as a line
            // depending on the current model.
            Assert.NotEmpty(Named("SlingStrapBand").Concat(Named("SlingStrap")));

            seen = Play.Run(Look + "Strap model/Fitting room (on / off): a strap hangs in front of you", "frames 1");
            Assert.Contains("[popup] Fitting room: Put away.", seen);
            // Putting the room away must also remove the strap it showed.
            Assert.Empty(Named("SlingFittingRoom").Concat(Named("SlingStrapBand")).Concat(Named("SlingStrap")));
        }

        [Fact]
        public void PaintedStrapKeepsItsLookUntilItFollowsTheGlobalOneAgain()
        {
            KeepLook(() =>
            {
                Play.Fresh(Strap("LookGunC").Append(Look + "Presets/Red").ToArray());
                try
                {
                    // Painting pins the current Red look to the strap on the last held gun, so the
                    // Blue preset afterwards leaves that strap red.
                    Assert.Contains("Strap painted", Play.Run(Look + "Paint and look slots/Paint strap on last held item"));
                    Play.Run(Look + "Presets/Blue", "frames 2");
                    Assert.True(Band().r > 2f * Band().b);
                    Play.Run(Look + "Paint and look slots/Strap on last held item follows global look", "frames 2");
                    Assert.True(Band().b > Band().r);
                }
                finally { Play.Run(Look + "Paint and look slots/Strap on last held item follows global look"); }
            });
        }

        [Fact]
        public void LookSlotSavesAndGivesBackALook()
        {
            // The three slot strings are kept so the finally block can write them back and save.
            string[] slots = { SlingSettings.Slot1.Value, SlingSettings.Slot2.Value, SlingSettings.Slot3.Value };
            KeepLook(() =>
            {
                try
                {
                    Play.Fresh(Look + "Presets/Red", Look + "Paint and look slots/Look slot 2/Save the current look here", Look + "Presets/Blue");
                    string seen = Play.Run(Look + "Paint and look slots/Look slot 2/Use this look");
                    Assert.Contains("[popup] Look slot 2: Loaded:", seen);
                    // Slot 2 was saved while Red was on and Blue came after, so the red channel
                    // coming back as 0.65 (to three decimals) shows that loading the slot restored
                    // the Red look.
                    Assert.Equal(0.65f, SlingSettings.ColorR.Value, 3);
                }
                finally
                {
                    SlingSettings.Slot1.Value = slots[0]; SlingSettings.Slot2.Value = slots[1]; SlingSettings.Slot3.Value = slots[2];
                    SlingSettings.Save();
                }
            });
        }

        [Fact]
        public void SharedLookComesBackThroughTheClipboardAndTheImportFile()
        {
            string import = Path.Combine(Play.DataDir, "look_import.txt");
            KeepLook(() =>
            {
                try
                {
                    Play.Fresh(Look + "Presets/Red", "set Sling/Color and look/Strap model/Model Paracord",
                        "press Sling/Settings/Guns, sharing and diagnostics/Share my look (copy + look_export.txt)");
                    // The share writes look_export.txt, and its trimmed text must also be what the
                    // clipboard command reports.
                    string shared = File.ReadAllText(Path.Combine(Play.DataDir, "look_export.txt")).Trim();
                    Assert.Contains("[clipboard] " + shared, Play.Run("clipboard"));

                    Play.Run(Look + "Presets/Blue", "set Sling/Color and look/Strap model/Model Chain");
                    // With the shared text still on the clipboard, taking a look must bring back
                    // Paracord and the exact exported text.
                    Assert.Contains("[popup] Look imported: Paracord", Play.Run("press Sling/Settings/Guns, sharing and diagnostics/Take a look (clipboard or look_import.txt)"));
                    Assert.Equal(shared, StrapStyle.ExportText());

                    // The first field after the prefix changes from 4 to 6, and StrapModel then
                    // reads 6. The clipboard is filled with text that is not a look, so the import
                    // has to come from the file.
                    File.WriteAllText(import, shared.Replace("SLING1|4,", "SLING1|6,") + "\n");
                    Play.Run("clipboard not a look", "press Sling/Settings/Guns, sharing and diagnostics/Take a look (clipboard or look_import.txt)");
                    Assert.Equal(6, SlingSettings.StrapModel.Value);
                }
                finally { File.Delete(import); }
            });
        }

        [Fact]
        public void ShotsDirtyAStrapAndWashingCleansIt()
        {
            int mode = SlingSettings.DirtMode.Value;
            try
            {
                KeepLook(() =>
                {
                    var lines = Strap("LookGunD").Append("set Sling/Color and look/Dirt and cleaning/Dirt (the strap gets dirty with use) Fast").ToList();
                    // Each of the 22 shots is followed by 3 frames, which must add enough dirt for
                    // the first popup and a level of at least 0.2.
                    for (int i = 0; i < 22; i++) lines.AddRange(new[] { "fire LookGunD", "frames 3" });
                    Assert.Contains("[popup] Dirty strap: LookGunD: a little used.", Play.Fresh(lines.ToArray()));
                    Strap strap = StrapManager.StrapOn(StrapManager.BodyOf(Named("LookGunD").Single()));
                    Assert.True(strap.Dirt >= 0.2f);

                    Assert.Contains("[popup] Sling: The strap on this item is clean.", Play.Run(Look + "Dirt and cleaning/Wash the strap on the last held item"));
                    // Washing sets Dirt to exactly zero on the same Strap object that was fetched
                    // before.
                    Assert.Equal(0f, strap.Dirt);
                });
            }
            finally { SlingSettings.DirtMode.Value = mode; }
        }

        [Fact]
        public void LookTextRoundTripsEveryFieldAndRefusesOtherText()
        {
            var look = new Look
            {
                Model = 5, Texture = 7, Charm = 3, Charm2 = 9, Fitting = 2, Adjuster = 4, Finish = 11, Stripe = 2,
                Color = new Color(0.123f, 0.456f, 0.789f), Accent = new Color(0.9f, 0.01f, 0.333f),
            };
            // Serializing, parsing and serializing again must give identical text, and every
            // integer field and both colours must come back equal.
            Assert.True(SlingMod.Look.TryParse(look.Serialize(), out Look back));
            Assert.Equal(look.Serialize(), back.Serialize());
            Assert.Equal((5, 7, 3, 9, 2, 4, 11, 2), (back.Model, back.Texture, back.Charm, back.Charm2, back.Fitting, back.Adjuster, back.Finish, back.Stripe));
            Assert.Equal((look.Color, look.Accent), (back.Color, back.Accent));

            // Each of these strings must be refused; the string is passed as the assert message,
            // so a failure names it.
            foreach (string bad in new[] { "", "hello", "1,2,3", "SLING1|0,0,0,0,0,0,0,1,1,1,1,1,1", "0,0,0,0,0,0,x,1,1,1,1,1,1" })
                Assert.False(SlingMod.Look.TryParse(bad, out _), bad);
        }

        [Fact]
        public void TagTextIsCleanedForTheFont()
        {
            // Expected cleaning: letters are upper-cased, accented letters lose the accent,
            // characters outside the font are dropped, spaces around slashes go away, the length
            // limit cuts the text, at most five slash parts are kept, and null or all-dropped text
            // gives an empty string.
            Assert.Equal("HELLO/WORLD", TextArt.Clean("hello/world", 10));
            Assert.Equal("ELAN X", TextArt.Clean("Élan ~x", 10));
            Assert.Equal("AB", TextArt.Clean("ab cdef", 3));
            Assert.Equal("A/B", TextArt.Clean("a / ~ /b", 10));
            Assert.Equal("1/2/3/4/5", TextArt.Clean("1/2/3/4/5/6", 10));
            Assert.Equal("", TextArt.Clean("~~ @@/ {}", 10));
            Assert.Equal("", TextArt.Clean(null!, 10));
        }

        // A small real PNG: 8-bit RGB, every pixel red, rows unfiltered.
        private static byte[] Png(int w, int h)
        {
            var raw = new MemoryStream();
            // leaveOpen is true, so raw can still be read after disposing z flushes the compressed
            // data. Each row is the filter byte 0 followed by w RGB triples.
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = 0; y < h; y++)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < w; x++) z.Write(new byte[] { 200, 30, 30 });
                }
            var png = new MemoryStream();
            // The fixed eight-byte PNG signature, which comes before the chunks.
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            // IHDR holds the big-endian width and height, then bit depth 8, colour type 2 (RGB),
            // and compression, filter and interlace 0.
            Chunk(png, "IHDR", Be(w).Concat(Be(h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            // The length written is that of data alone, while the CRC covers the type bytes and
            // data together, as PNG chunks require.
            byte[] body = type.Select(c => (byte)c).Concat(data).ToArray();
            s.Write(Be(data.Length));
            s.Write(body);
            s.Write(Be((int)Crc(body)));
        }

        private static uint Crc(byte[] bytes)
        {
            // Standard CRC-32: the register starts at all ones, each byte is shifted through the
            // reflected polynomial bit by bit, and the result is inverted.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        /// <summary>
        /// Big-endian, most significant byte first; for example, 12 gives 0, 0, 0, 12.
        /// </summary>
        private static byte[] Be(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }
}
