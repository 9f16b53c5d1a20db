using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using MelonLoader;

namespace SlingMod;

/// <summary>Runs each named part of the frame inside try/catch, so one failing part
///  cannot stop the rest of the mod, and keeps the time and the failures of each part.</summary>
internal static class Safe
{
    private sealed class Part
    {
        public long Calls, Ticks, MaxTicks;
        public int Errors;
    }

    // The first failures of a part are logged with the exception; after that they are only counted.
    private const int LoggedPerName = 3;

    private static readonly Dictionary<string, Part> parts = new Dictionary<string, Part>();
    private static long frameTicks;
    private static int depth;

    public static int TotalErrors;

    public static void Run(string name, Action a)
    {
        if (!parts.TryGetValue(name, out Part? p))
        {
            p = new Part();
            parts[name] = p;
        }
        long start = Stopwatch.GetTimestamp();
        depth++;
        try
        {
            a();
        }
        catch (Exception e)
        {
            TotalErrors++;
            p.Errors++;
            if (p.Errors <= LoggedPerName)
            {
                string more = p.Errors == LoggedPerName ? " (further failures of this part are only counted)" : "";
                MelonLogger.Error("[Sling] '" + name + "' failed" + more + ": " + e);
            }
        }
        finally
        {
            depth--;
            long spent = Stopwatch.GetTimestamp() - start;
            p.Calls++;
            p.Ticks += spent;
            if (spent > p.MaxTicks) p.MaxTicks = spent;
            // A part run inside another is already in the outer part's time.
            if (depth == 0) frameTicks += spent;
        }
    }

    /// <summary>Stopwatch ticks spent in Run since the last call.</summary>
    public static long TakeFrameTicks()
    {
        long t = frameTicks;
        frameTicks = 0;
        return t;
    }

    /// <summary>One line per part: calls, average and longest time per call, failures.</summary>
    public static void Describe(StringBuilder sb)
    {
        double ms = 1000.0 / Stopwatch.Frequency;
        foreach (KeyValuePair<string, Part> kv in parts)
        {
            Part p = kv.Value;
            double avg = p.Calls > 0 ? p.Ticks * ms / p.Calls : 0.0;
            sb.AppendLine("  " + kv.Key + ": " + p.Calls + " calls, " + avg.ToString("0.000") + " ms average, "
                + (p.MaxTicks * ms).ToString("0.000") + " ms longest, " + p.Errors + " failed");
        }
        sb.AppendLine("  failures in all: " + TotalErrors);
    }
}
