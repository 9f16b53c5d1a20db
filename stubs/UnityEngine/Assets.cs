// Stand-in for Unity's drawing objects: Mesh (vertex data kept as given; every get returns a copy,
// as the il2cpp API does), MeshFilter, Renderer / MeshRenderer / LineRenderer (with world bounds),
// Material (a real property store: colours and textures by name), Shader (found by name; every
// name is found) and GUIUtility.systemCopyBuffer (the system clipboard, which the host shows and sets).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private int[] m_Triangles = Array.Empty<int>();
        private Color[] m_Colors = Array.Empty<Color>();
        private Vector2[] m_Uv = Array.Empty<Vector2>();

        public Mesh() { }

        public Il2CppStructArray<Vector3> vertices
        {
            get => m_Vertices;
            set => m_Vertices = value;
        }

        // Like Unity, assigning triangles recalculates the bounds.
        public Il2CppStructArray<int> triangles
        {
            get => m_Triangles;
            set { m_Triangles = value; RecalculateBounds(); }
        }

        public Il2CppStructArray<Color> colors
        {
            get => m_Colors;
            set => m_Colors = value;
        }

        public Il2CppStructArray<Vector2> uv
        {
            get => m_Uv;
            set => m_Uv = value;
        }

        public int vertexCount => m_Vertices.Length;

        // Meshes made from script keep their data on the CPU side.
        public bool isReadable => true;

        public Bounds bounds { get; set; }

        // Only a hint to the graphics driver that the mesh changes often.
        public void MarkDynamic() { }

        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Triangles = Array.Empty<int>();
            m_Colors = Array.Empty<Color>();
            m_Uv = Array.Empty<Vector2>();
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material?[] m_Materials = Array.Empty<Material?>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // The first material; setting it puts it in the first slot.
        public Material? sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material?[1];
                m_Materials[0] = value;
            }
        }

        public Material?[] sharedMaterials
        {
            get => (Material?[])m_Materials.Clone();
            set => m_Materials = (Material?[])value.Clone();
        }

        // The world-space box around what this renderer draws.
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
        // The mesh of the MeshFilter on the same object, its box carried through the transform.
        internal override Bounds WorldBounds()
        {
            Mesh? mesh = GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh is null) return base.WorldBounds();
            Bounds local = mesh.bounds;
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Vector3 c = local.center, e = local.extents;
            var world = new Bounds(toWorld.MultiplyPoint3x4(c), Vector3.zero);
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                        world.Encapsulate(toWorld.MultiplyPoint3x4(c + new Vector3(e.x * x, e.y * y, e.z * z)));
            return world;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        // A new LineRenderer has two points, one metre apart along z.
        private Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        // Growing keeps the points there are and adds points at the origin.
        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;

        internal override Bounds WorldBounds()
        {
            if (m_Positions.Length == 0) return base.WorldBounds();
            Bounds b = default;
            for (int i = 0; i < m_Positions.Length; i++)
            {
                Vector3 p = useWorldSpace ? m_Positions[i] : transform.TransformPoint(m_Positions[i]);
                if (i == 0) b = new Bounds(p, Vector3.zero);
                else b.Encapsulate(p);
            }
            b.Expand(Math.Max(startWidth, endWidth));
            return b;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();

        private Shader(string name) { this.name = name; }

        // Every shader name is found; the same name gives the same shader.
        public static Shader Find(string name)
        {
            if (!s_Found.TryGetValue(name, out Shader? shader))
            {
                shader = new Shader(name);
                s_Found[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture?> m_Textures = new Dictionary<string, Texture?>();
        private int m_RenderQueue = -1;

        // A new material holds its shader's defaults: a white _Color and no _MainTex.
        public Material(Shader shader)
        {
            this.shader = shader;
            m_Colors["_Color"] = Color.white;
            m_Textures["_MainTex"] = null;
        }

        public Shader shader { get; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture? mainTexture
        {
            get => m_Textures.TryGetValue("_MainTex", out Texture? t) ? t : null;
            set => m_Textures["_MainTex"] = value;
        }

        // -1 means "the shader's own queue", which for these shaders is Geometry (2000).
        public int renderQueue
        {
            get => m_RenderQueue < 0 ? 2000 : m_RenderQueue;
            set => m_RenderQueue = value;
        }

        public bool HasProperty(string name) => m_Colors.ContainsKey(name) || m_Textures.ContainsKey(name);

        // A colour that is not there reads as clear black.
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color c) ? c : default;

        public void SetColor(string name, Color value) => m_Colors[name] = value;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }
}
