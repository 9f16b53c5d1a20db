/*
 * Plans a wrap of tape around a part. It takes cross-sections of the part's colliders, and of the
 * visible mesh where one exists, at evenly spaced offsets along a chosen axis. Fit re-centres the
 * axis, fits the width and number of turns to the part's axial length, and slices the band. It
 * then turns each slice into a fixed-size ring and returns a TapePlan expressed in the body's
 * local space. PrepareMesh, MeshPoints, ClipZ and EdgePoints share the static buffers and the
 * region, so PrepareMesh and region.Set must run before MeshPoints. Note keeps a readable summary
 * of the last successful Fit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SlingMod
{
    internal static class TapeFitter
    {
        /// <summary>
        /// Returns the convex-hull area of the collider points at the plane through c, using the
        /// shared pts buffer, or 0 when there are fewer than three points or the hull is
        /// degenerate.
        /// </summary>
        public static float CrossSection(TapePart part, Vector3 c, Vector3 axis, int rays)
        {
            axis.Normalize();
            TapeShape.Basis(axis, out Vector3 u, out Vector3 v);
            part.Points(c, axis, u, v, 0, 0.004f, rays, pts);
            if (pts.Count < 3) return 0f;
            var h = TapeShape.Hull(pts);
            return h.Count >= 3 ? TapeShape.Area(h) : 0f;
        }

        /// <summary>
        /// Margin pads the collider-hull region that accepts mesh points, and it is also the excess
        /// width that FitToBounds tolerates; EdgeStep is the spacing used when sampling clipped
        /// mesh edges.
        /// </summary>
        private const float Margin = 0.025f, EdgeStep = 0.008f;
        public static string Note = "";
        /// <summary>
        /// Reused work lists: pts for re-centring, pc for collider slice points, pm for mesh slice
        /// points, and pu for their union.
        /// </summary>
        private static readonly List<Vector2> pts = new();
        private static readonly List<Vector2> pc = new();
        private static readonly List<Vector2> pm = new();
        private static readonly List<Vector2> pu = new();
        /// <summary>
        /// Start indices, into surf.Tris, of the triangles whose axial range overlaps the band;
        /// PrepareMesh fills it.
        /// </summary>
        private static readonly List<int> cand = new();
        private static readonly TapeRegion region = new();
        /// <summary>
        /// Per-vertex coordinates (u, v, axial) relative to c, written by PrepareMesh; they grow
        /// when needed and never shrink.
        /// </summary>
        private static float[] fx = new float[0], fy = new float[0], fz = new float[0];
        /// <summary>
        /// Ping-pong buffers for clipping one triangle against two planes, which yields at most
        /// five vertices, so eight is enough.
        /// </summary>
        private static readonly float[] ax = new float[8], ay = new float[8], az = new float[8];
        private static readonly float[] cx = new float[8], cy = new float[8], cz = new float[8];

        public static TapePlan Fit(TapeSurface surf, List<Collider> partColliders,
                                   Vector3 c, Vector3 axis, TapeSpec spec, bool preview)
        {
            if (surf == null || surf.Body == null || partColliders == null || partColliders.Count == 0)
                return null;
            var tr = surf.Body.transform;
            axis.Normalize();
            Vector3 u, v; TapeShape.Basis(axis, out u, out v);
            var part = new TapePart(partColliders);
            // Preview uses fewer rays per section, which lowers cost.
            int rays = preview ? 48 : 72;

            // Two passes move c onto the bounding-box centre of its own section, so later slices
            // are sampled around the middle of the part rather than the picked point.
            for (int it = 0; it < 2; it++)                  // центрира по контура от обхвата
            {
                part.Points(c, axis, u, v, 0, 0.004f, rays, pts);
                if (pts.Count < 3) return null;
                Vector2 shift = TapeShape.BoxCenter(pts);
                c += u * shift.x + v * shift.y;
            }
            part.Points(c, axis, u, v, 0, 0.004f, rays, pts);
            var hull = TapeShape.Hull(pts);
            // A section hull smaller than 2.5e-5 in area, such as a square of side 0.005, is
            // treated as nothing to wrap.
            if (hull.Count < 3 || TapeShape.Area(hull) < 2.5e-5f) return null;

            // u по посоката на най-дългия ръб на обвивката на сечението.
            float span = 0f;
            // If the hull has no edge longer than zero, span stays 0 and u falls back to the old u
            // direction.
            Vector2 elongU = Vector2.right;
            for (int i = 0; i < hull.Count; i++)
            {
                var e = hull[(i + 1) % hull.Count] - hull[i];
                float l = e.magnitude;
                if (l > span) { span = l; elongU = e / l; }
            }
            Vector3 dir = u * elongU.x + v * elongU.y;
            u = dir.normalized;
            // Rebuilding v as axis × u keeps the frame orthonormal after u has been rotated inside
            // the plane.
            v = Vector3.Cross(axis, u).normalized;

            TapePart.AxialExtent(partColliders, c, axis, out float pMin, out float pMax);
            float width = Mathf.Clamp(spec.Width, 0.010f, 0.15f);
            int turns = Mathf.Clamp(spec.Turns, 1, 8);
            // A pitch of 0.85 × width gives each turn a 15% overlap with the previous one; pad
            // shortens the usable length apt.
            float pitch = width * 0.85f, pad = 0.004f;
            float apt = pMax - pMin - pad;
            // When two turns do not fit, width is set so that width + pitch, which equals 1.85 ×
            // width, fills apt. Otherwise turns is as many as fit, capped at the request. Example:
            // width 0.05, pitch 0.0425, length 0.2 gives apt 0.196 and floor(0.146 / 0.0425) = 3
            // turns.
            if (apt < width + pitch) { width = Mathf.Max(0.010f, apt / 1.85f); pitch = width * 0.85f; turns = 1; }
            else turns = Mathf.Clamp(Mathf.FloorToInt((apt - width) / pitch + 1e-4f), 1, turns);
            // The band [a, b] starts centred on c. If it is longer than the part it is centred on
            // the part; otherwise it is pushed in so it stays 0.002 inside either end. Example:
            // band ±0.08875 with pMin -0.05 gives delta 0.04075.
            float z0c = -(turns * pitch) * 0.5f;
            float a = z0c - width * 0.5f, b = z0c + turns * pitch + width * 0.5f, delta = 0f;
            if (b - a > pMax - pMin) delta = (pMin + pMax) * 0.5f - (a + b) * 0.5f;
            else if (a < pMin + 0.002f) delta = pMin + 0.002f - a;
            else if (b > pMax - 0.002f) delta = pMax - 0.002f - b;
            z0c += delta; float h0 = z0c - width * 0.5f, h1 = z0c + turns * pitch + width * 0.5f;
            int nz = preview ? 7 : 40;
            // About one slice per 0.005 of band, kept between 3 and nz. Example: a band of 0.1775
            // gives 37 slices at full quality and 7 in preview.
            int nm = Mathf.Clamp(Mathf.CeilToInt((h1 - h0) / 0.005f) + 1, 3, nz);
            float slStep = (h1 - h0) / (nm - 1), pad2 = slStep * 2f;
            // The triangle filter is widened by two slice steps because MeshPoints reads ±slStep
            // around each slice, which at the ends reaches past h0 and h1.
            int prep = PrepareMesh(surf, c, axis, u, v, h0 - pad2, h1 + pad2);

            // сечения по колайдерите и по видимия меш: мешът се приема, ако покрива поне 35%
            // от площта на колайдерното сечение, иначе двете множества точки се обединяват.
            var raw = new List<List<Vector2>>(nm);
            int ok = 0;
            for (int i = 0; i < nm; i++)
            {
                float zi = h0 + i * slStep;
                part.Points(c, axis, u, v, zi, slStep, rays, pc);
                List<Vector2> hv = pc;
                // Mesh points are only gathered inside a region built from this slice's collider
                // hull, so geometry of other parts in the same mesh is kept out.
                if (prep > 0 && pc.Count >= 3)
                {
                    var hull2 = TapeShape.Hull(pc);
                    region.Set(hull2, Margin);
                    pm.Clear();
                    if (region.Valid) MeshPoints(surf, zi - slStep, zi + slStep, pm);
                    if (pm.Count >= 3)
                    {
                        var hm = TapeShape.Hull(pm);
                        float am = hm.Count >= 3 ? TapeShape.Area(hm) : 0f;
                        float ap = hull2.Count >= 3 ? TapeShape.Area(hull2) : 0f;
                        if (am >= 0.35f * ap) { hv = pm; ok++; }
                        else { pu.Clear(); pu.AddRange(pc); pu.AddRange(pm); hv = pu; }
                    }
                }
                // A hull with area at or below 1e-6 is stored as null and filled in below.
                var hulN = hv.Count >= 3 ? TapeShape.Hull(hv) : null;
                raw.Add(hulN != null && hulN.Count >= 3 && TapeShape.Area(hulN) > 1e-6f ? hulN : null);
            }
            int first = -1;
            for (int i = 0; i < nm; i++) if (raw[i] != null) { first = i; break; }
            if (first < 0) return null;
            for (int i = 0; i < nm; i++)
                if (raw[i] == null)
                {
                    int cl = -1;
                    // Empty slices copy the hull list of the nearest filled slice by index; ties
                    // go to the lower index because the comparison is strict.
                    for (int j = 0; j < nm; j++) if (raw[j] != null && (cl < 0 || Mathf.Abs(j - i) < Mathf.Abs(cl - i))) cl = j;
                    raw[i] = raw[cl];
                }
            string note = ok > 0 ? $"visible mesh ({ok}/{nm} slices)" : "colliders";

            // без сечения от меша и при налични кутии сеченията се вписват в границите на кутията.
            if (ok == 0 && surf.Boxes.Count > 0 && FitToBounds(
                    surf, raw, c, axis, u, v, pMin, pMax)) note = "colliders adjusted to the mesh bounds";

            // The middle slice's box centre is the common origin for every ring, and c0 below is
            // that point in world space.
            var midCenter = TapeShape.BoxCenter(raw[nm / 2]);
            float off = Mathf.Clamp(spec.Offset, 0f, 0.03f);
            var shapes = new Vector2[nm][];
            for (int i = 0; i < nm; i++)
            {
                shapes[i] = new Vector2[TapeShape.Ring];
                // Each slice becomes a ring of TapeShape.Ring points, built from its hull, the
                // shared centre and the clamped offset.
                TapeShape.SupportRing(raw[i], midCenter, off, shapes[i]);
            }
            float scale = ItemScale(tr);
            Vector3 c0 = c + u * midCenter.x + v * midCenter.y;
            // Ring coordinates and the axial values in the plan are divided by the body's mean
            // scale, converting world distances to local ones.
            for (int i = 0; i < nm; i++)
                for (int k = 0; k < TapeShape.Ring; k++) shapes[i][k] /= scale;
            // z1 is the midpoint of the turn centres, which become the spec's centre.
            float z1 = z0c + turns * pitch * 0.5f;
            var solved = spec.Clone();
            solved.Width = width; solved.Turns = turns;
            solved.Center = tr.InverseTransformPoint(c0 + axis * z1);
            solved.Axis = tr.InverseTransformDirection(axis).normalized;
            Note = note + $", width {width * 100f:0.0} cm, {turns} turn(s)";
            return new TapePlan
            {
                Spec = solved,
                Origin = tr.InverseTransformPoint(c0),
                U = tr.InverseTransformDirection(u).normalized,
                V = tr.InverseTransformDirection(v).normalized,
                Axis = solved.Axis,
                Rings = shapes,
                ZFirst = h0 / scale, ZStep = slStep / scale,
                Z0 = z0c / scale, Width = width / scale, Pitch = pitch / scale,
                Turns = turns,
            };
        }

        /// <summary>
        /// Mean absolute lossy scale, so a mirrored axis does not turn the result negative.
        /// Example: (2, 2, -2) gives 2. Values at or below 1e-4 fall back to 1, so later divisions
        /// stay finite.
        /// </summary>
        private static float ItemScale(Transform t)
        {
            var l = t.lossyScale;
            float s = (Mathf.Abs(l.x) + Mathf.Abs(l.y) + Mathf.Abs(l.z)) / 3f;
            return s > 1e-4f ? s : 1f;
        }

        /// <summary>
        /// Returns the number of candidate triangles, or 0 when the mesh has fewer than three
        /// vertices or indices.
        /// </summary>
        private static int PrepareMesh(TapeSurface surf, Vector3 c, Vector3 axis,
                                       Vector3 u, Vector3 v, float zLo, float zHi)
        {
            cand.Clear();
            int n = surf.Verts.Length;
            if (n < 3 || surf.Tris.Length < 3) return 0;
            if (fx.Length < n) { fx = new float[n]; fy = new float[n]; fz = new float[n]; }
            var m = surf.Body.transform.localToWorldMatrix;
            // The local-to-world matrix is folded into the projection onto (u, v, axis) relative
            // to c. Each vertex then costs nine multiplies: fx and fy are in-plane coordinates and
            // fz is the axial offset.
            var mc0 = m.GetColumn(0); var mc1 = m.GetColumn(1); var mc2 = m.GetColumn(2); var mc3 = m.GetColumn(3);
            Vector3 d0 = new(mc0.x, mc0.y, mc0.z), d1 = new(mc1.x, mc1.y, mc1.z), d2 = new(mc2.x, mc2.y, mc2.z);
            Vector3 t = new Vector3(mc3.x, mc3.y, mc3.z) - c;
            float a00 = Vector3.Dot(u, d0), a01 = Vector3.Dot(u, d1), a02 = Vector3.Dot(u, d2), tu = Vector3.Dot(u, t);
            float a10 = Vector3.Dot(v, d0), a11 = Vector3.Dot(v, d1), a12 = Vector3.Dot(v, d2), tv = Vector3.Dot(v, t);
            float a20 = Vector3.Dot(axis, d0), a21 = Vector3.Dot(axis, d1), a22 = Vector3.Dot(axis, d2), tz = Vector3.Dot(axis, t);
            var verts = surf.Verts;
            for (int i = 0; i < n; i++)
            {
                var p = verts[i];
                fx[i] = a00 * p.x + a01 * p.y + a02 * p.z + tu;
                fy[i] = a10 * p.x + a11 * p.y + a12 * p.z + tv;
                fz[i] = a20 * p.x + a21 * p.y + a22 * p.z + tz;
            }
            var tris = surf.Tris;
            for (int t0 = 0; t0 + 2 < tris.Length; t0 += 3)
            {
                float za = fz[tris[t0]], zb = fz[tris[t0 + 1]], zc = fz[tris[t0 + 2]];
                float lo = Mathf.Min(za, Mathf.Min(zb, zc)), hi = Mathf.Max(za, Mathf.Max(zb, zc));
                // A triangle is kept when its axial range [lo, hi] overlaps [zLo, zHi] at all.
                if (hi < zLo || lo > zHi) continue;
                cand.Add(t0);
            }
            return cand.Count;
        }

        /// <summary>
        /// Requires PrepareMesh to have filled cand and fx/fy/fz for the same surface, and region
        /// to be set.
        /// </summary>
        private static void MeshPoints(TapeSurface surf, float zLo, float zHi, List<Vector2> result)
        {
            var tris = surf.Tris;
            for (int e = 0; e < cand.Count; e++)
            {
                int t0 = cand[e];
                int i0 = tris[t0], i1 = tris[t0 + 1], i2 = tris[t0 + 2];
                // Triangles lying wholly on one side of the slab are skipped before clipping.
                if (fz[i0] < zLo && fz[i1] < zLo && fz[i2] < zLo) continue;
                if (fz[i0] > zHi && fz[i1] > zHi && fz[i2] > zHi) continue;
                ax[0] = fx[i0]; ay[0] = fy[i0]; az[0] = fz[i0];
                ax[1] = fx[i1]; ay[1] = fy[i1]; az[1] = fz[i1];
                ax[2] = fx[i2]; ay[2] = fy[i2]; az[2] = fz[i2];
                // Clips above zLo into the c buffers, then below zHi back into the a buffers. The
                // surviving polygon's edges are sampled in the plane, and its z is ignored.
                int cnt = ClipZ(ax, ay, az, 3, zLo, true, cx, cy, cz);
                if (cnt == 0) continue;
                cnt = ClipZ(cx, cy, cz, cnt, zHi, false, ax, ay, az);
                for (int i = 0; i < cnt; i++) { int j = (i + 1) % cnt; EdgePoints(ax[i], ay[i], ax[j], ay[j], result); }
            }
        }

        /// <summary>
        /// Clips a polygon against one axial plane, one edge at a time. Vertices on the plane count
        /// as inside. Returns 0 when every vertex is outside.
        /// </summary>
        private static int ClipZ(float[] ix, float[] iy, float[] iz, int n, float plane,
                                 bool keepAbove, float[] ox, float[] oy, float[] oz)
        {
            int m = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                bool inI = keepAbove ? iz[i] >= plane : iz[i] <= plane;
                bool inJ = keepAbove ? iz[j] >= plane : iz[j] <= plane;
                if (inI) { ox[m] = ix[i]; oy[m] = iy[i]; oz[m] = iz[i]; m++; }
                if (inI != inJ)
                {
                    // The division cannot be by zero, because one endpoint is inside the plane and
                    // the other is strictly outside it.
                    float k = (plane - iz[i]) / (iz[j] - iz[i]);
                    ox[m] = ix[i] + (ix[j] - ix[i]) * k;
                    oy[m] = iy[i] + (iy[j] - iy[i]) * k;
                    oz[m] = plane;
                    m++;
                }
            }
            return m;
        }

        private static void EdgePoints(float x0, float y0, float x1, float y1, List<Vector2> result)
        {
            float dx = x1 - x0, dy = y1 - y0;
            // One sample per EdgeStep, 1 to 64 per edge. The end point is left out because it
            // starts the next edge. Example: a length of 0.02 gives samples at 0, 1/3 and 2/3.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(dx * dx + dy * dy) / EdgeStep), 1, 64);
            for (int j = 0; j < steps; j++)
            {
                float k = j / (float)steps;
                float x = x0 + dx * k, y = y0 + dy * k;
                if (region.Contains(x, y)) result.Add(new Vector2(x, y));
            }
        }

        /// <summary>
        /// Rescales collider hulls to the smallest box that holds c within 0.02 along each box
        /// axis. Returns false, leaving hulls untouched, when no box fits or the checks below fail.
        /// </summary>
        private static bool FitToBounds(TapeSurface surf, List<List<Vector2>> hulls, Vector3 c,
                                        Vector3 axis, Vector3 u, Vector3 v, float lo, float hi)
        {
            var tr = surf.Body.transform;
            float sc = ItemScale(tr);
            TapeBox best = null; Vector3 wc = Vector3.zero;
            var wax = new Vector3[3]; var wh = new float[3];
            float bv = float.MaxValue;
            foreach (var b in surf.Boxes)
            {
                Vector3 center = tr.TransformPoint(b.Center);
                Vector3[] bax = new Vector3[3]; var bh = new float[3];
                bool containsCenter = true;
                for (int q = 0; q < 3; q++)
                {
                    bax[q] = tr.TransformDirection(b.Axis[q]).normalized;
                    // Box half-extents are local, so they are scaled by the mean body scale.
                    bh[q] = b.Half[q] * sc;
                    // кутията трябва да съдържа центъра (с 2 cm толеранс)
                    if (Mathf.Abs(Vector3.Dot(c - center, bax[q])) > bh[q] + 0.02f) containsCenter = false;
                }
                float vol = bh[0] * bh[1] * bh[2];
                if (containsCenter && vol < bv) { best = b; bv = vol; wc = center; wax = bax; wh = bh; }
            }
            if (best == null) return false;
            int ai = 0; float bd = -1f;
            for (int j = 0; j < 3; j++)
            {
                float dot = Mathf.Abs(Vector3.Dot(wax[j], axis));
                if (dot > bd) { bd = dot; ai = j; }
            }
            // A |dot| of 0.95 allows the box axis to lean up to roughly 18° from the tape axis.
            if (bd < 0.95f) return false;                       // чертежът не е изправен по оста
            // кутията не бива да е много по-дълга по оста от частта
            if (wh[ai] * 2f > (hi - lo) * 1.5f + 0.03f) return false;
            int m = (ai + 1) % 3, nn = (ai + 2) % 3;            // напречните оси на чертежа
            // The two cross axes of the box are projected into the slice plane and expressed in
            // (u, v) through emu, emv, enu and env.
            Vector3 em = wax[m] - axis * Vector3.Dot(wax[m], axis);
            Vector3 en = wax[nn] - axis * Vector3.Dot(wax[nn], axis);
            if (em.sqrMagnitude < 1e-6f || en.sqrMagnitude < 1e-6f) return false;
            em.Normalize(); en.Normalize();
            float emu = Vector3.Dot(em, u), emv = Vector3.Dot(em, v);
            float enu = Vector3.Dot(en, u), env = Vector3.Dot(en, v);
            Vector3 d = wc - c;
            float d1 = Vector3.Dot(d, em), d2 = Vector3.Dot(d, en);
            // [a1, b1] and [a2, b2] are the box's extents along em and en, measured from c.
            float a1 = d1 - wh[m], b1 = d1 + wh[m], a2 = d2 - wh[nn], b2 = d2 + wh[nn];
            float mu0 = float.MaxValue, mu1 = float.MinValue, mv0 = float.MaxValue, mv1 = float.MinValue;
            foreach (var hull in hulls)
                foreach (var pt in hull)
                {
                    float p = pt.x * emu + pt.y * emv, qp = pt.x * enu + pt.y * env;
                    mu0 = Mathf.Min(mu0, p); mu1 = Mathf.Max(mu1, p);
                    mv0 = Mathf.Min(mv0, qp); mv1 = Mathf.Max(mv1, qp);
                }
            // mu0..mu1 and mv0..mv1 are the ranges of all slices together along em and en, so one
            // shared mapping keeps the slices consistent.
            float mr = mu1 - mu0, nr = mv1 - mv0;
            if (mr < 1e-3f || nr < 1e-3f) return false;
            float su = (b1 - a1) / mr, sn = (b2 - a2) / nr;
            // The box must be between 0.5 and 1.6 times the hull size on both cross axes.
            if (su > 1.6f || su < 0.5f || sn > 1.6f || sn < 0.5f) return false;
            const float cmar = 0.0125f;
            // When the box is wider than the hull by more than Margin, the hull range plus 0.0125
            // per side is used instead. Example: mr 0.05 and a box of 0.08 become a width of
            // 0.075, a scale of 1.5.
            if (b1 - a1 - mr > Margin) { a1 = mu0 - cmar; b1 = mu1 + cmar; }
            if (b2 - a2 - nr > Margin) { a2 = mv0 - cmar; b2 = mv1 + cmar; }
            for (int s = 0; s < hulls.Count; s++)
            {
                var fitted = new List<Vector2>(hulls[s].Count);
                foreach (var pt in hulls[s])
                {
                    float p = pt.x * emu + pt.y * emv, qp = pt.x * enu + pt.y * env;
                    // Linear remap of each point from the hull range onto the target interval,
                    // then back into (u, v).
                    float nu = a1 + (p - mu0) / mr * (b1 - a1);
                    float nv = a2 + (qp - mv0) / nr * (b2 - a2);
                    fitted.Add(new Vector2(nu * emu + nv * enu, nu * emv + nv * env));
                }
                var hn = TapeShape.Hull(fitted);
                // A slice keeps its old hull if the remapped points give fewer than three hull
                // vertices.
                if (hn.Count >= 3) hulls[s] = hn;
            }
            return true;
        }
    }
}
