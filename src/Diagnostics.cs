/*
 * Builds a multi-line text report of the mod's settings and the state of its parts, then sends it
 * to the log and saves it as report.txt in the data folder. Build reads each value at call time,
 * from settings and from the Describe methods of other parts, and appends it to one StringBuilder.
 * Write calls Build, logs the text first and only then tries the file. An exception inside Build
 * ends the report early with a note instead of escaping, so Write still gets text to log and save.
 */
using System;
using System.IO;
using System.Text;
using BoneLib;
using MelonLoader;
using UnityEngine;

namespace SlingMod
{
    /// <summary>
    /// A report of the settings and the state of each part, for the log and report.txt.
    /// </summary>
    internal static class Diagnostics
    {
        /// <summary>
        /// The log line is written before the file, so the report still reaches the log when the
        /// disk write throws. The player gets a notification either way, and on failure it carries
        /// the exception message.
        /// </summary>
        public static void Write()
        {
            string report = Build();
            MelonLogger.Msg("[Sling] " + report);
            try
            {
                // WriteAllText replaces any earlier report.txt rather than appending to it.
                File.WriteAllText(Path.Combine(Paths.DataDir, "report.txt"), report);
                Notify.Send("Report written", "UserData/WeaponSling/report.txt (and the log)", 3f);
            }
            catch (Exception e)
            {
                Notify.Send("Sling", "Could not write report.txt: " + e.Message, 2f);
            }
        }

        /// <summary>
        /// All lines sit in one try block, so the first exception stops the remaining lines. Text
        /// already appended is kept, and a final line with the exception message is added. Values
        /// are read live, so two calls can give different reports.
        /// </summary>
        public static string Build()
        {
            var sb = new StringBuilder();
            try
            {
                // Local time in 24-hour form with seconds.
                sb.AppendLine("Sling 0.18.0 report, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Mod enabled: " + SlingSettings.Enabled.Value.ToString());
                sb.AppendLine("Shader: vertex colours " + (Visuals.VertexColors ? "yes (full lighting)" : "NO (flat colours only)"));
                // Only whether Player.Head is non-null is shown; a bool's ToString gives "True" or
                // "False".
                sb.AppendLine("Head found: " + (Player.Head != null).ToString()
                    + ", body frame: " + (BodyFrame.Valid ? "valid" : "not valid"));
                sb.AppendLine("Level light: source " + SceneLight.Source
                    + ", measured " + SceneLight.Luminance.ToString("0.000")
                    + ", brightest seen " + SceneLight.Peak.ToString("0.000")
                    + ", strap brightness " + Shading.Brightness.ToString("0.00")
                    + " (strength setting " + SlingSettings.SceneLight.Value.ToString("0.00") + ")");
                // The bracketed "(0 off, 1 auto, 2 always)" is a fixed legend printed beside the
                // raw MountMode number; nothing here checks the value against it.
                sb.AppendLine("Mounts: mode " + SlingSettings.MountMode.Value.ToString()
                    + " (0 off, 1 auto, 2 always), style " + SlingSettings.MountStyle.Value.ToString()
                    + ", hook animation " + SlingSettings.HookAnimation.Value.ToString()
                    + ", breakaway " + SlingSettings.Breakaway.Value.ToString());
                sb.AppendLine("Look: " + Look.FromGlobal().Serialize()
                    + ", wear " + SlingSettings.WearLevel.Value.ToString()
                    + ", patch " + SlingSettings.Patch.Value.ToString()
                    + ", neon mode " + SlingSettings.NeonMode.Value.ToString()
                    + ", low detail " + SlingSettings.LowDetail.Value.ToString());
                sb.AppendLine("0.9.0: floor/walls " + SlingSettings.WorldCollision.Value.ToString()
                    + ", loose objects " + SlingSettings.PropCollision.Value.ToString()
                    + ", hands " + SlingSettings.HandCollision.Value.ToString()
                    + ", weight " + SlingSettings.WeightFeel.Value.ToString("0.00")
                    + ", move strap by hand " + SlingSettings.SwapByHand.Value.ToString()
                    + ", second point " + SlingSettings.TwoPoint.Value.ToString()
                    + ", marks on the strap " + SlingSettings.StrapHints.Value.ToString());
                // An empty TapeFitter.Note is shown as "none yet" instead of a blank.
                sb.AppendLine("0.9.1: tape width " + SlingSettings.TapeWidth.Value.ToString("0.000")
                    + ", turns " + SlingSettings.TapeTurns.Value.ToString()
                    + ", gap " + SlingSettings.TapeOffset.Value.ToString("0.0000")
                    + ", last fit: " + (TapeFitter.Note.Length > 0 ? TapeFitter.Note : "none yet"));
                sb.AppendLine("0.10.0: most straps at once " + SlingSettings.MaxStraps.Value.ToString()
                    + ", values put back into range at start " + SlingSettings.Corrected.ToString()
                    + ", repeated messages not shown again " + Notify.Suppressed.ToString()
                    + ", unreadable lines skipped in guns.txt " + GunMemory.BadLines.ToString()
                    + ", tape: " + TapeTool.Describe());
                sb.AppendLine("0.11.0: governor " + Governor.Describe()
                    + ", tape look: wear " + SlingSettings.TapeWear.Value.ToString()
                    + ", loose end " + SlingSettings.TapeTail.Value.ToString()
                    + ", colour mode " + SlingSettings.TapeColorMode.Value.ToString()
                    + ", stripe effect " + SlingSettings.StripeFx.Value.ToString()
                    + ", metal finishes " + Finishes.Count.ToString());
                sb.AppendLine("0.12.0: shadow on the body " + SlingSettings.BodyShadow.Value.ToString()
                    + ", soft swing " + SlingSettings.SoftSwing.Value.ToString()
                    + ", both shoulders " + SlingSettings.AutoSecond.Value.ToString()
                    + ", clean-up: " + Cleanup.Describe());
                sb.AppendLine("0.13.0: shots: " + ShotWatch.Describe()
                    + ", reaction " + SlingSettings.ShotReaction.Value.ToString()
                    + ", glow stitches " + SlingSettings.GlowStitches.Value.ToString()
                    + ", buzz strength " + SlingSettings.BuzzStrength.Value.ToString()
                    + ", stretch buzz " + SlingSettings.StretchBuzz.Value.ToString());

                // Counts enabled wear spots and skips null entries in WearPoints.Spots. The "of"
                // figure printed beside the count is the constant 14, not the length of Spots.
                int spotsOn = 0;
                foreach (WearPoints.Spot spot in WearPoints.Spots)
                {
                    if (spot != null && spot.Enabled.Value) spotsOn++;
                }
                // CarryPick is clamped to 0..2 only for the ModeNames index, so the raw number is
                // still printed. For example, a value of 5 shows "5" followed by the name at index
                // 2.
                sb.AppendLine("0.14.0: wear spots on " + spotsOn.ToString() + " of " + 14.ToString()
                    + ", carry choice " + SlingSettings.CarryPick.Value.ToString()
                    + " (" + CarryChoice.ModeNames[Mathf.Clamp(SlingSettings.CarryPick.Value, 0, 2)]
                    + "), look button " + SlingSettings.LookButton.Value.ToString()
                    + ", tips " + Tips.Describe());
                sb.AppendLine("0.15.0: dirt mode " + SlingSettings.DirtMode.Value.ToString() + ", menu language " + Lang.Describe());
                sb.AppendLine("0.16.0: " + 14.ToString() + " strap models, fitting room " + FittingRoom.Describe());
                sb.AppendLine("0.17.0: shared parts: " + PartCache.Describe());
                sb.AppendLine("0.18.0: Fusion link: " + FusionBridge.Describe());
                sb.AppendLine("Buttons: " + ControllerButton.DescribeAll());
                sb.AppendLine("Objects: " + MeshObject.Describe());
                sb.AppendLine("Feedback: " + Feedback.Describe());

                // Only the number of picture files is shown, beside the chosen CustomPicture
                // number; the choice is not checked against that count.
                string[] pictures = Textures.PictureFiles();
                sb.AppendLine("Pictures found: " + pictures.Length.ToString()
                    + ", chosen number " + SlingSettings.CustomPicture.Value.ToString());

                // StrapManager and Safe append straight to the same builder instead of returning
                // strings, so their lines follow the ones above in order. Safe's lines sit under
                // the heading written just before the call.
                StrapManager.Describe(sb);
                sb.AppendLine("Time the mod used since the game started (per call of each part):");
                Safe.Describe(sb);
            }
            catch (Exception e)
            {
                // Whatever was appended before the failure stays in the report; this line marks
                // where it stopped.
                sb.AppendLine("(the report itself failed: " + e.Message + ")");
            }
            return sb.ToString();
        }
    }
}
