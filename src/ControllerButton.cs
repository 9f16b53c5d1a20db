using System;
using System.Reflection;
using BoneLib;
using MelonLoader;

namespace SlingMod
{
    /// <summary>
    /// Reads one button from a controller without knowing which game build is
    /// installed. Each build names its method differently (GetGrabbedState,
    /// GetGrabbingGrip, ...), so the methods are listed as candidates and the
    /// first one that exists wins. Whatever method IS found gets logged, so when
    /// your build names something else you can put that name into the config.
    ///
    /// Hand-checks are cached for the current frame: several features ask for
    /// grip and trigger every frame, and reflection per call would be wasted work.
    /// </summary>
    internal sealed class ControllerButton
    {
        /// <summary>
        /// IsPressed and NameOf index this array by the Btn value, so the order must match Btn.
        /// PlaceButton is clamped to 0..3 for these four entries.
        /// </summary>
        private static readonly ControllerButton[] all =
        {
            // Known method names first, keywords for the fallback search.
            new("Trigger", new[] { "GetTriggerButton", "GetIndexButton", "GetTrigger", "GetTriggerAxis", "GetIndexAxis" },
                new[] { "trigger", "index" }, () => SlingSettings.TriggerMethod.Value, () => SlingSettings.ButtonThreshold.Value),

            new("Grip", new[] { "GetGrabbingGrip", "GetGrabbedState", "GetGripButton", "GetGrip", "GetGrabButton" },
                new[] { "grab", "grip" }, () => SlingSettings.GripMethod.Value, () => SlingSettings.GripThreshold.Value),

            new("Primary (A/X)", new[] { "GetPrimaryInteractionButton", "GetAButton", "GetPrimaryButton" },
                new[] { "primary" }, () => SlingSettings.PrimaryMethod.Value, () => SlingSettings.ButtonThreshold.Value),

            new("Secondary (B/Y)", new[] { "GetSecondaryInteractionButton", "GetBButton", "GetSecondaryButton" },
                new[] { "secondary" }, () => SlingSettings.SecondaryMethod.Value, () => SlingSettings.ButtonThreshold.Value),
        };

        private readonly string label;
        private readonly string[] preferred;
        private readonly string[] keywords;
        private readonly Func<string> forcedName;
        private readonly Func<float> threshold;
        /// <summary>
        /// This is static, so the candidate list is logged once per session, for the first
        /// controller type any button resolves.
        /// </summary>
        private static bool dumped;

        /// <summary>
        /// The member is found per controller type. A different type of controller makes Resolve
        /// run again.
        /// </summary>
        private System.Type resolvedFor;
        private MemberInfo member;
        private bool failed;
        private int errors;

        /// <summary>
        /// Index 0 is the left hand and 1 is the right.
        /// </summary>
        private readonly int[] cachedFrame = { -1, -1 };
        private readonly bool[] cachedValue = new bool[2];

        private ControllerButton(string label, string[] preferred, string[] keywords,
            Func<string> forcedName, Func<float> threshold)
        {
            this.label = label;
            this.preferred = preferred;
            this.keywords = keywords;
            this.forcedName = forcedName;
            this.threshold = threshold;
        }

        public static bool IsPressed(Btn button, bool right) => all[(int)button].Pressed(right);

        public static string NameOf(Btn button) => all[(int)button].label;

        /// <summary>How many buttons the selected build does not have.</summary>
        public static int BrokenCount()
        {
            int n = 0;
            foreach (ControllerButton b in all) if (b.failed) n++;
            return n;
        }

        /// <summary>For the Info menu: which method name each button ended up using.</summary>
        public static string DescribeAll()
        {
            System.Text.StringBuilder sb = new();
            foreach (ControllerButton b in all)
            {
                if (sb.Length > 0) sb.Append("; ");
                if (b.failed)
                {
                    sb.Append(b.label).Append(": NOT WORKING");
                    continue;
                }

                if (b.member == null)
                {
                    sb.Append(b.label).Append(": not looked for yet");
                    continue;
                }

                sb.Append(b.label).Append(": ")
                  .Append(b.resolvedFor != null ? b.resolvedFor.Name : "?").Append('.').Append(b.member.Name);
            }

            return sb.ToString();
        }

        private bool Pressed(bool right)
        {
            int hand = right ? 1 : 0;
            int frame = UnityEngine.Time.frameCount;
            // Later reads in the same frame reuse the first value. So reflection, and any error
            // count, happens at most once per hand per frame.
            if (cachedFrame[hand] == frame) return cachedValue[hand];

            bool value = ReadNow(right);
            cachedFrame[hand] = frame;
            cachedValue[hand] = value;
            return value;
        }

        private bool ReadNow(bool right)
        {
            // failed is never cleared, so a disabled button stays off even if the controller type
            // changes.
            if (failed || !Player.ControllersExist) return false;

            object controller = right ? Player.RightController : Player.LeftController;
            if (controller == null) return false;

            System.Type type = controller.GetType();
            if (type != resolvedFor) Resolve(type);
            if (member == null) return false;

            try
            {
                object raw = Read(member, controller);
                // A good read resets the count, so only five failures in a row disable the button.
                // The left and right hands share this count.
                errors = 0;

                if (raw is bool b) return b;
                // A float counts only when strictly above the threshold. An int counts when it is
                // above zero.
                if (raw is float f) return f > threshold();
                if (raw is int i) return i > 0;
            }
            catch (Exception ex)
            {
                // One bad frame is survivable. A rig that keeps failing is not,
                // so give up on a button instead of retrying forever.
                errors++;
                if (errors >= 5)
                {
                    failed = true;
                    MelonLogger.Error($"[Sling] Reading the {label} button via {type.Name}.{member.Name} failed {errors} times in a row, that button is disabled: {ex.Message}");
                }
            }

            return false;
        }

        private void Resolve(System.Type type)
        {
            resolvedFor = type;
            member = null;
            if (!dumped)
            {
                dumped = true;
                DumpCandidates(type);
            }

            // The config override is tried first, then the preferred names in order, and the
            // keyword search last.
            string forced = forcedName();
            if (!string.IsNullOrWhiteSpace(forced))
            {
                member = FindByName(type, forced.Trim());
                if (member == null)
                    MelonLogger.Warning($"[Sling] Override '{forced}' for the {label} button was not found on {type.Name}, trying auto-detect.");
            }

            if (member == null)
                foreach (string name in preferred)
                {
                    member = FindByName(type, name);
                    if (member != null) break;
                }

            // Guessing by keyword is only a last resort, and never settles for a
            // setter-like name.
            if (member == null)
                foreach (MemberInfo m in Members(type))
                {
                    // Keywords match as lowercase substrings, so any name containing "up" or
                    // "down" is skipped.
                    string n = m.Name.ToLowerInvariant();
                    bool wanted = false;
                    foreach (string key in keywords)
                    {
                        if (n.Contains(key))
                        {
                            wanted = true;
                            break;
                        }
                    }
                    if (!wanted) continue;
                    // Names of edge events, haptics and setters are skipped.
                    bool setterish = n.Contains("down") || n.Contains("up") || n.Contains("release")
                        || n.Contains("tap") || n.Contains("haptic") || n.StartsWith("set");
                    if (setterish) continue;
                    member = m;
                    break;
                }

            if (member == null)
            {
                failed = true;
                MelonLogger.Error($"[Sling] Could not find the {label} button on {type.FullName}. " +
                                  "Look at the candidate list above in the log and put the right name into UserData/MelonPreferences.cfg [Sling].");
                return;
            }

            MelonLogger.Msg($"[Sling] {label} button: {type.Name}.{member.Name}");
        }

        private static MemberInfo FindByName(System.Type type, string name)
        {
            // Methods are listed before properties and fields, so a method wins over a property of
            // the same name.
            foreach (MemberInfo m in Members(type))
                if (m.Name == name) return m;
            return null;
        }

        /// <summary>Only state that is worth READING for being pressed.</summary>
        private static bool IsReadableType(System.Type r) => r == typeof(bool) || r == typeof(float) || r == typeof(int);

        private static System.Collections.Generic.IEnumerable<MemberInfo> Members(System.Type type)
        {
            // Special names are excluded, so property getters are not listed a second time as
            // methods.
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public))
                if (!m.IsSpecialName && m.GetParameters().Length == 0 && IsReadableType(m.ReturnType))
                    yield return m;

            foreach (PropertyInfo p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                if (p.CanRead && p.GetIndexParameters().Length == 0 && IsReadableType(p.PropertyType))
                    yield return p;

            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (IsReadableType(f.FieldType))
                    yield return f;
        }

        private static object Read(MemberInfo m, object target) => m switch
        {
            MethodInfo mi => mi.Invoke(target, null),
            PropertyInfo pi => pi.GetValue(target),
            _ => ((FieldInfo)m).GetValue(target)
        };

        private static void DumpCandidates(System.Type type)
        {
            // If none of the candidates matched your build, this is the list to
            // read. Capped so a weird build cannot flood the console.
            System.Text.StringBuilder sb = new();
            sb.Append($"[Sling] Controller type {type.FullName}. Readable bool/float/int members: ");
            int shown = 0;
            foreach (MemberInfo m in Members(type))
            {
                sb.Append(m.Name).Append(", ");
                if (++shown >= 120) break;
            }
            MelonLogger.Msg(sb.ToString());
        }
    }
}
