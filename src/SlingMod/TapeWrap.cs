using System;
using MelonLoader;
using UnityEngine;

namespace SlingMod;

/// <summary>A tape wound helically around a body. The mesh is rebuilt from
/// the plan while the tape winds on or unwinds. The cross-section is thicker
/// at the lap and thinner at the edges; worn tape wrinkles, soils and frays
/// toward its edges, and a loose tail trails from the last turn.</summary>
internal sealed class TapeWrap
{
    public readonly Rigidbody Body;
    public readonly TapeSpec Spec;
    public bool Done;

    private readonly TapePlan plan;
    private readonly float born;
    private readonly float duration;
    private readonly float[] colX;
    private readonly float lapEnd, rampEnd, edgeWidth, thickness;
    private readonly Vector3[] tmpPos;
    private readonly float[] tmpRad;     // cross-section radius per column
    private readonly float[] tmpZ;       // axial offset from Origin per column
    private readonly Vector3[] tailBase; // last ring, where the tail starts
    private readonly float seed;
    private float unwindStart, unwindLength;
    private GameObject go;
    private Mesh mesh;
    private Material mat;
    private readonly Relit lit = new();

    private static readonly Color WornDirt = new Color(0.16f, 0.14f, 0.12f);
    private static readonly Color WornFibre = new Color(0.78f, 0.76f, 0.7f);

    public bool Unwinding;
    public bool Finished;
    public bool Alive => Body != null && go != null;

    // Columns are spaced across the tape so the wrinkles and the ramp
    // between the lap and the single thickness have vertices to show on.
    private const float ColumnSpacing = 0.006f;

    private const int TailRings = 8;

    public TapeWrap(Rigidbody body, TapePlan plan, bool animate)
    {
        Body = body;
        this.plan = plan;
        Spec = plan.Spec;
        // Thickness is kept between 0.2 mm and 3 mm.
        thickness = Mathf.Clamp(Spec.Thickness, 0.0002f, 0.003f);
        float w = plan.Width;
        float lap = w * 0.15f;
        float ramp = Mathf.Min(0.0012f, w * 0.08f);
        edgeWidth = Mathf.Min(0.0012f, w * 0.1f);
        lapEnd = -w * 0.5f + lap;
        rampEnd = lapEnd + ramp;
        colX = MakeColumns(w, lap, ramp, edgeWidth);
        tmpPos = new Vector3[colX.Length];
        tmpRad = new float[colX.Length];
        tmpZ = new float[colX.Length];
        tailBase = new Vector3[colX.Length];
        // The wrinkle seed comes from where the wrap was placed, not from
        // the direction it points.
        Vector3 center = Spec.Center;
        // Flooring at 50 per unit quantises the centre to 0.02-unit cells, so a small shift in
        // placement keeps the same wrinkle pattern.
        seed = Mathf.Floor(center.x * 50f) * 1.37f + Mathf.Floor(center.y * 50f) * 2.11f
            + Mathf.Floor(center.z * 50f) * 0.73f;
        mesh = new Mesh();
        mesh.MarkDynamic();
        mat = Visuals.NewMaterial(Color.white);
        if (mat != null)
        {
            Texture2D tex = Textures.TapePattern(Spec.Pattern);
            if (tex != null) mat.mainTexture = tex;
            if (!Visuals.VertexColors) mat.color = BaseColor;
        }
        go = MeshObject.Create("SlingTape", mesh, mat, out _);
        // Local positioning keeps the mesh in the body's frame, which is the frame the plan's
        // Origin, U, V and Axis are expressed in.
        go.transform.SetParent(body.transform, false);
        // Throttle relighting so it is not a mesh assignment every frame.
        lit.MinInterval = 0.1f;
        born = Time.time;
        // The duration grows with turns, which are clamped to 1..8. Three turns take 0.71 s, and
        // the maximum is 1.31 s.
        duration = animate ? 0.35f + 0.12f * Mathf.Clamp(plan.Turns, 1, 8) : 0f;
        Done = !animate;
        try
        {
            Build(animate ? 0f : 1f);
            Relight();
        }
        catch (System.Exception)
        {
            Destroy();
            throw;
        }
    }

    private Color BaseColor =>
        TapePatterns.OwnColours(Spec.Pattern) ? Color.white : Spec.Color;

    /// <summary>Distance from a world point to the nearest part of this wrap,
    /// in the same units as the plan (metres). Works in the wrap's own frame,
    /// so it follows the weapon as it moves.</summary>
    public float DistanceTo(Vector3 world)
    {
        // With the body gone, the result compares as farther than any real distance.
        if (Body == null) return float.MaxValue;
        Vector3 local = Body.transform.InverseTransformPoint(world) - plan.Origin;
        float axial = Vector3.Dot(local, plan.Axis);
        float x = Vector3.Dot(local, plan.U);
        float y = Vector3.Dot(local, plan.V);

        // Clamp to the wound span and search around the cross-section there.
        float lo = plan.Z0 - plan.Width * 0.5f;
        float hi = plan.Z0 + plan.Turns * plan.Pitch + plan.Width * 0.5f;
        // This is the axial overshoot past either end of the wound span. It is combined with the
        // radial distance by Pythagoras in the return below.
        float beyond = Mathf.Max(0f, Mathf.Max(lo - axial, axial - hi));
        float zc = Mathf.Clamp(axial, lo, hi);
        float best = float.MaxValue;
        // Squared distances are compared, and only the ring samples are tried, so the result is
        // accurate to the sample spacing.
        for (int i = 0; i < TapeShape.Ring; i++)
        {
            Vector2 p = plan.PointAt(zc, i);
            float dx = p.x - x, dy = p.y - y;
            float d = dx * dx + dy * dy;
            if (d < best) best = d;
        }
        return Mathf.Sqrt(best + beyond * beyond);
    }

    public bool Winding => !Done;

    private static float[] MakeColumns(float w, float lap, float ramp, float edge)
    {
        var xs = new System.Collections.Generic.List<float>
        {
            -w * 0.5f,
            -w * 0.5f + Mathf.Min(0.001f, lap * 0.4f),
            -w * 0.5f + lap,
            -w * 0.5f + lap + ramp,
            w * 0.5f - edge,
            w * 0.5f,
        };
        var outList = new System.Collections.Generic.List<float> { xs[0] };
        for (int i = 1; i < xs.Count; i++)
        {
            float a = xs[i - 1], b = xs[i];
            // Each gap between key positions gets 1 to 15 columns. With w = 0.02 the key positions
            // are -0.01, -0.009, -0.007, -0.0058, 0.0088 and 0.01. The 0.0146 middle gap gets 3
            // steps, giving 9 columns in all.
            int steps = Mathf.Clamp(Mathf.CeilToInt((b - a) / ColumnSpacing), 1, 15);
            for (int k = 1; k <= steps; k++)
            {
                float x = a + (b - a) * k / steps;
                // Only strictly increasing positions are kept. On narrow tape the key positions
                // can coincide or run backwards, and those are dropped.
                if (x > outList[outList.Count - 1] + 1e-6f) outList.Add(x);
            }
        }
        return outList.ToArray();
    }

    public void Tick(int slot)
    {
        if (go == null) return;
        if (Unwinding)
        {
            float t = 1f - (Time.time - unwindStart) / unwindLength;
            // Below 1% no rebuild happens; the last mesh stays until Destroy.
            if (t <= 0.01f) { Finished = true; return; }
            Build(t);
            Relight();
            return;
        }
        if (!Done)
        {
            float progress = duration <= 0f ? 1f : (Time.time - born) / duration;
            if (progress >= 1f)
            {
                Done = true;
                Build(1f);
            }
            else
            {
                Build(progress);
            }
            Relight();
            return;
        }
        // A finished wrap only needs relighting every third slot.
        if (slot % 3 == 0) Relight();
    }

    public void StartUnwind()
    {
        // A second call, or a wrap whose object is gone, finishes at once instead of restarting
        // the unwind.
        if (go == null || Unwinding) { Finished = true; return; }
        Unwinding = true;
        // Marking winding done keeps Tick on the unwind branch and makes Winding report false.
        Done = true;
        unwindStart = Time.time;
        // Three turns unwind in 0.43 s.
        unwindLength = 0.22f + 0.07f * Mathf.Clamp(plan.Turns, 1, 8);
    }

    /// <summary>Refreshes the wrap's lighting from the body's current
    /// transform.</summary>
    public void Relight()
    {
        if (go == null || Body == null) return;
        Shading.BeginFrame();
        lit.Update(Body.transform);
    }

    private float Height(float x, float lapFactor)
    {
        float t = thickness;
        float h;
        if (x <= lapEnd) h = t * (1f + lapFactor);
        else if (x >= rampEnd) h = t;
        else h = Mathf.Lerp(t * (1f + lapFactor), t, (x - lapEnd) / (rampEnd - lapEnd));

        // The edges thin out toward each side.
        float fromLeft = x + plan.Width * 0.5f;
        // The lap edge loses up to 45% of the thickness and the outer edge up to 65%.
        if (fromLeft < edgeWidth)
            h -= 0.45f * t * (1f - Mathf.Clamp01(fromLeft / edgeWidth));
        float fromRight = plan.Width * 0.5f - x;
        if (fromRight < edgeWidth)
            h -= 0.65f * t * (1f - Mathf.Clamp01(fromRight / edgeWidth));
        return h;
    }

    /// <summary>A value that sways about zero along the length and runs at a
    /// crossing angle across it, so the wrinkles form wavy bands rather than
    /// a straight fold line.</summary>
    private float Wrinkle(float k, float x) =>
        0.5f * Mathf.Sin(k * 0.45f + x * 110f + seed)
        + 0.3f * Mathf.Sin(k * 0.27f - x * 230f + seed * 1.7f)
        + 0.2f * Mathf.Sin(k * 0.83f + x * 40f + seed * 2.3f);

    /// <summary>Long use gets into the weave from the edges and the folds:
    /// the colour slides toward dirt and, at frayed edges, toward the lighter
    /// fibre.</summary>
    private Color WornColor(Color baseColor, float wear, float x, float k, float width)
    {
        float fromEdge = Mathf.Min(x + width * 0.5f, width * 0.5f - x);
        // The edge band is 20% of the width, but never narrower than 4 mm.
        float nearEdge = 1f - Mathf.Clamp01(fromEdge / Mathf.Max(0.004f, width * 0.2f));
        float fold = 0.5f + 0.5f * Wrinkle(k * 0.6f + 11f, x);
        float soil = wear * (0.08f + 0.28f * fold + 0.4f * nearEdge * (0.4f + 0.6f * fold));
        Color c = Color.Lerp(baseColor, WornDirt, Mathf.Clamp01(soil));
        // Fraying is about three times stronger on folds than between them.
        float frayed = wear * nearEdge * nearEdge * (fold > 0.55f ? 0.35f : 0.12f);
        return Color.Lerp(c, WornFibre, Mathf.Clamp01(frayed));
    }

    private void Build(float progress)
    {
        const int perTurn = TapeShape.Ring;
        int total = plan.Turns * perTurn;
        float p = Mathf.Clamp01(progress);
        float shown = p * total;
        var data = new MeshData();
        // Even an empty build is pushed to the mesh, so geometry from a previous frame disappears
        // at the start of winding and at the end of unwinding.
        if (shown < 0.01f) { lit.Set(data, mesh); return; }

        int n = colX.Length;
        int rings = Mathf.CeilToInt(shown);
        float width = plan.Width;
        float repeat = TapePatterns.Repeat(Spec.Pattern, width);
        byte matKind = TapePatterns.Kind(Spec.Pattern, Spec.Finish);
        float baseRough = TapePatterns.Rough(Spec.Pattern, Spec.Finish);
        Color baseColor = BaseColor;
        int mid = n / 2;
        // Worn 0..3 maps to wear 0..1.
        float wear = Mathf.Clamp(Spec.Worn, 0, 3) / 3f;
        float rough = baseRough;
        if (wear > 0f)
        {
            // Worn cloth catches light everywhere; the loops stop being glassy.
            rough = Mathf.Lerp(baseRough, Mathf.Max(baseRough, 0.8f), wear);
            // Well-worn leather is shaded as cloth.
            if (wear > 0.5f && matKind == 5) matKind = 1;
        }

        // Arc length along the middle column drives the texture's long
        // coordinate.
        float arc = 0f;
        Vector3 prevMid = Vector3.zero;
        Vector3 lastBisector = Vector3.up;
        float lastZ0 = 0f;
        float lastT = 0f;
        for (int i = 0; i <= rings; i++)
        {
            // The last ring sits at the fractional `shown`, not at a whole index, so the winding
            // front advances smoothly. With shown = 10.4, rings = 11 and ring 11 is placed at t =
            // 10.4.
            float t = Mathf.Min(i, shown);
            float z = t / perTurn;
            float z0 = plan.Z0 + z * plan.Pitch;
            float t01 = t - Mathf.Floor(t / perTurn) * perTurn; // always in [0, perTurn)
            Vector2 b = TapeShape.Bisector(t01);
            Vector3 lateral = plan.U * b.x + plan.V * b.y;
            // The lap factor eases from 0 to 1 over the first turn. The first turn lies flat on
            // the body, and later turns are up to twice as thick where they overlap the previous
            // one.
            float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(z));

            lastBisector = lateral;
            lastZ0 = z0;
            lastT = t01;

            for (int c = 0; c < n; c++)
            {
                float x = z0 + colX[c];
                float height = Height(colX[c], a);
                if (wear > 0f)
                {
                    // Worn tape wrinkles across the cross-section. The height
                    // never drops below a fraction of the thickness.
                    float across = colX[c];
                    float s1 = Wrinkle(t, across);
                    // Ridges only where the signal is high, not a carpet of
                    // tiny bumps.
                    float s2 = Mathf.Max(0f, Wrinkle(t * 1.9f + 3f, across * 1.3f + 3f) - 0.45f);
                    // The floor at 15% of thickness keeps deep wrinkle troughs from pushing the
                    // surface into the body.
                    height = Mathf.Max(0.15f * thickness,
                        height + wear * (0.3f * thickness * s1 + 1.1f * thickness * s2));
                    // Worn edge stitching pulls slightly off the line.
                    if (width * 0.5f - across < edgeWidth * 1.5f)
                        x += wear * 0.0004f * Wrinkle(t * 1.3f, 7f);
                }
                Vector2 q = plan.PointAt(x, t01);
                tmpZ[c] = x;
                tmpRad[c] = q.x * b.x + q.y * b.y + height;
                // Offset outward along the bisector by the height.
                tmpPos[c] = plan.Origin + plan.U * (q.x + b.x * height) + plan.V * (q.y + b.y * height)
                    + plan.Axis * x;
            }

            // The texture's long coordinate is this arc divided by the pattern repeat, so the
            // pattern keeps its scale on any radius.
            if (i > 0) arc += Vector3.Distance(tmpPos[mid], prevMid);
            prevMid = tmpPos[mid];

            for (int c = 0; c < n; c++)
            {
                int lo = c > 0 ? c - 1 : c, hi = c < n - 1 ? c + 1 : c;
                float dx = tmpZ[hi] - tmpZ[lo];
                // This is the slope of the radius across the tape. It is clamped to ±2.5 so the
                // steep thinned edges do not tip normals sideways. The dx guard covers neighbours
                // that share a position.
                float tangent = dx > 1e-6f ? Mathf.Clamp((tmpRad[hi] - tmpRad[lo]) / dx, -2.5f, 2.5f) : 0f;
                Vector3 normal = (lateral - plan.Axis * tangent).normalized;

                float x = colX[c];
                float fold = 1f;
                // Darkens the lap and ramp more as the overlap builds up, and the outer edge
                // slightly.
                if (x < lapEnd + 0.0005f) fold = Mathf.Lerp(0.93f, 0.78f, a);
                else if (x < rampEnd + 0.001f) fold = Mathf.Lerp(0.95f, 0.85f, a);
                if (width * 0.5f - x < edgeWidth) fold = Mathf.Min(fold, 0.92f);
                Color color = wear > 0f ? WornColor(baseColor, wear, x, t, width) : baseColor;
                data.AddLit(tmpPos[c], normal,
                    new Vector2(arc / repeat, (x + width * 0.5f) / Mathf.Max(width, 0.0001f)),
                    color, matKind, rough, fold);
                // The last ring's positions are what a trailing end hangs from.
                if (i == rings) tailBase[c] = tmpPos[c];
            }
        }

        for (int i = 0; i < rings; i++)
        {
            for (int c = 0; c < n - 1; c++)
            {
                int a0 = i * n + c, b0 = (i + 1) * n + c;
                data.Quad(a0, a0 + 1, b0 + 1, b0);
            }
        }

        // A trailing end: the strip continues past the last turn along the
        // direction of winding and lifts away from the surface. It grows in
        // over the last part of the winding.
        float taper = Mathf.Clamp01((p - 0.85f) / 0.15f);
        float tailLen = Mathf.Clamp(Spec.Tail, 0f, 0.1f) * taper;
        // Tails shorter than 2 mm are not built.
        if (tailLen > 0.002f)
        {
            // The winding direction comes from points one ring step to either side. The cross
            // product covers the case where they coincide.
            Vector2 pa = plan.PointAt(lastZ0, lastT - 1f);
            Vector2 pb = plan.PointAt(lastZ0, lastT + 1f);
            Vector3 tdir = plan.U * (pb.x - pa.x) + plan.V * (pb.y - pa.y);
            if (tdir.sqrMagnitude < 1e-10f) tdir = Vector3.Cross(lastBisector, plan.Axis);
            tdir.Normalize();

            int firstRing = data.V.Count;
            for (int i = 1; i <= TailRings; i++)
            {
                float f = i / (float)TailRings;
                float along = tailLen * f;
                // The lift grows mostly with f squared, so the tail curls away from the body. At
                // the tip it is 0.7 of the tail length.
                float aside = tailLen * (0.15f * f + 0.55f * f * f);
                float lean = 0.15f + 1.1f * f;
                Vector3 tailNormal = (lastBisector - tdir * lean).normalized;
                float ao = Mathf.Lerp(0.85f, 1f, f);
                for (int c = 0; c < n; c++)
                {
                    float x = colX[c];
                    Vector3 pos = tailBase[c]
                        + tdir * along
                        + lastBisector * aside
                        - plan.Axis * (x * 0.22f * f * f);
                    Color color = wear > 0f ? WornColor(baseColor, wear, x, rings + i, width) : baseColor;
                    data.AddLit(pos, tailNormal,
                        new Vector2((arc + along) / repeat, (x + width * 0.5f) / Mathf.Max(width, 0.0001f)),
                        color, matKind, rough, ao);
                }
            }

            // The first tail ring joins the last ring of the wrap.
            int lastRing = rings * n;
            for (int i = 0; i < TailRings; i++)
            {
                // The first tail strip stitches onto ring `rings`, whose vertices start at rings *
                // n because the wrap emits rings + 1 rings of n vertices. Later strips join
                // consecutive tail rings.
                int a0 = i == 0 ? lastRing : firstRing + (i - 1) * n;
                int b0 = firstRing + i * n;
                for (int c = 0; c < n - 1; c++)
                {
                    data.Quad(a0 + c, a0 + c + 1, b0 + c + 1, b0 + c);
                }
            }
        }

        lit.Set(data, mesh);
    }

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
