using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using MelonLoader;

namespace SlingMod;

// Back up, restore or reset the sliders.
//
// The sliders live in MelonPreferences. Every setting is a public static field on
// SlingSettings, a `MelonPreferences_Entry<something>`, and its `.Value` is the number, the checkbox
// or the text in the slider. So both the backup and the restore can work on the
// fields one by one, with reflection, and nobody has to write down the list of sliders:
// add a new slider in `SlingSettings.cs` and it is saved and restored too.
internal static class SettingsBackup
{
    /// <summary>
    /// Unscaled time until which a second press of reset really resets. 0 means the next press only
    /// asks.
    /// </summary>
    private static float confirmUntil;

    private static string BackupPath => Path.Combine(Paths.DataDir, "settings_backup.txt");

    /// <summary>Every MelonPreferences entry of the settings and the spots, name to the entry object.</summary>
    private static List<KeyValuePair<string, object>> Entries()
    {
        var list = new List<KeyValuePair<string, object>>();
        foreach (FieldInfo f in typeof(SlingSettings).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            object v = f.GetValue(null);
            if (!IsEntry(v)) continue;
            if (f.Name == "ConfigVersion") continue; // it is not a slider
            list.Add(new KeyValuePair<string, object>(f.Name, v!));
        }
        // Spot values are keyed as "Spot.<Slot>.<Name>", so a restore matches them by slot, not by
        // their place in the list.
        foreach (var s in WearPoints.Spots)
        {
            if (s == null) continue;
            string k = "Spot." + s.Slot + ".";
            list.Add(new KeyValuePair<string, object>(k + "Enabled", s.Enabled));
            list.Add(new KeyValuePair<string, object>(k + "Right", s.Right));
            list.Add(new KeyValuePair<string, object>(k + "Up", s.Up));
            list.Add(new KeyValuePair<string, object>(k + "Forward", s.Forward));
        }
        return list;
    }

    private static bool IsEntry(object? o)
    {
        if (o == null) return false;
        Type t = o.GetType();
        return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(MelonPreferences_Entry<>);
    }

    /// <summary>
    /// Values are flattened to one line because the backup is read back line by line, split at the
    /// first '='.
    /// </summary>
    private static string Format(object? v) => v switch
    {
        null => "",
        // the round-trip format so that a float put back is exactly the value that was saved
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        int i => i.ToString(CultureInfo.InvariantCulture),
        _ => v.ToString()?.Replace('\r', ' ').Replace('\n', ' ') ?? "",
    };

    /// <summary>The setting names and values, one line each, for the backup, for the support file and for a check that the build works.</summary>
    public static string Dump()
    {
        var sb = new StringBuilder();
        foreach (var e in Entries())
        {
            try
            {
                // A value that cannot be read gives "=(unreadable)" for that one entry and the
                // dump goes on.
                PropertyInfo p = e.Value.GetType().GetProperty("Value")!;
                sb.Append(e.Key).Append('=').AppendLine(Format(p.GetValue(e.Value)));
            }
            catch (Exception) { sb.Append(e.Key).AppendLine("=(unreadable)"); }
        }
        return sb.ToString();
    }

    public static void Backup()
    {
        try
        {
            // The header line starts with '#', which Restore skips.
            File.WriteAllText(BackupPath,
                "# Weapon Sling settings, 0.18.0, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n"
                + Dump());
            Notify.Send("Settings saved", "UserData/WeaponSling/settings_backup.txt", 3f);
        }
        catch (Exception ex) { Notify.Send("Sling", "Could not save the settings: " + ex.Message, 5f); }
    }

    public static void Restore()
    {
        if (!File.Exists(BackupPath))
        {
            Notify.Send("Sling", "There is no backup yet (use 'Back up my settings' first).", 4f);
            return;
        }
        var live = new Dictionary<string, object>();
        // If two entries share a name, the later one wins.
        foreach (var e in Entries()) live[e.Key] = e.Value;
        int put = 0, skipped = 0;
        string[] lines;
        try { lines = File.ReadAllLines(BackupPath); }
        catch (Exception ex) { Notify.Send("Sling", "Could not read the backup: " + ex.Message, 5f); return; }
        foreach (string raw in lines)
        {
            // Trimming the whole line also trims spaces at the ends of a text value.
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            // Lines with no '=' or with nothing before it are skipped. Only the first '=' splits,
            // so a value may itself contain '='.
            if (line.Length == 0 || line[0] == '#' || eq <= 0) continue;
            string key = line.Substring(0, eq);
            string text = line.Substring(eq + 1);
            // Names that are no longer settings count as skipped and are not put back.
            if (!live.TryGetValue(key, out object? entry)) { skipped++; continue; }
            try
            {
                PropertyInfo p = entry.GetType().GetProperty("Value")!;
                // Non-text values are parsed with the invariant culture, matching Format. A value
                // that does not convert is skipped and the rest are still restored.
                object v = p.PropertyType == typeof(string)
                    ? text
                    : Convert.ChangeType(text, p.PropertyType, CultureInfo.InvariantCulture)!;
                p.SetValue(entry, v);
                put++;
            }
            catch (Exception) { skipped++; }
        }
        // Runs once after all lines, even when nothing was put back.
        FinishChange();
        Notify.Send("Settings restored", put + " values put back" + (skipped > 0 ? ", " + skipped + " skipped" : "")
            + ". Close and open the menu to see the sliders.", 5f);
    }

    public static void ResetAll()
    {
        float now = UnityEngine.Time.unscaledTime;
        // Two presses are needed. The first only arms an 8 second window. Unscaled time keeps the
        // window running while the game is paused.
        if (now > confirmUntil)
        {
            confirmUntil = now + 8f;
            Notify.Send("Reset ALL settings?", "Press the same button again within 8 seconds. Your guns (guns.txt) are not touched. 'Back up my settings' first if unsure.", 8f);
            return;
        }
        // Disarmed, so a later press asks again.
        confirmUntil = 0f;
        int n = 0;
        foreach (var e in Entries())
        {
            // An entry that fails to reset keeps its value and is not counted.
            try { if (ResetOne(e.Value)) n++; } catch (Exception) { }
        }
        FinishChange();
        Notify.Send("Settings reset", n + " values are back to normal. Close and open the menu to see the sliders.", 5f);
    }

    /// <summary>One entry back to its default. MelonPreferences has ResetToDefault, and if a build does not, the default itself is put back.</summary>
    private static bool ResetOne(object entry)
    {
        Type t = entry.GetType();
        // Only the parameterless overload is used, because it is invoked with no arguments.
        MethodInfo? reset = t.GetMethod("ResetToDefault", Type.EmptyTypes);
        if (reset != null) { reset.Invoke(entry, null); return true; }
        PropertyInfo? def = t.GetProperty("DefaultValue"), val = t.GetProperty("Value");
        if (def != null && val != null) { val.SetValue(entry, def.GetValue(entry)); return true; }
        return false;
    }

    /// <summary>Every change through here, so the settings are applied at once and a restart also keeps them.</summary>
    private static void FinishChange()
    {
        // Sanitize runs before Save, so the file gets the values as Sanitize leaves them.
        SlingSettings.Sanitize();
        SlingSettings.Save();
    }
}
