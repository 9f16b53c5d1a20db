using System;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;

namespace SlingMod
{
    // Other players' straps on this copy.
    //
    // Fusion's types are never loaded from code that runs when Fusion is absent (this class only
    // reaches them after a check), and one bad frame of the link must not stop our frame.
    internal static class FusionBridge
    {
        // Set after the link itself has been tried, because FusionLink names Fusion's types.
        public static bool Ready;
        private static bool failed;   // one broken frame stops the link, and it is said so in the log

        public static void Start()
        {
            try
            {
                // Assemblies are checked by name, so no Fusion type is touched when Fusion is
                // absent.
                if (!HasFusion())
                {
                    State = "Fusion is not installed, so straps are not shared";
                    MelonLogger.Msg("[Sling] " + State + ".");
                    return;
                }
                Register();
            }
            catch (Exception e) { Ready = false; failed = true; State = "Fusion is installed, but the link to it failed: " + e.GetType().Name + " " + e.Message; MelonLogger.Warning("[Sling] " + State); }
        }

        private static bool HasFusion()
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "LabFusion") return true;
            return false;
        }

        // Its own method, so FusionLink is never named when Fusion is missing.
        private static void Register()
        {
            State = FusionLink.Register();
            Ready = true;
            MelonLogger.Msg("[Sling] Fusion link: " + State + ".");
        }

        /// <summary>
        /// Kept in its own method, like Register, so Update never names FusionLink.
        /// </summary>
        private static void Tick() => FusionLink.Tick();

        public static void Update()
        {
            if (!Ready || failed) return;
            try { Tick(); }
            catch (Exception e) { failed = true; Ready = false; State = "stopped after an error: " + e.GetType().Name + " " + e.Message; MelonLogger.Warning("[Sling] Fusion link " + State); }
        }

        // Not only "it loaded" but "it sent N packets".
        public static void Say()
        {
            // Only asks FusionLink for its count when the link is Ready.
            var body = State + ". " + (Ready ? "Sent " + SentCount() + " packet(s); " + RemoteStraps.Describe() + "." : "");
            Notify.Send("Fusion link", body, 7f);
            MelonLogger.Msg("[Sling] Fusion link: " + body);
        }

        /// <summary>
        /// Same reason as Tick: Say and Describe never name FusionLink themselves.
        /// </summary>
        private static int SentCount() => FusionLink.Sent;

        public static string Describe() => "built with Fusion support" + ", " + State +
            (Ready ? ", sharing " + SlingSettings.ShareStraps.Value + ", seeing " + SlingSettings.SeeStraps.Value + ", " + RemoteStraps.Describe() : "");

        public static string State = "not started";
    }

    // Fusion's SDK, and nothing but it. Reached only after FusionBridge has checked that Fusion
    // is present, so registration can throw and FusionBridge catches it.
    internal static class FusionLink
    {
        private const float Interval = 0.125f;   // eight packets a second
        public static int Sent;                  // proof for the menu
        private static float nextSend;
        private static int round;

        public static string Register()
        {
            LabFusion.SDK.Modules.ModuleManager.RegisterModule<SlingModule>();
            RemoteStraps.HeadOf = HeadOf;
            return "the Fusion module is registered";
        }

        // Another player's head, for the pose skip.
        private static Transform HeadOf(byte smallId)
        {
            if (!LabFusion.Entities.NetworkPlayerManager.TryGetPlayer(smallId, out var p) || p == null) return null;
            // Returns null for the player this copy owns, so only other players' heads are given.
            if (p.NetworkEntity != null && p.NetworkEntity.IsOwner) return null;
            if (!p.HasRig || p.IsHidden) return null;
            return p.RigRefs.Head;
        }

        // Called from the game loop, inside FusionBridge's try. Sent to the other clients on the
        // unreliable channel, eight times a second.
        public static void Tick()
        {
            var online = SlingSettings.ShareStraps.Value && LabFusion.Network.NetworkInfo.HasServer
                         && LabFusion.Player.PlayerIDManager.PlayerCount > 1;
            // The clock is read first, so a last empty packet still goes when sharing is switched off.
            var now = Time.unscaledTime;
            if (now < nextSend) return;
            // The next send is scheduled even when nothing goes out this round, so checks stay at
            // eight a second.
            nextSend = now + Interval;
            if (!online && !sharing) return;   // nothing to say and nothing left of what was said
            // (round & 3) is 0 on rounds 0, 4, 8…, so the look is sent twice a second at eight
            // packets a second. An empty packet goes when sharing has stopped.
            var p = online ? StrapShare.Build(BoneLib.Player.Head, (round++ & 3) == 0) : new StrapPacket();   // the look every fourth packet
            // A null packet sends nothing and leaves sharing unchanged, so the closing empty
            // packet still goes later.
            if (p == null) return;
            if (p.Straps.Count == 0)
            {
                if (!sharing) return;
                sharing = false;   // one empty packet: tell everyone it's over, then fall silent
            }
            else sharing = true;
            LabFusion.Network.MessageRelay.RelayModule<SlingStrapMessage, SlingStrapData>(
                new SlingStrapData { Packet = p },
                new LabFusion.Network.MessageRoute(LabFusion.Network.RelayType.ToOtherClients, LabFusion.Network.NetworkChannel.Unreliable));
            Sent++;
        }
        private static bool sharing;
    }

    public class SlingModule : LabFusion.SDK.Modules.Module
    {
        public override string Name => "Weapon Sling";
        public override string Author => "Example Author";
        public override Version Version => new Version("0.18.0");
        protected override void OnModuleRegistered()
        {
            LabFusion.SDK.Modules.ModuleMessageManager.RegisterHandler<SlingStrapMessage>();
        }
    }

    // Receives one player's straps.
    public class SlingStrapMessage : LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
        {
            // Received straps are filed by sender, so a message without one has nowhere to go.
            if (!received.Sender.HasValue) return;
            var data = received.ReadData<SlingStrapData>();
            if (data == null || data.Packet == null) return;
            RemoteStraps.Receive(received.Sender.Value, data.Packet);
        }
    }

    public class SlingStrapData : LabFusion.Network.Serialization.INetSerializable
    {
        public StrapPacket Packet;   // allocated by Serialize when it is missing

        public void Serialize(LabFusion.Network.Serialization.INetSerializer serializer)
        {
            bool reader = serializer.IsReader;
            // The reader always gets a new packet, so straps from an earlier read never pile up in
            // it.
            if (reader) Packet = new StrapPacket();
            else if (Packet == null) Packet = new StrapPacket();
            // The layout's version is carried in the data. Only version 1 is understood.
            byte version = StrapNet.Format;
            serializer.SerializeValue(ref version);
            // On a version it does not know, the reader stops here and keeps an empty packet.
            if (version != StrapNet.Format) return;
            // Bound what the reader allocates and what the writer offers, whatever the caller put
            // in the list.
            byte n = reader ? (byte)0 : (byte)System.Math.Min(Packet.Straps.Count, StrapNet.MaxOnWire);
            serializer.SerializeValue(ref n);
            // Whatever count arrives, the reader allocates at most MaxOnWire snaps.
            if (n > StrapNet.MaxOnWire) n = StrapNet.MaxOnWire;
            for (int i = 0; i < n; i++)
            {
                var s = reader ? new StrapSnap() : Packet.Straps[i];
                serializer.SerializeValue(ref s.Id);
                serializer.SerializeValue(ref s.Flags);
                serializer.SerializeValue(ref s.Width);
                // The number of points is not sent, so both sides must build StrapSnap with the
                // same Pts length.
                for (int k = 0; k < s.Pts.Length; k++) serializer.SerializeValue(ref s.Pts[k]);
                // Both sides branch on the flag just read or written, so the look fields stay
                // aligned in the stream.
                if ((s.Flags & 1) != 0)
                {
                    string look = s.Look ?? ""; serializer.SerializeValue(ref look); s.Look = look;
                    serializer.SerializeValue(ref s.Patch);
                    string text = s.Text ?? ""; serializer.SerializeValue(ref text); s.Text = text;   // no null into the serialiser
                }
                if (reader) Packet.Straps.Add(s);
            }
        }
    }
}
