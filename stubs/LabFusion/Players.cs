// Stands in for LabFusion's players (LabFusion.Entities, LabFusion.Player): the players of the
// session by small id, each with its entity, rig and head.
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace LabFusion.Entities
{
    public sealed class NetworkEntity
    {
        public bool IsOwner { get; }
        public NetworkEntity(bool isOwner) { IsOwner = isOwner; }
    }

    // Fusion is not annotated for nullability; Head is null for a player without a rig.
#nullable disable annotations
    public sealed class RigRefs
    {
        public Transform Head { get; }
        public RigRefs(Transform head) { Head = head; }
    }
#nullable restore annotations

    public sealed class NetworkPlayer
    {
        public NetworkEntity NetworkEntity { get; }
        public RigRefs RigRefs { get; }
        public bool HasRig => RigRefs.Head != null;
        public bool IsHidden => false;   // no player of the loopback is hidden

        public NetworkPlayer(bool isOwner, Transform? head)
        {
            NetworkEntity = new NetworkEntity(isOwner);
            RigRefs = new RigRefs(head);
        }
    }

    public static class NetworkPlayerManager
    {
        internal static readonly Dictionary<byte, NetworkPlayer> Players = new Dictionary<byte, NetworkPlayer>();

        public static bool TryGetPlayer(byte smallId, [NotNullWhen(true)] out NetworkPlayer? player) =>
            Players.TryGetValue(smallId, out player);
    }
}

namespace LabFusion.Player
{
    public static class PlayerIDManager
    {
        public static int PlayerCount => LabFusion.Entities.NetworkPlayerManager.Players.Count;
    }
}
