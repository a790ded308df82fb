/*
 * Screens every networked spawn that another player sends to this client: CheckSpawn lets it
 * through (true), drops it (false), sends it for approval, or parks it in a per-player hold.
 * Enqueue copies parked messages into the hold, Accept moves them to replayQueue, and OnUpdate
 * replays a limited number per frame with Replaying set. OnUpdate also drains work that RunOnMain
 * queued from other threads and runs the security checks on their own timers. It also handles
 * debounced saves and menu refreshes. ClearPending wipes all per-player tracking at once, and the
 * small factory methods at the end build the items of the in-game menu.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using MelonLoader;
using HarmonyLib;
using BoneLib;
using BoneLib.BoneMenu;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Representation;
using LabFusion.Utilities;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Data;
using LabFusion.SDK.Gamemodes;
using LabFusion.SDK.Triggers;
using LabFusion.SDK.Points;
using LabFusion.SDK.Metadata;
using LabFusion.Marrow.Proxies;
using LabFusion.Scene;
using LabFusion.Voice;
using UnityEngine;
using LabFusion;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// The order of checks sets precedence. The local player's own spawns always pass, and gun
        /// ammo skips the blacklist and the spawn block. The blacklist and spawn block come before
        /// any trust test, so they also hit trusted players and the host. The protection and
        /// filterOn switches only gate the checks after the early returns further down.
        /// </summary>
        private bool CheckSpawn(object handler, MethodInfo method, ReceivedMessage received,
            byte owner, string barcode, int entityId, bool filterOn, bool fromPlayer = false, bool fromSpawner = false)
        {
            if (owner == PlayerIDManager.LocalSmallID) return true; // ses propres spawns
            PlayerID pid = PlayerIDManager.GetPlayerID(owner);
            string plat = FusionCompat.Plat(pid);
            bool hasPlat = FusionCompat.Has(plat);
            bool fx = IsParticle(barcode);
            // Ammo counts either when the message says it came from a player and the barcode is
            // ammo, or when it matches the owner's held gun. Particles never count as ammo.
            bool gunAmmo = !fx && ((fromPlayer && IsAmmo(barcode)) || IsHeldGunAmmo(owner, barcode));

            // Liste noire : toujours bloquée
            if (!gunAmmo && IsBlacklisted(barcode))
            {
                blacklistStopped++;
                Warn(owner, GetName(pid, owner), "tried to spawn " + GetCrateTitle(barcode) + " (blacklisted)");
                return false;
            }

            // Blocage de spawn : le joueur ne peut plus spawner du tout (sauf munitions d'arme en main)
            if (hasPlat && blocked.ContainsKey(plat) && !gunAmmo)
            {
                blockedDropped++;
                Warn(owner, GetName(pid, owner), "tried to spawn " + GetCrateTitle(barcode) + " (blocked by Block Spawns: Players > " + GetName(pid, owner) + " to unblock)");
                return false;
            }

            // Fiables par défaut : approuvés (FusionGuard) / ami (FusionCompat) + host dans le lobby
            bool safe = (hasPlat && trusted.ContainsKey(plat)) || (trustHost && pid != null && pid.IsHost);
            // Exemptés des filtres d'items/explosifs, sauf si les exceptions sont désactivées
            bool exempt = safe && !noExplosiveExceptions;

            // Vérification centralisée des contournements de keywords
            if (!fx && !gunAmmo && !safe && hasPlat && ExplosiveModeOf(plat) != 1)
            {
                // This block can record a strike against untrusted players whose explosive mode is
                // not 1, but it does not decide the outcome. The spawn still goes through every
                // check below.
                bool itemHit = blockItems && BlockedItemOf(barcode, fromSpawner) != null;
                bool expHit = askExplosives && protection && filterOn && IsExplosive(barcode);
                if (itemHit || expHit || (ShieldActive && IsExplosive(barcode)))
                    SpawnStrike(pid, owner, plat, itemHit, GetCrateTitle(barcode));
            }

            // Mode sécu : le joueur ignoré ne spawn plus rien chez toi (prop, arme, son) — sauf les friend
            if (ShieldActive && !safe && !gunAmmo && !(pid != null && pid.IsHost && trustHost))
            {
                // shieldDrop holds a realtime deadline per owner, set to now + 20 s when a mass
                // spawn is detected under Shield Mode. Until that deadline, every spawn from that
                // owner is dropped silently, without a warning.
                if (shieldDrop.TryGetValue(owner, out float ign) && Time.realtimeSinceStartup < ign)
                {
                    shieldDropped++;
                    return false;
                }
                // Explosive mode 1 lets explosives through here. Any other mode drops them while
                // the shield is up, even with filterOn off.
                if (!fx && IsExplosive(barcode) && ExplosiveModeOf(plat) != 1)
                {
                    // Explosif : approuvé à l'avance (plateforme fiable), sinon jamais : warn + refus
                    shieldDropped++;
                    Warn(owner, GetName(pid, owner), "spawned " + GetCrateTitle(barcode) + " (explosive, Shield Mode: not for you)");
                    return false;
                }
                // Under the shield, only the host's particles still reach this client.
                if (fx && (pid == null || !pid.IsHost))
                {
                    shieldDropped++;
                    fxDropped++; // les particules du joueur ne spawnent pas chez toi
                    return false;
                }
            }

            // Items interdits partout : refus systématique
            if (blockItems && !exempt)
            {
                // Items marked Everywhere are refused whatever protection and filterOn say. Only
                // trusted players, or the host when trustHost is on, escape this check, and only
                // while exceptions are enabled.
                BlockedWord badSure = BlockedItemOf(barcode, fromSpawner);
                if (badSure != null && badSure.Everywhere)
                {
                    itemsBlocked++;
                    Warn(owner, GetName(pid, owner), "tried to spawn " + GetCrateTitle(barcode) + " (forbidden item: " + badSure.Word + ")");
                    return false;
                }
            }

            // Les explosifs passent aussi par la demande d'approbation (joueurs de confiance non concernés)
            bool explosive = askExplosives && protection && filterOn && !exempt && !fx && IsExplosive(barcode);
            // Explosive mode per platform: 2 refuses, 0 sends the spawn to the approval queue and
            // drops the original message. Any other value, such as 1, falls through to the later
            // checks.
            if (explosive)
            {
                int em = ExplosiveModeOf(plat);
                if (em == 2)
                {
                    explosivesRefused++;
                    Warn(owner, GetName(pid, owner), "tried to spawn " + GetCrateTitle(barcode) + " (explosives blocked for him)");
                    return false;
                }
                if (em == 0)
                {
                    EnqueueApproval(handler, method, received, owner, plat, GetName(pid, owner), barcode, entityId);
                    return false;
                }
            }
            // Items interdits
            if (blockItems && !explosive && !exempt)
            {
                // When the spawn counted as explosive above, this non-Everywhere item check is
                // skipped. An explosive that passed with mode 1 is therefore not re-checked
                // against the item list.
                BlockedWord bad = BlockedItemOf(barcode, fromSpawner);
                if (bad != null)
                {
                    itemsBlocked++;
                    Warn(owner, GetName(pid, owner), "tried to spawn " + GetCrateTitle(barcode) + " (forbidden item: " + bad.Word + ")");
                    return false;
                }
            }

            // Joueur interdit de particules : warn + drop
            if (fx && hasPlat && fxBlocked.ContainsKey(plat))
            {
                // This check and the blockAllFx one below run before the trust returns, so they
                // apply to trusted players and the host too.
                fxDropped++;
                Warn(owner, GetName(pid, owner), "tried to spawn particles (" + GetCrateTitle(barcode) + ", blocked)");
                return false;
            }
            if (fx && blockAllFx && protection)
            {
                fxDropped++;
                return false;
            }

            // Protection off, filtre off (load screen), joueur de confiance : laissé passer
            if (!protection || !filterOn) return true;
            // Past this point, trusted players and the host only return early if protection is on
            // and filterOn is true. The check just above lets everything through otherwise.
            if (trustHost && pid != null && pid.IsHost) return true;
            if (hasPlat && trusted.ContainsKey(plat)) return true;

            // Mode suppression serveur : coupe ce qui vient des joueurs (sauf permission de spawn)
            if (antiSpawn && NetworkInfo.IsHost && (!allowPerms || !HasSpawnPerm(pid)) && !gunAmmo)
            {
                // Applies only when this client hosts the session. Players with spawn permission
                // pass when allowPerms is on, and held-gun ammo always passes.
                blockedDropped++;
                Warn(owner, GetName(pid, owner), "tried to spawn " + GetCrateTitle(barcode) + " (removed)");
                return false;
            }

            // Nouveau joueur en quarantaine : ses spawns sont mis en attente
            if (fromSpawner && !holds.ContainsKey(owner) && IsQuarantined(owner))
            {
                // A quarantined newcomer gets a hold flagged Quarantine on their first spawner
                // spawn, and that spawn becomes its first queued entry. Their later non-spawner
                // spawns still pass (see the check below).
                PlayerHold fresh = new PlayerHold
                {
                    SmallID = owner,
                    PlatformID = plat,
                    Name = GetName(pid, owner),
                    Quarantine = true,
                    ScoreAtStart = ScoreOf(plat)
                };
                holds[owner] = fresh;
                Enqueue(fresh, handler, method, received, barcode, owner, entityId, fx);
                AddLog(fresh.Name + ": new player, spawns in quarantine (" + Mathf.RoundToInt(quarantineSecs) + " s)");
                holdsDirty = true; holdsRefreshTimer = 0f;
                return false;
            }

            // Once a hold exists, every spawn from that player is queued until the hold is
            // accepted or declined. The only exception is non-spawner spawns of a quarantine hold.
            if (holds.TryGetValue(owner, out PlayerHold hold))
            {
                if (hold.Quarantine && !fromSpawner) return true; // joueur nouveau : pose libre
                Enqueue(hold, handler, method, received, barcode, owner, entityId, fx);
                return false;
            }
            // Until graceUntil, the rate limiter below is skipped entirely.
            if (Time.realtimeSinceStartup < graceUntil) return true;

            // Le spam de particules n'est limité qu'avec "Anti-Fx spam"
            if (fx && !fxFilter) return true;

            // Effets d'arme : réaction normale au tir
            if (IsGunFx(barcode)) return true;

            // There are three independent sliding windows per owner: particles, ammo and other
            // props. Ammo is kept apart from props so gunfire does not fill the prop window, but
            // it uses the same window length and threshold as props.
            bool ammo = !fx && (gunAmmo || IsAmmo(barcode));
            Dictionary<byte, Queue<float>> map = fx ? recentFx : (ammo ? recentAmmo : recent);
            float win = fx ? fxWindow : window;
            int limit = Mathf.RoundToInt(fx ? fxThreshold : threshold);
            float now = Time.realtimeSinceStartup;

            if (!map.TryGetValue(owner, out Queue<float> times))
            {
                times = new Queue<float>();
                map[owner] = times;
            }
            // The new timestamp is added before old ones are trimmed, so it counts toward the
            // limit. Example: threshold 10 and window 1 s. Nine spawns in the last second plus
            // this one give Count 10, which is not below 10, so it triggers.
            times.Enqueue(now);
            while (times.Count > 0 && now - times.Peek() > win) times.Dequeue();
            if (times.Count < limit) return true;

            // Mass spawn détecté : mode sécu → ce joueur est ignoré pendant 20 s (tout)
            if (ShieldActive)
            {
                // The window is emptied so detection restarts after the 20 s ignore. The spawn
                // that triggered it is dropped, not queued.
                times.Clear();
                shieldDrop[owner] = now + 20f;
                shieldDropped++;
                string pname = GetName(pid, owner);
                AddLog(pname + " mass spawns → ignored for you for 20 s (Shield Mode)");
                SecNotify("shield" + owner, "/!\\ " + pname + " mass spawns: ignored for you (Shield Mode)");
                CrashHit(owner, "mass spawn");
                return false;
            }

            // Without Shield Mode, the trigger opens a hold and becomes its first queued entry.
            // ByParticles records whether particles or props caused it.
            hold = new PlayerHold { SmallID = owner, PlatformID = plat, Name = GetName(pid, owner), ByParticles = fx };
            holds[owner] = hold;
            times.Clear();

            Enqueue(hold, handler, method, received, barcode, owner, entityId, fx);

            string what = fx ? "spams particles" : "mass spawns";
            AddLog(hold.Name + " " + what + " (" + GetCrateTitle(barcode) + "...) → on hold" + (NetworkInfo.IsHost ? " for the whole server" : ""));
            if (warnHold) Notify("/!\\ " + hold.Name + " " + what + "! Put on hold", 4f);
            if (autoOpen)
            {
                // UpdateMenuAndInput reads these on a later frame, once a rig exists, and opens
                // this hold's page.
                pendingAutoOpen = true;
                autoOpenTarget = hold;
            }

            // Zeroing the timer makes OnUpdate refresh the pending list on the next frame instead
            // of waiting up to one second.
            holdsDirty = true; holdsRefreshTimer = 0f;
            return false;
        }

        /// <summary>
        /// Particles and props go to separate lists capped at maxQueue rounded. An overflowing
        /// spawn only raises Dropped and is left out of Total, Counts and Titles. The stored
        /// message gets its own copy of the byte array, so the replay does not depend on the
        /// original buffer staying the same.
        /// </summary>
        private void Enqueue(PlayerHold hold, object handler, MethodInfo method, ReceivedMessage received,
            string barcode, byte owner, int entityId, bool fx)
        {
            List<PendingSpawn> list = fx ? hold.FxQueue : hold.Queue;
            if (list.Count >= Mathf.RoundToInt(maxQueue))
            {
                hold.Dropped++;
            }
            else
            {
                ReceivedMessage msg = received;
                if (received.Bytes != null) msg.Bytes = (byte[])received.Bytes.Clone();
                list.Add(new PendingSpawn { Handler = handler, Method = method, Message = msg, Owner = owner, EntityID = entityId, Particle = fx });
                if (fx) hold.Particles++; else hold.Total++;
                // TryGetValue leaves count at 0 for a new barcode, so its first entry stores 1.
                // The title is cached once per barcode, with the [FX] prefix taken from the first
                // occurrence.
                hold.Counts.TryGetValue(barcode, out int count);
                hold.Counts[barcode] = count + 1;
                if (!hold.Titles.ContainsKey(barcode)) hold.Titles[barcode] = (fx ? "[FX] " : "") + GetCrateTitle(barcode);
                holdsDirty = true;
            }
        }

        /// <summary>
        /// Example: Total 3 and Particles 0 gives "3 objects". An empty hold also takes the first
        /// branch and gives "0 objects".
        /// </summary>
        private static string HoldInfo(PlayerHold h)
        {
            if (h.Particles == 0) return h.Total + " objects";
            if (h.Total == 0) return h.Particles + " particles";
            return h.Total + " objects + " + h.Particles + " particles";
        }

        /// <summary>
        /// Same branching as HoldInfo, but says "props" instead of "objects".
        /// </summary>
        private static string HoldSummary(PlayerHold h)
        {
            if (h.Particles == 0) return h.Total + " props";
            if (h.Total == 0) return h.Particles + " particles";
            return h.Total + " props + " + h.Particles + " particles";
        }

        /// <summary>
        /// Props are always replayed; particles only when withFx is true, otherwise they are
        /// discarded with the hold. The notice uses Queue.Count, the stored props, rather than
        /// Total, and the queue is still readable after RemoveHold because only the dictionary
        /// entry goes.
        /// </summary>
        private void Accept(PlayerHold hold, bool trustForSession, bool withFx)
        {
            foreach (PendingSpawn p in hold.Queue) replayQueue.Enqueue(p);
            if (withFx) foreach (PendingSpawn p in hold.FxQueue) replayQueue.Enqueue(p);
            if (trustForSession && FusionCompat.Has(hold.PlatformID)) trusted[hold.PlatformID] = hold.Name;
            RemoveHold(hold);
            string extra = hold.Particles > 0
                ? (withFx ? " + " + hold.Particles + " particles" : " (" + hold.Particles + " particles dropped)") : "";
            Notify("Loading " + hold.Queue.Count + " props" + extra + " from " + hold.Name + "...", 2f);
        }

        /// <summary>
        /// Blocking also removes the platform from trusted, so a blocked player is not exempt
        /// anywhere. The queued spawns are never replayed; they are dropped along with the hold.
        /// </summary>
        private void Decline(PlayerHold hold, bool blockForSession)
        {
            if (blockForSession && FusionCompat.Has(hold.PlatformID))
            {
                blocked[hold.PlatformID] = hold.Name;
                trusted.Remove(hold.PlatformID);
            }
            AddLog(hold.Name + " : " + HoldSummary(hold) + " refused" + (blockForSession ? " + blocked" : ""));
            RemoveHold(hold);
            Notify(blockForSession
                ? hold.Name + " blocked for the session (" + HoldSummary(hold) + " refused)"
                : HoldSummary(hold) + " from " + hold.Name + " refused", 2f);
        }

        /// <summary>
        /// The player's three rate windows are emptied so their old timestamps do not instantly
        /// re-trigger a hold on their next spawn.
        /// </summary>
        private void RemoveHold(PlayerHold hold)
        {
            holds.Remove(hold.SmallID);
            if (recent.TryGetValue(hold.SmallID, out Queue<float> propTimes)) propTimes.Clear();
            if (recentFx.TryGetValue(hold.SmallID, out Queue<float> fxTimes)) fxTimes.Clear();
            if (recentAmmo.TryGetValue(hold.SmallID, out Queue<float> ammoTimes)) ammoTimes.Clear();
            holdsDirty = true; holdsRefreshTimer = 0f;
            RefreshPending(true);
            AutoCloseIfDone();
        }

        /// <summary>
        /// This also empties replayQueue, so accepted spawns that have not been replayed yet are
        /// lost. The freeze notice is logged only when something was actually frozen.
        /// </summary>
        private void ClearPending()
        {
            hiddenProps.Clear();
            holds.Clear();
            approvals.Clear();
            recent.Clear();
            recentFx.Clear();
            recentAmmo.Clear();
            activeFx.Clear();
            lastHeld.Clear();
            strikes.Clear();
            godTrack.Clear();
            dmgRate.Clear();
            avatarSwaps.Clear();
            poseQuarantine.Clear();
            msgCount.Clear();
            downUntil.Clear();
            lastDeath.Clear();
            replayQueue.Clear();
            if (frozen.Count > 0)
            {
                AddLog("Map change: freezes removed");
                frozen.Clear();
                adminDirty = true;
            }
            tpBack.Clear();
            gunTracks.Clear();
            recentShots.Clear();
            lastShotBy.Clear();
            aimShots.Clear();
            holdAim.Clear();
            aimEvals.Clear();
            pelvisLast.Clear();
            pelvisSpeed.Clear();
            holdsDirty = true;
        }

        #region Main thread (MelonLoader non thread-safe)
        /// <summary>
        /// RunOnMain runs the action at once on the main thread. From any other thread it queues
        /// the action in mainQueue, which OnUpdate drains at up to 20 per frame; the rest wait for
        /// later frames.
        /// </summary>
        private static bool OnMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;
        private static void RunOnMain(Action a) { if (OnMainThread) a(); else mainQueue.Enqueue(a); }
        #endregion

        public override void OnUpdate()
        {
            float dt = Time.unscaledDeltaTime;

            // Actions reportées vers le main thread (20 max par frame)
            for (int i = 0; i < 20 && mainQueue.TryDequeue(out var act); i++)
            {
                // Each deferred action is isolated, so one that throws is logged and the others
                // still run.
                try { act(); } catch (Exception e) { LoggerInstance.Warning("[Main] " + e.Message); }
            }

            try { UpdateSelfCheck(); } catch (Exception e) { LoggerInstance.Warning("[SelfCheck] " + e.Message); }

            // Replay étalé : au plus loadSpeed spawns rejoués par frame
            int replaysLeft = Math.Max(1, Mathf.RoundToInt(loadSpeed));
            // At least one replay runs per frame even if loadSpeed rounds to 0. Example: loadSpeed
            // 2.6 rounds to 3 replays per frame.
            while (replaysLeft-- > 0 && replayQueue.Count > 0)
            {
                PendingSpawn p = replayQueue.Dequeue();
                try
                {
                    // Le joueur a quitté pendant l'attente : son prop ne doit pas apparaître seul (zombie)
                    if (PlayerIDManager.GetPlayerID(p.Owner) == null) continue;

                    // Entité déjà vivante : pas de doublon
                    if (p.EntityID >= 0 && NetworkEntityManager.IDManager.RegisteredEntities.HasEntity((ushort)p.EntityID)) continue;
                }
                catch { }
                // If the departed-player or duplicate check throws, the error is swallowed and the
                // spawn is still replayed. Replaying is true only during the invoke, and the
                // finally resets it even if the handler fails.
                Replaying = true;
                try
                {
                    // Method.Invoke wraps handler errors in an outer exception, so the inner
                    // message is logged when there is one.
                    try { p.Method.Invoke(p.Handler, new object[] { p.Message }); }
                    catch (Exception e) { LoggerInstance.Warning("[Guard] replay spawn : " + (e.InnerException?.Message ?? e.Message)); }
                }
                finally { Replaying = false; }
            }

            // With protection off, none of the periodic security checks run, though replays and
            // menus still do.
            if (protection) UpdateSecurity(dt);

            // This debounces saves: SaveState runs once, after saveTimer runs out, however many
            // times a save was queued.
            if (saveQueued)
            {
                saveTimer -= dt;
                if (saveTimer <= 0f) { saveQueued = false; SaveState(); }
            }

            // While holds are dirty, the pending list is rebuilt at most once per second.
            holdsRefreshTimer -= dt;
            if (holdsDirty && holdsRefreshTimer <= 0f)
            {
                holdsRefreshTimer = 1f;
                try { RefreshPending(false); }
                catch (Exception e) { LoggerInstance.Warning("[Menu] pending: " + e.Message); }
            }

            // Every 2 s, the persistence helpers run with their errors ignored, then the admin
            // page is refreshed.
            adminTimer -= dt;
            if (adminTimer <= 0f)
            {
                adminTimer = 2f;
                try { SaveTrustedIfChanged(); } catch { }
                try { SaveDmgRefIfDirty(); } catch { }
                try { RefreshAdmin(adminDirty); }
                catch (Exception e) { LoggerInstance.Warning("[Menu] admin: " + e.Message); }
            }
            try { UpdateOverlay(); } catch (Exception e) { LoggerInstance.Warning("[Overlay] " + e.Message); }

            try { UpdateMenuAndInput(); }
            catch (Exception e)
            {
                // Menu errors are logged at most once per 10 s of game time, so a fault that
                // repeats every frame does not flood the log.
                if (Time.time >= nextMenuErr)
                {
                    nextMenuErr = Time.time + 10f;
                    LoggerInstance.Warning("[Menu] " + e.Message);
                }
            }
        }

        /// <summary>
        /// Each check group has its own countdown reset to a fixed interval: every frame, 0.2 s,
        /// 0.25 s and 2 s. A long frame therefore runs a group once, not several times to catch up.
        /// </summary>
        private void UpdateSecurity(float dt)
        {
            try { SampleAims(); } catch { }
            try { SampleAimLock(); } catch { }
            try { UpdateGrabGuard(); } catch { }
            heldTimer -= dt;
            if (heldTimer <= 0f)
            {
                heldTimer = 0.2f;
                try { UpdateFreeze(); } catch { }
                // Runs only when damage anti-cheat is on and a server exists.
                if (antiCheatDamage && NetworkInfo.HasServer) UpdateHeld();        // inutile hors serveur
            }
            godTimer -= dt;
            if (godTimer <= 0f)
            {
                godTimer = 0.25f;
                try { UpdateGodChecks(); } catch (Exception e) { LoggerInstance.Warning("[God] " + e.Message); }
                // Both calls share one try, so if TrackJoins throws, ReleaseQuarantines is skipped
                // until the next tick.
                try { TrackJoins(); ReleaseQuarantines(); } catch (Exception e) { LoggerInstance.Warning("[Join] " + e.Message); }
            }
            try { UpdateNetLog(dt); } catch (Exception e) { LoggerInstance.Warning("[NET] " + e.Message); }
            try { UpdateGuardLink(dt); } catch (Exception e) { LoggerInstance.Warning("[FG link] " + e.Message); }
            permTimer -= dt;
            if (permTimer <= 0f)
            {
                permTimer = 2f;
                try { CheckFakePerms(); } catch (Exception e) { LoggerInstance.Warning("[Perms] " + e.Message); }
                try { CheckPlayerTexts(); } catch (Exception e) { LoggerInstance.Warning("[Texts] " + e.Message); }
                try { CheckPresentPlayers(); } catch (Exception e) { LoggerInstance.Warning("[Present] " + e.Message); }
                try { ScanWatchlistInLobby(); } catch (Exception e) { LoggerInstance.Warning("[Watch] " + e.Message); }
            }
            fxTimer -= dt;
            if (fxTimer <= 0f)
            {
                fxTimer = 0.25f;
                try { EnforceFxCap(); }
                catch (Exception e) { LoggerInstance.Warning("[FX] cap : " + e.Message); }
                try { ExpireApprovals(); } catch { }
            }
        }

        private void UpdateMenuAndInput()
        {
            RigManager rig = BoneLib.Player.RigManager;
            // Without a rig, nothing here runs, and pendingAutoOpen stays set until a rig appears.
            if (rig == null) return;

            if (hapticPending)
            {
                hapticPending = false;
                try { Haptic(rig.physicsRig.leftHand, 0.4f, 1f); Haptic(rig.physicsRig.rightHand, 0.4f, 1f); } catch { }
            }

            // Ouverture auto : page du joueur concerné
            if (pendingAutoOpen)
            {
                // Pages are opened in priority order: approval, then alert, then hold. All three
                // targets are cleared even when the menu was already open, so an open menu is
                // never redirected.
                pendingAutoOpen = false;
                RefreshPending(true);
                if (!menuOpen)
                {
                    SetMenuOpen(true);
                    menuAutoOpened = true;
                    if (autoOpenApproval != null) OpenTagPage(autoOpenApproval);
                    else if (autoOpenAlert != null) OpenTagPage(autoOpenAlert);
                    else OpenHoldPage(autoOpenTarget);
                }
                autoOpenApproval = null; autoOpenAlert = null; autoOpenTarget = null;
                Haptic(MenuHand(rig), 0.15f, 0.8f);
            }

            // Menu sur la main
            UpdateHandMenu(rig);

            // Laser de la blacklist
            try { UpdateLaser(rig); }
            catch (Exception e)
            {
                if (Time.time >= nextLaserErr)
                {
                    nextLaserErr = Time.time + 10f;
                    LoggerInstance.Warning("[Blacklist] laser: " + e.Message);
                }
                // After any laser error, the laser is hidden so it does not stay in a stale state.
                HideLaser();
            }
        }

        #region In-game menu

        private Color Accent()
        {
            // An index past the palette picks a hue that cycles about every 8.3 s (1 / 0.12).
            // Negative indices clamp to the first color.
            return menuAccent >= AccentColors.Length
                ? Color.HSVToRGB(Mathf.Repeat(Time.time * 0.12f, 1f), 0.65f, 1f)
                : AccentColors[Mathf.Clamp(menuAccent, 0, AccentColors.Length - 1)];
        }

        private MenuPage NewPage(string title, MenuPage parent, string desc = null)
        {
            // A page with a parent also adds a link item to that parent, so building pages builds
            // the navigation as well.
            MenuPage p = new MenuPage { Title = title, Parent = parent, Desc = desc };
            if (parent != null) parent.Items.Add(new MenuItem { Label = title, Kind = ItemKind.Page, Target = p });
            return p;
        }
        private static MenuItem Toggle(string label, Func<bool> get, Action<bool> set)
        { return new MenuItem { Label = label, Kind = ItemKind.Toggle, GetBool = get, SetBool = set, Click = () => set(!get()) }; }
        private static MenuItem Slider(string label, Func<float> get, Action<float> set, float min, float max, float step, string suffix)
        { return new MenuItem { Label = label, Kind = ItemKind.Slider, GetFloat = get, SetFloat = set, Min = min, Max = max, Step = step, Suffix = suffix }; }
        private static MenuItem Cycle(string label, Func<string> get, Action click)
        { return new MenuItem { Label = label, Kind = ItemKind.Cycle, GetText = get, Click = click }; }
        private static MenuItem Button(string label, Action click)
        { return new MenuItem { Label = label, Kind = ItemKind.Action, Click = click }; }
        private static MenuItem Button(string label, Color tint, Action click)
        { return new MenuItem { Label = label, Kind = ItemKind.Action, Click = click, HasTint = true, Tint = tint }; }
        private static MenuItem Info(string label)
        { return new MenuItem { Label = label, Kind = ItemKind.Info }; }
        private static MenuItem Info(Func<string> text)
        { return new MenuItem { Label = "", Kind = ItemKind.Info, GetText = text }; }
        private static MenuItem Header(string label)
        { return new MenuItem { Label = label, Kind = ItemKind.Header }; }
        /// <summary>
        /// Sets Key and returns the same item, so it can wrap a factory call inline.
        /// </summary>
        private static MenuItem K(MenuItem it, string key) { it.Key = key; return it; }
        #endregion
    }
}
