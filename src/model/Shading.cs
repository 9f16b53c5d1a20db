using System;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace SlingMod;

/// <summary>The shading one vertex gets, in one place.</summary>
internal sealed class Surf
{
    public readonly Color Base;
    public readonly byte Kind;
    public readonly float Rough;
    public Surf(Color baseColor, byte kind, float rough) { Base = baseColor; Kind = kind; Rough = rough; }
}

/// <summary>
/// The shading every piece of the sling is drawn with.
///
/// Vertex colour is all the mod has, so the light is worked out here and written into the vertex colours.
/// One sun and one fill direction, in world space, a sky and ground term, and no shadows.
///
/// The view direction is taken from the player's head, so the highlights move
/// as the player moves.
/// </summary>
internal static class Shading
{
    // The two directions, world space, unit length, pointing TOWARD the light.
    private static readonly float SunX, SunY, SunZ;
    private static readonly float FillX, FillY, FillZ;

    // The player's head, refreshed once per rendered frame, taken for the view direction.
    public static float EyeX, EyeY = 1.6f, EyeZ;
    /// <summary>
    /// Until the head is read, HasEye is false and Shade uses a fixed view direction, not EyeY's
    /// 1.6.
    /// </summary>
    public static bool HasEye;

    /// <summary>
    /// -1 never equals a frame count, so the first BeginFrame always reads the head.
    /// </summary>
    private static int frame = -1;

    /// <summary>The single strength gate which makes the lighting drop in low light. 1 = no change.</summary>
    public static float Brightness = 1f;

    static Shading()
    {
        // Normalized once, so the dot products below are cosines. The sun vector given has a
        // length of about 1.0025.
        Normalize(0.35f, 0.85f, 0.40f, out SunX, out SunY, out SunZ);
        Normalize(-0.75f, 0.35f, -0.45f, out FillX, out FillY, out FillZ);
    }

    private static void Normalize(float x, float y, float z, out float ox, out float oy, out float oz)
    {
        float len = Mathf.Sqrt(x * x + y * y + z * z);
        ox = x / len; oy = y / len; oz = z / len;
    }


    public static void BeginFrame()
    {
        int f = Time.frameCount;
        // Called many times per frame, and only the first call reads the head.
        if (f == frame) return;
        frame = f;
        // Cleared first, so a missing or failing head falls back to the fixed view direction.
        HasEye = false;
        try
        {
            Transform? h = BoneLib.Player.Head;
            if (h != null) { Vector3 e = h.position; EyeX = e.x; EyeY = e.y; EyeZ = e.z; HasEye = true; }
        }
        catch (System.Exception) { HasEye = false; }
    }

    private static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;

    private static float SmoothStep(float a, float b, float x)
    {
        // a and b must differ, or this divides by zero. Example: SmoothStep(0, 1, 0.5) = 0.5.
        float t = Clamp01((x - a) / (b - a));
        return t * t * (3f - 2f * t);
    }

    /// <summary>The environment colour for a reflection direction, used for the reflections.</summary>
    private static void Env(float rx, float ry, float rz, float rough, out float er, out float eg, out float eb)
    {
        // The sky-to-ground blend is ±0.05 around the horizon at rough 0 and ±0.45 at rough 1.
        float half = 0.05f + 0.4f * rough;
        float above = SmoothStep(-half, half, ry);

        // above: the sky, brightest straight up and a little colder at the horizon.
        float a = MathF.Pow(Clamp01(ry), 0.6f);
        float skyR = 0.95f - 0.53f * a, skyG = 0.96f - 0.41f * a, skyB = 0.97f - 0.15f * a;

        // below: the ground.
        float b = MathF.Pow(Clamp01(-ry), 0.45f);
        float gndR = 0.42f - 0.37f * b, gndG = 0.40f - 0.35f * b, gndB = 0.36f - 0.315f * b;

        er = gndR + (skyR - gndR) * above;
        eg = gndG + (skyG - gndG) * above;
        eb = gndB + (skyB - gndB) * above;

        float s = 0.06f + 0.35f * rough;
        // At rough 0 the sun highlight ramps up between cosines 0.868 and 0.985. Light is added
        // equally to all channels and may pass 1, and Shade caps it later.
        float fromSun = 1.15f * SmoothStep(1f - s * 2.2f, 1f - s * 0.25f, rx * SunX + ry * SunY + rz * SunZ);
        float fromFill = 0.45f * SmoothStep(1f - s * 3f, 1f - s * 0.4f, rx * FillX + ry * FillY + rz * FillZ);
        float light = fromSun + fromFill;
        er += light; eg += light; eb += light;
    }



    /// <summary>Shading, with no allocation. kind (byte) and rough (float in the pass) come from the parameters. 0 - unshaded, 1 - lambert, 2 - dialectric, 3 - fresnel, 4 - brush, 5 - hard, 6 - emissive, 7 - stripe, 8 - chrome.</summary>
    public static void Shade(byte kind, float rough, float nx, float ny, float nz, float px, float py, float pz,
        float br, float bg, float bb, float ao, out float r, out float g, out float b)
    {
        // Unshaded returns the base colour as it is, with no Brightness and no ao.
        if (kind == 0) { r = br; g = bg; b = bb; return; }

        // Emissive ignores the light and Brightness. Only ao darkens it, and each channel is
        // capped at 1.
        if (kind == 6)
        {
            // Unlit.
            r = (float)System.Math.Min(1.0, br * ao); g = (float)System.Math.Min(1.0, bg * ao); b = (float)System.Math.Min(1.0, bb * ao); return;
        }

        if (kind == 7 || kind == 8)
        {

            // Stripe and chrome first get the kind 1 shading, which falls through to the default
            // highlight below. The base colour becomes the effect's accent.
            Shade(1, rough, nx, ny, nz, px, py, pz, br, bg, bb, ao, out float pr, out float pg, out float pb);
            Color c = StripeEffect(kind == 7 ? 1 : 2, new Color(pr, pg, pb, 1f), new Color(br, bg, bb, 1f), new Vector3(nx, ny, nz), new Vector3(px, py, pz));
            r = c.r; g = c.g; b = c.b; return;
        }

        float vx, vy, vz;
        // Unit vector toward the eye. If the eye is at the point it uses +Z. Without an eye it
        // uses a fixed direction of unit length (0.09 + 0.16 + 0.75 = 1).
        if (HasEye) { vx = EyeX - px; vy = EyeY - py; vz = EyeZ - pz; float L = MathF.Sqrt(vx * vx + vy * vy + vz * vz); if (L > 1e-6f) { float iv = 1f / L; vx *= iv; vy *= iv; vz *= iv; } else { vx = 0f; vy = 0f; vz = 1f; } }
        else { vx = 0.3f; vy = 0.4f; vz = 0.866f; }

        float w = nx * vx + ny * vy + nz * vz;
        // The normal is turned toward the viewer, so a back face is lit like a front face and w is
        // never negative.
        if (w < 0f) { nx = -nx; ny = -ny; nz = -nz; w = -w; }
        // The cap keeps rim at most 1 when the normal is not quite unit length.
        float rim = (float)System.Math.Min(1.0, w);
        float diff = 0.45f + 0.55f * ao;
        float up = ny * 0.5f + 0.5f;
        float skyR = 0.44f + 0.36f * up, skyG = 0.42f + 0.42f * up, skyB = 0.40f + 0.52f * up;
        // Wrapped light reaches 0 at n·sun = -0.3 and 1 when facing the sun.
        float key = Clamp01((nx * SunX + ny * SunY + nz * SunZ + 0.3f) / 1.3f);


        // The view direction mirrored about the normal.
        float rx = 2f * w * nx - vx, ry = 2f * w * ny - vy, rz = 2f * w * nz - vz;

        if (kind == 2)
        {
            // dielectric
            float oneMinusRim = 1f - rim, rimSq = oneMinusRim * oneMinusRim, f = rimSq * rimSq * oneMinusRim * (1f - rough * 0.8f);

            Env(rx, ry, rz, rough, out float er, out float eg, out float eb);
            // Most of a dielectric is its own colour, and the specular grows only on
            // glancing angles, where a plastic really is a mirror.
            float diffuseWeight = 0.15f + 0.85f * rough;
            // f is the Schlick-style (1 - w)^5, cut by roughness. For example, w 0.5 gives 0.031,
            // and 0.031·(1 - 0.8·rough) with roughness.
            float specR = br + (1f - br) * f, specG = bg + (1f - bg) * f, specB = bb + (1f - bb) * f;
            float litR = br * (skyR * 0.3f + key * 0.18f * 1f), litG = bg * (skyG * 0.3f + key * 0.18f * 0.96f), litB = bb * (skyB * 0.3f + key * 0.18f * 0.88f);
            float envGain = 0.92f - 0.3f * rough;
            float k = diff * Brightness;
            r = (float)System.Math.Min(1.0, (litR * diffuseWeight + specR * er * envGain) * k);
            g = (float)System.Math.Min(1.0, (litG * diffuseWeight + specG * eg * envGain) * k);
            b = (float)System.Math.Min(1.0, (litB * diffuseWeight + specB * eb * envGain) * k); return;
        }

        // Diffuse from the sky, the sun and a little fill, then a highlight by kind.
        float fill = Clamp01((nx * FillX + ny * FillY + nz * FillZ) * 0.5f + 0.5f) * 0.12f;
        float dR = skyR * 0.72f + key * 0.5f * 1f + fill;
        float dG = skyG * 0.72f + key * 0.5f * 0.96f + fill;
        float dB = skyB * 0.72f + key * 0.5f * 0.88f + fill;
        float litRd = br * dR, litGd = bg * dG, litBd = bb * dB;
        // The half vector between sun and view, for a Blinn-Phong highlight.
        float hx = SunX + vx, hy = SunY + vy, hz = SunZ + vz;
        float hL = MathF.Sqrt(hx * hx + hy * hy + hz * hz);
        float nDotH = hL > 1e-6f ? Clamp01((nx * hx + ny * hy + nz * hz) / hL) : 0f;
        float rim2 = 1f - rim;
        if (kind == 3)
        { float rim3 = rim2 * rim2 * rim2 * 0.16f; litRd += (br * 0.5f + 0.5f) * rim3; litGd += (bg * 0.5f + 0.5f) * rim3; litBd += (bb * 0.5f + 0.5f) * rim3; }
        else if (kind == 4)
        {
            // A brushed strip: a small highlight and a little sky tint at the rim.
            float hn2 = nDotH * nDotH, hn4 = hn2 * hn2, hn8 = hn4 * hn4;
            // (n·h)^14, from hn8·hn4·hn2.
            float peak = 0.12f * (hn8 * hn4 * hn2) * key;
            float a = ry * 0.5f + 0.5f;
            float tint = 0.05f * rim2 * rim2 * rim2;
            litRd += peak + (0.44f + 0.36f * a) * tint;
            litGd += peak + (0.42f + 0.42f * a) * tint;
            litBd += peak + (0.40f + 0.52f * a) * tint;
        }
        else if (kind == 5)
        {
            // A hard metal: a sharp highlight and some of the environment at the rim.
            float sharp = 0.55f * MathF.Pow(nDotH, 60f);
            Env(rx, ry, rz, 0.2f, out float shR, out float shG, out float shB);
            float r4 = rim2 * rim2;
            float envHere = (0.04f + 0.5f * r4 * r4 * rim2) * 0.8f;
            litRd += sharp + shR * envHere;
            litGd += sharp + shG * envHere;
            litBd += sharp + shB * envHere;
        }
        else
        {

            float spec = 0.18f * MathF.Pow(nDotH, 28f);
            Env(rx, ry, rz, 0.5f, out float shR, out float shG, out float shB);
            litRd += spec + shR * 0.03f;
            litGd += spec + shG * 0.03f;
            litBd += spec + shB * 0.03f;
        }

        // ao scales the result from 0.35 to 1. Each channel is capped at 1.
        float k2 = (0.35f + 0.65f * ao) * Brightness;
        r = (float)System.Math.Min(1.0, litRd * k2); g = (float)System.Math.Min(1.0, litGd * k2); b = (float)System.Math.Min(1.0, litBd * k2);
    }

    /// <summary>An effect on top of the lit colour: 1 an edge highlight towards the eye, 2 chrome that turns to its own colour in low light.
    /// </summary>
    public static Color StripeEffect(int fx, Color lit, Color accent, Vector3 n, Vector3 p)
    {
        if (fx == 1)
        {
            // Edge-lit, stronger in low light.
            if (!HasEye) return lit;
            float dx = EyeX - p.x, dy = EyeY - p.y, dz = EyeZ - p.z;
            float L = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            if (L < 1e-5f) return lit;
            float w = System.Math.Abs((n.x * dx + n.y * dy + n.z * dz) / L);
            float w2 = w * w, w6 = w2 * w2 * w2;
            // t is at most 0.55 at Brightness 0 and 0.3025 at Brightness 1.
            float t = 0.55f * w6 * (0.55f + 0.45f * (1f - Brightness));
            return new Color(
                (float)System.Math.Min(1.0, lit.r + (0.8f + 0.2f * accent.r) * t),
                (float)System.Math.Min(1.0, lit.g + (0.8f + 0.2f * accent.g) * t),
                (float)System.Math.Min(1.0, lit.b + (0.8f + 0.2f * accent.b) * t), 1f);
        }
        if (fx == 2)
        {
            // All the chrome in the mod.
            // As the light drops it blends towards its own colour, so it still reads as chrome at night.
            float whiteness = Clamp01((0.85f - Brightness) * 2.2f);
            if (whiteness <= 0f) return lit;
            float t = 0.92f * whiteness;
            float hiR = (float)System.Math.Min(1.0, accent.r * 1.15f + 0.05f);
            float hiG = (float)System.Math.Min(1.0, accent.g * 1.15f + 0.05f);
            float hiB = (float)System.Math.Min(1.0, accent.b * 1.15f + 0.05f);
            return new Color(lit.r + (hiR - lit.r) * t, lit.g + (hiG - lit.g) * t, lit.b + (hiB - lit.b) * t, 1f);
        }
        return lit;
    }

    /// <summary>The shading of one point, as a colour.</summary>
    public static Color At(byte kind, float rough, Vector3 n, Vector3 p, Color baseColor, float ao)
    {
        Shade(kind, rough, n.x, n.y, n.z, p.x, p.y, p.z, baseColor.r, baseColor.g, baseColor.b, ao, out float r, out float g, out float b);
        return new Color(r, g, b, 1f);
    }
}
