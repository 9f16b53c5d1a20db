using UnityEngine;

namespace SlingMod;

/// <summary>Short first-steps tips, each shown once, in the order a new player meets
///  them. A tip waits for its moment and for a gap after the one before.</summary>
internal static class Tips
{
    private const float Gap = 20f;

    private static readonly string[] Texts =
    {
        "Open the menu: BoneMenu > Sling.",
        "Hold a gun, then press \"Attach strap to last held item\" in BoneMenu > Sling.",
        "To wear the strap, grip it with your free hand, bring it to your shoulder, chest or hip and let go.",
        "Wrap duct tape on a gun: BoneMenu > Sling > Wrap tape > Start wrapping.",
    };

    private static float nextAt;
    private static bool hadStrap, wornOnce;

    public static void Update()
    {
        if (!SlingSettings.ShowTips.Value || BoneLib.Player.Head == null) return;
        int next = NextUnseen();
        if (next < 0) return;
        hadStrap |= StrapManager.Count > 0;
        wornOnce |= StrapManager.AnyWorn();
        float now = Time.unscaledTime;
        if (now < nextAt || !Due(next)) return;
        nextAt = now + Gap;
        Notify.Send(Lang.T("Tip"), Lang.T(Texts[next]), 6f);
        SlingSettings.TipsSeen.Value |= 1 << next;
        SlingSettings.Save();
    }

    public static void Reset()
    {
        SlingSettings.TipsSeen.Value = 0;
        SlingSettings.Save();
        nextAt = 0f;
    }

    public static string Describe()
    {
        int next = NextUnseen();
        return (SlingSettings.ShowTips.Value ? "on" : "off") + ", " + (next < 0 ? Texts.Length : next) + " of " + Texts.Length
            + " seen" + (next < 0 ? "" : ", next: " + (Due(next) ? "due" : "waiting"));
    }

    // Whether the moment for that tip has come: start, something held, a strap made, a strap worn.
    private static bool Due(int tip) => tip switch
    {
        0 => true,
        1 => StrapManager.LastGrabbed != null,
        2 => hadStrap,
        _ => wornOnce,
    };

    private static int NextUnseen()
    {
        for (int i = 0; i < Texts.Length; i++)
            if ((SlingSettings.TipsSeen.Value & (1 << i)) == 0) return i;
        return -1;
    }
}
