using System.Diagnostics;
using MelonLoader;
using UnityEngine;

namespace SlingMod
{
    // Run the mod at the strongest detail the game can afford: less when the mod uses too much
    // of each frame, more again when things are calm. Measured, never guessed: a frame-time
    // average against a budget of 2.5 ms.
    internal static class Governor
    {
        private const float BudgetMs = 2.5f;
        private const float SlowSeconds = 3f;    // don't react to one slow frame
        private const float CalmSeconds = 20f;   // must be clearly calm before stepping up, so it does not oscillate
        private const int MaxLevel = 2;
        public static int Level;                 // 0 = full detail, up to MaxLevel
        public static float AverageMs;
        public static float WorstAverageMs;
        public static int Changes;

        // The one decided level read by every consumer.
        public static bool LowDetail => Level >= 1 || SlingSettings.LowDetail.Value;
        public static bool NoProps => Level >= 2;

        private static bool seeded;   // the first sample seeds the average; no cold-start bias

        public static void Tick()
        {
            // The time the mod took this frame, folded into an average.
            // Capped so one hitch does not blind the average for several seconds.
            var msPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Frequency is ticks per second; at 10,000,000 ticks a second, 25,000 ticks is 2.5 ms.
            float ms = (float)(Safe.TakeFrameTicks() * msPerTick);
            ms = Mathf.Clamp(ms, 0f, 25f);
            // With a weight of 0.04, a jump from 1 ms to 5 ms lifts the average by 0.16 ms on the
            // first frame, so it follows over about 25 frames.
            if (!seeded) { seeded = true; AverageMs = ms; } else { AverageMs += (ms - AverageMs) * 0.04f; }
            if (AverageMs > WorstAverageMs) WorstAverageMs = AverageMs;

            // With auto-simplify off, the level returns to 0 without a notice and both timers are
            // reset.
            if (!SlingSettings.AutoSimplify.Value) { if (Level != 0) SetLevel(0, false); slowSince = -1f; calmSince = -1f; return; }

            float now = Time.unscaledTime;
            if (AverageMs > BudgetMs)
            {
                calmSince = -1f;
                if (slowSince < 0f) { slowSince = now; return; }
                // The timer restarts after each step, so going from level 0 to 2 takes two full
                // slow spells.
                if (now - slowSince > SlowSeconds && Level < MaxLevel) { SetLevel(Level + 1, true); slowSince = now; }
            }
            else
            {
                slowSince = -1f;
                // Stepping back needs the average under 1.25 ms; between 1.25 and 2.5 ms the level
                // holds, which keeps it from flipping back and forth.
                if (Level > 0 && AverageMs < BudgetMs * 0.5f)
                {
                    if (calmSince < 0f) { calmSince = now; return; }
                    if (now - calmSince > CalmSeconds) { SetLevel(Level - 1, true); calmSince = now; }
                }
                else calmSince = -1f;
            }
        }

        private static float slowSince = -1f;   // when the mod last started to be slow (-1 = not slow now)
        private static float calmSince = -1f;   // when the mod last started to be calm (-1 = not calm now)

        private static void SetLevel(int level, bool say)
        {
            level = Mathf.Clamp(level, 0, MaxLevel);
            if (level == Level) return;
            // A higher level means less detail, so going up counts as the step down.
            bool down = level > Level;
            Level = level;
            Changes++;
            MelonLogger.Msg("[Sling] Governor: level " + Level + " (the mod used " + AverageMs.ToString("0.00") +
                " ms per frame on average).");
            if (say) Notify.Send("Sling", down
                ? "The mod was using a lot of each frame, so the strap was made simpler (level " + Level + "). It goes back by itself when things calm down."
                : "Things are calm again, the strap is back to " + (Level == 0 ? "full detail." : "level " + Level + "."), 5f);
        }

        public static string Describe() => "level " + Level + " (0 = full detail), auto-simplify " + (SlingSettings.AutoSimplify.Value ? "on" : "off") +
                     ", the mod used " + AverageMs.ToString("0.00") + " ms per frame lately (highest " + WorstAverageMs.ToString("0.00") + ", budget " + BudgetMs.ToString("0.0") + "), changes " + Changes;
    }
}
