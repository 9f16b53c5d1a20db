using System;
using UnityEngine;

namespace SlingMod
{
    /// <summary>
    /// A shadow the strap casts on the body.
    ///
    /// The mesh is a band along the strap path, one row per point on the path and five columns
    /// across, opaque at its centre column and clear at its outer columns, through vertex colours.
    /// Each row is placed on an ellipse around the body and oriented across the path's tangent.
    /// Rows outside the shaded height range or inside the ellipse get no shading.
    /// </summary>
    internal sealed class BodyShadow
    {
        const int Cols = 5;
        const float MaxAlpha = 0.5f;

        static readonly float[] ColX = { -1f, -0.55f, 0f, 0.55f, 1f };
        static readonly float[] ColA = { 0f, 0.7f, 1f, 0.7f, 0f };

        const float Taper = 0.045f;

        readonly int n;
        readonly Vector3[] verts;
        readonly Color[] cols;
        GameObject go;
        Mesh mesh;
        Material mat;

        public BodyShadow(int points)
        {
            // At least 3 rows, so that i / (n - 1) in the UVs never divides by zero and an inner
            // row has a neighbour on each side.
            n = Mathf.Max(3, points);
            verts = new Vector3[n * Cols];
            cols = new Color[n * Cols];

            MeshData md = new MeshData();
            Color zero = new Color(0f, 0f, 0f, 0f);
            for (int i = 0; i < n; i++)
                for (int j = 0; j < Cols; j++)
                    md.Add(Vector3.zero, new Vector2(j / (Cols - 1f), i / (n - 1f)), zero);
            // This gives (n - 1) * (Cols - 1) quads; for example, 10 rows make 36 quads.
            for (int i = 0; i < n - 1; i++)
                for (int j = 0; j < Cols - 1; j++)
                {
                    int v = i * Cols + j;
                    md.Quad(v, v + 1, v + 1 + Cols, v + Cols);
                }

            mat = Visuals.NewMaterial(Color.white);
            // Without a material or vertex colours, nothing is built, so Usable stays false and
            // Update returns at once.
            if (mat == null || !Visuals.VertexColors)
            {
                if (mat != null) UnityEngine.Object.Destroy(mat);
                mat = null;
                return;
            }
            mesh = new Mesh();
            mesh.MarkDynamic();
            md.Fill(mesh);
            // This sits just below Unity's Transparent queue (3000), so the shadow draws after
            // opaque geometry and before ordinary transparent objects.
            mat.renderQueue = 2998;
            go = MeshObject.Create("SlingBodyShadow", mesh, mat, out MeshRenderer _);
            // The object starts hidden until Update finds a shaded row.
            go.SetActive(false);
        }

        /// <summary>False where vertex colours are unsupported, in which case the strap casts no shadow.</summary>
        public bool Usable { get { return go != null; } }

        public void Hide()
        {
            if (go != null && go.activeSelf) go.SetActive(false);
        }

        public void Update(Vector3[] pts, float strapWidth)
        {
            if (go == null) return;
            // Rows past the end of pts reuse the last point.
            int have = Mathf.Min(n, pts.Length);
            // Ellipse radii scaled with the body size.
            float bs = Mathf.Max(0.3f, SlingSettings.BodySize.Value);
            // With a body size of 1, the radii are A = 0.1975 and B = 0.1225.
            float A = 0.19f * bs + 0.0075f;
            float B = 0.115f * bs + 0.0075f;
            float topY = -0.24f * bs, bottomY = -0.98f * bs;
            Vector3 O = BodyFrame.Origin, X = BodyFrame.Right, Y = BodyFrame.Forward;
            // Half the strap width plus a margin.
            float hw = strapWidth * 0.5f + 0.012f;

            bool any = false;
            for (int ri = 0; ri < n; ri++)
            {
                Vector3 rel = pts[Mathf.Min(ri, have - 1)] - O;
                float xp = Vector3.Dot(rel, X), yp = Vector3.Dot(rel, Y);
                float kx2 = A * A, ky2 = B * B;
                // e is 1 on the ellipse, below 1 inside it and above 1 outside it.
                float e = Mathf.Sqrt(xp * xp / kx2 + yp * yp / ky2);

                float w = 0f;
                // Points down to 0.85 of the ellipse radius still get shading.
                if (rel.y <= topY && rel.y >= bottomY && e >= 0.85f)
                {
                    // Fade the shading out as the path moves away from the body.
                    float h = (e - 1f) * 0.15f * bs;
                    // Inside the ellipse h is negative, so w is 1. With a body size of 1, w
                    // reaches 0 at e = 1.3.
                    w = Mathf.Clamp01(1f - Mathf.Max(0f, h) / Taper);
                    // Fade the shading out near the ends of the height range.
                    float edgeDist = Mathf.Min(topY - rel.y, rel.y - bottomY);
                    // Shading is full at least 0.06 inside both ends of the height range.
                    w *= Mathf.Clamp01(edgeDist / 0.06f);
                }

                // The floor keeps a point near the axis from dividing by almost zero.
                float rr = Mathf.Max(e, 0.05f);
                // Project the point onto the ellipse at its own height.
                Vector3 onEllipse = O + X * (xp / rr) + Y * (yp / rr)
                    + Vector3.up * rel.y;
                // This is the gradient of the ellipse function, which is the surface normal. It
                // falls back to X at the centre.
                Vector3 rad = X * (xp / kx2) + Y * (yp / ky2);
                rad = rad.sqrMagnitude < 1e-10f ? X : rad.normalized;
                // This is a central difference, one-sided at the first and last rows.
                Vector3 tan = pts[Mathf.Min(ri + 1, have - 1)] - pts[Mathf.Clamp(ri - 1, 0, have - 1)];
                // Removing the normal part keeps the band flat on the surface.
                tan -= rad * Vector3.Dot(tan, rad);
                tan = tan.sqrMagnitude < 1e-8f ? Vector3.up : tan.normalized;
                // The columns spread along this direction, across the path.
                Vector3 up = Vector3.Cross(rad, tan).normalized;

                // Pushed slightly outward along the ellipse normal.
                Vector3 ro = onEllipse + rad * 0.0008f;
                for (int j = 0; j < Cols; j++)
                {
                    verts[ri * Cols + j] = ro + up * (ColX[j] * hw);
                    // A fully shaded row has an alpha of 0.5 at its centre and 0.35 at its inner
                    // columns.
                    cols[ri * Cols + j] = new Color(0f, 0f, 0f, w * ColA[j] * MaxAlpha);
                }
                if (w > 0.02f) any = true;
            }

            // When no row is visibly shaded, the mesh upload is skipped.
            if (!any)
            {
                Hide();
                return;
            }
            mesh.vertices = verts;
            mesh.colors = cols;
            // The vertices move on every call, so old bounds could cull the mesh.
            mesh.RecalculateBounds();
            if (!go.activeSelf) go.SetActive(true);
        }

        /// <summary>
        /// This can be called more than once. Afterwards Usable is false and Update does nothing.
        /// </summary>
        public void Destroy()
        {
            if (go != null) UnityEngine.Object.Destroy(go);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (mat != null) UnityEngine.Object.Destroy(mat);
            go = null;
            mesh = null;
            mat = null;
        }
    }
}
