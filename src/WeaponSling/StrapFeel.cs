/*
 * Writes the strap's stiffness, damping and maximum acceleration settings in one go, then shows
 * the given feel name for two seconds.
 */
namespace SlingMod;

// One-stop feel switcher.
internal static class StrapFeel
{
    public static void Apply(string name, float stiffness, float damping, float maxAccel)
    {
        SlingSettings.Stiffness.Value = stiffness;
        SlingSettings.Damping.Value = damping;
        SlingSettings.MaxAccel.Value = maxAccel;
        Notify.Send("Strap feel", name, 2.0f);
    }
}
