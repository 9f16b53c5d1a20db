// Stand-in only (not part of LabFusion): the server the host switches on. A session with the
// local player (small id 0) and one other player (small id 1) whose head, "Fusion player 1 head",
// stands in front of the local player. What is sent to the other clients comes back, from its
// bytes, as that player's message.
using System;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace LabFusion.Network
{
    public static class Loopback
    {
        public const byte LocalId = 0;
        public const byte OtherId = 1;

        public static bool On { get; private set; }
        private static GameObject? otherObject;

        // localHead: the local player's head; the other player's head is made 2 m in front of it,
        // facing it (or at 0, 1.7, 2 without one).
        public static void Start(Transform? localHead)
        {
            if (On) Stop();
            var go = new GameObject("Fusion player 1 head");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var head = go.transform;
            var pos = new Vector3(0f, 1.7f, 2f);
            var fwd = Vector3.forward;
            if (localHead != null)
            {
                var f = localHead.forward;
                f.y = 0f;
                if (f.sqrMagnitude > 0.01f) fwd = f.normalized;
                pos = localHead.position + fwd * 2f;
            }
            head.position = pos;
            head.rotation = Quaternion.LookRotation(-fwd, Vector3.up);
            otherObject = go;
            NetworkPlayerManager.Players[LocalId] = new NetworkPlayer(true, localHead);
            NetworkPlayerManager.Players[OtherId] = new NetworkPlayer(false, head);
            On = true;
        }

        public static void Stop()
        {
            On = false;
            NetworkPlayerManager.Players.Clear();
            if (otherObject != null) UnityEngine.Object.Destroy(otherObject);
            otherObject = null;
        }

        // A relayed message: handed to the handler named by its tag on each receiving side.
        // The other player echoes what it receives.
        internal static void Send(byte[] frame, RelayType type)
        {
            if (type == RelayType.ToServer || type == RelayType.ToClients) Deliver(frame, LocalId);
            if (type == RelayType.ToClients || type == RelayType.ToOtherClients) Deliver(frame, OtherId);
        }

        private static void Deliver(byte[] frame, byte sender)
        {
            var reader = new NetReader(frame, 0);
            short tag = 0;
            reader.SerializeValue(ref tag);
            var handler = ModuleMessageManager.HandlerAt(tag);
            if (handler == null) return;
            try { handler.Handle(new ReceivedMessage(sender, frame, 2)); }
            catch (Exception e)
            {
                // As in Fusion, a receiver's fault does not reach the sender.
                Console.WriteLine("[LabFusion] Error handling message " + handler.GetType().Name + ": " + e);
            }
        }
    }
}
