/*
 * Declares the mod's preference entries and registers them with MelonLoader in the Sling,
 * Sling_Style and Sling_Wear categories. It also clamps hand-edited values back into range and
 * applies a one-time migration. Init has to run before any entry is read, because every field is
 * null until Init creates it. Init creates the categories, then the entries with their defaults,
 * calls WearPoints.Init, runs Sanitize, and finally checks ConfigVersion. Sanitize and both Fix
 * overloads share the static Corrected counter. Save and ResetTape write through
 * MelonPreferences.Save, and Save swallows any exception it throws.
 */
using MelonLoader;

namespace SlingMod
{
    /// <summary>
    /// A static holder, so every consumer reads the same entry objects. An entry's Value reflects
    /// the loaded file only after Init has created it.
    /// </summary>
    internal static class SlingSettings
    {
        /// <summary>
        /// Which category an entry belongs to is set by the CreateEntry call in Init, not by where
        /// the field is declared here. For example, GlowStitches, DirtMode and StripeFx sit among
        /// behaviour fields but are created in Style.
        /// </summary>
        public static MelonPreferences_Category Main, Style, Wear;
        /// <summary>
        /// Drives the migration at the end of Init. Any stored value below 1 makes Init overwrite a
        /// few style values and then set this to 1.
        /// </summary>
        public static MelonPreferences_Entry<int> ConfigVersion;
        public static MelonPreferences_Entry<bool> Enabled, Notifications, Haptics, Sounds;
        public static MelonPreferences_Entry<float> SoundVolume;
        public static MelonPreferences_Entry<float> StrapLength, Stiffness, Damping, MaxAccel;
        public static MelonPreferences_Entry<int> Segments;
        public static MelonPreferences_Entry<float> StrapWidth;
        public static MelonPreferences_Entry<int> StrapModel;
        public static MelonPreferences_Entry<bool> ShowHardware;
        public static MelonPreferences_Entry<int> Charm, EndFitting, Adjuster, Finish;
        public static MelonPreferences_Entry<bool> SmartLength, Clank, StretchThin, AutoFitLength, WorldCollision;
        public static MelonPreferences_Entry<int> MountMode, MountStyle;
        public static MelonPreferences_Entry<bool> HookAnimation;
        public static MelonPreferences_Entry<float> SceneLight;
        public static MelonPreferences_Entry<bool> BodyCollision, ItemCollision, MaterialSounds, TensionBuzz;
        public static MelonPreferences_Entry<int> Breakaway;
        public static MelonPreferences_Entry<bool> LowDetail, BodyShadow, SoftSwing;
        public static MelonPreferences_Entry<bool> AutoSecond, ShotReaction, GlowStitches;
        public static MelonPreferences_Entry<float> BuzzStrength;
        public static MelonPreferences_Entry<float> StretchBuzz;
        /// <summary>
        /// CarryPick defaults to 2, the top of the 0..2 range that Sanitize allows. LookButton,
        /// DirtMode and Language are clamped to 0..2, 0..3 and 0..1.
        /// </summary>
        public static MelonPreferences_Entry<int> CarryPick, LookButton, DirtMode, Language;
        public static MelonPreferences_Entry<bool> ShareStraps, SeeStraps;
        public static MelonPreferences_Entry<bool> ShowTips;
        public static MelonPreferences_Entry<int> TipsSeen;
        public static MelonPreferences_Entry<bool> GrabHint, HoverTick;
        public static MelonPreferences_Entry<bool> HandLength, PropCollision, HandCollision;
        public static MelonPreferences_Entry<float> WeightFeel;
        public static MelonPreferences_Entry<bool> SwapByHand, TwoPoint, StrapHints;
        public static MelonPreferences_Entry<int> MaxStraps;
        public static MelonPreferences_Entry<bool> AutoSimplify;
        public static MelonPreferences_Entry<int> StripeFx;
        public static MelonPreferences_Entry<float> GrabRadius, WearRadius, DetachDistance;
        public static MelonPreferences_Entry<bool> ShowHints, CrossBody, QuickDraw;
        public static MelonPreferences_Entry<float> QuickDrawRadius, BodySize, BodyTurnZone;
        public static MelonPreferences_Entry<bool> RememberGuns;
        public static MelonPreferences_Entry<int> AutoAttach, CalibHand, CalibButton;
        public static MelonPreferences_Entry<int> LaserAxis;
        public static MelonPreferences_Entry<float> LaserTilt, LaserRange, DotSize;
        public static MelonPreferences_Entry<float> ColorR, ColorG, ColorB;
        public static MelonPreferences_Entry<int> TextureMode;
        public static MelonPreferences_Entry<float> AccentR, AccentG, AccentB;
        public static MelonPreferences_Entry<int> Stripe;
        /// <summary>
        /// The three slot strings default to empty, and Sanitize does not check them.
        /// </summary>
        public static MelonPreferences_Entry<string> Slot1, Slot2, Slot3;
        public static MelonPreferences_Entry<bool> MatchGun, TensionColor;
        public static MelonPreferences_Entry<int> Charm2;
        public static MelonPreferences_Entry<int> WearLevel, NeonMode, Patch, CustomPicture;
        public static MelonPreferences_Entry<string> TagText;
        public static MelonPreferences_Entry<float> TapeR, TapeG, TapeB, TapeWidth;
        public static MelonPreferences_Entry<int> TapeTurns;
        /// <summary>
        /// This entry is stored under the key TapeGap, so the cfg file shows TapeGap, not
        /// TapeOffset. Renaming the field is harmless, but changing the key string would drop
        /// values users have already saved.
        /// </summary>
        public static MelonPreferences_Entry<float> TapeOffset;
        public static MelonPreferences_Entry<int> TapeAxis, TapePattern;
        public static MelonPreferences_Entry<bool> TapeRandom;
        public static MelonPreferences_Entry<int> TapeFinish;
        public static MelonPreferences_Entry<float> TapeThickness;
        public static MelonPreferences_Entry<bool> TapeErase;
        public static MelonPreferences_Entry<int> TapeWear;
        public static MelonPreferences_Entry<bool> TapeTail;
        public static MelonPreferences_Entry<int> TapeColorMode;
        /// <summary>
        /// Both thresholds default to 0.6, and Sanitize keeps them within 0.1..0.95.
        /// </summary>
        public static MelonPreferences_Entry<float> GripThreshold, ButtonThreshold;
        /// <summary>
        /// The four method strings default to empty and are never range-checked.
        /// </summary>
        public static MelonPreferences_Entry<string> GripMethod, TriggerMethod, PrimaryMethod, SecondaryMethod;

        public static void Init()
        {
            // The category identifiers double as the section names in MelonPreferences.cfg.
            // Changing one would create a fresh section with defaults instead of reading the saved
            // values.
            Main = MelonPreferences.CreateCategory("Sling");
            Style = MelonPreferences.CreateCategory("Sling_Style");
            Wear = MelonPreferences.CreateCategory("Sling_Wear");

            // The default of 0 means both new installs and files without this key run the
            // migration block once.
            ConfigVersion = Main.CreateEntry("ConfigVersion", 0);
            Enabled = Main.CreateEntry("Enabled", true);
            Notifications = Main.CreateEntry("Notifications", true);
            Haptics = Main.CreateEntry("Haptics", true);
            Sounds = Main.CreateEntry("Sounds", true);
            SoundVolume = Main.CreateEntry("SoundVolume", 0.5f);

            // These physics defaults all sit inside the Sanitize ranges. For example, StrapLength
            // 1.1 lies in 0.5..2.5 and Segments 14 lies in 6..32, so a new file never counts as
            // corrected.
            StrapLength = Main.CreateEntry("StrapLength", 1.1f);
            Stiffness = Main.CreateEntry("Stiffness", 400f);
            Damping = Main.CreateEntry("Damping", 30f);
            MaxAccel = Main.CreateEntry("MaxAccel", 80f);
            Segments = Main.CreateEntry("Segments", 14);
            StrapWidth = Main.CreateEntry("StrapWidth", 0.035f);
            StrapModel = Main.CreateEntry("StrapModel", 0);
            ShowHardware = Main.CreateEntry("ShowHardware", true);
            Charm = Main.CreateEntry("Charm", 0);
            EndFitting = Main.CreateEntry("EndFitting", 0);
            Adjuster = Main.CreateEntry("Adjuster", 0);
            Finish = Main.CreateEntry("Finish", 0);
            SmartLength = Main.CreateEntry("SmartLength", true);
            Clank = Main.CreateEntry("Clank", true);
            StretchThin = Main.CreateEntry("StretchThin", true);
            AutoFitLength = Main.CreateEntry("AutoFitLength", true);
            WorldCollision = Main.CreateEntry("WorldCollision", true);
            MountMode = Main.CreateEntry("MountMode", 1);
            MountStyle = Main.CreateEntry("MountStyle", 0);
            HookAnimation = Main.CreateEntry("HookAnimation", true);
            SceneLight = Main.CreateEntry("SceneLight", 0.8f);
            BodyCollision = Main.CreateEntry("BodyCollision", true);
            ItemCollision = Main.CreateEntry("ItemCollision", true);
            MaterialSounds = Main.CreateEntry("MaterialSounds", true);
            TensionBuzz = Main.CreateEntry("TensionBuzz", true);
            Breakaway = Main.CreateEntry("Breakaway", 0);
            LowDetail = Main.CreateEntry("LowDetail", false);
            BodyShadow = Main.CreateEntry("BodyShadow", true);
            SoftSwing = Main.CreateEntry("SoftSwing", true);
            AutoSecond = Main.CreateEntry("AutoSecond", false);
            ShotReaction = Main.CreateEntry("ShotReaction", true);
            // GlowStitches is created in Style even though it is declared beside Main entries.
            GlowStitches = Style.CreateEntry("GlowStitches", false);
            BuzzStrength = Main.CreateEntry("BuzzStrength", 1.0f);
            StretchBuzz = Main.CreateEntry("StretchBuzz", 1.0f);
            CarryPick = Main.CreateEntry("CarryPick", 2);
            LookButton = Main.CreateEntry("LookButton", 0);
            DirtMode = Style.CreateEntry("DirtMode", 1);
            Language = Main.CreateEntry("Language", 0);
            ShowTips = Main.CreateEntry("ShowTips", true);
            ShareStraps = Main.CreateEntry("ShareStraps", true);
            SeeStraps = Main.CreateEntry("SeeStraps", true);
            TipsSeen = Main.CreateEntry("TipsSeen", 0);
            GrabHint = Main.CreateEntry("GrabHint", true);
            HoverTick = Main.CreateEntry("HoverTick", true);
            HandLength = Main.CreateEntry("HandLength", true);
            PropCollision = Main.CreateEntry("PropCollision", true);
            HandCollision = Main.CreateEntry("HandCollision", true);
            WeightFeel = Main.CreateEntry("WeightFeel", 0.7f);
            SwapByHand = Main.CreateEntry("SwapByHand", true);
            TwoPoint = Main.CreateEntry("TwoPoint", true);
            StrapHints = Main.CreateEntry("StrapHints", true);
            MaxStraps = Main.CreateEntry("MaxStraps", 4);
            AutoSimplify = Main.CreateEntry("AutoSimplify", true);
            StripeFx = Style.CreateEntry("StripeFx", 0);
            GrabRadius = Main.CreateEntry("GrabRadius", 0.14f);
            WearRadius = Main.CreateEntry("WearRadius", 0.20f);
            DetachDistance = Main.CreateEntry("DetachDistance", 0.30f);
            ShowHints = Main.CreateEntry("ShowHints", true);
            CrossBody = Main.CreateEntry("CrossBody", false);
            QuickDraw = Main.CreateEntry("QuickDraw", true);
            QuickDrawRadius = Main.CreateEntry("QuickDrawRadius", 0.30f);
            BodySize = Main.CreateEntry("BodySize", 1.0f);
            BodyTurnZone = Main.CreateEntry("BodyTurnZone", 40f);
            RememberGuns = Main.CreateEntry("RememberGuns", true);
            AutoAttach = Main.CreateEntry("AutoAttach", 1);
            CalibHand = Main.CreateEntry("CalibHand", 1);
            CalibButton = Main.CreateEntry("CalibButton", 0);
            LaserAxis = Main.CreateEntry("LaserAxis", 0);
            LaserTilt = Main.CreateEntry("LaserTilt", 0f);
            LaserRange = Main.CreateEntry("LaserRange", 3.0f);
            DotSize = Main.CreateEntry("DotSize", 0.03f);
            ColorR = Style.CreateEntry("ColorR", 0.08f);
            ColorG = Style.CreateEntry("ColorG", 0.08f);
            ColorB = Style.CreateEntry("ColorB", 0.08f);
            TextureMode = Style.CreateEntry("TextureMode", 0);
            AccentR = Style.CreateEntry("AccentR", 0.95f);
            AccentG = Style.CreateEntry("AccentG", 0.40f);
            AccentB = Style.CreateEntry("AccentB", 0.05f);
            Stripe = Style.CreateEntry("Stripe", 0);
            Slot1 = Style.CreateEntry("Slot1", "");
            Slot2 = Style.CreateEntry("Slot2", "");
            Slot3 = Style.CreateEntry("Slot3", "");
            MatchGun = Style.CreateEntry("MatchGun", false);
            TensionColor = Style.CreateEntry("TensionColor", false);
            Charm2 = Style.CreateEntry("Charm2", 0);
            WearLevel = Style.CreateEntry("WearLevel", 0);
            NeonMode = Style.CreateEntry("NeonMode", 0);
            Patch = Style.CreateEntry("Patch", 0);
            // TagText is free text that Sanitize never checks, so any string from the file is kept
            // as it is.
            TagText = Style.CreateEntry("TagText", "BONELAB/SLING");
            CustomPicture = Style.CreateEntry("CustomPicture", 0);
            TapeR = Style.CreateEntry("TapeR", 0.95f);
            TapeG = Style.CreateEntry("TapeG", 0.80f);
            TapeB = Style.CreateEntry("TapeB", 0.05f);
            TapeWidth = Style.CreateEntry("TapeWidth", 0.04f);
            TapeTurns = Style.CreateEntry("TapeTurns", 3);
            TapeOffset = Style.CreateEntry("TapeGap", 0.001f);
            TapeAxis = Style.CreateEntry("TapeAxis", 0);
            TapePattern = Style.CreateEntry("TapePattern", 0);
            TapeRandom = Style.CreateEntry("TapeRandom", false);
            TapeFinish = Style.CreateEntry("TapeFinish", 1);
            // The tape defaults here must match those in ResetTape, since both are written out by
            // hand.
            TapeThickness = Style.CreateEntry("TapeThickness", 0.0006f);
            TapeErase = Style.CreateEntry("TapeErase", false);
            TapeWear = Style.CreateEntry("TapeWear", 0);
            TapeTail = Style.CreateEntry("TapeTail", true);
            TapeColorMode = Style.CreateEntry("TapeColorMode", 0);
            GripThreshold = Main.CreateEntry("GripThreshold", 0.6f);
            ButtonThreshold = Main.CreateEntry("ButtonThreshold", 0.6f);
            GripMethod = Main.CreateEntry("GripMethod", "");
            TriggerMethod = Main.CreateEntry("TriggerMethod", "");
            PrimaryMethod = Main.CreateEntry("PrimaryMethod", "");
            SecondaryMethod = Main.CreateEntry("SecondaryMethod", "");

            // Called only after every entry exists and before Sanitize, so anything it reads here
            // still holds the unclamped file values.
            WearPoints.Init();

            // Runs before the migration, so clamping and its possible save happen first. The
            // migration then writes its own fixed values on top.
            Sanitize();
            // For a file below version 1, the strap colour, TensionColor and StrapWidth are forced
            // back to their defaults whatever the file held. For example, ColorR 0.5 with
            // ConfigVersion 0 ends up as 0.08. Setting the version to 1 and saving keeps this from
            // running again.
            if (ConfigVersion.Value < 1)
            {
                ColorR.Value = 0.08f; ColorG.Value = 0.08f; ColorB.Value = 0.08f;
                TensionColor.Value = false;
                StrapWidth.Value = 0.035f;
                ConfigVersion.Value = 1;
                Save();
            }
        }

        /// <summary>
        /// Clamps a float into min..max, writing back and counting only when the value changed. NaN
        /// is mapped to min explicitly because Math.Max and Math.Min pass NaN through. Since NaN !=
        /// min, that case is also counted. For example, StrapLength 3.0 becomes 2.5 and Corrected
        /// rises by 1, while infinities clamp to the nearest bound.
        /// </summary>
        private static void Fix(MelonPreferences_Entry<float> e, float min, float max)
        {
            float v = e.Value;
            float c = float.IsNaN(v) ? min : System.Math.Max(min, System.Math.Min(max, v));
            if (c != v) { e.Value = c; Corrected++; }
        }

        /// <summary>
        /// The integer counterpart, which clamps the same way with no NaN case. For example,
        /// Segments 40 becomes 32 and Segments 2 becomes 6.
        /// </summary>
        private static void Fix(MelonPreferences_Entry<int> e, int min, int max)
        {
            int v = e.Value;
            int c = System.Math.Max(min, System.Math.Min(max, v));
            if (c != v) { e.Value = c; Corrected++; }
        }

        // The config file is hand editable, so make sure no value far outside its
        // range can break math later.
        public static int Corrected;

        /// <summary>
        /// Public, so it can run again after Init. Each call recounts from zero and clamps every
        /// listed entry against fixed bounds or bounds derived from other types' collections.
        /// </summary>
        public static void Sanitize()
        {
            // Resetting the counter here means the warning below reports only what this call
            // changed.
            Corrected = 0;
            Fix(SoundVolume, 0f, 1f);
            Fix(BuzzStrength, 0.2f, 1.5f);
            Fix(StretchBuzz, 0.2f, 1.5f);
            Fix(CarryPick, 0, 2);
            Fix(LookButton, 0, 2);
            Fix(DirtMode, 0, 3);
            Fix(Language, 0, 1);
            Fix(TipsSeen, 0, 65535);
            Fix(StrapLength, 0.5f, 2.5f);
            Fix(Stiffness, 50f, 2000f);
            Fix(Damping, 1f, 200f);
            Fix(MaxAccel, 15f, 400f);
            Fix(StrapWidth, 0.003f, 0.1f);
            Fix(Segments, 6, 32);
            Fix(SceneLight, 0f, 1f);
            Fix(WeightFeel, 0f, 2f);
            Fix(GrabRadius, 0.03f, 0.6f);
            Fix(WearRadius, 0.05f, 0.8f);
            Fix(DetachDistance, 0.05f, 1.2f);
            Fix(QuickDrawRadius, 0.05f, 0.8f);
            Fix(BodySize, 0.5f, 2f);
            Fix(BodyTurnZone, 0f, 120f);
            Fix(GripThreshold, 0.1f, 0.95f);
            Fix(ButtonThreshold, 0.1f, 0.95f);
            Fix(LaserTilt, -90f, 90f);
            Fix(LaserRange, 0.5f, 10f);
            Fix(DotSize, 0.005f, 0.15f);
            Fix(ColorR, 0f, 1f);
            Fix(ColorG, 0f, 1f);
            Fix(ColorB, 0f, 1f);
            Fix(AccentR, 0f, 1f);
            Fix(AccentG, 0f, 1f);
            Fix(AccentB, 0f, 1f);
            Fix(TapeR, 0f, 1f);
            Fix(TapeG, 0f, 1f);
            Fix(TapeB, 0f, 1f);
            Fix(TapeWidth, 0.005f, 0.2f);
            Fix(TapeTurns, 1, 8);
            Fix(TapeOffset, 0f, 0.03f);
            Fix(TapeAxis, 0, 3);
            // The upper bound follows the TapePatterns collection size. If the collection were
            // empty, the bound would be -1, and Fix would still yield 0 because Math.Max with min
            // 0 is applied last.
            Fix(TapePattern, 0, TapePatterns.Count - 1);
            Fix(TapeFinish, 0, 4);
            Fix(TapeThickness, 0.0002f, 0.003f);
            Fix(TapeWear, 0, 3);
            Fix(TapeColorMode, 0, 2);
            Fix(StripeFx, 0, 2);
            // Finish is bounded by Finishes.Count itself, while TapePattern, Patch and TextureMode
            // use their size minus one.
            Fix(Finish, 0, Finishes.Count);
            Fix(MountMode, 0, 2);
            Fix(MountStyle, 0, 2);
            Fix(Breakaway, 0, 3);
            Fix(AutoAttach, 0, 2);
            Fix(CalibHand, 0, 1);
            Fix(CalibButton, 0, 3);
            Fix(LaserAxis, 0, 5);
            Fix(WearLevel, 0, 3);
            Fix(NeonMode, 0, 3);
            // The patch index is bounded by the length of TextArt.PatchNames.
            Fix(Patch, 0, TextArt.PatchNames.Length - 1);
            Fix(MaxStraps, 1, 8);
            // The texture index is bounded by Textures.Count minus one.
            Fix(TextureMode, 0, Textures.Count - 1);
            // TapeErase is forced off on every call without adding to Corrected. On its own this
            // change therefore does not trigger the save below and stays in memory unless
            // something else saves.
            TapeErase.Value = false;

            // The file is rewritten only when at least one value was clamped. A clean config
            // leaves the file untouched apart from any save made by the migration.
            if (Corrected > 0)
            {
                MelonLogger.Warning($"[Sling] {Corrected} value(s) in MelonPreferences.cfg were out of range and were put back into range.");
                Save();
            }
        }

        /// <summary>
        /// Restores all fifteen tape entries to the same defaults Init gives them, then saves
        /// immediately. Other style entries are left alone.
        /// </summary>
        public static void ResetTape()
        {
            TapeR.Value = 0.95f; TapeG.Value = 0.80f; TapeB.Value = 0.05f;
            TapeWidth.Value = 0.04f; TapeTurns.Value = 3; TapeOffset.Value = 0.001f;
            TapeAxis.Value = 0; TapePattern.Value = 0; TapeRandom.Value = false; TapeFinish.Value = 1;
            TapeThickness.Value = 0.0006f; TapeErase.Value = false; TapeWear.Value = 0; TapeTail.Value = true; TapeColorMode.Value = 0;
            Save();
        }

        /// <summary>
        /// Any exception from writing the file is discarded. Callers such as Sanitize and ResetTape
        /// cannot tell whether the save succeeded, and the in-memory values remain changed either
        /// way.
        /// </summary>
        public static void Save()
        {
            try { MelonPreferences.Save(); } catch { }
        }
    }
}
