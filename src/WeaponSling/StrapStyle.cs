/*
 * Sets the whole global strap look at once by writing the SlingSettings values, from a colour
 * preset, a curated theme, a random pick or a pasted line. ExportText and ImportText turn the look
 * into one "SLING1|" line and back; ExportLook and ImportLook move that line through the
 * clipboard, with text files in Paths.DataDir as the fallback. The lettering can be cycled from a
 * built-in list or read from tag.txt. TryGunColor reads a colour from a gun's largest mesh, and
 * Current reads back the strap's base colour.
 */
using System;
using System.IO;
using UnityEngine;

namespace SlingMod;

// One-stop look switcher. A preset or a theme drives the whole global look
// at once: strap model, color, charms, finish, stripe, accent, patch, wear
// and lettering.
internal static class StrapStyle {
    /// <summary>
    /// A colour-only choice: ApplyPreset copies its colour and texture mode into the settings and
    /// changes nothing else.
    /// </summary>
    internal struct Preset { public string Name; public Color Color; public int Texture; public Preset(string name, Color color, int texture) { Name = name; Color = color; Texture = texture; } }
    /// <summary>
    /// The fields a theme sets through ApplyTheme. Any field left out of an initializer, such as
    /// Charm2, Neon, Fx or Texture, is 0 and so clears that setting when the theme is applied.
    /// </summary>
    internal struct Theme {
        public string Name;
        public int Model;
        public Color Color; public int Texture;
        public Color Swatch;
        public int Charm, Charm2;
        public int Finish;
        public int Stripe, Patch, Wear, Neon, Fx;
        public string Text;
        public Color Accent;        // accent colour
    }
    /// <summary>
    /// Addressed by index from ApplyPreset. Randomize draws its base colour only from entries with
    /// texture 0, and its accent from any entry.
    /// </summary>
    public static readonly Preset[] Presets = new[] {
        new Preset("Black", new Color(0.07f, 0.07f, 0.07f), 0),
        new Preset("Sand", new Color(0.76f, 0.66f, 0.45f), 0),
        new Preset("Olive", new Color(0.30f, 0.33f, 0.16f), 0),
        new Preset("Red", new Color(0.65f, 0.10f, 0.10f), 0),
        new Preset("Blue", new Color(0.12f, 0.20f, 0.45f), 0),
        new Preset("White", new Color(0.92f, 0.92f, 0.92f), 0),
        new Preset("Camo", Color.white, 2),
        new Preset("My texture (strap.png)", Color.white, 3),
        new Preset("Brown", new Color(0.3f, 0.18f, 0.09f), 0),
        new Preset("Orange", new Color(0.90f, 0.42f, 0.05f), 0),
        new Preset("Purple", new Color(0.40f, 0.15f, 0.55f), 0),
        new Preset("Neon green", new Color(0.25f, 0.95f, 0.25f), 0),
        new Preset("Cyan", new Color(0.10f, 0.80f, 0.95f), 0),
        new Preset("Pink", new Color(0.95f, 0.35f, 0.65f), 0),
        new Preset("Desert camo", Color.white, 4),
        new Preset("Urban camo", Color.white, 5),
        new Preset("Snow camo", Color.white, 6),
        new Preset("Cobra weave (orange)", new Color(0.90f, 0.42f, 0.05f), 7),
        new Preset("Braid (olive)", new Color(0.30f, 0.33f, 0.16f), 8),
        new Preset("Neoprene (black)", new Color(0.12f, 0.12f, 0.13f), 9),
        new Preset("Carbon", new Color(0.95f, 0.95f, 0.97f), 10),
    };
    // Curated themes: a strap model with tuned details.
    public static readonly Theme[] Themes = new[] {
        new Theme { Name = "Operator", Model = 10, Color = new Color(0.07f, 0.07f, 0.07f), Charm = 9,
            Finish = 2, Stripe = 1, Patch = 1, Wear = 1, Text = "OPERATOR", Accent = new Color(0.55f, 0.55f, 0.5f) },
        new Theme { Name = "Ranger", Model = 3, Color = Color.white, Texture = 2, Swatch = new Color(0.30f, 0.33f, 0.16f), Charm = 1,
            Finish = 6, Stripe = 1, Patch = 2, Wear = 2, Text = "RANGER/1ST BN", Accent = new Color(0.78f, 0.70f, 0.48f) },
        new Theme { Name = "Medic", Model = 10, Color = new Color(0.92f, 0.92f, 0.92f), Charm = 8,
            Finish = 1, Stripe = 3, Patch = 3, Wear = 0, Text = "MEDIC", Accent = new Color(0.78f, 0.08f, 0.08f) },
        new Theme { Name = "Pirate", Model = 2, Color = new Color(0.3f, 0.18f, 0.09f), Charm = 6, Charm2 = 7,
            Finish = 4, Stripe = 1, Patch = 0, Wear = 3, Text = "CAPTAIN", Accent = new Color(0.86f, 0.66f, 0.28f) },
        new Theme { Name = "Explorer", Model = 4, Color = Color.white, Texture = 4, Swatch = new Color(0.76f, 0.66f, 0.45f), Charm = 14, Charm2 = 12,
            Finish = 3, Stripe = 1, Patch = 0, Wear = 2, Text = "EXPLORER", Accent = new Color(0.30f, 0.33f, 0.16f) },
        new Theme { Name = "Cyber", Model = 7, Color = new Color(0.10f, 0.80f, 0.95f), Charm = 15,
            Finish = 5, Stripe = 1, Patch = 0, Wear = 0, Neon = 3, Text = "CYBER", Accent = new Color(0.95f, 0.35f, 0.65f) },
        new Theme { Name = "Parade", Model = 2, Color = new Color(0.07f, 0.07f, 0.07f), Charm = 3,
            Charm2 = 13, Finish = 4, Stripe = 3, Patch = 4, Wear = 0, Text = "PARADE", Accent = new Color(0.86f, 0.66f, 0.28f) },
        new Theme { Name = "Ghost", Model = 8, Color = new Color(0.12f, 0.12f, 0.13f), Charm = 5,
            Finish = 2, Stripe = 1, Patch = 0, Wear = 3, Text = "GHOST", Accent = new Color(0.34f, 0.36f, 0.4f) },
        new Theme { Name = "Night patrol", Model = 0, Color = new Color(0.05f, 0.06f, 0.07f), Charm = 15,
            Finish = 2, Stripe = 2, Patch = 0, Wear = 1, Fx = 2, Text = "NIGHT/PATROL", Accent = new Color(0.30f, 0.95f, 0.40f) },
        new Theme { Name = "Hi-vis", Model = 10, Color = new Color(0.95f, 0.55f, 0.05f), Charm = 11,
            Finish = 6, Stripe = 4, Patch = 0, Wear = 0, Fx = 1, Text = "SAFETY", Accent = new Color(0.85f, 0.9f, 0.95f) },
        new Theme { Name = "Steampunk", Model = 2, Color = new Color(0.34f, 0.20f, 0.10f), Charm = 14, Charm2 = 7,
            Finish = 8, Stripe = 1, Patch = 0, Wear = 2, Text = "AETHER", Accent = new Color(0.70f, 0.45f, 0.25f) },
        new Theme { Name = "Titan", Model = 3, Color = new Color(0.20f, 0.22f, 0.26f), Charm = 9,
            Finish = 9, Stripe = 2, Patch = 1, Wear = 0, Text = "TITAN", Accent = new Color(0.55f, 0.75f, 0.95f) },
        new Theme { Name = "Royal", Model = 2, Color = new Color(0.35f, 0.04f, 0.10f), Charm = 6, // oxblood and gold
            Finish = 4, Stripe = 3, Patch = 4, Wear = 0, Text = "ROYAL", Accent = new Color(0.86f, 0.66f, 0.28f) },
        new Theme { Name = "Salvage", Model = 6, Color = new Color(0.45f, 0.40f, 0.30f), Charm = 2,
            Finish = 12, Stripe = 1, Patch = 0, Wear = 3, Text = "SALVAGE", Accent = new Color(0.60f, 0.5f, 0.3f) },
        new Theme { Name = "Racer", Model = 11, Color = new Color(0.86f, 0.20f, 0.06f), Charm = 17,
            Finish = 0, Stripe = 0, Patch = 0, Wear = 0, Text = "RACER", Accent = new Color(0.95f, 0.95f, 0.95f) },
        new Theme { Name = "Biker", Model = 12, Color = new Color(0.10f, 0.07f, 0.05f), Charm = 5,
            Finish = 0, Stripe = 0, Patch = 6, Wear = 2, Text = "BIKER", Accent = new Color(0.62f, 0.64f, 0.68f) },
        new Theme { Name = "Pearls", Model = 13, Color = new Color(0.85f, 0.85f, 0.88f), Charm = 6,
            Finish = 0, Stripe = 0, Patch = 0, Wear = 0, Text = "PEARLS", Accent = new Color(0.86f, 0.66f, 0.28f) },
        new Theme { Name = "Sailor", Model = 14, Color = new Color(0.76f, 0.62f, 0.40f), Charm = 12,
            Finish = 0, Stripe = 0, Patch = 0, Wear = 1, Text = "SAILOR", Accent = new Color(0.20f, 0.3f, 0.5f) },
    };
    // A look as one line to paste to a friend:
    // SLING1|<Look.Serialize()>|<wear,patch,neon>|<text with / for new line>
    // Round-trips through the clipboard, and through look_export.txt when
    // the clipboard is not available.
    private static string ExportPath => Path.Combine(Paths.DataDir, "look_export.txt");
    /// <summary>
    /// ImportLook reads this file first, and falls back to the export file when it does not exist.
    /// </summary>
    private static string ImportPath => Path.Combine(Paths.DataDir, "look_import.txt");

    /// <summary>
    /// Builds four pipe-separated fields: the header, the serialized look, "wear,patch,neon" and
    /// the lettering. For example, wear 2, patch 1, neon 0 and lettering "RECON/01" give
    /// "SLING1|&lt;look&gt;|2,1,0|RECON/01".
    /// </summary>
    public static string ExportText()
    {
        // A null lettering becomes empty. Pipes and newlines become spaces so the lettering can't
        // add a field or break the one-line format that ImportText splits on.
        string text = (SlingSettings.TagText.Value ?? "").Replace('|', ' ').Replace('\n', ' ');
        return "SLING1|" + Look.FromGlobal().Serialize() + "|"
            + SlingSettings.WearLevel.Value + "," + SlingSettings.Patch.Value + "," + SlingSettings.NeonMode.Value
            + "|" + text;
    }

    /// <summary>
    /// Returns false and changes nothing when the line is empty, lacks the header, has fewer than
    /// three fields or holds a look that fails to parse. Past those checks it always applies the
    /// look and returns true.
    /// </summary>
    public static bool ImportText(string line)
    {
        if (string.IsNullOrEmpty(line)) return false;
        // Trim drops the trailing newline that ExportLook writes to the file, so a line read back
        // from it still matches.
        string[] p = line.Trim().Split('|');
        if (p.Length < 3 || p[0] != "SLING1") return false;
        if (!Look.TryParse(p[1], out Look look)) return false;
        string[] d = p[2].Split(',');
        int wear = 0, patch = 0, neon = 0;
        // The details are read only when there are at least three comma parts; otherwise all three
        // stay 0. A part that doesn't parse also leaves its value at 0, because int.TryParse
        // writes 0 on failure.
        if (d.Length >= 3) { int.TryParse(d[0], out wear); int.TryParse(d[1], out patch); int.TryParse(d[2], out neon); }
        // The parsed look goes to the global settings first, and the wear, patch and neon values
        // are written after it.
        look.ApplyToGlobal();
        SlingSettings.WearLevel.Value = Mathf.Clamp(wear, 0, 3);
        // Clamped to the range of TextArt.PatchNames, so a pasted out-of-range patch becomes the
        // last valid one.
        SlingSettings.Patch.Value = Mathf.Clamp(patch, 0, TextArt.PatchNames.Length - 1);
        SlingSettings.NeonMode.Value = Mathf.Clamp(neon, 0, 3);
        // With only three fields, the current lettering is kept. The pasted text is stored exactly
        // as given.
        if (p.Length > 3) SlingSettings.TagText.Value = p[3];
        return true;
    }

    /// <summary>
    /// The file is written even when the clipboard copy works, so the last export can always be
    /// read back by ImportLook.
    /// </summary>
    public static void ExportLook()
    {
        string t = ExportText();
        bool copied = false;
        // A failing clipboard only leaves copied false, and the notification then says the look
        // was only saved.
        try { GUIUtility.systemCopyBuffer = t; copied = true; }
        catch { /* no clipboard - the file covers it */ }
        try { File.WriteAllText(ExportPath, t + "\n"); Notify.Send("Look exported", (copied ? "Copied, and saved " : "Saved ") + "to UserData/WeaponSling/look_export.txt", 3.0f); }
        catch (Exception e) { Notify.Send("Sling", "Could not write look_export.txt: " + e.Message, 2.0f); }
    }

    /// <summary>
    /// Tries the clipboard first. Because ImportText changes nothing on failure, a failed clipboard
    /// attempt leaves the settings untouched before the file is tried.
    /// </summary>
    public static void ImportLook()
    {
        string text = null;
        try { text = GUIUtility.systemCopyBuffer; } catch { }
        if (!ImportText(text))
        {
            // nothing usable on the clipboard: a file the user dropped in,
            // or the last thing we exported
            try
            {
                // A look_import.txt the user placed takes priority; otherwise the last export is
                // read back.
                string path = File.Exists(ImportPath) ? ImportPath : ExportPath;
                text = File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch { text = null; }
            // When neither source parses, the settings stay as they were and only a hint is shown.
            if (!ImportText(text)) { Notify.Send("Sling", "No look found. Copy a look line first, or put it into look_import.txt.", 3.0f); return; }
        }
        // Describes the global look as it is after the import, which reads back what ImportText
        // just applied.
        Notify.Send("Look imported", Look.FromGlobal().Describe(), 3.0f);
    }
    /// <summary>
    /// An out-of-range index is ignored. Otherwise every look setting is overwritten, so nothing
    /// from the previous look carries over.
    /// </summary>
    public static void ApplyTheme(int index)
    {
        if (index < 0 || index >= Themes.Length) return;
        Theme t = Themes[index];
        SlingSettings.StrapModel.Value = t.Model;
        SlingSettings.ColorR.Value = t.Color.r; SlingSettings.ColorG.Value = t.Color.g; SlingSettings.ColorB.Value = t.Color.b;
        SlingSettings.TextureMode.Value = t.Texture;
        SlingSettings.Charm.Value = t.Charm;
        SlingSettings.Charm2.Value = t.Charm2;
        // Themes have no end fitting or adjuster field, so both are reset to 0 here.
        SlingSettings.EndFitting.Value = 0;
        SlingSettings.Adjuster.Value = 0;
        SlingSettings.Finish.Value = t.Finish;
        SlingSettings.Stripe.Value = t.Stripe;
        SlingSettings.AccentR.Value = t.Accent.r; SlingSettings.AccentG.Value = t.Accent.g; SlingSettings.AccentB.Value = t.Accent.b;
        SlingSettings.Patch.Value = t.Patch;
        SlingSettings.WearLevel.Value = t.Wear;
        SlingSettings.NeonMode.Value = t.Neon;
        SlingSettings.StripeFx.Value = t.Fx;
        SlingSettings.TagText.Value = t.Text;
    }

    // Lettering for the strap's tag: a few built-in lines to cycle, or one
    // line of the player's own from tag.txt. A slash starts a new line.
    private static string TagFilePath => Path.Combine(Paths.DataDir, "tag.txt");
    /// <summary>
    /// A slash in these entries starts a new line of lettering. The notifications show it as a
    /// space.
    /// </summary>
    private static readonly string[] TagTexts = { "BONELAB/SLING", "PLAYER/ONE", "SGT/BONES", "RECON/01", "NO/FEAR", "HELLO/WORLD", "O NEG/NO ALLERGY", "LOCK/AND/LOAD" };

    /// <summary>
    /// Steps through the built-in list. A current lettering that isn't in the list, such as one
    /// loaded from tag.txt, goes to the first entry whatever the step.
    /// </summary>
    public static void NextTagText(int step)
    {
        string cur = SlingSettings.TagText.Value;
        int i = Array.IndexOf(TagTexts, cur);
        // The double modulo keeps the index in range for negative steps. For example, with i = 0
        // and step -1: (-1 % 8 + 8) % 8 = 7, the last entry.
        i = i < 0 ? 0 : ((i + step) % TagTexts.Length + TagTexts.Length) % TagTexts.Length;
        SlingSettings.TagText.Value = TagTexts[i];
        Notify.Send("Lettering", TagTexts[i].Replace('/', ' '), 2.0f);
    }

    // One line of the player's own, from a text file they can edit. Writes a
    // starter file when there is none, so the path is discoverable.
    public static void LoadTagFile()
    {
        // Any file error is reported in a notification and leaves the lettering unchanged.
        try
        {
            // On the first call the current lettering is written as a starter file, and the method
            // returns without changing the setting.
            if (!File.Exists(TagFilePath))
            {
                File.WriteAllText(TagFilePath, SlingSettings.TagText.Value + "\n");
                Notify.Send("Lettering", "Edit UserData/WeaponSling/tag.txt (first line, slash = new line), then press this again.", 4.0f);
                return;
            }
            string[] lines = File.ReadAllLines(TagFilePath);
            // Only the first line is used, passed through TextArt.Clean. A file with no lines
            // gives an empty string.
            string text = TextArt.Clean(lines.Length > 0 ? lines[0] : "", 10);
            // An empty result leaves the current lettering in place.
            if (text.Length == 0) { Notify.Send("Lettering", "tag.txt is empty.", 2.0f); return; }
            SlingSettings.TagText.Value = text;
            Notify.Send("Lettering", text.Replace('/', ' '), 2.0f);
        }
        catch (Exception e) { Notify.Send("Sling", "tag.txt could not be read: " + e.Message, 2.0f); }
    }

    // The strap's current base colour.
    public static Color Current => new Color(SlingSettings.ColorR.Value, SlingSettings.ColorG.Value, SlingSettings.ColorB.Value);

    // A gun's colour, read from the materials of its largest mesh. Near-white
    // and mostly transparent tints are skipped, as are the sling's own parts.
    private static readonly string[] ColorProperties = { "_BaseColor", "_Color", "_Tint", "_MainColor" };

    /// <summary>
    /// Picks the MeshRenderer with the largest world bounding-box volume, skipping any whose object
    /// name starts with "Sling". It then walks that renderer's shared materials in order, and
    /// checks each material's colour properties in ColorProperties order. Returns false, with color
    /// left black, on a null body, when no renderer has a volume above zero, when no usable tint is
    /// found, or on any exception.
    /// </summary>
    public static bool TryGunColor(Rigidbody rb, out Color color)
    {
        color = Color.black;
        if (rb == null) return false;
        try
        {
            MeshRenderer best = null; float bestVolume = 0f;
            foreach (MeshRenderer r in rb.GetComponentsInChildren<MeshRenderer>())
            {
                if (r == null || r.gameObject.name.StartsWith("Sling")) continue;
                Bounds b = r.bounds; Vector3 s = b.size;
                float v = s.x * s.y * s.z;
                // The check is strictly greater than a start of 0, so flat renderers with zero
                // volume are never chosen.
                if (v > bestVolume) { bestVolume = v; best = r; }
            }
            if (best == null) return false;
            foreach (Material m in best.sharedMaterials)
            {
                if (m == null) continue;
                foreach (string prop in ColorProperties)
                {
                    if (!m.HasProperty(prop)) continue;
                    Color c = m.GetColor(prop);
                    // A tint is skipped when all three channels are above 0.85, or when its alpha
                    // is below 0.5.
                    bool light = c.r > 0.85f && c.g > 0.85f && c.b > 0.85f;
                    if (c.a < 0.5f || light) continue;
                    // The first tint that passes wins and is darkened to 85% with full alpha. For
                    // example, (0.4, 0.5, 0.6) becomes (0.34, 0.425, 0.51, 1).
                    color = new Color(c.r * 0.85f, c.g * 0.85f, c.b * 0.85f, 1f);
                    return true;
                }
            }
        }
        catch { }
        return false;
    }
    /// <summary>
    /// Only the base colour and the texture mode change. Model, charms, accent and the other
    /// details keep their values.
    /// </summary>
    public static void ApplyPreset(int index)
    {
        if (index < 0 || index >= Presets.Length) return;
        Preset p = Presets[index];
        SlingSettings.ColorR.Value = p.Color.r; SlingSettings.ColorG.Value = p.Color.g; SlingSettings.ColorB.Value = p.Color.b;
        SlingSettings.TextureMode.Value = p.Texture;
        // Choosing texture mode 3, the strap.png preset, also reloads the custom texture.
        if (p.Texture == 3) Textures.ReloadCustom();
    }

    /// <summary>
    /// The stored model is clamped first, so an out-of-range value still steps from a valid index.
    /// The last model wraps to 0.
    /// </summary>
    public static void NextModel()
    {
        int next = (StrapKinds.Clamp(SlingSettings.StrapModel.Value) + 1) % StrapKinds.Count;
        SlingSettings.StrapModel.Value = next;
        Notify.Send("Strap model", StrapKinds.Names[next], 2.0f);
    }

    // Surprise me: picks from curated pools so what comes out is a real
    // strap, not noise.
    private static readonly int[] RandomModels = { 0, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

    /// <summary>
    /// Builds a new System.Random on each call. Patch, wear, neon, stripe effect and lettering are
    /// not touched; texture mode and stripe are reset to 0.
    /// </summary>
    public static void Randomize()
    {
        var r = new System.Random();
        int model = RandomModels[r.Next(RandomModels.Length)];
        // The draw is repeated until a preset with texture 0 comes up. Presets has such entries,
        // so the loop ends.
        Preset p; do { p = Presets[r.Next(Presets.Length)]; } while (p.Texture != 0); // solid colours only
        // The first charm may come out as index 0, while the second starts at 1.
        int charm = r.Next(StrapKinds.CharmNames.Length);
        // The finish is drawn from 0 to 12.
        int finish = r.Next(13);
        // The accent may come from any preset, including textured ones whose colour is white.
        Preset swatch = Presets[r.Next(Presets.Length)];

        SlingSettings.StrapModel.Value = model;
        SlingSettings.ColorR.Value = p.Color.r; SlingSettings.ColorG.Value = p.Color.g; SlingSettings.ColorB.Value = p.Color.b;
        SlingSettings.TextureMode.Value = 0;
        SlingSettings.Charm.Value = charm;
        // One draw in four gives a second charm; the rest set it to 0.
        SlingSettings.Charm2.Value = r.Next(4) == 0 ? r.Next(1, StrapKinds.CharmNames.Length) : 0;
        SlingSettings.EndFitting.Value = 0;
        SlingSettings.Adjuster.Value = 0;
        SlingSettings.Finish.Value = finish;
        SlingSettings.Stripe.Value = 0;
        SlingSettings.AccentR.Value = swatch.Color.r; SlingSettings.AccentG.Value = swatch.Color.g; SlingSettings.AccentB.Value = swatch.Color.b;
        string msg = StrapKinds.Names[model] + ", " + p.Name;
        // The charm name is listed only when the first charm is not 0.
        if (charm != 0) msg += ", " + StrapKinds.CharmNames[charm];
        Notify.Send("Random look", msg, 3.0f);
    }

}
