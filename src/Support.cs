/*
 * Gathers the diagnostics, the self-test, the settings and the mod's log lines into one text,
 * writes it to support.txt in the data folder and tells the player where it is. Write builds the
 * text and calls LogTail for the log part. If building fails partway, the error is added to the
 * text and everything gathered before it is still written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelonLoader;

namespace SlingMod;

// One file to hand to support (support.txt): the diagnostics, the self-test,
// the settings and the mod's lines of the log.
internal static class Support
{
    public static void Write()
    {
        var sb = new StringBuilder();
        try
        {
            sb.AppendLine("Weapon Sling support file");
            sb.AppendLine();
            sb.AppendLine(Diagnostics.Build());
            sb.AppendLine("---- self-test ----");
            sb.AppendLine(SelfTest.Build(out _, out _));
            sb.AppendLine("---- settings (name=value) ----");
            sb.Append(SettingsBackup.Dump());
            sb.AppendLine();
            sb.AppendLine("---- the mod's lines of MelonLoader/Latest.log (the last 200) ----");
            sb.Append(LogTail(200));
        }
        catch (Exception ex) { sb.AppendLine("(the support file itself failed: " + ex.Message + ")"); }
        try
        {
            // WriteAllText replaces any earlier support.txt. If the write fails, the player only
            // gets a notification.
            File.WriteAllText(Path.Combine(Paths.DataDir, "support.txt"), sb.ToString());
            Notify.Send("Support file written", "UserData/WeaponSling/support.txt - send this one file.", 5f);
        }
        catch (Exception ex) { Notify.Send("Sling", "Could not write support.txt: " + ex.Message, 5f); }
    }

    /// <summary>The lines of Latest.log that have this mod in them, newest last.</summary>
    private static string LogTail(int max)
    {
        string path = Path.Combine(Directory.GetCurrentDirectory(), "MelonLoader", "Latest.log");
        // A missing log gives a note instead of an error, so the rest of the support file is still
        // written.
        if (!File.Exists(path)) return "(the log was not found at " + path + ")\n";
        var keep = new Queue<string>();
        try
        {
            // FileShare.ReadWrite lets the log be read while another writer still has it open.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var r = new StreamReader(fs);
            string? line;
            while ((line = r.ReadLine()) != null)
            {
                if (line.Contains("[Sling]"))
                {
                    keep.Enqueue(line);
                    // The queue is a sliding window. With max 200, the 201st matching line pushes
                    // out the oldest, so the newest 200 stay in file order.
                    if (keep.Count > max) keep.Dequeue();
                }
            }
        }
        catch (Exception ex) { return "(the log could not be read: " + ex.Message + ")\n"; }
        var sb = new StringBuilder();
        foreach (string l in keep) sb.AppendLine(l);
        return sb.ToString();
    }
}
