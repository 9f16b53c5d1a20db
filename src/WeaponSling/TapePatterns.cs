using UnityEngine;

namespace SlingMod
{
    // The tape's design patterns, with the repeat length, shading kind and
    // roughness each one uses.
    internal static class TapePatterns
    {
        public static readonly string[] Names = { "Plain", "Stripes", "Camo", "Checker", "Carbon", "Cloth", "Chevron", "Dots", "Net", "Zigzag", "Caution", "Leopard", "Flames", "Scales", "Digital camo" };

        public static int Count { get { return Names.Length; } }
        /// <summary>
        /// Out-of-range pattern numbers fall to Plain or to the last pattern.
        /// </summary>
        public static int Clamp(int pattern) { return Mathf.Clamp(pattern, 0, Names.Length - 1); }

        // Only camo (2) brings its own colours.
        public static bool OwnColours(int pattern) { return pattern == 2; }

        public static float Repeat(int pattern, float width)
        {
            // Plain uses a fixed 0.05 and camo 0.3. Caution uses four widths; the rest use one
            // width, at least 0.01. Width 0.04 gives 0.16 for Caution.
            if (pattern == 0) return 0.05f;
            if (pattern == 2) return 0.3f;
            if (pattern == 10) return Mathf.Max(0.01f, width) * 4f;
            return Mathf.Max(0.01f, width);
        }

        public static System.Byte Kind(int pattern, int finish)
        {
            // Finish 3 and 4 override every pattern, so this order matters.
            if (finish == 3) return 8;
            if (finish == 4) return 7;
            if (pattern == 2 || pattern == 5) return 3;
            if (finish == 2 || (pattern == 4 && finish != 0)) return 5;
            return 1;
        }

        // Camo and cloth are rough, carbon smooth; finish 0 raises the
        // roughness and finish 2 lowers it, except on camo and cloth.
        public static float Rough(int pattern, int finish)
        {
            // Camo with finish 0 stays 0.9. Stripes with finish 2 drops from 0.45 to 0.18.
            float r = (pattern == 2 || pattern == 5) ? 0.9f : (pattern == 4 ? 0.3f : 0.45f);
            if (finish == 0) r = Mathf.Max(r, 0.85f);
            else if (finish == 2 && !(pattern == 2 || pattern == 5)) r = Mathf.Min(r, 0.18f);
            return r;
        }
    }
}
