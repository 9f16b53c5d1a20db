using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SlingMod;

/// <summary>
/// One vertex coloured mesh whose vertex colours are worked out again when it moves.
///
/// Vertex colour is all the mod has got, so there is no shader doing the lighting. Every vertex gets
/// its colour from its world position and normal,
/// and <see cref="Mesh.colors"/> is uploaded to the GPU, and the part is re-lit accordingly.
///
/// The cost is one colour upload when something changed. The last colours are kept
/// while the part, the eye and the brightness have not moved.
/// </summary>
internal sealed class Relit
{
    // Kept from the Set call, so recolouring allocates nothing.
    private Vector3[] pos = new Vector3[0];
    private Vector3[] nrm = new Vector3[0];
    private Color[] baseCol = new Color[0];
    /// <summary>
    /// Kind 0 is unshaded. Those vertices keep their colour from the mesh data.
    /// </summary>
    private byte[] kind = new byte[0];
    private float[] rough = new float[0];
    private float[] ao = new float[0];
    private Color[] cols = new Color[0];
    private Mesh? mesh;
    /// <summary>
    /// True when at least one vertex is shaded. Otherwise Update does nothing.
    /// </summary>
    private bool any;

    /// <summary>Minimum seconds between two recolours. 0 = every time something has moved.</summary>
    public float MinInterval;

    // The state the colours were worked out from. NaN forces the first recolour.
    private float lastX = float.NaN, lastY, lastZ, lastQx, lastQy, lastQz, lastQw, lastEx, lastEy, lastEz, lastBrightness = -1f;
    /// <summary>
    /// Far in the past, so the first interval check never blocks.
    /// </summary>
    private float lastTime = -10f;

    public void Set(MeshData md, Mesh target)
    {
        mesh = target;
        md.Fill(target);
        int vCount = md.V.Count;
        // Every list in md must have as many entries as V, or the loops below index past an array.
        pos = md.V.ToArray(); nrm = md.N.ToArray(); baseCol = md.Base.ToArray();
        kind = md.Mat.ToArray(); rough = md.Rough.ToArray(); ao = md.Ao.ToArray();
        // The colours start from md.C, so unshaded vertices, which the loop skips, keep them.
        cols = md.C.ToArray();
        // A mesh with only unshaded vertices is never recoloured.
        any = false;
        for (int i = 0; i < vCount; i++)
        { if (kind[i] != 0) { any = true; break; } }
        lastX = float.NaN; // forcing recolour
    }

    /// <summary>Colours built for the part's current place. Cheap tests to skip it when nothing moved.</summary>
    public void Update(Transform t)
    {
        if (!any || mesh == null || t == null || !Visuals.VertexColors) return;
        // The interval is ignored while lastX is NaN, so the first recolour after Set always runs.
        if (MinInterval > 0f && Time.unscaledTime - lastTime < MinInterval && !float.IsNaN(lastX)) return;

        Vector3 p = t.position;
        Quaternion q = t.rotation;
        float px = p.x - lastX, py = p.y - lastY, pz = p.z - lastZ;
        float ex = Shading.EyeX - lastEx, ey = Shading.EyeY - lastEy, ez = Shading.EyeZ - lastEz;
        float dot = q.x * lastQx + q.y * lastQy + q.z * lastQz + q.w * lastQw;
        // The limits are about 0.5 mm of movement, 2 mm of eye movement, about 0.5° of turn (dot
        // 0.99999) and 0.01 of brightness.
        if (!float.IsNaN(lastX) && px * px + py * py + pz * pz < 2.5e-7f && ex * ex + ey * ey + ez * ez < 4e-6f && dot > 0.99999f
            && System.Math.Abs(Shading.Brightness - lastBrightness) < 0.01f)
        { return; }
        lastBrightness = Shading.Brightness;

        lastTime = Time.unscaledTime;
        lastX = p.x; lastY = p.y; lastZ = p.z;
        lastQx = q.x; lastQy = q.y; lastQz = q.z; lastQw = q.w;
        lastEx = Shading.EyeX; lastEy = Shading.EyeY; lastEz = Shading.EyeZ;

        // The rotation as a matrix, inlined because this runs for every vertex.
        float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z, xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z, wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;
        // Unit quaternion to rotation matrix. Normals go through the same matrix without the
        // translation.
        float m00 = 1 - 2 * (yy + zz), m01 = 2 * (xy - wz), m02 = 2 * (xz + wy),
              m10 = 2 * (xy + wz), m11 = 1 - 2 * (xx + zz), m12 = 2 * (yz - wx),
              m20 = 2 * (xz - wy), m21 = 2 * (yz + wx), m22 = 1 - 2 * (xx + yy);
        int n = pos.Length;
        for (int i = 0; i < n; i++)
        {
            if (kind[i] == 0) continue;
            Vector3 l = pos[i], ln = nrm[i];
            float wpx = m00 * l.x + m01 * l.y + m02 * l.z + p.x, wpy = m10 * l.x + m11 * l.y + m12 * l.z + p.y, wpz = m20 * l.x + m21 * l.y + m22 * l.z + p.z;
            float wnx = m00 * ln.x + m01 * ln.y + m02 * ln.z, wny = m10 * ln.x + m11 * ln.y + m12 * ln.z, wnz = m20 * ln.x + m21 * ln.y + m22 * ln.z;
            Color col = baseCol[i];
            Shading.Shade(kind[i], rough[i], wnx, wny, wnz, wpx, wpy, wpz, col.r, col.g, col.b, ao[i], out float r, out float g, out float b);
            cols[i] = new Color(r, g, b, 1f);
        }
        // One upload per recolour, and the same colour array is reused each time.
        mesh.colors = cols;
    }
}
