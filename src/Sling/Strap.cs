/*
 * Simulates a gun sling as a chain of verlet points running between two swivels that are stored in
 * the gun's local space. FixedStep pins the two ends, any held points and any worn pins, moves the
 * free points, keeps the segment lengths through SolveSpan, runs the collision passes and then
 * pulls the gun with a spring and damper. Render copies the points into renderPts and uses them to
 * drive the model or LineRenderer, the clips, the sounds, breakaway, the body shadow and dirt.
 * Wear, WearSecond, UnwearSecond and Unwear set the pin indices and the clip animation state that
 * FixedStep and UpdateClips read on later steps. AutoSwivels and UndersideAnchor are static
 * helpers that guess swivel positions from a gun's meshes and colliders.
 */
namespace SlingMod;

using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

// One strap between two swivels on a gun, simulated as a chain of verlet
// points. It can be worn on a body spot, pulls on the gun when stretched and
// is drawn as a model or as a plain line (model kind 1).
internal sealed partial class Strap
{
    /// <summary>
    /// Shared by every strap. The constructor hands out the current value and then increments it,
    /// so ids are byte-sized and allow at most 256 distinct values.
    /// </summary>
    private static byte nextNetId;

    /// <summary>
    /// The gun's rigidbody. FixedStep, Render and ApplyDraw return early when it is null, and Alive
    /// reports the same check.
    /// </summary>
    public readonly Rigidbody Body;
    /// <summary>
    /// Fixed for the life of the strap, because every per-point array is sized by it in the
    /// constructor. Index 0 and N-1 are the swivel ends, and only 1..N-2 can be held or worn.
    /// </summary>
    public readonly int N;            // points along the strap
    /// <summary>
    /// Used in log and notification text and as the key under which GunMemory stores this gun's
    /// dirt.
    /// </summary>
    public readonly string Key;       // mod settings key for this gun
    // The two swivels, local to the gun.
    public readonly Vector3 LocalA;
    public readonly Vector3 LocalB;
    /// <summary>
    /// A unit sideways axis in gun space, computed once in the constructor. Render turns it into
    /// world space and hands it to the model as the strap's flat direction.
    /// </summary>
    public readonly Vector3 LateralLocal;

    // While set, the strap does not pull on the gun.
    public bool SuppressPull;
    /// <summary>
    /// While set, Pull applies no force and UpdateDirt adds no dirt.
    /// </summary>
    public bool Fitting;
    public readonly byte NetId;
    // Where the strap is worn on the body.
    public bool Worn;
    /// <summary>
    /// Also indexes WearPoints.Spots through (int)Slot in RestLength, so it must be a valid spot
    /// even though it is only read while worn.
    /// </summary>
    public WearSlot Slot;
    /// <summary>
    /// Only true for a shoulder slot. Its second pin sits at that slot's hip and is never on Slot2.
    /// </summary>
    public bool Cross;
    /// <summary>
    /// Set by WearSecond when the second pin goes on Slot2. UnwearSecond and Unwear clear it.
    /// </summary>
    public bool Second;
    public WearSlot Slot2;
    /// <summary>
    /// Point indices held by the two pins, with -1 meaning no pin. Wear and WearSecond clamp them
    /// to 1..N-2 so that a swivel end is never worn.
    /// </summary>
    public int WearIdx0, WearIdx1;

    // How worn the strap is: 0 new, 1 filthy. It builds while the strap is
    // worn and with each shot, is washed off by Clean, and is remembered per
    // gun. It only changes how the strap is drawn.
    public float Dirt { get; private set; }

    /// <summary>
    /// The dirt value last written to GunMemory. NoteDirt writes again once dirt has risen 0.04
    /// past it, and FlushDirt writes any change of at least 0.005.
    /// </summary>
    private float dirtSaved;
    /// <summary>
    /// The highest DirtLevel already announced, so that each level rise sends exactly one
    /// notification.
    /// </summary>
    private int dirtLevelShown;

    // Per pin (0 first, 1 second): how far its clip has moved in, whether it
    // has latched, and which hand put it on.
    private readonly float[] pinT;
    /// <summary>
    /// False from the moment a clip starts until pinT reaches 0.88 in FixedStep, where OnLatched
    /// fires once and the flag is set.
    /// </summary>
    private readonly bool[] pinLatched;
    private readonly bool[] pinRight;
    /// <summary>
    /// The distance below the mount's ring point at which WearPin holds the strap, along clipDir.
    /// UpdateClips sets it each frame from the fitting, and 0.03 is used until then.
    /// </summary>
    private float clipLength;
    private int clipFit;
    /// <summary>
    /// The world position a point had when its pin began; WearPin eases from here to the mount.
    /// </summary>
    private readonly Vector3[] wearFrom;
    /// <summary>
    /// A unit direction from the ring point toward where the strap hangs. UpdateClipDir turns it
    /// slowly, and WearPin and the clip model both use it.
    /// </summary>
    private readonly Vector3[] clipDir;
    /// <summary>
    /// Created on first need in UpdateClips and released in Destroy.
    /// </summary>
    private readonly StrapClip[] clips;
    /// <summary>
    /// Whether the clip was shown in the last Render. Unwear and UnwearSecond only start a fade-out
    /// for a clip that was visible.
    /// </summary>
    private readonly bool[] clipVisible;
    // A clip just taken off stays shown on the line for a moment while it
    // fades.
    private readonly int[] unclipIdx;
    /// <summary>
    /// Runs from 1 down to 0 over 0.4 s in UpdateClips and also serves as the fading clip's alpha.
    /// </summary>
    private readonly float[] unclipT;
    private readonly Vector3[] unclipDir;
    private readonly Vector3[] unclipAxis;
    /// <summary>
    /// Per hand, the point index being held or -1. FixedStep pins that point to HandPos when it is
    /// in 1..N-2. The order is the same as the palms in SetPalms: 0 left, 1 right.
    /// </summary>
    public readonly int[] HandIdx;
    public readonly Vector3[] HandPos;
    /// <summary>
    /// Free points closer than this to an active palm are pushed out to exactly this distance.
    /// </summary>
    private const float HandRadius = 0.065f;
    // Palm positions the strap is pushed away from.
    private readonly Vector3[] palm;
    /// <summary>
    /// Per hand, whether that palm pushes the strap at all; SetPalms sets it.
    /// </summary>
    private readonly bool[] palmOn;

    // A look made just for this strap. When there is one it is used instead
    // of the mod set look; otherwise the strap follows the mod set look live.
    public bool HasOwnStyle;
    /// <summary>
    /// Used by ResolveLook only while HasOwnStyle is set and this is not null.
    /// </summary>
    public Look OwnLook;
    /// <summary>
    /// For a strap without its own look this returns the shared globalLook object, which is
    /// refilled from the settings on each call, so its contents change under a caller that keeps
    /// it.
    /// </summary>
    public Look CurrentLook() => ResolveLook();
    /// <summary>
    /// Multiplies StrapLength in RestLength. The constructor sets it to 1, or to SmartFactor when
    /// SmartLength is on.
    /// </summary>
    public float LengthFactor;// set when made, can change later

    // The gun's own colour, used for the strap when the global look is set
    // to match the gun.
    public bool HasGunColor;
    /// <summary>
    /// Starts gray and is overwritten through TryGunColor's out parameter.
    /// </summary>
    public Color GunColor;

    // The points and where it is simulated.
    private readonly Vector3[] p;     // current positions
    /// <summary>
    /// A free point's velocity is p minus prev, so setting prev equal to p wherever a point is
    /// placed by hand removes its velocity.
    /// </summary>
    private readonly Vector3[] prev;  // last positions (for the verlet step)
    /// <summary>
    /// Where each pinned point is put this step. pinned and pinTarget are rebuilt at the start of
    /// every FixedStep.
    /// </summary>
    private readonly Vector3[] pinTarget;
    /// <summary>
    /// The previous step's target for each inner point, used to work out pinVel.
    /// </summary>
    private readonly Vector3[] lastTarget;
    /// <summary>
    /// The velocity of each pinned inner point, taken from how far its target moved over dt and
    /// capped at 10 m/s. It is zero on the first step a point is pinned. Pull subtracts it so that
    /// damping works on the relative speed.
    /// </summary>
    private readonly Vector3[] pinVel;
    private readonly bool[] pinned;
    /// <summary>
    /// Whether a point was pinned last step. It keeps a pin's first step from producing a velocity
    /// out of a jump in its target.
    /// </summary>
    private readonly bool[] wasPinned;

    // Resamples the drawn line into evenly spaced points.
    public bool Resample(Vector3[] dst)
    {
        // Works on renderPts, so it reflects the positions from the last Render and not the
        // current physics points.
        int m = dst.Length;
        if (N < 2 || m < 2)
            return false;
        // Allocated on first use and then reused, so repeated calls create no garbage.
        if (netLength == null)
            netLength = new float[N];
        // netLength[i] is the arc length along the drawn line from point 0 to point i.
        netLength[0] = 0f;
        for (int i = 1; i < N; i++)
            netLength[i] = netLength[i - 1] + Vector3.Distance(renderPts[i - 1], renderPts[i]);
        float total = netLength[N - 1];
        // Written as a negation so that a NaN total also fails. A line shorter than 5 cm is
        // refused.
        if (!(total > 0.05f) || float.IsInfinity(total))
            return false;
        // h only moves forward because t grows with j. For example, with cumulative lengths 0,
        // 0.3, 0.5 and m = 3, t is 0, 0.25 and 0.5: j = 1 stays on segment 1 with u = 0.833, and j
        // = 2 moves h to 2 and lands exactly on the last point.
        int h = 1;
        for (int j = 0; j < m; j++)
        {
            float t = total * j / (m - 1);
            while (h < N - 1 && netLength[h] < t)
                h++;
            float a = netLength[h - 1];
            float b = netLength[h];
            // A zero-length segment gives u = 0, which avoids dividing by zero.
            float u = b > a ? Mathf.Clamp01((t - a) / (b - a)) : 0f;
            dst[j] = Vector3.Lerp(renderPts[h - 1], renderPts[h], u);
        }
        return true;
    }
    private float[] netLength;

    /// <summary>
    /// Filled in Render, with the ends taken from the gun's current transform and the inner points
    /// from p. Resample, the model, the clips and the body shadow all read it.
    /// </summary>
    private readonly Vector3[] renderPts;

    /// <summary>
    /// Starts at -1 so that nothing matches it. Render rebuilds the visual whenever the resolved
    /// kind differs from this.
    /// </summary>
    private int modelKind = -1;
    /// <summary>
    /// Only FallBackToLine sets this and nothing here clears it, so once a model fails the strap
    /// stays a line.
    /// </summary>
    private bool forceLine;
    /// <summary>
    /// Makes sure a model failure is logged once per strap.
    /// </summary>
    private bool modelErrorLogged;

    /// <summary>
    /// One Look per strap that CurrentGlobalLook refills from the global settings on each use.
    /// </summary>
    private readonly Look globalLook;
    private StrapModel model;
    private GameObject go;
    /// <summary>
    /// Only exists for the plain line kind; a model strap draws through model instead.
    /// </summary>
    private LineRenderer line;
    /// <summary>
    /// Created per strap in CreateVisual and destroyed together with the line in DestroyVisual.
    /// </summary>
    private Material material;
    /// <summary>
    /// Starts at -1 so that the line's first Render always assigns a texture. After that it is
    /// reassigned only when the index or Textures.Version changes.
    /// </summary>
    private int appliedTexture = -1;
    private int appliedVersion = -1;
    /// <summary>
    /// Hysteresis state for UpdateClank. It is set when stretch goes above 1.08 and cleared only
    /// below 1.02, so jitter around one threshold does not clank repeatedly.
    /// </summary>
    private bool taut;
    /// <summary>
    /// The earliest time of the next clank; the constructor pushes it 1.5 s out so that a freshly
    /// made strap stays quiet.
    /// </summary>
    private float nextClank;
    private float nextBuzz;
    /// <summary>
    /// How long, in seconds, the stretch has stayed above the breakaway limit without a break.
    /// </summary>
    private float breakTimer;

    // Keeps the strap from passing through the gun's own colliders.
    private const int MaxItemColliders = 24;
    private const float ItemRadius = 0.008f;// the strap is kept this far off what it brushes
    private const float ItemMargin = 0.08f; // look at a thing within this box round the strap

    /// <summary>
    /// Refilled by ScanItemColliders at most every 1.5 s.
    /// </summary>
    private readonly Collider[] itemCols;
    /// <summary>
    /// World-space bounding-box corners for each scanned collider, refreshed every step. Near tests
    /// against these boxes before any raycast.
    /// </summary>
    private readonly Vector3[] itemLo, itemHi;
    /// <summary>
    /// The gun's right, up and forward axes in world space, each followed by its negation.
    /// InsideExit reads them in pairs, index axis*2 and axis*2+1.
    /// </summary>
    private readonly Vector3[] itemDirs;
    private readonly Vector3[] localPrev;   // last point positions, gun space
    private int itemCount;
    /// <summary>
    /// Starts at 0, so the first item collision step scans at once.
    /// </summary>
    private float nextItemScan;
    /// <summary>
    /// Cleared by ResetRope and whenever item collision is off, so that the next sweep starts from
    /// prev and not from stale gun-space positions.
    /// </summary>
    private bool hasLocalPrev;
    /// <summary>
    /// Set when the item pass throws; after that CollideItem returns immediately for the life of
    /// this strap.
    /// </summary>
    private bool itemFailed;
    private BodyShadow shadow;
    /// <summary>
    /// Once set, UpdateBodyShadow never tries to build the shadow again.
    /// </summary>
    private bool shadowFailed;
    /// <summary>
    /// Material sounds stay silent until 2 s after construction.
    /// </summary>
    private float soundReady;

    // Collision settings and filters, read each fixed step.
    private bool hitWorld;
    /// <summary>
    /// Copied from the settings in FixedStep before CollideWorld, because Counts reads these fields
    /// and not the settings.
    /// </summary>
    private bool hitProps;
    /// <summary>
    /// The root of the player's head transform. Colliders under it are ignored, so the strap does
    /// not catch on the player's own rig.
    /// </summary>
    private Transform rigRoot;
    /// <summary>
    /// The world swivel positions for this step. Counts ignores any prop whose bounds contain
    /// either of them.
    /// </summary>
    private Vector3 swivelA, swivelB;

    // The strap's pull is tuned for this mass; a heavier gun is accelerated
    // less and a lighter one more, within a band.
    private const float ReferenceMass = 2.5f;

    /// <summary>
    /// Set by DrawToward and read by ApplyDraw in the fixed steps that follow.
    /// </summary>
    private Vector3 drawTarget;
    /// <summary>
    /// Starts far in the past, so ApplyDraw does nothing until DrawToward is first called.
    /// </summary>
    private int drawFrame = -100;

    /// <summary>
    /// The colour the strap blends toward as it stretches, when TensionColor is on.
    /// </summary>
    private static readonly Color TenseColor = new Color(0.85f, 0.2f, 0.15f);

    private float WeightFactor() // check if sling weight is enabled, if it is apply the following weight logic
    {
        // Example with WeightFeel 1: a 5 kg gun gives a ratio of 2 and a factor of 2, so it is
        // pulled half as hard. A 0.5 kg gun gives 0.2, which the outer clamp raises to 0.7.
        float f = SlingSettings.WeightFeel.Value;
        if (f <= 0.001f || Body == null)
            return 1f;
        return Mathf.Clamp(Mathf.Pow(Mathf.Clamp(Body.mass / ReferenceMass, 0.2f, 6f), f), 0.7f, 3.5f);
    }

    // Put the strap back between its two swivels with a gentle sag.
    public int RopeResets;
    /// <summary>
    /// Lays the points on the same curve as the constructor, sagging 0.18 m at the middle. It also
    /// clears prev, pinVel, lastTarget and wasPinned, so the jump produces no velocity on the next
    /// step.
    /// </summary>
    private void ResetRope(Vector3 a, Vector3 b)
    {
        RopeResets++;
        for (int i = 0; i < N; i++)
        {
            float f = i / (float)(N - 1);
            Vector3 q = Vector3.Lerp(a, b, f) + Vector3.down * (0.18f * Mathf.Sin(Mathf.PI * f));
            p[i] = q;
            prev[i] = q;
            pinVel[i] = Vector3.zero;
            lastTarget[i] = q;
            wasPinned[i] = false;
        }
        // Without this the item sweep would run from gun-space positions taken before the reset.
        hasLocalPrev = false;
        if (RopeResets <= 3)
            MelonLogger.Warning("[Sling] The strap on '" + Key + "' was put back between its ends (the gun or the player was moved far away, or a position was not a number).");
    }

    /// <summary>
    /// Clamps the index, so out-of-range requests return an end point.
    /// </summary>
    public Vector3 PointPos(int idx) => p[Mathf.Clamp(idx, 0, N - 1)];

    // The inner point closest to pos within maxDist, or -1.
    public int NearestPoint(Vector3 pos, float maxDist, int skipIdx, out float dist)
    {
        // Only inner points 1..N-2 are considered, so a swivel end is never returned. On a miss
        // dist comes back as maxDist and the result is -1.
        int best = -1;
        float bestSq = maxDist * maxDist;
        for (int i = 1; i < N - 1; i++)
        {
            if (i == skipIdx)
                continue;
            float d = (p[i] - pos).sqrMagnitude;
            // The comparison is strict, so of two equally near points the later index wins.
            if (d > bestSq)
                continue;
            bestSq = d;
            best = i;
        }
        dist = Mathf.Sqrt(bestSq);
        return best;
    }

    // Wear the strap on a body spot, pinned where the hand holds it; a cross
    // strap also pins a second point at the hip.
    public void Wear(WearSlot slot, int heldIdx, bool cross, bool rightHand)
    {
        Worn = true;
        Slot = slot;
        Second = false;
        // Clamping keeps the pin off the swivel ends whatever index the hand reports.
        WearIdx0 = Mathf.Clamp(heldIdx, 1, N - 2);
        Cross = cross && WearPoints.IsShoulder(slot);
        WearIdx1 = -1;
        if (Cross)
        {
            // The hip pin sits about a third of the strap away, toward the middle. For example,
            // with N = 12 the offset is 4: holding point 3 gives 7, and holding point 8 gives 4.
            int off = Mathf.Max(2, N / 3);
            int i1 = WearIdx0 < N / 2 ? WearIdx0 + off : WearIdx0 - off;
            WearIdx1 = Mathf.Clamp(i1, 1, N - 2);
            // If clamping put both pins on one point, the hip pin is dropped and the strap is worn
            // as a single pin.
            if (WearIdx1 == WearIdx0)
            {
                WearIdx1 = -1;
                Cross = false;
            }
        }
        // OnLatched sends its haptic pulse to the hand stored here.
        pinRight[0] = rightHand;
        // The first pin latches as its clip arrives; the hip pin counts as
        // latched already.
        pinRight[1] = rightHand;
        pinLatched[0] = false;
        pinLatched[1] = true;
        // The current positions become the start of the clip animation in WearPin.
        wearFrom[0] = p[WearIdx0];
        wearFrom[1] = WearIdx1 >= 0 ? p[WearIdx1] : p[WearIdx0];
        clipDir[0] = Vector3.down;
        clipDir[1] = Vector3.down;
        unclipT[0] = 0f;
        unclipT[1] = 0f;
        // With the animation off, pins jump straight to their mount. pinLatched[0] is still false,
        // so FixedStep latches it on the next step and OnLatched still plays.
        float start = SlingSettings.HookAnimation.Value ? 0f : 1f;
        pinT[0] = start;
        pinT[1] = start;
    }

    // Pin the strap a second time, on another spot.
    public bool WearSecond(WearSlot slot, int heldIdx, bool rightHand, out string why)
    {
        // Refused when there is no worn strap or when a second pin (hip or Second) already exists,
        // when the same slot is chosen, or when the grip is within 3 points of the first pin.
        why = "";
        if (!Worn || HasPin1)
        {
            why = "The strap is not worn on one spot only.";
            return false;
        }
        if (slot == Slot)
        {
            why = "That is the spot the strap already hangs on.";
            return false;
        }
        int idx = Mathf.Clamp(heldIdx, 1, N - 2);
        if (Math.Abs(idx - WearIdx0) < 3)
        {
            why = "Take hold of the strap farther from the first clip.";
            return false;
        }
        // Second is set before RestLength is read, so the check uses the longer length a doubly
        // pinned strap gets under AutoFitLength. It is cleared again on refusal.
        Second = true;
        Slot2 = slot;
        // The strap between the two pins must reach from one spot to the
        // other.
        float gripDist = Math.Abs(idx - WearIdx0) * RestLength() / (N - 1);
        float apart = Vector3.Distance(WearPoints.Anchor(Slot), WearPoints.Anchor(slot));
        if (apart > gripDist * 1.1f)
        {
            Second = false;
            why = "Too far apart for this strap: pick a closer spot or make the strap longer.";
            return false;
        }
        WearIdx1 = idx;
        pinRight[1] = rightHand;
        // The new pin animates in and latches like the first pin did.
        pinLatched[1] = false;
        wearFrom[1] = p[idx];
        clipDir[1] = Vector3.down;
        unclipT[1] = 0f;
        pinT[1] = SlingSettings.HookAnimation.Value ? 0f : 1f;
        return true;
    }

    // Take the second pin off; its clip fades out on the line where it was.
    public void UnwearSecond()
    {
        if (!Second)
            return;
        // A fade is only started when the clip was actually drawn on an active mount with
        // animation on; otherwise the clip simply disappears in UpdateClips.
        if (Mounts.Active && SlingSettings.HookAnimation.Value && WearIdx1 >= 1 && clipVisible[1]
            && BodyFrame.Valid)
        {
            unclipIdx[1] = WearIdx1;
            unclipT[1] = 1f;
            unclipDir[1] = clipDir[1];
            unclipAxis[1] = Mounts.BarAxis(Slot2, false);
        }
        Second = false;
        WearIdx1 = -1;
        // Marking the pin as finished and latched keeps FixedStep from animating it and lets
        // UpdateBreakaway's pinT check pass.
        pinT[1] = 1f;
        pinLatched[1] = true;
    }

    // Which of the two pins (0 first, 1 second) is on which mount.
    private WearSlot PinSlot(int w) => w == 1 && Second ? Slot2 : Slot;
    /// <summary>
    /// True only for a cross strap's second pin, which sits at the hip.
    /// </summary>
    private bool PinHip(int w) => w == 1 && Cross;

    // Where a pin sits: its spot's anchor, or the hip for a cross strap.
    public Vector3 PinAnchor(int w) => PinHip(w) ? WearPoints.HipAnchor(Slot) : WearPoints.Anchor(PinSlot(w));

    public bool TryGetPinPoint(int w, out Vector3 point)
    {
        // Returns false when not worn, when the index is outside 1..N-2, or when pin 1 is asked
        // for but does not exist. Otherwise it returns the current simulated position.
        point = Vector3.zero;
        int idx = w == 0 ? WearIdx0 : WearIdx1;
        if (!Worn || idx < 1 || idx > N - 2 || (w == 1 && !HasPin1))
            return false;
        point = p[idx];
        return true;
    }

    public void GetSwivels(out Vector3 a, out Vector3 b)
    {
        // Uses the gun's current transform, so the result can differ from the points used by the
        // last FixedStep.
        a = Body.transform.TransformPoint(LocalA);
        b = Body.transform.TransformPoint(LocalB);
    }

    // Whether this point is near one of the pins, and that pin's anchor.
    public bool TryGetWearPinNear(int idx, out Vector3 anchor)
        => PinNear(idx, out anchor) >= 0;

    // Which of the two pins (0 = on the first mount, 1 = on the second) this
    // length of the strap is in, and where it is, or -1 for neither.
    public int PinNear(int idx, out Vector3 anchor)
    {
        // A point counts as near when it is within 2 indices of a pin, so a pin at 5 covers 3..7.
        // Pin 0 is tested first, so it wins where both ranges overlap.
        anchor = Vector3.zero;
        if (!Worn || !BodyFrame.Valid)
            return -1;
        if (Math.Abs(idx - WearIdx0) <= 2)
        {
            anchor = PinAnchor(0);
            return 0;
        }
        if (HasPin1 && Math.Abs(idx - WearIdx1) <= 2)
        {
            anchor = PinAnchor(1);
            return 1;
        }
        return -1;
    }

    // 'Pull it off': let go of both pins, the strap hangs again.
    public void Unwear()
    {
        // Clips that were shown fade out on the line where they were.
        if (Mounts.Active && SlingSettings.HookAnimation.Value)
        {
            // Each pin that had a visible clip keeps its index, direction and bar axis, so
            // UpdateClips can fade it in place after the pin is gone.
            for (int w = 0; w < 2; w++)
            {
                int idx = w == 0 ? WearIdx0 : WearIdx1;
                if (idx >= 1 && clipVisible[w] && BodyFrame.Valid)
                {
                    unclipIdx[w] = idx;
                    unclipT[w] = 1f;
                    unclipDir[w] = clipDir[w];
                    unclipAxis[w] = Mounts.BarAxis(PinSlot(w), PinHip(w));
                }
            }
        }
        Worn = false;
        Cross = false;
        Second = false;
        WearIdx0 = -1;
        WearIdx1 = -1;
        // Setting both pins to finished and latched means a later Wear starts from a clean
        // animation state.
        pinT[0] = 1f;
        pinT[1] = 1f;
        pinLatched[0] = true;
        pinLatched[1] = true;
    }

    // A pin's clip went closed: let the player hear and feel it.
    private void OnLatched(int w)
    {
        WearSlot slot = PinSlot(w);
        bool hip = PinHip(w);
        // Sounds at the ring point when mounts are shown, otherwise at the spot's anchor.
        Feedback.Latch(Mounts.Active ? Mounts.RingPoint(slot, hip) : PinAnchor(w));
        Feedback.Pulse(pinRight[w], 0.7f);
        // Kick the mount; a cross strap also kicks the hip.
        Mounts.Kick(slot, hip);
        // A cross strap's hip pin starts latched and never fires OnLatched itself, so the hip
        // mount is kicked here when the first pin closes.
        if (w == 0 && Cross)
            Mounts.Kick(Slot, true);
    }

    private Vector3 WearPin(int which)
    {
        // With mounts active, the target is the ring point moved clipLength along clipDir, so the
        // strap hangs from the clip's pin and not from the ring itself.
        WearSlot slot = PinSlot(which);
        bool hip = PinHip(which);
        Vector3 target = PinAnchor(which);
        Vector3 raise = Vector3.zero;
        if (Mounts.Active)
        {
            raise = Mounts.Normal(slot, hip);
            target = Mounts.RingPoint(slot, hip) + clipDir[which] * clipLength;
        }
        float t = pinT[which];
        if (t >= 1f)
            return target;
        // Smoothstep easing, 3t² - 2t³. At t = 0.5, e is 0.5, the arc adds 0.04 m of lift and the
        // mount normal adds 0.0175 m, which fades to 0 as e reaches 1.
        float e = t * t * (3f - 2f * t);
        return Vector3.Lerp(wearFrom[which], target, e)
               + Vector3.up * (0.04f * Mathf.Sin(Mathf.PI * e))
               + raise * (0.035f * (1f - e));
    }

    // A one-line summary of the strap's state.
    public string Describe()
    {
        // Also notes when either clip is still animating in.
        string w = Worn
            ? WearPoints.NameOf(Slot) + (Cross ? " + hip" : "") + (Second ? " + " + WearPoints.NameOf(Slot2) : "")
              + (pinT[0] < 1f || pinT[1] < 1f ? " (clip on its way)" : "")
            : "not worn";
        // "painted" means the strap uses its own look rather than the global one.
        return Key + ": model " + StrapKinds.Names[StrapKinds.Clamp(modelKind)] + (forceLine ? " (fell back to a line)" : "")
             + ", " + w
             + ", length " + (RestLength() * 100f).ToString("0") + " cm (factor " + LengthFactor.ToString("0.00") + "), "
             + (HasOwnStyle ? "painted" : "global look")
             + ", solid parts of the gun " + (itemFailed ? "(failed, off)" : (SlingSettings.ItemCollision.Value ? itemCount.ToString() : "(setting off)"))
             + ", mass " + (Body != null ? Body.mass.ToString("0.0") : "?") + " kg (weight factor " + WeightFactor().ToString("0.00") + ")"
             + (RopeResets > 0 ? ", rope reset " + RopeResets + "x" : "")
             + ", dirt " + Dirt.ToString("0.00");
    }

    public Strap(Rigidbody body, Vector3 localA, Vector3 localB, string key)
    {
        // Each strap gets the next id, as described on nextNetId.
        NetId = nextNetId++;
        WearIdx0 = -1;
        WearIdx1 = -1;
        // Pins start finished and latched, so an unworn strap animates nothing.
        pinT = new float[] { 1f, 1f };
        pinLatched = new[] { true, true };
        pinRight = new bool[2];
        clipLength = 0.03f;
        // Kept until UpdateClips sets the fitting from the look.
        clipFit = 2;
        wearFrom = new Vector3[2];
        clipDir = new[] { Vector3.down, Vector3.down };
        clips = new StrapClip[2];
        clipVisible = new bool[2];
        unclipIdx = new[] { -1, -1 };
        unclipT = new float[2];
        unclipDir = new Vector3[2];
        unclipAxis = new Vector3[2];
        HandIdx = new int[] { -1, -1 };
        HandPos = new Vector3[2];
        palm = new Vector3[2];
        palmOn = new bool[2];
        LengthFactor = 1f;
        GunColor = Color.gray;
        globalLook = new Look();
        Body = body;
        Key = key;
        LocalA = localA;
        LocalB = localB;
        // Read only here, so changing Segments later does not resize an existing strap.
        N = Mathf.Clamp(SlingSettings.Segments.Value, 6, 32);
        p = new Vector3[N];
        prev = new Vector3[N];
        pinTarget = new Vector3[N];
        lastTarget = new Vector3[N];
        pinVel = new Vector3[N];
        pinned = new bool[N];
        wasPinned = new bool[N];
        renderPts = new Vector3[N];
        itemCols = new Collider[MaxItemColliders];
        itemLo = new Vector3[MaxItemColliders];
        itemHi = new Vector3[MaxItemColliders];
        itemDirs = new Vector3[6];
        localPrev = new Vector3[N];

        // The strap's sideways axis in gun space: across the line between
        // the swivels and the world's down direction.
        Vector3 lat = localB - localA;
        if (lat.sqrMagnitude < 1e-6f)
            lat = Vector3.forward;
        lat.Normalize();
        Vector3 worldDown = body.transform.InverseTransformDirection(Vector3.down);
        Vector3 d = Vector3.Cross(lat, worldDown);
        // When the swivel line is nearly vertical its cross product with down is short, so the
        // gun's own up axis is used instead, and gun-space right is the last resort.
        if (d.sqrMagnitude < 0.05f)
            d = Vector3.Cross(lat, Vector3.up);
        if (d.sqrMagnitude < 1e-4f)
            d = Vector3.right;
        LateralLocal = d.normalized;

        // Lay the points along the strap, sagging gently in the middle.
        Vector3 wa = body.transform.TransformPoint(localA);
        Vector3 wb = body.transform.TransformPoint(localB);
        for (int i = 0; i < N; i++)
        {
            float f = i / (float)(N - 1);
            Vector3 q = Vector3.Lerp(wa, wb, f) + Vector3.down * (0.18f * Mathf.Sin(Mathf.PI * f));
            p[i] = q;
            prev[i] = q;
        }

        // The gun's own colour is read once, here.
        HasGunColor = StrapStyle.TryGunColor(body, out GunColor);

        // Overrides the default factor of 1 when SmartLength is on.
        if (SlingSettings.SmartLength.Value)
            LengthFactor = SmartFactor(localA, localB);

        // Delays clanks and material sounds just after the strap appears.
        nextClank = Time.time + 1.5f;
        soundReady = Time.time + 2f;
        // Runs last because it reads the look, which depends on the gun colour fields set above.
        CreateVisual();
    }

    // A length factor from the distance between the swivels.
    public static float SmartFactor(Vector3 localA, Vector3 localB)
        => Mathf.Clamp(0.85f + 0.9f * Vector3.Distance(localA, localB), 0.9f, 1.3f);

    // The length the strap hangs at, in metres.
    public float RestLength()
    {
        // While worn it can be fitted to the spot and body size; a strap
        // pinned twice gets longer.
        float fit = 1f;
        if (Worn && SlingSettings.AutoFitLength.Value)
        {
            // For example, with StrapLength 1.0, a spot factor of 0.9, body size 1.0 and a cross
            // strap, fit is 1.35; with LengthFactor 1.1 the length is 1.485 m. The result never
            // drops below 0.25 m.
            fit = WearPoints.Spots[(int)Slot].LengthFactor * SlingSettings.BodySize.Value;
            if (Cross || Second)
                fit *= 1.5f;
        }
        return Mathf.Max(0.25f, SlingSettings.StrapLength.Value * fit * LengthFactor);
    }

    // Where the model's adjuster is, when it is shown.
    public bool TryGetAdjuster(out Vector3 point)
    {
        // Only available when a model is in use and reports its adjuster as shown.
        point = Vector3.zero;
        if (model == null || !model.AdjusterShown)
            return false;
        point = model.AdjusterPoint;
        return true;
    }

    // One physics step: pin the ends, the held points and the worn pins,
    // move the free points, keep the lengths, collide, then pull on the gun.
    public void FixedStep(float dt)
    {
        if (Body == null || dt <= 0f)
            return;
        // Capping dt keeps gravity and pin velocities from blowing up after a long frame hitch.
        if (dt > 0.05f)
            dt = 0.05f;
        // The segment length is read once per step, because RestLength changes when the wear state
        // changes.
        float seg = RestLength() / (N - 1);
        Vector3 a = Body.transform.TransformPoint(LocalA);
        Vector3 b = Body.transform.TransformPoint(LocalB);
        // Recovers from NaN positions or points left far behind after a teleport before anything
        // else uses p.
        if (!RopeSane(a, b))
            ResetRope(a, b);

        // Both ends are always pinned to the swivels, so every span solved below is bounded by
        // pinned points.
        Array.Clear(pinned, 0, N);
        pinned[0] = true;
        pinTarget[0] = a;
        pinned[N - 1] = true;
        pinTarget[N - 1] = b;
        // Held points are pinned before the worn pins, so a worn pin at the same index overwrites
        // the hand's target.
        for (int h = 0; h < 2; h++)
        {
            int idx = HandIdx[h];
            if (idx >= 1 && idx < N - 1)
            {
                pinned[idx] = true;
                pinTarget[idx] = HandPos[h];
            }
        }
        if (Worn && BodyFrame.Valid)
        {
            for (int w = 0; w < 2; w++)
            {
                // Each pin animation lasts 0.32 s, and the clip latches once 88% through, about
                // 0.28 s in.
                if (pinT[w] < 1f)
                    pinT[w] = Mathf.Min(1f, pinT[w] + dt / 0.32f);
                if (!pinLatched[w] && pinT[w] >= 0.88f)
                {
                    pinLatched[w] = true;
                    OnLatched(w);
                }
            }
            if (WearIdx0 >= 1 && WearIdx0 < N - 1)
            {
                pinned[WearIdx0] = true;
                pinTarget[WearIdx0] = WearPin(0);
            }
            if (HasPin1 && WearIdx1 >= 1 && WearIdx1 < N - 1)
            {
                pinned[WearIdx1] = true;
                pinTarget[WearIdx1] = WearPin(1);
            }
        }
        // On the first step a point is pinned its velocity is zero, so a sudden jump in target
        // never shows up as pull damping.
        for (int i = 1; i < N - 1; i++)
        {
            if (pinned[i] && wasPinned[i])
                pinVel[i] = Vector3.ClampMagnitude((pinTarget[i] - lastTarget[i]) / dt, 10f);
            else
                pinVel[i] = Vector3.zero;
            lastTarget[i] = pinTarget[i];
            wasPinned[i] = pinned[i];
        }

        Vector3 gravity = Physics.gravity;
        // Verlet integration that keeps 99% of the last step's motion. Pinned points are snapped
        // to their target with no velocity.
        for (int i = 0; i < N; i++)
        {
            if (pinned[i])
            {
                p[i] = pinTarget[i];
                prev[i] = p[i];
            }
            else
            {
                Vector3 vel = (p[i] - prev[i]) * 0.99f;
                prev[i] = p[i];
                p[i] = p[i] + vel + gravity * (dt * dt);
            }
        }

        // Solves each stretch between neighbouring pinned points. For example, with pins at 0, 4
        // and N-1 it solves spans 0–4 and 4–(N-1).
        int last = 0;
        for (int i = 1; i < N; i++)
        {
            if (pinned[i])
            {
                SolveSpan(last, i, seg);
                last = i;
            }
        }

        // Clip directions are updated after the lengths are solved, so they follow the settled
        // strap, and only once a pin has finished its animation.
        if (Worn && BodyFrame.Valid)
        {
            if (pinT[0] >= 1f)
                UpdateClipDir(0, dt);
            if (HasPin1 && pinT[1] >= 1f)
                UpdateClipDir(1, dt);
        }

        hitWorld = SlingSettings.WorldCollision.Value;
        hitProps = SlingSettings.PropCollision.Value && !Governor.NoProps;
        if (hitWorld || hitProps)
        {
            // Counts ignores props that contain these swivels, and rigRoot marks the player's own
            // rig.
            swivelA = a;
            swivelB = b;
            Transform head = BoneLib.Player.Head;
            rigRoot = head != null ? head.root : null;
            CollideWorld();
        }
        // The item pass runs last, so its corrections are the final move on the points before the
        // pull.
        if (Worn && SlingSettings.BodyCollision.Value)
            CollideBody();
        if (SlingSettings.HandCollision.Value && !Governor.NoProps)
            CollideHands();
        if (SlingSettings.ItemCollision.Value)
            CollideItem();
        else
            hasLocalPrev = false;

        // Finds the first and last pinned inner points. Each swivel is pulled only toward the pin
        // nearest to it along the strap.
        int first = -1;
        int lastPinned = -1;
        for (int i = 1; i < N - 1; i++)
        {
            if (pinned[i])
            {
                if (first < 0)
                    first = i;
                lastPinned = i;
            }
        }
        if (first >= 0)
        {
            // For example, with N = 12 and a single hand at 3, swivel a is pulled with 3 segments
            // of slack and swivel b with 8. With no inner pin, there is no pull at all.
            Pull(a, first, first, seg);
            Pull(b, lastPinned, N - 1 - lastPinned, seg);
        }
        // The draw force is applied on every fixed step while DrawToward is fresh.
        ApplyDraw();
    }

    private static bool Finite(Vector3 v)
    {
        // Summing the components lets one check catch NaN or infinity in any of them.
        float s = v.x + v.y + v.z;
        return !float.IsNaN(s) && !float.IsInfinity(s);
    }

    // False when a point is not a number or has drifted far from both ends.
    private bool RopeSane(Vector3 a, Vector3 b)
    {
        // Reports the rope as sane when a swivel is not finite, so no reset is built around
        // non-finite ends.
        if (!Finite(a) || !Finite(b))
            return true;
        // For example, a 1.2 m strap gives a 7.6 m reach. A point farther than that from both ends
        // triggers a reset.
        float reach = RestLength() * 3f + 4f;
        float reachSq = reach * reach;
        for (int i = 0; i < N; i++)
        {
            Vector3 q = p[i];
            if (!Finite(q))
                return false;
            if ((q - a).sqrMagnitude > reachSq && (q - b).sqrMagnitude > reachSq)
                return false;
        }
        return true;
    }

    // Stop each free point at the first solid thing on its way from where it
    // was last step, and keep it resting on floors.
    private void CollideWorld()
    {
        for (int i = 1; i < N - 1; i++)
        {
            if (pinned[i])
                continue;
            // Sweeps each point from last step's position, so a fast point cannot pass through
            // thin geometry.
            Vector3 from = prev[i];
            Vector3 to = p[i];
            Vector3 move = to - from;
            float dist = move.magnitude;
            RaycastHit hit;
            if (dist > 1e-5f && SolidHit(from, move / dist, dist + 0.01f, out hit))
            {
                // Places the point 1 cm off the surface. Moving prev 85% of the way to it leaves
                // only 15% of that gap as velocity.
                p[i] = hit.point + hit.normal * 0.01f;
                prev[i] = Vector3.Lerp(prev[i], p[i], 0.85f);
            }
            else if (SolidHit(to + Vector3.up * 0.05f, Vector3.down, 0.06f, out hit) && hit.normal.y > 0.5f)
            {
                float floor = hit.point.y + 0.01f;
                if (p[i].y < floor)
                {
                    p[i].y = floor;
                    prev[i] = Vector3.Lerp(prev[i], p[i], 0.85f);
                }
            }
        }
    }

    // Keep the strap outside an ellipse round the player's torso.
    private void CollideBody()
    {
        if (!BodyFrame.Valid)
            return;
        // Everything scales with body size, floored at 0.3. Heights are measured in world y below
        // BodyFrame.Origin, from -0.24 to -0.98 times size.
        float size = Mathf.Max(0.3f, SlingSettings.BodySize.Value);
        float radiusSide = 0.19f * size + 0.012f;
        float radiusFront = 0.115f * size + 0.012f;
        float top = -0.24f * size;
        float bottom = -0.98f * size;
        Vector3 origin = BodyFrame.Origin;
        Vector3 right = BodyFrame.Right;
        Vector3 forward = BodyFrame.Forward;
        for (int i = 1; i < N - 1; i++)
        {
            if (pinned[i])
                continue;
            Vector3 rel = p[i] - origin;
            if (rel.y > top || rel.y < bottom)
                continue;
            float x = Vector3.Dot(rel, right);
            float z = Vector3.Dot(rel, forward);
            // e is the squared normalized distance within the ellipse, so e < 1 means the point is
            // inside. Points at the very centre are skipped, because they give no direction to
            // push along.
            float e = x * x / (radiusSide * radiusSide) + z * z / (radiusFront * radiusFront);
            if (e >= 1f || e < 0.0001f)
                continue;
            // Scales x and z out to the ellipse edge. For example, at size 1 the side radius is
            // 0.202, so x = 0.1 gives e = 0.245, s = 2.02 and x becomes 0.202.
            float s = 1f / Mathf.Sqrt(e);
            Vector3 push = right * (x * s - x) + forward * (z * s - z);
            p[i] += push;
            // Moving prev along with the push and then 60% toward p keeps 40% of the point's
            // previous velocity.
            prev[i] = Vector3.Lerp(prev[i] + push, p[i], 0.6f);
        }
    }

    private void CollideItem()
    {
        if (itemFailed)
            return;
        // Any exception turns this pass off for the life of the strap and zeroes the collider
        // count.
        try
        {
            CollideItemInner();
        }
        catch (Exception e)
        {
            itemFailed = true;
            itemCount = 0;
            MelonLogger.Warning($"[Sling] The strap could not be laid on the gun ({e.GetType().Name}: {e.Message}); that stays off until the game is restarted.");
        }
    }

    // The gun's own solid colliders, up to the limit.
    private void ScanItemColliders()
    {
        // Keeps only enabled, non-trigger colliders that belong to this rigidbody, and stops at
        // MaxItemColliders.
        itemCount = 0;
        foreach (Collider col in Body.GetComponentsInChildren<Collider>())
        {
            if (col == null || !col.enabled || col.isTrigger || col.attachedRigidbody != Body)
                continue;
            itemCols[itemCount++] = col;
            if (itemCount >= MaxItemColliders)
                return;
        }
    }

    private void CollideItemInner()
    {
        Transform t = Body.transform;
        // The collider list is rescanned every 1.5 s to pick up attachments that were added or
        // removed.
        if (Time.time >= nextItemScan)
        {
            nextItemScan = Time.time + 1.5f;
            ScanItemColliders();
        }
        if (itemCount == 0)
        {
            // Positions are still recorded, so the next sweep has a valid start once colliders
            // appear.
            RememberLocal(t);
            return;
        }
        for (int k = 0; k < itemCount; k++)
        {
            Collider col = itemCols[k];
            if (col == null)
            {
                // A collider that no longer exists gets a box far away, so Near rejects it and it
                // is never raycast.
                itemLo[k] = new Vector3(1e7f, 1e7f, 1e7f);
                itemHi[k] = itemLo[k];
            }
            else
            {
                Bounds bounds = col.bounds;
                Vector3 center = bounds.center;
                Vector3 extents = bounds.extents;
                itemLo[k] = center - extents;
                itemHi[k] = center + extents;
            }
        }
        // The gun's axes are taken once per step for InsideExit.
        itemDirs[0] = t.right;
        itemDirs[1] = -itemDirs[0];
        itemDirs[2] = t.up;
        itemDirs[3] = -itemDirs[2];
        itemDirs[4] = t.forward;
        itemDirs[5] = -itemDirs[4];

        // Points: stop at the surface on the way from the last position, or
        // push out when inside.
        for (int i = 1; i < N - 1; i++)
        {
            if (pinned[i])
                continue;
            Vector3 pos = p[i];
            // Starting from last step's position carried along with the gun means a gun swinging
            // into the strap still sweeps into it, even when the strap itself hardly moved.
            Vector3 from = hasLocalPrev ? t.TransformPoint(localPrev[i]) : prev[i];
            Vector3 move = pos - from;
            float dist = move.magnitude;
            bool moved = false;
            for (int k = 0; k < itemCount; k++)
            {
                // A collider is only tested when its box, grown by ItemMargin, holds either end of
                // the move.
                if (!Near(pos, k, ItemMargin) && !Near(from, k, ItemMargin))
                    continue;
                Collider col = itemCols[k];
                RaycastHit hit;
                if (dist > 1e-5f && col.Raycast(new Ray(from, move / dist), out hit, dist + ItemRadius))
                {
                    pos = hit.point + hit.normal * ItemRadius;
                    moved = true;
                }
                else if (Near(pos, k, 0f) && InsideExit(col, pos, k, out Vector3 exit, out Vector3 normal))
                {
                    pos = exit + normal * ItemRadius;
                    moved = true;
                }
            }
            if (moved)
            {
                // The total correction for one point is capped at 0.15 m per step. prev is moved
                // 85% of the way to keep the bounce small.
                pos = p[i] + Vector3.ClampMagnitude(pos - p[i], 0.15f);
                p[i] = pos;
                prev[i] = Vector3.Lerp(prev[i], pos, 0.85f);
            }
        }

        // Segments: push a segment whose middle is inside out again.
        for (int i = 0; i < N - 1; i++)
        {
            int j = i + 1;
            // End points and pinned points are never moved by the segment pass.
            bool freeI = i >= 1 && !pinned[i];
            bool freeJ = j <= N - 2 && !pinned[j];
            if (!freeI && !freeJ)
                continue;
            for (int k = 0; k < itemCount; k++)
            {
                Vector3 mid = (p[i] + p[j]) * 0.5f;
                if (!Near(mid, k, 0f) || !InsideExit(itemCols[k], mid, k, out Vector3 exit, out Vector3 normal))
                    continue;
                // When only one end is free it takes a double push, so the segment's midpoint
                // still moves by the full push.
                Vector3 push = Vector3.ClampMagnitude(exit + normal * ItemRadius - mid, 0.15f);
                if (freeI && freeJ)
                {
                    p[i] += push;
                    p[j] += push;
                }
                else if (freeI)
                    p[i] += push * 2f;
                else
                    p[j] += push * 2f;
                if (freeI)
                    prev[i] = Vector3.Lerp(prev[i], p[i], 0.85f);
                if (freeJ)
                    prev[j] = Vector3.Lerp(prev[j], p[j], 0.85f);
            }
        }
        // Recorded after all the pushes, so the next step sweeps from where the points actually
        // ended up.
        RememberLocal(t);
    }

    // Put the points into the gun's own space, for next step's sweep.
    private void RememberLocal(Transform t)
    {
        for (int i = 0; i < N; i++)
            localPrev[i] = t.InverseTransformPoint(p[i]);
        hasLocalPrev = true;
    }

    private bool Near(Vector3 pos, int k, float margin)
    {
        // An axis-aligned box test in world space, grown by margin on every side.
        Vector3 lo = itemLo[k];
        Vector3 hi = itemHi[k];
        return pos.x >= lo.x - margin && pos.x <= hi.x + margin
            && pos.y >= lo.y - margin && pos.y <= hi.y + margin
            && pos.z >= lo.z - margin && pos.z <= hi.z + margin;
    }

    // If pos is inside the collider, the nearest way out along the gun's
    // axes.
    private bool InsideExit(Collider c, Vector3 pos, int k, out Vector3 point, out Vector3 normal)
    {
        point = pos;
        normal = Vector3.up;
        if (c == null)
            return false;
        // Rays start beyond the collider's box diagonal plus 5 cm, so every cast begins outside
        // it.
        float reach = (itemHi[k] - itemLo[k]).magnitude + 0.05f;
        float best = float.MaxValue;
        for (int axis = 0; axis < 3; axis++)
        {
            Vector3 dirPos = itemDirs[axis * 2];
            Vector3 dirNeg = itemDirs[axis * 2 + 1];
            // Collider.Raycast only tests this one collider. If any of the six casts back toward
            // pos misses, pos is treated as outside.
            if (!c.Raycast(new Ray(pos + dirPos * reach, dirNeg), out RaycastHit hitPos, reach))
                return false;
            if (!c.Raycast(new Ray(pos + dirNeg * reach, dirPos), out RaycastHit hitNeg, reach))
                return false;
            // reach minus the hit distance is how far the surface lies from pos along that axis.
            // The smallest of the six is chosen as the way out. For example, reach 0.3 and a hit
            // at 0.25 give an exit 0.05 away.
            float depthPos = reach - hitPos.distance;
            float depthNeg = reach - hitNeg.distance;
            if (depthPos < best)
            {
                best = depthPos;
                point = hitPos.point;
                normal = hitPos.normal;
            }
            if (depthNeg < best)
            {
                best = depthNeg;
                point = hitNeg.point;
                normal = hitNeg.normal;
            }
        }
        return true;
    }

    // Push the strap away from the palms, except right round the held point.
    private void CollideHands()
    {
        for (int h = 0; h < 2; h++)
        {
            if (!palmOn[h])
                continue;
            Vector3 palmPos = palm[h];
            // Points within one index of the held point are skipped, so the hand does not push
            // away the strap it is holding.
            int held = HandIdx[h];
            for (int i = 1; i < N - 1; i++)
            {
                if (pinned[i])
                    continue;
                if (held >= 1 && Math.Abs(i - held) <= 1)
                    continue;
                Vector3 off = p[i] - palmPos;
                float sq = off.sqrMagnitude;
                if (sq >= HandRadius * HandRadius)
                    continue;
                float d = Mathf.Sqrt(sq);
                // Pushes the point out radially to HandRadius, or straight up when it sits exactly
                // on the palm. Velocity keeps 40%, as in CollideBody.
                Vector3 push = (d > 0.0001f ? off / d : Vector3.up) * (HandRadius - d);
                p[i] += push;
                prev[i] = Vector3.Lerp(prev[i] + push, p[i], 0.6f);
            }
        }
    }

    public void SetPalms(bool leftOn, Vector3 left, bool rightOn, Vector3 right)
    {
        // Index 0 is the left hand and 1 is the right, matching HandIdx.
        palmOn[0] = leftOn;
        palm[0] = left;
        palmOn[1] = rightOn;
        palm[1] = right;
    }

    // Whether the strap collides with this collider.
    private bool Counts(Collider c)
    {
        // A collider without a rigidbody is static world geometry and only counts when world
        // collision is on.
        Rigidbody rb = c.attachedRigidbody;
        if (rb == null)
            return hitWorld;
        if (!hitProps || rb == Body)
            return false;
        Transform t = c.transform;
        // Parts of the gun are skipped here; the item pass handles them.
        if (t.IsChildOf(Body.transform))
            return false;
        if (rigRoot != null && t.IsChildOf(rigRoot))
            return false;
        // Ignores any prop whose bounds contain either swivel, so an object wrapped around the gun
        // does not trap the strap.
        Bounds bounds = c.bounds;
        return !bounds.Contains(swivelA) && !bounds.Contains(swivelB);
    }

    // A raycast that skips colliders the strap ignores, up to four times.
    private bool SolidHit(Vector3 origin, Vector3 dir, float maxDist, out RaycastHit result)
    {
        // Casts against all layers and ignores triggers. Each collider that does not count is
        // stepped past by 2 mm, and at most four hits are tried within maxDist.
        result = default(RaycastHit);
        float travelled = 0f;
        for (int i = 0; i < 4; i++)
        {
            if (!Physics.Raycast(origin, dir, out RaycastHit hit, maxDist - travelled, -1, QueryTriggerInteraction.Ignore))
                return false;
            Collider col = hit.collider;
            if (col != null && Counts(col))
            {
                result = hit;
                return true;
            }
            float step = hit.distance + 0.002f;
            travelled += step;
            origin += dir * step;
            if (travelled >= maxDist)
                return false;
        }
        return false;
    }

    // Keep the points between two pinned points no farther apart than a
    // segment; a span pulled tight is laid straight.
    private void SolveSpan(int from, int to, float segLen)
    {
        // Adjacent pinned points leave no inner point to solve.
        int count = to - from;
        if (count <= 1)
            return;
        float span = Vector3.Distance(p[from], p[to]);
        float rest = count * segLen;
        // When the span is taut or overstretched, the inner points are laid evenly on the straight
        // line with no velocity. Pull then handles the stretch.
        if (span >= rest)
        {
            for (int i = 1; i < count; i++)
            {
                p[from + i] = Vector3.Lerp(p[from], p[to], i / (float)count);
                prev[from + i] = p[from + i];
            }
            return;
        }
        // Twelve passes that only shorten segments that are too long, so the strap resists
        // stretching but not bunching.
        for (int iter = 0; iter < 12; iter++)
        {
            for (int i = from; i < to; i++)
            {
                int j = i + 1;
                Vector3 delta = p[j] - p[i];
                float len = delta.magnitude;
                if (len <= segLen || len < 1e-6f)
                    continue;
                Vector3 corr = delta * ((len - segLen) / len);
                // A pinned end takes none of the correction and its neighbour takes all of it,
                // while two inner points share it evenly.
                float wi = i == from ? 0f : j == to ? 1f : 0.5f;
                float wj = j == to ? 0f : i == from ? 1f : 0.5f;
                p[i] += corr * wi;
                p[j] -= corr * wj;
            }
        }
    }

    // Pull the gun at a swivel toward the nearest pinned point when the
    // strap between them is stretched, spring and damper.
    private void Pull(Vector3 swivel, int pinIdx, int restSegments, float segLen)
    {
        // Nothing is pulled while pull is suppressed or the strap is being fitted.
        if (SuppressPull || Fitting)
            return;
        Vector3 delta = pinTarget[pinIdx] - swivel;
        float dist = delta.magnitude;
        float rest = restSegments * segLen;
        // No force is applied while the strap between swivel and pin is slack.
        if (dist <= rest || dist < 1e-4f)
            return;
        Vector3 dir = delta / dist;
        float stretch = dist - rest;
        // v is how fast the swivel moves toward the pin relative to the pin's own motion. Moving
        // away gives a negative v and more pull.
        float v = Vector3.Dot(Body.GetPointVelocity(swivel) - pinVel[pinIdx], dir);
        float weight = WeightFactor();
        // For example, with Stiffness 200, 0.05 m of stretch, Damping 10, v = -0.2 and weight 1,
        // acc = 10 + 2 = 12 m/s².
        float acc = (SlingSettings.Stiffness.Value * stretch - SlingSettings.Damping.Value * v) / weight;
        // Only pulls, never pushes. The cap is MaxAccel scaled by weight, but never below 15.
        acc = Mathf.Clamp(acc, 0f, Mathf.Max(15f, SlingSettings.MaxAccel.Value / weight));
        if (acc <= 0f)
            return;
        if (Body.IsSleeping()) Body.WakeUp();
        // The acceleration is multiplied by mass, so guns of any mass feel alike apart from the
        // weight factor.
        Body.AddForceAtPosition(dir * (acc * Body.mass), swivel, ForceMode.Force);
    }

    // Draw the gun toward a target this frame.
    public void DrawToward(Vector3 target)
    {
        // The target stays in force for the current frame and the next, so it must be renewed each
        // frame to keep drawing.
        drawTarget = target;
        drawFrame = Time.frameCount;
    }

    private void ApplyDraw()
    {
        if (Body == null || Time.frameCount - drawFrame > 1)
            return;
        // Aims the centre of mass at the target and stops within 3 cm.
        Vector3 delta = drawTarget - Body.worldCenterOfMass;
        float dist = delta.magnitude;
        if (dist < 0.03f)
            return;
        Vector3 dir = delta / dist;
        float v = Vector3.Dot(Body.velocity, dir);
        // For example, 0.5 m away and closing at 1 m/s gives 30 - 12 = 18 m/s², capped at 70.
        float acc = Mathf.Clamp(60f * dist - 12f * v, 0f, 70f);
        if (acc <= 0f)
            return;
        if (Body.IsSleeping()) Body.WakeUp();
        // Acceleration mode ignores mass, so every gun is drawn at the same rate.
        Body.AddForce(dir * acc, ForceMode.Acceleration);
    }

    private void ShotDirt()
    {
        int m = SlingSettings.DirtMode.Value;
        if (m <= 0 || Dirt >= 1f)
            return;
        // Each shot adds 0.0033 times 0.5, 1 or 3 by dirt mode. In the heaviest mode about 101
        // shots take a clean strap to filthy.
        Dirt = Mathf.Min(1f, Dirt + 0.0033f * (m == 1 ? 0.5f : m == 2 ? 1f : 3f));
        NoteDirt();
    }

    // Time to go from clean to filthy while worn, per dirt mode.
    private static float SecondsToFilthy(int mode) => mode == 1 ? 14400f : mode == 2 ? 5400f : 1200f;

    /// <summary>
    /// The drawn wear never shows less than the dirt level, whatever the setting.
    /// </summary>
    private int WearToDraw(int setting) => Mathf.Max(setting, DirtLevel(Dirt));

    private void UpdateDirt()
    {
        int m = SlingSettings.DirtMode.Value;
        if (m <= 0 || Dirt >= 1f || Fitting)
            return;
        // Dirt builds while the strap is worn or its pull is suppressed. The frame time is capped
        // at 0.1 s, so a long hitch adds little.
        if (Worn || SuppressPull)
            Dirt = Mathf.Min(1f, Dirt + Mathf.Min(0.1f, Time.deltaTime) / SecondsToFilthy(m));
        NoteDirt();
    }

    public static int DirtLevel(float dirt)
        => dirt < 0.2f ? 0 : dirt < 0.5f ? 1 : dirt < 0.8f ? 2 : 3;

    public void SetDirt(float dirt)
    {
        // Marks the loaded value as already saved and announced, so restoring dirt neither writes
        // it back nor sends a notification.
        Dirt = Mathf.Clamp01(dirt);
        dirtSaved = Dirt;
        dirtLevelShown = DirtLevel(Dirt);
    }

    // This strap is clean again, and remembered that way.
    public void Clean()
    {
        Dirt = 0f;
        dirtSaved = 0f;
        dirtLevelShown = 0;
        // Writes straight away rather than waiting for the next save step.
        GunMemory.SaveDirt(Key, 0f);
    }

    private void NoteDirt()
    {
        int level = DirtLevel(Dirt);
        // Levels are only announced as they rise; cleaning resets this through Clean.
        if (level > dirtLevelShown)
        {
            dirtLevelShown = level;
            string word = level == 1 ? "a little used" : level == 2 ? "worn and dirty" : "battered and filthy";
            Notify.Send("Dirty strap", Key + ": " + word + ". Wash it in Sling > Color and look > Dirt and cleaning.", 4f);
        }
        // Saves in steps of 0.04, so slow wear does not write every frame.
        if (Dirt - dirtSaved >= 0.04f)
        {
            dirtSaved = Dirt;
            GunMemory.SaveDirt(Key, Dirt);
        }
    }

    private void FlushDirt()
    {
        // Catches the smaller leftover change when the strap is destroyed.
        if (Mathf.Abs(Dirt - dirtSaved) >= 0.005f)
        {
            dirtSaved = Dirt;
            GunMemory.SaveDirt(Key, Dirt);
        }
    }

    /// <summary>
    /// A pin index alone is not enough; it must belong to a cross strap or a second pin.
    /// </summary>
    public bool HasPin1 => WearIdx1 >= 0 && (Cross || Second);
    /// <summary>
    /// Uses Unity's null check, so this turns false once the rigidbody is destroyed.
    /// </summary>
    public bool Alive => Body != null;

    // A shot: the strap gets dirtier and the model is kicked.
    public void Kick(Vector3 direction)
    {
        // Dirt is added even when there is no model to kick.
        ShotDirt();
        if (model != null)
            model.Kick(direction);
    }

    // The model kind to draw; kind 1 is the plain line.
    private int ResolveModel()
    {
        // Once a model has failed, the line is used whatever the look asks for.
        if (forceLine)
            return StrapKinds.Line;
        return StrapKinds.Clamp(ResolveLook().Model);
    }

    private void CreateVisual()
    {
        modelKind = ResolveModel();
        // Resetting these makes the next Render assign colour and texture afresh.
        appliedTexture = -1;
        appliedVersion = -1;
        if (modelKind != StrapKinds.Line)
        {
            // If the model cannot be built, FallBackToLine switches to the line and the code
            // continues to build it.
            try
            {
                model = new StrapModel(N, modelKind);
                return;
            }
            catch (Exception e)
            {
                FallBackToLine("could not be built", e);
            }
        }
        go = new GameObject("SlingStrap");
        line = go.AddComponent<LineRenderer>();
        line.positionCount = N;
        line.useWorldSpace = true;
        // Cap and corner vertices round the ends and bends of the line.
        line.numCapVertices = 3;
        line.numCornerVertices = 2;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        // Each strap gets its own material, so setting its colour does not affect other straps.
        material = Visuals.NewMaterial(StrapStyle.Current);
        if (material != null)
            line.sharedMaterial = material;
    }

    private void FallBackToLine(string what, Exception e)
    {
        forceLine = true;
        modelKind = StrapKinds.Line;
        // Releases any model built so far, so only the line remains.
        if (model != null)
        {
            model.Destroy();
            model = null;
        }
        if (!modelErrorLogged)
        {
            modelErrorLogged = true;
            MelonLogger.Warning($"[Sling] A strap model {what} ({e.GetType().Name}: {e.Message}); that strap is drawn as a plain line.");
        }
    }

    private void DestroyVisual()
    {
        if (model != null)
        {
            model.Destroy();
            model = null;
        }
        if (go != null)
            UnityEngine.Object.Destroy(go);
        // The material is owned by this strap, so it is destroyed along with the line's
        // GameObject.
        if (material != null)
            UnityEngine.Object.Destroy(material);
        go = null;
        line = null;
        material = null;
    }

    private Look ResolveLook()
    {
        // Falls back to the global look when HasOwnStyle is set but no OwnLook exists.
        if (HasOwnStyle && OwnLook != null)
            return OwnLook;
        return CurrentGlobalLook();
    }

    private Look CurrentGlobalLook()
    {
        globalLook.FillFromGlobal();
        // Gun colour only replaces the look's colour for textures 0 and 1.
        if (SlingSettings.MatchGun.Value && HasGunColor && (globalLook.Texture == 0 || globalLook.Texture == 1))
            globalLook.Color = GunColor;
        return globalLook;
    }

    // Give this strap its own copy of the current global look.
    public void PaintWithCurrentStyle()
    {
        // Cloning keeps later global changes from reaching this strap, unlike the shared
        // globalLook.
        OwnLook = CurrentGlobalLook().Clone();
        HasOwnStyle = true;
    }

    public void Render()
    {
        if (Body == null)
            return;
        Look look = ResolveLook();
        // A model change in the look rebuilds the visual here. A strap that was forced to a line
        // stays a line.
        int kind = forceLine ? StrapKinds.Line : StrapKinds.Clamp(look.Model);
        if (modelKind != kind)
        {
            DestroyVisual();
            CreateVisual();
        }
        Vector3 a = Body.transform.TransformPoint(LocalA);
        Vector3 b = Body.transform.TransformPoint(LocalB);
        float drawn = 0f;
        for (int i = 0; i < N; i++)
        {
            // The ends are taken from the gun's current transform rather than the simulated ends,
            // so the drawn strap stays attached between fixed steps.
            renderPts[i] = i == 0 ? a : i == N - 1 ? b : p[i];
            if (i > 0)
                drawn += Vector3.Distance(renderPts[i - 1], renderPts[i]);
        }
        Color color = look.Color;
        int texture = look.Texture;
        // For example, a 1.1 m drawn line on a 1.0 m strap gives stretch 1.1. That is past the
        // clank threshold, tints 32% toward TenseColor, and thins the strap to 1/√1.1 ≈ 0.95.
        float stretch = drawn / Mathf.Max(0.05f, RestLength());
        UpdateClank(stretch, a, b);
        UpdateBuzz(stretch);
        UpdateBreakaway(stretch);
        UpdateMaterialSound(a, b);
        UpdateBodyShadow();
        UpdateDirt();
        if (SlingSettings.TensionColor.Value)
            color = Color.Lerp(color, TenseColor, Mathf.Clamp01((stretch - 1.02f) * 4f));
        float thin = SlingSettings.StretchThin.Value ? Mathf.Clamp(1f / Mathf.Sqrt(Mathf.Max(1f, stretch)), 0.6f, 1f) : 1f;
        float width = SlingSettings.StrapWidth.Value;

        if (modelKind != StrapKinds.Line)
        {
            // Finishes.Wear is shared, so it is raised for this model only and restored before
            // returning.
            int wear = Finishes.Wear;
            Finishes.Wear = WearToDraw(wear);
            if (model != null)
            {
                Vector3 lateral = Body.transform.TransformDirection(LateralLocal);
                try
                {
                    model.Update(renderPts, lateral, Body.transform.up, look, color, Textures.Get(texture), width, SlingSettings.ShowHardware.Value, thin);
                }
                catch (Exception e)
                {
                    // On a drawing failure the strap switches to a line at once. The new line is
                    // first drawn on the next Render, because this branch returns.
                    FallBackToLine("failed while drawing", e);
                    DestroyVisual();
                    CreateVisual();
                }
            }
            UpdateClips(look);
            Finishes.Wear = wear;
            return;
        }

        if (line == null)
            return;
        for (int i = 0; i < N; i++)
            line.SetPosition(i, renderPts[i]);
        if (material != null)
        {
            material.color = color;
            // The texture is reassigned only when its index or the texture set's version changes.
            if (texture != appliedTexture || appliedVersion != Textures.Version)
            {
                appliedTexture = texture;
                appliedVersion = Textures.Version;
                material.mainTexture = Textures.Get(texture);
            }
        }
        line.startWidth = width;
        line.endWidth = width;
        UpdateClips(look);
    }

    // Show the clips on the mounts while worn, fade out ones just taken off.
    private void UpdateClips(Look look)
    {
        // A look value of 0 means the model's default, and other values are shifted down by one.
        int fit = look.Fitting == 0 ? StrapModel.DefaultFitting(modelKind) : look.Fitting - 1;
        int finish = look.Finish == 0 ? StrapModel.DefaultFinish(modelKind) : look.Finish - 1;
        clipFit = fit;
        // Sets the clip length that WearPin uses on the next FixedStep.
        clipLength = StrapClip.PinDistance(fit);
        bool mounts = Mounts.Active && BodyFrame.Valid;
        bool show = mounts && SlingSettings.ShowHardware.Value && modelKind != StrapKinds.Line;
        if (Worn && mounts)
            Mounts.SetFinish(finish);
        for (int w = 0; w < 2; w++)
        {
            int idx = w == 0 ? WearIdx0 : WearIdx1;
            WearSlot slot = PinSlot(w);
            bool hip = PinHip(w);
            // A pin is on only while worn on active mounts with a valid inner index. Pin 1 also
            // needs HasPin1.
            bool on = Worn && mounts && idx >= 1 && idx < N - 1 && (w == 0 || HasPin1);
            StrapClip clip = clips[w];
            // Mounts are marked occupied even when the clip hardware itself is hidden.
            if (on)
                Mounts.Occupy(slot, hip);
            if (show && on)
            {
                if (clip == null)
                {
                    clip = new StrapClip();
                    clips[w] = clip;
                }
                float t = pinT[w];
                float e = t * t * (3f - 2f * t);
                clip.Show(fit, finish, renderPts[idx], clipDir[w], Mounts.BarAxis(slot, hip), Mathf.Clamp01(t * 4f), 35f * (1f - e));
                clipVisible[w] = true;
            }
            else if (show && unclipT[w] > 0f && unclipIdx[w] >= 1 && unclipIdx[w] < N - 1)
            {
                // A taken-off clip fades over 0.4 s at the point it left.
                unclipT[w] -= Time.deltaTime / 0.4f;
                if (clip != null)
                    clip.Show(fit, finish, renderPts[unclipIdx[w]], unclipDir[w], unclipAxis[w], unclipT[w], 0f);
                clipVisible[w] = false;
            }
            else
            {
                // Anything not shown is hidden, and its fade state is cleared.
                unclipT[w] = 0f;
                clipVisible[w] = false;
                if (clip != null)
                    clip.Hide();
            }
        }
    }

    // A clank when the strap snaps tight.
    private void UpdateClank(float stretch, Vector3 a, Vector3 b)
    {
        if (taut)
        {
            // Stays taut until stretch drops below 1.02, so the next clank needs a real slack and
            // re-tighten.
            if (stretch < 1.02f)
                taut = false;
            return;
        }
        if (stretch > 1.08f)
        {
            taut = true;
            // Clanks at most every 0.6 s, and only for model straps with hardware shown.
            if (Time.time >= nextClank && modelKind != StrapKinds.Line && SlingSettings.ShowHardware.Value)
            {
                nextClank = Time.time + 0.6f;
                Feedback.Clank((a + b) * 0.5f);
            }
        }
    }

    private void UpdateBodyShadow()
    {
        // Skipped in low detail, for plain lines and after any failure. An existing shadow is
        // hidden rather than destroyed.
        bool show = Worn && SlingSettings.BodyShadow.Value && !Governor.LowDetail && !shadowFailed
                    && BodyFrame.Valid && modelKind != StrapKinds.Line;
        if (!show)
        {
            if (shadow != null)
                shadow.Hide();
            return;
        }
        try
        {
            if (shadow == null)
            {
                shadow = new BodyShadow(N);
                // A shadow that reports it cannot be used is destroyed, and the strap never tries
                // again.
                if (!shadow.Usable)
                {
                    shadowFailed = true;
                    shadow.Destroy();
                    shadow = null;
                    return;
                }
            }
            shadow.Update(renderPts, SlingSettings.StrapWidth.Value);
        }
        catch (Exception e)
        {
            shadowFailed = true;
            if (shadow != null)
            {
                shadow.Destroy();
                shadow = null;
            }
            MelonLogger.Warning($"[Sling] The strap's shadow on the body failed ({e.GetType().Name}: {e.Message}); it stays off for this strap.");
        }
    }

    // Stretched too far for a moment, a worn strap comes off the body.
    private void UpdateBreakaway(float stretch)
    {
        int mode = SlingSettings.Breakaway.Value;
        // Breakaway only applies once every clip has finished animating, so a strap being put on
        // cannot break loose.
        if (!Worn || mode <= 0 || pinT[0] < 1f || pinT[1] < 1f)
        {
            breakTimer = 0f;
            return;
        }
        // The stretch limits for modes 1, 2 and 3-or-more are 1.6, 2 and 2.6.
        float limit = mode == 1 ? 1.6f : mode == 2 ? 2f : 2.6f;
        if (stretch < limit)
        {
            breakTimer = 0f;
            return;
        }
        breakTimer += Time.deltaTime;
        // The stretch must stay over the limit for 0.15 s in a row; any frame below it restarts
        // the timer.
        if (breakTimer < 0.15f)
            return;
        breakTimer = 0f;
        Vector3 where = BodyFrame.Valid ? WearPoints.Anchor(Slot) : Body.position;
        Unwear();
        Notify.Send("Sling released", "The strap came off the body (breakaway).", 2f);
        Feedback.Sound(where, false);
        Feedback.Pulse(false, 0.5f);
        Feedback.Pulse(true, 0.5f);
    }

    // The strap's material sound, louder the faster it moves.
    private void UpdateMaterialSound(Vector3 a, Vector3 b)
    {
        if (!SlingSettings.MaterialSounds.Value || Time.time < soundReady || modelKind == StrapKinds.Line)
            return;
        float moved = 0f;
        for (int i = 1; i < N - 1; i++)
            moved += (p[i] - prev[i]).magnitude;
        // The average distance a point moved last step, divided by the fixed step, gives a speed.
        // It is silent below 0.35 m/s and full at 1.95 m/s, so 1.15 m/s gives 0.5.
        float level = Mathf.Clamp01((moved / (N - 2) / Mathf.Max(0.005f, Time.fixedDeltaTime) - 0.35f) / 1.6f);
        if (level > 0.05f)
            Feedback.StrapMaterial(modelKind, (a + b) * 0.5f, level);
    }

    public void Destroy()
    {
        // Dirt is saved before the strap goes away, so a small unsaved change is kept.
        FlushDirt();
        DestroyVisual();
        if (shadow != null)
        {
            shadow.Destroy();
            shadow = null;
        }
        for (int w = 0; w < 2; w++)
        {
            if (clips[w] != null)
            {
                clips[w].Destroy();
                clips[w] = null;
            }
        }
    }

    // Turn a clip slowly toward where the strap hangs from it.
    private void UpdateClipDir(int which, float dt)
    {
        // Only used for worn pins on valid indices while mounts are active.
        int idx = which == 0 ? WearIdx0 : WearIdx1;
        if (idx < 1 || idx > N - 2 || !Mounts.Active)
            return;
        WearSlot slot = PinSlot(which);
        bool hip = PinHip(which);
        Vector3 axis = Mounts.BarAxis(slot, hip);
        // Aims at the midpoint of the points two either side of the pin, flattened onto the plane
        // across the bar, so the clip only swings around the bar axis.
        Vector3 want = Vector3.ProjectOnPlane((p[Mathf.Max(0, idx - 2)] + p[Mathf.Min(N - 1, idx + 2)]) * 0.5f - Mounts.RingPoint(slot, hip), axis);
        if (want.sqrMagnitude < 1e-5f)
            want = Vector3.ProjectOnPlane(Vector3.down, axis);
        if (want.sqrMagnitude < 1e-5f)
            return;
        // Frame-rate independent smoothing with a 0.1 s time constant. At dt 0.02 it turns about
        // 18% of the way each step.
        float a = 1f - Mathf.Exp(-10f * dt);
        Vector3 next = Vector3.Slerp(clipDir[which], want.normalized, a);
        clipDir[which] = next.sqrMagnitude > 1e-6f ? next.normalized : clipDir[which];
    }

    private static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

    private static Vector3 With(Vector3 v, int i, float x)
    {
        if (i == 0)
            v.x = x;
        else if (i == 1)
            v.y = x;
        else
            v.z = x;
        return v;
    }

    private static Vector3 Unit(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

    // Guess two swivel points under a gun: along its longest axis, on the
    // side facing down, placed by where the muzzle is.
    public static void AutoSwivels(Rigidbody rb, out Vector3 a, out Vector3 b)
    {
        // Builds a box in the gun's root space from every mesh corner, skipping objects whose
        // names start with "Sling".
        Transform root = rb.transform;
        bool any = false;
        Vector3 min = Vector3.zero;
        Vector3 max = Vector3.zero;
        foreach (MeshFilter mf in rb.GetComponentsInChildren<MeshFilter>())
        {
            if (mf == null || mf.gameObject.name.StartsWith("Sling"))
                continue;
            Mesh mesh = mf.sharedMesh;
            if (mesh == null)
                continue;
            Bounds bounds = mesh.bounds;
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 corner = center + new Vector3(extents.x * sx, extents.y * sy, extents.z * sz);
                        Vector3 local = root.InverseTransformPoint(mf.transform.TransformPoint(corner));
                        if (!any)
                        {
                            min = local;
                            max = local;
                            any = true;
                        }
                        else
                        {
                            min = Vector3.Min(min, local);
                            max = Vector3.Max(max, local);
                        }
                    }
                }
            }
        }
        // Without meshes, a 10 × 10 × 50 cm box along z is assumed.
        if (!any)
        {
            min = new Vector3(-0.05f, -0.05f, -0.25f);
            max = new Vector3(0.05f, 0.05f, 0.25f);
        }
        Vector3 size = max - min;
        Vector3 mid = (min + max) * 0.5f;
        int axis = 0;
        float length = size.x;
        // The comparisons are strict, so on ties x is preferred over y and y over z.
        if (size.y > length)
        {
            axis = 1;
            length = size.y;
        }
        if (size.z > length)
        {
            axis = 2;
            length = size.z;
        }
        // The vertical axis is whichever of the other two lines up best with world down, and vSign
        // records which end of it faces down.
        Vector3 down = root.InverseTransformDirection(Vector3.down);
        int vAxis = -1;
        float best = -1f;
        for (int i = 0; i < 3; i++)
        {
            if (i == axis)
                continue;
            float d = Mathf.Abs(Get(down, i));
            if (d > best)
            {
                best = d;
                vAxis = i;
            }
        }
        float vSign = Get(down, vAxis) >= 0f ? 1f : -1f;
        float muzzle = 0f;
        // The first transform named like a muzzle that lies more than 20% of the length from the
        // middle decides which end is the front.
        foreach (Transform t in rb.GetComponentsInChildren<Transform>())
        {
            if (t == null)
                continue;
            string name = t.name.ToLowerInvariant();
            if (!name.Contains("muzzle") && !name.Contains("firepoint") && !name.Contains("fire_point") && !name.Contains("barrelend"))
                continue;
            float along = Get(root.InverseTransformPoint(t.position), axis) - Get(mid, axis);
            if (Mathf.Abs(along) > length * 0.2f)
            {
                muzzle = Mathf.Sign(along);
                break;
            }
        }
        float fracA, fracB;
        // With the muzzle at the positive end, swivel a goes near the negative end at 4% and b at
        // 70%. A muzzle at the negative end mirrors this, and an unknown muzzle gives 7% and 93%.
        if (muzzle > 0f)
        {
            fracA = 0.04f;
            fracB = 0.7f;
        }
        else if (muzzle < 0f)
        {
            fracA = 0.96f;
            fracB = 0.3f;
        }
        else
        {
            fracA = 0.07f;
            fracB = 0.93f;
        }
        a = UndersideAnchor(rb, min, max, mid, axis, vAxis, vSign, fracA);
        b = UndersideAnchor(rb, min, max, mid, axis, vAxis, vSign, fracB);
    }

    // A point on the gun's underside at this fraction along its axis, found
    // by casting up from below; the box edge when nothing is hit.
    private static Vector3 UndersideAnchor(Rigidbody rb, Vector3 min, Vector3 max, Vector3 center, int axis, int vAxis, float vSign, float fraction)
    {
        Transform t = rb.transform;
        // along is the position on the long axis. edge is the face of the box that points
        // downward.
        float along = Mathf.Lerp(Get(min, axis), Get(max, axis), fraction);
        float edge = vSign > 0f ? Get(max, vAxis) : Get(min, vAxis);
        float depth = Get(max, vAxis) - Get(min, vAxis);
        // When nothing is hit, the result sits 12% of the box depth inside the bottom face; for
        // example, 1.2 cm for a 10 cm deep gun.
        Vector3 fallback = With(With(center, axis, along), vAxis, edge - vSign * depth * 0.12f);
        // The cast starts 25 cm below the bottom face and reaches 1.5 m upward.
        Vector3 start = With(With(center, axis, along), vAxis, edge + vSign * 0.25f);
        Vector3 upward = Unit(vAxis) * -vSign;
        Vector3 origin = t.TransformPoint(start);
        Vector3 dir = t.TransformDirection(upward).normalized;
        float nearest = float.MaxValue;
        Vector3 hitPoint = Vector3.zero;
        bool found = false;
        foreach (RaycastHit hit in Physics.RaycastAll(origin, dir, 1.5f, -1, QueryTriggerInteraction.Ignore))
        {
            Collider col = hit.collider;
            // Only hits on this gun's own colliders count, and the nearest one is kept.
            if (col == null || col.attachedRigidbody != rb)
                continue;
            if (hit.distance < nearest)
            {
                nearest = hit.distance;
                hitPoint = hit.point;
                found = true;
            }
        }
        if (!found)
            return fallback;
        // The point is nudged 4 mm out past the underside, toward the down side.
        return t.InverseTransformPoint(hitPoint) + Unit(vAxis) * (vSign * 0.004f);
    }
}
