/*
 * Turns one part's colliders into 2D outline points for a slab across an axis, and measures the
 * part's length along that axis. The constructor sorts the colliders once. Box colliders are
 * stored as world-space corner arrays, fixed at construction, and all other colliders are kept for
 * raycasts at query time. Points projects the corners and the slab-crossing edges into the (u, v)
 * plane, adds ray hits, and reuses per-instance scratch arrays. AxialExtent is static and works
 * straight from a collider list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SlingMod;

// A part's colliders as seen by the tape: box colliders as their eight
// world-space corners, every other collider probed with rays.
internal sealed class TapePart
{
    /// <summary>
    /// How far outside the slab centre each ray in Points starts before it is cast back inward.
    /// </summary>
    private const float RayReach = 0.12f;

    // The twelve edges of a box whose corners are indexed by their x/y/z bits.
    private static int[,] BuildBoxEdges()
    {
        // Corners a and a ^ bit differ in one coordinate, so they share an edge. Keeping only b >
        // a lists each of the 8 × 3 / 2 = 12 edges once; for example, corner 0 yields (0,1), (0,2)
        // and (0,4).
        var edges = new int[12, 2];
        int n = 0;
        for (int a = 0; a < 8; a++)
        {
            for (int bit = 1; bit <= 4; bit <<= 1)
            {
                int b = a ^ bit;
                if (b > a)
                {
                    edges[n, 0] = a;
                    edges[n, 1] = b;
                    n++;
                }
            }
        }
        return edges;
    }

    /// <summary>How many boxes and ray colliders this part collected.</summary>
    public int Count => boxes.Count + rayColliders.Count;

    private readonly List<Vector3[]> boxes = new List<Vector3[]>();
    private readonly List<Collider> rayColliders = new List<Collider>();
    /// <summary>
    /// Scratch coordinates of the current box's corners in (u, v, axis). Points fills them before
    /// its edge pass reads them, and they are overwritten for every box and every call.
    /// </summary>
    private readonly float[] cx = new float[8];
    private readonly float[] cy = new float[8];
    private readonly float[] cz = new float[8];

    public TapePart(List<Collider> part)
    {
        foreach (var collider in part)
        {
            if (collider == null) continue;
            BoxCollider bc = null;
            // A failed or throwing cast counts as a non-box collider, so the collider falls
            // through to the ray list.
            try { bc = collider.TryCast<BoxCollider>(); }
            catch (Exception) { bc = null; }
            if (bc != null)
            {
                var t = bc.transform;
                var c = bc.center;
                var e = bc.size * 0.5f;
                var corners = new Vector3[8];
                // Bit 0 of i picks the x side, bit 1 the y side and bit 2 the z side, matching
                // BoxEdges; for example, i = 5 is (+x, -y, +z). Corners move from local to world
                // space once here, so later motion of the part is not reflected.
                for (int i = 0; i < 8; i++)
                {
                    var p = new Vector3(
                        c.x + ((i & 1) == 0 ? -e.x : e.x),
                        c.y + ((i & 2) == 0 ? -e.y : e.y),
                        c.z + ((i & 4) == 0 ? -e.z : e.z));
                    corners[i] = t.TransformPoint(p);
                }
                boxes.Add(corners);
            }
            else rayColliders.Add(collider);
        }
    }

    // The part's outline in the (u, v) plane for the slab z ± half along axis:
    // box corners inside the slab, box edges crossing its two faces, and for the
    // other colliders the nearest hit of each of `rays` rays cast inward around
    // the slab's centre.
    public void Points(Vector3 c, Vector3 axis, Vector3 u, Vector3 v, float z, float half, int rays, List<Vector2> result)
    {
        result.Clear();
        float lo = z - half;
        float hi = z + half;
        foreach (var corners in boxes)
        {
            for (int i = 0; i < 8; i++)
            {
                var d = corners[i] - c;
                cx[i] = Vector3.Dot(d, u);
                cy[i] = Vector3.Dot(d, v);
                cz[i] = Vector3.Dot(d, axis);
                // The 1e-6 tolerance keeps corners that lie on a slab face, because the strict
                // crossing test below skips edges that only touch it.
                if (cz[i] >= lo - 1e-6f && cz[i] <= hi + 1e-6f)
                {
                    result.Add(new Vector2(cx[i], cy[i]));
                }
            }
            for (int ei = 0; ei < 12; ei++)
            {
                int a = BoxEdges[ei, 0];
                int b = BoxEdges[ei, 1];
                for (int side = 0; side < 2; side++)
                {
                    float plane = side == 0 ? lo : hi;
                    float da = cz[a] - plane;
                    float db = cz[b] - plane;
                    // A strictly negative product means the edge's ends lie on opposite sides of
                    // this face. k is the fraction along a→b where it crosses; for example, da =
                    // 0.02 and db = -0.06 give k = 0.25.
                    if (da * db < 0f)
                    {
                        float k = da / (da - db);
                        result.Add(new Vector2(
                            cx[a] + (cx[b] - cx[a]) * k,
                            cy[a] + (cy[b] - cy[a]) * k));
                    }
                }
            }
        }

        if (rayColliders.Count > 0)
        {
            // Ray points are measured from this centre rather than from c. It differs from c only
            // along axis, so their (u, v) coordinates match the box points when u and v are
            // perpendicular to axis.
            var centre = c + axis * z;
            for (int ri = 0; ri < rays; ri++)
            {
                // Rays are spread evenly over a full turn; for example, 8 rays fall at 45° steps.
                float phase = (float)ri / rays * Mathf.PI * 2f;
                var dir = u * Mathf.Cos(phase) + v * Mathf.Sin(phase);
                var ray = new Ray(centre + dir * RayReach, -dir);
                // The starting limit of 0.13 reaches 0.01 past the centre. Each hit lowers the
                // limit to that hit's distance, so a later collider counts only if it is hit
                // nearer the ray's outer start.
                float nearest = 0.13f;
                bool found = false;
                var point = Vector3.zero;
                foreach (var collider in rayColliders)
                {
                    if (collider != null && collider.Raycast(ray, out var hit, nearest))
                    {
                        nearest = hit.distance;
                        point = hit.point;
                        found = true;
                    }
                }
                if (found)
                {
                    var d = point - centre;
                    result.Add(new Vector2(Vector3.Dot(d, u), Vector3.Dot(d, v)));
                }
            }
        }
    }

    // The part's extent along axis around c: rays cast from both ends, else the
    // corners of the colliders' bounds, else ±0.05.
    public static void AxialExtent(List<Collider> part, Vector3 c, Vector3 axis, out float lo, out float hi)
    {
        // Rays start 0.6 beyond c on each side and reach 1.2, so they span c ± 0.6 along axis. lo
        // is the lowest entry from the low end and hi the highest from the high end.
        lo = float.MaxValue;
        hi = float.MinValue;
        bool any = false;
        foreach (var collider in part)
        {
            if (collider == null) continue;
            if (collider.Raycast(new Ray(c - axis * 0.6f, axis), out var loHit, 1.2f))
            {
                lo = Mathf.Min(lo, Vector3.Dot(loHit.point - c, axis));
                any = true;
            }
            if (collider.Raycast(new Ray(c + axis * 0.6f, -axis), out var hiHit, 1.2f))
            {
                hi = Mathf.Max(hi, Vector3.Dot(hiHit.point - c, axis));
                any = true;
            }
        }
        // If nothing was hit, or only one end was hit and the other bound still holds its
        // sentinel, the ray result is dropped and collider bounds are used instead.
        if (any && lo <= hi) return;
        lo = float.MaxValue;
        hi = float.MinValue;
        foreach (var collider in part)
        {
            if (collider == null) continue;
            // These are world-space axis-aligned bounds, so for a rotated part the extent can
            // exceed the collider itself.
            var bounds = collider.bounds;
            var min = bounds.min;
            var max = bounds.max;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z);
                float t = Vector3.Dot(corner - c, axis);
                lo = Mathf.Min(lo, t);
                hi = Mathf.Max(hi, t);
            }
        }
        // The bounds stay inverted only when the list has no non-null collider, which includes an
        // empty list.
        if (lo > hi)
        {
            lo = -0.05f;
            hi = +0.05f;
        }
    }

    private static readonly int[,] BoxEdges = BuildBoxEdges();
}
