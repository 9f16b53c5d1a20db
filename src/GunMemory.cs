using System.Globalization;
using System.IO;
using System.Text;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace SlingMod;

// Remembers one strap per gun in a flat text file, keyed by object name so it applies to every
// copy of that gun: end points, colour, texture, length, tapes, where the gun was last carried,
// and the hand-painted look as a tagged string. A plain tab-separated file keeps it readable and
// editable with any text editor.
internal static class GunMemory
{
    internal sealed class Entry
    {
        public string Key;
        public bool HasPoints;
        public Vector3 A, B;
        public bool HasStyle;
        public Color Color = Color.white;
        public int Texture;
        // Model is -1 when not saved: an entry written by an older version never heard of it, so
        // it must not override the model chosen globally.
        public int Model = -1;
        public Look Look;                  // the whole tagged look when saved
        public float Length;               // 0 = not saved
        public bool AutoOff;               // this gun comes out without a strap
        public bool StrapFlag;             // this gun carries a strap
        public int CarrySlot = -1;         // where this gun was last seen; -1 = unknown
        public int CarrySlot2 = -1;        // second slot: the two ends of one continuous band
        public bool CarryCross;
        public float Dirt;                 // handling grime, 0 clean .. 1 black
        public readonly System.Collections.Generic.List<TapeSpec> Tapes = new();

        /// <summary>
        /// Any one saved detail counts as the gun having a strap.
        /// </summary>
        public bool UsesStrap => StrapFlag || HasPoints || HasStyle || Length > 0f;

        /// <summary>
        /// The look this gun's strap should get: what was painted on the gun itself when there is a
        /// saved look, otherwise the remembered colour and texture over the user's global model.
        /// </summary>
        public Look GetLook()
        {
            // A copy is handed out, so the caller cannot change the stored look in place.
            if (Look != null) return Look.Clone();
            Look l = SlingMod.Look.FromGlobal();
            l.Color = Color;
            l.Texture = Textures.Clamp(Texture);
            // Only a saved model overrides the global one; -1 leaves the global model in place.
            if (Model >= 0) l.Model = StrapKinds.Clamp(Model);
            return l;
        }
    }

    private static readonly System.Collections.Generic.Dictionary<string, Entry> entries = new();

    private static bool loaded;
    public static int BadLines;
    private static string FilePath => Path.Combine(Paths.DataDir, "guns.txt");
    private static string BackupPath => Path.Combine(Paths.DataDir, "guns.bak");

    public static int Count { get { EnsureLoaded(); return entries.Count; } }

    public static string KeyFor(Rigidbody rb)
    {
        // Every saving path ignores an empty key, so a missing body never gets an entry.
        if (rb == null) return "";
        string n = rb.gameObject.name ?? "";
        // "(Clone)" comes off before the number check, so "Rifle (2)(Clone)" becomes "Rifle (2)"
        // and then "Rifle".
        n = n.Replace("(Clone)", "").Trim();
        // Pools and garages name their spares "(2)", "(3)": strip a trailing number so copies
        // still match their own memory.
        int p = n.LastIndexOf('(');
        // p > 0 keeps a name that is only "(3)". For "Rifle (12)", p = 6 and the substring is
        // "12", which parses, leaving "Rifle".
        if (p > 0 && n.EndsWith(")") && int.TryParse(n.Substring(p + 1, n.Length - p - 2), out _))
            n = n.Substring(0, p).Trim();
        // Tabs and new lines separate fields and records in the save file, so a name carrying
        // either (some mods rename objects that way) would scramble every entry after it.
        return n.Replace('\t', ' ').Replace('\n', ' ');
    }

    /// <summary>Plain lookup: unlike the saving paths it does no writing back.</summary>
    public static bool TryGet(string key, out Entry entry) { EnsureLoaded(); return entries.TryGetValue(key, out entry); }

    public static void SavePoints(string key, Vector3 a, Vector3 b)
    {
        if (!SlingSettings.RememberGuns.Value || string.IsNullOrEmpty(key)) return;
        var e = GetOrAdd(key);
        e.HasPoints = true; e.A = a; e.B = b;
        Write();
    }

    /// <summary>The hand-painted look of one strap.</summary>
    public static void SaveStyle(string key, Look look)
    {
        if (!SlingSettings.RememberGuns.Value || string.IsNullOrEmpty(key) || look == null) return;
        var e = GetOrAdd(key);
        e.HasStyle = true;
        // A copy is stored, so later changes to the caller's look do not alter the memory without
        // a save.
        e.Look = look.Clone();
        // These feed the color, tex and model tags, which readers without the look tag fall back
        // on.
        e.Color = look.Color; e.Texture = look.Texture; e.Model = look.Model;   // legacy mirrors
        Write();
    }

    /// <summary>Length factor, or 0 when the strap is back to the global size.</summary>
    public static void SaveLength(string key, float factor)
    {
        if (!SlingSettings.RememberGuns.Value || string.IsNullOrEmpty(key)) return;
        if (factor <= 0f)
        {
            EnsureLoaded();
            // Clearing never creates an entry just to record that there is nothing.
            if (!entries.TryGetValue(key, out var cur) || cur.Length <= 0f) return;   // nothing to clear
            cur.Length = 0f;
            // The flag keeps the entry alive after its length is reset.
            cur.StrapFlag = true;
            Write();
            return;
        }
        var e = GetOrAdd(key);
        e.Length = factor;
        e.StrapFlag = true;   // a strap that differs from global must come back next time too
        Write();
    }

    /// <summary>Mark that this gun should not come out with a strap on it.</summary>
    public static void SetAutoOff(string key, bool off)
    {
        if (!SlingSettings.RememberGuns.Value || string.IsNullOrEmpty(key)) return;
        var e = GetOrAdd(key);
        e.AutoOff = off;
        if (!off) e.StrapFlag = true;
        Write();
    }

    /// <summary>Throw away the painted look only; points, size and tapes stay.</summary>
    public static void ClearStyle(string key)
    {
        if (!SlingSettings.RememberGuns.Value || string.IsNullOrEmpty(key)) return;
        EnsureLoaded();
        if (!entries.TryGetValue(key, out var e) || !e.HasStyle) return;
        e.HasStyle = false; e.Look = null;
        e.Texture = 0; e.Model = -1; e.Color = Color.white; e.StrapFlag = true;
        Write();
    }

    /// <summary>The gun's own tape layout. An empty list forgets the remembered layout entirely.</summary>
    public static void SaveTapes(string key, System.Collections.Generic.List<TapeSpec> specs)
    {
        if (!SlingSettings.RememberGuns.Value || string.IsNullOrEmpty(key)) return;
        EnsureLoaded();
        if (specs.Count == 0)
        {
            // Forget the tapes, but never create an empty entry just to say there were none.
            if (!entries.TryGetValue(key, out var cur) || cur.Tapes.Count == 0) return;
            // The only path that prunes: an entry left with nothing but tapes disappears once its
            // tapes are gone.
            cur.Tapes.Clear(); Prune(cur);
            Write();
            return;
        }
        var e = GetOrAdd(key);
        e.Tapes.Clear();
        foreach (var t in specs) e.Tapes.Add(t.Clone());
        Write();
    }

    /// <summary>Record where a gun is kept: the main slot and, for a band worn across, the second.</summary>
    public static void SaveCarry(string key, int slot, int slot2, bool cross)
    {
        if (!SlingSettings.RememberGuns.Value || string.IsNullOrEmpty(key)) return;
        // Slots run 0 to 13; anything else is ignored, not stored.
        if (slot < 0 || slot >= 14) return;
        // A second slot equal to the first, or out of range, means no second slot.
        if (slot2 < 0 || slot2 >= 14 || slot2 == slot) slot2 = -1;
        var e = GetOrAdd(key);
        // Nothing changed, so the file is not rewritten.
        if (e.CarrySlot == slot && e.CarrySlot2 == slot2 && e.CarryCross == cross) return;
        e.CarrySlot = slot; e.CarrySlot2 = slot2; e.CarryCross = cross;
        e.StrapFlag = true;   // keep the entry alive on its own even if everything else resets
        Write();
    }

    /// <summary>The remembered handling grime for a gun, 0 clean .. 1 black.</summary>
    public static void SaveDirt(string key, float dirt)
    {
        if (!SlingSettings.RememberGuns.Value || string.IsNullOrEmpty(key)) return;
        dirt = Mathf.Clamp01(dirt);
        EnsureLoaded();
        // Back to clean: forget the number instead of storing a zero.
        if (dirt < 0.001f)
        {
            if (!entries.TryGetValue(key, out var cur) || cur.Dirt <= 0f) return;
            cur.Dirt = 0f; Write();
            return;
        }
        var e = GetOrAdd(key);
        e.Dirt = dirt;
        e.StrapFlag = true;   // keep the entry alive on its own, as for CarrySlot
        Write();
    }

    /// <summary>Wipe the remembered grime on every gun at once.</summary>
    public static void CleanAll()
    {
        EnsureLoaded();
        bool any = false;
        foreach (var e in entries.Values) if (e.Dirt > 0f) { e.Dirt = 0f; any = true; }
        if (any) Write();
    }

    /// <summary>Forget where a gun was, keep the rest of its entry.</summary>
    public static void ForgetCarry(string key)
    {
        EnsureLoaded();
        if (!entries.TryGetValue(key, out var e) || e.CarrySlot < 0) return;
        e.CarrySlot = -1; e.CarrySlot2 = -1; e.CarryCross = false;
        Write();
    }

    private static void Prune(Entry e)
    {
        // StrapFlag alone keeps an entry. Most saving paths set it, so this removes only entries
        // that never carried a strap.
        if (!e.HasPoints && !e.HasStyle && !e.AutoOff && !e.StrapFlag && e.Length <= 0f && e.Tapes.Count == 0
            && e.CarrySlot < 0 && e.Dirt <= 0f)
            entries.Remove(e.Key);
    }

    public static void Forget(string key)
    {
        EnsureLoaded();
        // Writes only when an entry was actually removed.
        if (entries.Remove(key)) Write();
    }

    public static void ForgetAll() { EnsureLoaded(); entries.Clear(); Write(); }

    private static Entry GetOrAdd(string key)
    {
        EnsureLoaded();
        if (!entries.TryGetValue(key, out var e)) { e = new Entry { Key = key }; entries[key] = e; }
        return e;
    }

    private static void EnsureLoaded()
    {
        if (loaded) return;
        // Set before reading, so a failed read is not retried on every later call and the file is
        // read at most once.
        loaded = true;
        // Only a file that exists but could not be opened (-1) falls back to the backup. A missing
        // guns.txt (0) starts empty. The backup counts only if it actually loaded (1).
        if (LoadFile(FilePath) < 0 && File.Exists(BackupPath) && LoadFile(BackupPath) > 0)
            MelonLogger.Warning("[Sling] guns.txt could not be read; the backup guns.bak was used instead.");
    }

    /// <summary>
    /// Parse a save file. Returns 1 when it was read, 0 when there is nothing to read, and -1 when
    /// the file could not even be opened (locked by antivirus or by a pending save, say) - the
    /// distinction is what lets EnsureLoaded fall back to the backup instead of starting empty.
    /// </summary>
    private static int LoadFile(string path)
    {
        try
        {
            // A missing file returns 0, not -1, so a first run never goes looking for guns.bak.
            if (!File.Exists(path)) return 0;
            int before = entries.Count;
            // Reset per file, so after a fallback the count reported is the backup's.
            BadLines = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                try
                {
                    var e = ParseLine(raw);
                    // A key that appears twice keeps its later line.
                    if (e != null) entries[e.Key] = e;
                }
                catch (System.Exception) { BadLines++; }   // a line never takes the rest of the file with it
            }
            MelonLogger.Msg($"[Sling] Gun memory: {entries.Count - before} gun(s) loaded from {path}"
                + (BadLines > 0 ? $" ({BadLines} unreadable line(s) skipped)" : ""));
            // Returns 1 even when every line was unreadable; only a failure to open the file
            // counts as -1.
            return 1;
        }
        catch (System.Exception ex) { MelonLogger.Warning("[Sling] Could not read " + path + ": " + ex.Message); return -1; }
    }

    private static Entry ParseLine(string raw)
    {
        string line = raw.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return null;
        string[] cols = line.Split('\t');
        var e = new Entry { Key = cols[0].Trim() };
        if (e.Key.Length == 0) return null;
        bool explicitStrap = false;
        for (int i = 1; i < cols.Length; i++)
        {
            int eq = cols[i].IndexOf('=');
            // Skips fields with no '=' or with an empty tag.
            if (eq <= 0) continue;
            string tag = cols[i].Substring(0, eq).Trim();
            string val = cols[i].Substring(eq + 1).Trim();
            if (tag == "look")
            {
                // A look that fails to parse is skipped without clearing a style already set by
                // the color tag.
                if (Look.TryParse(val, out var lk)) { e.HasStyle = true; e.Look = lk; }
                continue;
            }
            float[] f = ParseFloats(val);
            if (tag == "pts" && f.Length == 6)
            {
                e.HasPoints = true;
                e.A = new Vector3(f[0], f[1], f[2]); e.B = new Vector3(f[3], f[4], f[5]);
            }
            else if (tag == "color" && f.Length >= 3)
            {
                // A colour tag alone marks the style as saved, so lines written before the look
                // tag still restore their colour.
                e.HasStyle = true; e.Color = new Color(f[0], f[1], f[2]);
            }
            else if (tag == "tex" && f.Length >= 1) e.Texture = (int)f[0];
            else if (tag == "model" && f.Length >= 1) e.Model = (int)f[0];
            else if (tag == "len" && f.Length >= 1) { e.Length = Mathf.Clamp(f[0], 0.4f, 2.5f); }
            else if (tag == "auto" && f.Length >= 1) { e.AutoOff = f[0] < 0.5f; }
            else if (tag == "strap" && f.Length >= 1) { explicitStrap = true; e.StrapFlag = f[0] > 0.5f; }
            else if (tag == "dirt" && f.Length >= 1) { e.Dirt = Mathf.Clamp01(f[0]); }
            else if (tag == "carry" && f.Length >= 1)
            {
                // slot, slot2, cross - the second slot is what lets a band worn across two straps
                // come back across both of them instead of one
                int s1 = (int)f[0]; int s2 = f.Length > 1 ? (int)f[1] : -1;
                if (s1 >= 0 && s1 < 14)
                {
                    e.CarrySlot = s1;
                    e.CarrySlot2 = (s2 >= 0 && s2 < 14 && s2 != s1) ? s2 : -1;
                    e.CarryCross = f.Length > 2 && f[2] > 0.5f;
                }
            }
            else if (tag == "tape" && f.Length >= 12)
            {
                e.Tapes.Add(new TapeSpec
                {
                    Center = new Vector3(f[0], f[1], f[2]),
                    Axis = new Vector3(f[3], f[4], f[5]).normalized,
                    Color = new Color(f[6], f[7], f[8]),
                    Width = Mathf.Clamp(f[9], 0.01f, 0.15f),
                    Turns = Mathf.Clamp((int)f[10], 1, 8),
                    Offset = Mathf.Clamp(f[11], 0f, 0.03f),
                    // 13 floats predate the shape wheel: those tapes keep the default shape.
                    Pattern = f.Length > 12 ? TapePatterns.Clamp((int)f[12]) : 0,
                    // 14 floats predate the finish wheel: those tapes keep the default finish.
                    Finish = f.Length > 13 ? Mathf.Clamp((int)f[13], 0, 4) : 1,
                    // 15 floats predate the thickness wheel: those tapes keep the default thickness.
                    Thickness = f.Length > 14 ? Mathf.Clamp(f[14], 0.0002f, 0.003f) : 0.0006f,
                    // 16 floats predate the wear wheel: those tapes come out fresh.
                    Worn = f.Length > 15 ? Mathf.Clamp((int)f[15], 0, 3) : 0,
                    // 17 floats predate the tail wheel: those tapes keep no loose end.
                    Tail = f.Length > 16 ? Mathf.Clamp(f[16], 0f, 0.1f) : 0f,
                });
            }
        }
        // A line that has tapes but no strap tag is left without the flag.
        if (!explicitStrap && e.Tapes.Count == 0) e.StrapFlag = true;   // old lines predate the flag
        return e;
    }

    private static void Write()
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Weapon Sling: remembered guns. One gun per line, fields separated by tabs. Safe to edit or delete.");
            foreach (var e in entries.Values)
            {
                sb.Append(e.Key);
                if (e.HasPoints) sb.Append("\tpts=").Append(Join(e.A.x, e.A.y, e.A.z, e.B.x, e.B.y, e.B.z));
                if (e.HasStyle)
                {
                    sb.Append("\tcolor=").Append(Join(e.Color.r, e.Color.g, e.Color.b));
                    sb.Append("\ttex=").Append(e.Texture.ToString(CultureInfo.InvariantCulture));
                    sb.Append("\tmodel=").Append(e.Model.ToString(CultureInfo.InvariantCulture));   // always, even "inherit": -1 is a choice
                    // the whole painted look in one tag: older builds simply skip it
                    if (e.Look != null) sb.Append("\tlook=").Append(e.Look.Serialize());
                }
                if (e.Length > 0f) sb.Append("\tlen=").Append(e.Length.ToString("R", CultureInfo.InvariantCulture));
                if (e.AutoOff) sb.Append("\tauto=0");
                // Written on every line, so the loader always sees an explicit strap tag and never
                // applies the default for old lines.
                sb.Append("\tstrap=").Append(e.StrapFlag ? "1" : "0");
                if (e.CarrySlot >= 0) sb.Append("\tcarry=").Append(Join(e.CarrySlot, e.CarrySlot2, e.CarryCross ? 1f : 0f));
                // Same threshold as SaveDirt, so a value it treats as clean is never written.
                if (e.Dirt > 0.001f) sb.Append("\tdirt=").Append(Join(e.Dirt));
                foreach (var t in e.Tapes)
                    sb.Append("\ttape=").Append(Join(t.Center.x, t.Center.y, t.Center.z, t.Axis.x, t.Axis.y, t.Axis.z,
                        t.Color.r, t.Color.g, t.Color.b, t.Width, t.Turns, t.Offset, t.Pattern, t.Finish, t.Thickness, t.Worn, t.Tail));
                sb.AppendLine();
            }
            // Replace() swaps the new file in and keeps the previous one as the backup.
            string tempPath = FilePath + ".tmp";
            // The new content goes to a temporary file first, so a failure while writing leaves
            // guns.txt as it was.
            File.WriteAllText(tempPath, sb.ToString());
            // On the first save there is nothing to replace or back up, so the temporary file is
            // simply moved into place.
            if (File.Exists(FilePath))
            {
                try { File.Replace(tempPath, FilePath, BackupPath); }
                // Replace can fail on some filesystems (cross-volume paths, old drivers):
                // fall back to copying over the save and deleting the temporary file.
                catch (System.Exception) { File.Copy(tempPath, FilePath, true); File.Delete(tempPath); }
            }
            else File.Move(tempPath, FilePath);
        }
        catch (System.Exception ex) { MelonLogger.Warning("[Sling] Could not write guns.txt: " + ex.Message); }
    }

    private static string Join(params float[] v)
    {
        string[] p = new string[v.Length];
        // "R" round-trips the float exactly. The invariant culture keeps the decimal point a dot,
        // so a locale using decimal commas cannot collide with the comma separator.
        for (int i = 0; i < v.Length; i++) p[i] = v[i].ToString("R", CultureInfo.InvariantCulture);
        return string.Join(",", p);
    }

    private static float[] ParseFloats(string s)
    {
        string[] parts = s.Split(',');
        var list = new System.Collections.Generic.List<float>(parts.Length);
        foreach (string p in parts)
            if (float.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) list.Add(v);
        return list.ToArray();
    }
}
