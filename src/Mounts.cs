using System;
using MelonLoader;
using UnityEngine;

namespace SlingMod;

// Attachment points on the body: a ring drawn at each place a strap can be
// clipped on, shown while a gun is held or while a slot is in use.
internal static class Mounts
{
    public static readonly string[] StyleNames = { "D-ring on a tab", "Round ring", "Webbing loops" };

    /// <summary>
    /// Fourteen spot views, indexed by (int)WearSlot and matched to WearPoints.Spots by position.
    /// Two hip views, indexed by HipIndex.
    /// </summary>
    private static readonly View[] spotViews = new View[14];
    private static readonly View[] hipViews = new View[2];
    private static readonly float[] spotUntil = new float[14];
    private static readonly float[] hipUntil = new float[2];

    private static Material material;
    private static MeshData shared;
    /// <summary>
    /// -1 makes the first EnsureShared build. A view's BuiltKey also starts at -1, but it is only
    /// compared after sharedKey has been set by a build.
    /// </summary>
    private static int sharedKey = -1;
    /// <summary>
    /// Until SetFinish is called, finish 1 is used.
    /// </summary>
    private static int finishHint = 1;
    /// <summary>
    /// Set after five failed updates in a row. Nothing in this class clears it, so the mounts stay
    /// hidden for the rest of the session.
    /// </summary>
    private static bool failed;
    private static int failures;

    private sealed class View
    {
        public GameObject Go;
        public Mesh Mesh;
        public float Amount;
        public float Highlight;
        public float Kick;
        public readonly Relit Lit = new();
        /// <summary>
        /// The sharedKey this view last copied from. A mismatch makes Step call Lit.Set again.
        /// </summary>
        public int BuiltKey = -1;
    }

    public static bool Active => SlingSettings.MountMode.Value != 0;

    /// <summary>Side 0 or 1. Left is 0, right is 1.</summary>
    private static int HipIndex(WearSlot shoulder)
    {
        // Any slot other than LeftShoulder maps to 1. A hip view is addressed by the shoulder slot
        // that stands for its side.
        return shoulder == WearSlot.LeftShoulder ? 0 : 1;
    }

    /// <summary>The outward direction a slot faces.
    /// Everything that puts a strap around a slot is built in plane around
    /// one of these, so keeping it next to WearSlot keeps the two in step.</summary>
    public static Vector3 Normal(WearSlot slot, bool hip)
    {
        Vector3 right = BodyFrame.Right;
        Vector3 fwd = BodyFrame.Forward;
        if (hip)
        {
            // For a hip ring the slot only picks a side.
            return right * (slot == WearSlot.LeftShoulder ? 1f : -1f);
        }
        switch (slot)
        {
            // Tilted 0.6 sideways and 0.8 up, about 53 degrees above horizontal.
            case WearSlot.LeftShoulder: return (-right * 0.6f + Vector3.up * 0.8f).normalized;
            case WearSlot.RightShoulder: return (right * 0.6f + Vector3.up * 0.8f).normalized;
            case WearSlot.Back:
            case WearSlot.LowerBack: return -fwd;
            case WearSlot.LeftHip:
            case WearSlot.LeftThigh:
            case WearSlot.LeftShin: return -right;
            case WearSlot.RightHip:
            case WearSlot.RightThigh:
            case WearSlot.RightShin: return right;
            // Any slot not listed above faces forward.
            default: return fwd;
        }
    }

    /// <summary>World-space up projected onto the plane of a slot's outward
    /// normal. Shared by the bar axis and the ring frame so the two that have
    /// to agree cannot be made to disagree.</summary>
    private static Vector3 UpOf(Vector3 normal)
    {
        Vector3 up = Vector3.ProjectOnPlane(Vector3.up, normal);
        // A squared length under 0.05 means a projected length under about 0.22, so the normal is
        // within about 13 degrees of vertical. Forward then stands in for up.
        if (up.sqrMagnitude < 0.05f) up = BodyFrame.Forward; // pointing alongside gravity
        return up.normalized;
    }

    /// <summary>Along-body direction of a slot's bar ring. Shared by the
    /// kick and the alignment test so they cannot drift apart.</summary>
    public static Vector3 BarAxis(WearSlot slot, bool hip)
    {
        Vector3 normal = Normal(slot, hip);
        // Lies in the ring's plane at right angles to the same up that Frame uses.
        return Vector3.Cross(UpOf(normal), normal).normalized;
    }

    /// <summary>Where a ring in a slot is centered, pushed a few mm off the surface
    /// so it clears the body instead of sinking into it.</summary>
    public static Vector3 RingPoint(WearSlot slot, bool hip)
    {
        return (hip ? WearPoints.HipAnchor(slot) : WearPoints.Anchor(slot)) + Normal(slot, hip) * Parts.MountRingZ;
    }

    private static void Frame(WearSlot slot, bool hip, out Vector3 pos, out Quaternion rot)
    {
        pos = hip ? WearPoints.HipAnchor(slot) : WearPoints.Anchor(slot);
        Vector3 normal = Normal(slot, hip);
        // The ring's Z follows the outward normal and its Y follows UpOf, which BarAxis shares.
        rot = Quaternion.LookRotation(normal, UpOf(normal));
    }

    /// <summary>Keeps a slot's ring visible for a moment after the strap has left,
    /// so it fades out rather than cutting dead.</summary>
    public static void Occupy(WearSlot slot, bool hip)
    {
        // Unscaled time, so the 0.8 s hold still runs while game time is slowed or paused.
        float until = Time.unscaledTime + 0.8f;
        if (hip) hipUntil[HipIndex(slot)] = until;
        else spotUntil[(int)slot] = until;
    }

    /// <summary>One tug. Called when a detach is actually triggered, so the ring
    /// swings once rather than dissolving straight out. It rides on top of the
    /// eased amount, so it can never push a ring negative or fight the fade
    /// that follows it.</summary>
    public static void Kick(WearSlot slot, bool hip)
    {
        View v = hip ? hipViews[HipIndex(slot)] : spotViews[(int)slot];
        // A slot whose view was never created has nothing to swing, so the kick is dropped.
        if (v != null) v.Kick = 1f;
    }

    /// <summary>So the ring takes on the gun's own colour before a strap exists,
    /// which is what turns "a grey dot" into "this is what it will look like".</summary>
    public static void SetFinish(int finish)
    {
        // Clamped so both the mesh key and Parts.Mount always get an index inside Finishes.
        finishHint = Mathf.Clamp(finish, 0, Finishes.Count - 1);
    }

    public static void Update(float dt, bool holding, Vector3 handPos, int skip = -1)
    {
        int mode = SlingSettings.MountMode.Value;
        if (!SlingSettings.Enabled.Value || mode == 0 || !BodyFrame.Valid || failed)
        {
            HideAll();
            return;
        }

        try
        {
            EnsureShared();
            Shading.BeginFrame();

            float now = Time.unscaledTime;

            // Which slot the hand is currently near, so that one can be lit.
            WearSlot near = WearSlot.LeftShoulder;
            // near means something only when hasNear is true. Its starting value only satisfies
            // the out parameter.
            bool hasNear = holding && WearPoints.TryNearest(handPos, SlingSettings.WearRadius.Value, out near, out _, skip);

            for (int s = 0; s < spotViews.Length; s++)
            {
                WearPoints.Spot spot = WearPoints.Spots[s];
                // While a gun is held every enabled slot shows, and a slot that
                // was just used stays up for a moment.
                bool want = now < spotUntil[s] || (spot.Enabled.Value && (mode == 2 || holding));
                Step(ref spotViews[s], "SlingMount" + s, spot.Slot, false,
                    want, hasNear && near == spot.Slot, dt);
            }
            for (int i = 0; i < hipViews.Length; i++)
            {
                WearSlot slot = i == 0 ? WearSlot.LeftShoulder : WearSlot.RightShoulder;
                // Hip rings never highlight and appear only during the 0.8 s hold after Occupy.
                Step(ref hipViews[i], "SlingMountHip" + i, slot, true,
                    now < hipUntil[i], false, dt);
            }
            // A clean pass resets the count, so only five failures in a row turn the mounts off.
            failures = 0;
        }
        catch (Exception ex)
        {
            HideAll();
            failures++;
            if (failures >= 5)
            {
                failed = true;
                MelonLogger.Warning($"[Sling] The body mounts failed {failures} times in a row ({ex.GetType().Name}: {ex.Message}); they stay off until the game is restarted.");
            }
        }
    }

    /// <summary>One ring that eases in when it is wanted and out when it is not.
    /// Size is driven rather than switched, so it grows a little when lit and
    /// wobbles for a moment after a kick.</summary>
    private static void Step(ref View v, string name, WearSlot slot,
        bool hip, bool want, bool lit, float dt)
    {
        if (v == null)
        {
            if (!want)
            {
                return;
            }
            v = CreateView(name);
            if (v == null)
            {
                return;
            }
        }

        // The rates are per second. Easing in takes about 0.14 s at 7/s and easing out about 0.22
        // s at 4.5/s. The highlight takes 0.125 s, and a kick of 1 dies away in about 0.45 s.
        v.Amount = Mathf.MoveTowards(v.Amount, want ? 1f : 0f, (want ? 7f : 4.5f) * dt);
        v.Highlight = Mathf.MoveTowards(v.Highlight, lit ? 1f : 0f, 8f * dt);
        v.Kick = Mathf.Max(0f, v.Kick - dt * 2.2f);

        // At or below 0.001 the ring counts as gone. Its object is deactivated but kept for reuse.
        if (v.Amount <= 0.001f)
        {
            if (v.Go.activeSelf)
            {
                v.Go.SetActive(false);
            }
            return;
        }
        if (!v.Go.activeSelf)
        {
            v.Go.SetActive(true);
        }
        if (v.BuiltKey != sharedKey)
        {
            v.Lit.Set(shared, v.Mesh);
            v.BuiltKey = sharedKey;
        }
        v.Lit.MinInterval = Governor.LowDetail ? 0.25f : 0.08f;

        Vector3 rp;
        Quaternion rr;
        Frame(slot, hip, out rp, out rr);
        // Sine at 40 rad/s is about 6.4 swings a second. At full kick it gives up to 9 degrees
        // about the bar axis, shrinking as Kick decays.
        float wobble = v.Kick * Mathf.Sin(Time.unscaledTime * 40f);
        rr = Quaternion.AngleAxis(9f * wobble, BarAxis(slot, hip)) * rr;
        // For example, Amount 1, Highlight 1 and Kick 0 give 1 * 1.22 * 1 = 1.22. EaseOutBack
        // overshoots, so while growing in the scale passes 1 before settling.
        float scale = EaseOutBack(v.Amount) * (1f + 0.22f * v.Highlight) * (1f + 0.08f * v.Kick);
        v.Go.transform.SetPositionAndRotation(rp, rr);
        // Keeps the scale from reaching zero.
        v.Go.transform.localScale = Vector3.one * Mathf.Max(0.001f, scale);
        v.Lit.Update(v.Go.transform);
    }

    private static float EaseOutBack(float x)
    {
        x = Mathf.Clamp01(x);
        float t = x - 1f;
        // Ease-out-back with overshoot 1.70158. It gives 0 at x = 0 and 1 at x = 1, and peaks at
        // about 1.1 near x = 0.58.
        return 1f + 2.70158f * t * t * t + 1.70158f * t * t;
    }

    private static View CreateView(string name)
    {
        // Without a material no view is made. Step returns and tries again on the next frame while
        // the ring is wanted.
        EnsureMaterial();
        if (material == null)
        {
            return null;
        }
        View v = new View();
        v.Mesh = new Mesh();
        v.Go = MeshObject.Create(name, v.Mesh, material, out MeshRenderer _);
        // Kept across level loads. Sweep skips it by its SlingMount name, so only DestroyAll
        // removes it.
        UnityEngine.Object.DontDestroyOnLoad(v.Go);
        v.Go.SetActive(false);
        return v;
    }

    private static void EnsureMaterial()
    {
        if (material != null)
        {
            return;
        }
        material = Visuals.NewMaterial(Visuals.VertexColors ? Color.white : new Color(0.55f, 0.56f, 0.58f));
        if (material != null)
        {
            // 3002 draws just after Unity's default transparent queue of 3000.
            material.renderQueue = 3002;
        }
    }

    /// <summary>All views share one source mesh, rebuilt from the clamped mount
    /// style and finish when those change.</summary>
    private static void EnsureShared()
    {
        int mount = Mathf.Clamp(SlingSettings.MountStyle.Value, 0, StyleNames.Length - 1);
        // Packs style, finish and wear as style*1000 + finish*10 + wear, so style 2, finish 5 and
        // wear 3 give 2053. Keys stay distinct while the finish index is under 100, because wear
        // is clamped to 0..3.
        int key = mount * 1000 + finishHint * 10 + Mathf.Clamp(Finishes.Wear, 0, 3);
        if (key == sharedKey && shared != null)
        {
            return;
        }
        shared = Parts.Mount(mount, finishHint);
        sharedKey = key;
        if (!Visuals.VertexColors && material != null)
        {
            // Fallback for hosts that don't use vertex colours: tint the whole
            // material toward the active surface instead.
            Finishes.Get(finishHint, out Surf surface, out _);
            material.color = surface.Base;
        }
    }

    private static void HideAll()
    {
        for (int s = 0; s < spotViews.Length; s++) HideView(spotViews[s]);
        for (int i = 0; i < hipViews.Length; i++) HideView(hipViews[i]);
    }

    private static void HideView(View v)
    {
        if (v == null)
        {
            return;
        }
        // Reset so a view shown again eases in from zero. Kick is left as it is.
        v.Amount = 0f;
        v.Highlight = 0f;
        if (v.Go != null && v.Go.activeSelf)
        {
            v.Go.SetActive(false);
        }
    }

    /// <summary>Tears down every view, the material and the shared mesh.</summary>
    public static void DestroyAll()
    {
        for (int s = 0; s < spotViews.Length; s++) DestroyView(ref spotViews[s]);
        for (int i = 0; i < hipViews.Length; i++) DestroyView(ref hipViews[i]);
        if (material != null)
        {
            UnityEngine.Object.Destroy(material);
        }
        material = null;
        // The null mesh and a key of -1 together force a rebuild on the next EnsureShared.
        shared = null;
        sharedKey = -1;
    }

    private static void DestroyView(ref View v)
    {
        if (v == null)
        {
            return;
        }
        if (v.Go != null)
        {
            UnityEngine.Object.Destroy(v.Go);
        }
        if (v.Mesh != null)
        {
            UnityEngine.Object.Destroy(v.Mesh);
        }
        // Passed by ref so the array slot itself becomes null and Step creates a fresh view.
        v = null;
    }
}
