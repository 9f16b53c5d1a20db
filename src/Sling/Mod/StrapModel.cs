/*
 * Builds a procedural strap each frame from a chain of rope points, along with its metal fittings,
 * adjuster, stitches, studs, face patch and up to two hanging charms. The constructor picks a
 * per-kind recipe, sizes every sample array from the rope point count and lays out placeholder
 * topology for each mesh. Update runs in a fixed order. BuildPath samples the rope and carries a
 * width frame along it. The fitting is measured, then MakeBand re-spaces the samples between the
 * fittings. SetTopology runs, one shape builder fills the band vertices, and the hardware,
 * stitches, studs, patch and charms are placed from the same band samples. Hardware and charm
 * meshes are rebuilt only when the inputs recorded in their "built" fields change, and Destroy
 * releases the created objects, meshes and materials.
 */
using UnityEngine;

namespace SlingMod
{
    // The strap itself: a cross-section swept along a Catmull-Rom path and
    // shaded with colors baked into the vertices. Legacy kinds are a flat
    // two-vertex ribbon, ribbons use a layout of strips, tubes sweep a ring
    // and chains are a row of links. Fittings, adjuster and charms are
    // separate meshes placed on samples of the band.
    internal sealed class StrapModel
    {
        /// <summary>
        /// Shape codes stored in Recipe.Shape. The Is* properties below switch between the four
        /// band builders on these codes.
        /// </summary>
        public const int ShapeLegacy = 0;
        public const int ShapeRibbon = 1;
        public const int ShapeTube = 2;
        public const int ShapeChain = 3;

        // Kind indices into Recipes that get their own sampling or textures.
        private const int KindLeather = 2, KindQuilted = 3, KindRope = 5, KindCobra = 8,
            KindStudded = 12, KindBeads = 13, KindKnotted = 14;

        // Adjuster, fitting, texture, neon, charm and patch choices as stored in the look.
        private const int AdjNone = 0, AdjSlide = 1, AdjTri = 2, AdjTongue = 4, AdjCordLock = 5;
        /// <summary>
        /// The ring fitting is the one whose reach follows half the band width (see EnsureFitting),
        /// and it is one of the two fittings that suppress the cuff.
        /// </summary>
        private const int FitRing = 0;
        /// <summary>
        /// Authentic lets ChooseTexture pick a per-kind built-in texture. Stretched maps the whole
        /// band length onto one U span instead of repeating every few centimetres.
        /// </summary>
        private const int TexAuthentic = 0, TexStretched = 3;
        /// <summary>
        /// Neon modes are read from settings in BuildTube. Any value not listed here falls through
        /// to the travelling pulse branch.
        /// </summary>
        private const int NeonSteady = 1, NeonBreathe = 2, NeonRainbow = 3;
        /// <summary>
        /// Only this charm index gets the name-tag plate built in UpdateTag.
        /// </summary>
        private const int CharmTag = 1;
        /// <summary>
        /// None hides the patch. Tie also rebuilds its texture when the tag text changes. Custom
        /// draws Textures.Get(3) and is shown only while Textures.HasCustom holds.
        /// </summary>
        private const int PatchNone = 0, PatchTie = 1, PatchCustom = 9;

        /// <summary>
        /// These tests read the recipe, so the shape is fixed for this object's life. A different
        /// kind needs a new StrapModel.
        /// </summary>
        private bool IsLegacy { get { return rc.Shape == ShapeLegacy; } }
        private bool IsRibbon { get { return rc.Shape == ShapeRibbon; } }
        private bool IsTube { get { return rc.Shape == ShapeTube; } }
        private bool IsChain { get { return rc.Shape == ShapeChain; } }

        /// <summary>
        /// Kind is clamped through StrapKinds before use. It indexes Recipes, seeds the wear noise
        /// in WearTint and selects built-in textures.
        /// </summary>
        private readonly int kind;
        private readonly Recipe rc;
        /// <summary>
        /// Rope segments are subdivided this many times. For example, 10 rope points with sub 3
        /// give samples = 9 * 3 + 1 = 28.
        /// </summary>
        private readonly int sub;       // samples per rope-point segment
        /// <summary>
        /// Samples is fixed at construction. Update assumes each rope it gets has the same point
        /// count as ropePoints, because BuildPath writes (n - 1) * sub + 1 entries into these
        /// arrays.
        /// </summary>
        private readonly int samples;
        /// <summary>
        /// These are the raw Catmull-Rom samples, unit tangents and unit width directions from
        /// BuildPath. Fittings and charms are placed on these untrimmed arrays, so they sit at the
        /// true rope ends rather than on the trimmed band.
        /// </summary>
        private readonly Vector3[] pos = new Vector3[0], tan = new Vector3[0],
            wid = new Vector3[0];
        /// <summary>
        /// Cumulative arc length from sample 0. It never decreases, which lets MakeBand walk it
        /// with a single forward index.
        /// </summary>
        private readonly float[] dist = new float[0];

        // The same samples re-laid evenly over the band between the fittings.
        private readonly Vector3[] bPos = new Vector3[0], bTan = new Vector3[0],
            bWid = new Vector3[0];
        /// <summary>
        /// When trimmed, bDist[i] is exactly i * bandTotal / (samples - 1). When no fitting reach
        /// applies, it is a straight copy of dist.
        /// </summary>
        private readonly float[] bDist = new float[0];
        /// <summary>
        /// Length of the trimmed band in metres. Every along-band placement (studs, stitches, tail,
        /// adjuster, patch, chain links) is measured in this length.
        /// </summary>
        private float bandTotal;

        // Topology, rebuilt when the geometry set changes (stripe, tail,
        // holes, cuff).
        private Vector3[] verts = new Vector3[0];
        /// <summary>
        /// When Visuals.VertexColors is off, the builders write white here and the material tint
        /// carries the color instead.
        /// </summary>
        private Color[] cols = new Color[0];
        private Vector2[] uvs = new Vector2[0];

        // Ribbon cross-section layout: strips of vertices around the profile.
        private struct Strip
        {
            /// <summary>
            /// Strip kind codes, matching the Strip* constants below.
            /// </summary>
            public int Kind;    // 0 top, 1 chamfer top, 2 side, 3 chamfer bottom, 4 bottom
            /// <summary>
            /// -1 or +1 for the two edges. Bottom and top bars use 0 because they span the whole
            /// width.
            /// </summary>
            public int Sign;    // side the strip sits on
            /// <summary>
            /// Vertices across the strip. Edge strips always use 2, and top bars get more on padded
            /// ribbons so the dome can curve.
            /// </summary>
            public int Cols;
            /// <summary>
            /// The width range a top bar covers, from -1 at one edge to +1 at the other, taken from
            /// StripeSpec. Other strip kinds ignore these values.
            /// </summary>
            public float A, B;
            public int ColorIdx; // 0 band base, 1 accent
        }

        /// <summary>
        /// BuildLayout emits strips in this order: bottom, bottom chamfers, sides, top chamfers,
        /// then the top bars.
        /// </summary>
        private const int StripTop = 0, StripChamTop = 1, StripSide = 2,
            StripChamBot = 3, StripBottom = 4;

        /// <summary>
        /// Rebuilt by BuildLayout for the current stripe. perSample is the sum of Cols, so
        /// cross-section row i starts at vertex i * perSample.
        /// </summary>
        private Strip[] strips = new Strip[0];
        private int perSample;

        /// <summary>
        /// First vertex index of each optional section in verts, set by SetTopology after the body.
        /// For a 28-sample ribbon with perSample 16, the body is 448 vertices; a cuff adds 2 * 10 *
        /// 16 = 320, so tailBase is 768.
        /// </summary>
        private int cuffBase, tailBase, holeBase;

        // Cuff hem rows: depth from each band end (metres) and how much of
        // the cuff lift each row gets.
        private static readonly float[] CuffD = { -0.003f, -0.0022f, -0.0012f, 0f, 0.004f, 0.016f, 0.0185f, 0.02f, 0.021f, 0.0218f };
        /// <summary>
        /// Lift fraction for each row at the matching CuffD depth. It peaks at 1 for rows 3 to 5
        /// and falls to 0 on the last row, so the hem blends back into the band. The negative CuffD
        /// depths put the first rows just past the band end.
        /// </summary>
        private static readonly float[] CuffF = { 0.25f, 0.62f, 0.88f, 1f, 1f, 1f, 0.9f, 0.62f, 0.3f, 0f };
        /// <summary>
        /// Must equal the length of CuffD and CuffF, since BuildRibbon indexes both arrays by row.
        /// </summary>
        private const int CuffRows = 10;
        /// <summary>
        /// Just beyond the deepest CuffD row. BuildStuds adds it to its end margin to keep studs
        /// off the cuff.
        /// </summary>
        private const float CuffLength = 0.0222f;

        /// <summary>
        /// Per-sample half width and pad height. Only BuildRibbon writes them; stitches, cuff boxes
        /// and the patch interpolate them so they follow the tapered, domed surface.
        /// </summary>
        private readonly float[] rowHw = new float[0], rowPad = new float[0];

        // Fixed light for the legacy ribbon's baked shading.
        private static readonly Vector3 Light = new Vector3(0.3f, 0.9f, 0.4f).normalized;

        /// <summary>
        /// Chain and bead bands blend 60% of this steel into the chosen color. The metal material
        /// also starts with this tint when vertex colors are off.
        /// </summary>
        private static readonly Color SteelColor = new Color(0.6f, 0.61f, 0.63f);
        private static readonly Color SteelDark = new Color(0.34f, 0.35f, 0.37f);
        private static readonly Color BrassColor = new Color(0.8f, 0.62f, 0.26f);
        private static readonly Color BrassDark = new Color(0.56f, 0.41f, 0.15f);
        /// <summary>
        /// Substituted for neon tubes whose chosen color is too dark to read as a glow (luminance
        /// under 0.3 in Update).
        /// </summary>
        private static readonly Color NeonFallback = new Color(0.1f, 0.9f, 1f);

        /// <summary>
        /// The link count is fixed whatever the band length, so the link pitch is bandTotal / 60.
        /// </summary>
        private const int ChainLinks = 60;
        /// <summary>
        /// Each link is an elliptical tube of ChainSegs rings of ChainSides vertices: 60 * 12 * 6 =
        /// 4320 band vertices for a chain.
        /// </summary>
        private const int ChainSegs = 12;
        private const int ChainSides = 6;
        private const float TaperLen = 0.07f;
        /// <summary>
        /// Top-bar columns per full width. A bar spanning a..b gets ceil((b - a) * 0.5 * 4)
        /// columns, at least 2; the full -1..1 bar gets 4.
        /// </summary>
        private const int DomeCols = 4;
        /// <summary>
        /// Tail rows 0 to 8 run from 0 to 82% of the tail length in the body color. Rows 9 to 11
        /// run from 82% to 100% in the tip color. Rows 8 and 9 share one position, and no quad
        /// joins them, which gives a hard color edge.
        /// </summary>
        private const int TailBodyRows = 8;
        private const int TailTipRows = 2;
        private const int TailRows = 12;
        /// <summary>
        /// Tongue-buckle holes, each a flat fan of HoleSides vertices giving HoleSides - 2
        /// triangles.
        /// </summary>
        private const int HoleCount = 5;
        private const int HoleSides = 8;

        // One recipe per strap kind.
        private static readonly Recipe[] Recipes =
        {
            new Recipe { Shape = ShapeLegacy, Fitting = 0, Adjuster = 1, Finish = 0, AdjAt = 0.38f, WidthScale = 1f },
            new Recipe { Shape = ShapeLegacy, Fitting = 0, Adjuster = 0, Finish = 0, AdjAt = 0.5f, WidthScale = 1f },
            new Recipe { Shape = ShapeRibbon, Fitting = 3, Adjuster = 4, Finish = 2, AdjAt = 0.3f, WidthScale = 0.95f,
                Tz = 0.0016f, Bevel = 0.001f, Cuff = 0.003f, Stitch = true, Kind = 4, Rough = 0.5f },
            new Recipe { Shape = ShapeRibbon, Fitting = 1, Adjuster = 2, Finish = 1, AdjAt = 0.12f, WidthScale = 1f,
                Tz = 0.001f, Bevel = 0.0006f, PadH = 0.0045f, PadW = 0.9f, Cuff = 0.002f, Stitch = true, Kind = 3, Rough = 0.6f },
            new Recipe { Shape = ShapeTube, Fitting = 2, Adjuster = 5, Finish = 0, AdjAt = 0.3f, WidthScale = 1f,
                TubeR = 0.14f, Sides = 12, Kind = 3, Rough = 0.7f },
            new Recipe { Shape = ShapeTube, Fitting = 2, Adjuster = 0, Finish = 0, AdjAt = 0.5f, WidthScale = 1f,
                TubeR = 0.25f, Sides = 20, Lobes = 3, LobeAmp = 0.2f, Twist = 70f, Whip = true, Kind = 3, Rough = 0.8f },
            new Recipe { Shape = ShapeChain, Fitting = 5, Adjuster = 0, Finish = 0, AdjAt = 0.5f, WidthScale = 1f,
                Kind = 2, Rough = 0.34f },
            new Recipe { Shape = ShapeTube, Fitting = 0, Adjuster = 0, Finish = 0, AdjAt = 0.5f, WidthScale = 1f,
                TubeR = 0.12f, Sides = 8, Neon = true, Kind = 6 },
            new Recipe { Shape = ShapeRibbon, Fitting = 4, Adjuster = 0, Finish = 0, AdjAt = 0.5f, WidthScale = 0.8f,
                Tz = 0.003f, Bevel = 0.0015f, Stripe = 3, Kind = 3, Rough = 0.6f },
            new Recipe { Shape = ShapeTube, Fitting = 2, Adjuster = 5, Finish = 1, AdjAt = 0.3f, WidthScale = 1f,
                TubeR = 0.12f, Sides = 10, Kind = 3, Rough = 0.7f },
            new Recipe { Shape = ShapeRibbon, Fitting = 5, Adjuster = 3, Finish = 0, AdjAt = 0.4f, WidthScale = 1.45f,
                Tz = 0.0012f, Bevel = 0.0004f, Stripe = 1, Cuff = 0.0022f, Stitch = true, Kind = 3, Rough = 0.6f },
            new Recipe { Shape = ShapeRibbon, Fitting = 1, Adjuster = 3, Finish = 4, AdjAt = 0.35f, WidthScale = 1.3f,
                Tz = 0.0007f, Bevel = 0.0003f, Stripe = 2, Cuff = 0.0016f, Stitch = true, Kind = 3, Rough = 0.42f },
            new Recipe { Shape = ShapeRibbon, Fitting = 3, Adjuster = 4, Finish = 0, AdjAt = 0.3f, WidthScale = 1.05f,
                Tz = 0.0018f, Bevel = 0.001f, Cuff = 0.003f, Stitch = true, Kind = 4, Rough = 0.5f,
                StudPitch = 0.042f, StudR = 0.005f },
            new Recipe { Shape = ShapeTube, Fitting = 4, Adjuster = 0, Finish = 4, AdjAt = 0.5f, WidthScale = 1f,
                TubeR = 0.4f, Sides = 10, BeadPitch = 1f, BeadMin = 0.25f, Kind = 2, Rough = 0.25f },
            new Recipe { Shape = ShapeTube, Fitting = 2, Adjuster = 0, Finish = 2, AdjAt = 0.5f, WidthScale = 1f,
                TubeR = 0.25f, Sides = 20, Lobes = 3, LobeAmp = 0.2f, Twist = 70f, Whip = true,
                KnotCount = 5, KnotAmp = 0.85f, KnotSigma = 0.5f, Kind = 3, Rough = 0.8f },
        };

        /// <summary>
        /// Rope and knotted tubes get more samples so twist and knots stay smooth. Beads aim at
        /// about 240 samples over the whole rope: 21 points give ceil(240 / 20) = 12 per segment,
        /// clamped to 4..24. The Max(1, ...) keeps a single-point rope from dividing by zero.
        /// </summary>
        private static int SamplesPerSegment(int kind, int ropePoints)
        {
            if (kind == KindRope) return 8;
            if (kind == KindKnotted) return 10;
            if (kind == KindBeads)
                return Mathf.Clamp(Mathf.CeilToInt(240f / Mathf.Max(1, ropePoints - 1)), 4, 24);
            return 3;
        }

        /// <summary>
        /// -1 matches no real key, so the first SetTopology always builds.
        /// </summary>
        private int topoKey = -1;
        private GameObject bandGo, fitAGo, fitBGo, adjGo, stitchGo, studGo;
        private Mesh studMesh;
        private Material studMat;
        private Vector3[] studVerts = new Vector3[0];
        private Color[] studCols = new Color[0];
        private Mesh bandMesh, fitMeshA, fitMeshB, adjMesh, stitchMesh;
        private Material bandMat, metalMat, stitchMat;
        /// <summary>
        /// Together with textureSet, this assigns mainTexture only when the chosen texture changes.
        /// textureSet still lets a first pick of null be applied once.
        /// </summary>
        private Texture2D lastTexture;
        private bool textureSet;

        // Studs: one row along the band, each a six-sided dome.
        private const int MaxStuds = 40;
        private const int StudSides = 6;
        /// <summary>
        /// 6 rim vertices, 6 shoulder vertices and 1 top vertex per stud.
        /// </summary>
        private const int StudVerts = StudSides * 2 + 1;

        /// <summary>
        /// Two independent charm slots. UpdateCharm hangs them at 62% and 36% of the rope samples.
        /// </summary>
        private CharmView charmA, charmB;
        private sealed class CharmView
        {
            /// <summary>
            /// Tag objects are created lazily by UpdateTag the first time the tag charm is chosen,
            /// so they may stay null.
            /// </summary>
            public GameObject Go, TagGo;
            public Mesh Mesh, TagMesh;
            public Material TagMat;
            /// <summary>
            /// Texture text last applied to TagMat. Null forces the next UpdateTag to apply text
            /// even when it is empty.
            /// </summary>
            public string TagText;
            /// <summary>
            /// Sticky choice of whether the tag is turned around. It changes only outside a small
            /// dead zone, so the tag doesn't flicker when seen edge-on.
            /// </summary>
            public bool TagBehind;
            public readonly Relit Relit = new Relit();
            /// <summary>
            /// Charm index last built into Mesh. -1 forces a build, and Update also resets it when
            /// wear changes.
            /// </summary>
            public int Built = -1;
            public readonly Swing Sway = new Swing();
        }

        /// <summary>
        /// Effect modes read from settings on each BuildRibbon call. 0 means no effect, and only
        /// vertex-color mode applies them.
        /// </summary>
        private int stripeFx, stitchFx;
        /// <summary>
        /// Which face (+1 or -1) of the band the stitches, studs, tail and patch sit on. It
        /// persists across frames, and UpdateStitchSign flips it only when it is clearly wrong.
        /// </summary>
        private float stitchSign = 1f;
        /// <summary>
        /// Scratch space for the cuff box: six segments of (start along, start across, end along,
        /// end across), reused each frame without allocation.
        /// </summary>
        private readonly float[] cuffSeg = new float[6 * 4];
        private const int CuffDashes = 34;
        /// <summary>
        /// 2 * 190 edge dashes plus 2 * 34 cuff dashes make 448 dashes of 4 vertices, 1792 in all,
        /// matching BuildStitchTopology.
        /// </summary>
        private Vector3[] stitchVerts = new Vector3[(2 * EdgeDashes + 2 * CuffDashes) * 4];
        private Color[] stitchCols = new Color[(2 * EdgeDashes + 2 * CuffDashes) * 4];
        private Relit fitRelitA = new Relit(), fitRelitB = new Relit(), adjRelit = new Relit();
        /// <summary>
        /// Wear level the hardware meshes were last built at. -1 forces a rebuild on the first
        /// Update.
        /// </summary>
        private int builtWear = -1;

        // Patch plate on the band's face.
        private GameObject patchGo;
        private Mesh patchMesh;
        private Material patchMat;
        /// <summary>
        /// Texture state the patch was last built with, so its texture is regenerated only when the
        /// patch, tie text or custom image version changes.
        /// </summary>
        private int builtPatch = -1, builtPatchVersion = -1;
        private string builtPatchText = "";
        private const int PatchRows = 8;
        /// <summary>
        /// PatchRows cross-section rows of 2 vertices each, matching BuildPatchTopology.
        /// </summary>
        private Vector3[] patchVerts = new Vector3[PatchRows * 2];
        private Color[] patchCols = new Color[PatchRows * 2];
        private Vector2[] patchUvs = new Vector2[PatchRows * 2];

        // Tag text of a remote player's strap.
        public string RemoteText = "";

        /// <summary>
        /// Swing state for each end fitting and the adjuster. Each is reset whenever swinging is
        /// off or its part is hidden, so it restarts at rest.
        /// </summary>
        private Swing swingFitA = new Swing(), swingFitB = new Swing(), swingAdj = new Swing();

        // Hardware state at last build, so meshes are only rebuilt when
        // something changed.
        private int builtFit = -2, builtFitFinish = -1, builtFitHalf = -1;
        private int builtWhipKey = -1; private Color builtWhipColor = Color.black;
        /// <summary>
        /// builtAdj, like builtFit, starts at -2 so it differs from every real value, including
        /// "none". Update sets both back to -2 on a wear change to force a rebuild.
        /// </summary>
        private int builtAdj = -2, builtAdjFinish = -1, builtAdjHalf = -1;
        private Color builtAdjColor = Color.black;
        /// <summary>
        /// Glow color for stitch effects, picked from the accent in BuildRibbon.
        /// </summary>
        private Color stitchGlow = Color.white;

        // How far the fitting reaches along the band and how wide it is.
        private float fitReach, fitWidth;

        /// <summary>
        /// Mirrors whether the adjuster is active this frame. AdjusterPoint keeps its last value
        /// while the adjuster is hidden.
        /// </summary>
        public bool AdjusterShown;
        public bool Remote;          // another player's strap, worn here
        public int RemotePatch;      // patch chosen by that player
        /// <summary>
        /// World position of the adjuster, sampled on the trimmed band in UpdateHardware.
        /// </summary>
        public Vector3 AdjusterPoint; // where the adjuster sits

        /// <summary>
        /// Order matters here. Materials and meshes exist before the topology builders fill them,
        /// and BuildStudTopology creates studMesh and studMat before the stud object is made from
        /// them. All per-sample arrays are sized once from ropePoints.
        /// </summary>
        public StrapModel(int ropePoints, int kind)
        {
            this.kind = StrapKinds.Clamp(kind);
            rc = Recipes[this.kind];
            sub = SamplesPerSegment(this.kind, ropePoints);
            // For example, 21 rope points and sub 3 give 61 samples.
            samples = (ropePoints - 1) * sub + 1;
            pos = new Vector3[samples];
            tan = new Vector3[samples];
            wid = new Vector3[samples];
            dist = new float[samples];
            bPos = new Vector3[samples];
            bTan = new Vector3[samples];
            bWid = new Vector3[samples];
            bDist = new float[samples];
            rowHw = new float[samples];
            rowPad = new float[samples];

            bandMat = Visuals.NewMaterial(Color.white);
            // With vertex colors the material stays white and the baked colors show. Otherwise the
            // steel tint stands in until EnsureFitting sets the finish color.
            metalMat = Visuals.NewMaterial(Visuals.VertexColors ? Color.white : SteelColor);
            stitchMat = Visuals.NewMaterial(Color.white);
            bandMesh = new Mesh(); bandMesh.MarkDynamic();
            fitMeshA = new Mesh(); fitMeshB = new Mesh();
            adjMesh = new Mesh();
            stitchMesh = new Mesh(); stitchMesh.MarkDynamic();

            // Starting topology with no tail, holes or cuff. Update calls SetTopology again with
            // the real flags, and the key change triggers a rebuild.
            SetTopology(rc.Stripe, false, false, false);
            BuildStitchTopology();
            // Only recipes with a stud pitch (the studded kind) get a stud mesh. studGo below
            // exists only in that case.
            if (rc.StudPitch > 0f) BuildStudTopology();

            MeshRenderer unused;
            bandGo = MeshObject.Create("SlingStrapBand", bandMesh, bandMat, out unused);
            fitAGo = MeshObject.Create("SlingStrapFitA", fitMeshA, metalMat, out unused);
            fitBGo = MeshObject.Create("SlingStrapFitB", fitMeshB, metalMat, out unused);
            adjGo = MeshObject.Create("SlingStrapAdjuster", adjMesh, metalMat, out unused);
            stitchGo = MeshObject.Create("SlingStrapStitches", stitchMesh, stitchMat, out unused);
            patchMesh = new Mesh(); patchMesh.MarkDynamic();
            patchMat = Visuals.NewMaterial(Color.white);
            patchGo = MeshObject.Create("SlingStrapPatch", patchMesh, patchMat, out unused);
            if (studMesh != null)
            {
                studGo = MeshObject.Create("SlingStrapStuds", studMesh, studMat, out unused);
                studGo.SetActive(false);
            }
            charmA = MakeCharmView("SlingStrapCharm");
            charmB = MakeCharmView("SlingStrapCharm2");
            BuildPatchTopology();

            // Draw order: band first, then its stitches, then per-end hardware.
            if (bandMat != null) bandMat.renderQueue = 3000;
            // Patch and stitches share queue 3001, above the band at 3000. Metal and studs draw at
            // 3002, and the charm tag at 3003.
            if (stitchMat != null) stitchMat.renderQueue = 3001;
            if (metalMat != null) metalMat.renderQueue = 3002;
            if (patchMat != null) patchMat.renderQueue = 3001;
            if (studMat != null) studMat.renderQueue = 3002;
            // These stay hidden until Update decides they are wanted.
            adjGo.SetActive(false);
            stitchGo.SetActive(false);
            patchGo.SetActive(false);
        }

        // One quad per stitch dash: the edge dashes on both sides, then the
        // cuff dashes at both ends.
        private void BuildStitchTopology()
        {
            // A fixed pool of quads. BuildStitches only moves their vertices and hides unused
            // dashes by collapsing them, so the index buffer never changes.
            var md = new MeshData();
            for (int i = 0; i < 2 * EdgeDashes + 2 * CuffDashes; i++)
            {
                // q is the first of this dash's four vertices. PutDash writes them in the same
                // order, so slot s owns vertices 4s to 4s + 3.
                int q = md.Add(Vector3.zero, Vector2.zero, Color.white);
                md.Add(Vector3.zero, Vector2.zero, Color.white);
                md.Add(Vector3.zero, Vector2.zero, Color.white);
                md.Add(Vector3.zero, Vector2.zero, Color.white);
                md.Quad(q, q + 1, q + 2, q + 3);
            }
            md.Fill(stitchMesh);
        }

        // Each stud: a ring of rim vertices, a smaller raised ring and a top.
        private void BuildStudTopology()
        {
            // Each stud is a ring of rim vertices, a ring of shoulder vertices and one top vertex
            // last. Quads join rim k to shoulder k, and a triangle fan closes the shoulder ring to
            // the top.
            studMat = Visuals.NewMaterial(Color.white);
            studMesh = new Mesh(); studMesh.MarkDynamic();
            studVerts = new Vector3[MaxStuds * StudVerts];
            studCols = new Color[MaxStuds * StudVerts];
            var md = new MeshData();
            for (int i = 0; i < MaxStuds; i++)
            {
                int b = md.V.Count;
                for (int k = 0; k < StudVerts; k++)
                    md.Add(Vector3.zero, Vector2.zero, Color.white);
                for (int k = 0; k < StudSides; k++)
                {
                    // Wraps the last side back to vertex 0 so each ring closes.
                    int next = (k + 1) % StudSides;
                    md.Quad(b + k, b + next, b + StudSides + next, b + StudSides + k);
                    md.Tri(b + StudSides + k, b + StudSides + next, b + StudVerts - 1);
                }
            }
            md.Fill(studMesh);
        }

        // Studs sit on the band's face at a fixed pitch, centered on the run
        // between the ends (and cuffs). Unused studs collapse to one point.
        private void BuildStuds(int finish, bool cuff)
        {
            Surf metal, unusedSurf;
            // Only the first surface is used for the studs.
            Finishes.Get(finish, out metal, out unusedSurf);
            bool vc = Visuals.VertexColors;
            if (studMat != null) studMat.color = vc ? Color.white : metal.Base;

            // Studs keep 3 cm from each band end, plus the cuff length when cuffs are present.
            float margin = (cuff ? CuffLength : 0f) + 0.03f;
            float run = bandTotal - 2f * margin;
            // Example: bandTotal 0.6 with no cuff gives margin 0.03 and run 0.54. At pitch 0.042,
            // floor(12.86) + 1 = 13 studs. A run of 2 cm or less gives none.
            int count = run > 0.02f ? Mathf.Min(MaxStuds, Mathf.FloorToInt(run / rc.StudPitch) + 1) : 0;
            // Centers the row in the run. In the example, first = 0.03 + (0.54 - 12 * 0.042) * 0.5
            // = 0.048 m.
            float first = margin + (run - (count - 1) * rc.StudPitch) * 0.5f;
            float r = rc.StudR;
            float sign = stitchSign;
            // Unused studs collapse onto the middle band sample, so their triangles have no area.
            Vector3 hidden = bPos[samples / 2];

            for (int i = 0; i < MaxStuds; i++)
            {
                int b = i * StudVerts;
                if (i >= count)
                {
                    for (int k = 0; k < StudVerts; k++) studVerts[b + k] = hidden;
                    continue;
                }
                Vector3 p, t, w;
                SampleBand(first + i * rc.StudPitch, out p, out t, out w);
                // Sign puts studs on the same face as the stitches.
                Vector3 face = Vector3.Cross(t, w) * sign;
                // The stud base sits at band thickness plus StitchLift above the centreline.
                Vector3 c = p + face * (rc.Tz + StitchLift);
                for (int k = 0; k < StudSides; k++)
                {
                    float al = k / (float)StudSides * Mathf.PI * 2f;
                    Vector3 radial = t * Mathf.Cos(al) + w * Mathf.Sin(al);
                    Vector3 rim = c + radial * r;
                    // The shoulder ring is at 78% of the radius and raised 42% of it, giving a low
                    // dome whose top is at 62%.
                    Vector3 shoulder = c + radial * (r * 0.78f) + face * (r * 0.42f);
                    studVerts[b + k] = rim;
                    studVerts[b + StudSides + k] = shoulder;
                    if (vc)
                    {
                        // Normals are tilted outward at the rim and upward at the shoulder so the
                        // dome shades as a curve.
                        studCols[b + k] = Shading.At(metal.Kind, metal.Rough, (radial * 0.85f + face * 0.35f).normalized, rim, metal.Base, 0.8f);
                        studCols[b + StudSides + k] = Shading.At(metal.Kind, metal.Rough, (radial * 0.5f + face * 0.85f).normalized, shoulder, metal.Base, 0.95f);
                    }
                    else
                    {
                        studCols[b + k] = Color.white;
                        studCols[b + StudSides + k] = Color.white;
                    }
                }
                Vector3 top = c + face * (r * 0.62f);
                studVerts[b + StudVerts - 1] = top;
                studCols[b + StudVerts - 1] = vc ? Shading.At(metal.Kind, metal.Rough, face, top, metal.Base, 1f) : Color.white;
            }

            studMesh.vertices = studVerts;
            studMesh.colors = studCols;
            studMesh.RecalculateBounds();
        }

        // Lays out the band mesh: body, then cuff rows, tail rows and tail
        // holes, each only when present.
        private void SetTopology(int stripe, bool tail, bool holes, bool cuff)
        {
            // Packs stripe and three flags into one key. Stripe 2 with tail and cuff gives 2 * 8 +
            // 1 + 4 = 21. Non-ribbon callers pass stripe 0, so only the flags vary for them.
            int key = stripe * 8 + (tail ? 1 : 0) + (holes ? 2 : 0) + (cuff ? 4 : 0);
            if (key == topoKey) return;
            topoKey = key;

            var md = new MeshData();
            int body;
            if (IsChain)
            {
                // Link i's vertices start at i * ChainSegs * ChainSides, the same start ChainLink
                // writes to.
                body = ChainLinks * ChainSegs * ChainSides;
                AddPlaceholders(md, body);
                for (int i = 0; i < ChainLinks; i++)
                    md.EllipseTubeQuads(i * ChainSegs * ChainSides, ChainSegs, ChainSides);
            }
            else if (IsTube)
            {
                // One extra vertex per ring repeats the first position, so the texture V can run
                // from 0 to 1 around the tube without wrapping back across a face.
                int rv = rc.Sides + 1;
                body = samples * rv;
                AddPlaceholders(md, body);
                for (int i = 0; i < samples - 1; i++)
                {
                    for (int k = 0; k < rc.Sides; k++)
                    {
                        int q = i * rv + k;
                        // Joins side k of sample i to side k of sample i + 1.
                        md.Quad(q, q + 1, q + rv + 1, q + rv);
                    }
                }
            }
            else if (IsLegacy)
            {
                // Legacy rows are just the two edge vertices.
                perSample = 2;
                body = samples * 2;
                AddPlaceholders(md, body);
                for (int i = 0; i < samples - 1; i++)
                {
                    int q = i * 2;
                    md.Quad(q, q + 1, q + 3, q + 2);
                }
            }
            else
            {
                // Must run before the body size is known, because it sets strips and perSample.
                BuildLayout(stripe);
                body = samples * perSample;
                AddPlaceholders(md, body);
                for (int i = 0; i < samples - 1; i++)
                {
                    int col = 0;
                    for (int s = 0; s < strips.Length; s++)
                    {
                        for (int k = 0; k < strips[s].Cols - 1; k++)
                        {
                            // Column col + k of row i, joined to the same columns in row i + 1.
                            // Strips are not joined to each other, so each keeps its own hard
                            // shading edge.
                            int q = i * perSample + col + k;
                            md.Quad(q, q + perSample, q + perSample + 1, q + 1);
                        }
                        col += strips[s].Cols;
                    }
                }
                // Two cuffs of CuffRows rows each. Only rows within the same cuff are joined, so
                // the cuffs stay separate surfaces laid over the band ends.
                if (cuff)
                {
                    AddPlaceholders(md, 2 * CuffRows * perSample);
                    for (int e = 0; e < 2; e++)
                    {
                        for (int row = 0; row < CuffRows - 1; row++)
                        {
                            int col = 0;
                            for (int s = 0; s < strips.Length; s++)
                            {
                                for (int k = 0; k < strips[s].Cols - 1; k++)
                                {
                                    int q = body + (e * CuffRows + row) * perSample + col + k;
                                    md.Quad(q, q + perSample, q + perSample + 1, q + 1);
                                }
                                col += strips[s].Cols;
                            }
                        }
                    }
                }
            }

            // cuffBase equals the body size even when there is no cuff. Only the sections that
            // exist add vertices after it.
            cuffBase = body;
            int cuffVerts = cuff && IsRibbon ? 2 * CuffRows * perSample : 0;
            tailBase = body + cuffVerts;
            int total = tailBase;
            if (tail)
            {
                // Four vertices per tail row: outer edge, raised edge, mirrored raised edge,
                // mirrored outer edge.
                AddPlaceholders(md, TailRows * 4);
                total += TailRows * 4;
                // Body rows and tip rows are separate strips; the color step
                // between them stays open.
                for (int part = 0; part < 2; part++)
                {
                    // The body part joins rows 0..8, and the tip part joins rows 9..11.
                    int from = part == 0 ? 0 : TailBodyRows + 1;
                    int to = part == 0 ? TailBodyRows : TailRows - 1;
                    for (int row = from; row < to; row++)
                    {
                        // Three quads per row pair: one side wall, the top and the other side
                        // wall.
                        for (int k = 0; k < 3; k++)
                        {
                            int q = tailBase + row * 4 + k;
                            md.Quad(q, q + 4, q + 5, q + 1);
                        }
                    }
                }
            }
            holeBase = total;
            // Holes exist only with a tail and a tongue buckle.
            if (tail && holes)
            {
                AddPlaceholders(md, HoleCount * HoleSides);
                for (int h = 0; h < HoleCount; h++)
                {
                    int c = holeBase + h * HoleSides;
                    // HoleSides - 2 triangles fan out from the hole's first vertex: 6 for an
                    // 8-sided hole.
                    for (int k = 1; k < HoleSides - 1; k++)
                        md.Tri(c, c + k, c + k + 1);
                }
                total += HoleCount * HoleSides;
            }

            // Fresh arrays start zeroed, so the builder used this frame must write every region
            // the new layout contains.
            verts = new Vector3[total];
            cols = new Color[total];
            uvs = new Vector2[total];
            // The mesh takes the new index layout here. Real positions arrive when Update assigns
            // verts later in the same frame.
            md.Fill(bandMesh);
        }

        private static void AddPlaceholders(MeshData md, int count)
        {
            for (int i = 0; i < count; i++)
                md.Add(Vector3.zero, Vector2.zero, Color.white);
        }

        // Top bars across the width as (from, to, color index) triples.
        private static float[] StripeSpec(int stripe)
        {
            // Each bar is a (from, to, color) triple. Case 1, for example, is base -1..-0.22,
            // accent -0.22..0.22, base 0.22..1. Every case covers -1 to 1 without gaps, and
            // neighbouring bars repeat their shared edge so color steps stay hard.
            switch (stripe)
            {
                case 1:
                    return new float[] { -1f, -0.22f, 0f, -0.22f, 0.22f, 1f, 0.22f, 1f, 0f };
                case 2:
                    return new float[] { -1f, -0.78f, 1f, -0.78f, 0.78f, 0f, 0.78f, 1f, 1f };
                case 3:
                    return new float[] { -1f, -0.62f, 0f, -0.62f, -0.38f, 1f, -0.38f, 0.38f, 0f, 0.38f, 0.62f, 1f, 0.62f, 1f, 0f };
                default:
                    return new float[] { -1f, 1f, 0f };
            }
        }

        // Bottom, chamfers and sides first, then the top bars; padded ribbons
        // give their bars more columns for the dome.
        private void BuildLayout(int stripe)
        {
            // The strip count is bars + 3 (bottom and two sides), or bars + 7 once the four
            // chamfers are added.
            float[] spec = StripeSpec(stripe);
            int bars = spec.Length / 3;
            bool beveled = rc.Bevel > 0.0001f;
            strips = new Strip[bars + (beveled ? 7 : 3)];
            int n = 0;
            strips[n++] = new Strip { Kind = StripBottom, Sign = 0, Cols = 2 };
            if (beveled)
            {
                strips[n++] = new Strip { Kind = StripChamBot, Sign = -1, Cols = 2 };
                strips[n++] = new Strip { Kind = StripChamBot, Sign = 1, Cols = 2 };
            }
            strips[n++] = new Strip { Kind = StripSide, Sign = -1, Cols = 2 };
            strips[n++] = new Strip { Kind = StripSide, Sign = 1, Cols = 2 };
            if (beveled)
            {
                strips[n++] = new Strip { Kind = StripChamTop, Sign = -1, Cols = 2 };
                strips[n++] = new Strip { Kind = StripChamTop, Sign = 1, Cols = 2 };
            }
            for (int i = 0; i < bars; i++)
            {
                float a = spec[i * 3];
                float b = spec[i * 3 + 1];
                // Only padded ribbons get extra bar columns. A full-width bar gets ceil(2 * 0.5 *
                // 4) = 4. A narrow bar such as the 0.44-wide middle of case 1 gets ceil(0.88) = 1,
                // lifted to 2.
                int barCols = rc.PadH > 0f ? Mathf.Max(2, Mathf.CeilToInt((b - a) * 0.5f * DomeCols)) : 2;
                strips[n++] = new Strip { Kind = StripTop, Sign = 0, Cols = barCols, A = a, B = b, ColorIdx = (int)spec[i * 3 + 2] };
            }
            // For a beveled default-stripe ribbon without padding, perSample is 2 + 4 + 4 + 4 + 2
            // = 16 vertices per row.
            perSample = 0;
            for (int i = 0; i < strips.Length; i++)
                perSample += strips[i].Cols;
        }

        private CharmView MakeCharmView(string name)
        {
            var v = new CharmView();
            v.Mesh = new Mesh();
            MeshRenderer unused;
            v.Go = MeshObject.Create(name, v.Mesh, metalMat, out unused);
            v.Go.SetActive(false);
            return v;
        }

        private void DestroyCharmView(CharmView v)
        {
            // Tag objects may still be null. Kill skips nulls, so a charm that never showed a tag
            // is fine.
            if (v == null) return;
            Kill(v.TagGo);
            Kill(v.TagMesh);
            Kill(v.TagMat);
            Kill(v.Go);
            Kill(v.Mesh);
        }

        // Rebuilds the whole strap for this frame from the rope points and
        // the chosen look.
        public void Update(Vector3[] rope, Vector3 lateral, Vector3 upFallback,
            Look look, Color color, Texture2D texture, float width, bool hardware,
            float squeeze)
        {
            // Nothing runs after Destroy or for a rope of fewer than two points.
            if (bandGo == null || rope.Length < 2) return;
            // Called before any Shading.At use in this frame's builders.
            Shading.BeginFrame();
            // Wear changes baked shading, so any hardware or charm still shown is marked stale and
            // rebuilt below.
            if (Finishes.Wear != builtWear)
            {
                builtWear = Finishes.Wear;
                // Meshes were baked at the old wear; rebuild what's live now.
                builtFit = -2; builtAdj = -2;
                charmA.Built = -1; charmB.Built = -1;
            }
            // Must come first: every later step reads pos, tan, wid and dist.
            BuildPath(rope, lateral, upFallback);

            bool vc = Visuals.VertexColors;
            // Width is kept at 4 mm or more before the recipe's width scale is applied.
            width = Mathf.Max(0.004f, width) * rc.WidthScale;
            squeeze = Mathf.Clamp(squeeze, 0.5f, 1.1f);

            int textureMode = look.Texture;
            Color baseColor = color;
            // Chain and bead bands keep 60% steel in their color. Neon replaces colors whose
            // luminance is under 0.3.
            if (IsChain || rc.BeadPitch > 0f) baseColor = Color.Lerp(SteelColor, color, 0.4f);
            else if (rc.Neon) baseColor = color.r * 0.3f + color.g * 0.6f + color.b * 0.1f < 0.3f
                ? NeonFallback : color; // too dark to glow

            // Hardware first: the fitting has to be measured before the band
            // is laid, since the band is trimmed by its reach.
            int fit = -1;
            int adj = 0;
            if (hardware)
            {
                // A stored 0 means "recipe default", and any other n means option n - 1. For
                // example, look.Fitting 3 selects fitting 2.
                fit = look.Fitting == 0 ? rc.Fitting : look.Fitting - 1;
                adj = look.Adjuster == 0 ? rc.Adjuster : look.Adjuster - 1;
                // Adapts the chosen adjuster to what this shape can carry.
                adj = FitAdjuster(adj);
            }
            int finish = look.Finish == 0 ? rc.Finish : look.Finish - 1;
            float halfWidth = width * 0.5f;
            float whipR = rc.Whip ? rc.TubeR * width : 0f;
            // The fitting is built before the band because its measured reach decides how much
            // MakeBand trims from each end.
            EnsureFitting(fit, finish, halfWidth, whipR, look.Accent);
            // With no fitting the band runs the full rope and keeps its full width at the ends.
            float reachA = fit >= 0 ? fitReach : 0f;
            float endWidth = fit >= 0 ? fitWidth : 0f;

            // The band is trimmed by the fitting's reach at both ends.
            MakeBand(reachA, reachA);
            // Needs the trimmed band frame, so it comes after MakeBand and before anything that
            // reads stitchSign.
            UpdateStitchSign();

            // Decide what exists before meshes are sized, so switching a way
            // off doesn't leave stale vertices fighting the new layout.
            int stripe = look.Stripe == 0 ? rc.Stripe : look.Stripe - 1;
            // A tail is built only for ribbons with an adjuster whose tail length is positive.
            float tailLen = Parts.TailLength(adj);
            bool tail = IsRibbon && adj != AdjNone && tailLen > 0f;
            // Cuffs are built only on ribbons with a fitting and a cuff height, and not for the
            // claw or ring fittings.
            bool cuff = IsRibbon && fit >= 0 && rc.Cuff > 0f && fit != FitKinds.Claw && fit != FitRing;
            // A no-op unless the stripe or one of the flags changed since the last frame.
            SetTopology(IsRibbon ? stripe : 0, tail, tail && adj == AdjTongue, cuff);

            if (IsChain)
                BuildChain(baseColor, width * squeeze);
            else if (IsTube)
                BuildTube(baseColor, textureMode, width, squeeze, textureMode == TexAuthentic && !rc.Neon && rc.BeadPitch <= 0f);
            else if (IsLegacy)
                BuildLegacyRibbon(baseColor, textureMode, width, squeeze);
            else
            {
                float across = width * squeeze;
                // The ends narrow toward the fitting's width, clamped to 50%..100% of the band. A
                // 20 mm fitting on a 30 mm band gives 0.667, and a wider fitting gives 1 (no
                // taper).
                float tapA = endWidth > 0f ? Mathf.Clamp(endWidth / across, 0.5f, 1f) : 1f;
                float tapB = tapA;
                BuildRibbon(baseColor, look.Accent, textureMode, across, tapA, tapB, cuff);
            }

            // Stitches are drawn only on stitched ribbons and never in low detail.
            bool stitch = IsRibbon && rc.Stitch && !Governor.LowDetail;
            if (stitchGo != null) stitchGo.SetActive(stitch);
            if (stitch) BuildStitches(baseColor, cuff);

            bool studs = IsRibbon && rc.StudPitch > 0f && studMesh != null && !Governor.LowDetail;
            if (studGo != null && studGo.activeSelf != studs) studGo.SetActive(studs);
            if (studs) BuildStuds(finish, cuff);

            // Runs before the mesh upload, because BuildTail writes the tail and hole vertices
            // into verts.
            UpdateHardware(fit, adj, finish, halfWidth, baseColor, look.Accent, tail,
                width * squeeze, textureMode);

            // All band vertex regions are written by this point, so the upload includes the tail.
            bandMesh.vertices = verts;
            bandMesh.colors = cols;
            bandMesh.uv = uvs;
            bandMesh.RecalculateBounds();

            if (bandMat != null)
            {
                // Vertex colors carry the color; otherwise the material tint does.
                bandMat.color = vc ? Color.white : baseColor;
                // Only reassigned when the chosen texture actually changes.
                Texture2D pick = ChooseTexture(textureMode, texture);
                if (!textureSet || lastTexture != pick)
                {
                    textureSet = true;
                    lastTexture = pick;
                    bandMat.mainTexture = pick;
                }
            }

            // Runs after BuildRibbon because the patch reads rowHw and rowPad.
            UpdatePatch(width * squeeze);

            // Charms hang at 62% and 36% of the rope samples.
            UpdateCharm(charmA, look.Charm, 0.62f);
            UpdateCharm(charmB, look.Charm2, 0.36f);
        }

        /// <summary>
        /// Report the recipe defaults, clamping the kind the same way the constructor does.
        /// </summary>
        public static int DefaultFitting(int kind) { return Recipes[StrapKinds.Clamp(kind)].Fitting; }
        public static int DefaultFinish(int kind) { return Recipes[StrapKinds.Clamp(kind)].Finish; }

        /// <summary>
        /// Chains carry no adjuster. Tubes carry a cord lock or nothing. A cord lock on a flat band
        /// becomes a tri-glide on ribbons or a slide on legacy bands, and any legacy adjuster
        /// becomes a slide.
        /// </summary>
        private int FitAdjuster(int adj)
        {
            if (IsChain) return AdjNone;
            if (IsTube)
                return adj != AdjNone ? AdjCordLock : AdjNone;
            if (adj == AdjCordLock)
                return IsRibbon ? AdjTri : AdjSlide;
            if (IsLegacy && adj != AdjNone) return AdjSlide;
            return adj;
        }

        // Sample the rope with Catmull-Rom and keep the lateral direction as a
        // parallel-transported frame, so the strap doesn't flip where the
        // tangent turns.
        private void BuildPath(Vector3[] rope, Vector3 lateral, Vector3 upFallback)
        {
            int n = rope.Length;
            int k = 0;
            for (int i = 0; i < n - 1; i++)
            {
                // End segments reuse the endpoint as their outer control point, so the curve still
                // passes through every rope point.
                Vector3 p0 = rope[Mathf.Max(i - 1, 0)];
                Vector3 p1 = rope[i];
                Vector3 p2 = rope[i + 1];
                Vector3 p3 = rope[Mathf.Min(i + 2, n - 1)];
                // j runs from 0 to sub - 1, so each segment contributes its start and the next
                // segment supplies the shared end point.
                for (int j = 0; j < sub; j++)
                    pos[k++] = CatmullRom(p0, p1, p2, p3, j / (float)sub);
            }
            // k stopped at samples - 1, so the final sample is the exact last rope point.
            pos[samples - 1] = rope[n - 1];

            for (int i = 0; i < samples; i++)
            {
                // Central difference, one-sided at the two ends.
                Vector3 t = pos[Mathf.Min(i + 1, samples - 1)] - pos[Mathf.Max(i - 1, 0)];
                // Coincident samples reuse the previous tangent, or point down at sample 0.
                if (t.sqrMagnitude < 1e-10f) t = i > 0 ? tan[i - 1] : Vector3.down;
                tan[i] = t.normalized;
            }

            // The starting width is perpendicular to the tangent and the given lateral. It falls
            // back to the up hint, then world right, when the tangent runs nearly parallel.
            Vector3 w0 = Vector3.Cross(tan[0], lateral);
            if (w0.sqrMagnitude < 1e-4f) w0 = Vector3.Cross(tan[0], upFallback);
            if (w0.sqrMagnitude < 1e-4f) w0 = Vector3.Cross(tan[0], Vector3.right);
            wid[0] = w0.normalized;
            dist[0] = 0f;

            for (int i = 1; i < samples; i++)
            {
                // Parallel transport: the previous width is rotated by the rotation that takes the
                // previous tangent to this one. Any leftover tangent part is then removed.
                Vector3 w = Quaternion.FromToRotation(tan[i - 1], tan[i]) * wid[i - 1];
                w -= tan[i] * Vector3.Dot(w, tan[i]);
                wid[i] = w.sqrMagnitude > 1e-8f ? w.normalized : wid[i - 1];
                // dist accumulates chord lengths between samples.
                dist[i] = dist[i - 1] + Vector3.Distance(pos[i], pos[i - 1]);
            }
        }

        // Re-lays the samples evenly over the band between the two fitting
        // reaches.
        private void MakeBand(float reachA, float reachB)
        {
            int n = samples;
            float path = dist[n - 1];
            // Each reach is capped at 40% of the path, so trimming can never consume the whole
            // rope.
            float maxReach = path * 0.4f;
            reachA = Mathf.Min(reachA, maxReach);
            reachB = Mathf.Min(reachB, maxReach);

            // No fitting reach: the band is the path itself, copied sample for sample.
            if (reachA < 1e-5f && reachB < 1e-5f)
            {
                for (int i = 0; i < n; i++)
                {
                    bPos[i] = pos[i]; bTan[i] = tan[i]; bWid[i] = wid[i]; bDist[i] = dist[i];
                }
                bandTotal = path;
                return;
            }

            float s0 = reachA, s1 = path - reachB;
            // Too short a run keeps a 5cm band at the middle rather than a
            // reversed one.
            if (s1 - s0 < 0.05f)
            {
                float mid = path * 0.5f;
                s0 = mid - 0.025f;
                s1 = mid + 0.025f;
            }
            int j = 0;
            for (int i = 0; i < n; i++)
            {
                // Target arc length for sample i, evenly spaced from s0 to s1.
                float s = s0 + (s1 - s0) * i / (n - 1);
                while (j < n - 2 && dist[j + 1] < s) j++;
                float span = dist[j + 1] - dist[j];
                // Zero-length segments use u = 0 instead of dividing by zero.
                float u = span > 1e-9f ? Mathf.Clamp01((s - dist[j]) / span) : 0f;

                bPos[i] = Vector3.Lerp(pos[j], pos[j + 1], u);
                // The lerped tangent and width are renormalized, and the width is made
                // perpendicular to the tangent again, keeping the frame orthonormal.
                Vector3 t = tan[j] * (1f - u) + tan[j + 1] * u;
                bTan[i] = t.sqrMagnitude > 1e-10f ? t.normalized : tan[j];
                Vector3 w = wid[j] * (1f - u) + wid[j + 1] * u;
                w -= bTan[i] * Vector3.Dot(w, bTan[i]);
                bWid[i] = w.sqrMagnitude > 1e-10f ? w.normalized : wid[j];
                // Re-based so the band starts at 0 and ends at bandTotal.
                bDist[i] = i * (s1 - s0) / (n - 1);
            }
            bandTotal = s1 - s0;
        }

        /// <summary>
        /// Interpolates position and frame at arc length s on the trimmed band. s is clamped to
        /// 0..bandTotal, and the search starts from the first segment on every call.
        /// </summary>
        private void SampleBand(float s, out Vector3 p, out Vector3 t, out Vector3 w)
        {
            int n = samples;
            s = Mathf.Clamp(s, 0f, bandTotal);
            int j = 0;
            while (j < n - 2 && bDist[j + 1] < s) j++;
            float span = bDist[j + 1] - bDist[j];
            float u = span > 1e-9f ? Mathf.Clamp01((s - bDist[j]) / span) : 0f;

            p = Vector3.Lerp(bPos[j], bPos[j + 1], u);
            Vector3 tt = bTan[j] * (1f - u) + bTan[j + 1] * u;
            t = tt.sqrMagnitude > 1e-10f ? tt.normalized : bTan[j];
            Vector3 ww = bWid[j] * (1f - u) + bWid[j + 1] * u;
            ww -= t * Vector3.Dot(ww, t);
            w = ww.sqrMagnitude > 1e-10f ? ww.normalized : bWid[j];
        }

        private static float Smooth(float a, float b, float x)
        {
            // Smoothstep. The caller must pass a < b. For example, Smooth(0, 0.07, 0.035) = 0.5.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // Pad dome over the middle half of the band.
        private static float PadBump(float t)
        {
            // 0 below 25% of the band, rising to 1 by 38%, flat until 62%, and back to 0 by 75%.
            return Smooth(0.25f, 0.38f, t) * (1f - Smooth(0.62f, 0.75f, t));
        }

        // Texture repeat lengths along the band, metres.
        private const float RepeatWebbing = 0.05f;
        private const float RepeatCamo = 0.3f;

        private static bool IsCamo(int textureMode)
        {
            // These texture modes repeat over RepeatCamo instead of RepeatWebbing.
            return textureMode == 2 || textureMode == 4
                || textureMode == 5 || textureMode == 6;
        }

        private Texture2D ChooseTexture(int textureMode, Texture2D given)
        {
            // Chain, neon and bead bands are untextured. Tubes in authentic mode use the fibre
            // texture for rope and knotted kinds and the braid texture for the others.
            if (IsChain || rc.Neon || rc.BeadPitch > 0f) return null;
            if (IsTube)
            {
                if (textureMode == TexAuthentic)
                    return kind == KindRope || kind == KindKnotted
                        ? Textures.RopeFibre : Textures.BraidCord;
                return given;
            }
            // Authentic mode on ribbons picks a per-kind texture. Legacy bands and the other modes
            // keep the texture passed in.
            if (textureMode == TexAuthentic && !IsLegacy)
            {
                if (kind == KindLeather || kind == KindStudded) return Textures.Leather;
                if (kind == KindQuilted) return Textures.Quilt;
                if (kind == KindCobra) return Textures.Get(7);
                return Textures.WebbingHd;
            }
            return given;
        }

        // Darkens the band by wear level, with some noise along it.
        private Color WearTint(Color c, float distance)
        {
            int w = Finishes.Wear;
            if (w <= 0) return c;
            float n = Mathf.PerlinNoise(distance * 11f + kind * 3.7f, 0.31f);
            // Example: wear 2 with noise 0.5 gives fade = 1 - 0.07 * 2 * 0.5 - 0.04 = 0.89. The
            // noise is sampled along the band, so the darkening varies in patches.
            float fade = 1f - 0.07f * w * n - 0.02f * w;
            return new Color(c.r * fade, c.g * fade, c.b * fade, c.a);
        }

        // Shared lighting model with this kind's surface.
        private Color Shaded(Vector3 n, Vector3 p, Color col, float ao)
        {
            // Uses this recipe's surface kind and roughness.
            return Shading.At(rc.Kind, rc.Rough, n, p, col, ao);
        }

        // Flip the side stitches, studs, tail and patch sit on so they face
        // the eye, judged at the middle of the band.
        private void UpdateStitchSign()
        {
            // Without a known eye position the last sign is kept.
            if (!Shading.HasEye) return;
            int mid = samples / 2;
            Vector3 n = Vector3.Cross(bTan[mid], bWid[mid]);
            Vector3 d = new Vector3(Shading.EyeX, Shading.EyeY, Shading.EyeZ) - bPos[mid];
            // Flips only when the current face points away by more than a small margin. This keeps
            // the sign from flickering when the band is seen edge-on.
            if (Vector3.Dot(n, d) * stitchSign < -0.05f) stitchSign = -stitchSign;
        }

        // Flat two-vertex ribbon for the legacy kinds.
        private void BuildLegacyRibbon(Color color, int textureMode, float width, float squeeze)
        {
            bool vc = Visuals.VertexColors;
            // Stretched mode maps the band length to U 0..1. Other modes repeat the texture every
            // RepeatWebbing or RepeatCamo metres.
            float repeat = IsCamo(textureMode) ? RepeatCamo : RepeatWebbing;
            float t = Mathf.Max(0.01f, bandTotal);
            float half = width * squeeze * 0.5f;
            for (int i = 0; i < samples; i++)
            {
                float v = bDist[i] / t;
                Vector3 n = Vector3.Cross(bTan[i], bWid[i]);
                float u = textureMode == TexStretched ? v : bDist[i] / repeat;
                // Two-sided Lambert against the fixed Light. It ranges from 0.5 to 1, times global
                // brightness, and stays 1 when vertex colors are off.
                float shade = vc ? (0.5f + 0.5f * Mathf.Abs(Vector3.Dot(n, Light))) * Shading.Brightness : 1f;
                Color c = new Color(color.r * shade, color.g * shade, color.b * shade, 1f);

                int k = i * 2;
                // Width runs symmetrically about the band centreline, with V 0 on one edge and 1
                // on the other.
                verts[k] = bPos[i] - bWid[i] * half;
                verts[k + 1] = bPos[i] + bWid[i] * half;
                cols[k] = c; cols[k + 1] = c;
                uvs[k] = new Vector2(u, 0f);
                uvs[k + 1] = new Vector2(u, 1f);
            }
        }

        // Ribbon with a strip profile. Each profile vertex belongs to a strip
        // (bar, chamfer, side, bottom) and carries its own width coordinate
        // and pad height. Tapering narrows both ends toward the fittings.
        private void BuildRibbon(Color baseColor, Color accent, int textureMode,
            float width, float tapA, float tapB, bool cuff)
        {
            stripeFx = Mathf.Clamp(SlingSettings.StripeFx.Value, 0, 2);
            stitchFx = SlingSettings.GlowStitches.Value ? 2 : 0;
            // Accents darker than 0.25 luminance would not glow, so stitch effects use a fixed
            // green instead.
            float accentLum = accent.r * 0.3f + accent.g * 0.59f + accent.b * 0.11f;
            stitchGlow = accentLum < 0.25f ? new Color(0.4f, 1f, 0.35f, 1f) : accent;

            bool vc = Visuals.VertexColors;
            float repeat = IsCamo(textureMode) ? RepeatCamo : RepeatWebbing;
            float total = Mathf.Max(0.01f, bandTotal);

            // Bevels are limited by each row's half-width and thickness.
            float tz = rc.Tz;
            bool beveled = rc.Bevel > 0.0001f;

            for (int i = 0; i < samples; i++)
            {
                float v = bDist[i] / total;
                // Pad dome strength for this sample, 0 for unpadded ribbons.
                float shape = rc.PadH > 0f ? PadBump(v) : 0f;

                // Both ends narrow toward the fitting width.
                float taper = (tapA + (1f - tapA) * Smooth(0f, 0.07f, bDist[i]))
                    * (tapB + (1f - tapB) * Smooth(0f, 0.07f, total - bDist[i]));
                // taper multiplies two end ramps: it equals tapA at each band end and reaches 1
                // seven centimetres in. The pad then widens the middle by up to PadW, so with PadW
                // 0.9 the centre is 1.9 times as wide.
                float hw = width * 0.5f * taper * (1f + rc.PadW * shape);
                float padHeight = rc.PadH * shape;
                rowHw[i] = hw;
                rowPad[i] = padHeight;
                // The bevel is capped at 40% of the half-width and 90% of the thickness. For
                // example, Bevel 0.001 on a 2 mm half-width row becomes 0.0008.
                float bevel = beveled
                    ? Mathf.Min(rc.Bevel, Mathf.Min(hw * 0.4f, (tz + padHeight) * 0.9f)) : 0f;
                float u = textureMode == TexStretched ? v : bDist[i] / repeat;

                Vector3 n = Vector3.Cross(bTan[i], bWid[i]);
                Color wrCol = WearTint(baseColor, bDist[i]);
                // Row i starts at i * perSample, matching the body quads built in SetTopology.
                EmitRow(i * perSample, bPos[i], bWid[i], n, u, hw, tz, padHeight,
                    bevel, wrCol, accent, vc);
            }

            // The rest of the method places the cuff rows, which exist only when SetTopology added
            // them.
            if (!cuff) return;

            // Cuff hems at both ends: extra rows lifted off the band.
            int last = samples - 1;
            for (int e = 0; e < 2; e++)
            {
                int j = e == 0 ? 0 : last;
                Vector3 t = bTan[j];
                Vector3 across = bWid[j];
                Vector3 n = Vector3.Cross(t, across);
                // Just wider than the end row.
                float hw = rowHw[j] + 0.00015f;
                for (int row = 0; row < CuffRows; row++)
                {
                    float d = CuffD[row];
                    float lift = rc.Cuff * CuffF[row];
                    Vector3 c;
                    float along;
                    // At the start, positive depths move inward along the tangent; at the far end
                    // they move inward against it. Negative depths step just past each end.
                    if (e == 0) { c = bPos[0] + t * d; along = d; }
                    else { c = bPos[last] - t * d; along = total - d; }
                    float bevel = beveled
                        ? Mathf.Min(rc.Bevel, Mathf.Min(hw * 0.4f, (tz + lift) * 0.9f)) : 0f;
                    float u = textureMode == TexStretched ? along / total : along / repeat;
                    // Cuff rows use the unworn base color and no pad, only the raised thickness.
                    EmitRow(cuffBase + (e * CuffRows + row) * perSample, c, across, n, u,
                        hw, tz + lift, 0f, bevel, baseColor, accent, vc);
                }
            }
        }

        // Emit one row of the ribbon cross-section: top bars follow the pad
        // dome, every other strip is a two-vertex edge.
        private void EmitRow(int idx, Vector3 center, Vector3 across, Vector3 face,
            float u, float hw, float tzh, float padh, float e, Color baseColor,
            Color accent, bool vc)
        {
            // d is the half-width of the flat top inside the bevels. Top bars and the bottom span
            // ±d, and the sides sit at ±hw.
            float d = hw - e; // half-width inside the bevel
            Color white = Color.white;

            for (int s = 0; s < strips.Length; s++)
            {
                Strip strip = strips[s];
                if (strip.Kind == StripTop)
                {
                    Color c = strip.ColorIdx == 1 ? accent : baseColor;
                    for (int k = 0; k < strip.Cols; k++)
                    {
                        // Steps evenly from A to B, in units of d.
                        float side = strip.A + (strip.B - strip.A) * k / (strip.Cols - 1);
                        float along = side * d;
                        float ratio = d > 1e-6f ? along / d : 0f;
                        // Parabolic dome: full pad height at the centre, falling to 0 at ±d.
                        float lift = tzh + padh * (1f - ratio * ratio);
                        // Slope of the dome across the width. It tilts the normal toward the
                        // falling side.
                        float bf = d > 1e-6f ? -2f * padh * (along / (d * d)) : 0f; // dh/d(along)
                        Vector3 n = (across * -bf + face).normalized;
                        Vector3 p = center + across * along + face * lift;
                        verts[idx] = p;
                        // Ambient occlusion falls off with side^4 toward the edges: 1 at the
                        // centre, 0.82 at ±1.
                        Color col = vc ? Shaded(n, p, c, 1f - 0.18f * (side * side) * (side * side)) : white;
                        if (vc && stripeFx != 0 && strip.ColorIdx == 1)
                            col = Shading.StripeEffect(stripeFx, col, c, n, p);
                        cols[idx] = col;
                        // V maps -hw..hw to 0..1.
                        uvs[idx] = new Vector2(u, hw > 1e-6f ? (along / hw + 1f) * 0.5f : 0.5f);
                        idx++;
                    }
                }
                else
                {
                    float sign = strip.Sign;
                    float across0, face0, across1, face1;
                    Vector3 nCorner;
                    float shade;
                    if (strip.Kind == StripChamTop)
                    {
                        // The top chamfer runs from the flat top's edge (±d at full height) down
                        // to the side's top (±hw at height - e), with a 45-degree normal.
                        across0 = sign * d; face0 = tzh;
                        across1 = sign * hw; face1 = tzh - e;
                        nCorner = (across * (sign * 0.7071f) + face * 0.7071f).normalized;
                        shade = 0.88f;
                    }
                    else if (strip.Kind == StripSide)
                    {
                        // The side is a vertical wall at ±hw between the two chamfers.
                        across0 = sign * hw; face0 = tzh - e;
                        across1 = sign * hw; face1 = -(tzh - e);
                        nCorner = across * sign;
                        shade = 0.72f;
                    }
                    else if (strip.Kind == StripChamBot)
                    {
                        // The bottom chamfer mirrors the top chamfer on the underside.
                        across0 = sign * hw; face0 = -tzh + e;
                        across1 = sign * d; face1 = -tzh;
                        nCorner = (across * (sign * 0.7071f) - face * 0.7071f).normalized;
                        shade = 0.8f;
                    }
                    else // bottom
                    {
                        // The bottom spans the flat underside from -d to d, facing away from the
                        // top.
                        across0 = -d; face0 = -tzh;
                        across1 = d; face1 = -tzh;
                        nCorner = -face;
                        shade = 0.92f;
                    }

                    // U/V for edge strips comes from each vertex's across position, clamped to
                    // 0..1.
                    float u0 = hw > 1e-6f ? Mathf.Clamp01((across0 / hw + 1f) * 0.5f) : 0.5f;
                    float u1 = hw > 1e-6f ? Mathf.Clamp01((across1 / hw + 1f) * 0.5f) : 0.5f;
                    Vector3 p0 = center + across * across0 + face * face0;
                    Vector3 p1 = center + across * across1 + face * face1;
                    verts[idx] = p0;
                    cols[idx] = vc ? Shaded(nCorner, p0, baseColor, shade) : white;
                    uvs[idx] = new Vector2(u, u0);
                    idx++;
                    verts[idx] = p1;
                    cols[idx] = vc ? Shaded(nCorner, p1, baseColor, shade) : white;
                    uvs[idx] = new Vector2(u, u1);
                    idx++;
                }
            }
        }

        // Light bands get darker thread, dark bands a light one.
        private static Color ThreadColor(Color band)
        {
            // Bright bands (luminance over 0.62) get thread at 55% of their color. Darker bands
            // get a 62% blend toward a pale thread.
            float lum = band.r * 0.3f + band.g * 0.59f + band.b * 0.11f;
            if (lum > 0.62f) return new Color(band.r * 0.55f, band.g * 0.55f, band.b * 0.55f, 1f);
            return Color.Lerp(band, new Color(0.93f, 0.88f, 0.74f, 1f), 0.62f);
        }

        // Stitch dash layout along the band, metres.
        private const float StitchPitch = 0.0055f;
        private const float StitchLen = 0.003f;
        private const float StitchWidth = 0.0009f;
        private const float StitchInset = 0.0022f;
        private const float StitchLift = 0.0002f;    // above the surface, never through it
        private const int EdgeDashes = 190;          // per side

        private void BuildStitches(Color bandColor, bool cuff)
        {
            bool vc = Visuals.VertexColors;
            Color thread = ThreadColor(bandColor);
            // Worn straps pull the thread toward a dull brown, 14% per wear level.
            if (Finishes.Wear > 0)
                thread = Color.Lerp(thread, new Color(0.36f, 0.33f, 0.28f, 1f), 0.14f * Finishes.Wear);
            if (stitchMat != null) stitchMat.color = vc ? Color.white : thread;

            float sign = stitchSign;

            float t = Mathf.Max(0.01f, bandTotal);
            // With cuffs, the edge stitching starts 2.52 cm in, past the 2.22 cm cuff. Otherwise
            // it starts 4 mm in.
            float inset = cuff ? 0.0252f : 0.004f;   // clear of the cuff
            float start = inset;
            float end = t - inset;
            float pitch = StitchPitch;
            int n = 0;
            if (end - start > 0.01f)
            {
                // Example: a 0.6 m band without cuff spans 0.592 m, giving floor(107.6) + 1 = 108
                // dashes per side. Beyond 190, the pitch stretches so 190 dashes still reach from
                // start to end.
                n = Mathf.FloorToInt((end - start) / pitch) + 1;
                if (n > EdgeDashes) { n = EdgeDashes; pitch = (end - start) / 189f; }
            }

            // Hidden dashes collapse onto the middle sample.
            Vector3 center = bPos[samples / 2];
            int walk = 0;
            for (int i = 0; i < EdgeDashes; i++)
            {
                if (i >= n)
                {
                    HideDash(2 * i, center);
                    HideDash(2 * i + 1, center);
                    continue;
                }
                float s = start + i * pitch;
                while (walk < samples - 2 && bDist[walk + 1] < s) walk++;
                float span = bDist[walk + 1] - bDist[walk];
                float u = span > 1e-9f ? Mathf.Clamp01((s - bDist[walk]) / span) : 0f;
                Vector3 bp = Vector3.Lerp(bPos[walk], bPos[walk + 1], u);
                Vector3 along = bTan[walk] * (1f - u) + bTan[walk + 1] * u;
                along = along.sqrMagnitude > 1e-10f ? along.normalized : bTan[walk];
                Vector3 w = bWid[walk] * (1f - u) + bWid[walk + 1] * u;
                w -= along * Vector3.Dot(w, along);
                w = w.sqrMagnitude > 1e-10f ? w.normalized : bWid[walk];
                Vector3 face = sign * Vector3.Cross(along, w);

                // Each dash sits just inside the edge, following the pad dome.
                float hw = rowHw[walk] + (rowHw[walk + 1] - rowHw[walk]) * u;
                // The pad dome sits only on the positive face, so stitches on the other face get
                // no pad lift.
                float pad = sign > 0f ? rowPad[walk] + (rowPad[walk + 1] - rowPad[walk]) * u : 0f;
                // Dash lines sit StitchInset inside each edge.
                float a = hw - StitchInset;
                // The dome edge is taken 1 mm inside the band edge.
                float h = hw - 0.001f; // edge of the dome
                float z = rc.Tz;
                if (pad > 0f && h > 1e-6f)
                {
                    // Same parabola as EmitRow, evaluated at the dash's offset, so stitches ride
                    // the dome surface.
                    float r = a / h;
                    z += pad * (1f - r * r);
                }
                Vector3 mid = bp + face * (z + StitchLift);
                Color rowCol = vc ? Shaded(face, mid, thread, 1f) : Color.white;
                if (vc && stitchFx != 0) rowCol = Shading.StripeEffect(stitchFx, rowCol, stitchGlow, face, mid);
                // Each step fills two slots, 2i and 2i + 1, for the two edges.
                PutDash(2 * i, mid - w * a, along, w, StitchLen, StitchWidth, rowCol);
                PutDash(2 * i + 1, mid + w * a, along, w, StitchLen, StitchWidth, rowCol);
            }

            // Cuff boxes at both ends use the remaining slots.
            int firstCuffSlot = 2 * EdgeDashes;
            for (int i = 0; i < 2; i++)
            {
                int slot = firstCuffSlot + i * CuffDashes;
                // Slots the box doesn't use, or both boxes when there is no cuff, are hidden.
                int used = cuff ? PutCuffBox(i, slot, thread, vc) : 0;
                for (int k = used; k < CuffDashes; k++) HideDash(slot + k, center);
            }

            stitchMesh.vertices = stitchVerts;
            stitchMesh.colors = stitchCols;
            stitchMesh.RecalculateBounds();
        }

        // A stitched box across the band near one end, on top of the cuff.
        // Its six segments are split into dashes; the dash spacing grows until
        // the whole box fits the slot budget.
        private int PutCuffBox(int end, int slot, Color thread, bool vc)
        {
            int j = end == 0 ? 0 : samples - 1;
            Vector3 t = bTan[j];
            Vector3 across = bWid[j];
            float dir = end == 0 ? 1f : -1f;
            Vector3 face = Vector3.Cross(t, across) * stitchSign;
            // Box half-width is the end row's half-width minus one stitch length. Below 4 mm no
            // box fits, and all of this end's slots stay hidden.
            float a = rowHw[j] - StitchLen;
            if (a < 0.004f) return 0;
            // The box runs from 3.8 mm to 15 mm in from the band end, on top of the cuff.
            float da = 0.0038f, ea = 0.015f;   // box edges, distance from the end
            Vector3 c = bPos[j] + face * (rc.Tz + rc.Cuff + StitchLift);
            float[] seg = cuffSeg;
            // Six segments: the two short edges across the band, the two long edges along it, and
            // the two diagonals that form the X.
            seg[0] = da; seg[1] = -a; seg[2] = da; seg[3] = a;
            seg[4] = ea; seg[5] = -a; seg[6] = ea; seg[7] = a;
            seg[8] = da; seg[9] = -a; seg[10] = ea; seg[11] = -a;
            seg[12] = da; seg[13] = a; seg[14] = ea; seg[15] = a;
            seg[16] = da; seg[17] = -a; seg[18] = ea; seg[19] = a;
            seg[20] = da; seg[21] = a; seg[22] = ea; seg[23] = -a;
            // Dash spacing starts at 4 mm and grows 12% per attempt, up to 30 times. For a = 0.01
            // the six segments need 5 + 5 + 2 + 2 + 5 + 5 = 24 dashes, which already fits in 34.
            float ds = 0.004f;
            for (int attempt = 0; attempt < 30; attempt++)
            {
                int need = 0;
                for (int k = 0; k < 6; k++)
                {
                    float du = seg[k * 4 + 2] - seg[k * 4];
                    float dv = seg[k * 4 + 3] - seg[k * 4 + 1];
                    need += Mathf.Max(2, Mathf.FloorToInt(Mathf.Sqrt(du * du + dv * dv) / ds));
                }
                if (need <= CuffDashes) break;
                ds *= 1.12f;
            }
            int cnt = 0;
            // Stops at the slot budget even if the spacing search ended without fitting.
            for (int k = 0; k < 6 && cnt < CuffDashes; k++)
            {
                float du0 = seg[k * 4], av0 = seg[k * 4 + 1];
                float du1 = seg[k * 4 + 2], av1 = seg[k * 4 + 3];
                // dir flips the along axis at the far end so the box is measured inward.
                Vector3 p = c + t * (dir * du0) + across * av0;
                Vector3 unit = c + t * (dir * du1) + across * av1 - p;
                float len = unit.magnitude;
                if (len < 1e-5f) continue;
                unit /= len;
                Vector3 wA = Vector3.Cross(face, unit).normalized;
                int parts = Mathf.Max(2, Mathf.FloorToInt(len / ds));
                // Strokes take at most 80% of their share, leaving a visible gap between dashes.
                float stroke = Mathf.Min(StitchLen, len / parts * 0.8f);
                Color pc = vc ? Shaded(face, p, thread, 1f) : Color.white;
                if (vc && stitchFx != 0) pc = Shading.StripeEffect(stitchFx, pc, stitchGlow, face, p);
                for (int k2 = 0; k2 < parts && cnt < CuffDashes; k2++, cnt++)
                {
                    // Dashes are centred within equal parts of the segment.
                    Vector3 m = p + unit * (len * (k2 + 0.5f) / parts);
                    PutDash(slot + cnt, m, unit, wA, stroke, StitchWidth, pc);
                }
            }
            return cnt;
        }

        private void PutDash(int slot, Vector3 center, Vector3 along, Vector3 across,
            float length, float width, Color col)
        {
            // Vertices go back-left, back-right, front-right, front-left, the order the quad in
            // BuildStitchTopology expects.
            int k = slot * 4;
            Vector3 back = center - along * (length * 0.5f);
            Vector3 front = center + along * (length * 0.5f);
            Vector3 dw = across * (width * 0.5f);
            stitchVerts[k] = back - dw;
            stitchVerts[k + 1] = back + dw;
            stitchVerts[k + 2] = front + dw;
            stitchVerts[k + 3] = front - dw;
            stitchCols[k] = col; stitchCols[k + 1] = col;
            stitchCols[k + 2] = col; stitchCols[k + 3] = col;
        }

        private void HideDash(int slot, Vector3 at)
        {
            // Collapses all four vertices to one point. Colors are left as they were because the
            // collapsed quad has no area.
            int k = slot * 4;
            stitchVerts[k] = at; stitchVerts[k + 1] = at;
            stitchVerts[k + 2] = at; stitchVerts[k + 3] = at;
        }

        // Round cord: a ring swept along the band, with optional lobes and
        // twist, beads, knots and neon glow.
        private void BuildTube(Color color, int textureMode, float width, float squeeze, bool cordTexture)
        {
            int ring = rc.Sides;
            int rv = ring + 1;
            bool vc = Visuals.VertexColors;
            float t = Mathf.Max(0.01f, bandTotal);
            // TubeR is a fraction of the band width. Width 0.03 with TubeR 0.25 and no squeeze
            // gives a 7.5 mm radius.
            float radius = rc.TubeR * width * squeeze;
            float repeat = IsCamo(textureMode) ? RepeatCamo : RepeatWebbing;
            float time = Time.time;
            int neonMode = SlingSettings.NeonMode.Value;
            // With the cord texture, one U repeat covers 3 cm on lobed cords and 8 mm otherwise.
            // The texture also repeats 4 times around the ring.
            float strandV = rc.Lobes > 0 ? 0.03f : 0.008f;
            float vScale = cordTexture ? 4f : 1f;
            float lobeDarken = rc.Lobes > 0 ? 0.45f : 0f;
            float twoPi = Mathf.PI * 2f;
            Color whiteCol = Color.white;
            bool haveEye = Shading.HasEye;
            Vector3 eye = new Vector3(Shading.EyeX, Shading.EyeY, Shading.EyeZ);

            for (int i = 0; i < samples; i++)
            {
                Vector3 b = Vector3.Cross(bTan[i], bWid[i]);
                float pulse = 1f;
                Color baseCol = color;
                if (rc.Neon)
                {
                    // Breathe varies between 0.5 and 1. Rainbow shifts hue over time and along the
                    // band. The default pulse runs 0.56..1 as a wave travelling along the tube.
                    if (neonMode == NeonSteady) pulse = 1f;
                    else if (neonMode == NeonBreathe) pulse = 0.5f + 0.5f * (0.5f + 0.5f * Mathf.Sin(time * 2.2f));
                    else if (neonMode == NeonRainbow)
                    {
                        pulse = 1f;
                        baseCol = Color.HSVToRGB(Mathf.Repeat(time * 0.12f + bDist[i] * 1.6f, 1f), 0.85f, 1f);
                    }
                    else pulse = 0.78f + 0.22f * Mathf.Sin(time * 5f - bDist[i] * 16f);
                }

                // Beads swell and narrow the section; knots add bumps.
                float sectionMul = 1f, sectionDr = 0f;
                if (rc.BeadPitch > 0f)
                {
                    // Each bead is BeadPitch * width long, and ph runs -1..1 across it. arc is 1
                    // at ph 0 and about 0.28 at ph = ±1. sectionDr is the radius slope along the
                    // band, used to tilt the normal.
                    float beadLen = Mathf.Max(0.004f, rc.BeadPitch * width);
                    float ph = Mathf.Repeat(bDist[i] / beadLen, 1f) * 2f - 1f; // -1 knot .. +1 bead
                    float arc = Mathf.Sqrt(Mathf.Max(0.0001f, 1f - 0.92f * ph * ph));
                    sectionMul = Mathf.Max(rc.BeadMin, arc);
                    if (arc > rc.BeadMin) sectionDr = radius * (-0.92f * ph / arc) * (2f / beadLen);
                }
                else if (rc.KnotCount > 0)
                {
                    // Five knots are Gaussians centred at 1/6, 2/6, ... 5/6 of the band. g sums
                    // the bumps and h sums their slopes, so sectionMul thickens the cord and
                    // sectionDr tilts the normals on each knot flank.
                    float sigma = Mathf.Max(0.002f, rc.KnotSigma * width);
                    float g = 0f, h = 0f;
                    for (int k = 0; k < rc.KnotCount; k++)
                    {
                        float x = bDist[i] - t * (k + 1) / (rc.KnotCount + 1);
                        float bump = Mathf.Exp(-(x * x) / (2f * sigma * sigma));
                        g += bump;
                        h += (-x / (sigma * sigma)) * bump;
                    }
                    sectionMul = 1f + rc.KnotAmp * g;
                    sectionDr = radius * rc.KnotAmp * h;
                }
                // Caps the slope so steep bead ends don't produce extreme normals.
                sectionDr = Mathf.Clamp(sectionDr, -4f, 4f);

                // Neon keeps its color unworn.
                Color wrCol = rc.Neon ? color : WearTint(color, bDist[i]);
                float u = cordTexture ? bDist[i] / strandV : textureMode == TexStretched ? bDist[i] / t : bDist[i] / repeat;
                // Shifts V with the twist so the cord texture turns with the lobes.
                float lw = cordTexture && rc.Lobes > 0 ? rc.Twist * bDist[i] / twoPi : 0f;

                for (int k = 0; k <= ring; k++)
                {
                    // k % ring makes the seam vertex repeat vertex 0. The whole ring turns by
                    // Twist radians per metre of band.
                    float theta = (k % ring) / (float)ring * twoPi + rc.Twist * bDist[i];
                    float ca = Mathf.Cos(theta), sa = Mathf.Sin(theta);
                    Vector3 radial = bWid[i] * ca + b * sa;
                    Vector3 dr = bWid[i] * -sa + b * ca;

                    float lobe = 0f, lobeD = 0f;
                    if (rc.Lobes > 0)
                    {
                        lobe = Mathf.Cos(rc.Lobes * theta);
                        lobeD = -rc.Lobes * Mathf.Sin(rc.Lobes * theta) * rc.LobeAmp;
                    }

                    // Normal from the lobed ring and the section's slope.
                    Vector3 n = (radial * (1f + rc.LobeAmp * lobe) - dr * lobeD - bTan[i] * sectionDr).normalized;
                    // Lobes scale the radius between 1 - LobeAmp and 1 + LobeAmp: 0.8 to 1.2 for
                    // the lobed recipes.
                    Vector3 p = bPos[i] + radial * (radius * sectionMul * (1f + rc.LobeAmp * lobe));

                    int idx = i * rv + k;
                    verts[idx] = p;
                    uvs[idx] = new Vector2(u, (float)k / ring * vScale + lw);
                    if (!vc) { cols[idx] = whiteCol; continue; }

                    // Neon brightens and whitens where the surface faces the eye: up to 45% white,
                    // with shade 0.55..1 times the pulse, clamped at 1.
                    if (rc.Neon)
                    {
                        float eyeFacing = 1f;
                        if (haveEye)
                        {
                            Vector3 toEye = eye - p;
                            float eyeDist = toEye.magnitude;
                            eyeFacing = eyeDist > 1e-5f ? Mathf.Abs(Vector3.Dot(n, toEye / eyeDist)) : 1f;
                        }
                        Color glowing = Color.Lerp(baseCol, Color.white, 0.45f * eyeFacing * eyeFacing);
                        float shade = (0.55f + 0.45f * eyeFacing) * pulse;
                        cols[idx] = new Color(Mathf.Min(1f, glowing.r * shade), Mathf.Min(1f, glowing.g * shade), Mathf.Min(1f, glowing.b * shade), 1f);
                    }
                    else
                    {
                        // Lobe troughs are darkened by up to lobeDarken (45% on lobed cords).
                        float ao = 1f - lobeDarken * (1f - ((lobe * 0.5f + 0.5f)));
                        cols[idx] = Shaded(n, p, wrCol, ao);
                    }
                }
            }
        }

        // Links spaced evenly along the band, every other one turned a
        // quarter around it.
        private void BuildChain(Color color, float width)
        {
            // Example: a 0.6 m band gives a 10 mm pitch, 8.5 mm links and a link width of max(4
            // mm, 3.57 mm) = 4 mm.
            float pitch = bandTotal / ChainLinks;
            float length = pitch * 0.85f;
            float linkWidth = Mathf.Max(0.004f, length * 0.42f);
            float wire = Mathf.Max(0.0018f, width * 0.07f);

            int walk = 0;
            for (int i = 0; i < ChainLinks; i++)
            {
                // Links are centred in their pitch, so the first sits half a pitch from the band
                // start.
                float s = (i + 0.5f) * pitch;
                while (walk < samples - 2 && bDist[walk + 1] < s) walk++;
                float span = bDist[walk + 1] - bDist[walk];
                float u = span > 1e-6f ? Mathf.Clamp01((s - bDist[walk]) / span) : 0f;
                Vector3 p = Vector3.Lerp(bPos[walk], bPos[walk + 1], u);
                Vector3 t = (bTan[walk] * (1f - u) + bTan[walk + 1] * u).normalized;
                Vector3 w = bWid[walk] * (1f - u) + bWid[walk + 1] * u;
                w -= t * Vector3.Dot(w, t);
                w = w.sqrMagnitude > 1e-8f ? w.normalized : bWid[walk];
                Vector3 h = Vector3.Cross(t, w);
                // Even links lie in the width plane and odd links in the face plane, so neighbours
                // interlock at right angles.
                Vector3 pa = (i % 2 == 0) ? w : h;
                ChainLink(i * ChainSides * ChainSegs, p, t, pa, length, linkWidth, wire, color);
            }
        }

        private void ChainLink(int start, Vector3 center, Vector3 axisA, Vector3 axisB,
            float a, float b, float wire, Color color)
        {
            bool vc = Visuals.VertexColors;
            // wout is normal to the link's plane. a and b are the ellipse's semi-axes along axisA
            // and axisB.
            Vector3 wout = Vector3.Cross(axisA, axisB).normalized;
            float twoPi = Mathf.PI * 2f;
            for (int j = 0; j < ChainSegs; j++)
            {
                float psi = j / (float)ChainSegs * twoPi;
                float cp = Mathf.Cos(psi), sp = Mathf.Sin(psi);
                Vector3 c = axisA * (a * cp) + axisB * (b * sp);
                // Normal of the ellipse at psi (the gradient of x²/a² + y²/b²), which points the
                // tube ring outward.
                Vector3 n = (axisA * (cp / a) + axisB * (sp / b)).normalized;
                for (int i = 0; i < ChainSides; i++)
                {
                    float al = i / (float)ChainSides * twoPi;
                    float ca = Mathf.Cos(al);
                    // Ring of the wire tube around the ellipse centreline, spanned by the in-plane
                    // normal and wout.
                    Vector3 linkOut = n * ca + wout * Mathf.Sin(al);
                    Vector3 p = center + c + linkOut * wire;
                    int idx = start + j * ChainSides + i;
                    verts[idx] = p;
                    // The outer side of the wire is up to 22% brighter than the inner side.
                    cols[idx] = vc ? Shaded(linkOut, p, color, 0.78f + 0.22f * (0.5f + 0.5f * ca)) : Color.white;
                    uvs[idx] = Vector2.zero;
                }
            }
        }

        // The loose tail past the adjuster: a thin strip lying on the band,
        // its tip in its own color, with punched holes for the tongue buckle.
        private void BuildTail(Color baseColor, Color tipColor, float bandHalf,
            float adjS, int adj, int textureMode)
        {
            bool vc = Visuals.VertexColors;

            Color white = Color.white;
            float s0 = adjS + Parts.TailStart(adj); // where the tail starts along the band
            float tailLen = Parts.TailLength(adj);
            // Short bands leave less room than the full tail.
            float tailRoom = bandTotal - 0.03f - s0;
            if (tailRoom < tailLen) tailLen = Mathf.Max(0.01f, tailRoom);
            // The tail is 80% of the band width and 1.3 mm thick, lying StitchLift above the
            // band's face.
            float tailHalf = bandHalf * 0.8f;
            float thick = 0.0013f;
            float lift = rc.Tz + StitchLift;
            float repeat = IsCamo(textureMode) ? RepeatCamo : RepeatWebbing;

            // The tail lies on the same face as the stitches.
            float sign = stitchSign;

            for (int s = 0; s < TailRows; s++)
            {
                float f;
                Color col;
                if (s <= TailBodyRows)
                {
                    f = 0.82f * (s / (float)TailBodyRows);
                    col = baseColor;
                }
                else
                {
                    f = 0.82f + 0.18f * ((s - TailBodyRows - 1) / (float)TailTipRows);
                    col = tipColor;
                }
                float dist = s0 + tailLen * f;
                Vector3 center, t, w;
                SampleBand(dist, out center, out t, out w);
                Vector3 face = Vector3.Cross(t, w) * sign;
                float u = dist / repeat;

                // Four vertices per row, in the order SetTopology's three quads expect.
                int idx = tailBase + s * 4;
                Vector3 outer = center - w * tailHalf + face * lift;
                Vector3 thickened = center - w * tailHalf + face * (lift + thick);
                Vector3 thickenedMirror = center + w * tailHalf + face * (lift + thick);
                Vector3 outerMirror = center + w * tailHalf + face * lift;
                verts[idx] = outer;
                verts[idx + 1] = thickened;
                verts[idx + 2] = thickenedMirror;
                verts[idx + 3] = outerMirror;
                if (vc)
                {
                    // Side walls get 0.65 occlusion. The top corners get tilted normals so the
                    // edges catch light.
                    cols[idx] = Shaded(-w, outer, col, 0.65f);
                    cols[idx + 1] = Shaded((face * 0.85f - w * 0.5f).normalized, thickened, col, 1f);
                    cols[idx + 2] = Shaded((face * 0.85f + w * 0.5f).normalized, thickenedMirror, col, 1f);
                    cols[idx + 3] = Shaded(w, outerMirror, col, 0.65f);
                }
                else { cols[idx] = white; cols[idx + 1] = white; cols[idx + 2] = white; cols[idx + 3] = white; }
                uvs[idx] = new Vector2(u, 0f);
                uvs[idx + 1] = new Vector2(u, 0.03f);
                uvs[idx + 2] = new Vector2(u, 0.97f);
                uvs[idx + 3] = new Vector2(u, 1f);
            }

            // Dark round holes in a row near the start of the tail.
            if (adj == AdjTongue)
            {
                Color holeCol = vc ? new Color(0.035f, 0.025f, 0.018f, 1f) : white;
                float holeR = 0.0017f;
                for (int k = 0; k < HoleCount; k++)
                {
                    Vector3 mid, t, w;
                    // Holes start 1 cm past the tail start and are 12 mm apart, so five holes span
                    // 4.8 cm.
                    SampleBand(s0 + 0.01f + k * 0.012f, out mid, out t, out w);
                    Vector3 face = Vector3.Cross(t, w) * sign;
                    // Raised 0.3 mm above the tail top so the holes draw over it.
                    Vector3 hole = mid + face * (lift + thick + 0.0003f);
                    int idx = holeBase + k * HoleSides;
                    for (int j = 0; j < HoleSides; j++)
                    {
                        // A half-step angle offset so no hole vertex lies exactly on the band's
                        // axes.
                        float al = (j + 0.5f) / HoleSides * Mathf.PI * 2f;
                        verts[idx + j] = hole + t * (Mathf.Cos(al) * holeR) + w * (Mathf.Sin(al) * holeR);
                        cols[idx + j] = holeCol;
                        uvs[idx + j] = new Vector2(0.5f, 0.5f);
                    }
                }
            }
        }


        // Builds the fitting mesh for both ends, only when fitting, finish,
        // width or whipping changed.
        private void EnsureFitting(int fit, int finish, float halfWidth, float whipRadius, Color accent)
        {
            // With no fitting, nothing is rebuilt and Update treats the reach and width as 0.
            if (fit < 0) return;
            // Only the ring's mesh depends on width, keyed in 0.5 mm steps of full width; 15 mm
            // half-width gives key 30.
            int key = fit == FitRing ? Mathf.RoundToInt(halfWidth * 2000f) : 0;
            int whipKey = Mathf.RoundToInt(whipRadius * 10000f);
            // Whipped fittings rebuild when the accent moves more than 0.03 in any channel.
            bool whipCol = whipRadius > 0f && ColorsDiffer(builtWhipColor, accent, 0.03f);
            if (fit == builtFit && finish == builtFitFinish && key == builtFitHalf && whipKey == builtWhipKey && !whipCol)
                return;
            builtFit = fit; builtFitFinish = finish; builtFitHalf = key;
            builtWhipKey = whipKey; builtWhipColor = accent;

            // The ring fitting reaches half the band width on flat bands and nothing on tubes.
            float reach = fit == FitRing && !IsTube ? halfWidth : 0f;
            var mesh = PartCache.Fitting(fit, finish, reach, whipRadius, accent, out fitReach, out fitWidth);
            // Both ends share one source mesh, each with its own Relit and target mesh.
            fitRelitA.Set(mesh, fitMeshA);
            fitRelitB.Set(mesh, fitMeshB);
            Surf sA, sB;
            Finishes.Get(finish, out sA, out sB);
            // Without vertex colors, the first surface's base color tints every metal part, since
            // they share this material.
            if (!Visuals.VertexColors && metalMat != null) metalMat.color = sA.Base;
        }

        private static bool ColorsDiffer(Color a, Color b, float tolerance)
        {
            // True when any RGB channel differs by more than the tolerance. Alpha is ignored.
            return Mathf.Abs(a.r - b.r) > tolerance || Mathf.Abs(a.g - b.g) > tolerance || Mathf.Abs(a.b - b.b) > tolerance;
        }

        // Fittings sit at both rope ends; the adjuster rides the band at the
        // kind's fraction of its length, and the tail follows it.
        private void UpdateHardware(int fit, int adj, int finish, float halfWidth,
            Color bandColor, Color accent, bool tail, float bandWidth, int textureMode)
        {
            // Low detail relights less often and drops the swing.
            float minFresh = Governor.LowDetail ? 0.12f : 0f;
            // Low detail passes a 0.12 s minimum interval to each Relit.
            fitRelitA.MinInterval = minFresh; fitRelitB.MinInterval = minFresh;
            adjRelit.MinInterval = minFresh;
            charmA.Relit.MinInterval = minFresh; charmB.Relit.MinInterval = minFresh;
            bool swing = SlingSettings.SoftSwing.Value && !Governor.LowDetail;

            bool hasFit = fit >= 0;
            fitAGo.SetActive(hasFit);
            fitBGo.SetActive(hasFit);
            if (hasFit)
            {
                int last = samples - 1;
                // Fittings sit on the raw path ends, not the trimmed band. Each faces along the
                // path normal with its up axis pointing toward the band.
                Vector3 nA = Vector3.Cross(tan[0], wid[0]);
                Vector3 nB = Vector3.Cross(tan[last], wid[last]);
                Quaternion rotA = Quaternion.LookRotation(nA, tan[0]);
                Quaternion rotB = Quaternion.LookRotation(nB, -tan[last]);
                if (swing)
                {
                    rotA = Swing.Lean(rotA, swingFitA.Step(pos[0], 0.05f, 0.14f));
                    rotB = Swing.Lean(rotB, swingFitB.Step(pos[last], 0.05f, 0.14f));
                }
                else { swingFitA.Reset(); swingFitB.Reset(); }
                fitAGo.transform.SetPositionAndRotation(pos[0], rotA);
                fitBGo.transform.SetPositionAndRotation(pos[last], rotB);
                fitRelitA.Update(fitAGo.transform);
                fitRelitB.Update(fitBGo.transform);
            }
            else { swingFitA.Reset(); swingFitB.Reset(); }

            // Example: a 0.6 m band with AdjAt 0.3 puts the adjuster 0.18 m from the band start.
            float adjS = bandTotal * rc.AdjAt;
            bool hasAdj = adj != AdjNone;
            adjGo.SetActive(hasAdj);
            if (hasAdj)
            {
                // Width key in 0.5 mm steps, as for the ring fitting.
                int key = Mathf.RoundToInt(halfWidth * 2000f);
                // The tongue buckle takes the band color; other adjusters rebuild
                // only on finish or width.
                bool adjCol = adj == AdjTongue && ColorsDiffer(builtAdjColor, bandColor, 0.03f);
                // Rebuilt on a change of adjuster, finish or width key, or when a tongue buckle's
                // band color drifts.
                if (adj != builtAdj || finish != builtAdjFinish || key != builtAdjHalf || adjCol)
                {
                    builtAdj = adj; builtAdjFinish = finish; builtAdjHalf = key;
                    builtAdjColor = bandColor;
                    var m = PartCache.Adjuster(adj, finish, halfWidth, bandColor);
                    adjRelit.Set(m, adjMesh);
                }
                Vector3 adjP, adjT, adjW;
                SampleBand(adjS, out adjP, out adjT, out adjW);
                // Same facing as the fittings: forward along the band normal, up along the
                // tangent.
                Quaternion aRot = Quaternion.LookRotation(Vector3.Cross(adjT, adjW), adjT);
                if (swing) aRot = Swing.Lean(aRot, swingAdj.Step(adjP, 0.04f, 0.12f));
                else swingAdj.Reset();
                adjGo.transform.SetPositionAndRotation(adjP, aRot);
                adjRelit.Update(adjGo.transform);
                AdjusterPoint = adjP;
            }
            else swingAdj.Reset();
            AdjusterShown = hasAdj;

            // The tail tip is a darker band color for the tongue buckle, else the accent.
            if (tail && hasAdj)
            {
                // Tongue-buckle tails end in 80% of the band color. Other tails end in the accent.
                Color tip = adj == AdjTongue
                    ? new Color(bandColor.r * 0.8f, bandColor.g * 0.8f, bandColor.b * 0.8f, 1f)
                    : accent;
                // Writes into verts before Update uploads the band mesh.
                BuildTail(bandColor, tip, bandWidth * 0.5f, adjS, adj, textureMode);
            }
        }

        // A charm hangs at a fraction of the rope, facing out horizontally,
        // with a sway or a small idle rock.
        private void UpdateCharm(CharmView v, int charm, float at)
        {
            // Out-of-range charm ids clamp into the name list, and 0 means none.
            charm = Mathf.Clamp(charm, 0, StrapKinds.CharmNames.Length - 1);
            // The mesh is rebuilt only when the charm changes or Update resets Built on a wear
            // change.
            if (charm != v.Built)
            {
                v.Built = charm;
                if (charm != 0)
                {
                    var mesh = PartCache.Charm(charm);
                    v.Relit.Set(mesh, v.Mesh);
                }
            }
            v.Go.SetActive(charm != 0);
            if (charm == 0) { v.Sway.Reset(); if (v.TagGo != null) v.TagGo.SetActive(false); return; }

            int last = samples - 1;
            // Example: 28 samples and at = 0.62 give round(27 * 0.62) = 17.
            int j = Mathf.Clamp(Mathf.RoundToInt(last * at), 0, last);
            // The band normal flattened to horizontal. A nearly vertical normal falls back to the
            // flattened tangent, then to world forward.
            Vector3 dir = Vector3.Cross(tan[j], wid[j]);
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) { dir = tan[j]; dir.y = 0f; }
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;

            Quaternion rot = Quaternion.LookRotation(dir.normalized, Vector3.up);
            if (SlingSettings.SoftSwing.Value && !Governor.LowDetail)
            {
                // Small rock plus the swing's lean.
                float rock = Mathf.Sin(Time.time * 1.3f + j) * 1.5f;
                // A slow 1.5-degree rock, phase-shifted by the sample index, combined with the
                // swing's lean. Without swing, a larger 6-degree rock is used.
                rot = Swing.Lean(rot * Quaternion.Euler(rock, 0f, 0f), v.Sway.Step(pos[j], 0.07f, 0.7f));
            }
            else { v.Sway.Reset(); rot *= Quaternion.Euler(Mathf.Sin(Time.time * 1.7f + j) * 6f, 0f, 0f); }
            // Placed on the raw path sample, not the trimmed band.
            v.Go.transform.SetPositionAndRotation(pos[j], rot);
            v.Relit.Update(v.Go.transform);

            // Only the tag charm shows the name plate. Any other choice hides it.
            UpdateTag(v, charm == CharmTag);
        }

        // Name tag under the charm, turned to face the eye.
        private void UpdateTag(CharmView v, bool want)
        {
            if (!want)
            {
                if (v.TagGo != null) v.TagGo.SetActive(false);
                return;
            }
            // Created once and parented to the charm, so it follows the charm's transform and
            // sway.
            if (v.TagGo == null)
            {
                v.TagMesh = new Mesh();
                v.TagMat = Visuals.NewMaterial(Color.white);
                MeshRenderer unused;
                v.TagGo = MeshObject.Create("SlingStrapTag", v.TagMesh, v.TagMat, out unused);
                v.TagGo.transform.SetParent(v.Go.transform, false);
                if (v.TagMat != null) v.TagMat.renderQueue = 3003;

                // 24x40mm plate below the charm.
                float hw = 0.012f, hh = 0.020f, off = -0.036f, eps = 0.001f;
                // A single front-facing quad in the charm's local space, below the charm's origin
                // and pushed 1 mm forward.
                var tagMd = new MeshData();
                Color white = new Color(1f, 1f, 1f, 1f);
                int b = tagMd.Add(new Vector3(hw, off - hh, eps), new Vector2(0f, 0f), white);
                int c = tagMd.Add(new Vector3(-hw, off - hh, eps), new Vector2(1f, 0f), white);
                int d = tagMd.Add(new Vector3(-hw, off + hh, eps), new Vector2(1f, 1f), white);
                int e = tagMd.Add(new Vector3(hw, off + hh, eps), new Vector2(0f, 1f), white);
                tagMd.Quad(b, c, d, e);
                tagMd.Fill(v.TagMesh);
                // Forces the text texture to be applied below even when the text is empty.
                v.TagText = null; // force apply on build
            }
            v.TagGo.SetActive(true);
            // Remote straps show the other player's text, and local straps show the setting.
            string text = Remote ? RemoteText : SlingSettings.TagText.Value;
            if (v.TagText != text)
            {
                v.TagText = text;
                // A new texture is requested from TextArt only when the text changes.
                if (v.TagMat != null) v.TagMat.mainTexture = TextArt.Tag(text);
            }

            // The quad has no back, so it turns around when seen from behind.
            if (Shading.HasEye)
            {
                Transform owner = v.Go.transform;
                Vector3 toEye = new Vector3(Shading.EyeX, Shading.EyeY, Shading.EyeZ) - owner.position;
                // Switches only outside ±0.02, giving hysteresis near edge-on views.
                float side = Vector3.Dot(owner.forward, toEye);
                if (side < -0.02f) v.TagBehind = true;
                else if (side > 0.02f) v.TagBehind = false;
            }
            // Turns the plate half a turn about local Y when the eye is behind the charm.
            v.TagGo.transform.localRotation = Quaternion.Euler(0f, v.TagBehind ? 180f : 0f, 0f);
        }

        // Patch plate: two vertices per row, quads between rows.
        private void BuildPatchTopology()
        {
            // Vertices 2i and 2i + 1 are row i's two sides. Quads join each row to the next.
            var md = new MeshData();
            for (int i = 0; i < PatchRows * 2; i++)
                md.Add(Vector3.zero, Vector2.zero, Color.white);
            for (int i = 0; i < PatchRows - 1; i++)
            {
                int q = i * 2;
                md.Quad(q, q + 1, q + 3, q + 2);
            }
            md.Fill(patchMesh);
        }

        // Pushes the swinging parts, the charms hardest.
        public void Kick(Vector3 direction)
        {
            // Does nothing while swinging is off. Charms take the strongest push, then the
            // fittings, then the adjuster.
            if (!SlingSettings.SoftSwing.Value || Governor.LowDetail) return;
            if (charmA != null) charmA.Sway.Kick(direction, 3f);
            if (charmB != null) charmB.Sway.Kick(direction, 3f);
            swingFitA.Kick(direction, 1.2f);
            swingFitB.Kick(direction, 1.2f);
            swingAdj.Kick(direction, 0.6f);
        }

        // Patch on the band's face a bit past the middle, textured from its
        // name and tag text or from a custom image.
        private void UpdatePatch(float bandWidth)
        {
            int patch = Remote ? RemotePatch : SlingSettings.Patch.Value;
            bool custom = patch == PatchCustom;
            // The patch is shown only on ribbons longer than 35 cm, outside low detail, with a
            // valid patch id and, for the custom patch, a custom image present.
            bool show = patchGo != null && IsRibbon && patch > PatchNone
                && patch < TextArt.PatchNames.Length && bandTotal > 0.35f
                && !Governor.LowDetail && (!custom || Textures.HasCustom);
            if (patchGo == null) return;
            if (patchGo.activeSelf != show) patchGo.SetActive(show);
            if (!show) return;

            string text = Remote ? RemoteText : SlingSettings.TagText.Value;
            // The texture is regenerated only for a new patch, changed tie text or a newer custom
            // image.
            if (patch != builtPatch || (patch == PatchTie && text != builtPatchText)
                || (custom && builtPatchVersion != Textures.Version))
            {
                builtPatch = patch;
                builtPatchText = text;
                builtPatchVersion = Textures.Version;
                if (patchMat != null) patchMat.mainTexture = custom
                    ? Textures.Get(3) : TextArt.Patch(patch, text);
            }

            bool vc = Visuals.VertexColors;
            if (patchMat != null) patchMat.color = Color.white;

            float aspect = TextArt.AspectOf(patch);
            // The plate is 78% of the band width, at most 3.2 cm, and its length follows the art's
            // aspect.
            float plateW = Mathf.Min(bandWidth * 0.78f, 0.032f);
            float plateLen = plateW * aspect;
            // Centred at 58% of the band length.
            float centre = bandTotal * 0.58f;
            float startS = centre - plateLen * 0.5f;
            float sign = stitchSign;
            // When the patch is on the positive face, U is flipped along the band.
            bool faceOut = sign > 0f;

            int walk = 0;
            for (int i = 0; i < PatchRows; i++)
            {
                float u = i / (float)(PatchRows - 1);
                float s = startS + plateLen * u;
                while (walk < samples - 2 && bDist[walk + 1] < s) walk++;
                float span = bDist[walk + 1] - bDist[walk];
                float fr = span > 1e-9f ? Mathf.Clamp01((s - bDist[walk]) / span) : 0f;
                Vector3 p = Vector3.Lerp(bPos[walk], bPos[walk + 1], fr);
                Vector3 t = bTan[walk] * (1f - fr) + bTan[walk + 1] * fr;
                t = t.sqrMagnitude > 1e-10f ? t.normalized : bTan[walk];
                Vector3 w = bWid[walk] * (1f - fr) + bWid[walk + 1] * fr;
                w -= t * Vector3.Dot(w, t);
                w = w.sqrMagnitude > 1e-10f ? w.normalized : bWid[walk];
                Vector3 face = sign * Vector3.Cross(t, w);
                float hw = rowHw[walk] + (rowHw[walk + 1] - rowHw[walk]) * fr;
                // Pad lift applies only on the positive face, matching BuildStitches.
                float pad = sign > 0f ? rowPad[walk] + (rowPad[walk + 1] - rowPad[walk]) * fr : 0f;
                // The plate stays within 92% of the local half-width, so it narrows where the band
                // tapers.
                float half = Mathf.Min(plateW * 0.5f, hw * 0.92f);
                float hem = Mathf.Max(hw - 0.001f, 0.0001f); // edge of the dome, as stitches use
                for (int side = 0; side < 2; side++)
                {
                    float a = side == 0 ? -half : half;
                    float lift = rc.Tz;
                    if (pad > 0f)
                    {
                        // Same dome parabola as the stitches, clamped at the dome edge.
                        float r = Mathf.Clamp(a / hem, -1f, 1f);
                        lift += pad * (1f - r * r);
                    }
                    // Raised 0.4 mm, above the stitches' 0.2 mm, so the plate isn't covered by
                    // them.
                    Vector3 pos = p + w * a + face * (lift + 0.0004f);
                    int ix = i * 2 + side;
                    patchVerts[ix] = pos;
                    patchCols[ix] = vc ? Shaded(face, pos, Color.white, 1f) : Color.white;
                    // V is 0 on one side and 1 on the other.
                    patchUvs[ix] = new Vector2(faceOut ? 1f - u : u, side == 0 ? 0f : 1f);
                }
            }
            patchMesh.vertices = patchVerts;
            patchMesh.colors = patchCols;
            patchMesh.uv = patchUvs;
            patchMesh.RecalculateBounds();
        }

        /// <summary>
        /// Uniform Catmull-Rom. t = 0 gives p1 and t = 1 gives p2, with p0 and p3 shaping the
        /// tangents.
        /// </summary>
        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1
                + (p2 - p0) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }

        // True when no band, stud or path position is NaN or infinite.
        public bool AllFinite() { return Finite(verts) && Finite(studVerts) && Finite(bPos); }
        /// <summary>
        /// A null array counts as finite.
        /// </summary>
        private static bool Finite(Vector3[] a)
        {
            if (a == null) return true;
            for (int i = 0; i < a.Length; i++)
            {
                Vector3 v = a[i];
                if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z)
                    || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)) return false;
            }
            return true;
        }

        /// <summary>
        /// After this, every field here is null and Update returns at once.
        /// </summary>
        public void Destroy()
        {
            Kill(bandGo); Kill(fitAGo); Kill(fitBGo); Kill(adjGo); Kill(stitchGo); Kill(studGo); Kill(patchGo);
            DestroyCharmView(charmA); DestroyCharmView(charmB);
            Kill(bandMesh); Kill(fitMeshA); Kill(fitMeshB); Kill(adjMesh); Kill(stitchMesh); Kill(studMesh); Kill(patchMesh);
            Kill(bandMat); Kill(metalMat); Kill(stitchMat); Kill(studMat); Kill(patchMat);
            bandGo = null; fitAGo = null; fitBGo = null; adjGo = null; stitchGo = null; studGo = null; patchGo = null;
            charmA = null; charmB = null; bandMesh = null; fitMeshA = null; fitMeshB = null;
            adjMesh = null; stitchMesh = null; studMesh = null; patchMesh = null; bandMat = null; metalMat = null; stitchMat = null; studMat = null; patchMat = null;
        }

        /// <summary>
        /// Unity's null test also catches already-destroyed objects. Object.Destroy takes effect at
        /// the end of the frame.
        /// </summary>
        private static void Kill(UnityEngine.Object o) { if (o != null) UnityEngine.Object.Destroy(o); }
    }
}
