/*
 * Draws a small metal strap clip at a pin point, memoizes generated part meshes, sends popup
 * notifications through BoneLib found by reflection, and holds the integer kind tables and metal
 * finish colours. StrapClip asks PartCache for its mesh and Finishes for its colour, and PartCache
 * in turn calls Parts to build meshes on a miss. Finishes.Wear is shared global state: it is part
 * of every PartCache key and of StrapClip's rebuild check, so changing it forces new meshes
 * everywhere. Notify logs each non-repeated message and then tries a BoneLib popup, giving up on
 * popups for the session after the first failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using UnityEngine;
using MelonLoader;
using BoneLib;
using UnityAudio = UnityEngine.AudioSource;

namespace SlingMod
{
    /// <summary>
    /// Keeps one reusable GameObject whose mesh is rebuilt only when clip kind, finish or global
    /// wear changes. Show places it each call, Hide deactivates it, and Destroy frees the object,
    /// mesh and material. After any exception in Show the clip stays hidden for good.
    /// </summary>
    internal sealed class StrapClip
    {

        /// <summary>
        /// Per-kind layout: Reach comes from Parts.Fitting, Catch and Scale are fixed per kind, and
        /// Ready marks a filled entry.
        /// </summary>
        private struct Metric
        {
            public bool Ready;
            public float Reach;
            public float Catch;
            public float Scale;
        }
        /// <summary>
        /// Indexed by kind; only the three indices KindFor can return are ever filled.
        /// </summary>
        private static readonly Metric[] metrics = new Metric[FitKinds.Count];

        /// <summary>
        /// Carabiner and shackle keep their own shape; every other value, including ring, claw,
        /// quick-detach or an out-of-range number, maps to the snap hook, so fit 0 gives 2.
        /// </summary>
        public static int KindFor(int fit)
        {
            return (fit == FitKinds.Carabiner || fit == FitKinds.Shackle) ? fit : FitKinds.SnapHook;
        }

        /// <summary>
        /// Metric is a struct, so m is a copy; the store back into the array is what makes Ready
        /// stick, and without it Parts.Fitting would run on every call. Only the reach output of
        /// that call is kept.
        /// </summary>
        private static Metric MetricOf(int kind)
        {
            Metric m = metrics[kind];
            if (m.Ready) return m;
            Parts.Fitting(kind, 0, 0f, 0f, Color.white, out m.Reach, out _);
            m.Ready = true;
            if (kind == FitKinds.Carabiner) { m.Catch = 0.0066f; m.Scale = 0.62f; }
            else if (kind == FitKinds.Shackle) { m.Catch = 0.005f; m.Scale = 0.80f; }
            else { m.Catch = 0.0064f; m.Scale = 0.85f; }
            metrics[kind] = m;
            return m;
        }
        /// <summary>
        /// Distance from pin to clip origin at full size, e.g. for a shackle (Reach - 0.005) *
        /// 0.80.
        /// </summary>
        public static float PinDistance(int fit)
        {
            Metric m = MetricOf(KindFor(fit));
            return (m.Reach - m.Catch) * m.Scale;
        }

        private GameObject go;
        private Mesh mesh;
        private Material mat;
        private readonly Relit relit = new Relit();
        /// <summary>
        /// -1 matches no real kind, so the first Ensure always builds a mesh.
        /// </summary>
        private int builtKind = -1, builtFinish = -1, builtWear = -1;
        private bool failed;

        /// <summary>
        /// axis becomes the clip's forward and dir, flattened onto the plane across axis, its up;
        /// tilt is in degrees about axis, and grow from 0 to 1 scales the clip from 30% to 100% of
        /// its kind's Scale.
        /// </summary>
        public void Show(int fit, int finish, Vector3 pin, Vector3 dir,
                         Vector3 axis, float grow, float tilt)
        {
            if (failed) return;
            if (grow <= 0.001f) { Hide(); return; }
            try
            {
                int kind = KindFor(fit);
                Ensure(kind, finish);
                Metric m = MetricOf(kind);
                // Degenerate input falls back: a zero axis becomes world right, and a dir parallel
                // to the axis becomes world down.
                Vector3 n = axis.sqrMagnitude < 1e-6f ? Vector3.right : axis.normalized;
                Vector3 front = Vector3.ProjectOnPlane(dir, n);
                front = front.sqrMagnitude < 1e-6f ? Vector3.down : front.normalized;
                Quaternion rot = Quaternion.LookRotation(n, front);
                if (Mathf.Abs(tilt) > 0.01f) rot = Quaternion.AngleAxis(tilt, n) * rot;
                // Example: snap hook at grow 0.5 gives Lerp(0.3, 1, 0.5) = 0.65, so size = 0.85 *
                // 0.65 = 0.5525.
                float size = m.Scale * Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(grow));
                // rot * up is the (tilted) front direction, so the offset below moves the origin
                // back from pin by the scaled reach and the clip's reach end lands on pin.
                Vector3 down = rot * Vector3.up;
                if (!go.activeSelf) go.SetActive(true);
                go.transform.SetPositionAndRotation(pin - down * (m.Reach * size), rot);
                go.transform.localScale = Vector3.one * size;
                // Sets relit's MinInterval to 0.12 when Governor.LowDetail is on and to 0
                // otherwise, before each update.
                relit.MinInterval = Governor.LowDetail ? 0.12f : 0f;
                Shading.BeginFrame();
                relit.Update(go.transform);
            }
            catch (Exception e)
            {
                // Latching failed makes later Show calls return at once, so the warning is logged
                // only once.
                failed = true;
                Hide();
                MelonLogger.Warning("[Sling] The strap clip failed (" + e.GetType().Name
                    + ": " + e.Message + "); it is not drawn any more.");
            }
        }

        /// <summary>
        /// Creates the object lazily on first use, then refills the mesh only when the kind, finish
        /// and wear triple differs from the last build.
        /// </summary>
        private void Ensure(int kind, int finish)
        {
            if (go == null)
            {
                mesh = new Mesh();
                // With vertex colours the material stays white so the mesh colours show; otherwise
                // the grey is replaced by the finish colour below.
                mat = Visuals.NewMaterial(Visuals.VertexColors ? Color.white : new Color(0.6f, 0.61f, 0.63f));
                go = MeshObject.Create("SlingStrapClip", mesh, mat, out _);
                // Unity's Transparent queue is 3000, so 3002 draws after default transparent
                // geometry; the null check covers a material that failed to be created.
                if (mat != null) mat.renderQueue = 3002;
                go.SetActive(false);
                // Resets the build record so a recreated object always gets its mesh filled, even
                // for the kind it last showed.
                builtKind = -1;
            }
            // Wear is global, so a change to Finishes.Wear alone triggers a rebuild.
            int wear = Finishes.Wear;
            if (kind == builtKind && finish == builtFinish && wear == builtWear) return;
            builtKind = kind; builtFinish = finish; builtWear = wear;
            // The mesh comes from the shared cache, so the same MeshData may also be used by other
            // callers.
            MeshData fd = PartCache.Fitting(kind, finish, 0f, 0f, Color.white,
                out _, out _);
            relit.Set(fd, mesh);
            Finishes.Get(finish, out Surf metal, out _);
            if (!Visuals.VertexColors && mat != null) mat.color = metal.Base;
        }

        public void Hide()
        {
            if (go != null && go.activeSelf) go.SetActive(false);
        }

        /// <summary>
        /// Nulls the fields after destroying them, so a later Show rebuilds everything through
        /// Ensure.
        /// </summary>
        public void Destroy()
        {
            if (go != null) UnityEngine.Object.Destroy(go);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (mat != null) UnityEngine.Object.Destroy(mat);
            go = null; mesh = null; mat = null;
        }
    }
    /// <summary>
    /// Logs every message that is not a quick repeat; the popup path is resolved by reflection once
    /// and switched off for the session after any failure.
    /// </summary>
    internal static class Notify
    {
        private static string lastText = "";
        /// <summary>
        /// Starts at -10 so the very first message is never treated as a repeat.
        /// </summary>
        private static float lastAt = -10f;
        private static bool resolved, usable;
        private static Type notifierType, notificationType;
        private static MethodInfo sendMethod;

        public static int Suppressed;

        public static void Send(string title, string message, float seconds = 2f)
        {
            string text = title + "\n" + message;
            float now = UnityEngine.Time.unscaledTime;
            // A repeat is dropped, not even logged, if it comes within 1.2 s of unscaled time.
            // lastAt moves only when a message passes, so sends at 5.0, 5.9 and 6.3 keep the first
            // and third.
            if (text == lastText && now - lastAt < 1.2f) { Suppressed++; return; }
            lastText = text; lastAt = now;
            MelonLogger.Msg("[Sling] " + title + " - " + message);
            // With popups turned off in settings the message is still logged.
            if (!SlingSettings.Notifications.Value) return;
            try
            {
                if (!resolved) Resolve();
                if (!usable) return;
                object notification = Activator.CreateInstance(notificationType);
                Set(notification, "Title", title);
                Set(notification, "Message", message);
                Set(notification, "PopupLength", seconds);
                Set(notification, "ShowTitleOnPopup", true);
                sendMethod.Invoke(null, new[] { notification });
            }
            catch (Exception e)
            {
                // resolved stays true, so Resolve is not retried and the rest of the session is
                // log-only.
                usable = false;
                MelonLogger.Warning("[Sling] BoneLib notification failed, falling back to log only: " + e.Message);
            }
        }

        /// <summary>
        /// Marks itself resolved first, so every early return still counts as done. It searches
        /// loaded assemblies for one named BoneLib and accepts only a public static Send taking
        /// exactly one Notification.
        /// </summary>
        private static void Resolve()
        {
            resolved = true;
            Assembly bonelib = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "BoneLib") { bonelib = a; break; }
            if (bonelib != null)
            {
                notifierType = bonelib.GetType("BoneLib.Notifications.Notifier");
                notificationType = bonelib.GetType("BoneLib.Notifications.Notification");
            }
            if (notifierType == null || notificationType == null)
            {
                MelonLogger.Warning("[Sling] BoneLib.Notifications types not found; popups disabled, messages go to the log only.");
                return;
            }
            foreach (MethodInfo mi in notifierType.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (mi.Name != "Send") continue;
                ParameterInfo[] pi = mi.GetParameters();
                if (pi.Length == 1 && pi[0].ParameterType == notificationType) { sendMethod = mi; break; }
            }
            if (sendMethod == null)
            {
                MelonLogger.Warning("[Sling] Notifier.Send(Notification) not found; popups disabled, messages go to the log only.");
                return;
            }
            usable = true;
        }

        /// <summary>
        /// Prefers a public instance property and falls back to a field. Missing members, values
        /// that fail to convert and read-only properties are skipped without error.
        /// </summary>
        private static void Set(object target, string name, object value)
        {
            Type t = target.GetType();
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            FieldInfo f = p == null ? t.GetField(name, BindingFlags.Public | BindingFlags.Instance) : null;
            if (p == null && f == null) return;
            Type want = (p != null ? p.PropertyType : f.FieldType);
            object v = ConvertTo(value, want);
            if (v == null) return;
            if (p != null) { if (p.CanWrite) p.SetValue(target, v); }
            else f.SetValue(target, v);
        }

        /// <summary>
        /// Tries in order: value already of the type, a public implicit operator on the target
        /// whose parameter accepts the value, a constructor taking the value's exact type, then
        /// Convert.ChangeType. It returns null if all of them fail.
        /// </summary>
        internal static object ConvertTo(object value, Type target)
        {
            if (value == null) return null;
            if (target.IsInstanceOfType(value)) return value;
            foreach (MethodInfo mi in target.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (mi.Name != "op_Implicit" || mi.ReturnType != target) continue;
                ParameterInfo[] pp = mi.GetParameters();
                if (pp.Length == 1 && pp[0].ParameterType.IsInstanceOfType(value))
                    return mi.Invoke(null, new[] { value });
            }
            ConstructorInfo ctor = target.GetConstructor(new[] { value.GetType() });
            if (ctor != null) return ctor.Invoke(new[] { value });
            try { return Convert.ChangeType(value, target); } catch { return null; }
        }
    }
    /// <summary>
    /// Memoizes generated meshes in three dictionaries keyed by quantized inputs plus
    /// Finishes.Wear. The MeshData instances are shared among all callers.
    /// </summary>
    internal static class PartCache
    {

        private sealed class FitShape
        {
            public MeshData Mesh;
            public float Reach, Width;
        }
        /// <summary>
        /// When a dictionary reaches this size it is emptied whole before the new entry goes in, so
        /// the 65th distinct key leaves it holding one entry.
        /// </summary>
        private const int Limit = 64;
        private static readonly Dictionary<string, FitShape> fits = new Dictionary<string, FitShape>();
        private static readonly Dictionary<string, MeshData> adjusters = new Dictionary<string, MeshData>();
        private static readonly Dictionary<string, MeshData> charms = new Dictionary<string, MeshData>();
        /// <summary>
        /// Running totals across all three caches, reported by Describe.
        /// </summary>
        public static int Hits, Misses;

        /// <summary>
        /// Maps a clamped channel to 32 steps, e.g. 0.6 * 31 = 18.6 gives 19, so colours closer
        /// than a step share a key.
        /// </summary>
        private static int Q(float v) { return Mathf.RoundToInt(Mathf.Clamp01(v) * 31f); }
        private static string ColorKey(Color c)
        {
            return Q(c.r) + "." + Q(c.g) + "." + Q(c.b);
        }

        /// <summary>
        /// bandHalf is keyed in steps of 1/2000 and whipRadius in steps of 1/10000. The whip colour
        /// joins the key only when whipRadius &gt; 0, so kind 2, finish 0, wear 1, bandHalf 0.01
        /// with no whip gives "2|0|1|20|0" whatever the colour.
        /// </summary>
        public static MeshData Fitting(int kind, int finish, float bandHalf, float whipRadius, Color whip, out float reach, out float fitWidth)
        {
            string key = kind + "|" + finish + "|" + Finishes.Wear + "|" + Mathf.RoundToInt(bandHalf * 2000f) + "|" + Mathf.RoundToInt(whipRadius * 10000f)
                + (whipRadius > 0f ? "|" + ColorKey(whip) : "");
            // A hit also returns the stored reach and width, so callers get the same outputs as a
            // fresh build.
            if (fits.TryGetValue(key, out FitShape fs))
            {
                Hits++; reach = fs.Reach; fitWidth = fs.Width; return fs.Mesh;
            }
            Misses++;
            MeshData m = Parts.Fitting(kind, finish, bandHalf, whipRadius, whip, out reach, out fitWidth);
            if (fits.Count >= Limit) fits.Clear();
            fits[key] = new FitShape { Mesh = m, Reach = reach, Width = fitWidth };
            return m;
        }

        /// <summary>
        /// Band colour changes the key only for the tongue kind; other adjusters share one mesh
        /// across colours.
        /// </summary>
        public static MeshData Adjuster(int kind, int finish, float bandHalf, Color bandColor)
        {
            string key = kind + "|" + finish + "|" + Finishes.Wear + "|" + Mathf.RoundToInt(bandHalf * 2000f)
                + (kind == AdjKinds.Tongue ? "|" + ColorKey(bandColor) : "");
            if (adjusters.TryGetValue(key, out MeshData m)) { Hits++; return m; }
            Misses++;
            m = Parts.Adjuster(kind, finish, bandHalf, bandColor);
            if (adjusters.Count >= Limit) adjusters.Clear();
            adjusters[key] = m;
            return m;
        }

        /// <summary>
        /// Keyed by charm id and wear only.
        /// </summary>
        public static MeshData Charm(int charm)
        {
            string key = charm + "|" + Finishes.Wear;
            if (charms.TryGetValue(key, out MeshData m)) { Hits++; return m; }
            Misses++;
            m = new MeshData(); Parts.Charm(m, charm);
            if (charms.Count >= Limit) charms.Clear();
            charms[key] = m;
            return m;
        }

        public static string Describe()
        {
            return fits.Count + " fittings, " + adjusters.Count + " adjusters, " + charms.Count + " charms kept; " + Hits + " shared, " + Misses + " built";
        }
    }
    /// <summary>
    /// Integer ids used as indices; Names is parallel by index and Count must equal its length.
    /// </summary>
    internal static class FitKinds
    {
        public const int Ring = 0;
        public const int QuickDetach = 1;
        public const int SnapHook = 2;
        public const int Claw = 3;
        public const int Carabiner = 4;
        public const int Shackle = 5;
        public const int Count = 6;
        public static readonly string[] Names =
        {
            "Ring", "Quick-detach swivel", "Snap hook", "Claw hook", "Carabiner", "Shackle"
        };
    }
    /// <summary>
    /// Same index scheme as FitKinds: Names is parallel to the ids and Count must match its length.
    /// </summary>
    internal static class AdjKinds
    {
        public const int None = 0, Slide = 1, Triglide = 2, Ladder = 3, Tongue = 4, CordLock = 5;
        public const int Count = 6;
        public static readonly string[] Names = { "None", "Slide buckle", "Triglide", "Ladder lock", "Tongue buckle", "Cord lock" };
    }
    internal static class Finishes
    {
        /// <summary>
        /// Global wear level; Get clamps it to 0..3, and the caches and StrapClip fold it into
        /// their keys.
        /// </summary>
        public static int Wear;

        public static readonly string[] Names =
        {
            "Steel", "Black", "Brass", "Gold", "Chrome", "Gunmetal", "Nickel", "Copper",
            "Titanium", "Blued steel", "Rose gold", "Aged brass"
        };

        /// <summary>
        /// Metal, Dark, Rough and Patina are parallel tables of Count entries indexed by finish.
        /// </summary>
        private static readonly Color[] Metal =
        {
            new Color(0.64f, 0.65f, 0.67f), new Color(0.17f, 0.17f, 0.18f),
            new Color(0.86f, 0.66f, 0.28f), new Color(0.98f, 0.80f, 0.30f), new Color(0.93f, 0.94f, 0.96f),
            new Color(0.34f, 0.36f, 0.40f), new Color(0.78f, 0.77f, 0.74f), new Color(0.90f, 0.52f, 0.38f),
            new Color(0.55f, 0.55f, 0.58f), new Color(0.18f, 0.22f, 0.34f), new Color(0.96f, 0.68f, 0.58f),
            new Color(0.62f, 0.50f, 0.26f)
        };
        private static readonly Color[] Dark =
        {
            new Color(0.30f, 0.31f, 0.33f), new Color(0.07f, 0.07f, 0.08f),
            new Color(0.52f, 0.37f, 0.14f), new Color(0.66f, 0.47f, 0.10f), new Color(0.46f, 0.47f, 0.50f),
            new Color(0.15f, 0.16f, 0.18f), new Color(0.38f, 0.37f, 0.35f), new Color(0.55f, 0.28f, 0.18f),
            new Color(0.26f, 0.26f, 0.29f), new Color(0.08f, 0.10f, 0.17f), new Color(0.62f, 0.38f, 0.30f),
            new Color(0.36f, 0.28f, 0.12f)
        };
        private static readonly float[] Rough =
        {
            0.34f, 0.50f, 0.30f, 0.20f, 0.08f, 0.40f, 0.18f, 0.28f, 0.45f, 0.35f, 0.22f, 0.55f
        };
        /// <summary>
        /// The index is clamped, so out-of-range finishes use the first or last entry. Example,
        /// copper (7) at wear 3: w = 1, dim = 0.84, then a 0.4 blend toward verdigris gives red
        /// 0.756 → 0.598, with metal roughness min(0.95, 0.28 + 0.30 + 0.10) = 0.68 and dark
        /// roughness 0.75.
        /// </summary>
        public static void Get(int finish, out Surf metal, out Surf dark)
        {
            int i = Mathf.Clamp(finish, 0, Count - 1);
            float w = Mathf.Clamp(Wear, 0, 3) / 3f;
            float dim = 1f - 0.16f * w;
            Color m = new Color(Metal[i].r * dim, Metal[i].g * dim, Metal[i].b * dim);
            Color d = new Color(Dark[i].r * dim, Dark[i].g * dim, Dark[i].b * dim);
            // Skipped when the finish has no patina or wear is 0, leaving the dimmed colours
            // unchanged.
            if (Patina[i] * w > 0f)
            {
                float p = Patina[i] * w;
                m = Color.Lerp(m, Verdigris, p);
                d = Color.Lerp(d, VerdigrisDark, p);
            }
            metal = new Surf(m, 2, Mathf.Min(0.95f, Rough[i] + 0.30f * w + 0.25f * (Patina[i] * w)));
            dark = new Surf(d, 2, Mathf.Min(1f, Rough[i] + 0.12f + 0.25f * w + 0.25f * (Patina[i] * w)));
        }

        public const int Count = 12;
        private static readonly float[] Patina =
        {
            0f, 0f, 0.10f, 0f, 0f, 0f, 0f, 0.40f, 0f, 0f, 0f, 0.50f
        };
        private static readonly Color Verdigris = new Color(0.36f, 0.62f, 0.52f);
        private static readonly Color VerdigrisDark = new Color(0.18f, 0.34f, 0.28f);
    }
}
