/*
 * Gives audible and felt feedback for strap events: short sounds built sample by sample in code,
 * and a controller buzz reached through reflection. Pulse looks up a haptics member and method on
 * the controller's runtime type and caches the member, method and default arguments. It reuses
 * them until the controller type changes. Each sound clip is generated on first use, turned into
 * an AudioClip by ToClip and kept in a static field. A sound exception or a missing clip sets one
 * shared flag that silences every sound. Haptics are switched off after five failed calls in a
 * row, or when no usable member is found.
 */
using System;
using System.Reflection;
using BoneLib;
using MelonLoader;
using UnityEngine;

namespace SlingMod
{
    /// <summary>
    /// Sounds and controller buzzing for grabbing, letting go and ripping free.
    /// Both carry the risk that a member differs across game versions, so each is
    /// probed once, remembered, and replaced with nothing at all if it cannot be used.
    /// </summary>
    internal static class Feedback
    {
        // ----- Haptics ---------------------------------------------------------------

        private static Type hapticsFor;
        private static MemberInfo hapticsMember;   // property or field on the controller
        private static MethodInfo hapticsMethod;   // its method
        /// <summary>
        /// Default arguments that BuildArgs made for hapticsMethod. They are used unchanged when
        /// the requested amount is the default 0.6.
        /// </summary>
        private static object[] hapticsArgs;
        /// <summary>
        /// Parameter list of hapticsMethod, kept so a non-default amount can be written into the
        /// float slots only.
        /// </summary>
        private static ParameterInfo[] hapticsParams;
        /// <summary>
        /// Once set, nothing here clears it again, and Pulse returns at its first check.
        /// </summary>
        private static bool hapticsFailed;
        /// <summary>
        /// Failed invokes in a row; every successful buzz resets it to zero.
        /// </summary>
        private static int hapticsErrors;

        public static bool HapticsOk => !hapticsFailed;
        public static bool SoundsOk => !soundFailed;

        /// <summary>Summary for the report: whether the buzz and the sounds are working.</summary>
        public static string Describe()
        {
            // Haptics has three states: failed, "ok" once a method has been resolved, or "not
            // tried yet". Sounds report only the failure flag, so "ok so far" means no clip has
            // failed yet, not that one has played.
            return "haptics " + (hapticsFailed ? "FAILED (not available)"
                : hapticsMethod != null ? "ok" : "not tried yet")
                + ", sounds " + (soundFailed ? "FAILED (turned off)" : "ok so far");
        }

        /// <summary>Short motor buzz. Does nothing when haptics are off or unavailable; never throws.</summary>
        public static void Pulse(bool right)
        {
            // 0.6 is the same value BuildArgs puts into float parameters, so with a BuzzStrength
            // of 1 the cached argument array is used as is.
            Pulse(right, 0.6f);
        }

        /// <summary>
        /// The amount is scaled by BuzzStrength clamped to 0.2..1.5. For example, 0.6 with a
        /// strength of 1.5 gives 0.9.
        /// </summary>
        public static void Pulse(bool right, float amount)
        {
            if (!SlingSettings.Haptics.Value || hapticsFailed || !Player.ControllersExist) return;
            amount *= Mathf.Clamp(SlingSettings.BuzzStrength.Value, 0.2f, 1.5f);
            try
            {
                object controller = right ? Player.RightController : Player.LeftController;
                if (controller == null) return;

                Type type = controller.GetType();
                // The lookup runs again only when the runtime type differs from the last one. Two
                // controllers of the same type therefore share one lookup.
                if (type != hapticsFor) ResolveHaptics(type);
                // A failed lookup leaves hapticsMethod null and sets hapticsFailed, so later calls
                // stop at the first check.
                if (hapticsMethod == null) return;

                object[] args = hapticsArgs;
                // Fresh arguments are built only when the scaled amount differs from 0.6 by more
                // than 0.001. Float slots get the amount clamped to 0.05..1, and other slots are
                // copied from the defaults. For example, 0.6 at strength 0.5 becomes 0.3 in every
                // float parameter.
                if (hapticsParams != null && Mathf.Abs(amount - 0.6f) > 0.001f)
                {
                    args = new object[hapticsParams.Length];
                    for (int i = 0; i < args.Length; i++)
                        args[i] = hapticsParams[i].ParameterType == typeof(float)
                            ? Mathf.Clamp(amount, 0.05f, 1f)
                            : hapticsArgs[i];
                }

                // Only the member is cached, not its value, so the haptics object is read from
                // this controller on each call. A null value skips the buzz without counting as an
                // error.
                object haptics = hapticsMember is PropertyInfo p ? p.GetValue(controller)
                                : ((FieldInfo)hapticsMember).GetValue(controller);
                if (haptics == null) return;

                hapticsMethod.Invoke(haptics, args);
                hapticsErrors = 0;
            }
            catch (Exception e)
            {
                // Fewer than five failures in a row are ignored silently. The fifth turns haptics
                // off and logs one warning with the last message.
                hapticsErrors++;
                if (hapticsErrors >= 5)
                {
                    hapticsFailed = true;
                    MelonLogger.Warning($"[Sling] Controller haptics failed {hapticsErrors} times in a row and were turned off: {e.Message}");
                }
            }
        }

        /// <summary>The function to call for a buzz, and how to fill its arguments.</summary>
        private static void ResolveHaptics(Type controllerType)
        {
            // Earlier results are cleared first so a failed search cannot leave the old type's
            // method in use. hapticsArgs and hapticsParams are not cleared, but Pulse reads them
            // only when hapticsMethod is set.
            hapticsFor = controllerType;
            hapticsMember = null;
            hapticsMethod = null;

            // Handlers likely to be a one-shot tap, in order of preference.
            string[] methodNames = { "Haptic_Tap", "Haptic_Hit", "Haptic_Fire", "Tap", "Hit", "Pulse", "Buzz" };

            // A member qualifies only if its type name contains "haptic" or "haptor", in any case.
            // Names are tried in methodNames order, so an earlier name wins even when a later one
            // also exists. Among overloads of one name, the first that BuildArgs can fill is
            // taken.
            bool TryHapticsType(Type t, MemberInfo owner)
            {
                string lower = t.Name.ToLowerInvariant();
                if (!lower.Contains("haptic") && !lower.Contains("haptor")) return false;

                foreach (string name in methodNames)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (m.Name != name) continue;
                        object[] args = BuildArgs(m.GetParameters());
                        if (args == null) continue;
                        hapticsMember = owner;
                        hapticsMethod = m;
                        hapticsArgs = args;
                        hapticsParams = m.GetParameters();
                        MelonLogger.Msg($"[Sling] Haptics: {controllerType.Name}.{owner.Name}.{m.Name}({m.GetParameters().Length} args)");
                        return true;
                    }
                }
                return false;
            }

            // Public instance properties are searched before fields, and the first match ends the
            // search.
            foreach (PropertyInfo p in controllerType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (TryHapticsType(p.PropertyType, p)) return;
            foreach (FieldInfo f in controllerType.GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (TryHapticsType(f.FieldType, f)) return;

            // Reaching here switches haptics off for good. Pulse checks hapticsFailed first, so
            // another controller type is never tried afterwards.
            MelonLogger.Msg("[Sling] No haptics member found on the controller; the buzz is skipped.");
            hapticsFailed = true;
        }

        /// <summary>Default arguments for a handler; null when a parameter type is unfamiliar.</summary>
        private static object[] BuildArgs(ParameterInfo[] ps)
        {
            // Only float, int and bool parameters are filled, with 0.6, 1 and false. Any other
            // type rejects the whole method by returning null. A method with no parameters gets an
            // empty array and is accepted.
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                if (t == typeof(float)) args[i] = 0.6f;
                else if (t == typeof(int)) args[i] = 1;
                else if (t == typeof(bool)) args[i] = false;
                else return null;
            }
            return args;
        }

        /// <summary>
        /// The clip is built on the first call and cached. A null result turns off every sound, not
        /// just this one.
        /// </summary>
        public static void Rip(Vector3 position)
        {
            if (!SlingSettings.Sounds.Value || soundFailed) return;
            try
            {
                if (ripClip == null) ripClip = MakeRip();
                if (ripClip == null) { soundFailed = true; return; }
                // The clip is played directly rather than through PlayClip, so only the volume
                // setting, clamped to 0..1, applies.
                AudioSource.PlayClipAtPoint(ripClip, position, Mathf.Clamp01(SlingSettings.SoundVolume.Value));
            }
            catch (Exception e)
            {
                soundFailed = true;
                MelonLogger.Warning("[Sling] Sound failed and was turned off: " + e.Message);
            }
        }

        /// <summary>
        /// Filtered noise torn at a wobbling rate, with a snap near the end.
        /// </summary>
        private static AudioClip MakeRip()
        {
            int n = 27342;                       // ~0.62 s
            float[] data = new float[n];
            // A fixed seed makes the noise, and so the clip, the same each time it is built.
            var rng = new System.Random(11);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // coloured noise, filtered
                float white = (float)(rng.NextDouble() * 2 - 1);
                // One-pole low-pass: each sample moves 45% of the way toward the new white value,
                // which softens the hiss.
                lp += (white - lp) * 0.45f;
                // tearing at a wobbling rate
                float rate = 0.55f + 0.45f * (float)System.Math.Sin(2 * System.Math.PI * (26 - 10 * t) * (i / 44100.0));
                // Fades in over 200 samples, about 4.5 ms at 44100, and out over the last 18% of
                // the clip. At t = 0.91 the tail factor is 0.09 / 0.18 = 0.5.
                float env = Mathf.Clamp01(i / 200f) * Mathf.Clamp01((1f - t) / 0.18f);
                float sig = lp * rate * env * (0.9f - 0.4f * t);
                // The snap covers 2% of the clip, about 547 of its 27342 samples.
                if (t > 0.93f && t < 0.95f)
                    sig += (float)System.Math.Sin(i * 0.35) * 0.35f; // the snap at the end
                data[i] = sig * 0.7f;
            }
            return ToClip("SlingRip", data, 44100);
        }

        // ----- sounds ----------------------------------------------------------------

        private static AudioClip attachClip, detachClip, ripClip;
        private static bool soundFailed;
        private static AudioClip clankClip, latchClip;

        public static void Sound(Vector3 position, bool attach)
        {
            if (!SlingSettings.Sounds.Value || soundFailed) return;
            try
            {
                if (attachClip == null)
                {
                    // Both clips are built together on the first call. The arguments are length in
                    // seconds, start and end frequency, noise level and decay.
                    attachClip = MakeClip("SlingAttach", 0.09f, 700f, 380f, 0.3f, 6f);   // click
                    detachClip = MakeClip("SlingDetach", 0.12f, 300f, 650f, 0.45f, 5f);  // rattle
                }
                var clip = attach ? attachClip : detachClip;
                // A null clip from ToClip silences all sounds from now on.
                if (clip == null) { soundFailed = true; return; }
                AudioSource.PlayClipAtPoint(clip, position, Mathf.Clamp01(SlingSettings.SoundVolume.Value));
            }
            catch (Exception e)
            {
                soundFailed = true;
                MelonLogger.Warning("[Sling] Sound failed and was turned off: " + e.Message);
            }
        }

        /// <summary>A short metallic clank with a scrape at the start.</summary>
        private static AudioClip MakeClank()
        {
            // 9702 samples at 44100 Hz is 0.22 s.
            int n = 9702;
            float[] data = new float[n];
            var rng = new System.Random(3);
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                double s = i / 44100.0;
                // a few metallic partials with a fast decay
                float tone = (float)(System.Math.Sin(2 * System.Math.PI * 1850 * s) * 0.5
                           + System.Math.Sin(2 * System.Math.PI * 2760 * s) * 0.35
                           + System.Math.Sin(2 * System.Math.PI * 4310 * s) * 0.2);
                // The decay runs over the normalised time t, so by the end the tone is down to
                // e^-13 of its start; the first 20 samples fade in.
                float env = Mathf.Exp(-13f * t) * Mathf.Clamp01(i / 20f);
                // a little noise at the start, as a scrape
                float noise = i < 300 ? (float)(rng.NextDouble() * 2 - 1) * (1f - i / 300f) * 0.6f : 0f;
                data[i] = (tone * env + noise) * 0.55f;
            }
            return ToClip("SlingClank", data, 44100);
        }

        /// <summary>A mechanical clunk: a sharp knock, then a ring.</summary>
        private static AudioClip MakeLatch()
        {
            int n = 9702;
            float[] data = new float[n];
            var rng = new System.Random(5);
            for (int i = 0; i < n; i++)
            {
                double s = i / 44100.0;
                float v = 0f;
                // a sharp knock first
                if (s < 0.05)
                {
                    float env = Mathf.Exp(-70f * (float)s);
                    v += ((float)System.Math.Sin(2 * System.Math.PI * 3300 * s) * 0.5f
                         + (float)(rng.NextDouble() * 2 - 1) * 0.35f) * env;
                }
                // then the ring
                double r = s - 0.07;
                if (r >= 0)
                {
                    // r * 4000 reaches 1 at r = 0.00025 s, so the ring fades in over about 11
                    // samples before its decay.
                    float env = Mathf.Exp(-26f * (float)r) * Mathf.Clamp01((float)(r * 4000));
                    v += ((float)System.Math.Sin(2 * System.Math.PI * 1250 * r) * 0.55f
                         + (float)System.Math.Sin(2 * System.Math.PI * 2170 * r) * 0.3f
                         + (float)(rng.NextDouble() * 2 - 1) * 0.18f) * env;
                }
                // The knock, ring and noise together can pass 1, so the result is clamped to the
                // valid sample range.
                data[i] = Mathf.Clamp(v * 0.6f, -1f, 1f);
            }
            return ToClip("SlingLatch", data, 44100);
        }

        /// <summary>A slow groan.</summary>
        private static AudioClip MakeCreak()
        {
            int n = 16758;
            float[] data = new float[n];
            var rng = new System.Random(9);
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // Pitch drifts from 170 to 260 Hz, with a ±25 Hz wobble that runs 7 cycles over
                // the clip. The phase is accumulated so the changing pitch does not jump.
                float rate = 170f + 90f * t + 25f * (float)System.Math.Sin(14 * System.Math.PI * t);
                phase += 2 * System.Math.PI * rate / 44100.0;
                float wob = 0.5f + 0.5f * (float)System.Math.Sin(2 * System.Math.PI * (26 + 14 * t) * (i / 44100.0));
                // Values above 0.5 become full gain and lower ones are scaled by 1.6, for example
                // 0.25 becomes 0.4.
                wob = wob > 0.5f ? 1f : wob * 1.6f; // emphasise the gaps
                float s = (float)(System.Math.Sin(phase) * 0.6 + System.Math.Sin(phase * 2) * 0.25 + System.Math.Sin(phase * 3) * 0.12);
                s += (float)(rng.NextDouble() * 2 - 1) * 0.08f;
                float env = Mathf.Clamp01(i / 900f) * Mathf.Clamp01((1f - t) / 0.35f);
                data[i] = s * wob * env * 0.38f;
            }
            return ToClip("SlingCreak", data, 44100);
        }

        /// <summary>A rattle of quick metallic impacts.</summary>
        private static AudioClip MakeRattle()
        {
            int n = 18522;
            float[] data = new float[n];
            var rng = new System.Random(21);
            int hits = 7;
            for (int h = 0; h < hits; h++)
            {
                // Seven hits are spread over the first 90% of the buffer, each pushed later by a
                // random amount. For h = 3 the start falls between about sample 7144 and 8645.
                int at = (int)(((float)h / hits + (float)rng.NextDouble() * 0.09f) * n * 0.9f);
                float loudness = 0.35f + (float)rng.NextDouble() * 0.45f;
                double f1 = 2300 + rng.NextDouble() * 2400;
                // The second partial sits at 1.51 times the first, so each hit has a random pitch
                // but the same interval.
                double f2 = f1 * 1.51;
                int len = 4200;
                // Each hit lasts up to 4200 samples and is cut at the end of the buffer. Hits are
                // added together, so overlaps can pass 1, hence the clamp below.
                for (int i = 0; i < len && at + i < n; i++)
                {
                    double s = i / 44100.0;
                    float env = Mathf.Exp(-70f * (float)s) * Mathf.Clamp01(i / 12f);
                    float v = (float)(System.Math.Sin(2 * System.Math.PI * f1 * s) * 0.6
                            + System.Math.Sin(2 * System.Math.PI * f2 * s) * 0.35);
                    data[at + i] += v * env * loudness * 0.45f;
                }
            }
            for (int i = 0; i < n; i++) data[i] = Mathf.Clamp(data[i], -1f, 1f);
            return ToClip("SlingRattle", data, 44100);
        }

        /// <summary>A short filtered rustle.</summary>
        private static AudioClip MakeRustle()
        {
            int n = 14994;
            float[] data = new float[n];
            var rng = new System.Random(33);
            float lp = 0f, ls = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                float white = (float)(rng.NextDouble() * 2 - 1);
                // Two one-pole filters, one fast and one slow. Subtracting the slow one from the
                // fast one leaves a band of mid-range noise.
                lp += (white - lp) * 0.3f;
                ls += (lp - ls) * 0.1f;
                float s = lp - ls;                       // fast high-passed noise
                // A half sine that is zero at both ends, further rippled 17 times across the clip.
                float env = (float)System.Math.Sin(System.Math.PI * t);   // rises and falls once
                env *= 0.6f + 0.4f * (float)System.Math.Sin(2 * System.Math.PI * 17 * t + 1);
                data[i] = s * env * 1.5f;
            }
            return ToClip("SlingRustle", data, 44100);
        }

        private static AudioClip MakeClip(string name, float seconds, float freqStart, float freqEnd,
                                          float noise, float decay)
        {
            // The sample count is truncated, for example 0.12 s gives 5292 samples. The frequency
            // glides linearly, and the phase is accumulated so the glide stays smooth.
            int n = (int)(44100 * seconds);
            float[] data = new float[n];
            var rng = new System.Random(7);
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                float freq = Mathf.Lerp(freqStart, freqEnd, t);
                phase += 2 * System.Math.PI * freq / 44100.0;
                // short fade in so the start does not click
                float gate = Mathf.Clamp01(i / 30f);
                float env = Mathf.Exp(-decay * t) * gate;
                float s = (float)System.Math.Sin(phase) * 0.6f
                        + (float)(rng.NextDouble() * 2 - 1) * noise;
                data[i] = s * env * 0.8f;
            }
            return ToClip(name, data, 44100);
        }

        /// <summary>A metallic clank.</summary>
        public static void Clank(Vector3 position)
        {
            // Plays only when both the general Sounds setting and the Clank setting are on.
            if (!SlingSettings.Sounds.Value || !SlingSettings.Clank.Value || soundFailed) return;
            try
            {
                if (clankClip == null) clankClip = MakeClank();
                if (clankClip == null) { soundFailed = true; return; }
                AudioSource.PlayClipAtPoint(clankClip, position, Mathf.Clamp01(SlingSettings.SoundVolume.Value));
            }
            catch (Exception e)
            {
                soundFailed = true;
                MelonLogger.Warning("[Sling] Sound failed and was turned off: " + e.Message);
            }
        }

        public static void Latch(Vector3 position)
        {
            if (!SlingSettings.Sounds.Value || soundFailed) return;
            try
            {
                if (latchClip == null) latchClip = MakeLatch();
                // This goes through PlayClip, so a null clip sets soundFailed there, and the
                // multiplier of 1 leaves only the volume setting.
                PlayClip(latchClip, position, 1f);
            }
            catch (Exception e)
            {
                soundFailed = true;
                MelonLogger.Warning("[Sling] Sound failed and was turned off: " + e.Message);
            }
        }

        private static AudioClip creakClip;
        private static AudioClip rattleClip;
        private static AudioClip rustleClip;
        /// <summary>
        /// Time.time before which StrapMaterial stays silent.
        /// </summary>
        private static float nextMaterialSound;

        /// <summary>A sound for what the strap is made of: a groan, a clatter, or a rustle. Quiet, and rate-limited.</summary>
        public static void StrapMaterial(int strapKind, Vector3 position, float strength)
        {
            if (!SlingSettings.Sounds.Value || !SlingSettings.MaterialSounds.Value || soundFailed) return;
            // The gate moves forward before the try, so a call that returns for Neon or fails
            // still blocks the next 0.35 s.
            if (Time.time < nextMaterialSound) return;
            nextMaterialSound = Time.time + 0.35f;
            try
            {
                // Strength is clamped to 0..1, then scaled per kind, then multiplied by the volume
                // setting in PlayClip. Leather at strength 1 with a setting of 0.5 plays at 0.4.
                AudioClip clip; float volume = Mathf.Clamp01(strength);
                // Chain kinds rattle, leather kinds creak and Neon stays silent; every other kind
                // rustles.
                if (strapKind == StrapKinds.Chain || strapKind == StrapKinds.BeadChain) { clip = rattleClip != null ? rattleClip : (rattleClip = MakeRattle()); }
                else if (strapKind == StrapKinds.Leather || strapKind == StrapKinds.Studded) { clip = creakClip != null ? creakClip : (creakClip = MakeCreak()); volume *= 0.8f; }
                else if (strapKind == StrapKinds.Neon) { return; }
                else { clip = rustleClip != null ? rustleClip : (rustleClip = MakeRustle()); volume *= 0.55f; }
                PlayClip(clip, position, volume);
            }
            catch (Exception e) { soundFailed = true; MelonLogger.Warning("[Sling] Sound failed and was turned off: " + e.Message); }
        }

        private static void PlayClip(AudioClip clip, Vector3 position, float volume)
        {
            // A null clip silences all sounds, the same rule as the direct callers.
            if (clip == null) { soundFailed = true; return; }
            AudioSource.PlayClipAtPoint(clip, position, Mathf.Clamp01(SlingSettings.SoundVolume.Value * volume));
        }

        private static AudioClip ToClip(string name, float[] data, int rate)
        {
            // Mono and not streamed, one sample per array entry. DontUnloadUnusedAsset keeps Unity
            // from unloading the cached clips when unused assets are cleared.
            var clip = AudioClip.Create(name, data.Length, 1, rate, false);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Il2Cpp AudioClip.SetData takes an Il2Cpp array; the managed array is converted
            // for whichever overload accepts it. Without one the sound is skipped.
            foreach (MethodInfo setData in typeof(AudioClip).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (setData.Name != "SetData") continue;
                ParameterInfo[] ps = setData.GetParameters();
                // Only two-parameter overloads whose second parameter is the int offset are tried.
                // The first whose array type Reflect.ConvertTo can produce wins, and it writes
                // from offset 0.
                if (ps.Length != 2 || ps[1].ParameterType != typeof(int)) continue;

                object arg = Reflect.ConvertTo(data, ps[0].ParameterType);
                if (arg == null) continue;

                setData.Invoke(clip, new object[] { arg, 0 });
                return clip;
            }

            // Returning null makes every caller set soundFailed, so this warning is logged once at
            // most per session for these paths.
            MelonLogger.Warning("[Sling] AudioClip.SetData not usable; sounds are skipped.");
            return null;
        }
    }
}
