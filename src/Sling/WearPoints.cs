using MelonLoader;
using UnityEngine;

namespace SlingMod;

// The body spots a strap can hang on. Each spot is an offset in metres from the head
// in the body frame (side, height, forward) for a player of body size 1, and can be
// switched on or off; all of it lives in the Sling_Wear category.
internal static class WearPoints
{
    internal sealed class Spot
    {
        public readonly WearSlot Slot;
        public readonly string Name;
        public readonly MelonPreferences_Entry<bool> Enabled;
        public readonly MelonPreferences_Entry<float> Right, Up, Forward;
        public readonly float LengthFactor;   // how long a strap hangs from here, against a shoulder

        public Spot(WearSlot slot, string name, bool on, float right, float up, float forward, float lengthFactor)
        {
            Slot = slot;
            Name = Lang.T(name);
            string key = slot.ToString();
            Enabled = SlingSettings.Wear.CreateEntry(key + "_On", on);
            Right = SlingSettings.Wear.CreateEntry(key + "_Right", right);
            Up = SlingSettings.Wear.CreateEntry(key + "_Up", up);
            Forward = SlingSettings.Wear.CreateEntry(key + "_Forward", forward);
            LengthFactor = lengthFactor;
        }
    }

    // One per WearSlot, Spots[i].Slot == i.
    public static Spot[] Spots = new Spot[0];

    // Bits of the slots a strap may go to (1 << slot); 0 means any.
    public static int PreferMask;

    private static readonly Dot?[] hints = new Dot?[14];

    public static void Init()
    {
        Spots = new[]
        {
            new Spot(WearSlot.LeftShoulder, "Left shoulder", true, -0.20f, -0.25f, 0f, 1f),
            new Spot(WearSlot.RightShoulder, "Right shoulder", true, 0.20f, -0.25f, 0f, 1f),
            new Spot(WearSlot.Neck, "Neck", false, 0f, -0.22f, 0.08f, 0.9f),
            new Spot(WearSlot.Chest, "Chest", true, 0f, -0.40f, 0.12f, 0.85f),
            new Spot(WearSlot.Belly, "Belly", true, 0f, -0.70f, 0.12f, 0.75f),
            new Spot(WearSlot.Back, "Back", true, 0f, -0.42f, -0.12f, 1f),
            new Spot(WearSlot.LeftHip, "Left hip", true, -0.19f, -0.95f, 0f, 0.6f),
            new Spot(WearSlot.RightHip, "Right hip", true, 0.19f, -0.95f, 0f, 0.6f),
            new Spot(WearSlot.LeftThigh, "Left thigh", true, -0.17f, -1.12f, 0.02f, 0.55f),
            new Spot(WearSlot.RightThigh, "Right thigh", true, 0.17f, -1.12f, 0.02f, 0.55f),
            new Spot(WearSlot.LowerBack, "Lower back", true, 0f, -0.85f, -0.12f, 0.75f),
            new Spot(WearSlot.LeftShin, "Left shin", false, -0.13f, -1.30f, 0.03f, 0.5f),
            new Spot(WearSlot.RightShin, "Right shin", false, 0.13f, -1.30f, 0.03f, 0.5f),
            new Spot(WearSlot.Custom, "Custom spot", false, 0.15f, -0.60f, 0.15f, 0.8f),
        };
    }

    public static bool IsShoulder(WearSlot slot) => slot == WearSlot.LeftShoulder || slot == WearSlot.RightShoulder;

    // The spot's name for a message, e.g. "Sling attached " + NameOf(slot).
    public static string NameOf(WearSlot slot) => Spots[(int)slot].Name.ToLowerInvariant();

    public static Vector3 Anchor(WearSlot slot)
    {
        Spot s = Spots[(int)slot];
        float size = SlingSettings.BodySize.Value;
        return BodyFrame.Origin
            + (BodyFrame.Right * s.Right.Value + Vector3.up * s.Up.Value + BodyFrame.Forward * s.Forward.Value) * size;
    }

    // The hip on the other side of the body, where a cross-body strap comes down.
    public static Vector3 HipAnchor(WearSlot shoulder) =>
        Anchor(shoulder == WearSlot.LeftShoulder ? WearSlot.RightHip : WearSlot.LeftHip);

    // The slots that may catch now: the enabled ones, cut down to PreferMask while that leaves any.
    private static int Allowed(int exclude)
    {
        int on = 0;
        foreach (Spot s in Spots)
        {
            if (s.Enabled.Value && (int)s.Slot != exclude) on |= 1 << (int)s.Slot;
        }
        int preferred = on & PreferMask;
        return preferred != 0 ? preferred : on;
    }

    public static bool TryNearest(Vector3 pos, float radius, out WearSlot slot, out float distance, int exclude)
    {
        slot = WearSlot.LeftShoulder;
        distance = float.MaxValue;
        if (!BodyFrame.Valid) return false;
        int allowed = Allowed(exclude);
        bool found = false;
        foreach (Spot s in Spots)
        {
            if ((allowed & (1 << (int)s.Slot)) == 0) continue;
            float d = Vector3.Distance(pos, Anchor(s.Slot));
            if (d > radius || d >= distance) continue;
            slot = s.Slot;
            distance = d;
            found = true;
        }
        return found;
    }

    // Dots on the spots a held strap can go to, the one within reach bigger and white.
    public static void UpdateHints(bool show, Vector3 hand, bool holding, int exclude)
    {
        if (!show || !SlingSettings.ShowHints.Value || !BodyFrame.Valid)
        {
            HideHints();
            return;
        }
        WearSlot nearSlot = WearSlot.LeftShoulder;
        bool near = holding && TryNearest(hand, SlingSettings.WearRadius.Value, out nearSlot, out _, exclude);
        int allowed = Allowed(exclude);
        for (int i = 0; i < Spots.Length; i++)
        {
            if ((allowed & (1 << i)) == 0)
            {
                hints[i]?.Hide();
                continue;
            }
            Dot dot = hints[i] ??= new Dot("SlingSpotHint" + i);
            bool lit = near && (int)nearSlot == i;
            dot.Show(Anchor((WearSlot)i), lit ? 0.04f : 0.022f, lit ? Color.white : new Color(0.55f, 0.75f, 1f));
        }
    }

    public static void HideHints()
    {
        foreach (Dot? dot in hints) dot?.Hide();
    }

    // Turns a world point (a hand) into the custom spot's offsets, switches it on and saves.
    public static void SaveCustom(Vector3 world)
    {
        if (!BodyFrame.Valid)
        {
            Notify.Send("Custom spot", "Not saved: no player body found.", 3f);
            return;
        }
        Spot s = Spots[(int)WearSlot.Custom];
        Vector3 rel = (world - BodyFrame.Origin) / SlingSettings.BodySize.Value;
        // kept inside the menu's ranges so the sliders can show it
        s.Right.Value = Mathf.Clamp(Vector3.Dot(rel, BodyFrame.Right), -0.8f, 0.8f);
        s.Up.Value = Mathf.Clamp(rel.y, -1.4f, 0.4f);
        s.Forward.Value = Mathf.Clamp(Vector3.Dot(rel, BodyFrame.Forward), -0.6f, 0.6f);
        s.Enabled.Value = true;
        SlingSettings.Save();
        Notify.Send("Custom spot", "Saved where your hand was. The strap can hang there now.", 3f);
    }
}
