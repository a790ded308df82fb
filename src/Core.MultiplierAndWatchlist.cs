using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;
using HarmonyLib;
using BoneLib;

namespace FusionGuard;

public partial class Core : MelonMod
{
    // ---------- grab guard: remote grabs over the net ----------
    // A player whose hand holds us while it stays far from his own body is not
    // holding us with his hand: the grab is released and our flight stopped.
    private int grabsBlocked;

    // ---------- damage multiplier cheat ----------
    // Our own hits: k = damage / our gun's damageMultiplier, the last 15 per gun
    // and body part, saved to the guard folder as the damage reference.
    private void RecordMyHit(float dmg, bool head)
    {
        try
        {
            if (!detectDmgMult || dmg <= 0f) return;
            Gun g = MyHeldGun();
            if (g == null) return;
            float mult = 0f;
            try { var pd = g.defaultCartridge != null ? g.defaultCartridge.projectile : null;
                  if (pd != null) mult = pd.damageMultiplier; } catch { }
            // This rejects a near-zero multiplier, which would make k huge or infinite.
            if (mult <= 0.001f || float.IsNaN(mult)) return;
            // k removes the ammo's own multiplier. For example, 30 damage with damageMultiplier
            // 1.5 gives k 20, which is comparable across cartridges.
            float k = dmg / mult;
            if (k <= 0f || float.IsNaN(k) || float.IsInfinity(k)) return;
            string gk = GunKey(g);
            LoadDmgRef();
            string kp = gk + (head ? "|h" : "|b");
            if (!myDmgRef.TryGetValue(kp, out var l)) { l = new List<float>(); myDmgRef[kp] = l; }
            l.Add(k);
            if (l.Count > 15) l.RemoveAt(0);
            dmgRefDirty = true;
            var lst = dmgSamples[head ? 0 : 1];
            // Our own hits also enter the pool under our id. A shooter's own samples are excluded
            // only when he is the attacker being checked.
            lst.Add(new DmgSample { Shooter = PlayerIDManager.LocalSmallID, K = k, Gun = gk });
            if (lst.Count > MaxSamples) lst.RemoveAt(0);
            if (netDebug && NetAllow("myref", 2f))
                NetLog("MY HIT " + gk + " " + (head ? "head" : "body") + " : " + dmg.ToString("0.###")
                    + " dmg, k " + k.ToString("0.00") + " (" + l.Count + " saved)");
        }
        catch { }
    }
    private void LoadDmgRef()
    {
        // The flag is set before reading, so a bad file is not reread on every hit. Entries parsed
        // before an exception are kept.
        if (dmgRefLoaded) return;
        dmgRefLoaded = true;
        try
        {
            if (!File.Exists(DmgRefPath)) return;
            foreach (var line in File.ReadAllLines(DmgRefPath))
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                var p = line.Split('\t');
                if (p.Length < 2) continue;
                var vals = new List<float>();
                foreach (var s in p[1].Split(','))
                    if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)
                        && f > 0 && !float.IsInfinity(f)) vals.Add(f);
                // Only the last 15 values of a line are kept. A repeated key replaces the earlier
                // line.
                if (vals.Count > 0) myDmgRef[p[0].Trim()] = vals.Skip(Math.Max(0, vals.Count - 15)).ToList();
            }
        }
        catch (Exception e) { LoggerInstance.Warning("[DmgRef] read: " + e.Message); }
    }
    private void SaveDmgRefIfDirty()
    {
        if (!dmgRefDirty) return;
        // The flag is cleared before writing, so a failed write is not retried until the next
        // change.
        dmgRefDirty = false;
        try
        {
            var lines = new List<string> { "# FusionGuard damage reference: your own bullet hits (damage / damageMultiplier), per gun and body part" };
            foreach (var kv in myDmgRef.OrderBy(kv => kv.Key))
                lines.Add(kv.Key + "\t" + string.Join(",", kv.Value.Select(x => x.ToString("0.####", CultureInfo.InvariantCulture))));
            File.WriteAllLines(DmgRefPath, lines);
        }
        catch (Exception e) { LoggerInstance.Warning("[DmgRef] write: " + e.Message); }
    }
    // guns with saved ref hits (keys are "gun|h" / "gun|b", n >= 3 counts as a gun)
    private int DmgRefGuns()
    {
        LoadDmgRef();
        // A gun counts once if either its head or its body key has at least 3 hits.
        return myDmgRef.Where(kv => kv.Value.Count >= 3).Select(kv => kv.Key.Split('|')[0]).Distinct().Count();
    }
    private void ResetDmgRef()
    {
        LoadDmgRef();
        // Loading first sets dmgRefLoaded, so a later lazy load cannot bring the old file entries
        // back after the clear.
        myDmgRef.Clear();
        dmgSamples[0].Clear();
        dmgSamples[1].Clear();
        shooterRatios.Clear();
        multFlagged.Clear();
        dmgRefDirty = true;
        // This writes a file holding only the header line.
        SaveDmgRefIfDirty();
        Notify("Damage reference cleared: shoot a friend a few times with each gun to rebuild it", 3);
    }
    // OUR reference per gun and body part: our own median for this gun, otherwise
    // the median over our other guns when at least 3 of them agree within 1.5x.
    private float MyReference(string gk, bool head, out bool precise, out string src)
    {
        precise = false; src = null;
        LoadDmgRef();
        string part = head ? "|h" : "|b";
        if (myDmgRef.TryGetValue(gk + part, out var l) && l.Count >= 3)
        { precise = true; src = "your hits with this gun"; return Median(l); }
        var meds = myDmgRef.Where(kv => kv.Key.EndsWith(part) && kv.Value.Count >= 3)
            .Select(kv => Median(kv.Value)).Where(x => x > 0).ToList();
        // Medians of 10, 12 and 14 give 14/10 = 1.4 ≤ 1.5, so the reference is 12. Medians of 10,
        // 12 and 16 give 1.6, so the result is 0 and no reference is used.
        if (meds.Count >= 3 && meds.Max() / meds.Min() <= 1.5f)
        { precise = true; src = "your hits, " + meds.Count + " guns"; return Median(meds); }
        return 0f;
    }

    // A banned player trying to join is refused without notice: announce it,
    // at most once per account every 60 s.
    private void WarnBannedJoin(string plat, string name, string why)
    {
        if (!warnBannedJoin || !FusionCompat.Has(plat)) return;
        float now = Time.realtimeSinceStartup;
        // Repeated attempts by the same account inside 60 s are silent.
        if (bannedJoinAt.TryGetValue(plat, out float last) && now - last < 60f) return;
        bannedJoinAt[plat] = now;
        string who = string.IsNullOrEmpty(name) ? plat : name;
        AddLog(who + " (banned) tried to join your lobby: refused");
        SecNotify("banjoin" + plat, "/!\\ " + who + " (banned) tried to join your lobby: refused");
        SecLog("BANNED JOIN ATTEMPT " + who + " [" + plat + "] : " + why);
    }
    private void UpdateGrabGuard()
    {
        // Outside a server the grab list is cleared so no stale grab remains.
        if (!NetworkInfo.HasServer) { grabsOnMe.Clear(); return; }
        float now = Time.realtimeSinceStartup;
        for (int i = grabsOnMe.Count - 1; i >= 0; i--)
        {
            var g = grabsOnMe[i];
            if (!NetworkPlayerManager.TryGetPlayer(g.Sender, out var np) || np == null || !np.HasRig)
            { grabsOnMe.RemoveAt(i); continue; }
            var rig = np.RigRefs;
            Hand sendingHand = g.Hand == HandLeft ? rig.LeftHand : rig.RightHand;
            // the grip ended: keep watching for a fling for 2 s more
            if (sendingHand == null || !HoldsMe(sendingHand))
            { grabsOnMe.RemoveAt(i); flingWatchUntil = now + 2f; continue; }
            // the holding hand is measured against his own head
            if (antiRemoteGrab && !TrustedSmall(g.Sender))
            {
                // beyond his arm reach for over 1 s (after 1 s grace) is a remote grab
                var body = sendingHand.transform.position;
                // Without a head the distance is 0, so a missing head never counts as a remote
                // grab.
                try { if (rig.Head != null) body = rig.Head.position; } catch { }
                float d = Vector3.Distance(sendingHand.transform.position, body);
                // Any frame inside the grace period or within reach resets the timer. For example,
                // if the hand is far from 0.5 s onward, the timer starts at the first frame after
                // 1 s and the release comes at about 2 s.
                if (now - g.Since < 1f || d <= ReachOf(rig)) g.BadSince = -1f;
                else if (g.BadSince < 0f) g.BadSince = now;
                else if (now - g.BadSince >= 1f)
                {
                    string why = "his hand stayed " + d.ToString("0.0") + " m from his body";
                    // The entry is removed even if Detach throws.
                    try { np.Grabber.Detach(g.Hand); } catch { }
                    grabsOnMe.RemoveAt(i);
                    StopMyVelocity();
                    grabsBlocked++;
                    CombatWarn(g.Sender, "control",
                        "controls you (Black Hole / Fling): released",
                        "Player control: " + why, 2, 30f, 20f);
                }
            }
        }
        // while held, or shortly after a grip, a speed above the limit is stopped
        if (antiFling && (grabsOnMe.Count > 0 || now < flingWatchUntil))
        {
            float s = MySpeed();
            if (s > flingSpeed)
            {
                StopMyVelocity();
                flingsStopped++;
                // The speed is stopped every frame it exceeds the limit. Only the notice is
                // limited to one per 15 s.
                if (now - flingNotifyAt > 15f)
                {
                    flingNotifyAt = now;
                    Notify("Thrown at " + s.ToString("0") + " m/s: stopped", 2.0f);
                    AddLog("Fling stopped (" + s.ToString("0") + " m/s)");
                }
            }
        }
    }

    // ---------- watchlist ----------
    // the terms: split by commas, trimmed, lowercase, at least 2 chars, no duplicates
    private List<string> WatchTerms() => ((watchPref != null ? watchPref.Value : DefaultWatchlist) ?? "")
        .Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length >= 2).Distinct().ToList();

    // Unity tags (<b>...</b>) drop out of a rich-text nickname when matching and logging
    private static string NoTags(string s) => string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, "<.*?>", "");

    // a table term that IS a platform/account ID ("oculus.1234...")
    private static bool IsIdTerm(string t)
        => t.Length >= 15 && t.All(ch => char.IsLetterOrDigit(ch) || ch == '.') && t.Count(char.IsDigit) >= 6;

    // the matched term, or null: nicknames by substring, IDs by exact platform id
    private string WatchHit(string nick, string user, string plat = null)
    {
        string n = NoTags(nick).ToLowerInvariant(), u = NoTags(user).ToLowerInvariant();
        string pid = (plat ?? "").Trim().ToLowerInvariant();
        foreach (var t in WatchTerms())
        {
            // ID terms match only the exact platform id, never a substring of a nickname.
            if (IsIdTerm(t)) { if (pid.Length > 0 && pid == t) return "ID " + t; }
            else if (n.Contains(t) || u.Contains(t)) return t;
        }
        return null;
    }
    // a saved list older than version 2 gets the missing default terms once
    private void MigrateWatchlist()
    {
        if (watchPref == null || watchVer == null || watchVer.Value >= WatchlistVersion) return;
        var cur = WatchTerms();
        var added = new List<string>();
        foreach (var a in DefaultWatchlist.Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length >= 2))
            if (!cur.Contains(a)) { cur.Add(a); added.Add(a); }
        // The preference is rewritten only when terms were added. The version is always raised, so
        // defaults the user deletes later are not added back.
        if (added.Count > 0) watchPref.Value = string.Join(",", cur);
        watchVer.Value = WatchlistVersion;
        try { MelonLoader.MelonPreferences.Save(); } catch { }
        LoggerInstance.Msg("[Watchlist] updated" + (added.Count > 0 ? ": added " + string.Join(", ", added) : " (nothing to add)"));
    }

    private void AddWatch(string name)
    {
        name = (name ?? "").Trim().ToLowerInvariant();
        if (name.Length < 2 || watchPref == null) return;
        var cur = WatchTerms();
        if (!cur.Contains(name)) cur.Add(name);
        watchPref.Value = string.Join(",", cur);
        // Signatures of present players have not changed, so without this clear they would not be
        // checked against the new term.
        watchSeen.Clear();
        QueueSave();
        Notify("Watchlist: " + name + " added", 2);
    }

    // matches the players in our lobby; each player is checked again only when
    // his nickname, username or id changes
    private void ScanWatchlistInLobby()
    {
        if (!NetworkInfo.HasServer) { watchSeen.Clear(); return; }
        var present = new HashSet<byte>();
        // The player list is copied before iterating.
        foreach (var pid in PlayerIDManager.PlayerIDs.ToList())
        {
            if (pid == null || pid.IsMe) continue;
            // The id is recorded before the empty-metadata skip, so a present player's saved
            // signature is not dropped at the end of the scan.
            present.Add(pid.SmallID);
            string nick = "", user = "";
            try { nick = pid.Metadata.Nickname.GetValueOrEmpty(); user = pid.Metadata.Username.GetValueOrEmpty(); } catch { /* metadata not read yet, caught by the next scan */ }
            string plat = FusionCompat.Plat(pid);
            // nothing loaded yet (nickname/username/id all empty): check again next scan
            if (string.IsNullOrEmpty(nick) && string.IsNullOrEmpty(user) && !FusionCompat.Has(plat)) continue;
            string sig = nick + "|" + user + "|" + plat;
            // An unchanged signature means this player was already checked with the current data.
            if (watchSeen.TryGetValue(pid.SmallID, out var prev) && prev == sig) continue;
            watchSeen[pid.SmallID] = sig;
            string hit = WatchHit(nick, user, plat);
            if (hit == null) continue;
            string nm = GetName(pid, pid.SmallID);
            AddLog("WATCHLIST: " + nm + " is in your lobby (nickname \"" + NoTags(nick) + "\", username \"" + NoTags(user) + "\", ID " + FusionCompat.Plat(pid) + ")");
            Notify("/!\\ WATCHLIST: " + nm + " (" + hit + ") is in your lobby!", 6);
            SecLog("WATCHLIST IN LOBBY " + Who(pid, pid.SmallID) + " nick=\"" + NoTags(nick) + "\" user=\"" + NoTags(user) + "\"");
            RaiseAlert("watch", pid.SmallID,
                "Watchlist: \"" + hit + "\" (nick \"" + NoTags(nick) + "\", user \"" + NoTags(user) + "\")",
                null, false, true);
        }
        // and forget whoever has left, for the next join
        foreach (var id in watchSeen.Keys.Where(k => !present.Contains(k)).ToList()) watchSeen.Remove(id);
    }

    static string PropStr(object o, string prop)
    {
        // The property is read by name. The result is null when it is absent or throws, and
        // callers then fall back to LobbyName or Username.
        try { return o?.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance)?.GetValue(o)?.ToString(); }
        catch { return null; }
    }

    // The same list, matched against the players of listed lobbies. Observe-only.
    // May run off the main thread: uses a Stopwatch clock, a lock, and hands the
    // log and notification to the main thread; one report per lobby and player per 120 s.
    private static void LobbyInfoPostfix(LobbyMetadataInfo __result)
    {
        if (!GuardOn) return;
        Core c = Instance;
        if (c == null || !c.watchScanLobbies) return;
        try
        {
            LobbyInfo l = __result.LobbyInfo;
            PlayerInfo[] plist = l?.PlayerList?.Players;
            if (plist == null) return;
            // Seconds on the Stopwatch clock. It is compared only with other values from this same
            // clock in watchLobbyAt, so mixing in Time.realtimeSinceStartup would break the 120 s
            // window.
            float now = (float)((double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
            foreach (var pl in plist)
            {
                if (pl == null) continue;
                string hit = c.WatchHit(pl.Nickname, pl.Username, PropStr(pl, "PlatformID"));
                if (hit == null) continue;
                // A lobby or player without an id falls back to the lobby name or the username.
                string key = (PropStr(l, "LobbyID") ?? l.LobbyName) + "|" + (PropStr(pl, "PlatformID") ?? pl.Username);
                // The lock guards watchLobbyAt against concurrent postfix calls. The continue
                // inside it releases the lock as it leaves the block.
                lock (c.watchLobbyAt)
                {
                    if (c.watchLobbyAt.TryGetValue(key, out float last) && now - last < 120f) continue;
                    c.watchLobbyAt[key] = now;
                }
                string who = NoTags(string.IsNullOrEmpty(pl.Nickname) ? pl.Username : pl.Nickname);
                string user = NoTags(pl.Username);
                string lobby = NoTags(l.LobbyName) + " (host " + NoTags(l.LobbyHostName)
                    + (string.IsNullOrEmpty(l.LobbyCode) ? "" : ", code " + l.LobbyCode) + ")";
                // Every string is built before the hand-off, so the queued action reads no lobby
                // data later.
                RunOnMain(() =>
                {
                    c.AddLog("WATCHLIST: \"" + who + "\" (" + hit + ") is in the lobby " + lobby);
                    c.Notify("/!\\ WATCHLIST: " + who + " is in the lobby " + lobby, 6);
                    c.SecLog("WATCHLIST IN LOBBY LIST \"" + who + "\" user=\"" + user + "\" lobby=" + lobby);
                });
            }
        }
        catch { /* observation only; never disturbs a lobby read */ }
    }

    private static string BarcodeOf(Spawnable sp)
    {
        try { return sp?.crateRef?.Barcode?.ID; }
        catch { return null; }
    }

    // a gun's default magazine and cartridge barcodes count as its ammo; learned
    // from the guns players hold
    private void LearnGunAmmo(Gun g)
    {
        if (g == null) return;
        try
        {
            string m = BarcodeOf(g.defaultMagazine?.spawnable);
            if (!string.IsNullOrEmpty(m)) knownAmmo.Add(m);
            string c = BarcodeOf(g.defaultCartridge?.cartridgeSpawnable);
            if (!string.IsNullOrEmpty(c)) knownAmmo.Add(c);
        }
        catch { /* corpse mid-read */ }
    }
    private bool IsHeldGunAmmo(byte owner, string barcode)
    {
        if (string.IsNullOrEmpty(barcode)) return false;
        // Known ammo answers at once. Otherwise the owner's held guns teach their ammo and the
        // check is repeated.
        if (knownAmmo.Contains(barcode)) return true;
        try
        {
            if (!NetworkPlayerManager.TryGetPlayer(owner, out var np) || np == null || !np.HasRig) return false;
            Hand[] hands = { np.RigRefs.LeftHand, np.RigRefs.RightHand };
            foreach (var h in hands)
            {
                var go = HeldGO(h);
                if (go == null) continue;
                var g = go.GetComponentInParent<Gun>();
                if (g != null) LearnGunAmmo(g);
            }
        }
        catch { }
        return knownAmmo.Contains(barcode);
    }

    // ---------- damage multiplier cheat: hits on us vs the reference ----------
    // Samples of the other shooters' hits (head, body), at most 300 each.
    private const int MaxSamples = 300;

    private static Gun HeldGun(NetworkPlayer np, out GameObject heldGo)
    {
        heldGo = null;
        try
        {
            Hand[] hands = { np.RigRefs.LeftHand, np.RigRefs.RightHand };
            foreach (var h in hands)
            {
                var go = HeldGO(h);
                var g = go != null ? go.GetComponentInParent<Gun>() : null;
                if (g != null) { heldGo = go; return g; }
            }
        }
        catch { }
        return null;
    }
    // the gun's identity: its crate barcode, otherwise its name
    private static string GunKey(Gun g)
    {
        try
        {
            var pl = g.GetComponentInParent<Poolee>();
            // The crate barcode is preferred. Otherwise the object name is used, and "?" if even
            // that fails.
            string bc = pl != null && pl.SpawnableCrate != null ? pl.SpawnableCrate.Barcode.ID : null;
            if (!string.IsNullOrEmpty(bc)) return bc;
        }
        catch { }
        try { return g.name; }
        catch { return "?"; }
    }
    private static float Median(List<float> l)
    {
        if (l == null || l.Count == 0) return 0f;
        var s = l.OrderBy(x => x).ToList();
        // With an even count the median is the mean of the two middle values: [1,3,5,7] gives 4.
        return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) * 0.5f;
    }
    private string DmgRefPath => Path.Combine(GuardDir(), "damage_ref.txt");

    // the local player's own held gun, through BoneLib's hands
    private static Gun MyHeldGun()
    {
        try
        {
            // The right hand is checked first, so when both hold guns the right one is used.
            Hand[] hs = { BoneLib.Player.RightHand, BoneLib.Player.LeftHand };
            foreach (var h in hs)
            {
                var go = HeldGO(h);
                var g = go != null ? go.GetComponentInParent<Gun>() : null;
                if (g != null) return g;
            }
        }
        catch { }
        return null;
    }

    // a hit on us: k = damage / the shooter's gun damageMultiplier, compared with
    // the reference for that gun and body part; the median ratio of his last hits
    // warns, or above the higher threshold disarms him.
    private bool CheckDamageMultiplier(byte attacker, NetworkPlayer np, float dmg, bool headHit, out string reason)
    {
        reason = null;
        if (!detectDmgMult || dmg <= 0f) return false;
        var held = HeldGun(np, out var heldGo);
        if (held == null) return false;
        float mult = 0f;
        try
        {
            var pd = held.defaultCartridge != null ? held.defaultCartridge.projectile : null;
            if (pd != null) mult = pd.damageMultiplier;
        }
        catch { }
        if (mult <= 0.001f || float.IsNaN(mult)) return false;
        float now = Time.realtimeSinceStartup;
        float k = dmg / mult;
        string gk = GunKey(held);
        var lst = dmgSamples[headHit ? 0 : 1];
        bool trusted = TrustedSmall(attacker);
        // A shooter counts as flagged for 300 s after his last action.
        bool flagged = multFlagged.TryGetValue(attacker, out var flaggedAt) && now - flaggedAt < 300f;
        // the reference per part (head and body scale differently) and for THIS
        // gun: our own first, otherwise the other shooters' hits
        bool precise = false;
        string refsrc;
        float refk = MyReference(gk, headHit, out precise, out refsrc);
        // MyReference returns 0 when it has no reference, so any value near zero means there is
        // none.
        if (refk <= 1e-4f) // no own ref for this part yet: pool with the other shooters
        {
            // A same-gun reference needs 4 samples from at least 2 shooters, so no single other
            // shooter can set it alone. The all-guns fallback needs 10 samples from 3 shooters.
            var sameGun = lst.Where(x => x.Shooter != attacker && x.Gun == gk).ToList();
            var all = lst.Where(x => x.Shooter != attacker).ToList();
            if (sameGun.Count >= 4 && sameGun.Select(x => x.Shooter).Distinct().Count() >= 2)
            { refk = Median(sameGun.Select(x => x.K).ToList()); precise = true; refsrc = "others, same gun"; }
            else if (all.Count >= 10 && all.Select(x => x.Shooter).Distinct().Count() >= 3)
            { refk = Median(all.Select(x => x.K).ToList()); refsrc = "others, all guns"; }
        }
        bool refAssumed = false;
        if (refk <= 1e-4f)
        {
            // no reference at all: assume the normal bullet, k 1.0
            refk = 1f;
            refAssumed = true;
            refsrc = "normal bullet = k 1.0";
        }
        if (netDebug && NetAllow("mult" + attacker, 2f))
            NetLog("MULT " + NetWho(attacker) + " " + gk + " k " + k.ToString("0.00")
                + (refk > 1e-4f ? " vs ref " + refk.ToString("0.00") + " (" + refsrc + ") = x" + (k / refk).ToString("0.00")
                               : " : no reference yet (shoot a friend 3x with this gun)"));
        // Hits from trusted or recently flagged shooters never enter the pool. This keeps a
        // flagged shooter's boosted k out of the reference used for everyone else.
        if (!trusted && !flagged)
        {
            lst.Add(new DmgSample { Shooter = attacker, K = k, Gun = gk });
            if (lst.Count > MaxSamples) lst.RemoveAt(0);
        }
        if (refk <= 1e-4f || trusted) return false;
        float ratio = k / refk;
        if (!shooterRatios.TryGetValue(attacker, out var rs)) { rs = new List<float>(); shooterRatios[attacker] = rs; }
        rs.Add(ratio);
        if (rs.Count > 5) rs.RemoveAt(0);
        // A single hit never warns. With two ratios the median is their mean: 1.0 and 3.0 give
        // 2.0. Against a precise reference that is above warn 1.4 but not above act 2, so it only
        // warns.
        if (rs.Count < 2) return false;
        float med = Median(rs);
        // tighter thresholds with a precise reference
        float warn = precise ? 1.4f : 2.5f;
        float act = precise ? 2f : 4f;
        // With k 1.0 assumed, these thresholds replace both the precise and the pooled ones.
        if (refAssumed) { warn = 1.5f; act = 2.2f; }
        string w = "x" + med.ToString("0.0");
        if (med > act)
        {
            // For the next 300 s his hits stay out of the samples.
            multFlagged[attacker] = now;
            // The ratios are cleared so a new action needs at least two fresh hits.
            rs.Clear();
            multAlerts++;
            // Only the label depends on host status. DisarmPlayer is called either way.
            string how = LabFusion.Network.NetworkInfo.IsHost ? "gun removed" : "warning";
            DisarmPlayer(attacker, "damage multiplier " + w);
            CombatWarn(attacker, "dmgmult",
                "damage multiplier " + w + " → " + how,
                "Damage multiplier " + w + " (" + how + ")", 1, 60f, 30f);
            reason = "Damage multiplier " + w;
            return true;
        }
        if (med > warn) { multAlerts++; CombatWarn(attacker, "dmgmult", "damage multiplier " + w, "Damage multiplier " + w, 3, 60f, 60f); }
        return false;
    }

    private float RegenWait()
    {
        try
        {
            var hp = BoneLib.Player.RigManager?.health?.TryCast<Player_Health>();
            if (hp != null && hp.wait_Regen_t > 0.1f) return hp.wait_Regen_t;
        }
        catch { }
        // The fallback is 3 s when health cannot be read or its wait is 0.1 s or less.
        return 3f;
    }

}
