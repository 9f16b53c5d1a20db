using System;
using BoneLib;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SlingMod
{
    // The fitting room: a bar with a strap on it, waiting in front of you where you can look at
    // it. It is opened and closed from the menu, and it is where a change in the look shows
    // itself. The bar is decoration; the strap on it is an ordinary Strap, built in its own place.
    // The room follows you when you walk away from it, and it closes when the sling is switched off.
    internal static class FittingRoom
    {
        private const float Half = 0.20f;     // metres from the bar's middle to each hook
        private const float InFront = 0.62f;  // metres in front of your head
        private const float Drop = 0.14f;     // metres below eye height: chest height
        private const float Yaw = 50f;        // degrees the bar is turned
        private const float FollowDistance = 2.4f;

        private static GameObject root;
        private static Rigidbody body;
        private static Strap strap;

        // The bar: two hooks and a rod between them. The strap hangs from the hooks.
        private static GameObject barGo;
        private static Mesh barMesh;
        private static Material barMat;

        public static bool On => root != null && strap != null;

        // Opens the room, or puts it away when it is already open.
        public static void Toggle()
        {
            if (On) { Close(); Notify.Send("Fitting room", "Put away.", 2f); }
            else Open();
        }

        public static void Open()
        {
            // Starts from an empty room, so opening twice never leaves a second bar or strap
            // behind.
            Close();
            if (!SlingSettings.Enabled.Value)
            {
                Notify.Send("Fitting room", "Sling is switched off (Enabled, in the main menu).", 2f);
                return;
            }
            var head = Player.Head;
            if (head == null) { Notify.Send("Fitting room", "It opens once you are inside a level.", 2f); return; }
            try
            {
                root = new GameObject("SlingFittingRoom");
                body = root.AddComponent<Rigidbody>();
                body.isKinematic = true;   // it does not fall and stays where it was put
                body.useGravity = false;
                Place(head);
                BuildBar();
                // The hooks sit at -0.20 and +0.20 m on the body's local x axis, 0.40 m apart,
                // where the bar's hooks are drawn.
                strap = new Strap(body, new Vector3(-Half, 0, 0), new Vector3(Half, 0, 0), "Fitting room");
                strap.Fitting = true;
                Notify.Send("Fitting room", "A strap hangs in front of you. Change the look in the menu and it follows. Press the button again to put it away.", 5f);
            }
            catch (Exception e)
            {
                // The player gets a sentence rather than nothing, and the log keeps the detail.
                MelonLogger.Warning("[Sling] The fitting room could not be opened (" + e.GetType().Name + ": " + e.Message + ").");
                Close();
                Notify.Send("Fitting room", "It could not be opened; see the log.", 2f);
            }
        }

        public static void Close()
        {
            // A throw while destroying the strap is swallowed so the bar and root are still torn
            // down, and the strap is dropped either way.
            if (strap != null) { try { strap.Destroy(); } catch (Exception) { } strap = null; }
            if (barGo != null) Object.Destroy(barGo);
            if (barMesh != null) Object.Destroy(barMesh);
            if (barMat != null) Object.Destroy(barMat);
            if (root != null) Object.Destroy(root);
            // Cleared even when already null, so On reads false afterwards and a second Close does
            // nothing.
            barGo = null; barMesh = null; barMat = null; body = null; root = null;
        }

        private static void Place(Transform head)
        {
            var forward = head.forward; forward.y = 0;
            // Looking straight up or down leaves almost no flat forward; (0, 0.999, 0.03) flattens
            // to a squared length of 0.0009, below 0.01, so world forward is used instead.
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            // The bar's middle ends up 0.62 m ahead of the head on the flat and 0.14 m below it.
            root.transform.position = head.position + forward * InFront + Vector3.down * Drop;
            root.transform.rotation = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(0, Yaw, 0);
        }

        // The bar's shape as plain vectors: a rod in the wire finish and two hooks in the metal one.
        public static MeshData BarShape(out Surf metal)
        {
            Finishes.Get(0, out metal, out var wire);
            var m = new MeshData();
            // The rod, then one hook at each end.
            Parts.RBox(m, Vector3.zero, new Vector3(2 * Half + 0.05f, 0.012f, 0.012f), 0.002f, wire, 1);
            Parts.RBox(m, new Vector3(-Half, 0, 0), new Vector3(0.018f, 0.03f, 0.03f), 0.003f, metal, 1);
            Parts.RBox(m, new Vector3(+Half, 0, 0), new Vector3(0.018f, 0.03f, 0.03f), 0.003f, metal, 1);
            return m;
        }

        private static void BuildBar()
        {
            var shape = BarShape(out var metal);
            barMat = Visuals.NewMaterial(Visuals.VertexColors ? Color.white : metal.Base);
            if (barMat != null) barMat.renderQueue = 3001;   // on top of the strap where the two cross
            barMesh = new Mesh();
            barRelit.Set(shape, barMesh);
            barGo = MeshObject.Create("SlingFittingBar", barMesh, barMat, out _);
            barGo.transform.SetParent(root.transform, false);
        }

        public static void Update()
        {
            // Unity's null check is true once the root is destroyed, even by something else; the
            // strap and mesh left behind are then cleared.
            if (root == null) { if (strap != null || barMesh != null) Close(); return; }   // destroyed from outside
            if (strap == null || body == null || !SlingSettings.Enabled.Value) { Close(); return; }
            var head = Player.Head;
            if (head == null) return;
            var flat = head.position - root.transform.position; flat.y = 0;
            // Only the flat distance counts, so crouching or jumping never moves the room; it
            // jumps back in front only past 2.4 m.
            if (flat.magnitude > FollowDistance) Place(head);
        }

        public static void FixedStep(float dt)
        {
            if (strap == null || root == null) return;
            try { strap.FixedStep(dt); }
            catch (Exception e) { Fail("moving", e); }
        }

        // Each part of a frame is isolated, because one throw in a per-frame callback skips
        // everything else in that method.
        public static void Render()
        {
            if (strap == null || root == null) return;
            try
            {
                strap.Render();
                if (barGo != null) barRelit.Update(barGo.transform);
            }
            catch (Exception e) { Fail("drawing", e); }
        }

        private static void Fail(string what, Exception e)
        {
            MelonLogger.Warning("[Sling] The fitting room failed while " + what + " (" + e.GetType().Name + ": " + e.Message + ") and was closed.");
            Close();
        }

        public static string Describe() => On ? "open" : "closed";

        private static readonly Relit barRelit = new Relit();
    }
}
