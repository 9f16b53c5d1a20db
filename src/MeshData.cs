using System.Collections.Generic;
using SlingMod;
using UnityEngine;

namespace SlingMod;

/// <summary>Mesh-building helper. It owns plain managed lists and only copies
/// to Unity arrays while filling a mesh.</summary>
internal sealed class MeshData
{
    /// <summary>
    /// V, UV, C, N, Base, Mat, Rough and Ao are parallel lists. Every vertex is appended to all
    /// eight at once, so index i names the same vertex in each. T holds vertex indices into them.
    /// </summary>
    public readonly List<Vector3> V = new();
    public readonly List<Vector2> UV = new();
    public readonly List<Color> C = new();
    public readonly List<int> T = new();

    /// <summary>Normal per vertex. Zero means "let Unity work it out".</summary>
    public readonly List<Vector3> N = new();
    /// <summary>Colour per vertex before the flat baked shade was applied.</summary>
    public readonly List<Color> Base = new();
    /// <summary>Material per vertex.</summary>
    public readonly List<byte> Mat = new();
    /// <summary>
    /// Only AddLit takes roughness and occlusion from the caller. Add fills them with 0 and 1.
    /// </summary>
    public readonly List<float> Rough = new();
    public readonly List<float> Ao = new();

    /// <summary>
    /// A vertex for the baked-colour path. The normal stays zero and the material is 0, and the
    /// given colour is stored as both the shown colour and Base. Returns the new vertex's index.
    /// </summary>
    public int Add(Vector3 p, Vector2 uv, Color c)
    {
        V.Add(p);
        UV.Add(uv);
        C.Add(c);
        N.Add(Vector3.zero);
        Base.Add(c);
        Mat.Add(0);
        Rough.Add(0);
        Ao.Add(1);
        return V.Count - 1;
    }

    /// <summary>
    /// Like Add, but with a real normal and material values. The shown colour starts out as the
    /// unshaded base colour.
    /// </summary>
    public int AddLit(Vector3 p, Vector3 n, Vector2 uv, Color baseColor, byte mat, float rough, float ao)
    {
        V.Add(p);
        UV.Add(uv);
        C.Add(baseColor);
        N.Add(n);
        Base.Add(baseColor);
        Mat.Add(mat);
        Rough.Add(rough);
        Ao.Add(ao);
        return V.Count - 1;
    }

    /// <summary>Writes one triangle both ways so Backface Culling has nothing to
    /// cull, instead of flipping the shader and drawing the whole mod inside-out.</summary>
    public void Tri(int a, int b, int c)
    {
        T.Add(a); T.Add(b); T.Add(c);
        // The reversed winding of the same three corners. Each Tri therefore adds six indices to
        // T, not three.
        T.Add(a); T.Add(c); T.Add(b);
    }

    /// <summary>
    /// Splits a-b-c-d along the a-c diagonal. The corners must go round the quad in order, or the
    /// two triangles overlap instead of covering it.
    /// </summary>
    public void Quad(int a, int b, int c, int d)
    {
        Tri(a, b, c);
        Tri(a, c, d);
    }

    /// <summary>Appends another mesh's vertices, shifted by an offset.</summary>
    public void Append(MeshData other, Vector3 offset)
    {
        // Taken before the loop grows V. The other mesh's indices are rebased by it: appending
        // into a mesh of 100 vertices turns its index 3 into 103.
        int start = V.Count;
        for (int i = 0; i < other.V.Count; i++)
        {
            V.Add(other.V[i] + offset);
            UV.Add(other.UV[i]);
            C.Add(other.C[i]);
            N.Add(other.N[i]);
            Base.Add(other.Base[i]);
            Mat.Add(other.Mat[i]);
            Rough.Add(other.Rough[i]);
            Ao.Add(other.Ao[i]);
        }
        for (int i = 0; i < other.T.Count; i++) T.Add(other.T[i] + start);
    }

    /// <summary>
    /// Only positions, UVs, colours and triangles reach the Unity mesh. N, Base, Mat, Rough and Ao
    /// stay in the managed lists.
    /// </summary>
    public void Fill(Mesh mesh)
    {
        // Cleared first so the old triangles no longer point past the end of a shorter vertex
        // array. Unity rejects that when vertices are assigned.
        mesh.Clear();
        mesh.vertices = V.ToArray();
        mesh.uv = UV.ToArray();
        mesh.colors = C.ToArray();
        // Triangles go in after the vertices, because Unity checks each index against the vertex
        // count already set.
        mesh.triangles = T.ToArray();
        mesh.RecalculateBounds();
    }

    /// <summary>Flat shading against one fixed light direction.</summary>
    public static float Shade(Vector3 normal)
    {
        // Maps the dot product from -1..1 to 0..1, and the next line maps that to 0.45..1. A face
        // turned straight away from the light gets 0.45, a face toward it 1.0, and a face side-on
        // 0.725.
        float lit = Mathf.Clamp01(Vector3.Dot(normal, new Vector3(0.3f, 0.8f, 0.5f).normalized) * 0.5f + 0.5f);
        return 0.45f + 0.55f * lit;
    }

    /// <summary>A solid torus, smooth shaded: the triangles share vertices and
    /// each vertex carries the shade of its own normal.</summary>
    public static MeshData Torus(float major, float minor, int segments, int sides, Color baseColor)
    {
        MeshData m = new MeshData();
        // Both loops include their end value, so the seam vertices are doubled. That gives
        // (segments+1)*(sides+1) vertices, for example 153 for 16 by 8, and lets the UV reach 1 at
        // the seam instead of wrapping back to 0.
        for (int i = 0; i <= segments; i++)
        {
            float majorAng = (float)i / segments * Mathf.PI * 2f;
            Vector3 outward = new Vector3(Mathf.Cos(majorAng), Mathf.Sin(majorAng), 0);
            Vector3 circleCenter = outward * major;
            for (int j = 0; j <= sides; j++)
            {
                float minorAng = (float)j / sides * Mathf.PI * 2f;
                // The torus lies in the XY plane around Z. Each normal mixes the ring's outward
                // direction with Z.
                Vector3 normal = outward * Mathf.Cos(minorAng) + Vector3.forward * Mathf.Sin(minorAng);
                float lit = Shade(normal);
                m.Add(circleCenter + normal * minor, new Vector2((float)i / segments, (float)j / sides),
                    new Color(baseColor.r * lit, baseColor.g * lit, baseColor.b * lit, 1f));
            }
        }
        // The stride counts the doubled seam vertex. So a + stride is the same minor step on the
        // next ring, a + 1 is the next vertex on this ring, and no wrap-around is needed.
        int stride = sides + 1;
        for (int i = 0; i < segments; i++)
            for (int j = 0; j < sides; j++)
            {
                int a = i * stride + j;
                m.Quad(a, a + stride, a + stride + 1, a + 1);
            }
        return m;
    }

    /// <summary>A ring of vertices around an ellipse, lit for a directional
    /// sun. Takes the arrays rather than a MeshData so a caller can fill one
    /// vertex buffer and index it with EllipseTubeQuads.</summary>
    public static void EllipseTubeVertices(Vector3[] v, Color[] c, int start,
        Vector3 center, Vector3 axisA, Vector3 axisB, float a, float b, float wire,
        Color baseColor, int segs, int sides, Vector3 light)
    {
        // The normal of the ellipse's plane. Each wire cross-section is a circle spanned by the
        // outward direction and this vector.
        Vector3 normal0 = Vector3.Cross(axisA, axisB).normalized;
        for (int i = 0; i < segs; i++)
        {
            // No seam vertex is doubled here, so there are exactly segs*sides vertices.
            // EllipseTubeQuads closes the loop with modulo instead.
            float ellipseAng = (float)i / segs * Mathf.PI * 2f;
            float cs = Mathf.Cos(ellipseAng), sn = Mathf.Sin(ellipseAng);
            Vector3 ringCenter = axisA * (a * cs) + axisB * (b * sn);
            // The radius of an ellipse is not the distance from its middle to
            // its rim, so a wire around it cannot be a growing cross-section.
            // It has to be an offset from the point, which keeps the loop round.
            Vector3 outward = (axisA * (cs / a) + axisB * (sn / b)).normalized;
            for (int j = 0; j < sides; j++)
            {
                float wireAng = (float)j / sides * Mathf.PI * 2f;
                Vector3 normal = outward * Mathf.Cos(wireAng) + normal0 * Mathf.Sin(wireAng);
                // The same 0.45..1 mapping as Shade, but against the light the caller passes in.
                float lit = 0.45f + 0.55f * Mathf.Clamp01(Vector3.Dot(normal, light) * 0.5f + 0.5f);
                // Ring i occupies start + i*sides up to start + i*sides + sides - 1, and
                // EllipseTubeQuads assumes that layout. Both arrays need at least start +
                // segs*sides entries.
                int idx = start + i * sides + j;
                v[idx] = center + ringCenter + normal * wire;
                c[idx] = new Color(baseColor.r * lit, baseColor.g * lit, baseColor.b * lit, 1f);
            }
        }
    }

    /// <summary>The quads joining two rings of the same vertex count.</summary>
    public void EllipseTubeQuads(int start, int segs, int sides)
    {
        for (int i = 0; i < segs; i++)
        {
            // The modulo joins the last ring to the first and the last side to the first, since no
            // vertices are doubled.
            int inext = (i + 1) % segs;
            for (int j = 0; j < sides; j++)
            {
                int jnext = (j + 1) % sides;
                Quad(start + i * sides + j, start + inext * sides + j,
                    start + inext * sides + jnext, start + i * sides + jnext);
            }
        }
    }

    public void AddEllipseTube(Vector3 center, Vector3 axisA, Vector3 axisB, float a, float b,
        float wire, Color baseColor, int segs, int sides)
    {
        var v = new Vector3[segs * sides];
        var c = new Color[segs * sides];
        EllipseTubeVertices(v, c, 0, center, axisA, axisB, a, b, wire, baseColor, segs, sides,
            new Vector3(0.3f, 0.8f, 0.5f).normalized);
        // Taken before the Add calls, so the quads index the vertices added on the next line.
        int start = V.Count;
        for (int i = 0; i < v.Length; i++) Add(v[i], Vector2.zero, c[i]);
        EllipseTubeQuads(start, segs, sides);
    }

    /// <summary>An open cone between two rings. Two vertices per side so the
    /// faces are flat, with every other side shaded a little darker.</summary>
    public void AddCone(float topY, float topR, float botY, float botR, int sides, Color baseColor)
    {
        // Each side adds a top vertex and then a bottom vertex, so side i's top is start + 2i and
        // its bottom is start + 2i + 1.
        int start = V.Count;
        for (int i = 0; i < sides; i++)
        {
            float ang = (float)i / sides * Mathf.PI * 2f;
            Vector3 outward = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            // Odd-numbered sides are shaded 20% darker than even ones.
            float lit = Shade(outward) * (i % 2 == 0 ? 1f : 0.8f);
            Color col = new Color(baseColor.r * lit, baseColor.g * lit, baseColor.b * lit, 1);
            Add(new Vector3(outward.x * topR, topY, outward.z * topR), new Vector2((float)i / sides, 1), col);
            Add(new Vector3(outward.x * botR, botY, outward.z * botR), new Vector2((float)i / sides, 0), col);
        }
        for (int i = 0; i < sides; i++)
        {
            // The quad joins side i's pair to side i+1's pair. The modulo closes the ring from the
            // last side back to the first.
            int a = start + i * 2, next = start + ((i + 1) % sides) * 2;
            Quad(a, a + 1, next + 1, next);
        }
    }

    /// <summary>A solid box of six faces, flat shaded per face.</summary>
    public void AddBox(Vector3 center, Vector3 size, Color baseColor)
    {
        // Half extents. Each face is pushed out from the centre along its normal by the half size
        // on that axis, and is spanned by the other two half extents.
        Vector3 h = size * 0.5f;
        AddFace(center, Vector3.right, new Vector3(0, h.y, 0), new Vector3(0, 0, h.z), h.x, baseColor);
        AddFace(center, Vector3.left, new Vector3(0, h.y, 0), new Vector3(0, 0, h.z), h.x, baseColor);
        AddFace(center, Vector3.up, new Vector3(h.x, 0, 0), new Vector3(0, 0, h.z), h.y, baseColor);
        AddFace(center, Vector3.down, new Vector3(h.x, 0, 0), new Vector3(0, 0, h.z), h.y, baseColor);
        AddFace(center, Vector3.forward, new Vector3(h.x, 0, 0), new Vector3(0, h.y, 0), h.z, baseColor);
        AddFace(center, Vector3.back, new Vector3(h.x, 0, 0), new Vector3(0, h.y, 0), h.z, baseColor);
    }

    /// <summary>
    /// u and v are half spans. Every face gets four vertices of its own, so it keeps its own flat
    /// shade instead of sharing corners with the faces beside it.
    /// </summary>
    private void AddFace(Vector3 center, Vector3 normal, Vector3 u, Vector3 v, float distance, Color baseColor)
    {
        float lit = Shade(normal);
        Color col = new Color(baseColor.r * lit, baseColor.g * lit, baseColor.b * lit, 1);
        Vector3 c = center + normal * distance;
        // The corners run -u-v, +u-v, +u+v, -u+v, which is the round-the-edge order Quad needs.
        int a = Add(c - u - v, new Vector2(0, 0), col);
        int b = Add(c + u - v, new Vector2(1, 0), col);
        int d = Add(c + u + v, new Vector2(1, 1), col);
        int e = Add(c - u + v, new Vector2(0, 1), col);
        Quad(a, b, d, e);
    }
}
