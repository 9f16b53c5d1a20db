/*
 * Builds simple in-world markers from LineRenderers made in code: round dots, straight beams and
 * closed rings. Visuals picks one shader on the first material request, and each Dot, Beam and
 * RingLine asks it for its own material in its constructor. Each shape owns a GameObject that
 * survives scene loads and starts hidden; callers call Show whenever positions or colors change,
 * Hide to turn it off, and Destroy to free both the object and the material. If no shader is
 * found, materials are null, so shapes get no material and their color arguments are ignored.
 */
using BoneLib;
using MelonLoader;
using System;
using UnityEngine;

namespace SlingMod
{
    /// <summary>
    /// Runtime-generated visuals. Everything is built from LineRenderers in code; nothing comes
    /// from an asset bundle.
    /// </summary>
    internal static class Visuals
    {
        // Tried in order; the first shader found is used for every material.
        // If none is found the material comes back null.
        private static readonly string[] ShaderNames =
        {
            "Sprites/Default",
            "Unlit/Color",
            "Universal Render Pipeline/Unlit",
            "Hidden/Internal-Colored",
        };

        /// <summary>
        /// Cached result of the search; stays null when no listed shader exists.
        /// </summary>
        private static Shader shader;
        /// <summary>
        /// Set before the search so the Shader.Find loop runs once even when it fails; later calls
        /// go straight to the null check.
        /// </summary>
        private static bool searched;
        /// <summary>
        /// Every call after a failed search reaches the warning branch, so this flag limits the log
        /// to one line.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// Set in NewMaterial, true only when the chosen shader is Sprites/Default.
        /// </summary>
        public static bool VertexColors;

        public static Material NewMaterial(Color color)
        {
            if (!searched)
            {
                searched = true;
                foreach (string name in ShaderNames)
                {
                    // Overwritten on each try, so after a full miss the field ends up null.
                    shader = Shader.Find(name);
                    if (shader != null)
                    {
                        VertexColors = name == "Sprites/Default";
                        MelonLogger.Msg($"[Sling] Strap shader: {name} (vertex colors: {VertexColors})");
                        break;
                    }
                }
            }

            if (shader == null)
            {
                if (!warned)
                {
                    warned = true;
                    MelonLogger.Warning("[Sling] No usable shader found; the strap and markers may be invisible or pink.");
                }
                return null;
            }
            // Each call returns a new material owned by the caller, who must destroy it; the
            // shapes below do this in Destroy.
            var material = new Material(shader);
            material.color = color;
            return material;
        }

        /// <summary>
        /// Pull a point toward the player's head by the given amount.
        /// </summary>
        public static Vector3 Lift(Vector3 pos, float amount)
        {
            // Returns pos unchanged when there is no head. Example: pos (0,0,0), head (0,2,0),
            // amount 0.1 gives (0,0.1,0); amount is not clamped, so a value beyond the distance
            // moves the point past the head.
            Transform head = Player.Head;
            if (head == null)
            {
                return pos;
            }
            Vector3 toward = head.position - pos;
            // A squared length under 1e-6 means within 0.001 of the head, where normalizing would
            // be meaningless.
            if (toward.sqrMagnitude < 0.000001f)
            {
                return pos;
            }
            return pos + toward.normalized * amount;
        }
    }

    /// <summary>
    /// A dot drawn as a very short two-point LineRenderer with round caps.
    /// </summary>
    internal sealed class Dot
    {
        private readonly GameObject go;
        private readonly LineRenderer line;
        private readonly Material material;

        public Dot(string name)
        {
            go = new GameObject(name);
            // The object outlives scene changes, so it persists until Destroy is called.
            UnityEngine.Object.DontDestroyOnLoad(go);
            line = go.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.useWorldSpace = true;
            // With a segment only 0.001 long, the rounded caps make up almost all of the drawn
            // shape, giving a dot about size wide.
            line.numCapVertices = 8;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            material = Visuals.NewMaterial(Color.white);
            if (material != null)
            {
                line.sharedMaterial = material;
            }
            // Hidden until the first Show.
            go.SetActive(false);
        }

        /// <summary>A short upright segment at pos, as wide as size.</summary>
        public void Show(Vector3 pos, float size, Color color)
        {
            // Unity reports a destroyed object as null, so calls after Destroy do nothing.
            if (go == null)
            {
                return;
            }
            if (!go.activeSelf)
            {
                go.SetActive(true);
            }
            // Vertical segment centred on pos, 0.001 long in total.
            line.SetPosition(0, pos + Vector3.up * 0.0005f);
            line.SetPosition(1, pos - Vector3.up * 0.0005f);
            line.startWidth = size; line.endWidth = size;
            if (material != null)
            {
                // Recoloring the instance's own material leaves other shapes unchanged.
                material.color = color;
            }
        }

        public void Hide()
        {
            if (go != null && go.activeSelf)
            {
                go.SetActive(false);
            }
        }

        public void Destroy()
        {
            if (go != null)
            {
                UnityEngine.Object.Destroy(go);
            }
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
    }

    /// <summary>
    /// Straight segment between two world points with constant width; two cap vertices round its
    /// ends slightly.
    /// </summary>
    internal sealed class Beam
    {
        private readonly GameObject go;
        private readonly LineRenderer line;
        private readonly Material material;

        public Beam(string name)
        {
            go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            line = go.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.useWorldSpace = true;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            material = Visuals.NewMaterial(Color.white);
            if (material != null)
            {
                line.sharedMaterial = material;
            }
            go.SetActive(false);
        }

        public void Show(Vector3 from, Vector3 to, float width, Color color)
        {
            if (go == null)
            {
                return;
            }
            if (!go.activeSelf)
            {
                go.SetActive(true);
            }
            // Positions are world space, so the object's own transform plays no part.
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            line.startWidth = width; line.endWidth = width;
            if (material != null)
            {
                material.color = color;
            }
        }

        public void Hide()
        {
            if (go != null && go.activeSelf)
            {
                go.SetActive(false);
            }
        }

        public void Destroy()
        {
            if (go != null)
            {
                UnityEngine.Object.Destroy(go);
            }
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
    }

    /// <summary>A closed ring: a LineRenderer with points+1 vertices over a set of world-space points.</summary>
    internal sealed class RingLine
    {
        private readonly GameObject go;
        private readonly LineRenderer line;
        private readonly Material material;
        private readonly int count;

        public RingLine(string name, int points)
        {
            // One extra vertex closes the ring. Example: points 4 gives 5 vertices, the last
            // repeating the first.
            count = points + 1;
            go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            line = go.AddComponent<LineRenderer>();
            line.positionCount = count;
            line.useWorldSpace = true;
            // No caps, since a closed ring has no open ends.
            line.numCapVertices = 0;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            material = Visuals.NewMaterial(Color.white);
            if (material != null)
            {
                line.sharedMaterial = material;
            }
            go.SetActive(false);
        }

        public void Show(Vector3[] worldPoints, float width, Color color)
        {
            if (go == null)
            {
                return;
            }
            if (!go.activeSelf)
            {
                go.SetActive(true);
            }
            // Vertex i takes worldPoints[i % n], so the final vertex wraps to index 0 when n
            // equals points. A shorter array repeats points, a longer one has its extras ignored,
            // and an empty one makes the modulo throw.
            int n = worldPoints.Length;
            for (int i = 0; i < count; i++)
            {
                line.SetPosition(i, worldPoints[i % n]);
            }
            // Width is the same at both ends, so the ring is drawn evenly all round.
            line.startWidth = width; line.endWidth = width;
            if (material != null)
            {
                material.color = color;
            }
        }

        public void Hide()
        {
            if (go != null && go.activeSelf)
            {
                go.SetActive(false);
            }
        }

        /// <summary>
        /// Frees the persistent object and its private material; the instance is unusable
        /// afterwards.
        /// </summary>
        public void Destroy()
        {
            if (go != null)
            {
                UnityEngine.Object.Destroy(go);
            }
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
    }
}
