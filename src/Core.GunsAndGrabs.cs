/*
 * Watches network traffic and combat for a LabFusion session. Harmony prefixes inspect incoming
 * gun-shot, magazine and grab messages from other players, and keep per-gun and per-player state
 * in the shared Core dictionaries. Too-fast fire, ammo that never drops, or grabs from far away
 * lead to disarming, throttled warnings through CombatWarn, or a blocked message. UpdateNetLog
 * runs every frame from a delta time: it writes a roster diff each second, a per-sender traffic
 * summary every few seconds and a status line each minute. The remaining helpers give wall tests,
 * reach, grabs held on the local rig and the local rig's velocity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BoneLib;
using BoneLib.Notifications;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Messages;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Senders;
using MelonLoader;
using UnityEngine;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        // ---- network log ----
        private void UpdateNetLog(float dt)
        {
            // With debug logging off nothing is collected, and the stats are emptied so an old
            // count can't show up in the first summary after it is turned back on.
            if (!netDebug) { netStats.Clear(); return; }
            if (!NetworkInfo.HasServer)
            {
                // A non-empty roster means a session was being watched, so the disconnect is
                // logged once; later frames find the roster empty and stay silent.
                if (netRoster.Count > 0)
                {
                    NetLog("No server anymore (disconnected)");
                    netRoster.Clear();
                    netMetaLast.Clear();
                }
                netStats.Clear();
                return;
            }

            // The roster is diffed once per second, not every frame: the timer is reset to 1 and
            // only runs down by the frame's delta.
            netRosterTimer -= dt;
            if (netRosterTimer <= 0f)
            {
                netRosterTimer = 1f;
                // The set of IDs seen on this pass is kept so the second loop can find roster
                // entries whose player is gone.
                HashSet<byte> present = new HashSet<byte>();
                // ToList copies the player IDs first, so a change to the collection during the
                // loop doesn't break the enumeration.
                foreach (PlayerID id in PlayerIDManager.PlayerIDs.ToList())
                {
                    if (id == null) continue;
                    present.Add(id.SmallID);
                    // Only players not yet in the roster are logged, so each join is written once,
                    // with its platform, rank and HOST / (you) / TRUSTED / BLOCKED tags.
                    if (netRoster.ContainsKey(id.SmallID)) continue;
                    string plat = FusionCompat.Plat(id);
                    string who = GetName(id, id.SmallID) + " #" + id.SmallID;
                    netRoster[id.SmallID] = who;
                    string tags = (id.IsHost ? " HOST" : "") + (id.IsMe ? " (you)" : "")
                                + (FusionCompat.Has(plat) && trusted.ContainsKey(plat) ? " TRUSTED" : "")
                                + (FusionCompat.Has(plat) && blocked.ContainsKey(plat) ? " BLOCKED" : "");
                    NetLog("+ " + who + " | " + PlatformDetect.Get(plat) + " | rank " + PermNames[PermIndex(LevelOf(id))] + " | ID " + plat + tags);
                }
                // Keys are copied because entries are removed inside the loop; a player who left
                // also loses any pending traffic stats.
                foreach (byte small in netRoster.Keys.ToList())
                {
                    if (present.Contains(small)) continue;
                    NetLog("- " + netRoster[small] + " left");
                    netRoster.Remove(small);
                    netStats.Remove(small);
                }
            }

            netSummaryTimer -= dt;
            if (netSummaryTimer <= 0f)
            {
                // The summary period is never below 5 s. The same value divides the counts, so the
                // rates are averages over the whole period: with secs 5, 100 messages and 51200
                // bytes print as 20/s and 50 KB (10 KB/s).
                float secs = Mathf.Max(5f, netSummarySecs);
                netSummaryTimer = secs;
                // Senders are listed heaviest first by bytes. Senders with no messages are
                // skipped.
                foreach (KeyValuePair<byte, NetStat> kv in netStats.OrderByDescending(x => x.Value.Bytes))
                {
                    NetStat s = kv.Value;
                    if (s.Msgs == 0) continue;
                    // The four most frequent message types are shown with "Message" cut from their
                    // names, for example "GunShot 12".
                    string top = string.Join(", ", s.Types.OrderByDescending(x => x.Value).Take(4).Select(x => x.Key.Replace("Message", "") + " " + x.Value));
                    string extra = (s.Spawns > 0 ? " | spawns " + s.Spawns : "") + (s.Despawns > 0 ? " | despawns " + s.Despawns : "")
                                 + (s.Owners > 0 ? " | ownership " + s.Owners : "") + (s.Damage > 0 ? " | damage " + s.Damage : "")
                                 + (s.Kicks > 0 ? " | KICK/BAN " + s.Kicks : "");
                    NetLog("~ " + NetWho(kv.Key) + " : " + s.Msgs + " msg (" + Mathf.RoundToInt(s.Msgs / secs) + "/s), " + (s.Bytes / 1024L) + " KB ("
                           + Mathf.RoundToInt(s.Bytes / 1024f / secs) + " KB/s)" + extra + " | top: " + top);
                }
                // Stats restart after each summary, so each summary only covers its own period.
                netStats.Clear();
                float now = Time.realtimeSinceStartup;
                // Rate-limit entries older than 60 s are dropped. A key that is dropped this way
                // then has its skipped count reported once and cleared in the next loop.
                foreach (string key in netLineAt.Where(x => now - x.Value > 60f).Select(x => x.Key).ToList())
                    netLineAt.Remove(key);
                foreach (string key in netSkipped.Keys.Where(x => !netLineAt.ContainsKey(x)).ToList())
                {
                    if (netSkipped[key] > 0) NetLog("  (" + netSkipped[key] + " more \"" + Cut(key, 60) + "\" line(s) were skipped)");
                    netSkipped.Remove(key);
                }
            }

            netStatusTimer -= dt;
            if (netStatusTimer <= 0f)
            {
                // The status line comes once a minute. It shows the session role, the mode, the
                // player count and the totals of everything blocked so far; the Epic and
                // anti-spoof parts are only shown when IDs are strings.
                netStatusTimer = 60f;
                NetLog("STATUS: " + (NetworkInfo.IsHost ? "HOST" : "client") + " | " + FusionCompat.Mode + " | " + PlayerIDManager.PlayerIDs.Count + " players"
                       + (FusionCompat.StringIds ? " | Epic native check " + (eosNativeOn ? "ON" : "OFF") + " | anti-spoof " + (antiSpoof ? "ON" : "OFF") + " | own packets " + _selfPackets : "")
                       + " | anti-kick " + (antiKickServer ? "ON" : "OFF") + "/" + (antiFakeKick ? "ON" : "OFF")
                       + " | blocked: " + dmgBlocked + " damage, " + kicksBlocked + " kicks, " + spoofBlocked + " spoof, " + ghostDropped + " ghosts, "
                       + floodDropped + " flood, " + triggersBlocked + " gamemode, " + tpBlocked + " TP, " + joinsDenied + " joins");
            }
        }

        private float RealShotAge(byte small, float now)
        {
            // 999 s stands for "never shot", so any age check against a small limit reads a sender
            // with no recorded shot as long idle.
            return lastRealShot.TryGetValue(small, out float t) ? now - t : 999f;
        }

        private bool TrustedSmall(byte small)
        {
            // Any failure to resolve the player or platform counts as untrusted.
            try
            {
                string plat = FusionCompat.Plat(PlayerIDManager.GetPlayerID(small));
                return FusionCompat.Has(plat) && trusted.ContainsKey(plat);
            }
            catch { return false; }
        }

        // Notifies at most once per notifyEvery seconds, raises the alert after `need` strikes within `window` seconds
        private void CombatWarn(byte who, string kind, string fr, string en, int need, float window, float notifyEvery = 20f)
        {
            // Trusted players never collect strikes or warnings.
            if (TrustedSmall(who)) return;
            try
            {
                PlayerID id = PlayerIDManager.GetPlayerID(who);
                string name = GetName(id, who);
                // Strikes are kept per kind and per player, so each cheat kind counts separately
                // for each player.
                string key = kind + "#" + who;
                float now = Time.realtimeSinceStartup;
                if (!combatStrikes.TryGetValue(key, out List<float> strikes)) { strikes = new List<float>(); combatStrikes[key] = strikes; }
                strikes.Add(now);
                // Only strikes within the window are kept, so `need` strikes must come close
                // together: with need 2 and window 30, two strikes 31 s apart never raise the
                // alert.
                strikes.RemoveAll(x => now - x > window);
                // The notification, the log line and the security log are throttled per key with
                // notifyEvery, but strikes are still counted while throttled.
                if (!combatNotifyAt.TryGetValue(key, out float last) || now - last > notifyEvery)
                {
                    combatNotifyAt[key] = now;
                    SecNotify("combat" + key, "/!\\ " + name + " : " + fr);
                    AddLog(name + " : " + fr);
                    SecLog("COMBAT " + kind + " " + Who(id, who) + " : " + fr);
                }
                if (strikes.Count >= need)
                {
                    RaiseAlert(kind, who, en, null, false, true);
                    // Strikes are cleared after an alert, so the next alert needs another full
                    // `need` strikes.
                    strikes.Clear();
                }
            }
            catch { }
        }

        // ---- everyone's guns ----
        private static int AmmoOf(object data)
        {
            try
            {
                // The field lookup runs once: the field found on the first object's type is reused
                // for every later call.
                if (!_ammoInit)
                {
                    _ammoInit = true;
                    _ammoF = data.GetType().GetField("AmmoCount", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                          ?? data.GetType().GetField("ammoCount", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                // -1 means the ammo count can't be read; the infinite-ammo check skips such shots.
                return _ammoF != null ? Convert.ToInt32(_ammoF.GetValue(data)) : -1;
            }
            catch { return -1; }
        }

        private static int GunIndexOf(object data)
        {
            try
            {
                // Like AmmoOf, the lookup happens once and its result is reused on later calls.
                if (!_gunIdxInit)
                {
                    _gunIdxInit = true;
                    _gunIdxF = data.GetType().GetField("gunIndex", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (_gunIdxF == null)
                    {
                        // otherwise the gun arrives as a "Gun" field whose component index is the int we need
                        FieldInfo gun = data.GetType().GetField("Gun", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (gun != null) { _gunIdxF = gun; _gunIdxInner = gun.FieldType.GetField("ComponentIndex", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
                    }
                }
                // With no index field found at all, every gun resolves to index 0.
                if (_gunIdxF == null) return 0;  // no index: assume the first of the entity's guns
                object v = _gunIdxF.GetValue(data);
                // In the "Gun" field case, the value read is the gun reference and the int is its
                // inner ComponentIndex; a null reference gives index 0.
                if (_gunIdxInner != null) v = v != null ? _gunIdxInner.GetValue(v) : null;
                return v != null ? Convert.ToInt32(v) : 0;
            }
            catch { return 0; }
        }

        private static Gun ResolveGun(ushort id, int index)
        {
            try
            {
                // The gun is found through the network entity's pooled object, and its Gun
                // components are searched including inactive children.
                NetworkEntity e = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(id);
                GameObject go = e?.GetExtender<PooleeExtender>()?.Component?.gameObject;
                if (go == null) return null;
                Il2CppArrayBase<Gun> guns = go.GetComponentsInChildren<Gun>(true);
                if (guns == null || guns.Length == 0) return null;
                // An index out of range falls back to the first gun, not null, so a wrong index
                // still gives a gun to read fire rate and aim from.
                return guns[(index >= 0 && index < guns.Length) ? index : 0];
            }
            catch { return null; }
        }

        // Every gun shot from another player: fire rate, ammo and aim are tracked per gun
        private static bool ShotWatchPrefix(ReceivedMessage received)
        {
            // As a Harmony prefix it returns true on every path, so the shot message is always
            // processed normally; this code only watches.
            Core c = Instance;
            if (!GuardOn || c == null || !received.Sender.HasValue) return true;
            try
            {
                byte small = received.Sender.Value;
                if (small == PlayerIDManager.LocalSmallID) return true;
                // The shot time is recorded before the data is read, so a later failure still
                // leaves a record of the shot, with no gun attached.
                c.lastShotBy[small] = new LastShotInfo { Time = Time.realtimeSinceStartup, GunId = 0, Gun = null };
                GunShotData d = received.ReadData<GunShotData>();
                if (d == null) return true;
                int gid = GunIdOf(d);
                // A negative gun id means the id could not be read; the shot still counts as real
                // so the sender isn't treated as idle.
                if (gid < 0) { c.lastRealShot[small] = Time.realtimeSinceStartup; return true; }  // no gun id to check: counted as a real shot
                ushort gunId = (ushort)gid;
                LabFusion.Entities.NetworkEntity live = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(gunId);
                if (live == null)
                {
                    // No gun anywhere (bogus id, or a gun that only exists on the shooter's side).
                    // Not reliable evidence, so this is only counted separately
                    float nowU = Time.realtimeSinceStartup;
                    // everSpawnedIds tells a gun that existed and was despawned apart from an id
                    // never seen here; only the second counts as a fake shot, logged at most once
                    // per 5 s per sender.
                    if (c.everSpawnedIds.Contains(gunId))
                        c.lastRealShot[small] = nowU;   // his gun existed before and was despawned: still a real shot
                    else { c.fakeShots++; c.lastFakeShot[small] = nowU; if (c.netDebug && c.NetAllow("fakeshot" + small, 5f)) c.NetLog("GUNSHOT " + NetWho(small) + " : gun #" + gunId + " does not exist here (local / invisible gun) → not counted as a shot"); }
                    return true;
                }
                c.lastRealShot[small] = Time.realtimeSinceStartup;
                bool trusted = c.TrustedSmall(small);
                float now = Time.realtimeSinceStartup;
                // everyone's guns: fire-rate and ammo, per GunID
                if (!c.gunTracks.TryGetValue(gunId, out GunTrack t)) { t = new GunTrack(); c.gunTracks[gunId] = t; }
                // The Gun component is looked up again when missing or older than 10 s, so a
                // re-pooled or rebuilt gun object is picked up.
                if (t.Gun == null || now - t.GunAt > 10f) { t.Gun = ResolveGun(gunId, GunIndexOf(d)); t.GunAt = now; c.LearnGunAmmo(t.Gun); }
                // remember his latest shot, with the gun: the kick detection compares with this
                c.lastShotBy[small] = new LastShotInfo { Time = now, GunId = gunId, Gun = t.Gun };
                try   // cadence and muzzle of each shot
                {
                    Transform ft = t.Gun != null ? t.Gun.firePointTransform : null;
                    if (!c.recentShots.TryGetValue(small, out List<RecentShot> r)) { r = new List<RecentShot>(); c.recentShots[small] = r; }
                    float spread = 0f, spike = 0f;
                    // Example: a projectile angle of 3 with 8 pellets gives a spread of 8 degrees;
                    // the angle is clamped to 0–45 first.
                    try // the gun's own max inaccuracy angle + the extra the cartridge adds (shotgun pellets)
                    {
                        Il2CppSLZ.Marrow.Data.ProjectileData pd = t.Gun != null && t.Gun.defaultCartridge != null ? t.Gun.defaultCartridge.projectile : null;
                        if (pd != null) spread = Mathf.Clamp(pd.angle, 0f, 45f) + (pd.count > 1 ? 5f : 0f);
                    }
                    catch { }
                    if (ft != null)
                    {
                        Vector3 fwd = ft.forward;
                        // Turn speed is in degrees per second: a 30 degree change against a sample
                        // 0.1 s old gives 300. Only samples 60–300 ms old are used, so very young
                        // samples can't inflate the rate.
                        foreach (KeyValuePair<float, Vector3> p in t.Aim) // the sharpest direction change per second between 60 and 300 ms ago
                            if (now - p.Key >= 0.06f && now - p.Key <= 0.3f)
                                spike = Mathf.Max(spike, Vector3.Angle(p.Value, fwd) / (now - p.Key));
                    }
                    // Shots from an unreliable sender are not stored, so their positions don't
                    // feed the aim history.
                    bool shotUnrel = c.Unreliable(small);
                    if (!shotUnrel) r.Add(new RecentShot { Time = now, Muzzle = ft != null ? ft.position : Vector3.zero, Forward = ft != null ? ft.forward : Vector3.zero, Spread = spread, TurnSpeed = spike });
                    if (ft != null && !trusted && !shotUnrel) c.RecordAimShot(small, ft.position, ft.forward);
                    // The recent-shot history keeps at most 2 s and at most 24 entries; the oldest
                    // are cut first.
                    r.RemoveAll(x => now - x.Time > 2f);
                    if (r.Count > 24) r.RemoveRange(0, r.Count - 24);
                }
                catch { }
                t.Times.Enqueue(now);
                while (t.Times.Count > 0 && now - t.Times.Peek() > 4f) t.Times.Dequeue();
                float rps = 10f;
                try { if (t.Gun != null) rps = Mathf.Max(t.Gun.roundsPerSecond, t.Gun.roundsPerMinute / 60f); } catch { }
                // An unreadable, NaN or below-0.5 fire rate falls back to 10 rounds per second.
                if (float.IsNaN(rps) || rps < 0.5f) rps = 10f;
                // Example: rps 10 and a 25 % margin allow ceil(10 × 4 × 1.25) + 8 = 58 shots in 4
                // s; the 59th triggers unless LagBurst explains it.
                int max = Mathf.CeilToInt(rps * 4f * (1f + c.fireRateMargin / 100f)) + 8;  // window is 4 s
                if (c.antiGodGuns && !trusted && t.Times.Count > max && !LagBurst(t.Times, rps))
                {
                    float roundsPerSec = t.Times.Count / 4f;
                    c.DisarmPlayer(small, "modded gun (fire rate)");
                    // Two fire-rate strikes within 30 s raise the alert; the chat warning repeats
                    // at most every 30 s.
                    c.CombatWarn(small, "godgun", "modded gun? (" + roundsPerSec.ToString("0") + " shots/s instead of " + rps.ToString("0") + ")",
                                 "Modded gun (" + roundsPerSec.ToString("0") + " shots/s, gun max " + rps.ToString("0") + ")", 2, 30f, 30f);
                }
                int ammoNow = AmmoOf(d);
                if (c.antiInfiniteAmmo && !trusted && ammoNow >= 0)
                {
                    // A count that doesn't fall on shots less than 0.8 s apart adds to NoDrop, and
                    // any real drop resets it. Slow shots with no drop leave it unchanged.
                    if (t.LastAmmo >= 0 && now - t.LastShot < 0.8f && ammoNow >= t.LastAmmo) t.NoDrop++;
                    else if (t.LastAmmo >= 0 && ammoNow < t.LastAmmo) t.NoDrop = 0;
                    // Twelve shots in a row with no drop are needed before acting, and the counter
                    // restarts after each hit.
                    if (t.NoDrop >= 12)
                    {
                        t.NoDrop = 0;
                        c.ammoAlerts++;
                        c.DisarmPlayer(small, "infinite ammo");
                        // The first hit per player needs one strike and raises the alert at once;
                        // after that need is int.MaxValue, so later hits only warn and disarm.
                        c.CombatWarn(small, "infammo", "infinite ammo (his magazine never goes down)",
                                     "Infinite ammo (magazine never goes down)", c.infAmmoPopped.Add(small) ? 1 : int.MaxValue, 60f, 300f);
                    }
                }
                // The count and time are stored on every shot, including unreadable (-1) ones,
                // which stop the next comparison.
                t.LastAmmo = ammoNow;
                t.LastShot = now;
            }
            catch { }
            return true;
        }

        // Shots held back by lag arrive together right after a pause: such a burst is lag, not a fast gun
        private static bool LagBurst(Queue<float> times, float rps)
        {
            // Times are in arrival order, so a gap above 0.5 s between neighbours marks a pause.
            float[] a = times.ToArray();
            // Example: rps 15 needs max(5, ceil(4.5) + 2) = 7 shots packed within 0.1 s right
            // after a pause.
            int need = Mathf.Max(5, Mathf.CeilToInt(rps * 0.3f) + 2);
            for (int i = 1; i < a.Length; i++)
            {
                if (a[i] - a[i - 1] <= 0.5f) continue;   // no pause before this shot
                int n = 0;
                // The count starts at the shot after the pause and includes it.
                for (int j = i; j < a.Length && a[j] - a[i] < 0.1f; j++) n++;
                if (n >= need) return true;
            }
            return false;
        }

        // A magazine insert / eject changes the ammo count: forget the gun's last count so a reload does not read as infinite ammo
        private static void MagInsertPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return;
            // Returns void, so as a prefix it never stops the message. The GunID field is looked
            // up once and cached.
            try { MagazineInsertData d = received.ReadData<MagazineInsertData>(); if (d == null) return; if (_magGunF == null) _magGunF = d.GetType().GetField("GunID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); object gid = _magGunF?.GetValue(d); ResetGunAmmo(gid); }
            catch { }
        }
        private static void MagEjectPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return;
            try { MagazineEjectData d = received.ReadData<MagazineEjectData>(); if (d == null) return; if (_magEjGunF == null) _magEjGunF = d.GetType().GetField("GunID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); object gid = _magEjGunF?.GetValue(d); ResetGunAmmo(gid); }
            catch { }
        }
        private static void ResetGunAmmo(object gunId)
        {
            Core c = Instance;
            if (c == null || gunId == null) return;
            // LastAmmo -1 makes the next shot skip the no-drop comparison, and NoDrop 0 drops the
            // streak, so a fresh magazine can't look like infinite ammo.
            try { if (c.gunTracks.TryGetValue(Convert.ToUInt16(gunId), out GunTrack t)) { t.LastAmmo = -1; t.NoDrop = 0; } } catch { }
        }

        // ---- walls ----
        // A layer is solid unless its name reads as a trigger, effect or similar soft layer
        private static bool SolidLayer(int layer)
        {
            // Results are cached per layer index, so each layer name is read and tested once.
            if (solidLayerCache.TryGetValue(layer, out bool v)) return v;
            string n = "";
            try { n = (LayerMask.LayerToName(layer) ?? "").ToLowerInvariant(); } catch { }
            v = !SoftLayerWords.Any(w => n.Contains(w));
            solidLayerCache[layer] = v;
            return v;
        }
        // Wall hit along a ray (the shooter's muzzle toward a target)? A hit close to EITHER end is not a wall between them (standing against a wall is not a shield)
        private static bool WallBetween(Vector3 a, Vector3 b)
        {
            Vector3 dir = b - a;
            float dist = dir.magnitude;
            // Under 1.2 m nothing is tested and no wall is reported.
            if (dist < 1.2f) return false;   // too close to tell a wall from the target's own body
            dir /= dist;
            try
            {
                // Mask -1 hits every layer, and trigger colliders are ignored.
                Il2CppArrayBase<RaycastHit> hits = Physics.RaycastAll(a, dir, dist, -1, QueryTriggerInteraction.Ignore);
                if (hits == null) return false;
                foreach (RaycastHit h in hits)
                {
                    Collider c = h.collider;
                    if (c == null) continue;
                    // Example: at 10 m, only hits between 0.4 and 9.6 m can count as a wall.
                    if (h.distance < 0.4f || h.distance > dist - 0.4f) continue;   // against a wall, in a wall, or the far body: not a shield
                    if (c.attachedRigidbody != null) continue;                     // a player or a loose object, not a wall
                    if (!SolidLayer(c.gameObject.layer)) continue;                 // not a solid layer
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static float ReachOf(RigRefs refs)
        {
            float h = 1.8f;
            // Any failure, or a height of 0.1 or less, keeps the 1.8 m default.
            try { Il2CppSLZ.VRMK.Avatar av = refs.RigManager != null ? refs.RigManager.avatar : null; if (av != null && av.height > 0.1f) h = av.height; } catch { }
            // The reach is 1.8 times the height, never below 3.5 m: the default height gives 3.24,
            // so 3.5 is used; a 2.5 m avatar gives 4.5.
            return Mathf.Max(3.5f, h * 1.8f);
        }

        // A grab message carries no distance: compare the sender's hand with the grabbed grip, allowing a generous reach
        // Returns the reason when it reads as a long-range grab (and anti-remote-grab is on), null when it is a normal hand touch or not checked
        private string BadGrab(byte sender, ReceivedMessage received, out bool onMe, out Handedness hand)
        {
            onMe = false;
            hand = Handedness.UNDEFINED;
            // Grabs sent by the local player are never judged.
            if (sender == PlayerIDManager.LocalSmallID) return null;
            PlayerRepGrabData gd = received.ReadData<PlayerRepGrabData>();
            if (gd == null) return null;
            hand = gd.Handedness;
            Grip grip = null;
            try { grip = gd.GetGrip(); } catch { }
            if (grip == null) return null;
            RigManager target = null;
            try { target = grip.GetComponentInParent<RigManager>(); } catch { }
            if (target == null) return null;
            RigManager me = Player.RigManager;   // BoneLib's cached ref
            // onMe is set before the anti-remote-grab switch is checked, so grabs on the local rig
            // are still tracked when the check is off.
            onMe = me != null && target == me;
            if (!antiRemoteGrab) return null;
            NetworkPlayer np;
            if (!(NetworkPlayerManager.TryGetPlayer(sender, out np) && np != null) || !np.HasRig) return null;
            RigRefs refs = np.RigRefs;
            // grabbing his own rig is always allowed
            if (refs.RigManager != null && target == refs.RigManager) return null;
            if (TrustedSmall(sender)) return null;
            // A grab on the local rig is still judged even if the target rig is unreliable, since
            // the local position comes from this machine.
            if (Unreliable(sender) || (!onMe && RigUnreliable(target))) return null;  // no reliable position to compare against (a grab on me is still judged)
            // Any handedness other than left uses the right hand.
            Hand h = hand == HandLeft ? refs.LeftHand : refs.RightHand;
            if (h == null) return null;
            Vector3 p = h.transform.position;
            float d = Vector3.Distance(p, grip.transform.position);
            try
            {
                Transform head = target.physicsRig != null ? target.physicsRig.m_head : null;
                // The smaller of the distances to the grip and to the target's head is used, so a
                // long grip on a big object near the head isn't flagged.
                if (head != null) d = Mathf.Min(d, Vector3.Distance(p, head.position));
            }
            catch { }
            // Only more than 20 m counts, far beyond a normal reach.
            if (d <= 20f) return null;
            return "Grabbed a player from " + d.ToString("0.0") + " m away";
        }

        private static bool GrabPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return true;
            Core c = Instance;
            if (c == null || !received.Sender.HasValue) return true;
            try
            {
                byte sender = received.Sender.Value;
                string reason = c.BadGrab(sender, received, out bool onMe, out Handedness hand);
                // A normal grab on the local rig is recorded for each hand so other code can tell
                // who is holding the local player.
                if (reason == null) { if (onMe) c.TrackGrabOnMe(sender, hand); return true; }
                c.grabsBlocked++;
                c.CombatWarn(sender, "remotegrab", onMe ? "grabbed you from far away (Black Hole / Drag): blocked" : "grabs players from far away: blocked",
                             reason, 2, 20f, 20f);
                // Returning false skips the original handler, so the far grab is never applied
                // here.
                return false;
            }
            catch { return true; }
        }

        private void TrackGrabOnMe(byte sender, Handedness hand)
        {
            // An earlier entry for the same sender and hand is replaced, which also refreshes its
            // start time.
            grabsOnMe.RemoveAll(g => g.Sender == sender && g.Hand == hand);   // one entry per hand per sender
            grabsOnMe.Add(new GrabOnMe { Sender = sender, Hand = hand, Since = Time.realtimeSinceStartup });
        }

        private static bool HoldsMe(Hand h)
        {
            try
            {
                // True only when the object held by the hand belongs to the local player's rig.
                GameObject go = h != null ? h.m_CurrentAttachedGO : null;
                if (go == null) return false;
                RigManager rm = go.GetComponentInParent<RigManager>();
                return rm != null && rm == Player.RigManager;
            }
            catch { return false; }
        }

        private UnityEngine.Rigidbody[] MyRigidbodies()
        {
            float now = Time.realtimeSinceStartup;
            // The cache is kept for 3 s; on failure it is null and the next call tries again after
            // that.
            if (myRbs == null || now - myRbsAt > 3f) // re-collected every few seconds in case the rig is rebuilt
            {
                myRbsAt = now;
                try
                {
                    PhysicsRig pr = Player.PhysicsRig;
                    myRbs = pr != null ? pr.GetComponentsInChildren<UnityEngine.Rigidbody>().ToArray() : null;
                }
                catch { myRbs = null; }
            }
            return myRbs;
        }

        private float MySpeed()
        {
            UnityEngine.Rigidbody[] rbs = MyRigidbodies();
            if (rbs == null || rbs.Length == 0) return 0f;
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (UnityEngine.Rigidbody r in rbs)
            {
                try { if (r != null) { sum += r.velocity; n++; } }
                catch { }
            }
            // This averages the velocity vectors and then takes the length, so parts moving in
            // opposite directions cancel out; an empty or unreadable rig gives 0.
            return n > 0 ? (sum / n).magnitude : 0f;
        }

        private void StopMyVelocity()
        {
            UnityEngine.Rigidbody[] rbs = MyRigidbodies();
            if (rbs == null) return;
            foreach (UnityEngine.Rigidbody r in rbs)
            {
                try
                {
                    // Both linear and angular velocity are zeroed on each body; a body that fails
                    // is skipped and the rest are still stopped.
                    if (r != null) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; }
                }
                catch { }
            }
        }
    }
}
