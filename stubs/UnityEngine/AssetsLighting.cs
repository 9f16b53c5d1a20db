// Stand-in for Unity's scene lighting as the mod reads it: RenderSettings (the flat ambient light,
// which the host sets per level), LightProbes.GetInterpolatedProbe (the level has no baked probes,
// so every point gets the ambient probe: the ambient colour times its intensity in the constant
// term) and Rendering.SphericalHarmonicsL2 (27 coefficients, read through [rgb, coefficient]).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class RenderSettings
    {
        // The ambient colour of a new Unity scene.
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
    }

    public static class LightProbes
    {
        public static void GetInterpolatedProbe(Vector3 position, Renderer? renderer, out SphericalHarmonicsL2 probe)
        {
            probe = default;
            Color c = RenderSettings.ambientLight;
            float k = RenderSettings.ambientIntensity;
            probe.AddAmbientLight(new Color(c.r * k, c.g * k, c.b * k, c.a));
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct SphericalHarmonicsL2
    {
        private float shr0, shr1, shr2, shr3, shr4, shr5, shr6, shr7, shr8;
        private float shg0, shg1, shg2, shg3, shg4, shg5, shg6, shg7, shg8;
        private float shb0, shb1, shb2, shb3, shb4, shb5, shb6, shb7, shb8;

        // Ambient light is all in the constant term.
        public void AddAmbientLight(Color color)
        {
            shr0 += color.r;
            shg0 += color.g;
            shb0 += color.b;
        }

        private static int Index(int rgb, int coefficient)
        {
            if (rgb < 0 || rgb > 2 || coefficient < 0 || coefficient > 8) throw new IndexOutOfRangeException("Invalid index!");
            return rgb * 9 + coefficient;
        }

        // rgb: 0 red, 1 green, 2 blue; coefficient 0..8.
        public float this[int rgb, int coefficient]
        {
            get => Index(rgb, coefficient) switch
            {
                0 => shr0, 1 => shr1, 2 => shr2, 3 => shr3, 4 => shr4, 5 => shr5, 6 => shr6, 7 => shr7, 8 => shr8,
                9 => shg0, 10 => shg1, 11 => shg2, 12 => shg3, 13 => shg4, 14 => shg5, 15 => shg6, 16 => shg7, 17 => shg8,
                18 => shb0, 19 => shb1, 20 => shb2, 21 => shb3, 22 => shb4, 23 => shb5, 24 => shb6, 25 => shb7, 26 => shb8,
                _ => 0f,
            };
            set
            {
                switch (Index(rgb, coefficient))
                {
                    case 0: shr0 = value; break; case 1: shr1 = value; break; case 2: shr2 = value; break;
                    case 3: shr3 = value; break; case 4: shr4 = value; break; case 5: shr5 = value; break;
                    case 6: shr6 = value; break; case 7: shr7 = value; break; case 8: shr8 = value; break;
                    case 9: shg0 = value; break; case 10: shg1 = value; break; case 11: shg2 = value; break;
                    case 12: shg3 = value; break; case 13: shg4 = value; break; case 14: shg5 = value; break;
                    case 15: shg6 = value; break; case 16: shg7 = value; break; case 17: shg8 = value; break;
                    case 18: shb0 = value; break; case 19: shb1 = value; break; case 20: shb2 = value; break;
                    case 21: shb3 = value; break; case 22: shb4 = value; break; case 23: shb5 = value; break;
                    case 24: shb6 = value; break; case 25: shb7 = value; break; case 26: shb8 = value; break;
                }
            }
        }
    }
}
