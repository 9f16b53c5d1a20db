using System.Collections.Generic;
using UnityEngine;

namespace SlingMod
{
    /// <summary>
    /// Which worn spot a gun goes at. Three ways, picked in the menu:
    ///   the nearest spot,
    ///   where this gun was worn last,
    ///   or where it was worn last, else by its length: small on a hip or thigh,
    ///   medium on the chest, belly or lower back, large on the back or a shoulder.
    ///
    /// The limits are 30 and 55 cm. A large gun worn on one shoulder also takes
    /// the other shoulder.
    /// </summary>
    internal static class CarryChoice
    {
        public static readonly string[] ModeNames = { "The nearest spot", "Where this gun was worn last", "Last place, else by size" };

        /// <summary>
        /// These values also index SizeNames and select the mask in SizeMask.
        /// </summary>
        public const int Small = 0, Medium = 1, Large = 2;
        public static readonly string[] SizeNames = { "small", "medium", "large" };

        /// <summary>
        /// A length exactly on a limit goes to the larger class: 0.30 m is medium, 0.55 m is large,
        /// and 0.42 m is medium.
        /// </summary>
        private const float SmallBelow = 0.30f, MediumBelow = 0.55f;

        // Measured lengths, one per gun.
        private static readonly Dictionary<string, float> lengths = new();

        private static int Bit(WearSlot slot) => 1 << (int)slot;
        /// <summary>
        /// Slots outside 0..13 give no bit, so a -1 for "no second slot" adds nothing to a mask.
        /// </summary>
        private static int Bit(int slot) => slot < 0 || slot >= 14 ? 0 : 1 << slot;

        /// <summary>
        /// Any value other than Small or Medium gets the large mask.
        /// </summary>
        public static int SizeMask(int size) => size switch
        {
            Small => Bit(WearSlot.LeftHip) | Bit(WearSlot.RightHip) | Bit(WearSlot.LeftThigh) | Bit(WearSlot.RightThigh),
            Medium => Bit(WearSlot.Chest) | Bit(WearSlot.Belly) | Bit(WearSlot.LowerBack),
            _ => Bit(WearSlot.LeftShoulder) | Bit(WearSlot.RightShoulder) | Bit(WearSlot.Back),
        };

        public static int SizeOfLength(float metres) =>
            metres < SmallBelow ? Small : metres < MediumBelow ? Medium : Large;

        /// <summary>The gun's longest side in metres, or -1 when it cannot be measured.</summary>
        public static float LengthOf(Strap strap)
        {
            if (strap == null || strap.Body == null) return -1f;
            if (lengths.TryGetValue(strap.Key, out float known)) return known;
            float measured = Measure(strap.Body);
            lengths[strap.Key] = measured;
            return measured;
        }

        // Bounds of every mesh of the gun, taken in the gun's own space.
        private static float Measure(Rigidbody rb)
        {
            Transform root = rb.transform;
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            foreach (MeshFilter mf in rb.GetComponentsInChildren<MeshFilter>())
            {
                // The mod's own strap and markers are not part of the gun.
                if (mf == null || mf.gameObject.name.StartsWith("Sling")) continue;
                Mesh mesh = mf.sharedMesh;
                if (mesh == null) continue;

                Bounds bounds = mesh.bounds;
                Vector3 center = bounds.center, ext = bounds.extents;
                // All eight corners go through both transforms, because a rotated child's box is
                // not aligned with the gun's axes.
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        for (int z = -1; z <= 1; z += 2)
                        {
                            Vector3 corner = center + new Vector3(ext.x * x, ext.y * y, ext.z * z);
                            Vector3 local = root.InverseTransformPoint(mf.transform.TransformPoint(corner));
                            if (!any) { min = local; max = local; any = true; }
                            else { min = Vector3.Min(min, local); max = Vector3.Max(max, local); }
                        }
            }

            if (!any) return -1f;
            Vector3 size = max - min;
            // Example: a box of 0.62 × 0.08 × 0.20 m gives 0.62, which is large.
            return Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        }

        /// <summary>The slots this gun may sit in, 0 when any slot will do.</summary>
        public static int MaskFor(Strap strap)
        {
            int mode = SlingSettings.CarryPick.Value;
            // Mode 0 puts no limit on the spot. Mode 1 limits it only by memory, and mode 2 also
            // by size.
            if (mode <= 0 || strap == null) return 0;

            // A remembered spot overrides the size rule in modes 1 and 2.
            if (GunMemory.TryGet(strap.Key, out GunMemory.Entry entry) && entry.CarrySlot >= 0)
                return Bit(entry.CarrySlot) | Bit(entry.CarrySlot2);
            if (mode < 2) return 0;

            float length = LengthOf(strap);
            // A gun that cannot be measured may go to any spot.
            if (length <= 0f) return 0;
            return SizeMask(SizeOfLength(length));
        }

        // A second slot the same gun takes: the one remembered with it, or the
        // other shoulder for a large gun worn on a shoulder.
        public static bool SecondFor(Strap strap, out WearSlot second)
        {
            second = WearSlot.LeftShoulder;
            int mode = SlingSettings.CarryPick.Value;
            if (mode <= 0 || strap == null || !strap.Worn) return false;

            int slot = (int)strap.Slot;
            if (GunMemory.TryGet(strap.Key, out GunMemory.Entry entry) && entry.CarrySlot >= 0)
            {
                if (entry.CarrySlot2 < 0) return false;
                // A second spot is given only when the worn spot is one of the two remembered.
                int other = slot == entry.CarrySlot ? entry.CarrySlot2
                          : slot == entry.CarrySlot2 ? entry.CarrySlot : -1;
                if (other < 0) return false;
                second = (WearSlot)other;
                return true;
            }

            if (mode >= 2 && WearPoints.IsShoulder(strap.Slot))
            {
                float length = LengthOf(strap);
                if (length > 0f && SizeOfLength(length) == Large)
                {
                    second = strap.Slot == WearSlot.LeftShoulder ? WearSlot.RightShoulder : WearSlot.LeftShoulder;
                    return true;
                }
            }
            return false;
        }

        // Whether the strap crosses the body to the opposite hip at this slot.
        public static bool CrossFor(Strap strap, WearSlot slot)
        {
            // The global setting forces crossing at every spot. The remembered cross applies only
            // on the same shoulder and with no second spot.
            if (SlingSettings.CrossBody.Value) return true;
            if (SlingSettings.CarryPick.Value <= 0 || strap == null || !WearPoints.IsShoulder(slot)) return false;
            return GunMemory.TryGet(strap.Key, out GunMemory.Entry entry)
                && entry.CarryCross && entry.CarrySlot == (int)slot && entry.CarrySlot2 < 0;
        }

        public static void Remember(Strap strap)
        {
            if (strap == null || !strap.Worn || SlingSettings.CarryPick.Value <= 0) return;
            // -1 is stored when there is no second spot.
            GunMemory.SaveCarry(strap.Key, (int)strap.Slot, strap.Second ? (int)strap.Slot2 : -1, strap.Cross);
        }

        /// <summary>The gun's size class and length, for the menu.</summary>
        public static string Describe(Strap strap)
        {
            float length = LengthOf(strap);
            if (length <= 0f) return "size unknown";
            return SizeNames[SizeOfLength(length)] + " (" + (length * 100f).ToString("0") + " cm)";
        }
    }
}
