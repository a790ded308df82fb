using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Marker;
using LabFusion.Representation;
using LabFusion.Extensions;
using LabFusion.SDK.Gamemodes;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        // Hooks LabFusion's EOS packet processing, message handling and client disconnect callback; a missing method is reported rather than fatal.
        private void PatchEos()
        {
            var asm = typeof(PlayerID).Assembly;
            var recvType = asm.GetType("LabFusion.Network.EOSP2PReceiver");
            // Without the EOS receiver type the whole method returns here, so the
            // incoming-connection hook and the native sender check below are skipped too.
            if (recvType == null) return;
            try
            {
                var process = recvType.GetMethod("ProcessPacket",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                var startHandling = typeof(MessageHandler).GetMethod("StartHandlingMessage",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                // The disconnect callback lives in the nested "<>c" type of EOSP2P and is matched
                // by name prefix; the first match is taken.
                var p2pType = asm.GetType("LabFusion.Network.EOSP2P+<>c");
                var onClosed = p2pType != null
                    ? p2pType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                             .FirstOrDefault(m => m.Name.StartsWith("<AddClientPeerNotifications>"))
                    : null;
                if (process != null)
                    HarmonyInstance.Patch(process,
                        prefix: new HarmonyMethod(typeof(Core).GetMethod("EosProcessPrefix", BindingFlags.NonPublic | BindingFlags.Static)),
                        postfix: new HarmonyMethod(typeof(Core).GetMethod("EosProcessPostfix", BindingFlags.NonPublic | BindingFlags.Static)));
                if (startHandling != null)
                    HarmonyInstance.Patch(startHandling,
                        prefix: new HarmonyMethod(typeof(Core).GetMethod("StartHandlingPrefix", BindingFlags.NonPublic | BindingFlags.Static)));
                if (onClosed != null)
                    HarmonyInstance.Patch(onClosed,
                        prefix: new HarmonyMethod(typeof(Core).GetMethod("EosClosedPrefix", BindingFlags.NonPublic | BindingFlags.Static)));
                // The disconnect hook is not part of eosPatched, so the log can say "fixed" while
                // showing disconnect False.
                eosPatched = process != null && startHandling != null;
                LoggerInstance.Msg("[Security] Epic exploits: " + (eosPatched ? "fixed" : "PARTIAL")
                    + " (packets " + (process != null) + ", sender " + (startHandling != null) + ", disconnect " + (onClosed != null) + ")");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] Epic patch failed: " + ex.Message); }

            try
            {
                // This block has its own try, so a failure above still lets banned players be
                // refused at the P2P level.
                var p2pType = asm.GetType("LabFusion.Network.EOSP2P");
                var onIncoming = p2pType != null
                    ? p2pType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                             .FirstOrDefault(m => m.Name.StartsWith("<AddHostPeerNotifications>") &&
                                                  m.GetParameters().Length == 1 &&
                                                  m.GetParameters()[0].ParameterType.Name.StartsWith("OnIncomingConnectionRequestInfo"))
                    : null;
                if (onIncoming != null)
                    HarmonyInstance.Patch(onIncoming,
                        prefix: new HarmonyMethod(typeof(Core).GetMethod("EosIncomingPrefix", BindingFlags.NonPublic | BindingFlags.Static)));
                LoggerInstance.Msg("[Security] P2P refusal for banned players: " + (onIncoming != null ? "OK" : "not found"));
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] P2P connection patch failed: " + ex.Message); }

            // LabFusion's native sender check, re-enabled when the platform setter and both hooks are found.
            try
            {
                BuildPlatSetter();
                var readMsg = typeof(NativeMessageHandler).GetMethod("ReadMessage",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                var labDisconnect = typeof(NetworkConnectionManager).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "DisconnectUser" && m.GetParameters().Length == 1);
                // Patches only when all three are found, so the ReadMessage hooks never run
                // without the platform setter and the disconnect hook.
                if (_setPlat != null && readMsg != null && labDisconnect != null)
                {
                    HarmonyInstance.Patch(labDisconnect,
                        prefix: new HarmonyMethod(typeof(Core).GetMethod("NativeDisconnectPrefix", BindingFlags.NonPublic | BindingFlags.Static)));
                    HarmonyInstance.Patch(readMsg,
                        prefix: new HarmonyMethod(typeof(Core).GetMethod("ReadMessagePrefix", BindingFlags.NonPublic | BindingFlags.Static)),
                        postfix: new HarmonyMethod(typeof(Core).GetMethod("ReadMessagePostfix", BindingFlags.NonPublic | BindingFlags.Static)));
                    eosNativeOn = true;
                }
                LoggerInstance.Msg("[Security] native sender check (Epic): " + (eosNativeOn ? "re-enabled" : "unavailable (FusionGuard check only)"));
            }
            catch (Exception ex) { eosNativeOn = false; LoggerInstance.Warning("[Security] native Epic check failed (FusionGuard check only): " + ex.Message); }
        }

        // Sets a received message's platform id (ReceivedMessage is a struct, hence by ref).
        private delegate void PlatSetter(ref ReceivedMessage received, string plat);

        // Compiles _setPlat through PlatformID's setter, or its backing field when it has none. Only a string
        // platform id (the Epic build) can take the peer's id; otherwise _setPlat stays null and the native check off.
        private static void BuildPlatSetter()
        {
            _setPlat = null;
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            PropertyInfo prop = typeof(ReceivedMessage).GetProperty("PlatformID", all);
            FieldInfo field = typeof(ReceivedMessage).GetField("<PlatformID>k__BackingField", all) ?? typeof(ReceivedMessage).GetField("PlatformID", all);
            var msg = Expression.Parameter(typeof(ReceivedMessage).MakeByRefType(), "received");
            var plat = Expression.Parameter(typeof(string), "plat");
            Expression target = prop != null && prop.GetSetMethod(true) != null ? Expression.Property(msg, prop)
                : field != null ? Expression.Field(msg, field) : null;
            if (target == null || target.Type != typeof(string)) return;
            _setPlat = Expression.Lambda<PlatSetter>(Expression.Assign(target, plat), msg, plat).Compile();
        }

        // Every received Epic packet: its real sending peer goes to _eosPeer for the hooks below and the join guard.
        // With antiSpoof, a packet carrying our own id as its sender, or from a peer blocked after a kick, is dropped.
        private static bool EosProcessPrefix(object[] __args)
        {
            if (!GuardOn) return true;
            Core c = Instance;
            if (c == null || __args == null) return true;
            try
            {
                _eosPeer = __args.FirstOrDefault(a => a != null && a.GetType().Name == "ProductUserId")?.ToString();
                _eosFresh = FusionCompat.Has(_eosPeer);
                if (!c.antiSpoof || !_eosFresh) return true;
                if (_eosPeer == FusionCompat.Plat(PlayerIDManager.GetPlayerID(PlayerIDManager.LocalSmallID)))
                {
                    _selfPackets++;
                    if (!_selfLogged)
                    {
                        _selfLogged = true;
                        c.AddLog("Epic packets sent under your own id: dropped (counted in the [NET] status)");
                        c.SecLog("EPIC packets claiming your own id [" + _eosPeer + "] : dropped (logged once)");
                    }
                    return false;
                }
                if (!c.PeerBlocked(_eosPeer)) return true;
                c.ghostDropped++;
                // The kicked peer keeps sending: its connection is closed once the kick message is out, then at most every 2 s.
                float now = UnityEngine.Time.realtimeSinceStartup, at;
                if (!c.peerCloseAt.TryGetValue(_eosPeer, out at) || now >= at)
                {
                    c.peerCloseAt[_eosPeer] = now + 2f;
                    FusionCompat.CloseConnection(_eosPeer);
                    c.SecLog("GHOST packets from kicked peer [" + _eosPeer + "] : dropped, connection closed");
                }
                return false;
            }
            catch { return true; }
        }

        // The packet is done: its per-packet state is cleared.
        private static void EosProcessPostfix()
        {
            if (!GuardOn) return;
            _eosPeer = null;
            _eosFresh = false;
            _eosNativeCheck = false;
        }

        // Sender check: a message claiming to come from a player whose platform id is not the peer that sent the
        // packet is dropped. Only the packet's own message is checked (_eosFresh), not what its handling sends on to us;
        // as a client, the host's peer relays everyone's messages.
        private static bool StartHandlingPrefix(ReceivedMessage received)
        {
            if (!GuardOn || !_eosFresh) return true;
            _eosFresh = false;
            Core c = Instance;
            string peer = _eosPeer;
            if (c == null || !c.antiSpoof || !received.Sender.HasValue) return true;
            try
            {
                PlayerID claimed = PlayerIDManager.GetPlayerID(received.Sender.Value);
                string plat = FusionCompat.Plat(claimed);
                if (!FusionCompat.Has(plat) || plat == peer) return true;
                PlayerID host = PlayerIDManager.PlayerIDs.FirstOrDefault(p => p != null && p.IsHost);
                if (!NetworkInfo.IsHost && host != null && FusionCompat.Plat(host) == peer) return true;
                c.spoofBlocked++;
                PlayerID real = PlayerByPlat(peer);
                string claimedName = GetName(claimed, claimed.SmallID);
                c.SecLog("SPOOF [" + peer + "] " + (real != null ? Who(real, real.SmallID) : "(not a player)") + " sent as " + Who(claimed, claimed.SmallID) + " : dropped");
                if (real == null) return false;
                string name = GetName(real, real.SmallID);
                SecAlert a = c.RaiseAlert("spoof", real.SmallID, "Sent messages as " + claimedName, null, false, true);
                if (a.Count == 1) c.AddLog(name + " sent messages as " + claimedName + ": blocked");
                c.SecNotify("spoof" + peer, "/!\\ " + name + " pretends to be " + claimedName + ": blocked");
                return false;
            }
            catch (Exception ex) { c.LoggerInstance.Warning("[Security] StartHandlingPrefix : " + ex.Message); return true; }
        }

        // Client: LabFusion leaves the server when a P2P connection closes. Only the host's connection ends the
        // session; another peer closing its connection to us is ignored.
        private static bool EosClosedPrefix(object[] __args)
        {
            if (!GuardOn) return true;
            Core c = Instance;
            if (c == null || !c.antiSpoof || NetworkInfo.IsHost || __args == null || __args.Length == 0 || __args[0] == null) return true;
            try
            {
                string peer = __args[0].GetType().GetProperty("RemoteUserId")?.GetValue(__args[0])?.ToString();
                PlayerID host = PlayerIDManager.PlayerIDs.FirstOrDefault(p => p != null && p.IsHost);
                if (!FusionCompat.Has(peer) || host == null || FusionCompat.Plat(host) == peer) return true;
                c.SecLog("EPIC connection closed by [" + peer + "] (not the host) : you stay in the server");
                return false;
            }
            catch { return true; }
        }

        // Host: a P2P connection request from a guard-banned peer, or from one blocked after a kick, is refused
        // before LabFusion sees the player.
        private static bool EosIncomingPrefix(object[] __args)
        {
            if (!GuardOn) return true;
            Core c = Instance;
            if (c == null || __args == null || __args.Length == 0 || __args[0] == null) return true;
            try
            {
                string plat = __args[0].GetType().GetProperty("RemoteUserId")?.GetValue(__args[0])?.ToString();
                if (!FusionCompat.Has(plat)) return true;
                GuardBan gb;
                string reason = null;
                if (c.guardBans.TryGetValue(plat, out gb))
                    reason = "Banned (FusionGuard)" + (string.IsNullOrEmpty(gb.Reason) ? "" : " : " + gb.Reason);
                else if (c.PeerBlocked(plat))
                    reason = "Kicked, try again in a few seconds";
                if (reason == null) return true;
                c.joinsDenied++;
                if (gb != null) c.WarnBannedJoin(plat, gb.Name, reason);
                c.SecLog("P2P REFUSED [" + plat + "] : " + reason);
                float now = UnityEngine.Time.realtimeSinceStartup;
                if (now - c.lastDenyNotify > 5f)
                {
                    c.lastDenyNotify = now;
                    c.AddLog("Connection refused (" + (gb != null ? gb.Name : plat) + "): " + reason);
                    c.Notify("Connection refused: " + reason, 2.5f);
                }
                return false;
            }
            catch { return true; }
        }

        // Host: the peer's id is stamped on the message LabFusion reads from a packet just received, so LabFusion's
        // own sender check (which disconnects a peer sending as another player) runs again on Epic.
        private static void ReadMessagePrefix(ref ReceivedMessage received)
        {
            if (!GuardOn) return;
            _eosNativeCheck = _eosFresh && NetworkInfo.IsHost && _setPlat != null;
            if (_eosNativeCheck) _setPlat(ref received, _eosPeer);
        }

        private static void ReadMessagePostfix()
        {
            if (!GuardOn) return;
            _eosNativeCheck = false;
        }

        // In front of the disconnect LabFusion's sender check issues for a stamped message: the peer is recorded as a
        // spoofer; the host and our own id are never disconnected this way.
        private static bool NativeDisconnectPrefix(object[] __args)
        {
            if (!GuardOn || !_eosNativeCheck) return true;
            Core c = Instance;
            if (c == null || __args == null || __args.Length == 0) return true;
            try
            {
                string plat = __args[0]?.ToString();
                PlayerID real = PlayerByPlat(plat);
                if (real != null && (real.IsMe || real.IsHost)) return false;
                c.spoofBlocked++;
                c.SecLog("SPOOF [" + plat + "] " + (real != null ? Who(real, real.SmallID) : "(not a player)") + " : sent as another player, disconnected (Fusion check)");
                if (real == null) return true;
                string name = GetName(real, real.SmallID);
                c.RaiseAlert("spoof", real.SmallID, "Sent messages as another player (disconnected)", null, false, true);
                c.AddLog(name + " sent messages as another player: disconnected");
                c.SecNotify("spoof" + plat, "/!\\ " + name + " pretends to be another player: disconnected");
                return true;
            }
            catch { return true; }
        }
    }
}
