using BoneLib;
using HarmonyLib;
using LabFusion.Entities;
using LabFusion.Marrow.Messages;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Senders;
using MelonLoader;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        private void PatchSecurity()
        {
            // DAMAGE GUARD
            // Harassment with fake damage: each such PlayerRepDamageMessage wipes out all of the target's bullets
            // (holster/inventory), the avatar is then reloaded - and it always stings, because they have run out of CPU.
            // We pass damage only from players who have not been caught cheating, and who are not frozen.
            try
            {
                // Instance | Public | NonPublic finds the handler whether it is public or a
                // protected override. If GetMethod returns null, Patch throws into the catch, and
                // only this guard is lost.
                MethodInfo m = typeof(PlayerRepDamageMessage).GetMethod("OnHandleMessage",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                HarmonyInstance.Patch(m,
                    new HarmonyMethod(typeof(Core).GetMethod("DamagePrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] cheat damage guard OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] damage patch failed: " + ex.Message); }

            // A host daming through a router does not go to OnHandleMessage at all:
            // the router goes to OnPreRelayMessage. On behalf of his router other players can "hit" him by proxy -
            // freeze the host, send inventory clear to everyone else and freezings too. We pass on this path
            // from the same checks. Our own received.RedirectModuleMessage is not touched.
            try
            {
                MethodInfo m = typeof(MessageHandler).GetMethod("OnPreRelayMessage",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                HarmonyInstance.Patch(m,
                    new HarmonyMethod(typeof(Core).GetMethod("RelayPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] host damage guard (relay) OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] relay patch failed: " + ex.Message); }

            // ANTI-KICK / RCON KICK
            // DisconnectMessage simply calls Disconnect(): anyone with IP/port can send
            // LabFusion.dll <addr> <port> and kick anyone. We only allow it from the active host.
            try
            {
                MethodInfo m = typeof(DisconnectMessage).GetMethod("OnHandleMessage",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                HarmonyInstance.Patch(m,
                    new HarmonyMethod(typeof(Core).GetMethod("DisconnectPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] fake kick guard OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] disconnect patch failed: " + ex.Message); }

            // GOD MODE
            // PlayerDamageReceiver on the receiving side applies even 0 damage: OnDamageReceived is not called
            // unless it is PVE or it is a Gamemode/Scene death - a 0-damage hit is simply dropped.
            // The attacker's cheat then looks like this: they themselves destroy their own avatar,
            // and honest people only see that someone has taken 0 damage several dozen times.
            // We keep track of the real damage - of those
            // who have sent attacks, yet the target has taken none. As a gamemode tag - source-agnostic:
            // the gamemode death can come in through new relay paths too.
            try
            {
                // SendPlayerDamage is looked up by name and a parameter count of 3 to pick one
                // overload. If none matches, only send-side recording is skipped; the action patch
                // below is still applied.
                MethodInfo m = typeof(PlayerSender).GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .FirstOrDefault(x => x.Name == "SendPlayerDamage" && x.GetParameters().Length == 3);
                if (m != null)
                    HarmonyInstance.Patch(m,
                        new HarmonyMethod(typeof(Core).GetMethod("SendDamagePrefix",
                            BindingFlags.Static | BindingFlags.NonPublic)));
                m = typeof(PlayerRepActionMessage).GetMethod("OnHandleMessage",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                HarmonyInstance.Patch(m,
                    new HarmonyMethod(typeof(Core).GetMethod("ActionPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] god mode detector OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] god mode patch failed: " + ex.Message); }

            // OWNERSHIP HIJACK / ENTITY WALL / AVATAR SPAM
            // Patching EntityOwnershipRequestMessage answers an ownership request even for your own ownsers.
            // Blocking a request to a foreign entity is safe - ownership only helps to send pose,
            // which we reject for our own entities anyway.
            try
            {
                HarmonyInstance.Patch(typeof(EntityOwnershipRequestMessage).GetMethod(
                        "OnHandleMessage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    new HarmonyMethod(typeof(Core).GetMethod("OwnershipPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                HarmonyInstance.Patch(typeof(DespawnRequestMessage).GetMethod(
                        "OnHandleMessage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    new HarmonyMethod(typeof(Core).GetMethod("DespawnRequestPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                HarmonyInstance.Patch(typeof(PlayerRepAvatarMessage).GetMethod(
                        "OnHandleMessage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    new HarmonyMethod(typeof(Core).GetMethod("AvatarPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] hijack / despawn / avatar spam guard OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] entity patch failed: " + ex.Message); }

            // REMOTE GRAB (Black Hole / Drag): a grab by a hand far from its own body is dropped.
            try
            {
                HarmonyInstance.Patch(typeof(PlayerRepGrabMessage).GetMethod(
                        "OnHandleMessage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    new HarmonyMethod(typeof(Core).GetMethod("GrabPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] remote grab guard OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] grab patch failed: " + ex.Message); }
            // These calls sit outside any try in this method, so an exception thrown out of one
            // ends PatchSecurity before the patches after it are applied.
            PatchEos();
            PatchServer();
            PatchPoses();   // body/hand pose spoofing by a foreigner ID/freezings of the host and teleport-rep

            // === PEACEMAKING ===
            // Someone kills you and shoots four rounds in a spray - and your avatar doesn't recover.
            // In LabFusion, both the host and you are independent, and the host will count all four
            // shots like yours. Your ammo does not act on your avatar ever;
            // by control remotely ("chords") - host too. And a bullet inside YOUR body is the host's
            // damage to you in a message from another player.
            // A memory of fake hits is not one - take off what you keep yourself safe with.
            // `real` = hits that are indeed compensated for by shots: they are free hits, not a kill.
            try
            {
                HarmonyInstance.Patch(typeof(GunShotMessage).GetMethod("OnHandleMessage",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    new HarmonyMethod(typeof(Core).GetMethod("GunShotPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                HarmonyInstance.Patch(typeof(SlowMoButtonMessage).GetMethod("OnHandleMessage",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    new HarmonyMethod(typeof(Core).GetMethod("SlowMoPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] remote fire / forced slow-mo guard OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] gun / slow-mo patch failed: " + ex.Message); }

            // COMBAT GUARD (WARNING ONLY, NEVER ACTIONS)
            // Someone's modded pistol won't slip through anywhere - it uses vanilla Magazine/Bullet,
            // receivers don't distinguish between a vanilla and an extra shot (Bullet.Pool IDs are a shared global
            // pool, Magazine is a nested class, unavailable from the outside): server-side hacksnot
            // is visible. Therefore - it only informs the host, with a shared NetDetect ban:
            // 1) a shot on another player when
            //    We DO NOT HAVE a fresh close hit on him - a hack/unwiped bullet/shotgun pellet;
            // 2) the magazine is always full on his shot - infinite
            //    ammo (45 bullets from a pistol - modded, not a leak).
            // No bans or disconnects for "too many bullets" - or in the middle of a bullet cling,
            // and stupid mix-ups do not fall into it.
            try
            {
                // This is a second prefix on the same GunShotMessage handler that GunShotPrefix
                // patches above. Priority.Low orders it after that normal-priority prefix.
                HarmonyInstance.Patch(typeof(GunShotMessage).GetMethod("OnHandleMessage",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    new HarmonyMethod(typeof(Core).GetMethod("ShotWatchPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Low });
                // Set as soon as the shot watch is in place, even if the magazine patches below
                // then fail.
                shotWatchPatched = true;
                HarmonyInstance.Patch(typeof(MagazineInsertMessage).GetMethod("OnHandleMessage",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    new HarmonyMethod(typeof(Core).GetMethod("MagInsertPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                HarmonyInstance.Patch(typeof(MagazineEjectMessage).GetMethod("OnHandleMessage",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    new HarmonyMethod(typeof(Core).GetMethod("MagEjectPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] Combat Guard OK (warnings: modded guns, infinite ammo)");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] Combat Guard patch failed: " + ex.Message); }

            // MESSAGE LOG [NET] // anti-spam
            // Network.DebugMode is runtime and, most importantly, is not saved: after restarting the game it turns off.
            // StartHandlingMessage carries received.Route.Type (we care about the content).
            // A million messages/sec from a foreign ID - a freeze: everything is read in an instant
            // and thrown into the void. Messages from an addressee do not count and actions are force-passed.
            try
            {
                MethodInfo m = typeof(MessageHandler).GetMethod("StartHandlingMessage",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Priority.Last orders this prefix after every other prefix on
                // StartHandlingMessage, including those from other mods.
                HarmonyMethod p = new HarmonyMethod(typeof(Core).GetMethod("NetStatPrefix",
                    BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
                HarmonyInstance.Patch(m, p);
                LoggerInstance.Msg("[Security] network log [NET] OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] network log patch failed: " + ex.Message); }

            // VANISH (rig skeleton visibility)
            // In Representation.cs:504: if (Vanisher.IsVanished(RepUtilities.SkeletonId)) return;
            // - the skeleton mesh (hands/body/feet) is destroyed. That's all it does:
            // the client keeps the rest of the rig (physboxes, sounds, tail, hair).
            // Vanish is a cosmetic device (built into a trigger in some audio behaviors),
            // not a weapon: FG has no Nickname/Ban and does nothing at all about it.
            try
            {
                MethodInfo m = typeof(RigPose).GetMethod("ReadSkeleton",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // vanishPatched stays false when ReadSkeleton is missing, which leaves vanish off.
                if (m != null)
                {
                    HarmonyInstance.Patch(m, postfix: new HarmonyMethod(typeof(Core).GetMethod("VanishPosePostfix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                    vanishPatched = true;
                    LoggerInstance.Msg("[Security] vanish OK");
                }
                else LoggerInstance.Warning("[Security] RigPose.ReadSkeleton not found: vanish disabled");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] vanish patch failed: " + ex.Message); }

            // FAIR PLAY: your OWN gun shots ON YOUR GUARD (always on)
            // Damage from your own weapon is os-dodging: someone else's network packet,
            // accepted by the host - and from there into the inventory of others. Anyone can send it,
            // a hijack of the owner does not protect.
            // Gun.Fire is the only place that creates a bullet that can hit someone else: we record
            // its serial for 2 seconds, PlayerRepDamageData.Serialize brushes away such a serial.
            // Serialize is also tripped at send time, so hits on our own avatar are not caught
            // - which is why the Fire spit exists: by that moment the serial is already remembered.
            try
            {
                // Type.EmptyTypes selects the parameterless Fire overload only.
                MethodInfo fire = typeof(Il2CppSLZ.Marrow.Gun).GetMethod("Fire",
                    BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (fire != null) HarmonyInstance.Patch(fire, postfix: new HarmonyMethod(typeof(Core).GetMethod("SelfFirePostfix",
                    BindingFlags.Static | BindingFlags.NonPublic)));
                MethodInfo ser = typeof(PlayerRepDamageData).GetMethod("Serialize",
                    BindingFlags.Instance | BindingFlags.Public);
                if (ser != null)
                {
                    // Priority.First makes the self-hit check the first prefix to run on
                    // Serialize.
                    HarmonyInstance.Patch(ser, new HarmonyMethod(typeof(Core).GetMethod("SelfHitPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.First });
                    // selfHitPatched is set only when Serialize was found, even if the Fire
                    // postfix is missing.
                    selfHitPatched = true;
                    LoggerInstance.Msg("[Security] fair play (your own hits) OK");
                }
                else LoggerInstance.Warning("[Security] PlayerRepDamageData.Serialize not found: your own hits are not checked");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] fair play patch failed: " + ex.Message); }

            // VANISH NO-GRAB
            // While hands are hidden you can still grab anything with them - your
            // weapon will appear in the victim's hand. The idea is: while Vanisher.IsVanished(health),
            // grabbing is refused, and force grabs are released right away. Grip.OnGrabConfirm - in IL2CPP
            // it is tcs.SetResult; the actual follow-up grab is the OnGrabConfirm callback.
            foreach (string gname in new[] { "OnGrabConfirm", "Snatch" })
            {
                try
                {
                    // The (Hand, bool) signature picks one overload of each Grip method. Each name
                    // gets its own try, so a missing one does not stop the other.
                    MethodInfo gm = typeof(Il2CppSLZ.Marrow.Grip).GetMethod(gname,
                        BindingFlags.Instance | BindingFlags.Public, null,
                        new[] { typeof(Il2CppSLZ.Marrow.Hand), typeof(bool) }, null);
                    if (gm != null)
                    {
                        HarmonyInstance.Patch(gm, new HarmonyMethod(typeof(Core).GetMethod("VanishGrabPrefix",
                            BindingFlags.Static | BindingFlags.NonPublic)));
                        LoggerInstance.Msg("[Security] vanish no-grab: Grip." + gname + " OK");
                    }
                    else LoggerInstance.Warning("[Security] Grip." + gname + " not found (vanish no-grab: hands are still released every frame)");
                }
                catch (Exception ex) { LoggerInstance.Warning("[Security] vanish no-grab patch " + gname + " failed: " + ex.Message); }
            }

            // MEGAPHONE: each client hears only from players within a 0.3-5m radius,
            // the rest attenuates (NetworkVoiceManager.cs:133). The transformer set a distance of 1 million
            // units - the volume curve comes out like a proximity to 5m and falls at once. While the megaphones are on,
            // we keep the range at 1M - then the vanilla curve is just a slightly slower fade.
            try
            {
                // If UpdateVoiceSource is missing, the megaphone is off and the rest of the
                // patches still apply.
                MethodInfo voice = typeof(RigVoiceSource).GetMethod("UpdateVoiceSource",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (voice != null)
                {
                    HarmonyInstance.Patch(voice, postfix: new HarmonyMethod(typeof(Core).GetMethod("VoiceRangePostfix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                    LoggerInstance.Msg("[Security] megaphone OK");
                }
                else LoggerInstance.Warning("[Security] RigVoiceSource.UpdateVoiceSource not found: megaphone disabled");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] megaphone patch failed: " + ex.Message); }

            // EASYEARS / FROST: protect your own client and watchlists lobbies, whose host wants
            // to freeze or silence the players. VRR's Freeze substitutes a null InputType in
            // SendPlayerTeleport (the teleport.si is at the same point in the frost).
            try
            {
                // ReadInfo is looked up as static public; if that lookup fails, the throw lands in
                // the catch and the teleport postfix below is not applied either.
                HarmonyInstance.Patch(typeof(LobbyMetadataSerializer).GetMethod("ReadInfo",
                        BindingFlags.Static | BindingFlags.Public),
                    postfix: new HarmonyMethod(typeof(Core).GetMethod("LobbyInfoPostfix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                HarmonyInstance.Patch(typeof(PlayerSender).GetMethod("SendPlayerTeleport",
                        BindingFlags.Static | BindingFlags.Public),
                    postfix: new HarmonyMethod(typeof(Core).GetMethod("TeleportPostfix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] watchlist lobbies + freeze OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] watchlist / freeze patch failed: " + ex.Message); }

            // LOBBY LIST: Write is called once - when our own lobby code changes - and that is right before
            // we write FG:1, so adding /fg there gives other players a marked lobby.
            try
            {
                MethodInfo lw = typeof(LobbyMetadataInfo).GetMethod("Write",
                    BindingFlags.Instance | BindingFlags.Public);
                if (lw != null)
                {
                    HarmonyInstance.Patch(lw,
                        new HarmonyMethod(typeof(Core).GetMethod("LobbyWritePrefix",
                            BindingFlags.Static | BindingFlags.NonPublic)));
                    // lobbyFgPatched stays false when Write is missing.
                    lobbyFgPatched = true;
                    LoggerInstance.Msg("[Security] FusionGuard info in the lobby list OK");
                }
                else LoggerInstance.Warning("[Security] LobbyMetadataInfo.Write not found: FG info in the lobby list disabled");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] lobby FG info patch failed: " + ex.Message); }

            // FAKE SYSTEMS (mods impersonating server broadcasts):
            // 1) GamemodeTriggerResponseMessage - anyone can impersonate the server and send a gamemode trigger.
            // 2) PlayerRepTeleportMessage - moving the avatar without a body move - a hidden connection.
            // 3) PlayerMetadataRequestMessage - a fake admin rank or nickname change from a foreign ID.
            try
            {
                // Each fake-system guard has its own try, so one failed patch does not stop the
                // others.
                HarmonyInstance.Patch(typeof(GamemodeTriggerResponseMessage).GetMethod("OnHandleMessage",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    new HarmonyMethod(typeof(Core).GetMethod("TriggerPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] fake gamemode event guard OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] gamemode patch failed: " + ex.Message); }
            try
            {
                HarmonyInstance.Patch(typeof(PlayerRepTeleportMessage).GetMethod("OnHandleMessage",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    new HarmonyMethod(typeof(Core).GetMethod("TeleportMsgPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] fake teleport guard OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] teleport patch failed: " + ex.Message); }
            try
            {
                MethodInfo pm = typeof(PlayerMetadataRequestMessage).GetMethod("OnHandleMessage",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                HarmonyInstance.Patch(pm,
                    new HarmonyMethod(typeof(Core).GetMethod("MetadataPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] fake rank guard OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] metadata patch failed: " + ex.Message); }
            try
            {
                MethodInfo pcm = typeof(PermissionCommandRequestMessage).GetMethod("OnHandleMessage",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                HarmonyInstance.Patch(pcm,
                    new HarmonyMethod(typeof(Core).GetMethod("PermCommandPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] anti-kick host OK");
            }
            catch (Exception ex) { LoggerInstance.Warning("[Security] kick patch failed: " + ex.Message); }
        }

        /// <summary>
        /// Prefix on PlayerRepDamageMessage.OnHandleMessage, which runs when this client receives
        /// damage. Returning false drops the hit; true lets the game apply it.
        /// </summary>
        static bool DamagePrefix(ReceivedMessage received)
        {
            // With the guard off every prefix returns true (or just returns), which leaves vanilla
            // behaviour.
            if (!GuardOn) return true;
            Core self = Instance;
            if (self == null || !received.Sender.HasValue) return true;

            try
            {
                byte sender = received.Sender.Value;
                // Damage this client sent itself is never judged.
                if (sender == PlayerIDManager.LocalSmallID) return true;
                // The frozen check comes before the antiCheatDamage switch, so a frozen sender is
                // blocked even with the damage check off. It applies only while this client is
                // host.
                if (NetworkInfo.IsHost && self.IsFrozen(sender))
                    return false; // Warned to dance - do not let him damage the others, but do not touch the host itself
                if (!self.antiCheatDamage) return true;
                PlayerRepDamageData data = received.ReadData<PlayerRepDamageData>();
                // Without a local head there is no position to measure against, so the hit is let
                // through.
                if (Player.Head == null) return true;
                Vector3 target = Player.Head.position;
                // The hit is judged against this client's own head position, with this client as
                // the target.
                if (!self.IsCheatDamage(sender, data, target, PlayerIDManager.LocalSmallID, out string why)) return true;
                self.OnCheatDamage(sender, PlayerIDManager.LocalSmallID, why);
                return false;
            }
            catch (Exception ex)
            {
                self.LoggerInstance.Warning("[Security] DamagePrefix : " + ex.Message);
                // An exception lets the damage through, so a failing check cannot make the local
                // player immune.
                return true;
            }
        }

        /// <summary>
        /// Harmony prefix on the host's relay step. Returning false skips OnPreRelayMessage and
        /// hands back __result as its return value, so every block below sets __result = false
        /// before returning false. Returning true runs the relay as usual. On a client this returns
        /// at once, so filtering on this path only ever happens on the host.
        /// </summary>
        static bool RelayPrefix(MessageHandler __instance, ReceivedMessage received, ref bool __result)
        {
            if (!GuardOn) return true;
            Core self = Instance;
            if (self == null || !received.Sender.HasValue || !NetworkInfo.IsHost) return true;
            byte sender = received.Sender.Value;
            // Before anything else: the moods that the frost is for, are not recorded as a cheat by the record.
            // A message to a client that is sitting at a host from a weapon - the record reacts as on a client: we read
            // our own record only: we ignore another's. An absentee router-host reaches the foreign player only through relay.

            // EasyEars / Freeze: the host has frozen the sender - we do not let dance through.
            if (self.IsFrozen(sender) && (
                    __instance is PlayerRepDamageMessage      // Griefing with fictitious damage
                 || __instance is PlayerRepGrabMessage        // Clearing inventory through fake grabs
                 || __instance is SlowMoButtonMessage))       // slow playback
            {
                __result = false;
                return false;
            }
            // Fake self-teleport of the avatar is also the host's connection to a foreigner.
            if (__instance is PlayerRepTeleportMessage && self.antiFakeTp
                && sender != PlayerIDManager.LocalSmallID)
            {
                self.OnFakeTeleport(sender);
                __result = false;
                return false;
            }
            // Teleport spam: more than the limit within 20 s is not relayed.
            if (__instance is PlayerRepTeleportMessage && self.limitTeleports && self.TeleportSpam(sender))
            {
                __result = false;
                return false;
            }

            // Spam/ack/rig status/watchfall over overload of the entire host - not patravit no host fri-only.
            try { if (!self.CountMessage(sender, received)) { __result = false; return false; } } catch { }
            // Vanish: the pose of a skeleton-hidden player comes a second time - the sender is muted by the host on the nose.
            if (__instance is PlayerPoseUpdateMessage || __instance is EntityPoseUpdateMessage)
            {
                // realtimeSinceStartup ignores Time.timeScale, so a forced slow-mo cannot stretch
                // the quarantine window.
                if (self.poseQuarantine.TryGetValue(sender, out float poseUntil)
                    && Time.realtimeSinceStartup < poseUntil)
                {
                    __result = false;
                    return false;
                }
            }
            // Megaphone: the voice of a player hidden by VoiceChatToggle comes a second time - the sender is muted by the host.
            if (__instance is PlayerVoiceChatMessage && self.VoiceMutedForAll(sender))
            {
                __result = false;
                return false;
            }
            // Slow-mo: forced by the host - the victims have to dance in slow motion. Own bullet
            // slow-mo and remote shots are on another path (OnHandleMessage), they are unaffected.
            if (__instance is SlowMoButtonMessage && self.antiSlowMo && !SlowMoAllowed(sender))
            {
                self.OnBadSlowMo(sender);
                __result = false;
                return false;
            }
            // A fake game start/end is also a trigger (GamemodeCore.OnTriggerResponse); the host relay
            // it did not look. Impersonating the server, resetting the game to everyone's sender.
            if (__instance is GamemodeTriggerResponseMessage)
            {
                string gm = null;
                // If BadTrigger throws, gm stays null and the trigger is relayed unchanged.
                try { gm = self.BadTrigger(sender, received); } catch { }
                if (gm != null) { self.OnBadTrigger(sender, gm); __result = false; return false; }
            }

            bool isDamage = __instance is PlayerRepDamageMessage;
            bool isAvatar = !isDamage && __instance is PlayerRepAvatarMessage;
            // Only damage, avatar and action messages get past this point. Every other message
            // type is relayed as usual.
            if (!isDamage && !isAvatar && !(__instance is PlayerRepActionMessage)) return true;

            try
            {
                if (isAvatar)
                {
                    // Unknown/empty avatar from a source that has not sent one itself -
                    // the bare skeleton through which Iron Man's render catches everyone.
                    if (sender != PlayerIDManager.LocalSmallID && self.BadAvatar(sender, received))
                    {
                        __result = false;
                        return false;
                    }
                    // A renderer-heavy avatar: avatar 100x, mobs hang (AvatarSpam).
                    if (!self.AvatarSpam(sender)) return true;
                    __result = false;
                    return false;
                }
                // Action messages are only observed for god-mode tracking. They are always
                // relayed.
                if (!isDamage) // PlayerRepActionMessage: sgp player.moved
                {
                    self.OnPlayerAction(sender, received.ReadData<PlayerRepActionData>());
                    return true;
                }
                byte? target = received.Route.Target;
                // Only damage aimed at a third player is judged here. Untargeted damage, or damage
                // aimed at this host, passes unchanged.
                if (target == null || target.Value == PlayerIDManager.LocalSmallID) return true;
                // Own weapon on someone else: our hits are us; someone else's via the host - a road, we take it,
                // but we remember how much you could want to fix god mode.
                if (sender == PlayerIDManager.LocalSmallID) return true;
                PlayerRepDamageData data = received.ReadData<PlayerRepDamageData>();
                // If no head position is known for the target, the distance check is skipped and
                // the hit is only recorded.
                if (self.antiCheatDamage && self.TryGetHead(target.Value, out Vector3 head)
                    && self.IsCheatDamage(sender, data, head, target.Value, out string why))
                {
                    self.OnCheatDamage(sender, target.Value, why);
                    __result = false;
                    return false;
                }
                // Recording happens only after the cheat check, so blocked hits never add to the
                // god-mode tally.
                self.RecordDamage(target.Value, data);
                return true;
            }
            catch (Exception ex)
            {
                // On any error the message is relayed as usual.
                self.LoggerInstance.Warning("[Security] RelayPrefix : " + ex.Message);
                return true;
            }
        }

        // Our own hit was sent right now - remember how much it will return (god mode).
        static void SendDamagePrefix(byte target, Il2CppSLZ.Marrow.Combat.Attack attack)
        {
            if (!GuardOn) return;
            Core self = Instance;
            // A null attack or godDetect off records nothing.
            if (self == null || !self.godDetect || attack == null) return;
            try { self.RecordDamage(target, attack.damage); } catch { }
        }

        // Incoming player action - handed on to the god mode detection.
        static void ActionPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return;
            Core self = Instance;
            if (self == null || !received.Sender.HasValue) return;
            try
            {
                self.OnPlayerAction(received.Sender.Value,
                    received.ReadData<PlayerRepActionData>());
            }
            catch { }
        }
    }
}
