using UnityEngine;

namespace SlingMod
{
    // Everything a tape wrap needs, laid flat.
    internal sealed class TapeSpec
    {
        public Vector3 Center;
        public Vector3 Axis;
        public Color Color = new Color(0.95f, 0.80f, 0.05f);
        public float Width = 0.040f;
        public int Turns = 3;
        public float Offset = 0.001f;
        public int Pattern;       // TapePatterns.*
        public int Finish = 1;
        public int Worn;          // 0..3
        public float Thickness = 0.0006f;   // metres the tape stands off the gun
        public float Tail;        // metres of loose end, 0 = none

        // Every field is a value, so a shallow copy is a full one.
        public TapeSpec Clone() { return (TapeSpec)MemberwiseClone(); }
    }

    // A solved spec: the gun-space frame and, per angular step, the distance
    // the tape is from the spine. PointAt(z, f) is local to the gun, so the
    // same plan fits the held gun and the thumbnail.
    internal sealed class TapePlan
    {
        public TapeSpec Spec;
        public Vector3 Origin, U, V, Axis;
        public Vector2[][] Rings;   // [rings][72], gun-space
        public float ZFirst, ZStep;
        public float Z0, Width, Pitch;
        public int Turns;

        // Where the tape crosses the spine at axial coordinate z, a fraction f
        // of the way round. Bilinear between the two rings and the two angular
        // steps that bracket the point, so the turn keeps its phase past the
        // seam: a fraction, never a rounded index.
        public Vector2 PointAt(float z, float f)
        {
            // S angular steps per ring. Each ring in Rings holds that many points.
            const int S = TapeShape.Ring;
            int ringCount = Rings.Length;
            // Floor keeps the fraction positive for negative f: f = -0.25 gives a = -1 and ff =
            // 0.75, then a wraps to S - 1.
            int a = Mathf.FloorToInt(f);
            float ff = f - a;
            a = ((a % S) + S) % S;
            // Wraps the last step onto step 0 across the seam.
            int an = (a + 1) % S;

            // Fractional ring index. ZStep must not be 0, and at least two rings are needed. With
            // ZFirst 0 and ZStep 0.01, z 0.025 gives r 2 and t 0.5. A z outside the rings clamps
            // to the end ring.
            float g = (z - ZFirst) / ZStep;
            int r;
            float t;
            if (g <= 0f) { r = 0; t = 0f; }
            else if (g >= ringCount - 1) { r = ringCount - 2; t = 1f; }
            else { r = (int)g; t = g - r; }

            Vector2 r0 = Vector2.Lerp(Rings[r][a], Rings[r][an], ff);
            Vector2 r1 = Vector2.Lerp(Rings[r + 1][a], Rings[r + 1][an], ff);
            return Vector2.Lerp(r0, r1, t);
        }
    }
}
