using MelonLoader;
using UnityEngine;

namespace SlingMod;

// Removes what the mod left behind, at a level change or by hand.
internal static class Cleanup
{
    /// <summary>
    /// Removed is the total of objects swept over all cleanups. Finds counts only the sweeps that
    /// removed at least one.
    /// </summary>
    public static int Removed, Finds;

    public static void OnLevelUnloaded()
    {
        int n = MeshObject.Sweep();
        // A level change that left nothing behind is neither logged nor counted as a find.
        if (n <= 0) return;
        Removed += n;
        Finds++;
        MelonLogger.Msg($"[Sling] Cleaned up {n} object(s) left behind at the level change.");
    }

    /// <summary>By hand, only when nothing is in use, so no object that is in use is removed.</summary>
    public static void Run()
    {
        if (StrapManager.Count > 0 || TapeTool.TotalWraps > 0 || TapeTool.Active || Calibration.Active)
        {
            Notify.Send("Clean up", "Take off all straps and tape first. This only removes what was left behind, and only when nothing is in use.", 4f);
            return;
        }
        int n = MeshObject.Sweep();
        // A cleanup by hand always logs and adds to Removed, even at zero, but counts as a find
        // only when something was removed.
        Removed += n;
        if (n > 0) Finds++;
        MelonLogger.Msg($"[Sling] Clean up by hand: {n} object(s) removed.");
        Notify.Send("Clean up", n > 0 ? n + " object(s) left behind were removed." : "Nothing was left behind.", 3f);
    }

    public static string Describe() =>
        Removed + " removed so far (found " + Finds + " time(s)), "
        + MeshObject.AliveExceptMounts() + " alive that are not mounts, "
        + StrapManager.Count + " strap(s) and " + TapeTool.TotalWraps + " tape wrap(s) exist";
}
