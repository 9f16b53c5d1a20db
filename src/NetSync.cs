using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BoneLib;
using MelonLoader;
using UnityEngine;

// See straps of other players. A Strap has no network identity of its own, so identity travels
// per gun, by the order it was fitted. The holder sends its shared straps with every point taken
// relative to its own head. Every viewer smooths another's straps toward the newest packet and
// draws them around that player's head.
namespace SlingMod
{
    // One strap as it travels. Id is per sender: the order this gun's strap was fitted on.
    // A packet carrying the same Id again from the same sender is that strap being moved.
    // The look, patch and text travel only when Flags has bit 1 set.
    public sealed class StrapSnap
    {
        public byte Id;
        public byte Flags;
        public string Look;
        public byte Patch;
        public string Text;
        /// <summary>
        /// Width in tenths of a millimetre: 0.03 m travels as 300.
        /// </summary>
        public short Width;
        /// <summary>
        /// Twelve points as x, y, z in turn. That is 36 shorts of millimetres in the sender's head
        /// frame.
        /// </summary>
        public short[] Pts = new short[StrapNet.Points * 3];
    }

    public sealed class StrapPacket
    {
        public readonly List<StrapSnap> Straps = new List<StrapSnap>();
    }

    internal static class StrapNet
    {
        public const byte Format = 1;
        public const int Points = 12;
        public const int MaxStraps = 3;
        /// <summary>
        /// The sender builds at most MaxStraps. A receiver reads at most this many from one packet
        /// and ignores the rest.
        /// </summary>
        public const int MaxOnWire = 4;    // most straps read from one packet
        public const float SendInterval = 0.125f;
        public const float TimeOut = 2f;         // a strap nobody has moved for this long is removed
        public const float MaxDistance = 40f;    // anything beyond this from the viewer is not drawn

        // Millimetres as a short: range +/-32.767 m, step a millimetre. Anything further is
        // clamped by ToShort.
        public static short ToShort(float metres)
        {
            // Clamping before the cast keeps far points at the edge instead of wrapping: 1.2346 m
            // gives 1235, and 40 m gives 32767.
            return (short)Mathf.Clamp(Mathf.RoundToInt(metres * 1000f), short.MinValue, short.MaxValue);
        }

        public static float FromShort(short millimetres)
        {
            return millimetres * 0.001f;
        }

        // Where a head is: the middle of the head, with the facing direction flattened to the
        // ground. A head looking nearly straight up or down takes its up direction instead.
        public static bool Frame(Transform head, out Vector3 origin, out Quaternion yaw)
        {
            origin = Vector3.zero;
            yaw = Quaternion.identity;
            if (head == null) return false;
            var f = head.forward;
            // Past 0.97, the level part of forward is too short to trust. Looking down, head.up
            // points the way the face turns; looking up, -head.up does.
            if (Mathf.Abs(f.y) > 0.97f) f = f.y < 0f ? head.up : -head.up;
            f.y = 0f;
            // Too short a level direction gives no frame, and callers then send or draw nothing
            // for this head.
            if (f.sqrMagnitude < 0.01f) return false;
            origin = head.position;
            // Only the turn about the vertical is kept, so straps travel and draw without tilting
            // when the head nods.
            yaw = Quaternion.LookRotation(f.normalized, Vector3.up);
            return true;
        }

        // What can travel: printable ASCII only; at most sixteen characters; one line.
        public static string CleanText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new System.Text.StringBuilder();
            // The limit counts kept characters, so dropped ones such as a line break or a
            // non-ASCII letter do not use it up.
            for (int i = 0; i < text.Length && sb.Length < 16; i++)
            {
                char c = text[i];
                if (c >= ' ' && c <= '~') sb.Append(c);
            }
            return sb.ToString();
        }
    }

    internal static class StrapShare
    {
        private static readonly List<Strap> chosen = new List<Strap>();
        /// <summary>
        /// Reused for each strap, so every point is copied into its snap before the next Resample
        /// overwrites it.
        /// </summary>
        private static readonly Vector3[] resampled = new Vector3[StrapNet.Points];

        // The packet for this player's shared straps, each point relative to the head.
        // With withLook, the look, patch and text travel too.
        public static StrapPacket Build(Transform head, bool withLook)
        {
            if (!StrapNet.Frame(head, out var origin, out var yaw)) return null;
            StrapManager.CollectShared(chosen, StrapNet.MaxStraps);
            var packet = new StrapPacket();
            // Turns world offsets into the head frame. Draw undoes this with origin + yaw * point.
            var invYaw = Quaternion.Inverse(yaw);
            for (int i = 0; i < chosen.Count; i++)
            {
                var s = chosen[i];
                // A strap that cannot be resampled is left out, so a packet can carry fewer straps
                // than were collected.
                if (s == null || !s.Resample(resampled)) continue;

                var snap = new StrapSnap();
                snap.Id = s.NetId;
                // Kept between 20 and 2000, which is 2 mm to 20 cm. The receiver clamps again, to
                // 5 mm to 20 cm.
                snap.Width = (short)Mathf.Clamp(Mathf.RoundToInt(SlingSettings.StrapWidth.Value * 10000f), 20, 2000);
                for (int p = 0; p < StrapNet.Points; p++)
                {
                    var local = invYaw * (resampled[p] - origin);
                    snap.Pts[p * 3] = StrapNet.ToShort(local.x);
                    snap.Pts[p * 3 + 1] = StrapNet.ToShort(local.y);
                    snap.Pts[p * 3 + 2] = StrapNet.ToShort(local.z);
                }
                if (withLook)
                {
                    snap.Flags |= 1;
                    snap.Look = s.CurrentLook().Serialize();
                    int patch = SlingSettings.Patch.Value;
                    // Patch 9 is sent as 0, the same mapping the receiver applies after its own
                    // clamp.
                    snap.Patch = (byte)(patch == 9 ? 0 : Mathf.Clamp(patch, 0, TextArt.PatchNames.Length - 1));
                    snap.Text = StrapNet.CleanText(SlingSettings.TagText.Value);
                }
                packet.Straps.Add(snap);
            }
            return packet;
        }
    }

    internal static class RemoteStraps
    {
        /// <summary>
        /// One strap of another player. Target is the latest packet and Shown the smoothed points,
        /// both in the head frame; World is Shown placed at the head. Snap makes the next draw jump
        /// to Target instead of gliding.
        /// </summary>
        private sealed class Remote
        {
            public byte Player;
            public byte Id;
            public StrapModel Model;
            /// <summary>
            /// -1 means no model is built.
            /// </summary>
            public int ModelKind = -1;
            public bool HasLook;
            public Look Look = new Look();
            public string Text = "";
            public float Width = 0.03f;
            public bool Snap = true;
            public float LastSeen;
            public int Patch;
            public readonly Vector3[] Target = new Vector3[StrapNet.Points];
            public readonly Vector3[] Shown = new Vector3[StrapNet.Points];
            public readonly Vector3[] World = new Vector3[StrapNet.Points];
        }

        private struct Incoming
        {
            public byte Player;
            public StrapPacket Packet;
        }

        /// <summary>
        /// Past nine slots, straps not yet known are ignored until a slot frees. Known ones keep
        /// updating.
        /// </summary>
        private const int MaxRemotes = 9;
        /// <summary>
        /// Receive touches only this queue and the counters. The dictionary changes in Apply,
        /// Remove and Clear.
        /// </summary>
        private static readonly ConcurrentQueue<Incoming> inbox = new ConcurrentQueue<Incoming>();
        private static readonly Dictionary<int, Remote> remotes = new Dictionary<int, Remote>();
        private static readonly List<int> scratch = new List<int>();

        // Where a player's head is, if they are still in the game.
        public static Func<byte, Transform> HeadOf;

        public static int PacketsIn;
        public static int Dropped;
        private static bool warned;

        // One slot per strap of each player: the sender in the high byte, the strap's Id in the low.
        private static int Key(byte player, byte id) { return (player << 8) | id; }

        public static void Receive(byte player, StrapPacket packet)
        {
            if (packet == null) return;
            PacketsIn++;
            // When Render is not draining, the oldest packet is dropped and counted, so the queue
            // stays near 65.
            if (inbox.Count > 64) { inbox.TryDequeue(out _); Dropped++; }
            inbox.Enqueue(new Incoming { Player = player, Packet = packet });
        }

        public static int Count
        {
            get { return remotes.Count; }
        }

        // Drops everything received and every strap of other players drawn so far.
        public static void Clear()
        {
            while (inbox.TryDequeue(out _)) { }
            foreach (var r in remotes.Values) DestroyModel(r);
            remotes.Clear();
        }

        private static void DestroyModel(Remote r)
        {
            if (r.Model != null)
            {
                // An error from one model is ignored so that clearing carries on with the others.
                try { r.Model.Destroy(); } catch (Exception) { }
                r.Model = null;
                r.ModelKind = -1;
            }
        }

        private static void Apply(byte player, StrapPacket packet)
        {
            float now = Time.unscaledTime;
            // Straps past MaxOnWire neither keep a slot nor get one.
            int cnt = Mathf.Min(packet.Straps.Count, StrapNet.MaxOnWire);

            // Remove this sender's slots that are not in the new packet (gun dropped, strap cut).
            scratch.Clear();
            // Keys are gathered first, since removing from a dictionary while looping over it
            // throws.
            foreach (var kv in remotes)
            {
                var r = kv.Value;
                if (r.Player != player) continue;
                bool keep = false;
                for (int i = 0; i < cnt; i++)
                {
                    if (packet.Straps[i] != null && packet.Straps[i].Id == r.Id) { keep = true; break; }
                }
                if (!keep) scratch.Add(Key(r.Player, r.Id));
            }
            for (int i = 0; i < scratch.Count; i++) Remove(scratch[i]);

            for (int i = 0; i < cnt; i++)
            {
                var snap = packet.Straps[i];
                // A snap with too few points still kept its slot above but does not refresh it, so
                // that slot times out.
                if (snap == null || snap.Pts == null || snap.Pts.Length < StrapNet.Points * 3) continue;
                int key = Key(player, snap.Id);
                if (!remotes.TryGetValue(key, out var r))
                {
                    if (remotes.Count >= MaxRemotes) continue;
                    r = new Remote { Player = player, Id = snap.Id };
                    remotes[key] = r;
                }
                // Refreshed even when no look has arrived yet.
                r.LastSeen = now;
                // 300 becomes 0.03 m.
                r.Width = Mathf.Clamp(snap.Width * 0.0001f, 0.005f, 0.2f);
                for (int p = 0; p < StrapNet.Points; p++)
                {
                    r.Target[p] = new Vector3(
                        StrapNet.FromShort(snap.Pts[p * 3]),
                        StrapNet.FromShort(snap.Pts[p * 3 + 1]),
                        StrapNet.FromShort(snap.Pts[p * 3 + 2]));
                }
                // Without bit 1, or with a look that does not parse, the previous look, patch and
                // text stay.
                if ((snap.Flags & 1) != 0 && Look.TryParse(snap.Look, out var look))
                {
                    r.Look = look;
                    r.HasLook = true;
                    r.Patch = Mathf.Clamp((int)snap.Patch, 0, TextArt.PatchNames.Length - 1);
                    if (r.Patch == 9) r.Patch = 0;
                    r.Text = StrapNet.CleanText(snap.Text);
                }
            }
        }

        private static void Remove(int key)
        {
            if (remotes.TryGetValue(key, out var r))
            {
                DestroyModel(r);
                remotes.Remove(key);
            }
        }

        // Per frame on the main thread.
        public static void Render()
        {
            // The queue is emptied every frame, so with SeeStraps off, packets are thrown away
            // rather than piling up.
            while (inbox.TryDequeue(out var inc))
            {
                if (SlingSettings.SeeStraps.Value) Apply(inc.Player, inc.Packet);
            }
            if (remotes.Count == 0) return;
            // Turning SeeStraps off, or having no HeadOf, removes everything drawn.
            if (!SlingSettings.SeeStraps.Value || HeadOf == null)
            {
                Clear();
                return;
            }

            float now = Time.unscaledTime;
            // A long frame is treated as 50 ms, so a hitch does not make the strap jump.
            float dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);
            // Smoothing that does not depend on frame rate: 1/60 s moves about 0.21 of the way,
            // and the 50 ms cap about 0.50.
            float glide = 1f - Mathf.Exp(-dt * 14f);
            var me = Player.Head;

            scratch.Clear();
            foreach (var kv in remotes)
            {
                var r = kv.Value;
                if (now - r.LastSeen > StrapNet.TimeOut) { scratch.Add(kv.Key); continue; }
                try
                {
                    // Hidden straps (head gone, no frame, too far) lose their model but keep the
                    // slot. They reappear straight at Target.
                    if (!Draw(r, me, glide))
                    {
                        DestroyModel(r);
                        r.Snap = true;
                    }
                }
                catch (Exception e)
                {
                    // Only the first failure is logged; later ones are removed quietly.
                    if (!warned)
                    {
                        warned = true;
                        MelonLogger.Warning("[Sling] A strap of another player could not be drawn and was removed (" + e.GetType().Name + ": " + e.Message + ").");
                    }
                    scratch.Add(kv.Key);
                }
            }
            // Removed after the loop, since a dictionary cannot change while it is being looped
            // over.
            for (int i = 0; i < scratch.Count; i++) Remove(scratch[i]);
        }

        private static bool Draw(Remote r, Transform me, float glide)
        {
            if (!r.HasLook) return true;    // nothing to draw yet; the strap stays unseen
            var head = HeadOf(r.Player);
            if (head == null || !StrapNet.Frame(head, out var origin, out var yaw)) return false;
            // Squared distance, so 40 m compares against 1600. Without a local head, no strap is
            // hidden for distance.
            if (me != null && (me.position - origin).sqrMagnitude > StrapNet.MaxDistance * StrapNet.MaxDistance) return false;

            for (int p = 0; p < StrapNet.Points; p++)
            {
                r.Shown[p] = r.Snap ? r.Target[p] : Vector3.Lerp(r.Shown[p], r.Target[p], glide);
                r.World[p] = origin + yaw * r.Shown[p];
            }
            r.Snap = false;

            // A changed model kind needs a new model.
            int kind = StrapKinds.Clamp(r.Look.Model);
            if (r.Model == null || r.ModelKind != kind)
            {
                DestroyModel(r);
                r.Model = new StrapModel(StrapNet.Points, kind);
                r.Model.Remote = true;
                r.ModelKind = kind;
            }
            // Remote straps take their patch and text from the packet.
            r.Model.RemotePatch = r.Patch;
            r.Model.RemoteText = r.Text;

            // World[11] is the last of the twelve points. The cross product is near zero when the
            // ends line up vertically or meet, so the head's right is used instead.
            var side = Vector3.Cross(r.World[11] - r.World[0], Vector3.down);
            side = side.sqrMagnitude < 1e-6f ? yaw * Vector3.right : side.normalized;
            r.Model.Update(r.World, side, Vector3.up, r.Look, r.Look.Color, Textures.Get(r.Look.Texture), r.Width, SlingSettings.ShowHardware.Value, 1f);
            return true;
        }

        public static string Describe()
        {
            return remotes.Count + " strap(s) of other players drawn, " + PacketsIn + " packet(s) received, " + Dropped + " dropped";
        }
    }
}
