/*
 * Holds a fixed tape palette, where Names and Colors are paired by index and have the same length.
 * StandOut picks the palette entry farthest in RGB from a gun's colour. Apply, Nearest and Next
 * move the tape colour settings through the palette.
 */
using UnityEngine;

namespace SlingMod
{
    // The tape palette, with the nearest-entry lookup used to cycle it.
    internal static class TapePresets
    {
        public static readonly string[] Names = { "Yellow", "Black", "Olive green", "Tan", "White", "Red", "Orange", "Blue", "Pink", "Neon green", "Purple", "Cyan", "Gray", "Brown", "Maroon", "Silver", "Teal", "Lime", "Gold" };
        public static readonly Color[] Colors = new[] {
            new Color(0.95f, 0.80f, 0.05f), new Color(0.05f, 0.05f, 0.05f), new Color(0.24f, 0.30f, 0.12f), new Color(0.72f, 0.62f, 0.42f), new Color(0.92f, 0.92f, 0.92f),
            new Color(0.80f, 0.07f, 0.07f), new Color(0.96f, 0.45f, 0.04f), new Color(0.10f, 0.28f, 0.80f), new Color(0.95f, 0.38f, 0.68f), new Color(0.30f, 0.95f, 0.20f),
            new Color(0.52f, 0.20f, 0.80f), new Color(0.10f, 0.78f, 0.90f), new Color(0.45f, 0.46f, 0.48f), new Color(0.38f, 0.22f, 0.10f), new Color(0.45f, 0.05f, 0.10f),
            new Color(0.70f, 0.72f, 0.75f), new Color(0.05f, 0.52f, 0.48f), new Color(0.64f, 0.86f, 0.10f), new Color(0.80f, 0.62f, 0.12f) };
        // The tape colour for a gun: the palette entry furthest from it,
        // skipping dark tapes when the gun itself is dark.
        public static Color StandOut(Color gun)
        {
            // perceived brightness
            float lum = gun.r * 0.3f + gun.g * 0.59f + gun.b * 0.11f;
            // Starting at -1 lets the first entry that isn't skipped win. Colors[0] is only a
            // fallback.
            Color best = Colors[0]; float bestD = -1f;
            for (int i = 0; i < Colors.Length; i++)
            {
                // a dark tape would not stand out on a dark gun
                Color c = Colors[i];
                float cLum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                // On a dark gun, dark tapes are skipped. For example, olive has a brightness of
                // about 0.26, so it is left out on a black gun.
                if (lum < 0.35f && cLum < 0.45f) continue;
                float dr = c.r - gun.r, dg = c.g - gun.g, db = c.b - gun.b;
                // The squared distance is enough for comparing entries, so no square root is
                // taken.
                float d = dr * dr + dg * dg + db * db;
                if (d > bestD) { bestD = d; best = c; }
            }
            return best;
        }

        public static Color Current => new Color(SlingSettings.TapeR.Value, SlingSettings.TapeG.Value, SlingSettings.TapeB.Value);
        public static void Apply(int index)
        {
            // An out-of-range index is ignored.
            if (index < 0 || index >= Colors.Length) return;
            SlingSettings.TapeR.Value = Colors[index].r; SlingSettings.TapeG.Value = Colors[index].g; SlingSettings.TapeB.Value = Colors[index].b;
        }
        public static int Nearest()
        {
            Color c = Current;
            // 0.0016 is 0.04 squared, so only a colour within 0.04 of an entry counts as that
            // entry. Any other colour returns -1.
            int best = -1; float bestD = 0.0016f;
            for (int i = 0; i < Colors.Length; i++)
            {
                float dr = Colors[i].r - c.r, dg = Colors[i].g - c.g, db = Colors[i].b - c.b;
                float d = dr * dr + dg * dg + db * db;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }
        public static string Next()
        {
            // -1 becomes 0, so a tape colour that isn't in the palette starts the cycle at the
            // first entry; the last entry wraps to 0.
            int next = (Nearest() + 1) % Colors.Length;
            Apply(next); return Names[next];
        }
    }
}
