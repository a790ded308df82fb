// Stand-in for LabFusion's Epic (EOS) layer and the Epic.OnlineServices SDK it uses (not the real libraries): ids, account lookups, P2P.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Epic.OnlineServices;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.P2P;

namespace Epic.OnlineServices
{
    public enum Result { Success, NotFound, InvalidParameters }

    public enum ExternalAccountType { Epic, Steam, Oculus }

    public sealed class Utf8String
    {
        private readonly string value;
        public Utf8String(string value) { this.value = value; }
        public static implicit operator Utf8String(string value) => value == null ? null : new Utf8String(value);
        public static implicit operator string(Utf8String value) => value?.value;
        public override string ToString() => value;
    }

    public sealed class ProductUserId
    {
        private readonly string id;
        private ProductUserId(string id) { this.id = id; }
        public static ProductUserId FromString(Utf8String productUserIdString) => string.IsNullOrEmpty(productUserIdString) ? null : new ProductUserId(productUserIdString);
        public override string ToString() => id;
        public override bool Equals(object obj) => obj is ProductUserId other && other.id == id;
        public override int GetHashCode() => id.GetHashCode();
    }
}

namespace Epic.OnlineServices.Connect
{
    public struct CopyProductUserInfoOptions
    {
        public ProductUserId TargetUserId { get; set; }
    }

    public struct QueryProductUserIdMappingsOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public ProductUserId[] ProductUserIds { get; set; }
    }

    public struct ExternalAccountInfo
    {
        public ExternalAccountType AccountIdType { get; set; }
    }

    public struct QueryProductUserIdMappingsCallbackInfo { }

    public delegate void OnQueryProductUserIdMappingsCallback(ref QueryProductUserIdMappingsCallbackInfo data);

    // Account types come from the players' data, and only once their mapping was queried.
    public sealed class ConnectInterface
    {
        private readonly HashSet<ProductUserId> mapped = new HashSet<ProductUserId>();

        public Result CopyProductUserInfo(ref CopyProductUserInfoOptions options, out ExternalAccountInfo? outExternalAccountInfo)
        {
            outExternalAccountInfo = null;
            ProductUserId id = options.TargetUserId;
            if (id == null) return Result.InvalidParameters;
            if (!mapped.Contains(id) || !LabFusion.Network.FusionHost.Accounts.TryGetValue(id.ToString(), out var account)) return Result.NotFound;
            outExternalAccountInfo = new ExternalAccountInfo { AccountIdType = account };
            return Result.Success;
        }

        public void QueryProductUserIdMappings(ref QueryProductUserIdMappingsOptions options, object clientData, OnQueryProductUserIdMappingsCallback completionDelegate)
        {
            var found = (options.ProductUserIds ?? new ProductUserId[0]).Where(id => id != null && LabFusion.Network.FusionHost.Accounts.ContainsKey(id.ToString())).ToList();
            if (options.LocalUserId != null) mapped.UnionWith(found);
            LabFusion.Network.FusionHost.Log("EOS: account mappings queried for " + string.Join(", ", (options.ProductUserIds ?? new ProductUserId[0]).Select(i => "[" + i + "]"))
                + ": " + found.Count + " found");
            var info = new QueryProductUserIdMappingsCallbackInfo();
            completionDelegate?.Invoke(ref info);
        }
    }
}

namespace Epic.OnlineServices.P2P
{
    public enum ConnectionClosedReason { ClosedByPeer }

    public struct OnIncomingConnectionRequestInfo
    {
        public ProductUserId RemoteUserId { get; set; }
    }

    public struct OnRemoteConnectionClosedInfo
    {
        public ProductUserId RemoteUserId { get; set; }
        public ConnectionClosedReason Reason { get; set; }
    }

    public delegate void OnIncomingConnectionRequestCallback(ref OnIncomingConnectionRequestInfo data);
    public delegate void OnRemoteConnectionClosedCallback(ref OnRemoteConnectionClosedInfo data);

    public sealed class P2PInterface
    {
        private OnIncomingConnectionRequestCallback incoming;
        private OnRemoteConnectionClosedCallback closed;
        internal readonly HashSet<ProductUserId> Connected = new HashSet<ProductUserId>();

        public ulong AddNotifyPeerConnectionRequest(OnIncomingConnectionRequestCallback callback) { incoming = callback; return 1; }
        public ulong AddNotifyPeerConnectionClosed(OnRemoteConnectionClosedCallback callback) { closed = callback; return 2; }

        public Result AcceptConnection(ProductUserId remoteUserId)
        {
            if (remoteUserId == null) return Result.InvalidParameters;
            if (Connected.Add(remoteUserId)) LabFusion.Network.FusionHost.Log("EOS: P2P connection with [" + remoteUserId + "] accepted");
            return Result.Success;
        }

        public Result CloseConnection(ProductUserId remoteUserId)
        {
            if (remoteUserId == null || !Connected.Remove(remoteUserId)) return Result.NotFound;
            LabFusion.Network.FusionHost.Log("EOS: P2P connection with [" + remoteUserId + "] closed");
            return Result.Success;
        }

        internal void Reset() { incoming = null; closed = null; Connected.Clear(); }

        // A peer asks to connect; the notification decides.
        internal void Request(ProductUserId remote)
        {
            var info = new OnIncomingConnectionRequestInfo { RemoteUserId = remote };
            incoming?.Invoke(ref info);
        }

        // The peer's side went away.
        internal void PeerClosed(ProductUserId remote, ConnectionClosedReason reason)
        {
            if (remote == null || !Connected.Remove(remote)) return;
            var info = new OnRemoteConnectionClosedInfo { RemoteUserId = remote, Reason = reason };
            closed?.Invoke(ref info);
        }
    }
}

namespace LabFusion.Network
{
    public class EOSConnect
    {
        public ConnectInterface ConnectInterface = new ConnectInterface();
        public ProductUserId LocalUserId;
    }

    public class EOSRuntime
    {
        public EOSConnect Connect { get; } = new EOSConnect();
        internal P2PInterface P2P { get; } = new P2PInterface();
    }

    public class EOSP2P
    {
        private readonly P2PInterface p2p;
        internal EOSP2P(P2PInterface p2p) { this.p2p = p2p; }

        // Host: a peer asking to connect is accepted; Fusion's own join checks follow with its ConnectionRequestMessage.
        public void AddHostPeerNotifications()
        {
            p2p.AddNotifyPeerConnectionRequest((ref OnIncomingConnectionRequestInfo data) => p2p.AcceptConnection(data.RemoteUserId));
        }

        // Client: losing the host's connection ends the session.
        public void AddClientPeerNotifications()
        {
            p2p.AddNotifyPeerConnectionClosed((ref OnRemoteConnectionClosedInfo data) =>
            {
                FusionHost.Log("EOS: connection to the host closed (" + data.Reason + ")");
                NetworkHelper.Disconnect("Connection closed");
            });
        }
    }

    public static class EOSP2PReceiver
    {
        // Every received packet: only connected peers get through to Fusion.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ProcessPacket(ProductUserId peer, byte[] packet)
        {
            if (peer == null || !NetworkLayerManager.Epic.Runtime.P2P.Connected.Contains(peer))
            {
                FusionHost.Log("EOS: packet from unconnected peer [" + peer + "] dropped");
                return;
            }
            // The peer is not passed on: the message has no platform id, so Fusion's sender check does not run.
            ReceivedMessage? received = MessageHandler.Unpack(packet, null);
            if (received == null) { FusionHost.Log("unreadable packet from [" + peer + "] dropped"); return; }
            NativeMessageHandler.ReadMessage(received.Value);
        }
    }

    public class EpicGamesNetworkLayer : NetworkLayer
    {
        public EOSRuntime Runtime = new EOSRuntime();
        internal EpicGamesNetworkLayer() { Peers = new EOSP2P(Runtime.P2P); }
        internal EOSP2P Peers { get; }
    }
}
