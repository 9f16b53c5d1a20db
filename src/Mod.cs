using BoneLib;
using MelonLoader;
using SlingMod;
using UnityEngine;

[assembly: MelonInfo(typeof(SlingMod.Mod), "Weapon Sling", SlingMod.Mod.ModVersion, "Example Author")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace SlingMod;

/// <summary>Sling. A sling that a player physically attaches to their gun,
/// and wears at points on the body.</summary>
public class Mod : MelonMod
{
    public const string ModVersion = "0.18.0";

    public override void OnInitializeMelon()
    {
        SlingSettings.Init();
        Safe.Run("menu", SlingMenu.Build);
        if (Lang.Russian && Lang.Missing.Count > 0)
        {
            // A missing translation is a hover in the game. Surfacing them here
            // means a player can copy the list out of the log and send it back,
            // instead of the fix depending on somebody noticing where the menu
            // falls silent.
            MelonLogger.Warning($"[Sling] {Lang.Missing.Count} menu name(s) have no Russian translation and stay in English: {string.Join(" | ", Lang.Missing)}");
        }
        BoneLib.Hooking.OnGrabObject += OnGrab;
        BoneLib.Hooking.OnLevelUnloaded += OnLevelUnloaded;
        Safe.Run("shot watch", ShotWatch.Init);
        MelonLogger.Msg("Sling 0.18.0 loaded. Open BoneMenu > Sling. Data folder: " + Paths.DataDir);
    }

    public override void OnLateInitializeMelon()
    {
        FusionBridge.Start();
    }

    private static void OnGrab(GameObject grabbed, Il2CppSLZ.Marrow.Hand hand)
    {
        Safe.Run("grab", () => StrapManager.OnGrabbed(grabbed));
    }

    /// <summary>Scene objects are destroyed with the level, so nothing may still
    /// be pointing at them when the next level comes up.</summary>
    private static void OnLevelUnloaded()
    {
        Safe.Run("unload", () => StrapManager.ClearAll());
        Safe.Run("unload tape", () => TapeTool.OnLevelUnloaded());
        Safe.Run("unload fitting room", () => FittingRoom.Close());
        Safe.Run("unload remote straps", () => RemoteStraps.Clear());
        // Runs last, after the steps above have each dropped their own references.
        Safe.Run("unload sweep", () => Cleanup.OnLevelUnloaded());
    }

    public override void OnUpdate()
    {
        Safe.Run("governor", Governor.Tick);
        Safe.Run("update", StrapManager.Update);
        Safe.Run("calibration", Calibration.Update);
        Safe.Run("tape", TapeTool.Update);
        Safe.Run("tips", Tips.Update);
        Safe.Run("fitting room", FittingRoom.Update);
        FusionBridge.Update();
    }

    public override void OnFixedUpdate()
    {
        // Read once per fixed step and captured by the lambda.
        float dt = Time.fixedDeltaTime;
        Safe.Run("fixed", () => StrapManager.FixedStep(dt));
    }

    public override void OnLateUpdate()
    {
        // Unity calls LateUpdate after Update, so drawing here sees this frame's results from
        // OnUpdate.
        Safe.Run("render", StrapManager.Render);
        Safe.Run("remote straps", RemoteStraps.Render);
    }

    public override void OnApplicationQuit()
    {
        SlingSettings.Save();
    }
}
