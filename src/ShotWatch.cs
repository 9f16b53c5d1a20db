/*
 * Detects gun shots and passes each one to StrapManager. Init tries a BoneLib Hooking event first
 * and falls back to a Harmony postfix on a Gun method, stopping at the first hook that succeeds.
 * Both routes end in OnShot, which counts the shot, applies the setting, strap count and time
 * throttle, then finds a Rigidbody above the shooting object. Describe reports which route was
 * taken and how many shots were seen.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using BoneLib;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace SlingMod
{
    /// <summary>
    /// How the mod learns that a gun fired.
    ///
    /// It looks for an event on BoneLib's Hooking whose name is about a gun and firing, and
    /// subscribes to that. If BoneLib has no such event, it patches a fire method on Gun itself
    /// with Harmony. Both are found through reflection, so a missing API cannot stop the mod
    /// from loading.
    /// </summary>
    internal static class ShotWatch
    {
        /// <summary>
        /// Set by whichever hook succeeds; Init returns early once it is set, so a second call adds
        /// no second handler or patch.
        /// </summary>
        public static bool Active;
        public static int Shots;
        public static string How = "not looked for yet";

        /// <summary>
        /// Time.time of the last shot that got a reaction, used by the throttle in Handle.
        /// </summary>
        private static float lastShot;

        public static void Init()
        {
            if (Active) return;

            // Each route's exception text is kept so the final message can say why both routes
            // failed.
            string eventFailure = "";
            try
            {
                if (HookBoneLibEvent()) { MelonLogger.Msg("[Sling] Shots are seen through " + How + "."); return; }
            }
            catch (Exception e) { eventFailure = "event: " + e.GetType().Name + " " + e.Message; }

            string patchFailure = "";
            try
            {
                if (HookGunMethod()) { MelonLogger.Msg("[Sling] Shots are seen through " + How + "."); return; }
            }
            catch (Exception e) { patchFailure = "Harmony: " + e.GetType().Name + " " + e.Message; }

            How = "no way found (BoneLib has no gun event and no Gun.Fire could be hooked). "
                + eventFailure + " " + patchFailure;
            MelonLogger.Msg("[Sling] The reaction to shots is off: " + How);
        }

        private static bool HookBoneLibEvent()
        {
            foreach (EventInfo ev in typeof(Hooking).GetEvents(BindingFlags.Public | BindingFlags.Static))
            {
                string name = ev.Name;
                // An event name must contain "Gun" and one of "Fire", "Shot" or "Shoot", ignoring
                // case: "GunFired" passes, "MagazineFire" does not.
                if (name.IndexOf("Gun", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (name.IndexOf("Fire", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Shot", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Shoot", StringComparison.OrdinalIgnoreCase) < 0) continue;

                Type del = ev.EventHandlerType;
                MethodInfo invoke = del == null ? null : del.GetMethod("Invoke");
                // The compiled body returns nothing, so delegates with a return value are skipped.
                if (invoke == null || invoke.ReturnType != typeof(void)) continue;

                ParameterInfo[] ps = invoke.GetParameters();
                ParameterExpression[] pe = new ParameterExpression[ps.Length];
                // The lambda takes exactly the delegate's parameters so Lambda(del, ...) accepts
                // it, though only the first parameter is used.
                for (int i = 0; i < ps.Length; i++) pe[i] = System.Linq.Expressions.Expression.Parameter(ps[i].ParameterType, "a" + i);

                // The first argument is boxed to object. With no parameters, null is passed and
                // Handle finds no Rigidbody.
                System.Linq.Expressions.Expression first = ps.Length == 0
                    ? (System.Linq.Expressions.Expression)System.Linq.Expressions.Expression.Constant(null, typeof(object))
                    : System.Linq.Expressions.Expression.Convert(pe[0], typeof(object));

                MethodInfo onShot = typeof(ShotWatch).GetMethod("OnShot", BindingFlags.Public | BindingFlags.Static);
                var call = System.Linq.Expressions.Expression.Call(onShot, first);
                Delegate handler = System.Linq.Expressions.Expression.Lambda(del, call, pe).Compile();

                // Static event, so the target is null. The first event that matches is the only
                // one used.
                ev.AddEventHandler(null, handler);
                Active = true;
                How = "the BoneLib event Hooking." + name;
                return true;
            }
            return false;
        }

        private static bool HookGunMethod()
        {
            Type gun = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string n = a.GetName().Name;
                // Only assemblies whose names start with Il2CppSLZ are searched, and a GetType
                // that throws counts as not found.
                if (n == null || !n.StartsWith("Il2CppSLZ")) continue;
                try { gun = a.GetType("Il2CppSLZ.Marrow.Gun"); } catch (Exception) { gun = null; }
                if (gun != null) break;
            }
            if (gun == null) return false;

            // Names are tried in this order, and only the first name that has a public instance
            // method on Gun is patched.
            string[] names = { "Fire", "FireProjectile", "OnFire", "Shoot" };
            foreach (string name in names)
            {
                MethodInfo target = null;
                foreach (MethodInfo m in gun.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethod) continue;
                    // Among overloads with the same name, the one with the fewest parameters is
                    // chosen.
                    if (target == null || m.GetParameters().Length < target.GetParameters().Length) target = m;
                }
                if (target == null) continue;

                var harmony = new Harmony("exampleteam.weaponsling.shots");
                MethodInfo post = typeof(ShotWatch).GetMethod("Postfix", BindingFlags.Public | BindingFlags.Static);
                harmony.Patch(target, postfix: new HarmonyMethod(post));

                Active = true;
                How = "a Harmony hook on " + gun.Name + "." + target.Name;
                return true;
            }
            return false;
        }

        // Looked up by name above, so its name is load bearing.
        public static void Postfix(object __instance) { OnShot(__instance); }

        public static void OnShot(object source)
        {
            // Handling runs through Safe.Run under the label "shot".
            Safe.Run("shot", () => Handle(source));
        }

        private static void Handle(object source)
        {
            // Counted before any check, so Describe includes shots that got no reaction.
            Shots++;
            if (!SlingSettings.ShotReaction.Value) return;
            if (StrapManager.Count == 0) return;

            // At most one reaction per 0.03 seconds.
            if (Time.time - lastShot < 0.03f) return;
            // Updated only when a reaction goes ahead. With shots at 1.00, 1.02 and 1.04, the
            // second is dropped and the third passes, because 1.04 - 1.00 = 0.04.
            lastShot = Time.time;

            Rigidbody hand = null;
            // The "!= null" checks use Unity's null test, so destroyed objects are skipped. Any
            // other source leaves hand null.
            if (source is Component c && c != null) hand = c.GetComponentInParent<Rigidbody>();
            else if (source is GameObject go && go != null) hand = go.GetComponentInParent<Rigidbody>();

            StrapManager.OnShot(hand, Shots);
        }

        public static string Describe()
        {
            // Gives, for example, "on, the BoneLib event Hooking.GunFired, 3 shot(s) seen".
            return (Active ? "on, " : "off, ") + How + ", " + Shots + " shot(s) seen";
        }
    }
}
