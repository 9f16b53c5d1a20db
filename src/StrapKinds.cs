/*
 * Gives each sling strap kind a fixed integer ID and lists display names for strap kinds, charms
 * and stripe options. Clamp forces any kind value into the valid ID range so it can index Names.
 */
using UnityEngine;

namespace SlingMod;

internal static class StrapKinds
{
    /// <summary>
    /// IDs run 0 to 14 with no gaps, and each ID is its name's position in Names.
    /// </summary>
    public const int Webbing = 0, Line = 1, Leather = 2, Padded = 3, Paracord = 4,
        Rope = 5, Chain = 6, Neon = 7, Cobra = 8, Bungee = 9, Wide = 10;
    public const int CarBelt = 11, Studded = 12;
    public const int BeadChain = 13, Knotted = 14;
    public const int Count = 15;

    /// <summary>
    /// The upper bound is Knotted, so a kind added after it needs this bound raised; for example,
    /// -3 gives 0 and 20 gives 14.
    /// </summary>
    public static int Clamp(int kind) => Mathf.Clamp(kind, 0, Knotted);

    public static readonly string[] Names = new string[Count]
    {
          "Tactical webbing", "Simple line", "Leather",  "Padded", "Paracord",
         "Twisted rope", "Chain","Neon", "Cobra weave", "Bungee","Wide combat",
         "Car seat belt", "Studded leather", "Bead chain", "Knotted rope"
    };
    public static readonly string[] CharmNames = [
        "None", "Dog tag", "Carabiner", "Tassel", "Cartridge", "Skull",
    	"Gold coin", "Key", "Whistle", "Magazine", "Grenade", "Flashlight", "Bell", "Feather", "Compass",
		"Glow stick", "Rubber duck", "Die", "Lighter", "Key card", "Horseshoe", "Medal"
    ];
    public static readonly string[] StripeNames = ["Model's own", "None", "Centre stripe", "Edge stripes", "Three stripes"];
}
