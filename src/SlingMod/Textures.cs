/*
 * Builds and caches the greyscale and coloured tiling textures used for sling straps, and loads
 * the player's own PNG pictures from the mod's data folder. Each texture is generated on first
 * request by a Make method and kept in a static field, so later requests reuse the same object.
 * Get serves the strap modes, TapePattern serves decorations for the tape strap, and several
 * properties expose extra materials. The player's picture is loaded once through Get(3) and again
 * on every ReloadCustom, which NextPicture calls after stepping the selected index. Every
 * generated or loaded texture goes through Finish before it is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace SlingMod;

/// <summary>
/// Sling strap textures. The classic look is webbing; the other modes are
/// generated at runtime, apart from the player's own picture.
/// </summary>
internal static class Textures
{
    /// <summary>
    /// Must match the length of Names; Clamp uses it to keep a stored mode inside 0..10.
    /// </summary>
    public const int Count = 11;
    public static readonly string[] Names =
    {
        "Webbing", "Plain", "Woodland camo", "My picture (strap.png)", "Desert camo", "Urban camo", "Snow camo", "Cobra weave",
        "Braid", "Neoprene", "Carbon",
    };

    // Bumped on every ReloadCustom so straps that reference the picture all refresh.
    public static int Version;

    public static int Clamp(int mode) => Mathf.Clamp(mode, 0, Count - 1);

    /// <summary>
    /// Lazy caches: null means not built yet, and each is filled by the first request for its
    /// pattern.
    /// </summary>
    private static Texture2D webbing, camo, custom, tape, stripes, leather, quilt;
    private static Texture2D desert, urban, snow, cobra, braid, neoprene, carbon;
    private static Texture2D webbingHd, braidCord, ropeFibre;
    private static Texture2D checker, cloth, chevron, dots, net, zigzag;
    private static Texture2D leopard, flames, scales, digital;

    // Decorations for the plain tape strap; index 0 is the plain tape.
    public static Texture2D TapePattern(int pattern)
    {
        // Cases 2 and 4 reuse the strap textures from Get (woodland camo and carbon), so they
        // share the cached objects. Index 0 and any unknown index return the plain tape.
        switch (pattern)
        {
            case 1: return stripes != null ? stripes : (stripes = MakeStripes());
            case 2: return Get(2);
            case 3: return checker != null ? checker : (checker = MakeChecker());
            case 4: return Get(10);
            case 5: return cloth != null ? cloth : (cloth = MakeCloth());
            case 6: return chevron != null ? chevron : (chevron = MakeChevron());
            case 7: return dots != null ? dots : (dots = MakeDots());
            case 8: return net != null ? net : (net = MakeNet());
            case 9: return zigzag != null ? zigzag : (zigzag = MakeZigzag());
            case 10: return TextArt.TapeWords("CAUTION");
            case 11: return leopard != null ? leopard : (leopard = MakeLeopard());
            case 12: return flames != null ? flames : (flames = MakeFlames());
            case 13: return scales != null ? scales : (scales = MakeScales());
            case 14: return digital != null ? digital : (digital = MakeDigital());
            default: return Tape;
        }
    }

    public static Texture2D Tape => tape != null ? tape : (tape = MakeTape());
    public static Texture2D Leather => leather != null ? leather : (leather = MakeLeather());
    public static Texture2D Quilt => quilt != null ? quilt : (quilt = MakeQuilt());
    public static Texture2D WebbingHd => webbingHd != null ? webbingHd : (webbingHd = MakeWebbingHd());
    public static Texture2D BraidCord => braidCord != null ? braidCord : (braidCord = MakeBraidCord());
    public static Texture2D RopeFibre => ropeFibre != null ? ropeFibre : (ropeFibre = MakeRopeFibre());

    /// <summary>
    /// Returns null for mode 1 and for any mode outside 0, 2..10, so callers must handle null for
    /// those modes.
    /// </summary>
    public static Texture2D Get(int mode)
    {
        switch (mode)
        {
            case 0: return webbing != null ? webbing : (webbing = MakeWebbing());
            case 2: return camo != null ? camo : (camo = MakeCamo(WoodlandTones, 0f));
            case 3:
                // The picture is read from disk only on the first request; customTried stops a
                // missing file from being retried every frame. ReloadCustom is the only way to
                // read it again.
                if (!customTried) { customTried = true; custom = LoadCustom(); }
                // With no readable picture, "My picture" shows the webbing texture instead of
                // nothing.
                return custom != null ? custom : (webbing != null ? webbing : (webbing = MakeWebbing()));
            case 4: return desert != null ? desert : (desert = MakeCamo(DesertTones, 2.1f));
            case 5: return urban != null ? urban : (urban = MakeCamo(UrbanTones, 4.3f));
            case 6: return snow != null ? snow : (snow = MakeCamo(SnowTones, 1.2f));
            case 7: return cobra != null ? cobra : (cobra = MakeCobra());
            case 8: return braid != null ? braid : (braid = MakeBraid());
            case 9: return neoprene != null ? neoprene : (neoprene = MakeNeoprene());
            case 10: return carbon != null ? carbon : (carbon = MakeCarbon());
            default: return null;
        }
    }

    // True when the player has actually provided a picture (so random equipping
    // does not silently turn into a plain grey strap).
    public static bool HasCustom { get { Get(3); return custom != null; } }

    /// <summary>
    /// Shared by Get(3) and ReloadCustom; once set, Get no longer calls LoadCustom.
    /// </summary>
    private static bool customTried;

    /// <summary>Force a reload of strap.png, e.g. after the player edited it.</summary>
    public static void ReloadCustom()
    {
        // customTried is set before loading so that a later Get(3) does not repeat the disk read.
        customTried = true;
        custom = LoadCustom();
        // Increased even when loading fails, so anything holding the old picture refreshes and can
        // fall back to webbing.
        Version++;
        if (custom == null)
        {
            Notify.Send("Sling", "Picture not found or unreadable. Put strap.png into UserData/WeaponSling, or .png files into its pictures folder.", 2f);
            // Do not switch the active strap to a blank mode the player cannot see;
            // leave whatever is currently chosen alone.
            return;
        }
        // CustomPath is evaluated again here, which lists the folder a second time; it gives the
        // same file that LoadCustom just read unless the folder changed in between.
        Notify.Send("Sling", "Picture loaded: " + System.IO.Path.GetFileName(CustomPath), 2f);
    }

    // ---- the player's own pictures ------------------------------------------
    //
    // Any .png in UserData/WeaponSling/pictures becomes selectable, and the currently
    // selected one is also what "My picture" uses (falling back to strap.png).

    public static string PicturesDir => Path.Combine(Paths.DataDir, "pictures");

    /// <summary>Picture files, sorted; index 0 is the main strap.png if present.</summary>
    public static string[] PictureFiles()
    {
        // The order here is the index order stored in SlingSettings.CustomPicture: strap.png first
        // when it exists, then the pictures folder sorted case-insensitively. When strap.png is
        // absent, index 0 is the first file in the folder.
        var files = new List<string>();
        try
        {
            var main = Path.Combine(Paths.DataDir, "strap.png");
            if (File.Exists(main)) files.Add(main);
            if (Directory.Exists(PicturesDir))
            {
                var more = Directory.GetFiles(PicturesDir, "*.png");
                Array.Sort(more, StringComparer.OrdinalIgnoreCase);
                files.AddRange(more);
            }
        }
        catch (Exception e) { MelonLogger.Warning("[Sling] Could not list the pictures: " + e.Message); }
        // An error while listing still returns whatever was collected before it, possibly an empty
        // array.
        return files.ToArray();
    }

    /// <summary>The picture used when "My picture" is selected; always a real path.</summary>
    public static string CustomPath
    {
        get
        {
            // The disk is listed on every read of this property.
            var list = PictureFiles();
            int i = SlingSettings.CustomPicture.Value;
            if (i >= 0 && i < list.Length) return list[i];
            // A stored index outside the current list, for example after files were deleted, falls
            // back to strap.png whether or not it exists.
            return Path.Combine(Paths.DataDir, "strap.png");
        }
    }

    /// <summary>Step through the pictures and switch to "My picture".</summary>
    public static void NextPicture(int step)
    {
        var list = PictureFiles();
        if (list.Length == 0)
        {
            Notify.Send("Sling", "No pictures yet. Put .png files into UserData/WeaponSling/pictures (or strap.png into UserData/WeaponSling).", 2f);
            return;
        }
        // C# % keeps the sign of the dividend. For example, with index 0, step -1 and 3 files,
        // this gives -1, and the next line turns it into 2, so stepping backwards wraps to the
        // last file.
        int i = (SlingSettings.CustomPicture.Value + step) % list.Length;
        if (i < 0) i += list.Length;
        SlingSettings.CustomPicture.Value = i;
        // Selecting a picture also switches the strap to mode 3 so the change is visible.
        SlingSettings.TextureMode.Value = 3;    // My picture
        ReloadCustom();
    }

    // ---- procedural textures -------------------------------------------------

    private static Texture2D MakeWebbing()
    {
        // 64x16 strap: two dark rows at each edge, a dashed stitch row at y 3 and 12 (x%8 < 5
        // gives 5 bright texels in every 8), and a 2x2 checker of ±0.05 elsewhere. For example, x
        // 4, y 5 gives (2+2)%2 = 0, so v is 0.77.
        var t = new Texture2D(64, 16);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 64; x++)
            {
                float v = 0.72f;
                if (y <= 1 || y >= 14)
                    v = 0.46f;
                else if (y == 3 || y == 12)
                    v = (x % 8) < 5 ? 1.0f : 0.70f;
                else
                    v += ((x / 2 + y / 2) % 2 == 0 ? 0.05f : -0.05f);

                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeTape()
    {
        var t = new Texture2D(16, 16);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                // Hem shading from the edge inwards: 0.70, then 0.88, then 1.0 for rows 2..13.
                float v = (y == 0 || y == 15) ? 0.70f : (y == 1 || y == 14) ? 0.88f : 1.0f;
                // Scales brightness by 0.94..1.00 with a diagonal sine, a faint ripple across the
                // white tape.
                v *= 0.97f + 0.03f * Mathf.Sin(x * 1.7f + y * 0.4f);
                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    /// <summary>Leather: micro-grain, slow irregular breaks, darkened hem lines.</summary>
    private static Texture2D MakeLeather()
    {
        const int w = 128, h = 64;
        var t = new Texture2D(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Both noise layers wrap at w and h, so the texture tiles without seams.
                float low = VNoise(x, y, 4, 3, w, h);
                float hi = VNoise(x, y, 16, 5, w, h);
                float v = 0.80f + (low - 0.5f) * 0.12f + (hi - 0.5f) * 0.14f;
                // About 3.5% of texels, chosen by a fixed hash, become scuffs; the same texels are
                // chosen on every run.
                if (Hash01(x, y, 9) < 0.035f) v -= 0.14f;        // scratch/scuff
                int edge = Mathf.Min(y, h - 1 - y);
                // Rows 0..3 from each edge are multiplied by 0.62, 0.715, 0.81 and 0.905.
                if (edge < 4) v *= 0.62f + 0.38f * (edge / 4f);  // hem
                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    /// <summary>Quilted webbing: diagonal seams on a 32-texel grid.</summary>
    private static Texture2D MakeQuilt()
    {
        const int px = 64, cells = 2, cell = px / cells;
        var t = new Texture2D(px, px);
        for (int y = 0; y < px; y++)
            for (int x = 0; x < px; x++)
            {
                // dx and dy are positions along the two diagonals within a 32-texel cell. The
                // added + cell makes the remainder of a negative x - y non-negative before the
                // second %.
                int dx = ((x + y) % cell + cell) % cell;
                int dy = ((x - y) % cell + cell) % cell;
                // seam is the distance in texels to the nearest diagonal seam line, which is 0 on
                // a seam.
                float seam = Mathf.Min(Mathf.Min(dx, cell - dx), Mathf.Min(dy, cell - dy));
                // Height is 0.36 on a seam and rises to 1 at 2.4 texels away, giving a sunken
                // stitch line.
                float height = 0.36f + 0.64f * Mathf.Pow(Mathf.Min(1f, seam / 2.4f), 0.8f);
                // A slower sine ramp over 16 texels puffs up the centre of each quilted cell. On a
                // seam, v is about 0.36 * 0.74 ≈ 0.27 before noise.
                float edge = 0.74f + 0.26f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Min(1f, seam / 16f) * 0.5f), 0.8f);
                float v = height * edge + (Hash01(x, y, 4) - 0.5f) * 0.04f;
                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeStripes()
    {
        var t = new Texture2D(32, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // Diagonal bands 4 texels wide. Since 32 is a multiple of the 8-texel period, the
                // pattern continues across the tile edge.
                float v = ((x + y) / 4) % 2 == 0 ? 1.0f : 0.10f;
                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeChecker()
    {
        var t = new Texture2D(32, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // 8x8 squares give a 4x4 checkerboard in one tile.
                float v = ((x / 8 + y / 8) % 2 == 0) ? 1.0f : 0.12f;
                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeCloth()
    {
        var t = new Texture2D(32, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // 2x2 basket weave at ±0.08 around 0.84, plus up to ±0.03 hashed grain.
                float v = 0.84f + ((x / 2 + y / 2) % 2 == 0 ? 0.08f : -0.08f) + (Hash01(x, y, 21) - 0.5f) * 0.06f;
                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeChevron()
    {
        var t = new Texture2D(32, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // v is a triangle wave over each 16 columns (8 at x%16 = 0, 0 at x%16 = 8), which
                // bends the horizontal bands into Vs.
                int v = Mathf.Abs((x % 16) - 8);
                float c = (((y + v) / 4) % 2 == 0) ? 1.0f : 0.12f;
                t.SetPixel(x, y, new Color(c, c, c, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeNet()
    {
        var t = new Texture2D(32, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // Two sets of diagonal lines, 2 texels wide and every 16 texels. The + 32 keeps x
                // - y non-negative, since it is at least -31.
                float c = (((x + y) % 16) < 2 || (((x - y + 32) % 16) < 2)) ? 0.14f : 1.0f;
                t.SetPixel(x, y, new Color(c, c, c, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeZigzag()
    {
        var t = new Texture2D(32, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // Same triangle offset as the chevron, but only 3 of every 8 rows are dark, so it
                // draws thin zigzag lines.
                int v = Mathf.Abs((x % 16) - 8);
                float c = (((y + v) % 8) < 3) ? 0.14f : 1.0f;
                t.SetPixel(x, y, new Color(c, c, c, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeDots()
    {
        var t = new Texture2D(32, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // One dot per 8x8 cell, centred at 3.5. The radius-squared limit of 6.5 gives a
                // radius of about 2.5 texels.
                float dx = (x % 8) - 3.5f, dy = (y % 8) - 3.5f;
                float c = (dx * dx + dy * dy < 6.5f) ? 0.12f : 1.0f;
                t.SetPixel(x, y, new Color(c, c, c, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeLeopard()
    {
        var t = new Texture2D(32, 32);
        // Fixed spot centres, so every run draws the same pattern.
        float[] px = { 7f, 24f, 15f, 30f }, py = { 8f, 5f, 22f, 19f };
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // 99 is larger than any wrapped distance in a 32 tile, which is at most about
                // 22.6.
                float d = 99f;
                for (int i = 0; i < 4; i++)
                {
                    float dx = Mathf.Abs(x - px[i]), dy = Mathf.Abs(y - py[i]);
                    // Wrapped (toroidal) distance, so spots near an edge continue on the opposite
                    // side of the tile.
                    dx = Mathf.Min(dx, 32f - dx); dy = Mathf.Min(dy, 32f - dy);
                    d = Mathf.Min(d, Mathf.Sqrt(dx * dx + dy * dy));
                }
                float c = 1f;
                if (d < 2.4f) c = 0.78f;            // spot fill
                else if (d < 4.6f) c = 0.14f;       // ring stroke
                t.SetPixel(x, y, new Color(c, c, c, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeFlames()
    {
        var t = new Texture2D(32, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // u runs from 0.0625 at the column edges to 0.9375 at x%16 = 7 or 8.
                float u = 1f - Mathf.Abs((x % 16) - 7.5f) / 8f;   // 1 at the column centre
                // Taller at the column centre, with a lighter core below the dark outline.
                float top = 6f + 22f * u * u;
                float core = 3f + 11f * u * u;
                float c = 1f;
                // At the centre column, top is about 25.3 and core about 13.3, so rows below 13
                // are mid-grey, rows 13..25 are dark, and the rest stay white. At the edges, top
                // is about 6.1.
                if (y < top) c = (y < core) ? 0.50f : 0.14f;
                t.SetPixel(x, y, new Color(c, c, c, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeScales()
    {
        var t = new Texture2D(32, 32);
        // Circles radius 8 centred on the four corners and the middle: their arcs
        // share an edge midpoint, so the 16px tiling is seamless.
        float[] cx = { 0f, 16f, 0f, 16f, 8f }, cy = { 0f, 0f, 16f, 16f, 8f };
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // The pattern repeats every 16 texels, so the 32-texel texture holds 2x2 copies.
                float px = x % 16, py = y % 16;
                float d = 99f;
                for (int i = 0; i < 5; i++)
                {
                    float dx = px - cx[i], dy = py - cy[i];
                    // Distance to the nearest circle outline, not to a centre, so only the arcs
                    // are drawn.
                    d = Mathf.Min(d, Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - 8f));
                }
                float c = d < 1.2f ? 0.14f : 1f;     // the ring stroke
                t.SetPixel(x, y, new Color(c, c, c, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeDigital()
    {
        var t = new Texture2D(32, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // 4x4 blocks of one value. The coarse hash on cellX/2 groups neighbouring blocks
                // into 8x8 patches.
                int cellX = x / 4, cellY = y / 4;
                float n = Hash01(cellX, cellY, 5) * 0.6f + Hash01(cellX / 2, cellY / 2, 6) * 0.4f;
                // Three flat levels: dark below 0.38, mid below 0.62, white above.
                float c = n < 0.38f ? 0.22f : n < 0.62f ? 0.55f : 1f;
                t.SetPixel(x, y, new Color(c, c, c, 1f));
            }
        Finish(t);
        return t;
    }

    // Camouflage: a background blended from tones 3, 1 and 0 with stains in tone 2.
    // The bands are blended with a smooth step rather than hard edges.
    private static Texture2D MakeCamo(Color[] tones, float phase)
    {
        var t = new Texture2D(256, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 256; x++)
            {
                // phase shifts the noise along x, so the four camo variants built from the same
                // formula form different blotches.
                float u = x * 0.225f + phase;
                float v = y * 0.28f;
                // Sum of four sines, roughly between -3.7 and 3.7. Thresholds below split it into
                // colour regions.
                float n = Mathf.Sin(u) + Mathf.Sin(v * 1.7f + u * 0.35f) + Mathf.Sin((u + v) * 0.62f + 1.3f) +
                          0.7f * Mathf.Sin(u * 2.1f - v * 1.3f + 4f);

                // Each Smooth01 goes from 0 to 1 across a 0.36-wide band of n, so borders are
                // soft. Applied in order, later tones cover earlier ones: n below -1.38 stays tone
                // 3, n between -1.02 and -0.18 is tone 1, n between 0.18 and 1.22 is tone 0, and n
                // above 1.58 is tone 2.
                float wood = Smooth01(-1.38f, -1.02f, n);   // background (tone 1)
                float tan = Smooth01(-0.18f, 0.18f, n);     // background (tone 0)
                float stain = Smooth01(1.22f, 1.58f, n);    // stains (tone 2)
                Color c = Color.Lerp(tones[3], tones[1], wood);
                c = Color.Lerp(c, tones[0], tan);
                c = Color.Lerp(c, tones[2], stain);

                // ±3% hashed speckle on top of the colour.
                float wear = 0.97f + (Hash01(x, y, 2) - 0.5f) * 0.06f;
                t.SetPixel(x, y, new Color(c.r * wear, c.g * wear, c.b * wear, 1f));
            }
        Finish(t);
        return t;
    }

    /// <summary>
    /// Index order matters to MakeCamo: 0 and 1 are the backgrounds, 2 is the stain colour and 3 is
    /// the colour where n is lowest.
    /// </summary>
    private static readonly Color[] WoodlandTones =
    {
        new Color(0.30f, 0.33f, 0.16f),  // olive
        new Color(0.20f, 0.15f, 0.09f),  // brown
        new Color(0.62f, 0.55f, 0.38f),  // sawgrass
        new Color(0.12f, 0.15f, 0.09f),  // black
    };

    private static readonly Color[] DesertTones =
    {
        new Color(0.78f, 0.66f, 0.45f),  // sand
        new Color(0.60f, 0.47f, 0.30f),  // tan
        new Color(0.88f, 0.80f, 0.62f),  // pale
        new Color(0.42f, 0.33f, 0.21f),  // brown
    };

    private static readonly Color[] UrbanTones =
    {
        new Color(0.55f, 0.57f, 0.60f),  // mid grey
        new Color(0.35f, 0.37f, 0.40f),  // dark grey
        new Color(0.74f, 0.76f, 0.78f),  // light grey
        new Color(0.18f, 0.19f, 0.21f),  // charcoal
    };

    private static readonly Color[] SnowTones =
    {
        new Color(0.93f, 0.95f, 0.97f),  // snow
        new Color(0.76f, 0.81f, 0.88f),  // grey-blue
        new Color(0.98f, 0.98f, 0.99f),  // near-white
        new Color(0.60f, 0.67f, 0.76f),  // shadow
    };

    private static Texture2D MakeCobra()
    {
        var t = new Texture2D(64, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 64; x++)
            {
                // The product of two diagonal sine waves with a period of 8 texels varies v
                // between 0.44 and 0.96, forming a diamond weave.
                float wave = 0.7f + 0.26f * Mathf.Sin(2f * Mathf.PI * (x + y) / 8f)
                                   * Mathf.Sin(2f * Mathf.PI * (x - y) / 8f);
                wave += (Hash01(x, y, 6) - 0.5f) * 0.05f;
                int edge = Mathf.Min(y, 31 - y);
                // Rows 0 and 31 are multiplied by 0.65, and rows 1 and 30 by 0.825.
                if (edge < 2) wave *= 0.65f + 0.175f * edge;
                t.SetPixel(x, y, new Color(wave, wave, wave, 1f));
            }
        Finish(t);
        return t;
    }

    // Flat braid: diagonal bands folded at the centre row into a herringbone,
    // darker along the side rows.
    private static Texture2D MakeBraid()
    {
        var t = new Texture2D(24, 16);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 24; x++)
            {
                // Mirroring y around row 8 makes the bands slope one way in the top half and the
                // other way in the bottom half.
                int fold = Mathf.Abs(y - 8);
                // Bands are 3 texels wide, so 24 columns hold 4 full periods and the texture
                // repeats along its length.
                float v = (((x + fold) / 3) % 2 == 0) ? 0.98f : 0.6f;
                if (y == 0 || y == 15) v = 0.45f;
                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeNeoprene()
    {
        var t = new Texture2D(16, 16);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                // Integer hash of the position; its bits 4..6 give one of 8 levels, spreading v
                // over 0.75..0.85.
                int h = (x * 73856093) ^ (y * 19349663);
                float v = 0.80f + (((h >> 4) & 7) / 7f - 0.5f) * 0.10f;
                // One dark pore every 4 texels in each direction.
                if (x % 4 == 1 && y % 4 == 1) v = 0.55f;
                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    private static Texture2D MakeCarbon()
    {
        var t = new Texture2D(16, 16);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                // 2x2 blocks alternate between light (warp) and dark (weft) tows. Inside each
                // block, a 1-texel checker adds ±0.10 shading.
                bool warp = (x / 2 + y / 2) % 2 == 0;
                float v = warp ? 0.74f - 0.10f * ((x + y) % 2) : 0.34f + 0.10f * ((x + y) % 2);
                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    // Larger webbing: a fine diagonal weave with darker edge bands.
    private static Texture2D MakeWebbingHd()
    {
        const int W = 128, H = 64;
        var t = new Texture2D(W, H);
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Cosine along the diagonal x + 0.7y, with a period of 3.2 texels, draws the
                // slanted weave.
                float v = 0.80f + 0.10f * Mathf.Cos(2f * Mathf.PI * ((x + 0.7f * y) / 3.2f));
                v += 0.05f * Mathf.Sin(2f * Mathf.PI * y / 2f);
                v += (Hash01(x, y, 1) - 0.5f) * 0.06f;
                // The three edge rows on each side drop the weave and alternate between 0.64 and
                // 0.52 along x.
                if (y < 3 || y >= H - 3) v = 0.58f + 0.06f * Mathf.Cos(2f * Mathf.PI * x / 2f);
                else if (y == 3 || y == H - 4) v += 0.07f;       // lighter row inside each edge band
                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    // Braided cord: two diagonal sets of strands, brightest where they cross.
    private static Texture2D MakeBraidCord()
    {
        const int N = 64;
        var t = new Texture2D(N, N);
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // a and b are positions along the two diagonals, each with a period of 16. The
                // second expression brings a negative x - y back into 0..15.
                int a = (x + y) % 16, b = ((x - y) % 16 + 16) % 16;
                // The product of sines ranges from -1 to 1, so c is in 0..1 and v in 0.66..1.0
                // before noise. Where both sines are at their peak the strands cross brightest.
                float c = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * a / 16f) * Mathf.Sin(2f * Mathf.PI * b / 16f);
                float v = 0.66f + 0.34f * c;
                v += (Hash01(x, y, 8) - 0.5f) * 0.05f;
                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    // Rope fibre: value noise streaked along the strap over a fine grain.
    private static Texture2D MakeRopeFibre()
    {
        const int W = 64, H = 64;
        var t = new Texture2D(W, H);
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Scaling y by 4 stretches the noise cells into short streaks. h = 256 matches 64
                // * 4, so the noise still wraps at the bottom edge.
                float fibre = VNoise(x, y * 4, 8, 11, W, 256);
                float v = 0.78f + (fibre - 0.5f) * 0.30f + (Hash01(x, y, 12) - 0.5f) * 0.08f;
                t.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        Finish(t);
        return t;
    }

    /// <summary>
    /// Deterministic integer hash, so every generated texture is identical on each run.
    /// &gt;&gt;&gt; is an unsigned shift; the final mask keeps 16 bits and maps them to 0..1
    /// inclusive.
    /// </summary>
    private static float Hash01(int x, int y, int seed)
    {
        int h = (x * 73856093) ^ (y * 19349663) ^ (seed * 83492791);
        h = (h ^ (h >>> 13)) * 1540483477;
        h = h ^ (h >>> 15);
        return (h & 0xFFFF) / 65535f;
    }

    /// <summary>
    /// Cubic smoothstep: 0 at or below a, 1 at or above b. For example, the midpoint gives t = 0.5
    /// and returns 0.5.
    /// </summary>
    private static float Smooth01(float a, float b, float x)
    {
        float t = Mathf.Clamp01((x - a) / (b - a));
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Value noise: hashed values on a lattice with cell spacing cell, mixed by smoothed bilinear
    /// interpolation.
    /// </summary>
    private static float VNoise(int x, int y, int cell, int seed, int w, int h)
    {
        float fx = x / (float)cell, fy = y / (float)cell;
        int ix = Mathf.FloorToInt(fx), iy = Mathf.FloorToInt(fy);
        float tx = fx - ix, ty = fy - iy;
        tx = tx * tx * (3f - 2f * tx);
        ty = ty * ty * (3f - 2f * ty);
        // Lattice indices wrap after w/cell points, so noise at x = w matches x = 0. For example,
        // with w 128 and cell 16 there are 8 points, and x 127 (ix 7) blends toward point 0.
        // Max(1, ...) avoids % 0 when the cell is larger than the texture.
        int cx = Mathf.Max(1, w / cell), cy = Mathf.Max(1, h / cell);
        float a = Mathf.Lerp(Hash01(ix % cx, iy % cy, seed), Hash01((ix + 1) % cx, iy % cy, seed), tx);
        float b = Mathf.Lerp(Hash01(ix % cx, (iy + 1) % cy, seed), Hash01((ix + 1) % cx, (iy + 1) % cy, seed), tx);
        return Mathf.Lerp(a, b, ty);
    }

    private static void Finish(Texture2D tex)
    {
        // Keeps Unity from unloading the textures while only these static caches refer to them.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Repeat tiling is needed because every pattern here is built to tile along the strap.
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        tex.anisoLevel = 4;
        // Must come last: it uploads the pixels set with SetPixel, and changes made after it would
        // not be shown.
        tex.Apply();
    }

    private static Texture2D LoadCustom()
    {
        try
        {
            // CustomPath decides which file loads, based on the selected picture index.
            var path = CustomPath;
            if (!File.Exists(path))
                return null;

            var bytes = File.ReadAllBytes(path);
            // The method is looked up by reflection and not called directly.
            var convType = Reflect.FindType("UnityEngine.ImageConversion");
            if (convType == null)
            {
                MelonLogger.Warning("[Sling] UnityEngine.ImageConversion not found; strap.png cannot be loaded.");
                return null;
            }

            // Texture2D.LoadImage(byte[]) is not available in the IL2CPP runtime, so go
            // through ImageConversion.LoadImage(Texture2D, byte[]).
            foreach (var m in convType.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "LoadImage")
                    continue;
                var ps = m.GetParameters();
                // Only a two-argument overload that takes the Texture2D first is tried. The second
                // argument is adapted by Reflect.ConvertTo, and an overload whose conversion gives
                // null is skipped.
                if (ps.Length != 2 || ps[0].ParameterType != typeof(Texture2D))
                    continue;
                var data = Reflect.ConvertTo(bytes, ps[1].ParameterType);
                if (data == null)
                    continue;
                // The 2x2 size is a placeholder; LoadImage replaces it with the picture's real
                // size.
                var candidate = new Texture2D(2, 2);
                var ok = m.Invoke(null, new[] { candidate, data });
                // A false return means the bytes could not be decoded, so the next overload is
                // tried. Any non-bool return is treated as success.
                if (ok is bool b && !b)
                    continue;
                Finish(candidate);
                MelonLogger.Msg($"[Sling] Loaded {path} ({candidate.width}x{candidate.height})");
                return candidate;
            }

            MelonLogger.Warning("[Sling] No usable ImageConversion.LoadImage overload; strap.png cannot be loaded.");
        }
        catch (Exception e)
        {
            // Any exception in reading or decoding is logged and ends as a null result, which
            // Get(3) turns into webbing.
            MelonLogger.Warning($"[Sling] Loading strap.png failed: {e.Message}");
        }
        return null;
    }
}
