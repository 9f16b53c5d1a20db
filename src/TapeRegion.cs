/*
 * Tests whether a 2D point lies within a margin-padded convex hull. Set stores an outward unit
 * normal and an offset for each non-degenerate hull edge, plus a padded bounding box. Contains
 * rejects a point on the box first, then on any half-plane.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SlingMod;

// A convex region made of a hull's edge half-planes pushed outward by a margin,
// with a bounding-box pre-check.
internal sealed class TapeRegion
{
    /// <summary>
    /// These arrays grow only when a hull has more edges than before and are otherwise reused;
    /// count says how many entries are live.
    /// </summary>
    private float[] nx = new float[0], ny = new float[0], off = new float[0];
    private int count;
    private float minX, maxX, minY, maxY;

    public bool Valid => count >= 3;

    /// <param name="hull">the region's boundary, a convex hull in CCW order.</param>
    public void Set(List<Vector2> hull, float margin)
    {
        count = 0;
        if (hull == null || hull.Count < 3) return;
        int n = hull.Count;
        if (nx.Length < n)
        {
            nx = new float[n];
            ny = new float[n];
            off = new float[n];
        }
        minX = float.MaxValue;
        maxX = float.MinValue;
        minY = float.MaxValue;
        maxY = float.MinValue;
        for (int i = 0; i < n; i++)
        {
            var a = hull[i];
            var d = hull[(i + 1) % n] - a;
            float len = d.magnitude;
            // Zero-length edges are dropped, so repeated hull points can leave fewer than three
            // edges, and then Valid is false.
            if (len < 1e-7f) continue;
            // This is the right-hand normal of d, which points outward for a CCW hull; edge
            // (0,0)→(1,0) gives (0,-1). Adding margin pushes each side out, so a unit square with
            // margin 0.1 contains (1.05, 0.5).
            float ux = d.y / len;
            float uy = -d.x / len;
            nx[count] = ux;
            ny[count] = uy;
            off[count] = ux * a.x + uy * a.y + margin;
            count++;
            Grow(a, margin);
        }
    }

    public bool Contains(float x, float y)
    {
        if (!Valid || x < minX || x > maxX || y < minY || y > maxY) return false;
        for (int i = 0; i < count; i++)
        {
            if (nx[i] * x + ny[i] * y > off[i]) return false;
        }
        return true;
    }

    private void Grow(Vector2 p, float margin)
    {
        minX = Mathf.Min(minX, p.x - margin);
        maxX = Mathf.Max(maxX, p.x + margin);
        minY = Mathf.Min(minY, p.y - margin);
        maxY = Mathf.Max(maxY, p.y + margin);
    }
}
