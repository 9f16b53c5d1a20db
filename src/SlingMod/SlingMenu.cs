/*
 * Builds the mod's whole in-game BoneMenu tree under a single "Sling" root page. Each control is
 * bound to a MelonPreferences entry on SlingSettings or calls a method on another class. Every
 * sub-page is built through Section, so an exception in one builder is logged and only that page
 * is left incomplete. The Add* helpers show an entry's value as it is when the menu is built and
 * write each change straight back to that entry. How many presets, themes and tape colours appear
 * depends on the lengths of the arrays those classes expose.
 */
using System;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace SlingMod
{
    /// <summary>
    /// Holds no fields of its own. Every choice lives in a preferences entry or in the class a
    /// button calls, so rebuilding the menu loses nothing.
    /// </summary>
    internal static class SlingMenu
    {
        /// <summary>
        /// Top-level entry point. It creates the root page, puts the three most-used controls
        /// directly on it, and builds the five themed sub-pages in the order they are listed.
        /// </summary>
        public static void Build()
        {
            // The root page is created outside Section, so an exception here is not caught and
            // stops the whole build.
            Page page = Page.Root.CreatePage("Sling", Color.white, 0, true);

            // Each element is labelled with Lang.T(...), the translated text, while the English
            // string stays in the code.
            AddBool(page, Lang.T("Enabled"), SlingSettings.Enabled);
            // The method group is passed as the button's callback. Nothing runs until the player
            // presses the button.
            page.CreateFunction(Lang.T("Attach strap to last held item"), Color.green,
                StrapManager.AttachToLastHeld);
            page.CreateFunction(Lang.T("Calibrate strap on last held item"), Color.cyan,
                Calibration.StartForLastHeld);

            // Each sub-page goes through Section, so an exception while building one of them is
            // logged and the next line still runs.
            Section(page, Lang.T("Wrap tape"), BuildTape);
            Section(page, Lang.T("Wear spots"), BuildWear);
            Section(page, Lang.T("Color and look"), BuildLook);
            Section(page, Lang.T("Remove and forget"), BuildRemove);
            Section(page, Lang.T("Settings"), BuildSettings);
        }

        // один раздел меню: если над ним что-то упадёт, в игре остальное
        // всё равно откроется
        private static Page Section(Page parent, string name, Action<Page> build)
        {
            // Stays null if CreatePage itself throws, and the caller then receives null.
            Page child = null;
            try
            {
                child = parent.CreatePage(name, Color.white, 0, true);
                // The builder fills the child page inside the same try. If it throws halfway, the
                // page keeps the elements added so far and the rest are missing.
                build(child);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace, together with the
                // page name so the failing section can be found.
                MelonLogger.Error("[Sling] Menu page '" + name + "' could not be built: " + ex.Message);
            }

            // Every call shown here discards this return value. Pages are reached only through the
            // menu itself.
            return child;
        }

        /// <summary>
        /// Buttons that undo things. Red marks the ones that affect every strap or every saved gun
        /// instead of only the last held item.
        /// </summary>
        private static void BuildRemove(Page page)
        {
            page.CreateFunction(Lang.T("Take strap off body"), Color.white,
                StrapManager.DetachAllFromBody);
            page.CreateFunction(Lang.T("Remove strap from last held item"), Color.yellow,
                StrapManager.RemoveFromLastHeld);
            page.CreateFunction(Lang.T("Remove all straps"), Color.red,
                StrapManager.ClearAll);
            page.CreateFunction(Lang.T("Remove all tape from last held item"), Color.yellow,
                TapeTool.RemoveAllOnLastHeld);
            page.CreateFunction(Lang.T("Forget saved settings of last held gun"), Color.yellow,
                StrapManager.ResetLastHeld);
            page.CreateFunction(Lang.T("Forget all saved guns"), Color.red,
                () =>
                {
                    // Forgets first and then confirms, so the notification appears only if
                    // ForgetAll returns without throwing.
                    GunMemory.ForgetAll();
                    Notify.Send("Sling", "All saved guns were forgotten.", 2.0f);
                });
        }

        /// <summary>
        /// Tape controls: start, stop and undo buttons, an eraser toggle, and nested sub-pages for
        /// colours, shape and wear. The reset button comes last.
        /// </summary>
        private static void BuildTape(Page page)
        {
            page.CreateFunction(Lang.T("Start wrapping (last held item)"), Color.green,
                TapeTool.StartForLastHeld);
            page.CreateFunction(Lang.T("Stop wrapping"), Color.yellow,
                () => TapeTool.Stop(true));
            page.CreateFunction(Lang.T("Undo last wrap on last held item"), Color.white,
                TapeTool.UndoLastOnLastHeld);
            // The eraser flag is a plain preference. Whatever reads it decides what the trigger
            // does.
            AddBool(page, Lang.T("Eraser mode (the trigger takes off the wrap you aim at)"), SlingSettings.TapeErase);

            Section(page, Lang.T("Tape colors"), p =>
            {
                // The first six palette entries go on this page and the next six on "More colors".
                // This keeps each page short.
                for (int i = 0; i < 6; i++)
                {
                    AddTapePreset(p, i);
                }

                // The nested Section catches its own failures, so a bad index in here does not
                // stop the "Your own color" page below from being built.
                Section(p, Lang.T("More colors"), q =>
                {
                    for (int i = 6; i < 12; i++)
                    {
                        AddTapePreset(q, i);
                    }

                    // Takes every name from index 12 up to the end of TapePresets.Names. If there
                    // are 12 names or fewer the loop body never runs, but the page is still
                    // created, empty.
                    Section(q, Lang.T("Even more colors"), r =>
                    {
                        // новые палитры дописываются в TapePresets.Names
                        // сами, без правок меню
                        for (int i = 12; i < TapePresets.Names.Length; i++)
                        {
                            AddTapePreset(r, i);
                        }
                    });
                });
                // Three channel sliders that write TapeR, TapeG and TapeB directly. What uses them
                // is decided outside the menu.
                Section(p, Lang.T("Your own color (RGB)"), q =>
                {
                    // A step of 0.05 between 0 and 1 gives 21 positions per channel, for example
                    // 0, 0.05 … 0.95, 1.
                    AddFloat(q, Lang.T("Red"), SlingSettings.TapeR, 0.05f, 0f, 1f);
                    AddFloat(q, Lang.T("Green"), SlingSettings.TapeG, 0.05f, 0f, 1f);
                    AddFloat(q, Lang.T("Blue"), SlingSettings.TapeB, 0.05f, 0f, 1f);
                });
            });

            Section(page, Lang.T("Shape and pattern"), p =>
            {
                // The enum type passed here only decides which names the selector cycles through.
                // The stored value is still the int in the preference entry.
                AddEnum(p, Lang.T("Pattern"), typeof(TapePatternKind), SlingSettings.TapePattern);
                AddEnum(p, Lang.T("Finish"), typeof(TapeFinishKind), SlingSettings.TapeFinish);
                AddFloat(p, Lang.T("Tape width (m)"), SlingSettings.TapeWidth, 0.005f, 0.01f, 0.12f);
                // An int setting shown with a float slider. With a step of 1 between 1 and 8,
                // AddInt rounds the value back to an int.
                AddInt(p, Lang.T("Turns around the part"), SlingSettings.TapeTurns, 1f, 1f, 8f);
                AddFloat(p, Lang.T("Gap to the part (m)"), SlingSettings.TapeOffset, 0.0005f, 0f, 0.01f);
                // The minimum and the step are both 0.0002, so the thinnest possible tape is one
                // step above zero.
                AddFloat(p, Lang.T("Thickness (m)"), SlingSettings.TapeThickness, 0.0002f, 0.0002f, 0.003f);
                AddEnum(p, Lang.T("Wind around (Auto = best guess)"), typeof(TapeAxisKind), SlingSettings.TapeAxis);
            });

            Section(page, Lang.T("Wear and color of new wraps"), p =>
            {
                AddEnum(p, Lang.T("Color of new wraps"), typeof(TapeColorModeKind), SlingSettings.TapeColorMode);
                AddBool(p, Lang.T("New random color after every wrap"), SlingSettings.TapeRandom);
                AddEnum(p, Lang.T("Wear (dirt, frayed edges, wrinkles)"), typeof(TapeWearKind), SlingSettings.TapeWear);
                AddBool(p, Lang.T("Loose end (the last bit lifts off the part)"), SlingSettings.TapeTail);
            });

            // Resetting changes the entries, but sliders already built keep the value they were
            // created with. The notification therefore asks the player to reopen the menu.
            page.CreateFunction(Lang.T("Reset the tape settings"), Color.yellow,
                () =>
                {
                    SlingSettings.ResetTape();
                    Notify.Send("Wrap tape", "Tape settings are back to normal. Close and open the menu to see the sliders.",
                        3.0f);
                });
        }

        /// <summary>
        /// Adds one colour button for palette entry `index`. TapePresets.Colors must have at least
        /// as many entries as Names, otherwise the lookup throws and Section logs it.
        /// </summary>
        private static void AddTapePreset(Page page, int index)
        {
            // The swatch is lightened 20% toward white so dark colours stay readable. For example,
            // black (0,0,0) is shown as (0.2,0.2,0.2), and an alpha of 1 stays 1.
            Color sample = Color.Lerp(TapePresets.Colors[index], Color.white, 0.2f);
            // `index` is a parameter, so each call's lambda captures its own copy and every button
            // applies its own palette entry.
            page.CreateFunction(Lang.Tape(TapePresets.Names[index]), sample, () =>
            {
                TapePresets.Apply(index);
                // The notification shows the untranslated name from TapePresets.Names. The button
                // label goes through Lang.Tape.
                Notify.Send("Tape color", TapePresets.Names[index], 1.5f);
            });
        }

        /// <summary>
        /// Builds the wear-spot pages. It starts with whole-body carry presets, then one sub-page
        /// per body spot grouped by region, then the hanging, mount and body-size options.
        /// </summary>
        private static void BuildWear(Page page)
        {
            Section(page, Lang.T("Carry presets (which spots are on)"), p =>
            {
                for (int i = 0; i < CarryPresets.All.Length; i++)
                {
                    // A C# for loop shares one variable across iterations. Without this copy,
                    // every button would apply CarryPresets.All.Length, an index past the end.
                    int preset = i;
                    p.CreateFunction(Lang.T(CarryPresets.All[i].Name), Color.cyan,
                        () => CarryPresets.Apply(preset));
                }
            });

            Section(page, Lang.T("Upper body"), p =>
            {
                // AddSpot builds a separate sub-page for each spot listed. The order of these
                // calls is the order shown in the menu.
                AddSpot(p, WearSlot.LeftShoulder);
                AddSpot(p, WearSlot.RightShoulder);
                AddSpot(p, WearSlot.Neck);
                AddSpot(p, WearSlot.Chest);
                AddSpot(p, WearSlot.Back);
            });
            Section(page, Lang.T("Waist and hips"), p =>
            {
                AddSpot(p, WearSlot.Belly);
                AddSpot(p, WearSlot.LowerBack);
                AddSpot(p, WearSlot.LeftHip);
                AddSpot(p, WearSlot.RightHip);
                // Custom is grouped with the waist spots. AddSpot adds the "Save here" buttons
                // only to this slot.
                AddSpot(p, WearSlot.Custom);
            });
            Section(page, Lang.T("Legs"), p =>
            {
                AddSpot(p, WearSlot.LeftThigh);
                AddSpot(p, WearSlot.RightThigh);
                AddSpot(p, WearSlot.LeftShin);
                AddSpot(p, WearSlot.RightShin);
            });

            Section(page, Lang.T("Where a gun hangs (memory and size)"), p =>
            {
                // The enum value chosen here is stored as an int in CarryPick. Acting on it is
                // left to other code.
                AddEnum(p, Lang.T("Which spot catches the strap"), typeof(CarryPickKind), SlingSettings.CarryPick);
                p.CreateFunction(Lang.T("Forget where the last held gun was worn"), Color.yellow,
                    StrapManager.ForgetCarryLastHeld);
            });

            Section(page, Lang.T("Mounts and hook"), p =>
            {
                AddEnum(p, Lang.T("Mounts on the body"), typeof(MountModeKind), SlingSettings.MountMode);
                AddEnum(p, Lang.T("Mount style"), typeof(MountStyleKind), SlingSettings.MountStyle);
                AddBool(p, Lang.T("Hook animation (the clip snaps on and off)"), SlingSettings.HookAnimation);
                AddBool(p, Lang.T("Second point (hang the strap on two spots by hand)"), SlingSettings.TwoPoint);
                AddBool(p, Lang.T("Both shoulders at once (the strap goes on the other shoulder too)"), SlingSettings.AutoSecond);
                AddBool(p, Lang.T("Tick when a spot is within reach"), SlingSettings.HoverTick);
                AddEnum(p, Lang.T("Breakaway (strap lets go when pulled hard)"), typeof(BreakawayKind), SlingSettings.Breakaway);
            });

            Section(page, Lang.T("Body and catching"), p =>
            {
                // The range 0.7 to 1.4 in steps of 0.05 allows 15 sizes around the average of 1.
                AddFloat(p, Lang.T("Body size (1 = average)"), SlingSettings.BodySize, 0.05f, 0.7f, 1.4f);
                AddBool(p, Lang.T("Cross-body (shoulder + opposite hip)"), SlingSettings.CrossBody);
                AddBool(p, Lang.T("Auto-fit strap length to the spot"), SlingSettings.AutoFitLength);
                AddBool(p, Lang.T("Show dots on wear spots"), SlingSettings.ShowHints);
                AddBool(p, Lang.T("Quick draw (trigger near the spot)"), SlingSettings.QuickDraw);
                AddFloat(p, Lang.T("Catch radius (m)"), SlingSettings.WearRadius, 0.01f, 0.08f, 0.5f);
                AddFloat(p, Lang.T("Take-off distance (m)"), SlingSettings.DetachDistance, 0.01f, 0.1f, 0.8f);
                // A step of 5 degrees between 0 and 90 gives 19 positions.
                AddFloat(p, Lang.T("Body turn zone (deg)"), SlingSettings.BodyTurnZone, 5f, 0f, 90f);
            });
        }

        // одно надписанное место: вкл/выкл и смещение рукой по всем трём осям
        private static void AddSpot(Page parent, WearSlot slot)
        {
            WearPoints.Spot spot = WearPoints.Spots[(int)slot];
            // The page title is spot.Name as stored, not passed through Lang.T, unlike the labels
            // inside the page.
            Section(parent, spot.Name, sp =>
            {
                // Enabled, Right, Up and Forward are the spot's own preference entries, so these
                // controls edit that spot only.
                AddBool(sp, Lang.T("Enabled"), spot.Enabled);
                // Side and forward offsets are symmetric around zero. Height allows 1.4 m below
                // the head but only 0.4 m above it.
                AddFloat(sp, Lang.T("Side (m, minus = left)"), spot.Right, 0.01f, -0.8f, 0.8f);
                AddFloat(sp, Lang.T("Height (m, minus = below head)"), spot.Up, 0.01f, -1.4f, 0.4f);
                AddFloat(sp, Lang.T("Forward (m, minus = back)"), spot.Forward, 0.01f, -0.6f, 0.6f);
                if (spot.Slot == WearSlot.Custom)
                {
                    // The bool argument selects the hand. Going by the labels, true is the right
                    // hand and false the left.
                    sp.CreateFunction(Lang.T("Save here: right hand (4 s)"), Color.green,
                        () => StrapManager.BeginSaveCustom(true));
                    sp.CreateFunction(Lang.T("Save here: left hand (4 s)"), Color.green,
                        () => StrapManager.BeginSaveCustom(false));
                }
            });
        }

        /// <summary>
        /// Same pattern as AddTapePreset, but the swatch is lightened 25% and the label goes
        /// through Lang.T.
        /// </summary>
        private static void AddStrapPreset(Page page, int index)
        {
            StrapStyle.Preset preset = StrapStyle.Presets[index];
            Color sample = Color.Lerp(preset.Color, Color.white, 0.25f);
            page.CreateFunction(Lang.T(preset.Name), sample, () =>
            {
                StrapStyle.ApplyPreset(index);
                // The name is read again when the button is pressed, so the notification shows
                // whatever that entry holds at that moment.
                Notify.Send("Sling", "Look: " + StrapStyle.Presets[index].Name, 2.0f);
            });
        }

        private static void AddThemes(Page page, int from, int to)
        {
            // Stops at `to` or at the end of Themes, whichever comes first. A range past the end
            // is cut short, and a range that starts past the end adds nothing.
            for (int i = from; i < to && i < StrapStyle.Themes.Length; i++)
            {
                // A per-iteration copy for the closure. The for-loop variable i would otherwise be
                // shared by all the buttons.
                int n = i;
                StrapStyle.Theme theme = StrapStyle.Themes[i];
                // An optional Swatch is used only when its alpha is above zero. Otherwise the
                // theme's Color is shown, lightened 35%.
                Color sample = theme.Swatch.a > 0f ? theme.Swatch : theme.Color;
                page.CreateFunction(Lang.T(theme.Name), Color.Lerp(sample, Color.white, 0.35f), () =>
                {
                    StrapStyle.ApplyTheme(n);
                    Notify.Send("Theme", StrapStyle.Themes[n].Name, 2.0f);
                });
            }
        }

        private static void BuildModel(Page page)
        {
            AddEnum(page, Lang.T("Model"), typeof(StrapModelKind), SlingSettings.StrapModel);
            page.CreateFunction(Lang.T("Next model"), Color.green, StrapStyle.NextModel);
            AddEnum(page, Lang.T("Charm on the strap"), typeof(CharmKind), SlingSettings.Charm);
            // Both charm selectors use the same CharmKind list but write to separate entries.
            AddEnum(page, Lang.T("Second charm"), typeof(CharmKind), SlingSettings.Charm2);
            AddBool(page, Lang.T("Thinner when stretched"), SlingSettings.StretchThin);
            page.CreateFunction(Lang.T("Surprise me (random look)"), Color.cyan,
                StrapStyle.Randomize);
            page.CreateFunction(Lang.T("Fitting room (on / off): a strap hangs in front of you"), Color.cyan,
                FittingRoom.Toggle);
            Section(page, Lang.T("Themes (a whole look at once)"), p =>
            {
                // Splits themes six per page. For example, with 9 themes this page shows 0–5,
                // "More themes" shows 6–8, and "Even more themes" is created empty.
                AddThemes(p, 0, 6);
                Section(p, Lang.T("More themes"), q =>
                {
                    AddThemes(q, 6, 12);
                    Section(q, Lang.T("Even more themes"), r =>
                    {
                        AddThemes(r, 12, StrapStyle.Themes.Length);
                    });
                });
            });
        }

        private static void BuildHardware(Page page)
        {
            AddBool(page, Lang.T("Show hardware (fittings, adjuster)"), SlingSettings.ShowHardware);
            AddEnum(page, Lang.T("End fitting"), typeof(FittingKind), SlingSettings.EndFitting);
            AddEnum(page, Lang.T("Adjuster"), typeof(AdjusterKind), SlingSettings.Adjuster);
            AddEnum(page, Lang.T("Metal finish"), typeof(FinishKind), SlingSettings.Finish);
            AddEnum(page, Lang.T("Stripes"), typeof(StripeKind), SlingSettings.Stripe);
            AddEnum(page, Lang.T("Stripe effect (flat bands)"), typeof(StripeFxKind), SlingSettings.StripeFx);
            Section(page, Lang.T("Accent colour (stripes, tail tip)"), p =>
            {
                AddFloat(p, Lang.T("Red"), SlingSettings.AccentR, 0.05f, 0f, 1f);
                AddFloat(p, Lang.T("Green"), SlingSettings.AccentG, 0.05f, 0f, 1f);
                AddFloat(p, Lang.T("Blue"), SlingSettings.AccentB, 0.05f, 0f, 1f);
            });
            Section(page, Lang.T("Wear, patches and lettering"), p =>
            {
                AddEnum(p, Lang.T("Wear (scratches, dirt)"), typeof(WearLevelKind), SlingSettings.WearLevel);
                AddEnum(p, Lang.T("Patch on the band (flat bands only)"), typeof(PatchKind), SlingSettings.Patch);
                AddBool(p, Lang.T("Stitches glow in the dark (flat bands)"), SlingSettings.GlowStitches);
                AddEnum(p, Lang.T("Neon glow"), typeof(NeonModeKind), SlingSettings.NeonMode);
                // Steps through the lettering texts by one in either direction. How it wraps at
                // the ends is decided by NextTagText.
                p.CreateFunction(Lang.T("Lettering: next"), Color.green,
                    () => StrapStyle.NextTagText(1));
                p.CreateFunction(Lang.T("Lettering: previous"), Color.yellow,
                    () => StrapStyle.NextTagText(-1));
                p.CreateFunction(Lang.T("Lettering: read tag.txt"), Color.cyan,
                    StrapStyle.LoadTagFile);
            });
        }

        /// <summary>
        /// A language selector that differs from AddEnum. It saves right away and asks for a
        /// restart instead of just setting the value.
        /// </summary>
        private static void AddLanguage(Page page)
        {
            // The stored int is turned into a LanguageKind value for display. Enum.ToObject
            // accepts an int even when no member matches it.
            Enum current = (Enum)Enum.ToObject(typeof(LanguageKind), SlingSettings.Language.Value);
            page.CreateEnum(Lang.T("Language / Язык (restart the game)"), Color.white, current,
                v =>
                {
                    int value = Convert.ToInt32(v);
                    // Choosing the language already set does nothing, so no save happens and no
                    // notification appears.
                    if (value == SlingSettings.Language.Value)
                    {
                        return;
                    }

                    SlingSettings.Language.Value = value;
                    // Saved immediately so the choice survives even if the game is closed before
                    // settings are saved anywhere else.
                    SlingSettings.Save();
                    Notify.Send("Language", "Restart the game to change the language of the menu.", 5.0f);
                });
        }

        private static void BuildPaint(Page page)
        {
            page.CreateFunction(Lang.T("Paint strap on last held item"), Color.green,
                StrapManager.PaintLastHeld);
            page.CreateFunction(Lang.T("Paint ALL straps with this look"), Color.green,
                StrapManager.PaintAll);
            page.CreateFunction(Lang.T("Strap on last held item follows global look"), Color.white,
                StrapManager.UnpaintLastHeld);
            // Creates three look-slot pages numbered 1 to 3.
            for (int slot = 1; slot <= 3; slot++)
            {
                // Copied per iteration so each slot page's buttons save and load their own slot
                // number, not 4.
                int n = slot;
                // The number is appended after translation, so the translated text has to read
                // correctly with a number after it.
                Section(page, Lang.T("Look slot ") + n, p =>
                {
                    p.CreateFunction(Lang.T("Save the current look here"), Color.green,
                        () => StrapManager.SaveSlot(n));
                    p.CreateFunction(Lang.T("Use this look"), Color.cyan,
                        () => StrapManager.LoadSlot(n));
                });
            }

            page.CreateFunction(Lang.T("Next of the saved looks"), Color.cyan,
                StrapManager.NextSlot);
            AddEnum(page, Lang.T("Button for the next look (hold a strap)"), typeof(LookButtonKind), SlingSettings.LookButton);
        }

        /// <summary>
        /// The two buttons change the length by ±0.1 per press. How the change is applied and
        /// limited is left to AdjustLengthLastHeld.
        /// </summary>
        private static void BuildLength(Page page)
        {
            page.CreateFunction(Lang.T("Longer (last held item)"), Color.green,
                () => StrapManager.AdjustLengthLastHeld(0.1f));
            page.CreateFunction(Lang.T("Shorter (last held item)"), Color.yellow,
                () => StrapManager.AdjustLengthLastHeld(-0.1f));
            page.CreateFunction(Lang.T("Automatic length (last held item)"), Color.white,
                StrapManager.ResetLengthLastHeld);
            AddBool(page, Lang.T("Smart length: longer guns get longer straps"), SlingSettings.SmartLength);
        }

        private static void BuildLook(Page page)
        {
            Section(page, Lang.T("Presets"), p =>
            {
                // The presets are listed in a fixed order, so index 8 appears between 2 and 3.
                // Together with the next list, this covers indices 0 to 13 exactly once.
                foreach (int i in new[] { 0, 1, 2, 8, 3, 4 })
                {
                    AddStrapPreset(p, i);
                }

                Section(p, Lang.T("More presets"), q =>
                {
                    // With fewer than 14 presets, the first missing index throws. Section logs it
                    // and that page keeps only the buttons added before the failure.
                    foreach (int i in new[] { 5, 6, 7, 9, 10, 11, 12, 13 })
                    {
                        AddStrapPreset(q, i);
                    }
                });

                Section(p, Lang.T("Camo and weaves"), q =>
                {
                    // Every preset from index 14 to the end goes under "Camo and weaves". If there
                    // are only 14 presets, this page is empty.
                    for (int i = 14; i < StrapStyle.Presets.Length; i++)
                    {
                        AddStrapPreset(q, i);
                    }
                });
            });
            // Texture, colour, model, hardware, paint, length and dirt each get their own
            // sub-page. A failing builder costs only its own page.
            AddEnum(page, Lang.T("Texture"), typeof(TextureKind), SlingSettings.TextureMode);
            Section(page, Lang.T("Color"), p =>
            {
                AddFloat(p, Lang.T("Red"), SlingSettings.ColorR, 0.05f, 0f, 1f);
                AddFloat(p, Lang.T("Green"), SlingSettings.ColorG, 0.05f, 0f, 1f);
                AddFloat(p, Lang.T("Blue"), SlingSettings.ColorB, 0.05f, 0f, 1f);
                AddBool(p, Lang.T("Match gun color (if readable)"), SlingSettings.MatchGun);
                AddBool(p, Lang.T("Turn red when stretched"), SlingSettings.TensionColor);
                // The picture buttons call into Textures. The menu does not track which picture is
                // selected.
                p.CreateFunction(Lang.T("Reload the chosen picture"), Color.white,
                    Textures.ReloadCustom);
                p.CreateFunction(Lang.T("Next picture (pictures folder)"), Color.green,
                    () => Textures.NextPicture(1));
                p.CreateFunction(Lang.T("Previous picture"), Color.yellow,
                    () => Textures.NextPicture(-1));
            });

            Section(page, Lang.T("Strap model"), BuildModel);
            Section(page, Lang.T("Hardware and stripes"), BuildHardware);
            Section(page, Lang.T("Paint and look slots"), BuildPaint);

            Section(page, Lang.T("Strap length"), BuildLength);

            Section(page, Lang.T("Dirt and cleaning"), p =>
            {
                AddEnum(p, Lang.T("Dirt (the strap gets dirty with use)"), typeof(DirtModeKind), SlingSettings.DirtMode);
                p.CreateFunction(Lang.T("Wash the strap on the last held item"), Color.cyan,
                    StrapManager.CleanLastHeld);
                p.CreateFunction(Lang.T("Wash ALL straps"), Color.cyan,
                    StrapManager.CleanAll);
            });
        }

        private static void BuildCalibration(Page page)
        {
            page.CreateFunction(Lang.T("Laser test (20 s)"), Color.white,
                Calibration.StartLaserTest);
            page.CreateFunction(Lang.T("Cancel calibration"), Color.yellow,
                () => Calibration.Cancel(true));
            // Three enum selectors for the laser, each stored as an int in its own preference
            // entry.
            AddEnum(page, Lang.T("Laser hand"), typeof(HandChoice), SlingSettings.CalibHand);
            AddEnum(page, Lang.T("Place button"), typeof(Btn), SlingSettings.CalibButton);
            AddEnum(page, Lang.T("Laser direction"), typeof(LaserAxis), SlingSettings.LaserAxis);
            // Tilt runs from −80 to 80 degrees in 5-degree steps, which is 33 positions.
            AddFloat(page, Lang.T("Laser tilt (deg, plus = up)"), SlingSettings.LaserTilt, 5f, -80f, 80f);
            AddFloat(page, Lang.T("Laser range (m)"), SlingSettings.LaserRange, 0.5f, 1f, 8f);
            AddFloat(page, Lang.T("Dot size (m)"), SlingSettings.DotSize, 0.005f, 0.01f, 0.08f);
        }

        private static void BuildGuns(Page page)
        {
            AddBool(page, Lang.T("Remember guns (strap, paint, tape)"), SlingSettings.RememberGuns);
            AddEnum(page, Lang.T("Auto-attach strap on grab"), typeof(AutoMode), SlingSettings.AutoAttach);
            AddBool(page, Lang.T("Move the strap to the item in your other hand (trigger)"), SlingSettings.SwapByHand);
            // Limit on how many straps exist at once, from 1 to 8, stored as an int through
            // AddInt's rounding.
            AddInt(page, Lang.T("Most straps at the same time"), SlingSettings.MaxStraps, 1f, 1f, 8f);
            page.CreateFunction(Lang.T("Share my look (copy + look_export.txt)"), Color.cyan,
                StrapStyle.ExportLook);
            page.CreateFunction(Lang.T("Take a look (clipboard or look_import.txt)"), Color.cyan,
                StrapStyle.ImportLook);
            page.CreateFunction(Lang.T("Write a diagnostics report"), Color.white,
                Diagnostics.Write);
            // The safety page sits under "Guns, sharing and diagnostics", not directly under
            // Settings.
            Section(page, Lang.T("Safety and backups"), BuildSafety);
        }

        private static void BuildSafety(Page page)
        {
            AddBool(page, Lang.T("Simplify by itself when slow"), SlingSettings.AutoSimplify);
            page.CreateFunction(Lang.T("Run the self-test (selftest.txt)"), Color.green,
                SelfTest.Run);
            page.CreateFunction(Lang.T("Write one support file (support.txt)"), Color.cyan,
                Support.Write);
            page.CreateFunction(Lang.T("Clean up objects left behind (no strap or tape in use)"), Color.white,
                Cleanup.Run);
            page.CreateFunction(Lang.T("Back up my settings"), Color.white,
                SettingsBackup.Backup);
            page.CreateFunction(Lang.T("Restore my settings from the backup"), Color.yellow,
                SettingsBackup.Restore);
            // In red because it resets every setting, not just one group.
            page.CreateFunction(Lang.T("Reset ALL settings to normal"), Color.red,
                SettingsBackup.ResetAll);
        }

        private static void BuildRealism(Page page)
        {
            Section(page, Lang.T("What the strap lies on"), p =>
            {
                AddBool(p, Lang.T("Floor and walls"), SlingSettings.WorldCollision);
                AddBool(p, Lang.T("Your body"), SlingSettings.BodyCollision);
                AddBool(p, Lang.T("The gun it hangs from"), SlingSettings.ItemCollision);
                AddBool(p, Lang.T("Loose objects (props)"), SlingSettings.PropCollision);
                AddBool(p, Lang.T("Your hands"), SlingSettings.HandCollision);
            });

            Section(page, Lang.T("Light, shadow and motion"), p =>
            {
                // A step of 0.1 between 0 and 1 gives 11 positions. 0 is labelled as fixed light.
                AddFloat(p, Lang.T("Level light on the strap (0 = fixed)"), SlingSettings.SceneLight, 0.1f, 0f, 1f);
                AddBool(p, Lang.T("Shadow of the strap on your body"), SlingSettings.BodyShadow);
                AddBool(p, Lang.T("Soft swing (buckles and charms swing when you move)"), SlingSettings.SoftSwing);
                AddBool(p, Lang.T("Charms jump when the gun is fired"), SlingSettings.ShotReaction);
                AddBool(p, Lang.T("Low detail (faster: no stitches, patches, shadow or swing)"), SlingSettings.LowDetail);
            });

            Section(page, Lang.T("Sounds, buzz and hints"), p =>
            {
                AddBool(p, Lang.T("Material sounds (creak, rattle, rustle)"), SlingSettings.MaterialSounds);
                AddBool(p, Lang.T("Buzz in the hand when the strap is stretched"), SlingSettings.TensionBuzz);
                AddBool(p, Lang.T("Dot at the point your hand would grab"), SlingSettings.GrabHint);
                AddBool(p, Lang.T("Marks on the strap (ends, adjuster, clips)"), SlingSettings.StrapHints);
                AddBool(p, Lang.T("Slide the length by hand (grip + trigger at the adjuster)"), SlingSettings.HandLength);
            });
        }

        /// <summary>
        /// The settings area. Its last three lines add deeper pages whose builders are defined
        /// above.
        /// </summary>
        private static void BuildSettings(Page page)
        {
            Section(page, Lang.T("Language, popups and tips"), p =>
            {
                // The language selector is built by its own helper because it saves and notifies,
                // unlike the generic enum control.
                AddLanguage(p);
                AddBool(p, Lang.T("Notifications"), SlingSettings.Notifications);
                AddBool(p, Lang.T("Show short tips (first steps)"), SlingSettings.ShowTips);
                p.CreateFunction(Lang.T("Show the tips again from the start"), Color.cyan, Tips.Reset);
            });

            Section(page, Lang.T("Buzz and sounds"), p =>
            {
                AddBool(p, Lang.T("Controller buzz"), SlingSettings.Haptics);
                // The two buzz sliders share the same 0.2 to 1.5 range. The second is labelled as
                // applied on top of the first.
                AddFloat(p, Lang.T("Buzz strength (all buzzes)"), SlingSettings.BuzzStrength, 0.1f, 0.2f, 1.5f);
                AddFloat(p, Lang.T("Stretch buzz strength (on top of that)"), SlingSettings.StretchBuzz, 0.1f, 0.2f, 1.5f);
                AddBool(p, Lang.T("Click sounds"), SlingSettings.Sounds);
                AddBool(p, Lang.T("Metal clank when the strap snaps taut"), SlingSettings.Clank);
                AddFloat(p, Lang.T("Sound volume"), SlingSettings.SoundVolume, 0.05f, 0f, 1f);
            });

            Section(page, Lang.T("Strap physics"), p =>
            {
                AddFloat(p, Lang.T("Strap length (m)"), SlingSettings.StrapLength, 0.05f, 0.5f, 2.5f);
                // Stiffness moves in steps of 25 between 100 and 1000, so it has 37 positions.
                AddFloat(p, Lang.T("Stiffness"), SlingSettings.Stiffness, 25f, 100f, 1000f);
                AddFloat(p, Lang.T("Damping"), SlingSettings.Damping, 5f, 5f, 80f);
                AddFloat(p, Lang.T("Max pull (m/s2)"), SlingSettings.MaxAccel, 10f, 20f, 200f);
                AddFloat(p, Lang.T("Strap width (m)"), SlingSettings.StrapWidth, 0.005f, 0.005f, 0.06f);
                AddFloat(p, Lang.T("Weight (0 = all guns alike, 1 = heavy ones swing more)"), SlingSettings.WeightFeel, 0.1f, 0f, 1.5f);
                AddFloat(p, Lang.T("Grab radius (m)"), SlingSettings.GrabRadius, 0.01f, 0.05f, 0.4f);
                AddFloat(p, Lang.T("Quick draw radius (m)"), SlingSettings.QuickDrawRadius, 0.01f, 0.1f, 0.6f);
            });

            Section(page, Lang.T("Other players (Fusion)"), p =>
            {
                AddBool(p, Lang.T("Show my straps to other players"), SlingSettings.ShareStraps);
                AddBool(p, Lang.T("Show the straps of other players"), SlingSettings.SeeStraps);
                p.CreateFunction(Lang.T("Fusion link: tell me what is going on"), Color.cyan,
                    FusionBridge.Say);
            });

            Section(page, Lang.T("Feel presets"), p =>
            {
                // Each preset passes an untranslated name and three numbers to StrapFeel.Apply.
                // The labels are translated, the names passed are not.
                p.CreateFunction(Lang.T("Soft bungee"), Color.cyan,
                    () => StrapFeel.Apply("Soft bungee", 160f, 14f, 60f));
                p.CreateFunction(Lang.T("Normal"), Color.white,
                    () => StrapFeel.Apply("Normal", 400f, 30f, 80f));
                p.CreateFunction(Lang.T("Stiff"), Color.yellow,
                    () => StrapFeel.Apply("Stiff", 700f, 45f, 120f));
            });

            // Realism, calibration and guns are built last, so they appear after the feel presets
            // on this page.
            Section(page, Lang.T("Realism and comfort"), BuildRealism);
            Section(page, Lang.T("Laser and calibration"), BuildCalibration);
            Section(page, Lang.T("Guns, sharing and diagnostics"), BuildGuns);
        }

        /// <summary>
        /// A toggle seeded with the entry's value when it is built. Each toggle writes straight to
        /// the entry, and changes made elsewhere do not update the toggle.
        /// </summary>
        private static void AddBool(Page page, string name, MelonPreferences_Entry<bool> entry)
        {
            page.CreateBool(name, Color.white, entry.Value, v => entry.Value = v);
        }

        private static void AddFloat(Page page, string name, MelonPreferences_Entry<float> entry,
            float increment, float min, float max)
        {
            // The range and step are handed to BoneMenu unchanged. The entry receives whatever
            // value the slider produces.
            page.CreateFloat(name, Color.white, entry.Value, increment, min, max, v => entry.Value = v);
        }

        private static void AddInt(Page page, string name, MelonPreferences_Entry<int> entry,
            float increment, float min, float max)
        {
            // Integer settings reuse the float slider and round on every change. With integer
            // start values and a step of 1 the result is already whole, for example 3.0 gives 3.
            page.CreateFloat(name, Color.white, entry.Value, increment, min, max,
                v => entry.Value = Mathf.RoundToInt(v));
        }

        private static void AddEnum(Page page, string name, Type enumType, MelonPreferences_Entry<int> entry)
        {
            // Turns the stored int into a value of enumType so the selector can show its name. The
            // callback turns the chosen value back into an int with Convert.ToInt32.
            Enum current = (Enum)Enum.ToObject(enumType, entry.Value);
            page.CreateEnum(name, Color.white, current, v => entry.Value = Convert.ToInt32(v));
        }
    }
}
