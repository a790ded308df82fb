/*
 * Judges incoming player damage and remote player state for cheating. IsCheatDamage runs a hit
 * through ordered checks: value sanity, hit rate, forged or shotless bullets, held guns, walls and
 * empty-hand reach. It returns true with a reason and sets _dmgCertain when one hit is proof
 * enough. OnCheatDamage reads and clears that flag to decide whether one strike or two within 15 s
 * raise an alert and call DisarmPlayer. RecordDamage and OnPlayerAction feed the per-player
 * GodTrack that UpdateGodChecks polls for health anomalies, instant health resets and hits that
 * never lower health. The pose prefixes drop rig or object poses holding NaN, infinite or
 * oversized numbers and report the sender.
 */
using MelonLoader;
using UnityEngine;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Senders;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        // =============================================================
        // Anti-cheat: cheat / forged damage
        // =============================================================
        bool IsCheatDamage(byte attacker, PlayerRepDamageData data, Vector3 victim, byte victimId, out string reason)
        {
            // reason stays null on every path that returns false, and is set on every path that
            // returns true.
            reason = null;
            PlayerID id = PlayerIDManager.GetPlayerID(attacker);
            string plat = FusionCompat.Plat(id);
            // Attackers whose platform id is in damageAllow or trusted skip every check below, but
            // only when FusionCompat.Has accepts that id.
            if (FusionCompat.Has(plat) && (damageAllow.ContainsKey(plat) || trusted.ContainsKey(plat)))
            {
                // The debug line goes through NetAllow under a per-attacker key with a 5 s value,
                // so repeated skipped hits do not flood the log.
                if (netDebug && NetAllow("hitskip" + attacker, 5f))
                    NetLog("HIT " + NetWho(attacker) + " → " + (victimId == PlayerIDManager.LocalSmallID ? "YOU" : NetWho(victimId)) + " : not checked (" + (trusted.ContainsKey(plat) ? "TRUSTED" : "FALSE ALARM list: Anti-Cheat > Damage Checks > Reset") + ")");
                return false;
            }

            // These defaults stand when data, its Attack or the inner attack is missing or reading
            // throws: dmg 0, zero vectors and bullet false. Then only the sanity, rate and
            // empty-hand paths below can still fire.
            float dmg = 0f;
            Vector3 origin = Vector3.zero;
            Vector3 dir = Vector3.zero;
            Vector3 normal = Vector3.zero;
            bool bullet = false;
            bool head = false;
            bool hasAttack = false;
            string atkType = "?";
            // Read in its own try so a failing Part read does not lose the attack fields read
            // below.
            try { head = data != null && data.Part == PlayerDamageReceiver.BodyPart.Head; } catch { }
            try
            {
                Il2CppSLZ.Marrow.Combat.Attack atk = data != null && data.Attack != null ? data.Attack.Attack : null;
                if (atk != null)
                {
                    hasAttack = true;
                    dmg = atk.damage;
                    origin = atk.origin;
                    dir = atk.direction;
                    normal = atk.normal;
                    // Only Piercing counts as a bullet; every bullet-only check below keys on this
                    // flag.
                    bullet = atk.attackType == AttackType.Piercing;
                    atkType = atk.attackType.ToString();
                }
            }
            catch { }

            // The explicit NaN test is needed because NaN fails the dmg < 0 comparison and would
            // slip through.
            if (float.IsNaN(dmg) || float.IsInfinity(dmg) || dmg < 0f)
            {
                reason = "Invalid damage value (" + dmg + ")";
                _dmgCertain = true;
                return true;
            }

            float max = MaxHealthOf(victimId);
            // Skipped when max health is unknown (0.01 or less). With a max of 100, any single hit
            // above 5000 is flagged as certain.
            if (max > 0.01f && dmg > 50f * max)
            {
                reason = "Insane one-hit damage (" + dmg.ToString("0") + " vs " + max.ToString("0.#") + " HP)";
                _dmgCertain = true;
                return true;
            }

            // a real bullet always has a direction and a hit normal
            if (hasAttack && bullet && antiNoShotDamage && dmg > 0f && dir.sqrMagnitude == 0f && normal.sqrMagnitude == 0f)
            {
                // With 80 damage on a 100 HP victim, share reads ", 80% of his health"; it is
                // empty when max is unknown.
                string share = max > 0.01f ? ", " + Mathf.RoundToInt(100f * dmg / max) + "% of his health" : "";
                reason = "Forged bullet damage, never fired (nyro kill / kill loop" + share + ")";
                if (netDebug) NetLog("HIT " + NetWho(attacker) + " → " + (victimId == PlayerIDManager.LocalSmallID ? "YOU" : NetWho(victimId)) + " : FORGED (dir 0, normal 0, origin " + origin.x.ToString("0.0") + "/" + origin.y.ToString("0.0") + "/" + origin.z.ToString("0.0") + ", dmg " + dmg.ToString("0.#") + ")");
                _dmgCertain = true;
                combatBlocked++;
                return true;
            }

            // Sliding one-second window per attacker: the current time is queued first, then
            // entries older than 1 s are dropped. The 61st hit inside any second is flagged. The
            // hit is queued even if a later check rejects it.
            float now = Time.realtimeSinceStartup;
            Queue<float> rate;
            if (!dmgRate.TryGetValue(attacker, out rate)) { rate = new Queue<float>(); dmgRate[attacker] = rate; }
            rate.Enqueue(now);
            while (rate.Count > 0 && now - rate.Peek() > 1f) rate.Dequeue();
            if (rate.Count > 60)
            {
                reason = "Damage spam (" + rate.Count + " hits / s)";
                _dmgCertain = true;
                return true;
            }

            // A hit is stale when the attacker is Unreliable, or when a remote victim is.
            // Unreliable is not asked about the local player.
            bool stale = Unreliable(attacker) || (victimId != PlayerIDManager.LocalSmallID && Unreliable(victimId));
            if (netDebug) LogHit(attacker, victimId, data, dmg, atkType, origin, victim, stale);

            float fakeAt;
            float heldAt;
            // Runs only when shotWatchPatched is set. It needs a fake shot from this attacker
            // under 1.5 s old and no real shot for over 2 s, and is treated as certain.
            if (bullet && antiNoShotDamage && shotWatchPatched && lastFakeShot.TryGetValue(attacker, out fakeAt) && now - fakeAt < 1.5f && RealShotAge(attacker, now) > 2f)
            {
                reason = "Bullet from a gun that doesn't exist (invisible / local gun)";
                _dmgCertain = true;
                combatBlocked++;
                return true;
            }
            // For stale hits this is the only check left. It needs no real shot for 3 s and no
            // held object within HoldGrace. It is not marked certain, so OnCheatDamage needs a
            // second strike.
            if (stale && bullet && antiNoShotDamage && shotWatchPatched && RealShotAge(attacker, now) > 3f && (!lastHeld.TryGetValue(attacker, out heldAt) || now - heldAt >= HoldGrace))
            {
                reason = "Bullet without any shot (invisible gun, far away)";
                combatBlocked++;
                return true;
            }
            // culled players: their pose is too old to judge anything else
            if (stale) return false;

            NetworkPlayer np;
            // Aim checks run only for bullets with a rig present. Each sits in its own try so one
            // failing check does not stop the rest. Only the damage multiplier check can reject
            // the hit here.
            if (bullet && NetworkPlayerManager.TryGetPlayer(attacker, out np) && np != null && np.HasRig)
            {
                try
                {
                    // upper is true for head and chest hits only.
                    bool upper = data != null && (data.Part == PlayerDamageReceiver.BodyPart.Head || data.Part == PlayerDamageReceiver.BodyPart.Chest);
                    AimLockHit(attacker, victimId, upper);
                }
                catch { }
                try { CheckSilentAim(attacker, np, origin, dir, victim); } catch { }
                if (detectDmgMult)
                {
                    try
                    {
                        string why;
                        // A multiplier hit is not marked certain, so it needs a second strike.
                        if (CheckDamageMultiplier(attacker, np, dmg, head, out why))
                        {
                            reason = why;
                            return true;
                        }
                    }
                    catch { }
                }
            }

            // Looked up again without the bullet condition, because the empty-hand checks below
            // also cover melee and other attack types.
            if (NetworkPlayerManager.TryGetPlayer(attacker, out np) && np != null && np.HasRig)
            {
                RigRefs refs = np.RigRefs;
                float tNow = Time.realtimeSinceStartup;
                GameObject left = HeldGO(refs.LeftHand);
                GameObject right = HeldGO(refs.RightHand);
                bool leftGun = IsGunGO(left);
                bool rightGun = IsGunGO(right);
                // at least one gun, and nothing else in the hands
                bool gunsOnly = (leftGun || rightGun) && (left == null || leftGun) && (right == null || rightGun);
                if (bullet && gunsOnly)
                {
                    // A bullet while holding only guns, yet with no real shot for over 2 s.
                    if (antiNoShotDamage && shotWatchPatched && RealShotAge(attacker, tNow) > 2f)
                    {
                        reason = "Bullet damage without shooting";
                        combatBlocked++;
                        return true;
                    }
                    string wall;
                    if (antiWallbang && Wallbang(attacker, refs, origin, victim, out wall))
                    {
                        reason = wall;
                        combatBlocked++;
                        return true;
                    }
                }
                else
                {
                    LastShotInfo last;
                    string wall;
                    // With both hands empty, a wallbang is still checked if lastShotBy holds a
                    // shot under 1.5 s old. This lets a hit that arrives after the hands emptied
                    // be judged.
                    if (bullet && antiWallbang && left == null && right == null && lastShotBy.TryGetValue(attacker, out last) && tNow - last.Time < 1.5f && Wallbang(attacker, refs, origin, victim, out wall))
                    {
                        reason = wall;
                        combatBlocked++;
                        return true;
                    }
                }

                float lastHeldAt;
                // Empty-hand bullet: HeldGO is null and IsHolding is false for both hands, nothing
                // was held within HoldGrace, and there was no real shot for 2 s.
                if (bullet && antiNoShotDamage && shotWatchPatched && left == null && right == null && !IsHolding(refs.LeftHand) && !IsHolding(refs.RightHand) && (!lastHeld.TryGetValue(attacker, out lastHeldAt) || tNow - lastHeldAt >= HoldGrace) && RealShotAge(attacker, tNow) > 2f)
                {
                    // dist is float.MaxValue when both Hand refs are null, and then it is left out
                    // of the reason text.
                    float dist = HandDistance(refs, victim, origin);
                    float fakeShotAt;
                    bool fakeShot = lastFakeShot.TryGetValue(attacker, out fakeShotAt) && tNow - fakeShotAt < 2f;
                    reason = "Bullet from an invisible gun (empty hands, " + (fakeShot ? "fake shot from a gun that doesn't exist" : "no shot") + (dist != float.MaxValue ? ", " + dist.ToString("0.0") + " m" : "") + ")";
                    // Certain only when a shot from a nonexistent gun was seen in the last 2 s; a
                    // plain missing shot needs a second strike.
                    if (fakeShot) _dmgCertain = true;
                    combatBlocked++;
                    return true;
                }

                if (antiKillAir)
                {
                    // Holding anything refreshes lastHeld, which the HoldGrace checks above also
                    // read.
                    if (IsHolding(refs.LeftHand) || IsHolding(refs.RightHand)) lastHeld[attacker] = tNow;
                    else if (!lastHeld.TryGetValue(attacker, out lastHeldAt) || tNow - lastHeldAt >= HoldGrace)
                    {
                        float dist = HandDistance(refs, victim, origin);
                        // With meleeRange 2 and ReachOf 1.2, the base is 2. A remote victim adds 3
                        // to give 5 m; the local victim adds 1.5 to give 3.5 m.
                        float reach = Mathf.Max(meleeRange, ReachOf(refs)) + (victimId != PlayerIDManager.LocalSmallID ? 3f : 1.5f);
                        float victimMax = MaxHealthOf(victimId);
                        // With killAirPct 50 and a 100 HP victim, bigHit needs at least 50 damage.
                        bool bigHit = victimMax > 0.01f && dmg >= killAirPct / 100f * victimMax;
                        bool shotLately = RealShotAge(attacker, tNow) < 3f;
                        // All four conditions must hold: a known distance, beyond reach, a big
                        // hit, and no real shot in 3 s.
                        if (dist != float.MaxValue && dist > reach && bigHit && !shotLately)
                        {
                            reason = "Damage with empty hands from " + dist.ToString("0.0") + " m (" + atkType + ", " + Mathf.RoundToInt(100f * dmg / victimMax) + "% of his health)";
                            // Certain only from more than 10 m with damage of at least the
                            // victim's full health.
                            if (dist > 10f && dmg >= victimMax) _dmgCertain = true;
                            combatBlocked++;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one debug line per hit. The whole body is in a try, so logging never throws back
        /// into IsCheatDamage.
        /// </summary>
        void LogHit(byte attacker, byte victimId, PlayerRepDamageData data, float dmg, string atkType, Vector3 origin, Vector3 victim, bool stale, string note = null)
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                string hands = "?";
                string dist = "?";
                string gun = "";
                string factor = "";
                NetworkPlayer np;
                if (NetworkPlayerManager.TryGetPlayer(attacker, out np) && np != null && np.HasRig)
                {
                    RigRefs refs = np.RigRefs;
                    GameObject left = HeldGO(refs.LeftHand);
                    GameObject right = HeldGO(refs.RightHand);
                    // Formats as left/right, for example "GUN/-" for a gun in the left hand and
                    // nothing in the right.
                    hands = (left == null ? "-" : IsGunGO(left) ? "GUN" : "obj") + "/" + (right == null ? "-" : IsGunGO(right) ? "GUN" : "obj");
                    float d = HandDistance(refs, victim, origin);
                    if (d != float.MaxValue) dist = d.ToString("0.0") + " m";
                    GameObject gunObject;
                    Gun held = HeldGun(np, out gunObject);
                    if (held != null)
                    {
                        float mult = 0f;
                        try
                        {
                            ProjectileData proj = held.defaultCartridge != null ? held.defaultCartridge.projectile : null;
                            if (proj != null) mult = proj.damageMultiplier;
                        }
                        catch { }
                        gun = " | gun " + GunKey(held);
                        // k is damage divided by the cartridge projectile multiplier. For example,
                        // 60 damage with a multiplier of 1.5 gives "k 40.00". It is omitted when
                        // no multiplier is read.
                        if (mult > 0.001f) factor = " | k " + (dmg / mult).ToString("0.00");
                    }
                }
                LastShotInfo last;
                string shot = lastShotBy.TryGetValue(attacker, out last) ? (now - last.Time).ToString("0.00") + " s ago" : "never";
                float fakeAt;
                // Mirrors the fake-shot rule from IsCheatDamage, using a 2 s window for both
                // sides.
                if (lastFakeShot.TryGetValue(attacker, out fakeAt) && now - fakeAt < 2f && RealShotAge(attacker, now) > 2f) shot += " (FAKE: gun doesn't exist)";
                string part = "?";
                try { part = data.Part.ToString(); } catch { }
                float max = MaxHealthOf(victimId);
                // A null note concatenates as an empty string, so callers may omit it.
                NetLog("HIT " + NetWho(attacker) + " → " + (victimId == PlayerIDManager.LocalSmallID ? "YOU" : NetWho(victimId)) + " : " + atkType + " " + dmg.ToString("0.###") + (max > 0.01f ? " (" + Mathf.RoundToInt(100f * dmg / max) + "%)" : "") + " " + part + factor + gun + " | hands " + hands + " | " + dist + " | last shot " + shot + (stale ? " | CULLED (not judged)" : "") + note);
            }
            catch { }
        }

        // closest hand of the attacker to the victim or to the hit point
        static float HandDistance(RigRefs refs, Vector3 victim, Vector3 origin)
        {
            // Returns float.MaxValue when both hands are null. A zero origin is treated as absent
            // and only the victim distance counts.
            float best = float.MaxValue;
            foreach (Hand hand in new Hand[] { refs.LeftHand, refs.RightHand })
            {
                if (hand == null) continue;
                Vector3 pos = hand.transform.position;
                best = Mathf.Min(best, Vector3.Distance(pos, victim));
                if (origin != Vector3.zero) best = Mathf.Min(best, Vector3.Distance(pos, origin));
            }
            return best;
        }

        // the recent shot that points best at the hit, with a wall between muzzle, hit and victim
        bool Wallbang(byte attacker, RigRefs refs, Vector3 hit, Vector3 victimHead, out string why)
        {
            // Returns false with why null whenever no verdict is reached.
            why = null;
            List<RecentShot> shots;
            if (!recentShots.TryGetValue(attacker, out shots) || shots.Count == 0) return false;
            float now = Time.realtimeSinceStartup;
            // A zero hit point, or one more than 3 m from the victim head, is replaced by the head
            // position.
            if (hit == Vector3.zero || Vector3.Distance(hit, victimHead) > 3f) hit = victimHead;
            RecentShot best = null;
            float bestAngle = 999f;
            foreach (RecentShot shot in shots)
            {
                // Shots older than 2 s, or with a forward vector shorter than about 0.7, are
                // ignored.
                if (now - shot.Time > 2f || shot.Forward.sqrMagnitude < 0.5f) continue;
                Vector3 toHit = hit - shot.Muzzle;
                if (toHit.sqrMagnitude < 0.01f) continue;
                float angle = Vector3.Angle(shot.Forward, toHit);
                // Keeps the shot whose forward direction has the smallest angle to the hit point.
                if (angle < bestAngle) { bestAngle = angle; best = shot; }
            }
            if (best == null) return false;
            Vector3 muzzle = best.Muzzle;
            float range = Vector3.Distance(muzzle, hit);
            // Hits under 2 m from the muzzle are never judged as wallbangs.
            if (range < 2f) return false;
            // A wall must block three lines: muzzle to hit, muzzle to victim head, and attacker
            // head to victim head. Any clear line clears the shot.
            if (!WallBetween(muzzle, hit) || !WallBetween(muzzle, victimHead)) return false;
            Vector3 eye = muzzle;
            // Falls back to the muzzle when the attacker head is missing or reading it throws.
            try { if (refs.Head != null) eye = refs.Head.position; } catch { }
            if (!WallBetween(eye, victimHead)) return false;
            why = "Shot through a wall (" + range.ToString("0") + " m)";
            return true;
        }

        void OnCheatDamage(byte attacker, byte victim, string reason)
        {
            // dmgBlocked counts every rejected hit, even ones that stay below the strike
            // threshold.
            dmgBlocked++;
            PlayerID id = PlayerIDManager.GetPlayerID(attacker);
            string name = GetName(id, attacker);
            bool onMe = victim == PlayerIDManager.LocalSmallID;
            string victimName = onMe ? "you" : GetName(PlayerIDManager.GetPlayerID(victim), victim);
            float now = Time.realtimeSinceStartup;
            List<float> list;
            if (!strikes.TryGetValue(attacker, out list)) { list = new List<float>(); strikes[attacker] = list; }
            list.Add(now);
            // Strikes older than 15 s are dropped after the new one is added.
            list.RemoveAll(x => now - x > 15f);
            // _dmgCertain is set by IsCheatDamage for the hit just judged. Clearing it here keeps
            // it from carrying over to the next rejected hit.
            bool certain = _dmgCertain;
            _dmgCertain = false;
            // a certain cheat counts at once, a doubtful one needs a second strike
            if (list.Count < (certain ? 1 : 2)) return;
            SecNotify("dmg" + attacker, "/!\\ " + name + ": cheat damage on " + victimName + " (blocked)");
            RaiseAlert("damage", attacker, reason + (onMe ? "" : " on " + victimName), null, false, true);
            // The log entry is written only at exactly two strikes. A certain first strike alerts
            // and disarms without this log line, and strikes beyond two do not repeat it.
            if (list.Count == 2) AddLog(name + ": " + reason + " on " + victimName + " (blocked)");
            DisarmPlayer(attacker, reason);
        }

        // host only: despawns the guns in the player's hands
        void DisarmPlayer(byte small, string why)
        {
            // Acts only on the host, never on the local player, and never on TrustedSmall players.
            if (!(NetworkInfo.IsHost && small != PlayerIDManager.LocalSmallID) || TrustedSmall(small)) return;
            float now = Time.realtimeSinceStartup;
            float last;
            // At most one disarm per player every 3 s.
            if (disarmAt.TryGetValue(small, out last) && now - last < 3f) return;
            NetworkPlayer np;
            if (!(NetworkPlayerManager.TryGetPlayer(small, out np) && np != null) || !np.HasRig) return;
            int removed = 0;
            // For each hand, the held object's parent Gun and then that Gun's parent Poolee are
            // found and despawned. A hand that throws is skipped without stopping the other.
            foreach (Hand hand in new Hand[] { np.RigRefs.LeftHand, np.RigRefs.RightHand })
            {
                try
                {
                    GameObject held = HeldGO(hand);
                    if (held == null) continue;
                    Gun gun = held.GetComponentInParent<Gun>();
                    if (gun == null) continue;
                    Poolee poolee = gun.GetComponentInParent<Poolee>();
                    if (poolee == null) continue;
                    poolee.Despawn();
                    removed++;
                }
                catch { }
            }
            // The cooldown is stamped only when something was removed, so a failed attempt can
            // retry on the next strike.
            if (removed == 0) return;
            disarmAt[small] = now;
            disarms++;
            string name = GetName(PlayerIDManager.GetPlayerID(small), small);
            AddLog(name + " disarmed (" + why + ")");
            Notify(name + " disarmed: " + why, 2.5f);
            SecLog("DISARM " + name + " : " + why);
        }

        // death, dying and respawn: god-mode tracking starts over, downed players are not judged
        void OnPlayerAction(byte player, PlayerRepActionData data)
        {
            // Death, dying, respawn and knockout recovery all restart the GodTrack window and
            // stamp lastDeath. lastDeath mutes RecordDamage for 8 s and the regen check for 6 s.
            if (data == null) return;
            if (data.Type == PlayerActionType.DEATH || data.Type == PlayerActionType.DYING || data.Type == PlayerActionType.DEATH_BY_OTHER_PLAYER || data.Type == PlayerActionType.RESPAWN || data.Type == PlayerActionType.DYING_BY_OTHER_PLAYER || data.Type == PlayerActionType.KNOCKOUT_RECOVER)
            {
                lastDeath[player] = Time.realtimeSinceStartup;
                // Resetting the window keeps hits taken around a death from counting toward god
                // mode.
                GodTrack gt; if (godTrack.TryGetValue(player, out gt)) { gt.Start = -1f; gt.Hits = 0; gt.MinRatio = 1f; }
                // Death and dying mark the player as downed for 90 s. Respawn and
                // knockout recovery clear the mark.
                if (data.Type != PlayerActionType.RESPAWN && data.Type != PlayerActionType.KNOCKOUT_RECOVER)
                    downUntil[player] = Time.realtimeSinceStartup + 90f;
                else
                    downUntil.Remove(player);
            }
        }

        /// <summary>
        /// Pulls the raw damage from a message. It passes 0 when anything is missing, and the float
        /// overload drops 0.
        /// </summary>
        void RecordDamage(byte victim, PlayerRepDamageData data)
        {
            float dmg = 0f;
            try
            {
                if (data != null && data.Attack != null && data.Attack.Attack != null) dmg = data.Attack.Attack.damage;
            }
            catch { }
            RecordDamage(victim, dmg);
        }

        /// <summary>
        /// Reads health and max from the synced RigPose. It returns false without a player or pose,
        /// and may return true with 0 and 0.
        /// </summary>
        static bool TryGetSyncedHealth(byte small, out float health, out float max)
        {
            health = 0f; max = 0f;
            try
            {
                NetworkPlayer np;
                if (!NetworkPlayerManager.TryGetPlayer(small, out np) || np == null) return false;
                RigPose rp = np.RigPose;
                if (rp == null) return false;
                health = rp.Health; max = rp.MaxHealth; return true;
            }
            catch { return false; }
        }

        // Max health of a player: their own rig max (synced), with a fallback to the local rig
        float MaxHealthOf(byte small)
        {
            float max = 0f;
            float syncedMax; float syncedHealth;
            // The local player is never read from sync. For a remote player, a NaN, infinite or
            // near-zero synced max falls through to the local rig max.
            if (small != PlayerIDManager.LocalSmallID && TryGetSyncedHealth(small, out syncedHealth, out syncedMax) && !float.IsNaN(syncedMax) && !float.IsInfinity(syncedMax) && syncedMax > 0.01f) max = syncedMax;
            if (max <= 0.01f)
            {
                try
                {
                    RigManager rig = BoneLib.Player.RigManager;
                    if (rig != null && rig.health != null) max = rig.health.max_Health;
                }
                catch { }
            }
            // Returns 0 when neither source gives a value; callers treat 0.01 or less as unknown.
            return max;
        }

        /// <summary>
        /// A MortalityOverride value wins. Otherwise players count as mortal when lobby mortality
        /// is on and knockout is off. If the lobby read throws, the answer is true.
        /// </summary>
        static bool PlayersAreMortal()
        {
            try
            {
                bool? forced = LocalHealth.MortalityOverride;
                if (forced.HasValue) return forced.Value;
            }
            catch { }
            try
            {
                LobbyInfo info = LobbyInfoManager.LobbyInfo;
                return info.Mortality && !info.Knockout;
            }
            catch { return true; }
        }

        void RecordDamage(byte victim, float dmg)
        {
            // Counts a hit toward the current god-mode window only after these filters pass.
            if (!godDetect) return;
            if (victim == PlayerIDManager.LocalSmallID) return;
            if (float.IsNaN(dmg) || float.IsInfinity(dmg) || dmg <= 0f) return;
            float now = Time.realtimeSinceStartup;
            float ld; if (lastDeath.TryGetValue(victim, out ld) && (now - ld) < 8f) return;   // just died: the bleed-out is not god mode
            float du; if (downUntil.TryGetValue(victim, out du) && now < du) return;             // in knockout / downed
            // If reading FriendlyFire throws, the hit is still counted.
            try { if (!LobbyInfoManager.LobbyInfo.FriendlyFire) return; } catch { }              // friendly fire off: hits do no damage
            float max = MaxHealthOf(victim);
            // For a 100 HP victim, hits under 2 damage are ignored.
            if (max > 0.01f && dmg < 0.02f * max) return; // barely any damage: not counted as a hit
            GodTrack t;
            if (!godTrack.TryGetValue(victim, out t)) { t = new GodTrack(); godTrack[victim] = t; }
            // Start below 0 means no open window. The first counted hit opens a 12 s window that
            // UpdateGodChecks closes.
            if (t.Start < 0f)
            {
                t.Start = now; t.Hits = 0; t.MinRatio = 1f;
            }
            t.Hits++;
        }

        // Per player: modified health, health jumping back to full right after a hit,
        // and many hits in a row with health never dropping (god mode)
        void UpdateGodChecks()
        {
            // Polled per player. ToList snapshots the ids so the list can change during the loop.
            if (!NetworkInfo.HasServer) return;
            float now = Time.realtimeSinceStartup;
            bool mortal = PlayersAreMortal();
            foreach (PlayerID id in PlayerIDManager.PlayerIDs.ToList())
            {
                if (id == null || id.IsMe) continue;
                byte small = id.SmallID;
                if (TrustedSmall(small)) continue;
                float health, max;
                if (!TryGetSyncedHealth(small, out health, out max)) continue;
                // 0 and 0 means no health has been synced yet.
                if (health == 0f && max == 0f) continue;
                GodTrack t;
                if (!godTrack.TryGetValue(small, out t)) { t = new GodTrack(); godTrack[small] = t; }
                string name = GetName(id, small);

                if (antiHealthHack)
                {
                    // An anomaly must persist for 8 polls in a row to alert, and the same player
                    // alerts again only after 600 s.
                    string anomaly = HealthAnomaly(health, max, MaxHealthRatio(small, max));
                    if (anomaly == null) t.BadHealth = 0;
                    else
                    {
                        t.BadHealth++;
                        float flaggedAt;
                        if (t.BadHealth == 8 && (!hpFlagged.TryGetValue(small, out flaggedAt) || now - flaggedAt > 600f))
                        {
                            hpFlagged[small] = now;
                            AddLog(name + ": modified health (" + anomaly + ")");
                            SecNotify("hp" + small, "/!\\ " + name + " has modified health (cheat)");
                            RaiseAlert("healthhack", small, "Modified health: " + anomaly, null, false, false);
                        }
                    }
                    // While health looks modified, the regen and god-mode checks are skipped for
                    // this player.
                    if (anomaly != null) continue;
                }

                if (mortal && max > 0.01f)
                {
                    int avatarId = 0;
                    try
                    {
                        NetworkPlayer np;
                        if (NetworkPlayerManager.TryGetPlayer(small, out np) && np != null && np.HasRig && np.RigRefs.RigManager.avatar != null)
                            avatarId = np.RigRefs.RigManager.avatar.GetInstanceID();
                    }
                    catch { }
                    bool avatarChanged = avatarId != 0 && t.AvatarId != 0 && avatarId != t.AvatarId;
                    if (avatarId != 0) t.AvatarId = avatarId;
                    // An avatar or max-health change clears LastDrop, so a heal caused by the
                    // change is not read as an instant reset.
                    if (avatarChanged || (t.LastM > 0f && Mathf.Abs(max - t.LastM) > 0.01f)) t.LastDrop = -1f;
                    else if (t.LastM > 0f)
                    {
                        // Any drop in health stamps LastDrop.
                        if (health < t.LastH - 0.001f) t.LastDrop = now;
                        else
                        {
                            float diedAt;
                            // Example: max 100, LastH 40, now 70. The jump of 30 exceeds 20 and
                            // LastH exceeds 5. With RegenWait 4, the drop must be under 2 s old
                            // (clamped to 0.5–3 s), and there must be no death in the last 6 s.
                            if (health > t.LastH + 0.2f * max && t.LastH > 0.05f * max && t.LastDrop > 0f && now - t.LastDrop < Mathf.Clamp(RegenWait() * 0.5f, 0.5f, 3f) && (!lastDeath.TryGetValue(small, out diedAt) || !(now - diedAt < 6f)))
                            {
                                t.RegenHits.Add(now);
                                t.RegenHits.RemoveAll(x => now - x > 60f);
                                float godAt;
                                // Two instant resets within 60 s raise the alert; this shares the
                                // 600 s godFlagged cooldown with the hit-count check.
                                if (t.RegenHits.Count >= 2 && (!godFlagged.TryGetValue(small, out godAt) || now - godAt > 600f))
                                {
                                    godFlagged[small] = now;
                                    t.RegenHits.Clear();
                                    godAlerts++;
                                    AddLog(name + ": health reset to full right after a hit (regen normally takes " + RegenWait().ToString("0.#") + " s)");
                                    SecNotify("regen" + small, "/!\\ " + name + ": god mode (health reset instantly)");
                                    RaiseAlert("godmode", small, "Health reset instantly after a hit (normal regen waits " + RegenWait().ToString("0.#") + " s)", null, false, false);
                                }
                            }
                        }
                    }
                    // LastH and LastM update on every poll while players are mortal and max is
                    // known.
                    t.LastH = health;
                    t.LastM = max;
                }

                if (!godDetect || !mortal || t.Start < 0f || max <= 0.01f) continue;
                // MinRatio tracks the lowest health fraction seen while the window is open.
                t.MinRatio = Mathf.Min(t.MinRatio, health / max);
                if (now - t.Start < 12f) continue;
                // God mode needs at least godHits (rounded) counted hits, with health never below
                // 99% of max during the 12 s.
                bool god = t.Hits >= Mathf.RoundToInt(godHits) && t.MinRatio >= 0.99f;
                int hits = t.Hits;
                // The window closes whether or not it flagged, so the next counted hit starts a
                // new one.
                t.Start = -1f; t.Hits = 0; t.MinRatio = 1f;
                if (!god) continue;
                float flagged;
                if (godFlagged.TryGetValue(small, out flagged) && now - flagged < 600f) continue;
                godFlagged[small] = now;
                godAlerts++;
                AddLog(name + ": god mode (" + hits + " hits, health never dropped)");
                SecNotify("god" + small, "/!\\ " + name + " has god mode (" + hits + " hits, 0 damage)");
                RaiseAlert("godmode", small, "Took " + hits + " hits in 12 s, health never dropped", null, false, false);
            }
        }

        /// <summary>
        /// NaN, infinity, or an absolute value above limit.
        /// </summary>
        static bool BadFloat(float f, float limit) { return float.IsNaN(f) || float.IsInfinity(f) || Mathf.Abs(f) > limit; }
        static bool BadVec(Vector3 v, float limit) { return BadFloat(v.x, limit) || BadFloat(v.y, limit) || BadFloat(v.z, limit); }
        /// <summary>
        /// A unit quaternion has components within -1 to 1, so anything beyond 2 is rejected.
        /// </summary>
        static bool BadQuat(Quaternion q) { return BadFloat(q.x, 2f) || BadFloat(q.y, 2f) || BadFloat(q.z, 2f) || BadFloat(q.w, 2f); }

        static bool BadBody(BodyPose b)
        {
            // A null body or pose is not treated as bad.
            if (b == null) return false;
            return BadVec(b.Position, PoseLimit) || BadQuat(b.Rotation) || BadVec(b.Velocity, PoseLimit) || BadVec(b.AngularVelocity, PoseLimit);
        }
        static bool BadRigPose(RigPose p)
        {
            if (p == null) return false;
            if (BadBody(p.PelvisPose)) return true;
            // Crouch target and feet offset are bounded at 1000.
            if (BadFloat(p.CrouchTarget, 1000f) || BadFloat(p.FeetOffset, 1000f)) return true;
            if (BadQuat(p.TrackedPlayspaceExpanded)) return true;
            return false;
        }

        // Object positions are Bodies (a BodyPose[]), read as a field or else as a property
        static BodyPose[] BodiesOf(EntityPose p)
        {
            // The field and property lookups run once and are cached in statics. The field is
            // preferred and the property is the fallback. Null means neither exists or reading
            // failed.
            if (p == null) return null;
            if (!_bodiesInit)
            {
                _bodiesInit = true;
                Type t = typeof(EntityPose);
                _bodiesField = t.GetField("Bodies", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _bodiesProp = t.GetProperty("Bodies", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            try
            {
                object v = _bodiesField != null ? _bodiesField.GetValue(p) : (_bodiesProp != null ? _bodiesProp.GetValue(p) : null);
                return v as BodyPose[];
            }
            catch { return null; }
        }

        static bool BadEntityPose(EntityPose p)
        {
            BodyPose[] bodies = BodiesOf(p);
            if (bodies == null) return false;
            // A single bad body rejects the whole entity pose.
            foreach (BodyPose b in bodies) if (BadBody(b)) return true;
            return false;
        }

        // Poses with nan or huge values are dropped before they are applied, and the sender is reported
        static bool PlayerPosePrefix(NetworkPlayer __instance, object __0)
        {
            // As a Harmony prefix, returning false skips the original pose handler. The guard off,
            // a missing instance or any exception lets the pose through.
            if (!GuardOn) return true;
            Core c = Instance; if (c == null || !c.antiBadPose) return true;
            try
            {
                if (!BadRigPose(__0 as RigPose)) return true;
                // NetNoSender stays as the reported id when the player's id cannot be read.
                byte small = NetNoSender;
                try { if (__instance != null && __instance.PlayerID != null) small = __instance.PlayerID.SmallID; } catch { }
                c.OnBadPose(small, "player");
                return false;
            }
            catch { return true; }
        }

        static bool PropPosePrefix(NetworkProp __instance, object __0)
        {
            if (!GuardOn) return true;
            Core c = Instance; if (c == null || !c.antiBadPose) return true;
            try
            {
                if (!BadEntityPose(__0 as EntityPose)) return true;
                byte small = NetNoSender;
                try
                {
                    NetworkEntity ne = __instance.NetworkEntity;
                    // An object's bad pose is reported against its current owner, or NetNoSender
                    // when it has none.
                    if (ne != null && ne.HasOwner && ne.OwnerID != null) small = ne.OwnerID.SmallID;
                }
                catch { }
                c.OnBadPose(small, "object");
                return false;
            }
            catch { return true; }
        }
    }
}
