/*
 * Holds a fixed list of named carry presets and applies one on request. Apply walks every spot in
 * WearPoints.Spots and turns it on exactly when the preset lists its slot, leaving the Custom spot
 * untouched. It then copies the preset's Cross flag into the CrossBody setting and shows a notice
 * naming the preset.
 */
namespace SlingMod
{
    /// <summary>
    /// Ready-made sets of body spots. Applying one switches each spot on or off;
    /// the custom spot is left as it is.
    /// </summary>
    internal static class CarryPresets
    {
        /// <summary>
        /// Plain data with no behaviour; only Apply reads it.
        /// </summary>
        internal sealed class Preset
        {
            public string Name;
            public string Hint;
            public WearSlot[] Spots;
            /// <summary>
            /// Only the cross-chest preset sets this. Apply always copies it, so choosing any other
            /// preset turns CrossBody off.
            /// </summary>
            public bool Cross;
        }

        /// <summary>
        /// The position in this array is the index Apply takes.
        /// </summary>
        public static readonly Preset[] All =
        {
            new Preset
            {
                // Thirteen slots, without Custom, which Apply skips in any case.
                Name = "Everywhere", Hint = "every spot on the body",
                Spots = new[]
                {
                    WearSlot.LeftShoulder, WearSlot.RightShoulder, WearSlot.Neck, WearSlot.Chest, WearSlot.Belly,
                    WearSlot.Back, WearSlot.LeftHip, WearSlot.RightHip, WearSlot.LeftThigh, WearSlot.RightThigh,
                    WearSlot.LowerBack, WearSlot.LeftShin, WearSlot.RightShin
                }
            },
            new Preset
            {
                Name = "Rifle on the back", Hint = "back and both shoulders",
                Spots = new[] { WearSlot.Back, WearSlot.LeftShoulder, WearSlot.RightShoulder }
            },
            new Preset
            {
                Name = "Rifle across the chest", Hint = "both shoulders, the strap crosses to the opposite hip",
                Spots = new[] { WearSlot.LeftShoulder, WearSlot.RightShoulder, WearSlot.Chest }, Cross = true
            },
            new Preset
            {
                Name = "Chest rig", Hint = "chest, neck and belly",
                Spots = new[] { WearSlot.Chest, WearSlot.Neck, WearSlot.Belly }
            },
            new Preset
            {
                Name = "Sidearm on the hip", Hint = "both hips and thighs",
                Spots = new[] { WearSlot.LeftHip, WearSlot.RightHip, WearSlot.LeftThigh, WearSlot.RightThigh }
            },
            new Preset
            {
                Name = "Light kit", Hint = "shoulders and hips only",
                Spots = new[] { WearSlot.LeftShoulder, WearSlot.RightShoulder, WearSlot.LeftHip, WearSlot.RightHip }
            },
            new Preset
            {
                Name = "Pistol in the small of the back", Hint = "lower back and both hips",
                Spots = new[] { WearSlot.LowerBack, WearSlot.LeftHip, WearSlot.RightHip }
            },
            new Preset
            {
                Name = "Leg rig", Hint = "thighs and shins",
                Spots = new[] { WearSlot.LeftThigh, WearSlot.RightThigh, WearSlot.LeftShin, WearSlot.RightShin }
            },
        };

        public static void Apply(int index)
        {
            // Ignore a pick outside the list.
            if (index < 0 || index >= All.Length) return;
            Preset p = All[index];
            foreach (WearPoints.Spot s in WearPoints.Spots)
            {
                if (s == null || s.Slot == WearSlot.Custom) continue;
                // Spots not listed are switched off, so "Leg rig", for example, disables the
                // shoulders, chest and hips.
                s.Enabled.Value = System.Array.IndexOf(p.Spots, s.Slot) >= 0;
            }
            SlingSettings.CrossBody.Value = p.Cross;
            Notify.Send("Carry preset",
                p.Name + ": " + p.Hint + ". Close and open the menu to see the switches.", 4f);
        }
    }
}
