using System;
using System.Linq;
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
    }
}
