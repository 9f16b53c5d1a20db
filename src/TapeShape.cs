using System.Collections.Generic;
using UnityEngine;

namespace SlingMod;

// Geometry helpers for the tape outline: a 72-direction ring at 5° steps, an
// orthonormal frame, a convex hull, polygon area and support-function rings.
internal static class TapeShape
{
    /// <summary>
    /// 72 × 5° covers the full circle.
    /// </summary>
    public const int Ring = 72;

    /// <summary>
    /// support is shared scratch, so SupportRing calls must not overlap.
    /// </summary>
    private static readonly float[] cosA, sinA, support;

    static TapeShape()
    {
        cosA = new float[Ring];
        sinA = new float[Ring];
        support = new float[Ring];
        float step = 5f * Mathf.Deg2Rad;
        for (int j = 0; j < Ring; j++)
        {
            cosA[j] = Mathf.Cos(j * step);
            sinA[j] = Mathf.Sin(j * step);
        }
    }

    // Orthonormal frame (u, v, axis).
    public static void Basis(Vector3 axis, out Vector3 u, out Vector3 v)
    {
        // The helper switches when axis is within about 26° of up, so the cross product stays well
        // away from zero. v is unit length only if axis is.
        var helper = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up;
        u = Vector3.Cross(axis, helper).normalized;
        v = Vector3.Cross(axis, u);
    }

    // The unit direction halfway between ring directions f and f + 1.
    public static Vector2 Bisector(float f)
    {
        // f = 0 gives 2.5°.
        float phase = (f + 0.5f) * (5f * Mathf.Deg2Rad);
        return new Vector2(Mathf.Cos(phase), Mathf.Sin(phase));
    }

    /// <summary>
    /// The result is positive when o → a → b turns counter-clockwise.
    /// </summary>
    private static float Cross(Vector2 o, Vector2 a, Vector2 b)
        => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

    // Monotone chain: the hull ring in CCW order, with no collinear points.
    public static List<Vector2> Hull(List<Vector2> pts)
    {
        var p = new List<Vector2>(pts);
        p.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
        int n = p.Count;
        // Fewer than three points come back sorted, not as a hull.
        if (n < 3) return p;
        var h = new List<Vector2>();
        for (int i = 0; i < n; i++)
        {
            while (h.Count >= 2 && Cross(h[h.Count - 2], h[h.Count - 1], p[i]) <= 0) h.RemoveAt(h.Count - 1);
            h.Add(p[i]);
        }
        // The upper chain may not pop below this count, which keeps the finished lower chain
        // intact.
        int lo = h.Count + 1;
        for (int i = n - 2; i >= 0; i--)
        {
            while (h.Count >= lo && Cross(h[h.Count - 2], h[h.Count - 1], p[i]) <= 0) h.RemoveAt(h.Count - 1);
            h.Add(p[i]);
        }
        // The last point added repeats the first.
        h.RemoveAt(h.Count - 1);
        return h;
    }

    public static float Area(List<Vector2> poly)
    {
        float s = 0f;
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % poly.Count];
            s += a.x * b.y - b.x * a.y;
        }
        // Abs makes the result independent of winding; a unit square gives 1.
        return Mathf.Abs(s) * 0.5f;
    }

    // The midpoint of the points' bounding box.
    public static Vector2 BoxCenter(List<Vector2> pts)
    {
        if (pts.Count == 0) return Vector2.zero;
        var min = pts[0]; var max = pts[0];
        foreach (var p in pts) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
        return (min + max) * 0.5f;
    }

    // support[j] = the hull's projection onto direction angle 5j, + gap; ring[j] is
    // where the support lines of directions j and j + 1 meet.
    public static void SupportRing(List<Vector2> hull, Vector2 origin, float gap, Vector2[] ring)
    {
        for (int j = 0; j < Ring; j++)
        {
            float m = float.MinValue;
            for (int i = 0; i < hull.Count; i++)
            {
                float d = (hull[i].x - origin.x) * cosA[j] + (hull[i].y - origin.y) * sinA[j];
                if (d > m) m = d;
            }
            // An empty hull leaves m at float.MinValue.
            support[j] = m + gap;
        }
        for (int j = 0; j < Ring; j++)
        {
            int k = (j + 1) % Ring;
            // Consecutive directions give det = sin 5° ≈ 0.087, also for the 71 → 0 wrap, so this
            // never divides by zero. Ring points are relative to origin, and ring needs at least
            // Ring entries.
            float det = cosA[j] * sinA[k] - sinA[j] * cosA[k];
            ring[j] = new Vector2(
                (support[j] * sinA[k] - support[k] * sinA[j]) / det,
                (cosA[j] * support[k] - cosA[k] * support[j]) / det);
        }
    }
}
