/*
 * Collects a rigidbody's geometry in the rigidbody's own local space. Build gathers the enabled
 * non-trigger colliders, then walks each visible mesh filter. Readable meshes within the vertex
 * budget have their vertices and triangles appended to shared lists. Any other mesh, or one that
 * fails to read, becomes an oriented box from its bounds. The counters record how each mesh was
 * handled, and the lists become the Verts and Tris arrays at the end.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SlingMod;

// An oriented box in a body's local space: centre, unit axes and half extents.
internal sealed class TapeBox
{
    public Vector3 Center;
    /// <summary>
    /// Axis[i] is a unit direction and Half[i] the half length along it; the two arrays share
    /// indices.
    /// </summary>
    public Vector3[] Axis = new Vector3[3];
    public float[] Half = new float[3];
}

// A body's geometry in its own local space: its enabled solid colliders, the
// triangles of every readable visible mesh, and for a mesh whose triangles
// cannot be read, a box from its bounds.
internal sealed class TapeSurface
{
    /// <summary>
    /// Caps the vertices gathered across all meshes of one body; a mesh that would push the total
    /// past the cap is boxed instead of read.
    /// </summary>
    private const int MaxVertices = 400000;

    public readonly Rigidbody Body;
    public int ReadableMeshes;
    public int HiddenMeshes;
    public readonly List<Collider> Colliders = new List<Collider>();
    public readonly List<TapeBox> Boxes = new List<TapeBox>();
    public Vector3[] Verts = new Vector3[0];
    public int[] Tris = new int[0];

    private TapeSurface(Rigidbody body)
    {
        Body = body;
    }

    public static TapeSurface Build(Rigidbody rb)
    {
        var surface = new TapeSurface(rb);
        // A null body yields a surface with no colliders, boxes or triangles.
        if (rb == null) return surface;
        foreach (var collider in rb.GetComponentsInChildren<Collider>())
        {
            if (collider == null || !collider.enabled || collider.isTrigger) continue;
            surface.Colliders.Add(collider);
        }

        var verts = new List<Vector3>();
        var tris = new List<int>();
        var m = new float[12];
        var root = rb.transform;
        foreach (var from in rb.GetComponentsInChildren<MeshFilter>())
        {
            // Meshes on objects whose names start with this prefix are left out entirely, neither
            // read, boxed nor counted.
            if (from == null || from.gameObject.name.StartsWith("Sling")) continue;
            var mesh = from.sharedMesh;
            if (mesh == null) continue;
            var renderer = from.GetComponent<Renderer>();
            // Meshes without an enabled renderer are skipped and not counted.
            if (renderer == null || !renderer.enabled) continue;
            bool readable = false;
            try
            {
                if (mesh.isReadable && verts.Count + mesh.vertexCount <= MaxVertices)
                    readable = ReadMesh(mesh, from.transform, root, m, verts, tris);
            }
            catch (Exception) { readable = false; }
            if (readable)
            {
                surface.ReadableMeshes++;
                continue;
            }
            // This counts the mesh even if AddBox then throws or skips a degenerate box, so
            // HiddenMeshes can exceed Boxes.Count.
            surface.HiddenMeshes++;
            try { surface.AddBox(mesh, from.transform, root); }
            catch (Exception) { }
        }
        // Tris holds indices into Verts, in groups of three.
        surface.Verts = verts.ToArray();
        surface.Tris = tris.ToArray();
        return surface;
    }

    // Appends the mesh's vertices in root space and its valid triangles.
    private static bool ReadMesh(Mesh mesh, Transform from, Transform root, float[] m, List<Vector3> verts, List<int> tris)
    {
        Il2CppStructArray<Vector3> vertices = mesh.vertices;
        Il2CppStructArray<int> triangles = mesh.triangles;
        int vertexCount = vertices.Length;
        int indexCount = triangles.Length;
        // Returning before anything is appended leaves the shared lists unchanged, so the caller
        // can box the mesh instead.
        if (vertexCount < 3 || indexCount < 3) return false;
        Compose(from.localToWorldMatrix, root.worldToLocalMatrix, m);
        // verts is shared by every mesh, so this mesh's indices are shifted by the count before
        // it; index 2 after 100 earlier vertices becomes 102.
        int first = verts.Count;
        for (int i = 0; i < vertexCount; i++)
        {
            var p = vertices[i];
            verts.Add(new Vector3(
                m[0] * p.x + m[1] * p.y + m[2] * p.z + m[3],
                m[4] * p.x + m[5] * p.y + m[6] * p.z + m[7],
                m[8] * p.x + m[9] * p.y + m[10] * p.z + m[11]));
        }
        for (int t = 0; t + 2 < indexCount; t += 3)
        {
            int a = triangles[t];
            int b = triangles[t + 1];
            int c = triangles[t + 2];
            // Triangles with an out-of-range index are dropped, but their vertices stay in. The
            // loop bound ignores a trailing group of fewer than three indices.
            if (a >= 0 && b >= 0 && c >= 0 && a < vertexCount && b < vertexCount && c < vertexCount)
            {
                tris.Add(first + a);
                tris.Add(first + b);
                tris.Add(first + c);
            }
        }
        return true;
    }

    // The top three rows of toLocal * toWorld, row-major into m.
    private static void Compose(Matrix4x4 toWorld, Matrix4x4 toLocal, float[] m)
    {
        // Row r of the product is toLocal's row r dotted with each toWorld column. Three rows
        // suffice to map points with w = 1, and m[3], m[7] and m[11] carry the translation.
        var c0 = toWorld.GetColumn(0);
        var c1 = toWorld.GetColumn(1);
        var c2 = toWorld.GetColumn(2);
        var c3 = toWorld.GetColumn(3);
        for (int r = 0; r < 3; r++)
        {
            var row = toLocal.GetRow(r);
            m[r * 4] = row.x * c0.x + row.y * c0.y + row.z * c0.z + row.w * c0.w;
            m[r * 4 + 1] = row.x * c1.x + row.y * c1.y + row.z * c1.z + row.w * c1.w;
            m[r * 4 + 2] = row.x * c2.x + row.y * c2.y + row.z * c2.z + row.w * c2.w;
            m[r * 4 + 3] = row.x * c3.x + row.y * c3.y + row.z * c3.z + row.w * c3.w;
        }
    }

    // The mesh's bounds as an oriented box in root space; degenerate boxes are skipped.
    private void AddBox(Mesh mesh, Transform from, Transform root)
    {
        var bounds = mesh.bounds;
        var center = bounds.center;
        var extents = bounds.extents;
        // Mapping the centre and three extent tips through both transforms keeps any scale and
        // rotation between the mesh and the body; extents.x = 0.5 under a parent scale of 2 gives
        // Half[0] = 1.
        var c = root.InverseTransformPoint(from.TransformPoint(center));
        var ex = root.InverseTransformPoint(from.TransformPoint(center + new Vector3(extents.x, 0f, 0f))) - c;
        var ey = root.InverseTransformPoint(from.TransformPoint(center + new Vector3(0f, extents.y, 0f))) - c;
        var ez = root.InverseTransformPoint(from.TransformPoint(center + new Vector3(0f, 0f, extents.z))) - c;
        // A box that is flat in any direction, such as a plane mesh with zero height, is not
        // added.
        if (ex.sqrMagnitude < 1e-10f || ey.sqrMagnitude < 1e-10f || ez.sqrMagnitude < 1e-10f) return;
        var box = new TapeBox { Center = c };
        box.Half[0] = ex.magnitude;
        box.Half[1] = ey.magnitude;
        box.Half[2] = ez.magnitude;
        box.Axis[0] = ex / box.Half[0];
        box.Axis[1] = ey / box.Half[1];
        box.Axis[2] = ez / box.Half[2];
        Boxes.Add(box);
    }
}
