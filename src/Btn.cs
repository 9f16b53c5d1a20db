namespace SlingMod;

/// <summary>A controller button, in the order of ControllerButton's list.
///  The menu shows these names as the "Place button" choice.</summary>
internal enum Btn
{
    Trigger,
    Grip,
    Primary,
    Secondary
}

/// <summary>Which way of the laser hand the calibration laser points (menu "Laser direction").</summary>
internal enum LaserAxis
{
    Forward = 0,
    Up,
    Right,
    Back,
    Down,
    Left
}
