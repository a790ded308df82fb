using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BoneLib;
using Il2CppInterop.Runtime.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion;
using LabFusion.Entities;
using LabFusion.Extensions;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Serialization;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Representation;
using LabFusion.Scene;
using LabFusion.Senders;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.VFX;
using Il2CppSLZ.Marrow.Interaction;
namespace FusionGuard;

public partial class Core : MelonMod
{
    // Anti Crash, security
    /// <summary>
    /// Creates the alert (or updates it) and syncs the warden score.
    /// </summary>
    private SecAlert RaiseAlert(string kind, byte small, string reason, byte? target, bool ban, bool popup = true)
    {
        PlayerID id = PlayerIDManager.GetPlayerID(small);
        // Kick alerts also match on target, so one sender asking to kick two different players
        // gets two alerts. Other kinds merge into one alert per sender and kind.
        SecAlert a = alerts.FirstOrDefault(x => x.Kind == kind && x.Small == small
            && !(kind == "kick" && x.Target != target));
        bool fresh = a == null;
        if (fresh)
        {
            a = new SecAlert
            {
                Kind = kind, Small = small, PlatformID = FusionCompat.Plat(id),
                Name = GetName(id, small), Target = target, Ban = ban,
                TargetName = target.HasValue
                    ? GetName(PlayerIDManager.GetPlayerID(target.Value), target.Value) : null
            };
            alerts.Add(a);
        }
        // Count grows on every repeat, Reason keeps the latest text, and Ban can only turn on,
        // never back off.
        a.Count++;
        a.Reason = reason;
        a.Ban |= ban;
        // Only the first alert of a kind, sender and target adds to the score, so repeats don't
        // inflate it. A quarantined sender counts double: a score of 3 becomes 5.
        if (fresh && ScoreKinds.Contains(kind) && FusionCompat.Has(a.PlatformID))
        {
            cheatScore.TryGetValue(a.PlatformID, out int s);
            cheatScore[a.PlatformID] = s + (IsQuarantined(small) ? 2 : 1);
            adminDirty = true;
        }
        if (fresh)
        {
            SecLog("ALERT " + kind + " " + Who(id, small) + " : " + reason
                + (target.HasValue ? " (target " + a.TargetName + ")" : ""));
            if (strongHaptics && SevereKinds.Contains(kind))
                hapticPending = true;
            // Sanctions run once per alert, not on each repeat.
            ApplySanctions(a.PlatformID, small);
        }
        a.Last = Time.realtimeSinceStartup;
        holdsDirty = true;
        // A zero timer makes the hold list refresh on the next pass.
        holdsRefreshTimer = 0;
        if (fresh && secPopup && popup)
        {
            pendingAutoOpen = true;
            autoOpenAlert = a;
            // Cleared so the auto-open points at this alert alone.
            autoOpenTarget = null;
        }
        return a;
    }

    private void DismissAlert(SecAlert a)
    {
        alerts.Remove(a);
        holdsDirty = true;
        holdsRefreshTimer = 0;
        RefreshPending(true);
        AutoCloseIfDone();
    }

    private void AutoCloseIfDone()
    {
        // Auto-close only happens from the pending page or a direct child, so a menu the user
        // moved away from stays open.
        bool home = currentPage == pendingPage || (currentPage != null && currentPage.Parent == pendingPage);
        // Only a menu this guard opened on its own is closed.
        if (holds.Count == 0 && alerts.Count == 0 && approvals.Count == 0
            && menuAutoOpened && autoClose && menuOpen && home)
        {
            SetMenuOpen(false);
            menuAutoOpened = false;
        }
    }

    private static PlayerID AlertPlayer(SecAlert a)
    {
        PlayerID p = PlayerIDManager.GetPlayerID(a.Small);
        if (p == null) return null;
        // Small IDs can be handed to a new player after someone leaves. The platform ID check
        // makes sure this is still the same person. Without a stored platform ID, the small ID
        // alone decides.
        if (FusionCompat.Has(a.PlatformID) && FusionCompat.Plat(p) != a.PlatformID) return null;
        return p;
    }

    private void AlertKick(SecAlert a, bool ban)
    {
        PlayerID p = AlertPlayer(a);
        if (p == null)
        {
            Notify(a.Name + " already left", 2);
            DismissAlert(a);
            return;
        }
        // A null result is treated as missing permission. The alert stays so it can be retried.
        string t = Moderate(p, ban, a.Reason);
        if (t == null)
        {
            Notify("You don't have the perms to " + (ban ? "ban" : "kick") + " on this server", 2.5f);
            return;
        }
        AddLog(a.Name + ": " + t + " (alert)");
        Notify(a.Name + " : " + t, 2);
        DismissAlert(a);
    }

    private void AlertAllowCommand(SecAlert a)
    {
        // Without a target, or when not host, the request cannot be carried out, so the alert is
        // only dismissed.
        if (!NetworkInfo.IsHost || !a.Target.HasValue) { DismissAlert(a); return; }
        PlayerID p = PlayerIDManager.GetPlayerID(a.Target.Value);
        if (p == null)
        {
            Notify(a.TargetName + " already left", 2);
            DismissAlert(a);
            return;
        }
        // The host is never kicked or banned through this.
        if (p.IsHost) { DismissAlert(a); return; }
        if (a.Ban) NetworkHelper.BanUser(p);
        else NetworkHelper.KickUser(p);
        AddLog(a.TargetName + (a.Ban ? " banned" : " kicked") + " (requested by " + a.Name + ")");
        DismissAlert(a);
    }

    private void AlertAllowDamage(SecAlert a)
    {
        // Without a platform ID nothing is stored, yet the alert is still dismissed.
        if (FusionCompat.Has(a.PlatformID)) damageAllow[a.PlatformID] = a.Name;
        Notify(a.Name + "'s damage is no longer checked until you restart (Anti-Cheat > Damage Checks > Reset to undo)", 4);
        AddLog(a.Name + " added to the False Alarm list: his damage is no longer checked");
        DismissAlert(a);
    }

    /// <summary>
    /// Client side. Judges a spawn order aimed at us.
    /// </summary>
    private static bool SpawnPrefix(SpawnResponseMessage __instance, ReceivedMessage received)
    {
        if (!GuardOn) return true;
        if (Instance == null) return true;
        // Any exception lets the spawn run unchanged (returns true).
        try
        {
            SpawnResponseData data = received.ReadData<SpawnResponseData>();
            string barcode = data.SpawnData != null ? data.SpawnData.Barcode : "?";
            bool go = true;
            // Replays, targeted relays and the host are not judged here. The host judges the
            // request in ServerSpawnPrefix instead.
            bool targeted = received.Route.Type == RelayType.ToTarget;
            if (!Replaying && !targeted && !NetworkInfo.IsHost)
                go = Instance.CheckSpawn(__instance, handleMethod, received, data.OwnerID, barcode, data.EntityID,
                    Instance.clientFilter || Instance.ShieldActive,
                    data.SpawnData != null && data.SpawnData.SpawnSource == EntitySource.Mod,
                    data.SpawnData != null && data.SpawnData.SpawnSource == EntitySource.Player);
            // Only spawns that went through are tracked.
            if (go) Instance.Track(data.OwnerID, data.EntityID, barcode);
            return go;
        }
        catch (Exception ex) { Instance.LoggerInstance.Warning("[Guard] SpawnPrefix : " + ex.Message); return true; }
    }

    /// <summary>
    /// Host side. Judges a spawn request before the server runs it.
    /// </summary>
    private static bool ServerSpawnPrefix(SpawnRequestMessage __instance, ReceivedMessage received)
    {
        if (!GuardOn) return true;
        if (Replaying || Instance == null) return true;
        // A frozen sender's requests are dropped before anything is read.
        if (NetworkInfo.IsHost && received.Sender.HasValue && Instance.IsFrozen(received.Sender.Value))
            return false;
        try
        {
            if (!NetworkInfo.IsHost || !received.Sender.HasValue) return true;
            SerializedSpawnData data = received.ReadData<SerializedSpawnData>();
            string barcode = data != null ? data.Barcode : "?";
            // Passes -1 because no entity ID exists yet at request time.
            return Instance.CheckSpawn(__instance, requestMethod, received, received.Sender.Value, barcode, -1,
                Instance.hostFilter,
                data != null && data.SpawnSource == EntitySource.Mod,
                data != null && data.SpawnSource == EntitySource.Player);
        }
        catch (Exception ex) { Instance.LoggerInstance.Warning("[Guard] ServerSpawnPrefix : " + ex.Message); return true; }
    }

    /// <summary>
    /// Client side: after a networked spawn finishes, checks it and decides
    /// whether the entity is a particle effect (handled in OnSpawned).
    /// </summary>
    private static void SpawnFinishedPostfix(SpawnResponseData data, Poolee poolee)
    {
        if (!GuardOn) return;
        if (Instance == null || data == null || !poolee) return;
        try
        {
            string barcode = data.SpawnData != null ? data.SpawnData.Barcode : null;
            // A failing post-check is swallowed so the particle accounting below still runs.
            try { Instance.PostSpawnCheck(data.OwnerID, barcode, poolee,
                data.SpawnData != null && data.SpawnData.SpawnSource == EntitySource.Player); } catch { }
            Instance.OnSpawned(data.OwnerID, barcode, poolee);
        }
        catch { }
    }

    // Anti Crash, particles
    /// <summary>
    /// Client side. Holds back a spawn effect when they come too fast.
    /// </summary>
    private static bool SpawnEffectPrefix()
    {
        if (!GuardOn) return true;
        Core g = Instance;
        if (g == null || !g.limitSpawnFx) return true;
        try
        {
            float now = Time.realtimeSinceStartup;
            while (g.spawnFxTimes.Count > 0 && now - g.spawnFxTimes.Peek() > 1f) g.spawnFxTimes.Dequeue();
            if (g.spawnFxTimes.Count >= Mathf.Max(1, Mathf.RoundToInt(g.spawnFxPerSec)))
            {
                g.spawnFxSkipped++;
                return false;
            }
            // Only effects that went through are recorded, so skipped ones don't extend the
            // window.
            g.spawnFxTimes.Enqueue(now);
        }
        catch { }
        return true;
    }

    // Anti Crash, particles
    /// <summary>
    /// Visual effect components found on go and its children.
    /// </summary>
    private static int CountVfx(GameObject go)
    {
        // vfxBroken is static, so after one failure VFX are never counted again this session.
        // Particle systems are still counted.
        if (vfxBroken) return 0;
        try { return CountVfxInner(go); }
        catch
        {
            // The VFX lookup failed once: skip VFX from now on.
            vfxBroken = true;
            return 0;
        }
    }

    /// <summary>
    /// NoInlining keeps the VisualEffect reference in its own method, so a failure to load that
    /// type is thrown when this method is compiled at the call, inside CountVfx's try, not when
    /// CountVfx itself is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int CountVfxInner(GameObject go)
    {
        return go.GetComponentsInChildren<VisualEffect>(true).Length;
    }

    // Anti Crash, particles
    /// <summary>
    /// A crate made of effect parts: at least one particle or VFX, and
    /// no real (non-trigger) collider.
    /// </summary>
    private static bool LooksLikeFx(GameObject go)
    {
        if (go == null) return false;
        int fx = 0;
        try { fx += go.GetComponentsInChildren<ParticleSystem>(true).Length; } catch { }
        fx += CountVfx(go);
        if (fx == 0) return false;
        try
        {
            // Inactive children count too. Any solid collider means it is a real object, while
            // trigger colliders are ignored. If the lookup throws, the crate counts as an effect.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger) return false;
        }
        catch { }
        return true;
    }

    // Anti Crash, items
    /// <summary>
    /// Whether a crate is a particle effect: its keywords first, then its
    /// prefab, then the words of its title and tags. Cached.
    /// </summary>
    private bool IsParticle(string barcode)
    {
        // "?" is what the spawn prefixes pass when the spawn data was missing.
        if (string.IsNullOrEmpty(barcode) || barcode == "?") return false;
        if (fxCache.TryGetValue(barcode, out bool known)) return known;
        string t = CrateWords(barcode);
        // The words are padded with spaces, so these are whole-word checks. Muzzle and tracer
        // crates count as particles whatever their prefab holds.
        if (t.Contains(" muzzle ") || t.Contains(" tracer ") || t.Contains(" tracers "))
        {
            fxCache[barcode] = true;
            return true;
        }
        SpawnableCrate crate = null;
        try { crate = new SpawnableCrateReference(barcode).Crate; } catch { }
        if (crate != null)
        {
            try
            {
                UnityEngine.Object asset = crate.MainAsset != null ? crate.MainAsset.Asset : null;
                GameObject go = asset != null ? asset.TryCast<GameObject>() : null;
                if (go != null)
                {
                    bool isFx = LooksLikeFx(go);
                    fxCache[barcode] = isFx;
                    return isFx;
                }
            }
            catch { }
        }
        // Unresolved crate: words, cached
        if (fxGuess.TryGetValue(barcode, out bool guessed)) return guessed;
        string words = barcode;
        try
        {
            if (crate != null)
            {
                words += " " + crate.Title;
                Il2CppSystem.Collections.Generic.List<string> tags = crate.Tags;
                if (tags != null) for (int i = 0; i < tags.Count; i++) words += " " + tags[i];
            }
        }
        catch { }
        guessed = HasFxWord(words);
        fxGuess[barcode] = guessed;
        return guessed;
    }

    // Anti Crash, items
    /// <summary>
    /// Whether a name holds an effect word, split on non-letters and case
    /// changes: ParticleShockwaveVFX gives "particle", "shockwave", "vfx".
    /// </summary>
    private static bool HasFxWord(string text)
    {
        var raw = new List<string>();
        var cur = new StringBuilder();
        char prev = ' ';
        foreach (char c in text)
        {
            // A word breaks on any non-letter-or-digit and on an upper-case letter after a
            // lower-case one. A run of capitals stays one word: "VFXShock" gives "vfxshock".
            if ((!char.IsLetterOrDigit(c) || (char.IsUpper(c) && char.IsLower(prev))) && cur.Length > 0)
            {
                raw.Add(cur.ToString().ToLowerInvariant());
                cur.Clear();
            }
            if (char.IsLetterOrDigit(c)) cur.Append(c);
            prev = c;
        }
        if (cur.Length > 0) raw.Add(cur.ToString().ToLowerInvariant());
        foreach (string w in raw)
        {
            foreach (string fxw in FxWords)
                if (w == fxw || (fxw.Length >= 3 && w.StartsWith(fxw) && (fxw == "vfx" || w.Length <= fxw.Length + 1))) return true;
        }
        return false;
    }

    // Anti Crash, particles
    /// <summary>
    /// Muzzle flashes and tracers count as particles from their words alone.
    /// </summary>
    private bool IsParticleForced(string barcode)
    {
        string t = CrateWords(barcode);
        // Only a positive result is cached. A negative one is checked again on the next call.
        bool forced = t.Contains(" muzzle ") || t.Contains(" tracer ") || t.Contains(" tracers ");
        if (forced) fxCache[barcode] = true;
        return forced;
    }

    // Anti Crash, items
    /// <summary>
    /// Counts a particle spawning and puts it under the particle cap.
    /// </summary>
    private void OnSpawned(byte owner, string barcode, Poolee poolee)
    {
        GameObject go = poolee.gameObject;
        if (go == null) return;
        bool particle;
        // Operator precedence makes this read as: empty barcode, or (no cached verdict and not a
        // forced muzzle or tracer). A cached verdict or a forced word skips the prefab check.
        if (string.IsNullOrEmpty(barcode) || !fxCache.TryGetValue(barcode, out particle)
            && !(particle = IsParticleForced(barcode)))
        {
            // Unknown crate: decide from the prefab itself.
            particle = LooksLikeFx(go);
            if (!string.IsNullOrEmpty(barcode))
            {
                // The live object's verdict overrides any word guess and is cached for good.
                fxCache[barcode] = particle;
                fxGuess.Remove(barcode);
            }
        }
        // Our own particles are never tracked or capped. The key is the instance ID, so a pooled
        // object spawned again overwrites its entry with the new time.
        if (!particle || owner == PlayerIDManager.LocalSmallID) return;
        activeFx[go.GetInstanceID()] = new FxEntry { Poolee = poolee, Go = go, Owner = owner, Time = Time.realtimeSinceStartup };
    }

    // Anti Crash, particles
    private static bool IsNetworked(Poolee p, out LabFusion.Entities.NetworkEntity entity)
    {
        entity = null;
        try { return PooleeExtender.Cache.TryGet(p, out entity) && entity != null; }
        catch { return false; }
    }

    /// <summary>
    /// Drops the particles that are already gone.
    /// </summary>
    private void PruneFx()
    {
        foreach (var kv in activeFx.ToList())
        {
            bool gone = true;
            // gone starts true, so a throw while reading a destroyed object drops the entry.
            try { gone = kv.Value.Go == null || kv.Value.Poolee == null || !kv.Value.Go.activeInHierarchy || kv.Value.Poolee.IsInPool; }
            catch { }
            if (gone) activeFx.Remove(kv.Key);
        }
    }

    // Anti Crash, particles
    /// <summary>
    /// How many particles are alive right now.
    /// </summary>
    private int ActiveFxCount()
    {
        PruneFx();
        return activeFx.Count;
    }

    // Anti Crash, particles
    /// <summary>
    /// Removes one particle: despawns it when it is not networked or ours to
    /// despawn, otherwise clears and hides it. With serverWide, the host
    /// despawns it on everyone's machine.
    /// </summary>
    private static bool RemoveFx(Poolee p, GameObject go, bool serverWide)
    {
        try
        {
            if (p == null || go == null) return false;
            // Despawns when the object is local only, when the host removes it server-wide, or
            // when we own it. Otherwise the entity belongs to someone else, so it is only emptied
            // and hidden on this machine.
            if (!IsNetworked(p, out LabFusion.Entities.NetworkEntity entity)
                || (serverWide && NetworkInfo.IsHost) || (entity != null && entity.IsOwner))
            {
                p.Despawn();
                return true;
            }
            ClearParticles(go);
            go.SetActive(false);
            return true;
        }
        catch { return false; }
    }

    // Anti Crash, particles
    /// <summary>
    /// Empties the particle buffers of go and its children; returns how many
    /// particles were cleared.
    /// </summary>
    private static int ClearParticles(GameObject go)
    {
        int n = 0;
        try
        {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>())
            {
                if (ps == null) continue;
                n += ps.particleCount;
                ps.Clear(true);
            }
        }
        catch { }
        return n;
    }

    // Anti Crash, particles
    /// <summary>
    /// Kills the particles over the cap, oldest first.
    /// </summary>
    private void EnforceFxCap()
    {
        PruneFx();
        // A cap of 0 removes every tracked particle. With 12 alive and a cap of 10, the 2 oldest
        // go.
        int cap = Mathf.RoundToInt(maxActiveFx);
        if (activeFx.Count <= cap) return;
        int drop = activeFx.Count - cap;
        foreach (var kv in activeFx.OrderBy(k => k.Value.Time).Take(drop).ToList())
        {
            RemoveFx(kv.Value.Poolee, kv.Value.Go, true);
            // The entry is dropped and counted even when RemoveFx fails.
            activeFx.Remove(kv.Key);
            fxCapped++;
        }
    }

    // Anti Crash, particles
    /// <summary>
    /// Kills all the particles in the scene. With serverWide, for everyone (host only).
    /// </summary>
    private void ClearAllParticles(bool serverWide)
    {
        if (serverWide && !NetworkInfo.IsHost)
        {
            Notify("Only when you are host (use Clear Particles Local)", 2.5f);
            return;
        }
        int n = 0;
        int cleared = 0;
        // activeFx holds the spawned ones...
        foreach (FxEntry e in activeFx.Values.ToList())
            if (RemoveFx(e.Poolee, e.Go, serverWide)) n++;
        // Cleared even when some removals failed.
        activeFx.Clear();
        // ...then every live poolee in the scene.
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets, hence the pool and
            // activeInHierarchy filters.
            foreach (Poolee p in Resources.FindObjectsOfTypeAll<Poolee>())
            {
                try
                {
                    if (p == null || p.IsInPool) continue;
                    GameObject go = p.gameObject;
                    if (go == null || !go.activeInHierarchy) continue;
                    // skip player rigs
                    if (go.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() != null) continue;
                    if (LooksLikeFx(go)) { if (RemoveFx(p, go, serverWide)) n++; }
                    else cleared += ClearParticles(go);
                }
                catch { }
            }
        }
        catch (Exception ex) { LoggerInstance.Warning("[FX] clear : " + ex.Message); }
        string who = serverWide ? " (server)" : " (for you)";
        AddLog(n + " effects removed + " + cleared + " particles cleared" + who);
        Notify(n + " effects removed, " + cleared + " particles cleared" + who, 2.5f);
    }

    // Anti Crash, particles
    /// <summary>
    /// Deletes one player's particles, already spawned.
    /// </summary>
    private void ClearParticlesOf(byte small, string name)
    {
        int n = 0;
        foreach (var kv in activeFx.ToList())
        {
            if (kv.Value.Owner != small) continue;
            // The host removes them for everyone, anyone else only locally.
            if (RemoveFx(kv.Value.Poolee, kv.Value.Go, NetworkInfo.IsHost)) n++;
            activeFx.Remove(kv.Key);
        }
        AddLog(name + ": " + n + " particles removed");
        Notify(n + " particles from " + name + " removed", 2);
    }

    // Anti Crash, items
    /// <summary>
    /// Whether the player's permission reaches the lobby's dev tools level
    /// (at least operator). Unknown: no.
    /// </summary>
    private static bool HasSpawnPerm(PlayerID player)
    {
        if (player == null) return false;
        try
        {
            PermissionLevel level = FusionCompat.FetchPermission(FusionCompat.Plat(player));
            PermissionLevel need = LobbyInfoManager.LobbyInfo.DevTools;
            // Operator is the floor even when the lobby sets dev tools lower. Any failure reading
            // permissions counts as no permission.
            if (need < PermissionLevel.OPERATOR) need = PermissionLevel.OPERATOR;
            return level >= need;
        }
        catch
        {
            return false;
        }
    }

    // Anti Crash, security
    /// <summary>
    /// Remembers what a player spawned; logs the spawns of others when logAll is on.
    /// </summary>
    private void Track(byte owner, ushort entityId, string barcode)
    {
        if (logAll && owner != PlayerIDManager.LocalSmallID)
        {
            spawnLog.Insert(0, DateTime.Now.ToString("HH:mm") + "  " + GetName(PlayerIDManager.GetPlayerID(owner), owner)
                + " : " + GetCrateTitle(barcode));
            // Newest entries sit at index 0, so trimming drops the oldest from the end. This
            // shares the cap with AddLog.
            if (spawnLog.Count > 30) spawnLog.RemoveAt(spawnLog.Count - 1);
            adminDirty = true;
        }
        List<ushort> ids;
        if (!spawnedBy.TryGetValue(owner, out ids))
        {
            ids = new List<ushort>();
            spawnedBy[owner] = ids;
        }
        ids.Add(entityId);
        everSpawnedIds.Add(entityId);
        if (owner != PlayerIDManager.LocalSmallID)
        {
            // Spawns of others, kept 30 seconds, at most 600.
            float tnow = Time.realtimeSinceStartup;
            recentSpawns.Add(new RecentSpawn { Id = entityId, Owner = owner, Time = tnow });
            // Entries older than 30 seconds are only purged once the list passes 600. If it is
            // still over, the oldest at the front are cut down to 600.
            if (recentSpawns.Count > 600) recentSpawns.RemoveAll(x => tnow - x.Time > 30f);
            if (recentSpawns.Count > 600) recentSpawns.RemoveRange(0, recentSpawns.Count - 600);
        }
        // Past 3000, the oldest 1000 go at once, so trimming happens once per 1000 spawns rather
        // than on every add. spawnCount keeps the full total.
        if (ids.Count > 3000) ids.RemoveRange(0, 1000);
        spawnCount.TryGetValue(owner, out int n);
        spawnCount[owner] = n + 1;
    }

    // Anti Crash, security
    /// <summary>
    /// Warns about a player, at most once every 5 seconds each.
    /// </summary>
    private void Warn(byte owner, string name, string msg)
    {
        float now = Time.realtimeSinceStartup;
        // A warning suppressed within the 5 seconds is not logged either. warnBlocked only gates
        // the popup.
        if (lastWarn.TryGetValue(owner, out float last) && now - last < 5f) return;
        lastWarn[owner] = now;
        AddLog(name + " " + msg);
        if (warnBlocked)
            Notify("/!\\ " + name + " " + msg, 3);
    }

    // Anti Crash, security
    /// <summary>
    /// Adds a line to the log page and to the console.
    /// </summary>
    private void AddLog(string line)
    {
        spawnLog.Insert(0, DateTime.Now.ToString("HH:mm") + "  " + line);
        if (spawnLog.Count > 30) spawnLog.RemoveAt(spawnLog.Count - 1);
        LoggerInstance.Msg("[Log] " + line);
        adminDirty = true;
    }
    // Anti Crash, items
    /// <summary>
    /// True when the crate's barcode, title or tags name ammunition.
    /// </summary>
    private bool IsAmmo(string barcode)
    {
        if (string.IsNullOrEmpty(barcode) || barcode == "?") return false;
        if (ammoCache.TryGetValue(barcode, out bool known)) return known;
        string words = barcode;
        try
        {
            SpawnableCrate crate = new SpawnableCrateReference(barcode).Crate;
            if (crate != null)
            {
                words += " " + crate.Title;
                Il2CppSystem.Collections.Generic.List<string> tags = crate.Tags;
                if (tags != null) for (int i = 0; i < tags.Count; i++) words += " " + tags[i];
            }
        }
        catch { }
        known = false;
        foreach (string w in SplitWords(words))
            if (AmmoWords.Contains(w)) { known = true; break; }
        ammoCache[barcode] = known;
        return known;
    }

    // Anti Crash, items
    /// <summary>
    /// Lowercase words of a name, split on non-letters and lower-to-upper changes.
    /// </summary>
    private static List<string> SplitWords(string text)
    {
        var raw = new List<string>();
        var cur = new StringBuilder();
        char prev = ' ';
        foreach (char c in text)
        {
            if ((!char.IsLetterOrDigit(c) || (char.IsUpper(c) && char.IsLower(prev))) && cur.Length > 0)
            {
                raw.Add(cur.ToString().ToLowerInvariant());
                cur.Clear();
            }
            if (char.IsLetterOrDigit(c)) cur.Append(c);
            prev = c;
        }
        if (cur.Length > 0) raw.Add(cur.ToString().ToLowerInvariant());
        return raw;
    }

    // Anti Crash, items
    /// <summary>
    /// Barcode, title and tags of a crate as spaced lowercase words, cached
    /// once the crate resolves.
    /// </summary>
    private string CrateWords(string barcode)
    {
        // A single space means no " word " check can match an empty barcode.
        if (string.IsNullOrEmpty(barcode)) return " ";
        if (crateText.TryGetValue(barcode, out string text)) return text;
        string raw = barcode;
        bool found = false;
        try
        {
            SpawnableCrate crate = new SpawnableCrateReference(barcode).Crate;
            if (crate != null)
            {
                found = true;
                raw += " " + crate.Title;
                Il2CppSystem.Collections.Generic.List<string> tags = crate.Tags;
                if (tags != null) for (int i = 0; i < tags.Count; i++) raw += " " + tags[i];
            }
        }
        catch { }
        // Padding on both ends lets " word " checks find the first and last words.
        text = " " + string.Join(" ", SplitWords(CleanTags(raw))) + " ";
        if (found)
        {
            crateText[barcode] = text; // resolved: cache for good
            unresolvedCrates.Remove(barcode);
        }
        else unresolvedCrates.Add(barcode); // not loaded yet: retry once it is
        return text;
    }

    // Anti Crash, items
    /// <summary>
    /// Whether the crate resolved to its words.
    /// </summary>
    private bool CrateKnown(string barcode)
    {
        // The CrateWords call refreshes unresolvedCrates before the check.
        CrateWords(barcode);
        return !unresolvedCrates.Contains(barcode);
    }
    // Anti Crash, items
    /// <summary>
    /// A keyword as spaced lowercase words.
    /// </summary>
    private static string NormKeyword(string kw)
    {
        return string.Join(" ", SplitWords(kw ?? ""));
    }

    // Anti Crash, items
    /// <summary>
    /// Whole-word check, plurals in "s" and "es" included: "firearms" matches
    /// "firearm", "firearmesque" does not.
    /// </summary>
    private static bool HasKeyword(string words, string kw)
    {
        string p = NormKeyword(kw);
        if (p.Length == 0) return false;
        // A keyword of several words must appear as that exact phrase. Only the last word takes
        // the "s" or "es" ending.
        return words.Contains(" " + p + " ") || words.Contains(" " + p + "s ") || words.Contains(" " + p + "es ");
    }

    // Anti Crash, items
    /// <summary>
    /// The blocked keyword a crate matches, none when a safe word matches.
    /// A keyword not marked everywhere only counts for spawner spawns.
    /// </summary>
    private BlockedWord BlockedItemOf(string barcode, bool fromSpawner)
    {
        if (string.IsNullOrEmpty(barcode) || barcode == "?") return null;
        if (!itemMatch.TryGetValue(barcode, out BlockedWord bw))
        {
            bw = null;
            string words = CrateWords(barcode);
            // A safe word saves the crate.
            if (!AllowedItemWords.Any(a => HasKeyword(words, a)))
                foreach (BlockedWord x in blockedItems)
                {
                    if (x.On && HasKeyword(words, x.Word))
                    {
                        bw = x;
                        // Scanning goes on past the first match so that a keyword marked
                        // everywhere wins. Without one, the last match stands.
                        if (x.Everywhere) break;
                    }
                }
            // An unresolved crate with no match is not cached: it is judged
            // again once it is loaded.
            if (bw != null || !unresolvedCrates.Contains(barcode)) itemMatch[barcode] = bw;
        }
        if (bw == null) return null;
        if (bw.Everywhere || fromSpawner) return bw;
        return null;
    }

    // Anti Crash, items
    /// <summary>
    /// A keyword written by hand: "!" everywhere, "-" to let it through.
    /// </summary>
    private static BlockedWord ParseWord(string raw)
    {
        string t = (raw ?? "").Trim();
        var bw = new BlockedWord();
        // Prefixes may come in any order and repeat: "-!gun" and "!-gun" are both off and
        // everywhere. A keyword left empty after its prefixes gives null.
        while (t.Length > 0 && (t[0] == '-' || t[0] == '!'))
        {
            if (t[0] == '-') bw.On = false;
            if (t[0] == '!') bw.Everywhere = true;
            t = t.Substring(1);
        }
        bw.Word = t.Trim().ToLowerInvariant();
        return bw.Word.Length > 0 ? bw : null;
    }
}
