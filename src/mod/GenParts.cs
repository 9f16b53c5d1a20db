/*
 * Generates the triangle meshes for sling hardware by appending vertices and faces to MeshData
 * objects, all in metres with +Y up and +Z toward the front face. Cross-sections are flat float
 * arrays of (x, y, nx, ny) groups that Sweep drags along an outline or Lathe spins about an axis,
 * while Sphere, RBox and Plate build solids directly; outlines come from RRect, EllipsePath and
 * OpenLoop as point lists in the XY plane. Each builder notes the vertex count before adding, so
 * its Quad and Tri indices refer only to the vertices it just appended, and many builders can
 * stack into one MeshData. Fitting, Adjuster and Mount each start a fresh MeshData, take surfaces
 * from Finishes.Get by finish index and dispatch on an integer kind, while Charm adds to a mesh
 * the caller supplies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SlingMod;

/// Procedural part geometry. Every piece that can touch another — fitting eyes, adjuster
/// frames, tags, charms, mount backs — is generated here, in the same units, sharing the
/// same constants.
internal static class Parts
{
    // ---- shared measurements (metres) ------------------------------------------------

    // Every tag hangs in the same position; the band geometry is built around it.
    public const float TagCenterY = -0.036f;
    public const float TagWidth = 0.024f;
    public const float TagHeight = 0.040f;
    public const float TagZ = 0.001f;
    /// <summary>
    /// Depth at which Mount places every ring or loop path, through SetZ, so all three mount styles
    /// hold their metal at the same Z in front of the backing plate.
    /// </summary>
    public const float MountRingZ = 0.0095f;

    // ---- profiles --------------------------------------------------------------------
    // A profile is an outline for sweeping: (x, y, nx, ny) per point, where (x, y) is the
    // offset from the centreline in the working plane and (nx, ny) the outward normal.

    private static int AddV(MeshData m, Vector3 p, Vector3 n, Surf s, float ao)
        => m.AddLit(p, n, Vector2.zero, s.Base, s.Kind, s.Rough, ao);

    /// <summary>
    /// Samples n points counter-clockwise round an ellipse with half-axes a and b, starting at (a,
    /// 0). The normal is the ellipse's gradient (cos/a, sin/b) normalised, so it stays
    /// perpendicular to the curve: for a = 2, b = 1 at 45° the point is (1.414, 0.707) and the
    /// normal (0.447, 0.894), not the radial (0.707, 0.707).
    /// </summary>
    public static float[] ProfEllipse(float a, float b, int n)
    {
        float[] p = new float[n * 4];
        for (int i = 0; i < n; i++)
        {
            // Angles run from 0 up to but not including 2π, so the first point is not repeated;
            // Sweep closes the cross-section by wrapping the last profile point back to the first.
            float ang = Mathf.PI * 2f * i / n, c = Mathf.Cos(ang), s = Mathf.Sin(ang);
            float nx = c / a, ny = s / b, len = Mathf.Sqrt(nx * nx + ny * ny);
            p[i * 4] = a * c;
            p[i * 4 + 1] = b * s;
            p[i * 4 + 2] = nx / len;
            p[i * 4 + 3] = ny / len;
        }
        return p;
    }

    /// Rounded rectangle cross-section.
    public static float[] ProfRRect(float a, float b, float r, int steps)
    {
        // Four corners of steps + 1 points each, four floats per point; steps = 2 gives 12 points.
        // steps must be at least 1, since each arc divides by it.
        float[] p = new float[4 * (steps + 1) * 4];
        int k = 0;
        // Arc centres are inset by r from the corners and listed counter-clockwise from top right,
        // so consecutive arcs are joined by the straight sides; r larger than a or b would make
        // the arcs cross.
        float[] cx = { a - r, -(a - r), -(a - r), a - r }, cy = { b - r, b - r, -(b - r), -(b - r) };
        for (int corner = 0; corner < 4; corner++)
            for (int step = 0; step <= steps; step++)
            {
                // Corner c sweeps from 90c° to 90(c+1)°, so the last point of one arc and the
                // first of the next share the same normal, for example (0, 1) along the top side,
                // and the flat side between them shades flat.
                float ang = (corner * 90f + 90f * step / steps) * Mathf.Deg2Rad;
                float c = Mathf.Cos(ang), s = Mathf.Sin(ang);
                p[k * 4] = cx[corner] + r * c;
                p[k * 4 + 1] = cy[corner] + r * s;
                // On a circular arc the unit direction from the arc centre is already the outward
                // normal, so no gradient step is needed here.
                p[k * 4 + 2] = c;
                p[k * 4 + 3] = s;
                k++;
            }
        return p;
    }

    /// Barrel profile (a cylinder with chamfered ends), y0..y1, chamfer ch.
    public static float[] ProfBarrel(float y0, float y1, float r, float ch) => new float[]
    {
        0f, y0,                       0f, -1f,
        r - ch, y0,                   0f, -1f,
        r - ch, y0,                   0.70710677f, -0.70710677f,
        r, y0 + ch,                   0.70710677f, -0.70710677f,
        r, y0 + ch,                   1f, 0f,
        r, y1 - ch,                   1f, 0f,
        r, y1 - ch,                   0.70710677f, 0.70710677f,
        r - ch, y1,                   0.70710677f, 0.70710677f,
        r - ch, y1,                   0f, 1f,
        0f, y1,                       0f, 1f,
    };

    /// A quarter dome: equator (r,0) up to the pole (0,h).
    public static float[] ProfDome(float r, float h, int steps)
    {
        // steps + 1 points from the equator (t = 0) to the pole (t = π/2) inclusive. Lathe reads x
        // as radius and y as axial height, so the pole row has radius 0 and collapses to a point
        // on the axis, closing the top.
        float[] p = new float[(steps + 1) * 4];
        for (int i = 0; i <= steps; i++)
        {
            float t = Mathf.PI / 2f * i / steps;
            // Same gradient normal as ProfEllipse: for a flat dome with h smaller than r, the
            // normals turn toward the axis faster than t does.
            float nx = Mathf.Cos(t) / r, ny = Mathf.Sin(t) / h, len = Mathf.Sqrt(nx * nx + ny * ny);
            p[i * 4] = r * Mathf.Cos(t);
            p[i * 4 + 1] = h * Mathf.Sin(t);
            p[i * 4 + 2] = nx / len;
            p[i * 4 + 3] = ny / len;
        }
        return p;
    }

    /// Path tangent at point i: the direction from the previous to the next point; an
    /// open path's ends use the end point itself.
    private static Vector3 TangentAt(IList<Vector3> path, int i, bool closed)
    {
        int n = path.Count;
        // Closed paths wrap both neighbours; on an open path the first point uses itself as
        // previous and the last uses itself as next, giving one-sided differences. For the open
        // path (0,0),(1,0),(1,1) the tangents are (1,0), (0.707,0.707) and (0,1): the middle one
        // bisects the corner.
        Vector3 next = closed || i + 1 < n ? path[(i + 1) % n] : path[i];
        Vector3 prev = closed || i > 0 ? path[(i - 1 + n) % n] : path[i];
        Vector3 d = next - prev;
        // Coincident neighbours leave no direction, so up is returned instead of normalising a
        // zero vector.
        return d.sqrMagnitude > 1e-14f ? d.normalized : Vector3.up;
    }

    /// Sweep a profile along an arbitrary path (the profile stays in the XY working plane).
    /// All the wire's shapes are built this way — rings, anchors, shackles, hooks.
    public static void Sweep(MeshData m, IList<Vector3> path, bool closed, float[] prof, Surf s, float ao, bool caps)
    {
        // P is the number of profile points; a path of fewer than two points adds nothing to the
        // mesh.
        int n = path.Count, P = prof.Length / 4;
        if (n < 2) return;
        // Vertices are laid out ring by ring: profile point j of path point i lands at baseV + i*P
        // + j, which the quad loop and the cap loop below both index into.
        int baseV = m.V.Count;
        Vector3[] T = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            T[i] = TangentAt(path, i, closed);
            // The side axis lies in the working plane, perpendicular to the tangent.
            Vector3 e2 = Vector3.Cross(T[i], Vector3.forward);
            // The side axis is tangent × world forward, so a tangent of +X gives -Y. A tangent
            // along Z would make the cross product zero and right is used instead; every path
            // swept in this file lies in a plane of constant Z.
            e2 = e2.sqrMagnitude > 1e-12f ? e2.normalized : Vector3.right;
            for (int j = 0; j < P; j++)
            {
                // Profile x goes along the side axis and profile y along world Z, so the
                // cross-section stays upright in Z rather than twisting with the path; it is
                // perpendicular to the path because the path runs parallel to the XY plane.
                float o0 = prof[j * 4], o1 = prof[j * 4 + 1], n0 = prof[j * 4 + 2], n1 = prof[j * 4 + 3];
                AddV(m, path[i] + e2 * o0 + Vector3.forward * o1,
                        e2 * n0 + Vector3.forward * n1, s, ao);
            }
        }
        // A closed path adds a final band from the last ring back to the first; an open one has n
        // - 1 bands.
        int segs = closed ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            int i2 = (i + 1) % n;
            for (int j = 0; j < P; j++)
            {
                // Every profile is treated as a closed loop: point P - 1 joins back to point 0.
                int j2 = (j + 1) % P;
                m.Quad(baseV + i * P + j, baseV + i2 * P + j, baseV + i2 * P + j2, baseV + i * P + j2);
            }
        }
        // Caps are built only on open paths. Each end gets a centre vertex on the path and its own
        // copies of the end ring's positions carrying the end tangent as normal, so the flat end
        // shades apart from the tube; a triangle fan then closes it.
        if (caps && !closed)
            for (int c = 0; c < 2; c++)
            {
                int at = c == 0 ? 0 : n - 1;
                // The start cap faces back along the path and the end cap faces forward along it.
                Vector3 outward = c == 0 ? -T[at] : T[at];
                int centre = AddV(m, path[at], outward, s, ao);
                int[] ring = new int[P];
                for (int j = 0; j < P; j++)
                    ring[j] = AddV(m, m.V[baseV + at * P + j], outward, s, ao);
                for (int j = 0; j < P; j++) m.Tri(centre, ring[j], ring[(j + 1) % P]);
            }
    }

    /// Surface of revolution about an arbitrary axis. A knurl pulls every other side in
    /// by that fraction and darkens it.
    public static void Lathe(MeshData m, Vector3 center, Vector3 axis, float[] prof, int sides, Surf s,
                             float knurl, float ao)
    {
        // e1 is a helper direction not nearly parallel to the axis; crossing twice gives b and a,
        // two unit vectors perpendicular to the axis and to each other, which span every ring.
        axis = axis.normalized;
        Vector3 e1 = Mathf.Abs(axis.z) < 0.9f ? Vector3.forward : Vector3.right;
        Vector3 b = Vector3.Cross(axis, e1).normalized;
        Vector3 a = Vector3.Cross(axis, b);
        // Each profile row holds radius, axial offset, radial normal part and axial normal part;
        // the mesh gets rows × sides vertices, side k of row j at baseV + j*sides + k.
        int rows = prof.Length / 4, baseV = m.V.Count;
        for (int j = 0; j < rows; j++)
        {
            float r = prof[j * 4], axial = prof[j * 4 + 1], nm = prof[j * 4 + 2], na = prof[j * 4 + 3];
            for (int k = 0; k < sides; k++)
            {
                float ang = Mathf.PI * 2f * k / sides;
                Vector3 radial = b * Mathf.Cos(ang) + a * Mathf.Sin(ang);
                // Knurling pulls every odd side inward by the knurl fraction and scales its
                // ambient occlusion by 0.82, leaving its normal unchanged; with knurl 0.045 and
                // radius 0.0058 the odd sides sit at 0.00554.
                bool bump = knurl > 0f && k % 2 == 1;
                float rr = bump ? r * (1f - knurl) : r;
                AddV(m, center + axis * axial + radial * rr, radial * nm + axis * na,
                     s, bump ? ao * 0.82f : ao);
            }
        }
        // Only neighbouring rows are joined, so an end is closed only where the profile itself
        // reaches radius 0, as ProfBarrel does. Rows repeated at one position with different
        // normals, as at ProfBarrel's chamfer edges, give zero-width bands that make a hard
        // crease.
        for (int j = 0; j < rows - 1; j++)
            for (int k = 0; k < sides; k++)
            {
                int k2 = (k + 1) % sides;
                m.Quad(baseV + j * sides + k, baseV + (j + 1) * sides + k,
                       baseV + (j + 1) * sides + k2, baseV + j * sides + k2);
            }
    }

    /// <summary>
    /// Centres the barrel on center along the axis: length 0.0036 centred at y 0.0018 spans y 0 to
    /// 0.0036. Ambient occlusion is fixed at 1.
    /// </summary>
    public static void Barrel(MeshData m, Vector3 center, Vector3 axis,
                              float length, float r, float ch, int sides, Surf s, float knurl)
        => Lathe(m, center, axis, ProfBarrel(-length * 0.5f, length * 0.5f, r, ch), sides, s, knurl, 1f);

    /// <summary>
    /// Uses a four-step dome, so five rows; it has no base row and stays open at its equator.
    /// </summary>
    public static void Dome(MeshData m, Vector3 p, Vector3 axis, float r, float h, int sides, Surf s)
        => Lathe(m, p, axis, ProfDome(r, h, 4), sides, s, 0f, 1f);

    /// <summary>
    /// Builds rings + 1 latitude rows from the +Y pole (v = 0) to the -Y pole (v = π), each with
    /// sides vertices and no seam duplicate; the pole rows collapse to one point repeated sides
    /// times.
    /// </summary>
    public static void Sphere(MeshData m, Vector3 center, float radius, Surf s,
                              int rings, int sides, Vector3 scale)
    {
        int baseV = m.V.Count;
        for (int r = 0; r <= rings; r++)
        {
            float v = (float)r / rings * Mathf.PI;
            for (int s2 = 0; s2 < sides; s2++)
            {
                float u = (float)s2 / sides * Mathf.PI * 2f;
                Vector3 unit = new Vector3(
                    Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u));
                // For a scaled sphere the unit direction is divided per axis by the scale, which
                // keeps the normal perpendicular to the ellipsoid; scales below 0.01 are clamped
                // to avoid dividing by near zero. With scale (1, 1, 0.8) the direction (0.707, 0,
                // 0.707) gives the normal (0.625, 0, 0.781).
                Vector3 n = new Vector3(
                    unit.x / Mathf.Max(0.01f, scale.x),
                    unit.y / Mathf.Max(0.01f, scale.y),
                    unit.z / Mathf.Max(0.01f, scale.z)).normalized;
                // Scale stretches the unit direction before radius sizes it, so scale (1, 1, 0.8)
                // with radius 0.0024 gives half-depth 0.00192.
                Vector3 p = center + new Vector3(unit.x * scale.x, unit.y * scale.y, unit.z * scale.z) * radius;
                AddV(m, p, n, s, 1f);
            }
        }
        for (int r = 0; r < rings; r++)
            for (int s2 = 0; s2 < sides; s2++)
            {
                int s3 = (s2 + 1) % sides;
                m.Quad(baseV + r * sides + s2, baseV + (r + 1) * sides + s2,
                       baseV + (r + 1) * sides + s3, baseV + r * sides + s3);
            }
    }

    private static float Comp(Vector3 v, int i) => i == 0 ? v.x : (i == 1 ? v.y : v.z);

    public static void RBox(MeshData m, Vector3 center, Vector3 size, float bevel, Surf s, float ao)
    {
        Vector3 h = size * 0.5f;
        float[] ha = { h.x, h.y, h.z };
        // The bevel is limited to 90% of the smallest half-extent so every face keeps a positive
        // inset size. The mount groove of size (0.002, 0.042, 0.0006) with bevel 0.0003 has
        // smallest half 0.0003, so its bevel is cut to 0.00027.
        float b = Mathf.Min(bevel, Mathf.Min(ha[0], Mathf.Min(ha[1], ha[2])) * 0.9f);
        Vector3[] ax = { Vector3.right, Vector3.up, Vector3.forward };

        // Faces.
        for (int a = 0; a < 3; a++)
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                // b1 and b2 are the two axes other than a: Y and Z for X, X and Z for Y, X and Y
                // for Z.
                int b1 = a == 0 ? 1 : 0, b2 = a == 2 ? 1 : 2;
                Vector3 n = ax[a] * sgn;
                // Each face sits at full extent along its normal and is inset by the bevel along
                // both other axes. Faces, bevel strips and corners each get their own vertices so
                // every facet shades flat, 96 vertices per box.
                Vector3 c = center + n * ha[a];
                int p0 = AddV(m, c - ax[b1] * (ha[b1] - b) - ax[b2] * (ha[b2] - b), n, s, ao);
                int p1 = AddV(m, c + ax[b1] * (ha[b1] - b) - ax[b2] * (ha[b2] - b), n, s, ao);
                int p2 = AddV(m, c + ax[b1] * (ha[b1] - b) + ax[b2] * (ha[b2] - b), n, s, ao);
                int p3 = AddV(m, c - ax[b1] * (ha[b1] - b) + ax[b2] * (ha[b2] - b), n, s, ao);
                m.Quad(p0, p1, p2, p3);
            }

        // 12 edge bevels (quads).
        for (int a = 0; a < 3; a++)
            for (int other = a + 1; other < 3; other++)
            {
                // Each of the 12 strips joins the edge of face a (full extent on a, inset on
                // other) to the edge of face other (inset on a, full on other) and runs along the
                // third axis between its inset limits; its normal is the 45° diagonal of the two
                // axes.
                int third = 3 - a - other;
                for (int s1 = -1; s1 <= 1; s1 += 2)
                    for (int s2 = -1; s2 <= 1; s2 += 2)
                    {
                        Vector3 n = (ax[a] * s1 + ax[other] * s2).normalized;
                        Vector3 q00 = center + ax[a] * (s1 * ha[a]) + ax[other] * (s2 * (ha[other] - b)) - ax[third] * (ha[third] - b);
                        Vector3 q10 = center + ax[a] * (s1 * (ha[a] - b)) + ax[other] * (s2 * ha[other]) - ax[third] * (ha[third] - b);
                        Vector3 q11 = center + ax[a] * (s1 * ha[a]) + ax[other] * (s2 * (ha[other] - b)) + ax[third] * (ha[third] - b);
                        Vector3 q12 = center + ax[a] * (s1 * (ha[a] - b)) + ax[other] * (s2 * ha[other]) + ax[third] * (ha[third] - b);
                        int p0 = AddV(m, q00, n, s, ao), p1 = AddV(m, q10, n, s, ao);
                        int p2 = AddV(m, q11, n, s, ao), p3 = AddV(m, q12, n, s, ao);
                        m.Quad(p0, p1, p3, p2);
                    }
            }

        // 8 corner triangles, each facing the cube's diagonal.
        for (int sx = -1; sx <= 1; sx += 2)
            for (int sy = -1; sy <= 1; sy += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    // Each corner triangle uses the inset corner of each of the three faces
                    // meeting there: full extent on one axis, inset on the other two, with the
                    // normal along the cube diagonal.
                    Vector3 n = new Vector3(sx, sy, sz).normalized;
                    int[] signs = { sx, sy, sz };
                    int[] v = new int[3];
                    for (int a = 0; a < 3; a++)
                    {
                        Vector3 p = center;
                        for (int j = 0; j < 3; j++)
                            p += ax[j] * (signs[j] * (j == a ? ha[j] : ha[j] - b));
                        v[a] = AddV(m, p, n, s, ao);
                    }
                    m.Tri(v[0], v[1], v[2]);
                }
    }

    // ---- assemblies ------------------------------------------------------------------

    /// A plate outline swept across z0..z1 with a bevelled front edge and a front cap.
    public static void Plate(MeshData m, IList<Vector3> outline, float z0, float z1, float bevel, Surf s)
    {
        // The centroid is the plain average of the outline points and becomes the fan centre of
        // the front cap, so the cap covers the outline when every point is visible from that
        // average, as with the rounded rectangles and ellipses passed in here.
        int n = outline.Count;
        Vector3 c = Vector3.zero;
        for (int i = 0; i < n; i++) c += outline[i];
        c /= n;
        Vector3[] e1 = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            Vector3 t = TangentAt(outline, i, true);
            // Tangent × forward points outward for a counter-clockwise outline, the order RRect
            // and EllipsePath produce: at a circle's rightmost point the tangent is +Y and this
            // gives +X.
            Vector3 v = Vector3.Cross(t, Vector3.forward);
            e1[i] = v.sqrMagnitude > 1e-12f ? v.normalized : Vector3.right;
        }
        int fc = AddV(m, c + Vector3.forward * z1, Vector3.forward, s, 1f);
        // Five parallel index arrays, one slot per outline point, so the band loop below can pair
        // point i with point i + 1.
        int[] f0 = new int[n], f1 = new int[n], b1 = new int[n], b2 = new int[n], b3 = new int[n];
        // Every outline point yields five vertices: the front point inset by bevel, a copy with
        // the 45° bevel normal, the bevel's foot on the outline at z1 - bevel, a copy with the
        // side normal, and the back edge at z0. The copies give each band a flat normal; occlusion
        // drops from 1 at the front to 0.8 at the back. With z0 -0.0015, z1 0.0015 and bevel
        // 0.0007, the side wall starts at z 0.0008.
        for (int i = 0; i < n; i++)
        {
            Vector3 p = outline[i], out1 = e1[i];
            Vector3 front0 = p - out1 * bevel + Vector3.forward * z1;
            Vector3 front1 = p + Vector3.forward * (z1 - bevel);
            Vector3 back = p + Vector3.forward * z0;
            Vector3 nd = out1 * 0.70710677f + Vector3.forward * 0.70710677f;
            f0[i] = AddV(m, front0, Vector3.forward, s, 1f);
            f1[i] = AddV(m, front0, nd, s, 1f);
            b1[i] = AddV(m, front1, nd, s, 0.9f);
            b2[i] = AddV(m, front1, out1, s, 0.9f);
            b3[i] = AddV(m, back, out1, s, 0.8f);
        }
        // No back cap is built; the plate is open at z0.
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            m.Tri(fc, f0[i], f0[j]);                                    // front cap
            m.Quad(f1[i], b1[i], b1[j], f1[j]);                          // front bevel
            m.Quad(b2[i], b3[i], b3[j], b2[j]);                          // side wall
        }
    }

    // ---- outlines --------------------------------------------------------------------

    public static List<Vector3> RRect(float cx, float cy, float hl, float hw,
                                      float r0, float r1, float r2, float r3, int steps)
    {
        // hl is the half extent along Y and hw along X; r0 to r3 are the top-right, top-left,
        // bottom-left and bottom-right radii. Points run counter-clockwise from the top-right
        // corner's angle 0, steps + 1 per corner, so steps 8 gives 36 points.
        List<Vector3> pts = new List<Vector3>();
        float[] r = { r0, r1, r2, r3 };
        for (int c = 0; c < 4; c++)
        {
            float rr = r[c];
            // Corners 0 and 3 lie on +X and corners 0 and 1 on +Y; each arc centre is inset by
            // that corner's own radius, so corners with different radii still meet the same
            // straight sides.
            float sx = (c == 0 || c == 3) ? hw - rr : -(hw - rr), sy = c < 2 ? hl - rr : -(hl - rr);
            float baseA = c * 90f;
            for (int k = 0; k <= steps; k++)
            {
                float ang = (baseA + 90f * k / steps) * Mathf.Deg2Rad;
                pts.Add(new Vector3(cx + sx + rr * Mathf.Cos(ang), cy + sy + rr * Mathf.Sin(ang), 0f));
            }
        }
        return pts;
    }
    /// <summary>
    /// All four corners share one radius.
    /// </summary>
    public static List<Vector3> RRect(float cx, float cy, float hl, float hw, float rc, int steps)
        => RRect(cx, cy, hl, hw, rc, rc, rc, rc, steps);
    public static List<Vector3> Circle(float cx, float cy, float r, int steps)
        => EllipsePath(cx, cy, r, r, steps);
    /// <summary>
    /// steps points counter-clockwise from (cx + rx, cy) with no repeat of the start, which suits
    /// closed sweeps and Plate, both of which wrap the last point to the first.
    /// </summary>
    public static List<Vector3> EllipsePath(float cx, float cy, float rx, float ry, int steps)
    {
        var pts = new List<Vector3>(steps);
        for (int i = 0; i < steps; i++)
        {
            float a = i / (float)steps * Mathf.PI * 2f;
            pts.Add(new Vector3(cx + rx * Mathf.Cos(a), cy + ry * Mathf.Sin(a), 0f));
        }
        return pts;
    }

    /// Start just after the gap the predicate marks, end just before the next: an open
    /// polyline the sweep can cap off — a visibly broken loop.
    public static List<Vector3> OpenLoop(List<Vector3> full, Predicate<Vector3> isGap)
    {
        // Looks for the first point that is outside the gap while its predecessor is inside, where
        // a run after the gap begins. If there is none, because the predicate marks no point or
        // every point, the input list itself is returned.
        int n = full.Count, gap = -1;
        for (int i = 0; i < n; i++)
            if (isGap(full[(i + n - 1) % n]) && !isGap(full[i])) { gap = i; break; }
        if (gap < 0) return full;
        var pts = new List<Vector3>(n);
        // Collects from that start until the next gap point, so only one run is kept even if the
        // predicate marks several separate gaps.
        for (int k = 0; k < n; k++)
        {
            Vector3 p = full[(gap + k) % n];
            if (isGap(p)) break;
            pts.Add(p);
        }
        return pts;
    }

    // ==== parts: fittings ============================================================

    public static MeshData Fitting(int kind, int finish, float bandHalf, float whipRadius, Color whip,
                                   out float reach, out float fitWidth)
    {
        // Finishes.Get supplies the main and dark surfaces for the finish index.
        Finishes.Get(finish, out Surf metal, out Surf dark);
        MeshData m = new MeshData();
        // The out values are cleared first, so the default ring reports zero reach and width.
        reach = 0f; fitWidth = 0f;
        // Kinds 1 to 5 pick a hardware builder; any other kind, including 0 and negatives, draws a
        // plain ring.
        switch (kind)
        {
            case 1: FitQuickDetach(m, metal, dark, out reach, out fitWidth); break;
            case 2: FitSnapHook(m, metal, dark, out reach, out fitWidth); break;
            case 3: FitClaw(m, metal, dark, out reach, out fitWidth); break;
            case 4: FitCarabiner(m, metal, dark, out reach, out fitWidth); break;
            case 5: FitShackle(m, metal, dark, out reach, out fitWidth); break;
            default:
                FitRing(m, metal.Base, bandHalf);
                break;
        }
        // The whip sleeve is added only when a radius is given and the fitting reports a reach, so
        // the plain ring never gets one. It is a knurled barrel 0.016 long and 12% wider than the
        // whip, spanning y reach to reach + 0.016.
        if (whipRadius > 0f && reach > 0f)
        {
            Surf ws = new Surf(whip, 3, 0.7f);
            Lathe(m, new Vector3(0f, reach + 0.008f, 0f), Vector3.up,
                  ProfBarrel(-0.008f, 0.008f, whipRadius * 1.12f, 0.0007f), 16, ws, 0.1f, 1f);
        }
        return m;
    }

    private static void FitRing(MeshData m, Color metal, float bandHalf)
    {
        // With a band the ring radius is 78% of the band half-width but at least 0.008 (band half
        // 0.0125 gives 0.00975); without one it is 0.011 with a thinner tube. The 0.35 × radius
        // offset lifts its centre above the origin.
        float rr = bandHalf > 0f ? Mathf.Max(0.008f, bandHalf * 0.78f) : 0.011f;
        float rt = bandHalf > 0f ? 0.0022f : 0.002f;
        m.Append(MeshData.Torus(rr, rt, 18, 8, metal), new Vector3(0f, rr * 0.35f, 0f));
    }

    private static void FitQuickDetach(MeshData m, Surf metal, Surf dark, out float reach, out float fitWidth)
    {
        // The body stacks along +Y from the origin: metal flange 0 to 0.0036, knurled dark body
        // 0.0038 to 0.0208, metal collar 0.0201 to 0.0225 and dark post 0.0225 to 0.0299.
        Barrel(m, new Vector3(0f, 0.0018f, 0f), Vector3.up, 0.0036f, 0.0075f, 0.0008f, 28, metal, 0f);
        Barrel(m, new Vector3(0f, 0.0123f, 0f), Vector3.up, 0.0170f, 0.0058f, 0.0007f, 28, dark, 0.045f);
        Barrel(m, new Vector3(0f, 0.0213f, 0f), Vector3.up, 0.0024f, 0.0069f, 0.0006f, 28, metal, 0f);
        Barrel(m, new Vector3(0f, 0.0262f, 0f), Vector3.up, 0.0074f, 0.0036f, 0.0006f, 16, dark, 0f);
        // Two short barrels along Z sit on the body's front at y 0.0125, the outer one reaching z
        // 0.0077.
        Barrel(m, new Vector3(0f, 0.0125f, 0.006f), Vector3.forward, 0.0034f, 0.0034f, 0.0009f, 18, metal, 0f);
        Barrel(m, new Vector3(0f, 0.0125f, 0.0054f), Vector3.forward, 0.0014f, 0.0042f, 0.0003f, 18, dark, 0f);
        float h = 0.0150f, reachY = 0.030f;
        // The loop is a rounded rectangle 0.030 wide (X half 0.015) and 0.015 tall, centred at y
        // 0.0375 so it spans 0.030 to 0.045; reach is its top and fitWidth its width, both on the
        // wire's centreline.
        Sweep(m, RRect(0f, reachY + 0.0075f, 0.0075f, h, 0.0035f, 6), true,
              ProfRRect(0.0019f, 0.0015f, 0.0007f, 2), metal, 1f, false);
        reach = reachY + 0.015f;
        fitWidth = 2f * h;
    }

    /// Rounded-rectangle hook with a spring gate across its opening, a swivel above it
    /// and an eye on top.
    private static void FitSnapHook(MeshData m, Surf metal, Surf dark, out float reach, out float fitWidth)
    {
        // The predicate marks only the bottom-right corner arc, so the kept wire runs from (0.007,
        // 0.0172) over the top, down the left and round to (-0.0012, 0.002), leaving the right
        // side and bottom-right open; the gate at x = hw spans y 0.0067 to 0.0183 across that
        // opening.
        float cy = 0.0125f, hl = 0.0105f, hw = 0.0070f, cr = 0.0058f;
        List<Vector3> pts = OpenLoop(RRect(0f, cy, hl, hw, cr, 8),
                                     p => p.x > 0f && p.y < cy - hl * 0.15f);
        Sweep(m, pts, false, ProfEllipse(0.0022f, 0.0016f, 12), metal, 1f, true);
        float gateZ = 0.0006f;
        // The spring gate runs down the open side, just in front of the hook's wire.
        Sweep(m, new[] { new Vector3(hw, cy + hl * 0.55f, gateZ), new Vector3(hw, cy - hl * 0.55f, gateZ) },
              false, ProfEllipse(0.0014f, 0.0013f, 8), metal, 1f, true);
        // A dark block just right of the gate at x 0.0076, with three thin metal ridges 0.002
        // apart on its front at z 0.0036.
        RBox(m, new Vector3(hw + 0.0006f, cy + hl * 0.05f, 0.002f), new Vector3(0.0044f, 0.008f, 0.0026f), 0.0008f, dark, 1f);
        for (int i = -1; i <= 1; i++)
            RBox(m, new Vector3(hw + 0.0006f, cy + hl * 0.05f + i * 0.002f, 0.0036f),
                 new Vector3(0.004f, 0.0007f, 0.0008f), 0.0002f, metal, 1f);
        // topY = 0.0278 sets the dark swivel from 0.0233 to 0.0323, 0.0003 above the hook's top at
        // 0.023, with metal rings at ±0.005 from its centre.
        float topY = cy + hl + 0.0048f;
        Barrel(m, new Vector3(0f, topY, 0f), Vector3.up, 0.009f, 0.0036f, 0.0006f, 20, dark, 0.05f);
        Barrel(m, new Vector3(0f, topY - 0.005f, 0f), Vector3.up, 0.0012f, 0.0043f, 0.0004f, 20, metal, 0f);
        Barrel(m, new Vector3(0f, topY + 0.005f, 0f), Vector3.up, 0.0012f, 0.0043f, 0.0004f, 20, metal, 0f);
        // The eye sits just above the swivel.
        float rr = 0.0058f;
        // eyeCY = 0.0381, so the eye's lowest point is 0.0323, the swivel top; reach 0.0439 is the
        // eye's top and fitWidth its diameter 0.0116.
        float eyeCY = topY + 0.0045f + rr;
        Sweep(m, Circle(0f, eyeCY, rr, 24), true, ProfEllipse(0.0017f, 0.0017f, 10), metal, 1f, false);
        reach = eyeCY + rr;
        fitWidth = rr * 2f;
    }

    private static void FitClaw(MeshData m, Surf metal, Surf dark, out float reach, out float fitWidth)
    {
        float eyeCY = 0.036f;
        // Plate 0.020 wide and 0.013 tall centred at y 0.036, z -0.0015 to 0.0015; four dark domes
        // sit on its front at x ±0.0077, y ±0.0037 from its centre.
        Plate(m, RRect(0f, eyeCY, 0.0065f, 0.0100f, 0.003f, 5), -0.0015f, 0.0015f, 0.0007f, metal);
        for (int sx = -1; sx <= 1; sx += 2)
            for (int sy = -1; sy <= 1; sy += 2)
                Dome(m, new Vector3(sx * 0.0077f, eyeCY + sy * 0.0037f, 0.0015f),
                     Vector3.forward, 0.0014f, 0.0008f, 12, dark);
        // The claw starts under the plate at (-cr, 0.033), runs down the left side to cy, then
        // every 10° from 180° to 340°, 17 arc points, since 350 passes the 345 limit.
        float cr = 0.0085f, cy = 0.0110f;
        // Open arc: down the left side, then round the bottom to just short of the right.
        List<Vector3> pts = new List<Vector3> { new Vector3(-cr, eyeCY - 0.003f, 0f), new Vector3(-cr, cy, 0f) };
        for (int deg = 180; deg <= 345; deg += 10)
        {
            float ang = deg * Mathf.Deg2Rad;
            pts.Add(new Vector3(cr * Mathf.Cos(ang), cy + cr * Mathf.Sin(ang), 0f));
        }
        Sweep(m, pts, false, ProfEllipse(0.0021f, 0.0016f, 12), metal, 1f, true);
        // A ball sits on the claw's last point, flattened to 80% in Z.
        Sphere(m, pts[pts.Count - 1], 0.0024f, metal, 6, 12, new Vector3(1f, 1f, 0.8f));
        float ang0 = 342f * Mathf.Deg2Rad;
        // A thin dark wire runs from just inside the tip at 342° up to the left side, 0.0004 in
        // front of the claw's centreline.
        Sweep(m, new[]
        {
            new Vector3(cr * Mathf.Cos(ang0) - 0.0008f, cy + cr * Mathf.Sin(ang0) + 0.0012f, 0.0004f),
            new Vector3(-cr + 0.001f, cy + 0.0085f, 0.0004f),
        }, false, ProfEllipse(0.0009f, 0.0009f, 8), dark, 1f, true);
        // reach is the plate's centre, not its top; fitWidth equals the plate's 0.020 width.
        reach = eyeCY;
        fitWidth = 0.020f;
    }

    private static void FitCarabiner(MeshData m, Surf metal, Surf dark, out float reach, out float fitWidth)
    {
        // The right-hand corners take radius 0.012 against 0.0045 on the left, so the gate side is
        // the rounder one.
        float cy = 0.0270f, hl = 0.0250f, hw = 0.0135f;
        // The predicate removes points right of x 0.003375 and below y 0.0195, which lie on the
        // bottom-right arc; as the list starts at the top-right corner's angle 0, the kept run
        // starts at (0.0135, 0.040), goes over the top and down the left, and ends on the
        // bottom-right arc where x first passes 0.003375.
        List<Vector3> loop = OpenLoop(RRect(0f, cy, hl, hw, 0.012f, 0.0045f, 0.0045f, 0.012f, 9),
                                      p => p.x > hw * 0.25f && p.y < cy - hl * 0.30f);
        Sweep(m, loop, false, ProfEllipse(0.0025f, 0.0021f, 14), metal, 1f, true);
        // Gate arm, just in front of the loop, ending beside the loop's tip.
        float gateZ = 0.0009f;
        // The last kept point is the loop's tip, which the gate ends beside.
        Vector3 tip = loop[loop.Count - 1];
        Vector3 shouldered = new Vector3(tip.x + 0.0016f, tip.y + 0.0006f, gateZ);
        // The gate runs down at x hw - 0.0004 from y 0.04075 to 0.0105, then turns to a point
        // 0.0016 right of and 0.0006 above the tip, capped by a dark ball.
        Sweep(m, new[] { new Vector3(hw - 0.0004f, cy + hl * 0.55f, gateZ), new Vector3(hw - 0.0004f, cy - hl * 0.66f, gateZ), shouldered },
              false, ProfEllipse(0.0016f, 0.0014f, 10), metal, 1f, true);
        Sphere(m, shouldered, 0.0024f, dark, 6, 12, Vector3.one);
        // Gate pivot pin and keeper nib on the spine.
        Barrel(m, new Vector3(hw, cy + hl * 0.20f, 0f), Vector3.forward, 0.0076f, 0.0029f, 0.0006f, 18, dark, 0.06f);
        Dome(m, new Vector3(hw, cy + hl * 0.55f, 0.0021f), Vector3.forward, 0.0016f, 0.0009f, 12, dark);
        // reach 0.052 is the loop's top on its centreline; fitWidth 0.027 its width.
        reach = cy + hl;
        fitWidth = 2f * hw;
    }

    private static void FitShackle(MeshData m, Surf metal, Surf dark, out float reach, out float fitWidth)
    {
        // r is both the bow radius and the leg half-spacing, so thk = 2r is the centreline width.
        float r = 0.0105f, thk = 2f * r, cy = 0.0190f;
        List<Vector3> pts = new List<Vector3>();
        // Path: left leg from y 0 up to cy, the bow from 180° down to 0° in 10° steps about (0,
        // cy), then the right leg back down to y 0.
        pts.Add(new Vector3(-r, 0f, 0f));
        pts.Add(new Vector3(-r, cy, 0f));
        for (int deg = 180; deg >= 0; deg -= 10)
        {
            float ang = deg * Mathf.Deg2Rad;
            pts.Add(new Vector3(r * Mathf.Cos(ang), cy + r * Mathf.Sin(ang), 0f));
        }
        pts.Add(new Vector3(r, 0f, 0f));
        Sweep(m, pts, false, ProfEllipse(0.0026f, 0.0026f, 14), metal, 1f, true);
        // A dark pin along Z through the origin, 0.020 long, a six-sided metal head at z 0.0102
        // whose front is at 0.0114, and on that front a flat hexagon of the HexHole surface made
        // from two radius rows at the same axial position.
        Barrel(m, Vector3.zero, Vector3.forward, 0.0200f, 0.0030f, 0.0004f, 16, dark, 0f);
        Barrel(m, new Vector3(0f, 0f, 0.0102f), Vector3.forward, 0.0024f, 0.0052f, 0.0007f, 6, metal, 0f);
        Lathe(m, new Vector3(0f, 0f, 0.0114f), Vector3.forward,
              new float[] { 0f, 0f, 0f, 1f, 0.0021f, 0f, 0f, 1f }, 6,
              HexHole, 0f, 1f);
        // reach 0.0295 is the top of the bow's centreline.
        reach = cy + r;
        fitWidth = thk;
    }

    // ==== parts: adjusters ===========================================================

    public static MeshData Adjuster(int kind, int finish, float bandHalf, Color bandColor)
    {
        Finishes.Get(finish, out Surf metal, out Surf dark);
        MeshData m = new MeshData();
        // Kinds 1 to 5 each add one adjuster; any other kind returns an empty mesh.
        switch (kind)
        {
            case 1: AdjSlide(m, bandHalf, dark.Base); break;
            // Kind 2 is a black plastic frame with a 0.0045 bar; kind 3 uses the metal surface
            // with a 0.004 bar, 0.005 depth and a smaller edge radius.
            case 2: FrameAdj(m, bandHalf, PlasticBlack, 0.0045f, 0.0070f, 0.0165f, 0.0022f, 0.0013f); break;
            case 3: FrameAdj(m, bandHalf, metal, 0.0040f, 0.0050f, 0.0165f, 0.0022f, 0.001f); break;
            case 4: AdjTongue(m, bandHalf, metal, dark, bandColor); break;
            case 5: AdjCordLock(m, metal); break;
        }
        return m;
    }

    /// Where the tape's tail starts and how long it is, per adjuster kind (metres).
    public static float TailStart(int kind) => kind switch { 2 => 0.0125f, 3 => 0.0125f, 4 => 0.0500f, _ => 0f };
    /// <summary>
    /// Kinds 2 and 3 share a tail start of 0.0125 and length 0.085, kind 4 starts at 0.050 with
    /// length 0.075, and every other kind reports zero for both.
    /// </summary>
    public static float TailLength(int kind) => kind switch { 4 => 0.0750f, 2 or 3 => 0.0850f, _ => 0f };

    /// <summary>
    /// PlasticBlack, RubberBlack and HexHole are created together when the class first initialises,
    /// so all are set before any builder reads them whatever their order in the class.
    /// </summary>
    private static readonly Surf PlasticBlack = new Surf(new Color(0.07f, 0.07f, 0.08f), 5, 0.4f);

    private static void AdjSlide(MeshData b, float bandHalf, Color dark)
    {
        // halfX places the frame 0.006 beyond the band on each side.
        float halfX = bandHalf + 0.0060f;
        b.AddBox(new Vector3(0f, 0.0080f, 0f), new Vector3(halfX * 2f, 0.0045f, 0.0070f), dark);
        b.AddBox(new Vector3(0f, -0.0080f, 0f), new Vector3(halfX * 2f, 0.0045f, 0.0070f), dark);
        b.AddBox(Vector3.zero, new Vector3(halfX * 2f, 0.0036f, 0.0056f), dark);
        // The 0.0045-wide posts are flush with the frame's outer edge and 0.0205 tall, exactly
        // spanning the rails' outer faces at ±0.01025.
        b.AddBox(new Vector3(halfX - 0.00225f, 0f, 0f), new Vector3(0.0045f, 0.0205f, 0.0070f), dark);
        b.AddBox(new Vector3(-(halfX - 0.00225f), 0f, 0f), new Vector3(0.0045f, 0.0205f, 0.0070f), dark);
    }

    /// A flat rounded frame around the band with a bar across its middle. Only the
    /// window changes with the band; the bar never does.
    private static void FrameAdj(MeshData m, float bandHalf, Surf s, float bar, float depth,
                                 float span, float corner, float edge)
    {
        // The frame path's X half-width is bcy - bar/2 = bandHalf + bar/2, so the wire's inner
        // edge lands on the band edge: for bandHalf 0.0125 and bar 0.0045 the path sits at 0.01475
        // and the window is 0.025 wide. The crossbar is 2 × bandHalf long, filling that window,
        // while its 0.85 bar height and 0.7 depth stay fixed.
        float bcy = bandHalf + bar;
        Sweep(m, RRect(0f, 0f, span * 0.5f, bcy - bar * 0.5f, corner, 5), true,
              ProfRRect(bar * 0.5f, depth * 0.5f, edge, 2), s, 1f, false);
        RBox(m, new Vector3(0f, 0f, 0.0008f), new Vector3(2f * (bcy - bar), bar * 0.85f, depth * 0.7f), 0.0008f, s, 1f);
    }

    /// The tongue adjuster: a metal frame with a dark tongue down its middle, a dome at
    /// the top, and a band-coloured keeper loop beyond it.
    private static void AdjTongue(MeshData m, float bandHalf, Surf metal, Surf dark, Color bandColor)
    {
        // The frame path sits at X half-width bandHalf + 0.0031; with its 0.0038 wire the inner
        // edge clears the band by 0.0012 each side. span 0.030 runs along Y.
        float cy = bandHalf + 0.0050f, bw = 0.0038f, ds = 0.0050f, span = 0.030f;
        Sweep(m, RRect(0f, 0f, span * 0.5f, cy - bw * 0.5f, 0.0022f, 5), true,
              ProfRRect(bw * 0.5f, ds * 0.5f, 0.0013f, 3), metal, 1f, false);
        // The dark tongue runs from y -0.0153 to 0.0033 in front of the frame at z 0.0034; the
        // dome sits at the frame's top edge, y 0.0148.
        RBox(m, new Vector3(0f, -span * 0.20f, 0.0034f), new Vector3(0.0026f, span * 0.62f, 0.0022f), 0.0008f, dark, 1f);
        Dome(m, new Vector3(0f, span * 0.5f - 0.0002f, ds * 0.5f - 0.0002f), Vector3.forward, 0.0016f, 0.0008f, 12, metal);
        // The keeper is centred 0.030 beyond the frame top, at y 0.045: front and back strips at z
        // ±0.003 and two side strips at x ±(bandHalf + 0.003) close a rectangle round the band in
        // the band's colour.
        float pullCY = span * 0.5f + 0.030f, keeperHalfWidth = bandHalf + 0.0035f;
        Surf keeper = new Surf(bandColor, 4, 0.5f);
        RBox(m, new Vector3(0f, pullCY, 0.003f), new Vector3(2f * keeperHalfWidth, 0.007f, 0.0013f), 0.0004f, keeper, 1f);
        RBox(m, new Vector3(0f, pullCY, -0.003f), new Vector3(2f * keeperHalfWidth, 0.007f, 0.0013f), 0.0004f, keeper, 1f);
        RBox(m, new Vector3(-(bandHalf + 0.003f), pullCY, 0f), new Vector3(0.0013f, 0.007f, 0.007f), 0.0004f, keeper, 1f);
        RBox(m, new Vector3(bandHalf + 0.003f, pullCY, 0f), new Vector3(0.0013f, 0.007f, 0.007f), 0.0004f, keeper, 1f);
    }

    private static void AdjCordLock(MeshData m, Surf metal)
    {
        // Plastic body, a metal button on its front and a rubber foot below.
        Barrel(m, Vector3.zero, Vector3.up, 0.022f, 0.0088f, 0.0014f, 24, PlasticBlack, 0f);
        // The button along Z reaches z 0.0102, past the body's 0.0088 radius.
        Barrel(m, new Vector3(0f, 0.004f, 0.0082f), Vector3.forward, 0.004f, 0.0038f, 0.0008f, 16, metal, 0f);
        RBox(m, new Vector3(0f, -0.007f, 0f), new Vector3(0.014f, 0.003f, 0.015f), 0.0008f, RubberBlack, 1f);
    }

    private static readonly Surf RubberBlack = new Surf(new Color(0.05f, 0.05f, 0.06f), 1, 0.5f);
    /// <summary>
    /// HexHole is the surface the shackle's flat hexagon uses.
    /// </summary>
    private static readonly Surf HexHole = new Surf(new Color(0.03f, 0.03f, 0.035f), 2, 0.6f);

    // ==== parts: tag charms ==========================================================

    /// Tag charms: small ornaments that hang below the origin, most of them from a small
    /// plastic ring.
    public static void Charm(MeshData m, int charm)
    {
        // Finish indices 0, 2 and 3 supply the plastic, gold and chrome surface pairs, independent
        // of any fitting finish.
        Surf plastic, plasticDark; Finishes.Get(0, out plastic, out plasticDark);
        Surf gold, goldDark; Finishes.Get(2, out gold, out goldDark);
        Surf chrome, chromeDark; Finishes.Get(3, out chrome, out chromeDark);
        // Thin round wire profile shared by the charms' hanging loops.
        float[] prof = ProfEllipse(0.0011f, 0.0011f, 8);
        // charm picks one of 21 designs; any other value adds nothing. Most designs hang from a
        // circle of radius 0.0045 centred at y -0.004, whose top reaches 0.0005, just above the
        // origin.
        if (charm == 1)
        {
            // Charm 1: the loop reaches down to y -0.014, exactly where the tag plate, 0.026 wide
            // and 0.044 tall about TagCenterY, begins, since -0.036 + 0.022 = -0.014.
            Sweep(m, EllipsePath(0f, -0.0060f, 0.0055f, 0.0080f, 20), true, prof, plastic, 1f, false);
            Plate(m, RRect(0f, TagCenterY, 0.022f, 0.013f, 0.005f, 5), -0.0008f, 0.0008f, 0.0005f, plastic);
        }
        else if (charm == 2)
        {
            Surf orange = new Surf(new Color(0.95f, 0.45f, 0.05f), 5, 0.3f);
            Sweep(m, EllipsePath(0f, -0.0040f, 0.0050f, 0.0070f, 18), true, prof, plastic, 1f, false);
            // A large orange ring spanning y -0.008 to -0.060; the dark box sits on its right side
            // at x 0.0135.
            Sweep(m, EllipsePath(0f, -0.0340f, 0.0135f, 0.0260f, 28), true, ProfEllipse(0.0026f, 0.0024f, 10), orange, 1f, false);
            RBox(m, new Vector3(0.0135f, -0.0340f, 0f), new Vector3(0.005f, 0.022f, 0.005f), 0.0012f, plasticDark, 1f);
        }
        else if (charm == 3)
        {
            Surf red = new Surf(new Color(0.70f, 0.10f, 0.10f), 3, 0.7f);
            // Charm 3: gold cap from y -0.010 to 0; the red profile continues down from its base,
            // narrowing to 0.005 at -0.032, flaring to radius 0.014 at -0.090 and turning in to
            // 0.006 with the bottom left open; knurl 0.12 ribs it.
            Barrel(m, new Vector3(0f, -0.0050f, 0f), Vector3.up, 0.0100f, 0.0055f, 0.0010f, 14, gold, 0f);
            Lathe(m, new Vector3(0f, 0f, 0f), Vector3.up, new float[]
            {
                0.0055f, -0.0100f, 1f, 0f,    0.0050f, -0.0320f, 1f, 0f,
                0.0050f, -0.0320f, 0.99f, 0.15f, 0.0140f, -0.0900f, 0.99f, 0.15f,
                0.0140f, -0.0900f, 0.7f, -0.7f, 0.0060f, -0.0900f, 0f, -1f,
            }, 20, red, 0.12f, 1f);
        }
        else if (charm == 4)
        {
            Surf dough = new Surf(new Color(0.78f, 0.45f, 0.24f), 2, 0.3f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 4: gold body from y -0.041 to -0.011 with a dark band below; the lathe profile
            // rises from radius 0.0046 at -0.0112 to radius 0 at -0.0048, closing a rounded top.
            Barrel(m, new Vector3(0f, -0.0260f, 0f), Vector3.up, 0.0300f, 0.0048f, 0.0008f, 18, gold, 0f);
            Barrel(m, new Vector3(0f, -0.0415f, 0f), Vector3.up, 0.0020f, 0.0056f, 0.0004f, 18, goldDark, 0f);
            Lathe(m, new Vector3(0f, 0f, 0f), Vector3.up, new float[]
            {
                0.0046f, -0.0112f, 1f, 0f,    0.0046f, -0.0105f, 1f, 0f,
                0.0042f, -0.0085f, 0.95f, 0.30f, 0.0032f, -0.0065f, 0.8f, 0.6f,
                0.0018f, -0.0052f, 0.5f, 0.85f, 0f, -0.0048f, 0f, 1f,
            }, 18, dough, 0f, 1f);
        }
        else if (charm == 5)
        {
            Surf yellow = new Surf(new Color(0.88f, 0.86f, 0.78f), 1, 0.5f);
            Surf black = new Surf(new Color(0.05f, 0.05f, 0.05f), 1, 0.8f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 5: a sphere squashed in Y and Z with a block below, two eyes at x ±0.005 on
            // its front, a small nose box and five teeth 0.0021 apart.
            Sphere(m, new Vector3(0f, -0.0200f, 0f), 0.0125f, yellow, 8, 16, new Vector3(1f, 0.95f, 0.90f));
            RBox(m, new Vector3(0f, -0.0335f, 0.001f), new Vector3(0.012f, 0.0085f, 0.010f), 0.002f, yellow, 1f);
            Sphere(m, new Vector3(-0.005f, -0.0195f, 0.0108f), 0.0034f, black, 5, 10, Vector3.one);
            Sphere(m, new Vector3(0.005f, -0.0195f, 0.0108f), 0.0034f, black, 5, 10, Vector3.one);
            RBox(m, new Vector3(0f, -0.0270f, 0.0112f), new Vector3(0.0022f, 0.0035f, 0.0012f), 0.0004f, black, 1f);
            for (int t = -2; t <= 2; t++)
                RBox(m, new Vector3(t * 0.0021f, -0.0352f, 0.0062f), new Vector3(0.0008f, 0.0030f, 0.0008f), 0.0002f, black, 1f);
        }
        else if (charm == 6)
        {
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 6: a disc along Z of radius 0.0135 with its front at z 0.0012; the dark ring
            // and the two crossing bars sit just in front of it.
            Barrel(m, new Vector3(0f, -0.0215f, 0f), Vector3.forward, 0.0024f, 0.0135f, 0.0005f, 32, chrome, 0f);
            var ring = Circle(0f, -0.0215f, 0.0123f, 32);
            for (int i = 0; i < ring.Count; i++) ring[i] = new Vector3(ring[i].x, ring[i].y, 0.0013f);
            Sweep(m, ring, true, ProfEllipse(0.001f, 0.0009f, 8), chromeDark, 1f, false);
            RBox(m, new Vector3(0f, -0.0215f, 0.0016f), new Vector3(0.0030f, 0.012f, 0.0008f), 0.0002f, chromeDark, 1f);
            RBox(m, new Vector3(0f, -0.0215f, 0.0016f), new Vector3(0.010f, 0.0030f, 0.0008f), 0.0002f, chromeDark, 1f);
        }
        else if (charm == 7)
        {
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            Sweep(m, Circle(0f, -0.0170f, 0.0085f, 24), true, ProfEllipse(0.0020f, 0.0016f, 10), plastic, 1f, false);
            // Charm 7: a long bar from y -0.021 to -0.057 with three short bars on its right side
            // near the bottom.
            RBox(m, new Vector3(0f, -0.0390f, 0f), new Vector3(0.0034f, 0.036f, 0.0030f), 0.0008f, plastic, 1f);
            RBox(m, new Vector3(0.0034f, -0.0500f, 0f), new Vector3(0.005f, 0.0036f, 0.0030f), 0.0006f, plastic, 1f);
            RBox(m, new Vector3(0.0034f, -0.0440f, 0f), new Vector3(0.005f, 0.0036f, 0.0030f), 0.0006f, plastic, 1f);
            RBox(m, new Vector3(0.0028f, -0.0560f, 0f), new Vector3(0.004f, 0.0036f, 0.0030f), 0.0006f, plastic, 1f);
        }
        else if (charm == 8)
        {
            Surf brass = new Surf(new Color(0.95f, 0.45f, 0.05f), 5, 0.3f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 8: two brass barrels along X, the second narrower and to the right, with a
            // dark block above.
            Barrel(m, new Vector3(-0.0030f, -0.0225f, 0f), Vector3.right, 0.0230f, 0.0072f, 0.0012f, 20, brass, 0f);
            Barrel(m, new Vector3(0.0125f, -0.0240f, 0f), Vector3.right, 0.0110f, 0.0046f, 0.0008f, 16, brass, 0f);
            RBox(m, new Vector3(-0.0020f, -0.0150f, 0f), new Vector3(0.0090f, 0.0030f, 0.0070f), 0.0006f, plasticDark, 1f);
        }
        else if (charm == 9) // six tiers, each shifted further sideways
        {
            Surf alloy = new Surf(new Color(0.06f, 0.06f, 0.07f), 5, 0.5f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Tier centres step 0.0072 down from -0.016 and each is 0.0082 tall, so neighbours
            // overlap by 0.001; ox grows with the square of the tier, 0, 0.0007, 0.0028, 0.0063,
            // 0.0112, 0.0175, and the dark block below uses the last offset, 0.0175.
            for (int tier = 0; tier < 6; tier++)
            {
                float h = 0.0082f, y = -0.0160f - tier * 0.0072f;
                float ox = 0.0007f * tier * tier;
                RBox(m, new Vector3(ox, y, 0f), new Vector3(0.0125f, h, 0.0095f), 0.0012f, alloy, 1f);
            }
            RBox(m, new Vector3(0.0175f, -0.0610f, 0f), new Vector3(0.014f, 0.0030f, 0.0105f), 0.0008f, plasticDark, 1f);
            RBox(m, new Vector3(0f, -0.0105f, 0f), new Vector3(0.0105f, 0.0030f, 0.0105f), 0.0006f, plastic, 1f);
        }
        else if (charm == 10)
        {
            Surf od = new Surf(new Color(0.24f, 0.28f, 0.14f), 5, 0.45f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 10: a sphere stretched 1.18 in Y, a neck barrel, a dark side strip and a
            // second loop at x -0.007.
            Sphere(m, new Vector3(0f, -0.0300f, 0f), 0.0125f, od, 8, 16, new Vector3(1f, 1.18f, 1f));
            Barrel(m, new Vector3(0f, -0.0125f, 0f), Vector3.up, 0.0090f, 0.0048f, 0.0008f, 14, plastic, 0f);
            RBox(m, new Vector3(0.0075f, -0.0220f, 0f), new Vector3(0.0022f, 0.0230f, 0.0060f), 0.0006f, plasticDark, 1f);
            Sweep(m, Circle(-0.0070f, -0.0105f, 0.0042f, 14), true, prof, plastic, 1f, false);
        }
        else if (charm == 11)
        {
            Surf dark = new Surf(new Color(0.10f, 0.10f, 0.12f), 2, 0.35f);
            Surf cream = new Surf(new Color(1, 0.96f, 0.72f), 6, 0.0f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 11: knurled body from y -0.051 to -0.009, wider end from -0.0605 to -0.0485,
            // thin cream disc at -0.0614 to -0.0602.
            Barrel(m, new Vector3(0f, -0.0300f, 0f), Vector3.up, 0.0420f, 0.0052f, 0.0007f, 18, dark, 0.05f);
            Barrel(m, new Vector3(0f, -0.0545f, 0f), Vector3.up, 0.0120f, 0.0076f, 0.0010f, 18, dark, 0f);
            Barrel(m, new Vector3(0f, -0.0608f, 0f), Vector3.up, 0.0012f, 0.0062f, 0.0003f, 18, cream, 0f);
            RBox(m, new Vector3(0f, -0.0220f, 0.0055f), new Vector3(0.0034f, 0.0070f, 0.0020f), 0.0006f, plasticDark, 1f);
        }
        else if (charm == 12)
        {
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 12: a profile widening from radius 0.002 at y -0.009 to 0.012 at -0.0345, then
            // stepping in to 0.0105 and stopping there, so the bottom is open; a dark ball sits at
            // its centre.
            Lathe(m, new Vector3(0f, 0f, 0f), Vector3.up, new float[]
            {
                0.0020f, -0.0090f, 1f, 0f,
                0.0060f, -0.0130f, 0.95f, 0.3f, 0.0088f, -0.0220f, 0.98f, 0.15f,
                0.0112f, -0.0330f, 0.99f, 0.10f, 0.0120f, -0.0345f, 0.7f, -0.7f,
                0.0105f, -0.0345f, 0f, -1f,
            }, 20, gold, 0f, 1f);
            Sphere(m, new Vector3(0f, -0.0345f, 0f), 0.0034f, goldDark, 6, 12, Vector3.one);
        }
        else if (charm == 13)
        {
            Surf cream = new Surf(new Color(0.9f, 0.86f, 0.74f), 3, 0.8f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 13: a thin cream ellipse 0.017 by 0.053 with a dark line down its centre and a
            // gold bead at the top.
            Plate(m, EllipsePath(0f, -0.0340f, 0.0085f, 0.0265f, 28), -0.0006f, 0.0006f, 0.0003f, cream);
            RBox(m, new Vector3(0f, -0.0340f, 0.0009f), new Vector3(0.001f, 0.056f, 0.0008f), 0.0002f, plasticDark, 1f);
            Sphere(m, new Vector3(0f, -0.0105f, 0f), 0.0028f, gold, 6, 12, Vector3.one);
        }
        else if (charm == 14)
        {
            Surf white = new Surf(new Color(0.92f, 0.92f, 0.88f), 1, 0.6f);
            Surf needleRed = new Surf(new Color(0.85f, 0.10f, 0.08f), 5, 0.4f);
            Surf tick = new Surf(new Color(0.08f, 0.08f, 0.08f), 1, 0.8f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 14: a gold case of radius 0.015 along Z with its front at 0.0035, a white face
            // just in front, red and white needle halves above and below the centre at y -0.026,
            // and four ticks round it.
            Barrel(m, new Vector3(0f, -0.0260f, 0f), Vector3.forward, 0.0070f, 0.0150f, 0.0008f, 32, gold, 0f);
            Barrel(m, new Vector3(0f, -0.0260f, 0.0036f), Vector3.forward, 0.0008f, 0.0128f, 0.0002f, 32, white, 0f);
            RBox(m, new Vector3(0f, -0.0213f, 0.0046f), new Vector3(0.0018f, 0.0094f, 0.0006f), 0.0002f, needleRed, 1f);
            RBox(m, new Vector3(0f, -0.0307f, 0.0046f), new Vector3(0.0018f, 0.0094f, 0.0006f), 0.0002f, white, 1f);
            RBox(m, new Vector3(0f, -0.0150f, 0.0042f), new Vector3(0.0012f, 0.0030f, 0.0004f), 0.0001f, tick, 1f);
            RBox(m, new Vector3(0f, -0.0370f, 0.0042f), new Vector3(0.0012f, 0.0030f, 0.0004f), 0.0001f, tick, 1f);
            RBox(m, new Vector3(0.0105f, -0.0260f, 0.0042f), new Vector3(0.0030f, 0.0012f, 0.0004f), 0.0001f, tick, 1f);
            RBox(m, new Vector3(-0.0105f, -0.0260f, 0.0042f), new Vector3(0.0030f, 0.0012f, 0.0004f), 0.0001f, tick, 1f);
        }
        else if (charm == 15)
        {
            Surf glow = new Surf(new Color(0.35f, 1.0f, 0.25f), 6, 0.0f);
            Surf ring = new Surf(new Color(0.9f, 0.92f, 0.9f), 1, 0.6f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 15: a glowing tube from y -0.060 to -0.010 with a ring at each end.
            Barrel(m, new Vector3(0f, -0.0350f, 0f), Vector3.up, 0.0500f, 0.0042f, 0.0008f, 14, glow, 0f);
            Barrel(m, new Vector3(0f, -0.0105f, 0f), Vector3.up, 0.0030f, 0.0046f, 0.0004f, 14, ring, 0f);
            Barrel(m, new Vector3(0f, -0.0595f, 0f), Vector3.up, 0.0030f, 0.0046f, 0.0004f, 14, ring, 0f);
        }
        else if (charm == 16)
        {
            Surf trollBody = new Surf(new Color(1.0f, 0.82f, 0.1f), 5, 0.3f);
            Surf trollBelly = new Surf(new Color(0.96f, 0.48f, 0.06f), 5, 0.35f);
            Surf trollEye = new Surf(new Color(0.04f, 0.04f, 0.04f), 5, 0.2f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 16: body and head spheres, a belly patch, two eyes and two side lobes scaled
            // thin in X.
            Sphere(m, new Vector3(0f, -0.0300f, -0.001f), 0.0115f, trollBody, 8, 16, new Vector3(1f, 0.85f, 1.25f));
            Sphere(m, new Vector3(0f, -0.0165f, 0.0040f), 0.0072f, trollBody, 7, 14, Vector3.one);
            RBox(m, new Vector3(0f, -0.0180f, 0.0122f), new Vector3(0.0088f, 0.0030f, 0.0050f), 0.0010f, trollBelly, 1f);
            Sphere(m, new Vector3(-0.0036f, -0.0150f, 0.0098f), 0.0014f, trollEye, 4, 8, Vector3.one);
            Sphere(m, new Vector3(0.0036f, -0.0150f, 0.0098f), 0.0014f, trollEye, 4, 8, Vector3.one);
            Sphere(m, new Vector3(-0.0105f, -0.0295f, -0.002f), 0.0062f, trollBody, 5, 10, new Vector3(0.5f, 0.8f, 1.3f));
            Sphere(m, new Vector3(0.0105f, -0.0295f, -0.002f), 0.0062f, trollBody, 5, 10, new Vector3(0.5f, 0.8f, 1.3f));
        }
        else if (charm == 17) // dice
        {
            Surf diceFace = new Surf(new Color(0.93f, 0.91f, 0.84f), 1, 0.35f);
            Surf diceSpot = new Surf(new Color(0.06f, 0.06f, 0.06f), 1, 0.5f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            Sweep(m, Circle(0f, -0.0115f, 0.0030f, 12), true, prof, plastic, 1f, false);
            // Charm 17: a 0.017 cube centred at y -0.0235; its front face at z 0.0085 carries five
            // pips, four corners plus centre, and its right face at x 0.0085 carries three on a
            // diagonal, stepping 0.0045 in both Y and Z.
            RBox(m, new Vector3(0f, -0.0235f, 0f), new Vector3(0.017f, 0.017f, 0.017f), 0.0026f, diceFace, 1f);
            for (int i = -1; i <= 1; i += 2)
                for (int j = -1; j <= 1; j += 2)
                    Barrel(m, new Vector3(i * 0.0042f, -0.0235f + j * 0.0042f, 0.0085f),
                           Vector3.forward, 0.0007f, 0.0017f, 0.0002f, 10, diceSpot, 0f);
            Barrel(m, new Vector3(0f, -0.0235f, 0.0085f), Vector3.forward, 0.0007f, 0.0017f, 0.0002f, 10, diceSpot, 0f);
            for (int j = -1; j <= 1; j++)
                Barrel(m, new Vector3(0.0085f, -0.0235f + j * 0.0045f, j * 0.0045f),
                       Vector3.right, 0.0007f, 0.0017f, 0.0002f, 10, diceSpot, 0f);
        }
        else if (charm == 18)
        {
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 18: a gold block from y -0.048 to -0.012, a slightly larger dark band round it
            // at y -0.019 and a barrel along X at its back face.
            RBox(m, new Vector3(0f, -0.0300f, 0f), new Vector3(0.022f, 0.036f, 0.009f), 0.0016f, gold, 1f);
            RBox(m, new Vector3(0f, -0.0190f, 0f), new Vector3(0.0224f, 0.0008f, 0.0094f), 0.0003f, goldDark, 1f);
            Barrel(m, new Vector3(0f, -0.0190f, -0.0046f), Vector3.right, 0.0180f, 0.0013f, 0.0003f, 10, goldDark, 0f);
            RBox(m, new Vector3(0f, -0.0105f, 0f), new Vector3(0.0050f, 0.0040f, 0.0040f), 0.0008f, plasticDark, 1f);
        }
        else if (charm == 19)
        {
            Surf handle = new Surf(new Color(0.12f, 0.30f, 0.62f), 1, 0.45f);
            Surf stud = new Surf(new Color(0.05f, 0.05f, 0.06f), 1, 0.6f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 19: a blue plate with a dark strip across its top and a chrome patch lower
            // left.
            Plate(m, RRect(0f, -0.0310f, 0.026f, 0.016f, 0.003f, 5), -0.0006f, 0.0006f, 0.0004f, handle);
            RBox(m, new Vector3(0f, -0.0165f, 0.0008f), new Vector3(0.0316f, 0.0052f, 0.0004f), 0.0001f, stud, 1f);
            RBox(m, new Vector3(-0.005f, -0.0340f, 0.0008f), new Vector3(0.0090f, 0.0070f, 0.0004f), 0.0006f, chrome, 1f);
        }
        else if (charm == 20)
        {
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            Sweep(m, Circle(0f, -0.0140f, 0.0058f, 16), true, prof, plastic, 1f, false);
            var trefoil = new List<Vector3>();
            // Charm 20: 25 points on a circle of radius 0.0125 about (0.0072, -0.030); x uses the
            // sine and y the cosine, so angle 0 is the top and running 35° to 325° leaves the ring
            // open across the top. Six dark seeds sit on the same circle at 80° to 280° in 40°
            // steps.
            for (int i = 0; i <= 24; i++)
            {
                float a = Mathf.Deg2Rad * (35f + 290f * i / 24f);
                trefoil.Add(new Vector3(0.0072f + 0.0125f * Mathf.Sin(a), -0.0300f + 0.0125f * Mathf.Cos(a), 0f));
            }
            Sweep(m, trefoil, false, ProfEllipse(0.0026f, 0.0020f, 10), plastic, 1f, true);
            Surf seedDark = new Surf(new Color(0.05f, 0.05f, 0.05f), 1, 0.7f);
            for (int i = 0; i < 6; i++)
            {
                float a = Mathf.Deg2Rad * (80f + 40f * i);
                Barrel(m, new Vector3(0.0072f + 0.0125f * Mathf.Sin(a), -0.0300f + 0.0125f * Mathf.Cos(a), 0.0019f),
                       Vector3.forward, 0.0005f, 0.0011f, 0.0001f, 8, seedDark, 0f);
            }
        }
        else if (charm == 21)
        {
            Surf body = new Surf(new Color(0.7f, 0.08f, 0.1f), 3, 0.8f);
            Surf stripe = new Surf(new Color(0.92f, 0.92f, 0.9f), 3, 0.8f);
            Sweep(m, Circle(0f, -0.0040f, 0.0045f, 16), true, prof, plastic, 1f, false);
            // Charm 21: a ribbon with a white stripe above a chrome disc, a darker inner disc and
            // a flattened centre boss.
            RBox(m, new Vector3(0f, -0.0150f, 0f), new Vector3(0.012f, 0.020f, 0.0014f), 0.0003f, body, 1f);
            RBox(m, new Vector3(0f, -0.0150f, 0.0008f), new Vector3(0.0036f, 0.020f, 0.0004f), 0.0001f, stripe, 1f);
            Barrel(m, new Vector3(0f, -0.0350f, 0f), Vector3.forward, 0.0030f, 0.0120f, 0.0005f, 32, chrome, 0f);
            Barrel(m, new Vector3(0f, -0.0350f, 0.0018f), Vector3.forward, 0.0008f, 0.0085f, 0.0003f, 28, chromeDark, 0f);
            Sphere(m, new Vector3(0f, -0.0350f, 0.0024f), 0.0030f, chrome, 5, 10, new Vector3(1f, 1f, 0.5f));
        }
    }

    // ==== parts: mount backs =========================================================
    // Where the sling attaches: a plastic back with a metal ring or loop standing off it.

    public static MeshData Mount(int style, int finish)
    {
        MeshData m = new MeshData();
        // Metal surfaces follow the finish; plastic and groove surfaces are fixed.
        Surf metal, metalDark; Finishes.Get(finish, out metal, out metalDark);
        Surf plastic = new Surf(new Color(0.07f, 0.07f, 0.08f), 3, 0.75f);
        Surf hole = new Surf(new Color(0.5f, 0.5f, 0.46f), 3, 0.8f);
        // Styles 1 and 2 are explicit; any other value builds the third style.
        if (style == 1)
        {
            // Backing plate with one round ring and a small block above it.
            RBox(m, new Vector3(0f, 0.0125f, 0.0035f), new Vector3(0.034f, 0.052f, 0.007f), 0.002f, plastic, 1f);
            // The plate spans z 0 to 0.007; the ring at MountRingZ with wire half-depth 0.002
            // spans z 0.0075 to 0.0115, 0.0005 clear of it. The ring, centred at (0, 0.0135) with
            // radius 0.0135, reaches down to y 0.
            float[] hp = ProfEllipse(0.0022f, 0.0020f, 10);
            var h1 = Circle(0f, 0.0135f, 0.0135f, 28);
            // Circle returns points at z 0; SetZ moves them to the shared ring depth before
            // sweeping.
            SetZ(h1, MountRingZ);
            Sweep(m, h1, true, hp, metal, 1f, false);
            RBox(m, new Vector3(0f, 0.0275f, 0.0070f), new Vector3(0.012f, 0.004f, 0.0044f), 0.0008f, metalDark, 1f);
        }
        else if (style == 2)
        {
            // Backing plate, two standoff bars, a centre groove and a small ring.
            RBox(m, new Vector3(0f, 0.0125f, 0.0020f), new Vector3(0.036f, 0.052f, 0.004f), 0.0014f, plastic, 1f);
            // Standoff bars at y 0 and 0.025 span z 0.004 to 0.008 in front of the 0.004 plate;
            // the groove strip lies on the plate front at z 0.0043.
            RBox(m, new Vector3(0f, 0.0000f, 0.0060f), new Vector3(0.030f, 0.0050f, 0.004f), 0.0014f, plastic, 1f);
            RBox(m, new Vector3(0f, 0.0250f, 0.0060f), new Vector3(0.030f, 0.0050f, 0.004f), 0.0014f, plastic, 1f);
            RBox(m, new Vector3(0f, 0.0125f, 0.0043f), new Vector3(0.0020f, 0.0420f, 0.0006f), 0.0003f, hole, 1f);
            float[] ringProf = ProfEllipse(0.0013f, 0.0012f, 8);
            // The small ring, radius 0.005 centred at y 0.005, spans y 0 to 0.010.
            var h2 = Circle(0f, 0.0050f, 0.0050f, 16);
            SetZ(h2, MountRingZ);
            Sweep(m, h2, true, ringProf, metal, 1f, false);
            RBox(m, new Vector3(0f, 0.001f, 0.0072f), new Vector3(0.010f, 0.006f, 0.003f), 0.0008f, plastic, 1f);
        }
        else
        {
            // Backing plate with two grooves and a rounded-rectangle loop.
            RBox(m, new Vector3(0f, 0.0200f, 0.0035f), new Vector3(0.034f, 0.060f, 0.007f), 0.002f, plastic, 1f);
            // Grooves at x ±0.010 sit on the plate front, whose face is at z 0.007.
            RBox(m, new Vector3(-0.010f, 0.0200f, 0.0072f), new Vector3(0.0009f, 0.054f, 0.0006f), 0.0002f, hole, 1f);
            RBox(m, new Vector3(0.010f, 0.0200f, 0.0072f), new Vector3(0.0009f, 0.054f, 0.0006f), 0.0002f, hole, 1f);
            float[] lp = ProfEllipse(0.0022f, 0.0020f, 10);
            // Loop 0.027 wide and 0.033 tall, from y 0 to 0.033, with 0.0035 radii on the top
            // corners and 0.0125 on the bottom ones.
            var l = RRect(0f, 0.0165f, 0.0165f, 0.0135f, 0.0035f, 0.0035f, 0.0125f, 0.0125f, 9);
            SetZ(l, MountRingZ);
            Sweep(m, l, true, lp, metal, 1f, false);
            RBox(m, new Vector3(0f, 0.0335f, 0.0075f), new Vector3(0.010f, 0.004f, 0.003f), 0.0008f, metalDark, 1f);
        }
        return m;
    }

    /// <summary>
    /// Vector3 is a struct, so each element is replaced whole rather than modified through the
    /// indexer; the list passed in is changed in place.
    /// </summary>
    private static void SetZ(List<Vector3> path, float z)
    {
        for (int i = 0; i < path.Count; i++) path[i] = new Vector3(path[i].x, path[i].y, z);
    }
}
