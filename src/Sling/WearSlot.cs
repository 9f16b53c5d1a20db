namespace SlingMod;

// The spots on the body a strap can hang on. The numbers are saved in guns.txt
// and used as bits and indexes, so the order must not change.
internal enum WearSlot
{
    LeftShoulder,
    RightShoulder,
    Neck,
    Chest,
    Belly,
    Back,
    LeftHip,
    RightHip,
    LeftThigh,
    RightThigh,
    LowerBack,
    LeftShin,
    RightShin,
    Custom,
}
