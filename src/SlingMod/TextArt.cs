using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SlingMod;

/// <summary>
/// Lettering and emblems drawn into textures at runtime: the dog tag, the
/// patches on the band and the words on caution tape. Letters come from a
/// small 5x7 pixel font kept here. Every texture is made once and cached, so
/// callers share them and never destroy them.
/// </summary>
internal static class TextArt
{
    // 0 none, 1 a name tape with the lettering, 9 the player's picture; the
    // rest are emblems.
    public static readonly string[] PatchNames =
    {
        "None", "Name tape", "Chevrons", "Red cross", "Star", "Flag", "Roundel", "Arrow", "Diamond", "My picture",
    };

    // The font: the characters it can draw, then seven rows per character,
    // each row one base-32 digit whose five bits are the columns, left first.
    private const string Glyphs = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.,!?-'#:+&()";
    private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUV";
    private const string Font =
        "EHHVHHHUHHUHHUEHGGGHESIHHHISVGGUGGVVGGUGGGEHGNHHFHHHVHHHE44444E72222IC"
        + "HIKOKIHGGGGGGVHRLLHHHHHPLJHHEHHHHHEUHHUGGGEHHHLIDUHHUKIHFGGE11UV444444"
        + "HHHHHHEHHHHHA4HHHLLLAHHA4AHHHHHA444V1248GVEHJLPHE4C4444EEH1248VV2421HE"
        + "26AIV22VGU11HE68GUHHEV124888EHHEHHEEHHF12C00000CC0000C484444404EH12404"
        + "000V000C480000AAVAVAA0CC0CC0044V440CIK8LID24888428422248";

    private const int MaxLines = 5;   // a dog tag holds five lines

    private static readonly Dictionary<string, Texture2D> tags = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<string, Texture2D> patches = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<string, Texture2D> tapes = new Dictionary<string, Texture2D>();

    private static readonly Color Steel = new Color(0.74f, 0.75f, 0.77f);
    private static readonly Color SteelRim = new Color(0.56f, 0.57f, 0.6f);
    private static readonly Color Engraved = new Color(0.22f, 0.23f, 0.25f);
    private static readonly Color Edge = new Color(0.12f, 0.12f, 0.1f);
    private static readonly Color Olive = new Color(0.33f, 0.36f, 0.22f);
    private static readonly Color Navy = new Color(0.1f, 0.13f, 0.24f);
    private static readonly Color Gold = new Color(0.86f, 0.68f, 0.3f);
    private static readonly Color Red = new Color(0.75f, 0.1f, 0.1f);
    private static readonly Color White = new Color(0.93f, 0.93f, 0.9f);
    private static readonly Color Blue = new Color(0.12f, 0.25f, 0.55f);
    private static readonly Color Tan = new Color(0.78f, 0.7f, 0.5f);
    private static readonly Color Black = new Color(0.08f, 0.08f, 0.08f);

    /// <summary>
    /// The printable part of a line of lettering: upper case, only what the
    /// font draws (accents are dropped, so É is written E), '/' between
    /// lines, each line at most max characters and at most five lines; ""
    /// when nothing is left.
    /// </summary>
    public static string Clean(string text, int max)
    {
        var lines = new List<string>();
        foreach (string part in (text ?? "").ToUpperInvariant().Normalize(NormalizationForm.FormD).Split('/'))
        {
            var sb = new StringBuilder();
            foreach (char c in part)
                if (c == ' ' || Glyphs.IndexOf(c) >= 0)
                    sb.Append(c);
            string line = sb.ToString().Trim();
            if (line.Length > max)
                line = line.Substring(0, max).TrimEnd();
            if (line.Length > 0 && lines.Count < MaxLines)
                lines.Add(line);
        }
        return string.Join("/", lines);
    }

    /// <summary>Length over width of the plate a patch is drawn on.</summary>
    public static float AspectOf(int patch)
    {
        return patch == 1 ? 4f : patch == 5 ? 1.6f : 1f;
    }

    /// <summary>
    /// The 24 x 40 mm dog tag: a steel plate with a hole at the top and the
    /// lettering engraved, '/' starting a new line. Drawn in its own colours.
    /// </summary>
    public static Texture2D Tag(string text)
    {
        string clean = Clean(text, 10);
        if (tags.TryGetValue(clean, out Texture2D t) && t != null)
            return t;
        const int w = 72, h = 120;
        t = Paint(w, h, 0.6f, (x, y) =>
        {
            // Rounded corners and the hole are see-through, in the plate's
            // colour for shaders without transparency.
            float cx = Mathf.Max(Mathf.Abs(x) - 0.4f, 0f), cy = Mathf.Max(Mathf.Abs(y) - 0.8f, 0f);
            float corner = Mathf.Sqrt(cx * cx + cy * cy);
            float hx = x, hy = y - 0.82f;
            if (corner > 0.18f || hx * hx + hy * hy < 0.01f)
                return new Color(Steel.r, Steel.g, Steel.b, 0f);
            return corner > 0.13f || Mathf.Abs(x) > 0.54f || Mathf.Abs(y) > 0.94f ? SteelRim : Steel;
        });
        Write(t, w, h, clean.Split('/'), Engraved, 1, 6);
        tags[clean] = Finish(t, TextureWrapMode.Clamp);
        return t;
    }

    /// <summary>
    /// A patch for the band, in its own colours: the name tape carries the
    /// lettering on one line, the others are emblems. Null for none (0), the
    /// picture (9) and kinds out of range.
    /// </summary>
    public static Texture2D Patch(int kind, string text)
    {
        if (kind <= 0 || kind == 9 || kind >= PatchNames.Length)
            return null;
        string line = kind == 1 ? Clean(text, 40).Replace('/', ' ') : "";
        string key = kind + "|" + line;
        if (patches.TryGetValue(key, out Texture2D t) && t != null)
            return t;
        float aspect = AspectOf(kind);
        int w = Mathf.RoundToInt(64 * aspect), h = 64;
        t = Paint(w, h, aspect, (x, y) => Emblem(kind, x, y, aspect));
        if (line.Length > 0)
            Write(t, w, h, new[] { line }, Black, 4, 8);
        patches[key] = Finish(t, TextureWrapMode.Clamp);
        return t;
    }

    /// <summary>
    /// A word repeated along tape: dark letters on light grey, about 4:1 and
    /// tileable, for the tape colour to tint.
    /// </summary>
    public static Texture2D TapeWords(string word)
    {
        if (tapes.TryGetValue(word, out Texture2D t) && t != null)
            return t;
        const int w = 128, h = 32;
        t = Paint(w, h, 4f, (x, y) =>
        {
            float v = Mathf.Abs(y) > 0.86f ? 0.8f : 1f;
            return new Color(v, v, v);
        });
        Write(t, w, h, new[] { Clean(word, 20).Replace('/', ' ') }, new Color(0.12f, 0.12f, 0.12f), 2, 4);
        tapes[word] = Finish(t, TextureWrapMode.Repeat);
        return t;
    }

    // One emblem's colour at (x, y): x runs -aspect..aspect, y -1..1 (up).
    private static Color Emblem(int kind, float x, float y, float aspect)
    {
        float ax = Mathf.Abs(x), ay = Mathf.Abs(y);
        if (ax > aspect - 0.08f || ay > 0.92f)
            return Edge;   // the stitched rim round every patch
        float r = Mathf.Sqrt(x * x + y * y);
        switch (kind)
        {
            case 2:   // three chevrons pointing up
                float v = y + 0.9f * ax;
                return ax < 0.72f && v > -0.45f && v < 0.85f && Mathf.Repeat(v + 0.45f, 0.5f) < 0.3f ? Gold : Navy;
            case 3:
                return Mathf.Min(ax, ay) < 0.2f && Mathf.Max(ax, ay) < 0.66f ? Red : White;
            case 4:
                return Star(x, y, 0.8f) ? Gold : Navy;
            case 5:   // stripes with a star on a blue corner
                if (x < -0.3f && y > 0f)
                    return Star(x + 0.95f, y - 0.46f, 0.34f) ? White : Blue;
                return Mathf.FloorToInt((y + 1f) * 3.5f) % 2 == 0 ? Red : White;
            case 6:
                return r < 0.28f ? Red : r < 0.56f ? White : r < 0.84f ? Blue : Olive;
            case 7:
                return (ax < 0.14f && y > -0.75f && y < 0.2f) || (y > 0.05f && y < 0.8f - 1.1f * ax) ? Tan : Olive;
            case 8:
                return ax + ay < 0.36f ? Red : ax + ay < 0.74f ? Gold : Black;
            default:
                return Olive;   // the name tape; its letters are written over it
        }
    }

    // Whether (x, y) lies inside a five-pointed star of radius size, one point up.
    private static bool Star(float x, float y, float size)
    {
        const float sector = 1.2566371f;   // a fifth of a turn
        float a = Mathf.Repeat(Mathf.Atan2(x, y), sector);
        if (a > sector * 0.5f)
            a = sector - a;
        float rho = Mathf.Sqrt(x * x + y * y);
        float px = rho * Mathf.Cos(a), py = rho * Mathf.Sin(a);
        // The inner corner next to the point sits at 0.382 of the radius, 36 degrees off.
        float bx = 0.309f * size, by = 0.2245f * size;
        return (bx - size) * py - by * (px - size) > 0f;
    }

    // A w x h texture coloured by at(x, y), x running -aspect..aspect and y
    // -1..1 upward, each pixel the mean of four samples for smooth edges.
    private static Texture2D Paint(int w, int h, float aspect, Func<float, float, Color> at)
    {
        var t = new Texture2D(w, h);
        for (int py = 0; py < h; py++)
            for (int px = 0; px < w; px++)
            {
                Color sum = new Color(0f, 0f, 0f, 0f);
                for (int s = 0; s < 4; s++)
                {
                    float x = ((px + 0.25f + 0.5f * (s & 1)) / w * 2f - 1f) * aspect;
                    float y = (py + 0.25f + 0.5f * (s >> 1)) / h * 2f - 1f;
                    sum += at(x, y);
                }
                t.SetPixel(px, py, sum * 0.25f);
            }
        return t;
    }

    // Writes the lines centred on the texture, as large as fits up to
    // maxScale font pixels per texture pixel, keeping margin pixels clear;
    // what does not fit even at scale 1 is left out.
    private static void Write(Texture2D t, int w, int h, string[] lines, Color ink, int maxScale, int margin)
    {
        int longest = 0;
        foreach (string l in lines)
            longest = Mathf.Max(longest, l.Length);
        int scale = maxScale;
        while (scale > 1 && ((longest * 6 - 1) * scale > w - 2 * margin || (lines.Length * 9 - 2) * scale > h - 2 * margin))
            scale--;
        int maxChars = (w - 2 * margin + scale) / (6 * scale);
        int count = Mathf.Min(lines.Length, (h - 2 * margin + 2 * scale) / (9 * scale));
        int top = (h + (count * 9 - 2) * scale) / 2;   // texture rows count upward
        for (int i = 0; i < count; i++)
        {
            string line = lines[i].Length > maxChars ? lines[i].Substring(0, maxChars) : lines[i];
            int left = (w - (line.Length * 6 - 1) * scale) / 2;
            for (int c = 0; c < line.Length; c++)
            {
                int g = Glyphs.IndexOf(line[c]);
                if (g < 0)
                    continue;
                for (int row = 0; row < 7; row++)
                {
                    int bits = Digits.IndexOf(Font[g * 7 + row]);
                    for (int col = 0; col < 5; col++)
                    {
                        if ((bits >> (4 - col) & 1) == 0)
                            continue;
                        int x0 = left + (c * 6 + col) * scale, y0 = top - (i * 9 + row + 1) * scale;
                        for (int dy = 0; dy < scale; dy++)
                            for (int dx = 0; dx < scale; dx++)
                                t.SetPixel(x0 + dx, y0 + dy, ink);
                    }
                }
            }
        }
    }

    private static Texture2D Finish(Texture2D t, TextureWrapMode wrap)
    {
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        t.wrapMode = wrap;
        t.filterMode = FilterMode.Bilinear;
        t.Apply();
        return t;
    }
}
