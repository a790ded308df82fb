/*
 * Runs checks against combat and network abuse by other players in a session: it sanity-checks
 * synced health, holds frozen players in place as host, scores silent aim and aimbot from sampled
 * barrel directions and recorded shots, and screens incoming gamemode, teleport and slow-motion
 * messages plus profile texts. Per-frame samplers (SampleAims, SampleAimLock) fill per-player
 * buffers that the hit handlers (CheckSilentAim, AimLockHit) read later, and RecordAimShot must
 * run when a shot is fired so AimLockHit has a shot to attach a hit to. State is shared through
 * dictionaries keyed by the byte small id, and the static message prefixes reach it through
 * Instance. Each prefix returns false only after reporting the sender, and true in every other
 * case, exceptions included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Metadata;
using LabFusion.Senders;
using MelonLoader;
using UnityEngine;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        // Sanity test on a synced max health: compares his max health per avatar vitality
        // with ours, so only a clearly inflated factor is reported.
        private float MaxHealthRatio(byte small, float maxHp)
        {
            // Returns 0 whenever no ratio can be formed; callers treat 0 as "no ratio" and only
            // show or judge a value above 0.
            try
            {
                // The local rig, health and avatar set the baseline of normal max health per point
                // of vitality.
                RigManager mine = BoneLib.Player.RigManager;
                if (mine == null || mine.health == null || mine.avatar == null) return 0f;
                float vit = mine.avatar.vitality;
                float max = mine.health.max_Health;
                // Guards the divisions below against a zero or near-zero vitality or max health.
                if (vit <= 0.01f || max <= 0.01f) return 0f;
                // While his max is at most twice ours the ratio is never computed, so it can only
                // come out above 0 when his max health already exceeds ours by more than two
                // times.
                if (maxHp <= max * 2f) return 0f; // cheap check first, avoids the rig lookup
                NetworkPlayer np;
                if (!NetworkPlayerManager.TryGetPlayer(small, out np) || np == null || !np.HasRig) return 0f;
                var hisAvatar = np.RigRefs.RigManager != null ? np.RigRefs.RigManager.avatar : null;
                if (hisAvatar == null || hisAvatar.vitality <= 0.01f) return 0f;
                // Max health per vitality, his over ours. Example: ours 100 / 1.0 = 100, his 600 /
                // 1.2 = 500, result 5.0, which HealthAnomaly reports because it exceeds 4.
                return (maxHp / hisAvatar.vitality) / (max / vit);
            }
            catch
            {
                return 0f;
            }
        }
        /// <summary>
        /// Runs one health check over every other player, logs each result, alerts on the suspects
        /// that are not trusted and reports the counts in a notification.
        /// </summary>
        private void ScanGodNow()
        {
            if (!NetworkInfo.HasServer)
            {
                Notify("Not in a server", 2f);
                return;
            }
            int hits = 0;
            int total = 0;
            // Iterates over a copied list, so changes to the player set during the scan do not
            // disturb the loop.
            foreach (PlayerID pid in PlayerIDManager.PlayerIDs.ToList<PlayerID>())
            {
                if (pid == null || pid.IsMe) continue;
                float h, m;
                // Players without synced health are skipped and are not counted in the total.
                if (!TryGetSyncedHealth(pid.SmallID, out h, out m)) { continue; }
                total++;
                string n = GetName(pid, pid.SmallID);
                float ratio = MaxHealthRatio(pid.SmallID, m);
                string why = HealthAnomaly(h, m, ratio);
                // The ratio part of the log line appears only when MaxHealthRatio produced a value
                // above 0.
                AddLog("Health scan " + n + ": " + h.ToString("0.##") + " / " + m.ToString("0.##") + (ratio > 0f ? " (max x" + ratio.ToString("0.0") + " vs normal)" : "") + (why != null ? " → " + why : " → OK"));
                // Trusted players still get a log line but are neither counted as hits nor alerted
                // on.
                if (why != null && !TrustedSmall(pid.SmallID))
                {
                    hits++;
                    RaiseAlert("healthhack", pid.SmallID, "Modified health: " + why, null, false);
                }
            }
            // Adds to a running total across scans instead of replacing it.
            godScanHits += hits;
            Notify("God mode scan: " + total + " player(s), " + hits + " suspect(s)", 3f);
        }

        /// <summary>
        /// Returns the first matching reason in this order, or null when the values look normal;
        /// NaN is tested first because every later comparison with NaN is false.
        /// </summary>
        private static string HealthAnomaly(float h, float m, float maxRatio)
        {
            if (float.IsNaN(h) || float.IsInfinity(h) || float.IsNaN(m) || float.IsInfinity(m)) return "NaN / infinite health";
            if (m < 0f) return "negative max health";
            // Either value above 100000 is flagged regardless of the ratio, and the message shows
            // the health in scientific notation.
            if (h > 1e5f || m > 1e5f) return "absurd health (" + h.ToString("0.##E+0") + ")";
            // Only ratios above 4 count; a 0 from MaxHealthRatio never triggers this.
            if (maxRatio > 4f) return "max health x" + maxRatio.ToString("0.0") + " for his avatar";
            // Health may exceed max by up to 50%. Example: max 100 gives a limit of 150.01, so 150
            // passes and 151 is flagged; a max of 0 skips this test.
            if (m > 0f && h > m * 1.5f + 0.01f) return "health " + h.ToString("0.#") + " > max " + m.ToString("0.#");
            return null;
        }

        // ---- Freeze (admin) ----
        private bool IsFrozen(byte small) { return frozen.ContainsKey(small); }

        /// <summary>
        /// Unfreezing works for anyone, while freezing needs host rights and a loaded rig for the
        /// target; the local player can never be frozen.
        /// </summary>
        private void SetFreeze(PlayerID pid, bool on)
        {
            if (pid == null || pid.IsMe) return;
            byte small = pid.SmallID;
            string name = GetName(pid, small);
            if (!on)
            {
                if (frozen.Remove(small))
                {
                    AddLog(name + " is no longer frozen");
                    Notify(name + " is no longer frozen", 2f);
                }
                // Marks the admin view dirty even when the player was not frozen.
                adminDirty = true;
                return;
            }

            // Only the host freezes players, and UpdateFreeze drops every freeze once we are not
            // host.
            if (!NetworkInfo.IsHost)
            {
                Notify("Freeze: only when you are host", 2f);
                return;
            }
            NetworkPlayer np;
            if (!(NetworkPlayerManager.TryGetPlayer(small, out np) && np != null && np.HasRig))
            {
                Notify(name + " not loaded yet", 2f);
                return;
            }
            // The anchor is his feet position at this moment; UpdateFreeze pulls him back to it.
            frozen[small] = new FreezeState { Pos = FeetOf(np.RigRefs.RigManager), Name = name };
            AddLog(name + " frozen (no movement, grabs, spawns or damage)");
            Notify(name + " is frozen", 2.5f);
            SecLog("FREEZE " + Who(pid, small));
            adminDirty = true;
        }

        // Unfreezing needs a second tap.
        private MenuItem FreezeItem(Func<PlayerID> who, byte small, string name)
        {
            // The confirm key is unique per small id, so a pending confirmation for one player
            // does not unfreeze another.
            string key = "unfreeze" + small;
            // The label has three states: Freeze, armed "TAP AGAIN" while the 3-second confirm
            // window is open, and a plain unfreeze prompt that needs two taps.
            return new MenuItem
            {
                Label = "Freeze",
                Kind = ItemKind.Action,
                HasTint = true,
                Tint = TBlock,
                ConfirmKey = key,
                GetText = () => !frozen.ContainsKey(small) ? "Freeze " + name : (confirmKey == key && Time.time < confirmUntil ? "TAP AGAIN: Unfreeze " + name : "Unfreeze " + name + " (2x)"),
                Click = () =>
                {
                    // The player is resolved again at click time, so a player who left gets a
                    // notice instead of a freeze.
                    PlayerID p = who();
                    if (p == null) { Notify(name + " already left", 2f); return; }
                    // The first tap freezes at once; an unfreeze needs a second tap on the same
                    // key within 3 seconds, and any other tap only arms the confirmation.
                    if (!frozen.ContainsKey(small)) { confirmKey = null; SetFreeze(p, true); }
                    else if (confirmKey == key && Time.time < confirmUntil) { confirmKey = null; SetFreeze(p, false); }
                    else { confirmKey = key; confirmUntil = Time.time + 3f; Notify("Press again to unfreeze " + name, 2f); }
                    // Also set after the confirm-only tap, so the label text refreshes to its
                    // armed state.
                    adminDirty = true;
                }
            };
        }

        /// <summary>
        /// Also drives vanish and lobby info each call, before the early returns, so those run even
        /// with nobody frozen.
        /// </summary>
        private void UpdateFreeze()
        {
            UpdateVanish();
            try { UpdateLobbyFgInfo(); } catch { }
            if (frozen.Count == 0) return;
            // Freezes are held only while we are host; losing host clears all of them.
            if (!NetworkInfo.IsHost) { frozen.Clear(); return; }
            float now = Time.realtimeSinceStartup;
            // Works on a copy because entries are removed inside the loop.
            foreach (var kv in frozen.ToList<KeyValuePair<byte, FreezeState>>())
            {
                // A player who left is unfrozen; one whose rig has not loaded is kept and checked
                // again later.
                if (PlayerIDManager.GetPlayerID(kv.Key) == null) { frozen.Remove(kv.Key); continue; }
                NetworkPlayer np;
                if (!(NetworkPlayerManager.TryGetPlayer(kv.Key, out np) && np != null && np.HasRig)) { continue; }
                Vector3 cur = FeetOf(np.RigRefs.RigManager);
                // He is teleported back only after drifting 1 m or more from the anchor, and at
                // most once every 0.4 seconds per player.
                if (Vector3.Distance(cur, kv.Value.Pos) < 1f || now - kv.Value.LastTp < 0.4f) { continue; }
                kv.Value.LastTp = now;
                // The flag marks the teleport as our own so TeleportPostfix does not move the
                // anchor, and finally resets it even if the send throws.
                _freezeTp = true;
                // The target is raised 0.1 m above the anchor.
                try { PlayerSender.SendPlayerTeleport(kv.Key, kv.Value.Pos + Vector3.up * 0.1f); }
                catch { }
                finally { _freezeTp = false; }
            }
        }

        // For frozen players we also fix the new spot: when their TP goes through on our side we update it.
        private static void TeleportPostfix(byte target, Vector3 position)
        {
            // Our own freeze teleport is ignored here; any other teleport of a frozen player moves
            // his anchor, so UpdateFreeze does not pull him back afterwards.
            if (_freezeTp) return;
            Core ins = Instance;
            FreezeState fs;
            if (ins == null || !ins.frozen.TryGetValue(target, out fs)) return;
            fs.Pos = position;
            // Setting LastTp also delays the next corrective teleport by 0.4 seconds.
            fs.LastTp = Time.realtimeSinceStartup;
            ins.AddLog(fs.Name + ": freeze spot moved");
        }

        // Samples the muzzle forward of every known gun while it's being fired (only the last 2 s).
        private void SampleAims()
        {
            // Runs only with the silent-aim check enabled and at least one tracked gun.
            if (!antiSilentAim || gunTracks.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            foreach (GunTrack t in gunTracks.Values)
            {
                // Samples are kept only within 2 seconds of the gun's last shot; a lost gun or a
                // gun that stopped firing has its list emptied.
                if (t.Gun == null || now - t.LastShot > 2f)
                {
                    if (t.Aim.Count > 0) t.Aim.Clear();
                    continue;
                }
                // Any failure reading the fire point clears the gun reference, so the next pass
                // empties its samples.
                try
                {
                    Transform fp = t.Gun.firePointTransform;
                    if (fp == null) continue;
                    t.Aim.Add(new KeyValuePair<float, Vector3>(now, fp.forward));
                    // The oldest sample is dropped once the list holds more than 30 entries.
                    if (t.Aim.Count > 30) t.Aim.RemoveAt(0);
                }
                catch { t.Gun = null; }
            }
        }

        // A hit arrived against a player: if his shot's bullet did not come out of his gun's barrel,
        // he was aiming elsewhere (silent aim). Conservative: only while firing, only with the
        // matching gun in his hand and with a usable reference direction.
        private void CheckSilentAim(byte attacker, NetworkPlayer np, Vector3 hit, Vector3 bulletDir, Vector3 victimHead)
        {
            // Trusted attackers are never judged.
            if (!antiSilentAim || TrustedSmall(attacker)) return;
            GameObject l = HeldGO(np.RigRefs.LeftHand), r = HeldGO(np.RigRefs.RightHand);
            bool lg = IsGunGO(l), rg = IsGunGO(r);
            // If either hand holds something that is not a gun, the hit is not judged at all.
            if ((l != null && !lg) || (r != null && !rg)) return; // unknown objects in his hands: don't estimate
            // Empty hands on our side count as desync; the debug note is rate-limited to once per
            // 10 seconds per attacker.
            if (!lg && !rg)
            {
                if (netDebug && NetAllow("aimskip" + attacker, 10f)) NetLog("AIM " + NetWho(attacker) + ": not judged (his gun isn't in his hands here, desync)");
                return;
            }
            // The gun of his last shot must be in one of his hands, otherwise the hit is not judged.
            try
            {
                // When the gun of his last shot is known and neither held gun is that gun, the hit
                // is skipped; if this lookup throws, the check goes on.
                LastShotInfo lastShot;
                if (lastShotBy.TryGetValue(attacker, out lastShot) && lastShot.Gun != null)
                {
                    Gun leftGun = lg ? l.GetComponentInParent<Gun>() : null, rightGun = rg ? r.GetComponentInParent<Gun>() : null;
                    if (leftGun != lastShot.Gun && rightGun != lastShot.Gun) return;
                }
            }
            catch { }
            List<RecentShot> rs;
            // Without any recorded shots from this attacker there is nothing to compare against.
            if (!recentShots.TryGetValue(attacker, out rs) || rs.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            // A missing hit point or one more than 3 m from the victim's head is replaced by the
            // head.
            if (hit == Vector3.zero || Vector3.Distance(hit, victimHead) > 3f) hit = victimHead;
            // Two references: the hit point and the head; the smallest deviation counts.
            bool dirOk = bulletDir.sqrMagnitude > 0.25f;
            RecentShot best = null;
            float bestOff = 999f;
            foreach (RecentShot s in rs)
            {
                // Only shots from the last 0.6 seconds with a usable barrel direction are
                // candidates.
                if (now - s.Time > 0.6f || s.Forward.sqrMagnitude < 0.5f) continue;
                Vector3[] refs = { hit, victimHead };
                for (int k = 0; k < refs.Length; k++)
                {
                    Vector3 toT = refs[k] - s.Muzzle;
                    if (toT.sqrMagnitude < 0.01f) continue;
                    float off = Vector3.Angle(s.Forward, toT);
                    // The bullet direction can lower the deviation, but only down to half of it.
                    // Example: 20° to the target and 2° to the bullet gives min(20, max(10, 2)) =
                    // 10°.
                    if (dirOk) off = Mathf.Min(off, Mathf.Max(off * 0.5f, Vector3.Angle(s.Forward, bulletDir)));
                    // The smallest deviation over all candidate shots and both references wins,
                    // with its shot kept as best.
                    if (off < bestOff) { bestOff = off; best = s; }
                }
            }
            if (best == null) return;
            float dist = Vector3.Distance(best.Muzzle, hit);
            // Hits closer than 4 m to the muzzle are never judged.
            if (dist < 4f) return; // too close: ballistic noise is bigger than the angle
            // Tolerance grows with spread and turn speed and is capped at 25°. Example: spread 4°
            // and turn 100°/s give 5 + 6 + 6 = 17°.
            float tol = Mathf.Min(25f, 5f + best.Spread * 1.5f + best.TurnSpeed * 0.06f);
            // A shot is suspicious only above the tolerance and also above 6° under 25 m, or 8° at
            // longer range.
            bool sus = bestOff > tol && bestOff > (dist < 25f ? 6f : 8f);

            List<AimEval> evs;
            if (!aimEvals.TryGetValue(attacker, out evs)) { evs = new List<AimEval>(); aimEvals[attacker] = evs; }
            evs.Add(new AimEval { Time = now, Sus = sus, Angle = bestOff });
            // Only the last 30 seconds of evaluations are kept.
            evs.RemoveAll(x => now - x.Time > 30f);
            if (netDebug) NetLog("AIM " + NetWho(attacker) + ": bullet " + bestOff.ToString("0.0") + "° off his barrel (tolerance " + tol.ToString("0") + "°, spread " + best.Spread.ToString("0") + "°, turn " + best.TurnSpeed.ToString("0") + "°/s, " + dist.ToString("0") + " m)" + (sus ? " SUS" : ""));
            int susn = evs.Count(x => x.Sus);
            // An alert needs at least silentShots suspicious hits that are also at least 60% of
            // the window. Example: with silentShots 3, 3 of 5 passes, since 3 ≥ 3 and 3 ≥ 3.0.
            if (susn >= Mathf.RoundToInt(silentShots) && susn >= evs.Count * 0.6f)
            {
                float bad = evs.Where(x => x.Sus).Average(x => x.Angle);
                aimAlerts++;
                CombatWarn(attacker, "silentaim", "likely silent aim (" + susn + " of " + evs.Count + " shots, bullets ~" + bad.ToString("0") + "° off his barrel)",
                    "Silent aim: " + susn + "/" + evs.Count + " hits ~" + bad.ToString("0") + "° away from his gun", 1, 30f, 60f);
                DisarmPlayer(attacker, "silent aim");
                // Clearing means a later alert needs fresh evidence.
                evs.Clear();
            }
        }

        // ---------- Anti aimbot / anti silentaim (combat) ----------
        private static Transform HeadOf(RigManager rm)
        {
            // Returns null when the rig, physics rig or head is missing, or when reading them
            // throws.
            try { return rm != null && rm.physicsRig != null ? rm.physicsRig.m_head : null; } catch { return null; }
        }

        private static Transform PelvisOf(RigManager rm)
        {
            // Same null rules as HeadOf, for the pelvis.
            try { return rm != null && rm.physicsRig != null ? rm.physicsRig.m_pelvis : null; } catch { return null; }
        }

        // Tracks how fast each rig moves and where his held gun's barrel points (last 0.5 s),
        // for the aimbot check.
        private void SampleAimLock()
        {
            // Samples are taken only with the aimbot check enabled and while in a server.
            if (!detectAimLock || !NetworkInfo.HasServer) return;
            float now = Time.realtimeSinceStartup;
            foreach (PlayerID pid in PlayerIDManager.PlayerIDs.ToList<PlayerID>())
            {
                if (pid == null || pid.IsMe) continue;
                byte small = pid.SmallID;
                try
                {
                    // An unreliable player's pelvis anchor and barrel samples are dropped, so his
                    // speed and snaps restart cleanly.
                    if (Unreliable(small))
                    {
                        pelvisLast.Remove(small);
                        List<KeyValuePair<float, Vector3>> held;
                        if (holdAim.TryGetValue(small, out held)) held.Clear();
                        continue;
                    }
                    NetworkPlayer np;
                    if (!(NetworkPlayerManager.TryGetPlayer(small, out np) && np != null && np.HasRig)) { continue; }
                    Transform pel = PelvisOf(np.RigRefs.RigManager);
                    if (pel != null)
                    {
                        Vector3 p = pel.position;
                        KeyValuePair<float, Vector3> prev;
                        // Speed needs a previous sample more than 1 ms older; the very first
                        // sample only stores the position.
                        if (pelvisLast.TryGetValue(small, out prev) && now - prev.Key > 0.001f)
                        {
                            float inst = Vector3.Distance(p, prev.Value) / (now - prev.Key);
                            float old;
                            pelvisSpeed.TryGetValue(small, out old);
                            // Instant speed is capped at 50 m/s and smoothed with weight 0.2.
                            // Example: old 0, instant 10 gives 2 m/s.
                            pelvisSpeed[small] = Mathf.Lerp(old, Mathf.Min(inst, 50f), 0.2f);
                        }
                        pelvisLast[small] = new KeyValuePair<float, Vector3>(now, p);
                    }
                    GameObject heldGo;
                    Gun g = HeldGun(np, out heldGo);
                    Transform fp = g != null ? g.firePointTransform : null;
                    List<KeyValuePair<float, Vector3>> q;
                    // The sample list is created on first use and kept per player.
                    if (!holdAim.TryGetValue(small, out q)) { q = new List<KeyValuePair<float, Vector3>>(); holdAim[small] = q; }
                    // Without a held gun with a fire point his barrel history is emptied.
                    if (fp == null) { if (q.Count > 0) q.Clear(); continue; }
                    q.Add(new KeyValuePair<float, Vector3>(now, fp.forward));
                    // Keeps only the last 0.5 seconds, which SnapBefore reads.
                    q.RemoveAll(x => now - x.Key > 0.5f);
                }
                catch { }
            }
        }

        // A snap: the barrel turned faster than 300 °/s shortly before the shot (0.05-0.35 s)
        // and had nearly stopped right before it.
        private bool SnapBefore(byte shooter, float now, out float peak)
        {
            peak = 0f;
            List<KeyValuePair<float, Vector3>> q;
            // Needs at least 4 barrel samples.
            if (!holdAim.TryGetValue(shooter, out q) || q.Count < 4) return false;
            float maxBefore = 0f;
            for (int i = 1; i < q.Count; i++)
            {
                float dt = q[i].Key - q[i - 1].Key;
                // Pairs closer than 0.5 ms apart are skipped so a tiny time step cannot blow up
                // the rate.
                if (dt <= 0.0005f) continue;
                // Angular speed of the barrel in degrees per second between two samples.
                float w = Vector3.Angle(q[i - 1].Value, q[i].Value) / dt;
                float age = now - q[i].Key;
                // The turn is sampled 0.05 to 0.35 seconds before the shot; turns in the last 0.05
                // seconds count as the settle phase.
                if (age >= 0.05f && age <= 0.35f) peak = Mathf.Max(peak, w);
                else if (age < 0.05f) maxBefore = Mathf.Max(maxBefore, w);
            }
            // Example: a peak of 400°/s is a snap only if the last 0.05 seconds stayed under
            // 120°/s.
            return peak > 300f && maxBefore < peak * 0.3f;
        }

        private static Vector3 ChestOf(RigManager rm)
        {
            Transform pel = PelvisOf(rm);
            // Returns Vector3.zero when the pelvis is missing.
            return pel != null ? pel.position + Vector3.up * 0.35f : Vector3.zero;
        }

        // Records a shot for the aimbot check with the player it was aimed at
        // (us, or anyone when we're the host).
        private void RecordAimShot(byte shooter, Vector3 muzzle, Vector3 fwd)
        {
            // Shots with a barrel direction of length below about 0.7 are not recorded.
            if (!detectAimLock || fwd.sqrMagnitude < 0.5f) return;
            float now = Time.realtimeSinceStartup;
            // The target is the player closest to his barrel line, within 4°.
            byte target = 255;
            float bestA = 4f;
            float dist = 0f;
            // Updates the captured best angle, target and distance for each candidate rig.
            Action<byte, RigManager> consider = (id, rm) =>
            {
                try
                {
                    // Height: he was aiming at the chest (safer shot), not at our ankles.
                    Vector3 head = rm.physicsRig != null && rm.physicsRig.m_head != null ? rm.physicsRig.m_head.position : HeadOf(rm) != null ? HeadOf(rm).position : ChestOf(rm);
                    Vector3 chest = ChestOf(rm);
                    // Three aim heights are tried: head level, chest level, and the head offset
                    // raised by three quarters of HeadBaseHeight.
                    float[] offs = { head.y - muzzle.y, chest.y - muzzle.y, HeadBaseHeight + (head.y - muzzle.y) - HeadBaseHeight * .25f };
                    for (int k = 0; k < offs.Length; k++)
                    {
                        // Each candidate point keeps the head's horizontal position and changes
                        // only its height.
                        Vector3 p = new Vector3(head.x, muzzle.y + offs[k], head.z);
                        Vector3 to = p - muzzle;
                        float d = to.magnitude;
                        // Candidates closer than CloseRange are ignored.
                        if (d < CloseRange) continue;
                        float a = Vector3.Angle(fwd, to);
                        if (a < bestA) { bestA = a; target = id; dist = d; }
                    }
                }
                catch { }
            };
            try
            {
                // We are always a candidate target; only the host also considers other players,
                // never the shooter himself.
                consider(LabFusion.Player.PlayerIDManager.LocalSmallID, BoneLib.Player.RigManager);
                if (NetworkInfo.IsHost)
                    foreach (PlayerID pid in PlayerIDManager.PlayerIDs.ToList<PlayerID>())
                    {
                        if (pid == null || pid.IsMe || pid.SmallID == shooter) continue;
                        NetworkPlayer np;
                        if (!(NetworkPlayerManager.TryGetPlayer(pid.SmallID, out np) && np != null && np.HasRig)) continue;
                        consider(pid.SmallID, np.RigRefs.RigManager);
                    }
            }
            catch { }
            // A shot aimed at nobody is not recorded.
            if (target == 255) return;
            List<AimShot> q;
            if (!aimShots.TryGetValue(shooter, out q)) { q = new List<AimShot>(); aimShots[shooter] = q; }
            float peak;
            // The snap is judged at fire time, from the barrel history before the shot.
            bool snap = SnapBefore(shooter, now, out peak);
            q.Add(new AimShot { Time = now, Target = target, Dist = dist, Snap = snap, Peak = peak });
            // Shots are kept for 1.6 seconds, longer than the 0.6-second hit window, so unhit
            // shots remain to count as misses.
            q.RemoveAll(x => now - x.Time > 0.6f + 1f);
        }

        // A hit arrived on a rig: attach it to the shot that was fired before it. Only makes
        // sense where we run the shot and the gun in our hand (host: any shot; non-host: his
        // hits on us, with our own shot list).
        private void AimLockHit(byte shooter, byte victimId, bool head)
        {
            List<AimShot> q;
            // Trusted shooters, a disabled check or a shooter with no recorded shots are not
            // judged.
            if (!(detectAimLock && !TrustedSmall(shooter)) || !aimShots.TryGetValue(shooter, out q)) return;
            float now = Time.realtimeSinceStartup;
            AimShot match = null;
            // Attaches the hit to the newest unhit shot at this victim from the last 0.6 seconds.
            for (int i = q.Count - 1; i >= 0; i--)
                if (!q[i].Hit && q[i].Target == victimId && now - q[i].Time <= 0.6f) { match = q[i]; break; }
            // A hit with no matching shot is not judged.
            if (match == null) return;
            // Our speed comes from MySpeed; another victim's speed is his smoothed pelvis speed, 0
            // if unknown.
            float spd = victimId == LabFusion.Player.PlayerIDManager.LocalSmallID ? MySpeed() : (pelvisSpeed.TryGetValue(victimId, out float s) ? s : 0f);
            match.Hit = true;
            match.Head = head;
            // A victim counts as moving above 1.5 m/s.
            match.Moving = spd > 1.5f;
            if (netDebug) NetLog("AIMLOCK " + NetWho(shooter) + ": hits " + (head ? "HEAD" : "body") + " at " + match.Dist.ToString("0") + " m, target " + spd.ToString("0.0") + " m/s, snap " + (match.Snap ? "YES (" + match.Peak.ToString("0") + "°/s)" : "no"));

            // Judged shots: hits, and shots old enough to count as misses.
            List<AimShot> win = q.Where(x => (NetworkInfo.IsHost || x.Target == LabFusion.Player.PlayerIDManager.LocalSmallID)
                && (x.Hit || now - x.Time > 0.6f)).ToList();
            // Hits within the judged shots; the rest of the window are misses.
            List<AimShot> eval = win.Where(x => x.Hit).ToList();
            // Flagged hits are at least aimDistance away on a moving target.
            List<AimShot> flagged = eval.Where(x => x.Dist >= aimDistance && x.Moving).ToList();
            // Requires at least aimHeadshots flagged hits; the empty-window test also protects the
            // rate division.
            if (flagged.Count < Mathf.RoundToInt(aimHeadshots) || win.Count == 0) return;

            bool headish = flagged.All(x => x.Head);
            float rate = (float)eval.Count / win.Count;
            int withSnap = flagged.Count(x => x.Snap);
            // Alerts only if every flagged hit is a headshot, the hit rate is at least 95% and at
            // least half the flagged hits had a snap. Example: 19 hits of 20 shots passes; 5
            // flagged with 3 snaps passes, since 3 ≥ 2.5.
            if (!(headish && !(rate < 0.95f) && withSnap >= flagged.Count * 0.5f)) return;
            aimLockAlerts++;
            string extra = flagged.Count.ToString() + " long-range headshots (~" + flagged.Average(x => x.Dist).ToString("0") + " m) on a moving target, "
                + (win.Count - eval.Count).ToString() + " miss, " + withSnap.ToString() + " snaps";
            CombatWarn(shooter, "aimlock", "aimbot (" + extra + ")",
                "Aimbot: " + flagged.Count.ToString() + " moving long-range headshots, " + (win.Count - eval.Count).ToString() + " miss, " + withSnap.ToString() + " snaps",
                1, 60f, 30f);
            DisarmPlayer(shooter, "aimbot");
            // Shots are cleared so the next alert needs new evidence.
            q.Clear();
        }

        // --- Anti: gamemode event trigger spoofing ---
        // Gamemode events from anyone but the host are checked against the running gamemode.
        private string BadTrigger(byte sender, ReceivedMessage received)
        {
            // Our own events and a disabled check pass; null means allowed.
            if (!antiGamemodeTriggers || sender == LabFusion.Player.PlayerIDManager.LocalSmallID) return null;
            PlayerID pid = LabFusion.Player.PlayerIDManager.GetPlayerID(sender);
            // Events from the host are never checked.
            if (pid != null && pid.IsHost) return null;
            // If it doesn't read as an event, it isn't blocked here.
            GamemodeTriggerResponseData d = received.ReadData<GamemodeTriggerResponseData>();
            // Unreadable data is not blocked here.
            if (d == null) return null;
            // Caps on field lengths: 128 for the trigger name, 2048 for its value, 256 for the
            // barcode.
            if ((d.TriggerName?.Length ?? 0) > 128 || (d.TriggerValue?.Length ?? 0) > 2048 || (d.GamemodeBarcode?.Length ?? 0) > 256) return "Huge gamemode event (crash attempt)";
            string running;
            // If the active gamemode cannot be read, the event is allowed.
            try { running = LabFusion.SDK.Gamemodes.GamemodeManager.ActiveGamemode?.Barcode; }
            catch { return null; }
            if (string.IsNullOrEmpty(running)) return "Fake gamemode event (no gamemode running)";
            if (d.GamemodeBarcode != running) return "Fake gamemode event (wrong gamemode)";

            // Valid events are still rate-limited per sender.
            float now = Time.realtimeSinceStartup;
            List<float> ts;
            if (!triggerTimes.TryGetValue(sender, out ts)) { ts = new List<float>(); triggerTimes[sender] = ts; }
            ts.Add(now);
            ts.RemoveAll(x => now - x > 5f);
            // More than 15 events inside 5 seconds is spam, so the 16th and later are refused.
            return ts.Count > 15 ? "Gamemode event spam (" + ts.Count + " in 5 s)" : null;
        }

        private void OnBadTrigger(byte sender, string why)
        {
            // Every blocked event is counted and passed to CrashHit, but NetCheat runs only when
            // Strike with limit 3 and 10 seconds returns true.
            triggersBlocked++;
            CrashHit(sender, "fake gamemode events");
            if (Strike(triggerStrikes, sender, 3, 10f))
                NetCheat(sender, "gamemode", "sends fake gamemode events: blocked", "sends fake gamemode events: blocked", why);
        }

        private static bool TriggerPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return true;
            Core ins = Instance;
            // The host skips this check, and so do messages without a sender.
            if (ins == null || NetworkInfo.IsHost || !received.Sender.HasValue) return true;
            try
            {
                string why = ins.BadTrigger(received.Sender.Value, received);
                if (why == null) return true;
                ins.OnBadTrigger(received.Sender.Value, why);
                return false;
            }
            catch { return true; }
        }

        // --- Anti: fake teleport (only the host can TP players) ---
        private static bool TeleportMsgPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return true;
            Core ins = Instance;
            // A disabled check, a host or a message without a sender lets the teleport through.
            if (ins == null || !ins.antiFakeTp || NetworkInfo.IsHost || !received.Sender.HasValue) return true;
            try
            {
                byte sender = received.Sender.Value;
                PlayerID pid = LabFusion.Player.PlayerIDManager.GetPlayerID(sender);
                // Any teleport from a sender who is neither us nor the host is blocked, whatever
                // it contains.
                if (sender == LabFusion.Player.PlayerIDManager.LocalSmallID || (pid != null && pid.IsHost)) return true;
                ins.OnFakeTeleport(sender);
                return false;
            }
            catch { return true; }
        }

        private void OnFakeTeleport(byte sender)
        {
            tpBlocked++;
            // Every fake teleport is counted and passed to CrashHit before the strike test.
            CrashHit(sender, "fake teleport");
            // Only count it if they keep doing it.
            if (Strike(fakeTpStrikes, sender, 2, 20f))
                NetCheat(sender, "faketp", "sent fake teleports (only the host can TP players): blocked",
                    "tried to teleport players (fake TP): blocked", "Fake teleport (only the host can teleport players)");
        }

        /// <summary>
        /// Returns true while a sender has 4 or more teleports in the last 20 seconds; a refused
        /// attempt is not recorded, so it does not extend the window.
        /// </summary>
        private bool TeleportSpam(byte sender)
        {
            float now = Time.realtimeSinceStartup;
            List<float> ts;
            if (!tpTimes.TryGetValue(sender, out ts)) { ts = new List<float>(); tpTimes[sender] = ts; }
            ts.RemoveAll(x => now - x > 20f);
            // Example: sends at 0, 2, 4 and 6 s fill the window, so one at 10 s is spam and one at
            // 21 s is allowed.
            if (ts.Count >= 4) return true;
            ts.Add(now);
            return false;
        }

        // --- Anti: slow-motion abuse ---
        private static bool SlowMoPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return true;
            Core ins = Instance;
            // Unlike the trigger and teleport checks, this one also runs when we are host.
            if (ins == null || !ins.antiSlowMo || !received.Sender.HasValue) return true;
            try
            {
                if (SlowMoAllowed(received.Sender.Value)) return true;
                ins.OnBadSlowMo(received.Sender.Value);
                return false;
            }
            catch { return true; }
        }

        // --- Anti: links, huge text and spam in profiles and group chats ---
        private static bool HasLink(string s)
        {
            // Null or empty text never counts as a link; tags are removed before matching.
            return !string.IsNullOrEmpty(s) && LinkRegex.IsMatch(CleanTags(s));
        }

        private string BadMetadata(string key, string value)
        {
            // The length limit applies to every key; links are only judged for two of them.
            if (value != null && value.Length > MaxMetadataChars) return "huge text (" + value.Length + " chars)";
            string nk = null, dk = null;
            // The nickname and description keys are read from the local player's metadata; if this
            // throws they stay null.
            try { nk = LabFusion.Player.LocalPlayer.Metadata.Nickname.Key; dk = LabFusion.Player.LocalPlayer.Metadata.Description.Key; } catch { }
            // Links are only refused in the nickname and the description.
            if ((key == nk || key == dk) && HasLink(value)) return "advertising link";
            return null;
        }

        private void CheckPlayerTexts()
        {
            // Profiles are cleaned only by the host with the link check enabled.
            if (!antiLinks || !NetworkInfo.IsHost) return;
            foreach (PlayerID pid in PlayerIDManager.PlayerIDs.ToList<PlayerID>())
            {
                try
                {
                    if (pid == null || pid.IsMe) continue;
                    MetadataVariable[] vars = { pid.Metadata.Nickname, pid.Metadata.Description };
                    foreach (MetadataVariable v in vars)
                    {
                        string val = v.GetValueOrEmpty();
                        // Text passes when it has no link and fits within MaxMetadataChars.
                        if (!HasLink(val) && val.Length <= MaxMetadataChars) continue;
                        // The nickname and the description are each cleared on their own, each
                        // with its own log line and alert.
                        v.SetValue("");
                        string n = GetName(pid, pid.SmallID);
                        AddLog(n + ": link / huge text removed from his profile");
                        RaiseAlert("advert", pid.SmallID, "Link or huge text in profile (removed)", null, false);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Shows at most one notice per key every 4 seconds; a suppressed call does not restart
        /// that wait.
        /// </summary>
        private void SecNotify(string key, string msg)
        {
            float now = Time.realtimeSinceStartup;
            float prev;
            if (lastSecNotify.TryGetValue(key, out prev) && now - prev < 4f) return;
            lastSecNotify[key] = now;
            Notify(msg, 3.5f);
        }
    }
}
