using System.Reflection;
using UnityEngine;

namespace SlingMod;

// How bright the level is around the player, read from the light probes.
//
// It is called at most a few times a second and never per vertex, and it reads only.
// Nothing in RenderSettings is changed.
//
// If the probes give nothing it falls back to the ambient colour and says so, and if reading fails
// it turns itself off with a warning. It must never be able to switch the mod off.
internal static class SceneLight
{
    /// <summary>The luminance that was read, 0..1.</summary>
    public static float Luminance;
    /// <summary>The brightest the luminance has been seen, going down slowly. The mapping uses it, so it follows the light of the level changing.</summary>
    public static float Peak;
    /// <summary>Where it came from, for the status line, so a player can tell whether their maps are being read.</summary>
    public static string Source = "none";

    /// <summary>
    /// Time at which the next sample is allowed.
    /// </summary>
    private static float nextSample;
    /// <summary>
    /// Once set, this stays set for the session, and the level light stays off.
    /// </summary>
    private static bool failed;

    /// <summary>What the brightness is heading for.</summary>
    private static float target = 1f;


    /// <summary>Asked on every vertex update, so it decides at most a few times a second and the rest are free.</summary>
    public static void Update(float dt)
    {
        float strength = Mathf.Clamp01(SlingSettings.SceneLight.Value);
        // A strength below 0.01 counts as off. A target of 1 means no darkening.
        if (strength < 0.01f || failed || !BodyFrame.Valid)
        {
            target = 1f;
        }
        else if (Time.time >= nextSample)
        {
            // 0.4 s between samples, about 2.5 a second.
            nextSample = Time.time + 0.4f;
            try { Sample(strength); }
            catch (System.Exception ex)
            {
                failed = true;
                target = 1f;
                MelonLoader.MelonLogger.Warning("[Sling] Level light could not be read and was turned off: " + ex.Message);
            }
        }
        // Ease towards the target, so the brightness doesn't step when the player enters a tunnel.
        float k = 1f - Mathf.Exp(-2.5f * Mathf.Max(0f, dt));
        // k = 1 - e^(-2.5·dt) gives the same easing at any frame rate. At dt 0.02, k ≈ 0.049. A
        // negative dt gives k 0, so the brightness does not move.
        Shading.Brightness += (target - Shading.Brightness) * k;
    }

    private static void Sample(float strength)
    {
        float lum = ReadProbe(BodyFrame.Origin + Vector3.down * 0.35f);
        // -1 means the probes could not be read. The ambient fallback uses the Rec. 709 luminance
        // weights, with the intensity floored at 0.1.
        if (lum < 0f)
        {
            var c = RenderSettings.ambientLight;
            lum = (c.r * 0.2126f + c.g * 0.7152f + c.b * 0.0722f) * Mathf.Max(0.1f, RenderSettings.ambientIntensity);
            Source = "ambient";
        }

        Luminance = lum;
        // A slowly falling peak, so one darker moment doesn't become the new baseline
        Peak = Mathf.Max(lum, Peak * 0.9995f);
        // Against a peak this low the ratio means little, so no darkening is applied.
        if (Peak < 0.02f) { target = 1f; return; }

        // Example: lum 0.25 and peak 1 give 0.25^0.6 ≈ 0.435, which is clamped to 0.45. With
        // strength 0.5 the target is 0.725.
        float norm = Mathf.Clamp01(lum / Peak);
        norm = Mathf.Pow(norm, 0.6f);
        // Don't go below 45%.
        float mapped = Mathf.Clamp(norm, 0.45f, 1f);
        target = Mathf.Lerp(1f, mapped, strength);
    }


    private static MethodInfo? probeMethod;
    private static PropertyInfo? probeIndexer;
    private static System.Type? probeType;
    private static bool resolved;

    /// <summary>The lighting system's own colour at that point of the level, as a luminance. -1 if it could not be read.</summary>
    private static float ReadProbe(Vector3 position)
    {
        if (!resolved)
        {
            // Set first, so a lookup that throws is never tried again, and the probe then always
            // reports -1.
            resolved = true;
            try
            {
                probeMethod = typeof(LightProbes).GetMethod("GetInterpolatedProbe", BindingFlags.Public | BindingFlags.Static);
                var ps = probeMethod?.GetParameters();
                // The third parameter is by-reference, so its element type is the probe struct
                // itself.
                if (ps != null && ps.Length == 3) probeType = ps[2].ParameterType.GetElementType();
                if (probeType != null) probeIndexer = probeType.GetProperty("Item", new[] { typeof(int), typeof(int) });
            }
            catch { probeMethod = null; }
        }
        if (probeMethod == null || probeType == null || probeIndexer == null) return -1f;

        try
        {
            // SphericalHarmonicsL2 is inline data with no constructor to call, so it has to be made, given to GetInterpolatedProbe which fills it in, and read back through its own indexer.
            var sh = System.Activator.CreateInstance(probeType);
            object[] args = { position, null, sh };
            probeMethod.Invoke(null, args);
            // Invoke writes by-reference results back into the argument array, so the filled value
            // is read from there.
            sh = args[2];

            // Index 0 is the constant term of the red, green and blue channel. That is the environment's flat colour. Higher orders are directional, so we do not read them.
            float r = System.Convert.ToSingle(probeIndexer.GetValue(sh, new object[] { 0, 0 }));
            float g = System.Convert.ToSingle(probeIndexer.GetValue(sh, new object[] { 1, 0 }));
            float b = System.Convert.ToSingle(probeIndexer.GetValue(sh, new object[] { 2, 0 }));
            Source = "light probes";
            float l = r * 0.2126f + g * 0.7152f + b * 0.0722f;
            // NaN counts as unreadable. Abs keeps the luminance from being negative. When reading
            // throws, the indexer is cleared so every later call returns -1 at once.
            return float.IsNaN(l) ? -1f : Mathf.Abs(l);
        }
        catch { probeIndexer = null; return -1f; }
    }
}
