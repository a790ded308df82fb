/*
 * Builds one player's moderation page for the in-hand VR menu and carries out the admin actions
 * that page offers: freeze, teleport, bring, bring back, despawn and local hiding. It also
 * rebuilds the players, tools and pending pages, and positions and opens the hand menu on every
 * frame. Player pages capture a small ID and a platform ID. Their closures look the player up
 * again before acting, so an action never lands on whoever later takes that small ID. State is
 * shared through dictionaries keyed by platform ID (blocked, fxBlocked, trusted, voiceMute,
 * explosive lists) and by small ID (holds, frozen, tpBack, spawnedBy). Actions set adminDirty, and
 * RefreshAdmin reacts to it by rebuilding the pages.
 */
using MelonLoader;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using System.Linq;
using FusionGuard;
using System.Security.Cryptography;
using Il2CppSLZ.Bonelab;
using UnityEngine.Rendering;
using LabFusion.Extensions;

namespace FusionGuard
{
	public partial class Core : MelonMod
	{
	/// <summary>
	/// Turning particles off is refused while the player is on Block Spawns, because the particle
	/// toggle reads as on whenever blocked holds the platform ID. Blocking also drops trust, so a
	/// player is never both trusted and particle-blocked. adminDirty makes the next RefreshAdmin
	/// rebuild the pages.
	/// </summary>
	private void SetFxBlocked(string plat, string name, bool on) {
		if (!FusionCompat.Has(plat)) { Notify(name + "'s ID not found", 2f); return; }
		if (!on && blocked.ContainsKey(plat)) { Notify(name + " is on Block Spawns: remove that first", 2f); return; }
		if (on) { fxBlocked[plat] = name; trusted.Remove(plat); } else fxBlocked.Remove(plat);
		AddLog(name + (on ? ": particles blocked" : ": particles unblocked"));
		Notify(on ? name + "'s particles blocked" : name + "'s particles unblocked", 2f);
		adminDirty = true;
	}
	/// <summary>
	/// Trusting clears both block lists. Untrusting removes only the trust entry, and unlike
	/// SetFxBlocked it shows no notification, only a log line.
	/// </summary>
	private void SetTrusted(string plat, string name, bool on) {
		if (!FusionCompat.Has(plat)) { Notify(name + "'s ID not found", 2f); return; }
		if (on) { trusted[plat] = name; blocked.Remove(plat); fxBlocked.Remove(plat); } else trusted.Remove(plat);
		AddLog(name + (on ? " trusted" : " no longer trusted"));
		adminDirty = true;
	}

	/// <summary>
	/// Tag = pid lets RefreshAdmin find this page again among the rebuilt pages and restore it as
	/// the current page.
	/// </summary>
	private MenuPage BuildPlayerPage(LabFusion.Player.PlayerID pid, bool host) {
		string name = GetName(pid, pid.SmallID);
		byte small = pid.SmallID;
		string plat = FusionCompat.Plat(pid);
		MenuPage p = new MenuPage { Title = name, Parent = playersPage, NoSave = true, Tag = pid, Badge = () => 0 };
		// A small ID can be reused after a player leaves. This lookup returns the current PlayerID
		// only when its platform ID still equals the one captured when the page was built, and
		// null otherwise, so queued actions don't hit a newcomer.
		Func<LabFusion.Player.PlayerID> still = () => { var q = LabFusion.Player.PlayerIDManager.GetPlayerID(small); return (q != null && FusionCompat.Plat(q) == plat) ? q : null; };

		// --- info ---
		string pl = PlatformDetect.Get(plat);
		// Only the values "QUEST" and "?" are turned into friendlier text; any other detected
		// value is shown as it is.
		string pshow = pl == "QUEST" ? "Quest / Meta" : pl == "?" ? "unknown (asking Epic...)" : pl;
		string note = FusionCompat.StringIds ? "" : "  (Steam server)";
		// The FusionGuard version and platform appear only when ShowFgUsers is on; HasGuard
		// supplies both through out parameters.
		string fgShow = ShowFgUsers ? ("  |  " + (HasGuard(pid, out string fgVer, out string fgPlat) ? "FG " + fgVer + " (" + fgPlat + ")" : "no FusionGuard")) : "";
		p.Items.Add(Info("Platform: " + pshow + note + fgShow));
		// The suspect line appears only for a positive cheat score. Alert kinds are filtered to
		// this platform ID, "kick" entries are dropped and duplicates removed, so the kinds A, A,
		// kick show as "(A)".
		if (FusionCompat.Has(plat) && cheatScore.TryGetValue(plat, out int csc) && csc > 0) {
			List<string> kinds = alerts.Where(a => a.PlatformID == plat && a.Kind != "kick").Select(a => a.Kind).Distinct().ToList();
			p.Items.Add(Info("SUSPECT: " + csc + " detection(s)" + (kinds.Count > 0 ? " (" + string.Join(", ", kinds) + ")" : "")));
		}
		// With no recorded spawns TryGetValue leaves sc at 0, so the line reads "0 spawns".
		spawnCount.TryGetValue(small, out int sc);
		p.Items.Add(Info(sc + " spawns" + (holds.ContainsKey(small) ? "  |  ON HOLD" : "") + (pid.IsHost ? "  |  HOST" : "") + (HasSpawnPerm(pid) ? "  |  SPAWN PERM" : "") + (frozen.ContainsKey(small) ? "  |  FROZEN" : "")));

		// --- moderation ---
		bool canMod = CanModerate() && !pid.IsHost;
		if (host || canMod) p.Items.Add(Header("Moderation"));
		// These items are host-only because Bring sends the teleport itself and returns early for
		// non-hosts.
		if (host) {
			p.Items.Add(FreezeItem(still, small, name));
			p.Items.Add(Button("Freeze + TP To Me", TBlock, () => {
				var pidFresh = still();
				if (pidFresh == null) {
					Notify(name + " already left", 2f);
				} else {
					// SetFreeze is called only when the player is not already frozen, then the
					// player is brought and the open menu refreshed to show the new state.
					if (!frozen.ContainsKey(small)) SetFreeze(pidFresh, true);
					Bring(small, name);
					RefreshMenuIfOpen();
				}
			}));
			p.Items.Add(Button("Bring Here", TTrust, () => Bring(small, name)));
			// The item list is fixed at build time, so Bring Back only appears after a rebuild.
			// Bring sets adminDirty to trigger that rebuild.
			if (HasTpBack(small)) p.Items.Add(Button("Bring Back (where he was)", TTrust, () => BringBack(small, name)));
		}
		p.Items.Add(Button("Teleport To Him", TTrust, () => TeleportTo(small, name)));
		// The confirm key combines the action and the small ID, so each player's Kick and Ban keep
		// separate confirm states. Moderate returns null when the kick fails for lack of
		// permissions.
		if (canMod) p.Items.Add(Confirm("Kick " + name, "kick" + small, TRefuse, () => {
			var pidFresh = still();
			if (pidFresh == null) { Notify(name + " already left", 2f); return; }
			string kr = Moderate(pidFresh, false, "menu");
			AddLog(name + " : " + (kr ?? "kick failed (perms)"));
			if (kr == null) Notify("You don't have the perms to kick here", 2f);
		}));
		if (canMod) p.Items.Add(Confirm("Ban " + name, "ban" + small, TBlock, () => {
			var pidFresh = still();
			if (pidFresh == null) { Notify(name + " already left", 2f); return; }
			string br = Moderate(pidFresh, true, "menu");
			AddLog(name + " : " + (br ?? "ban failed (perms)"));
			if (br == null) Notify("You don't have the perms to ban here", 2f);
		}));

		// --- local block ---
		p.Items.Add(Header("Spawns"));
		// Toggle getters read the dictionaries at draw time, so the shown state follows changes
		// made elsewhere.
		p.Items.Add(Toggle("Block Spawns", () => FusionCompat.Has(plat) && blocked.ContainsKey(plat), v => SetBlocked(plat, name, small, v)));
		p.Items.Add(Toggle("Block Particles", () => FusionCompat.Has(plat) && (blocked.ContainsKey(plat) || fxBlocked.ContainsKey(plat)), v => SetFxBlocked(plat, name, v)));
		// ExplosiveModeOf gives an index from 0 to 2 into the labels. A press advances it modulo 3
		// (Ask, then Trusted, then Blocked, then Ask). Both sets are cleared first, so the player
		// is in at most one of them.
		p.Items.Add(Cycle("Explosives", () => new[] { "Ask", "Trusted", "Blocked" }[ExplosiveModeOf(plat)], () => {
			if (!FusionCompat.Has(plat)) return;
			int ne = (ExplosiveModeOf(plat) + 1) % 3;
			explosiveTrusted.Remove(plat); explosiveBlocked.Remove(plat);
			if (ne == 1) explosiveTrusted[plat] = name; if (ne == 2) explosiveBlocked[plat] = name;
			AddLog(name + " : explosives " + new[] { "need approval", "allowed", "blocked" }[ne]);
		}));
		p.Items.Add(Button("Clear Their Particles", TRefuse, () => ClearParticlesOf(small, name)));
		// Despawning affects every client, so it is host-only and needs a confirm; clearing
		// particles is not gated.
		if (host) p.Items.Add(Confirm("Despawn Their Stuff", "despawn" + small, TRefuse, () => DespawnPlayerStuff(small, name)));

		// --- trust ---
		p.Items.Add(Header("Trust & voice"));
		p.Items.Add(Toggle("Trusted", () => FusionCompat.Has(plat) && trusted.ContainsKey(plat), v => SetTrusted(plat, name, v)));
		// A missing entry counts as 0 ("On"). The Clamp keeps the label index inside the three
		// labels for any stored value.
		p.Items.Add(Cycle("Voice", () => { int vm = FusionCompat.Has(plat) && voiceMute.TryGetValue(plat, out int tv) ? tv : 0; return new[] { "On", "Muted (me)", "Muted (everyone)" }[Mathf.Clamp(vm, 0, 2)]; }, () => {
			if (!FusionCompat.Has(plat)) return;
			// Non-hosts cycle only between 0 and 1, and hosts through all three states. A non-host
			// holding a stored 2 goes to (2+1)%2 = 1, and the host going from 2 to 0 removes the
			// entry.
			voiceMute.TryGetValue(plat, out int vm); vm = (vm + 1) % ((LabFusion.Network.NetworkInfo.IsHost) ? 3 : 2);
			if (vm == 0) voiceMute.Remove(plat); else voiceMute[plat] = vm;
			AddLog(name + " : voice " + new[] { "on", "muted for you", "muted for everyone" }[vm]);
		}));
		// The permission index wraps after 2. The Fusion username is preferred and the display
		// name used when it is empty. Getter errors show "?" and setter errors are logged as
		// warnings.
		if (host && FusionCompat.Has(plat)) {
			p.Items.Add(Cycle("Fusion Perm", () => { try { var pm = FusionCompat.FetchPermission(plat); return PermNames[PermIndex(pm)]; } catch { return "?"; } },
				() => { try { var pm = FusionCompat.FetchPermission(plat); int pi = PermIndex(pm) + 1; if (pi > 2) pi = 0; string pn = pid.Metadata.Username.GetValueOrEmpty(); FusionCompat.SetPermission(plat, string.IsNullOrEmpty(pn) ? name : pn, PermFromIndex(pi)); AddLog(name + " : Fusion perm " + PermNames[pi]); }
					catch (Exception e) { LoggerInstance.Warning("[Admin] perm : " + e.Message); } }));
		}
		return p;
	}

	// ---------------- admin actions ----------------
	private static Vector3 FeetOf(RigManager rm) {
		// Each fallback has its own try, so a failure drops to the next: the feet transform, then
		// the head 1.5 m lower, then the rig root.
		try { if (rm.physicsRig != null && rm.physicsRig.feet != null) return rm.physicsRig.feet.transform.position; } catch { }
		try { var h = (rm.physicsRig != null) ? rm.physicsRig.m_head : null; if (h != null) return h.position - Vector3.up * 1.5f; } catch { }
		return rm.transform.position;
	}
	private bool TryGetPlayerPos(byte small, out Vector3 pos) {
		pos = Vector3.zero;
		// Returns false when the network player is unknown or has no rig yet, which callers report
		// as not loaded.
		try { if (LabFusion.Entities.NetworkPlayerManager.TryGetPlayer(small, out var np) && np != null && np.HasRig) { pos = FeetOf(np.RigRefs.RigManager); return true; } } catch { }
		return false;
	}
	private void TeleportTo(byte small, string name) {
		var rm = BoneLib.Player.RigManager; if (rm == null) return;
		if (!TryGetPlayerPos(small, out var pos)) { Notify(name + " not found (not loaded yet?)", 2f); return; }
		// The 0.1 m lift puts the arrival point just above the target's feet rather than at them.
		try { rm.TeleportToPosition(pos + Vector3.up * 0.1f, true); Notify("Teleported to " + name, 1.5f); }
		catch (Exception e) { LoggerInstance.Warning("[Admin] tp : " + e.Message); }
	}
	/// <summary>
	/// A saved return point counts only if its stored platform ID is missing or still matches the
	/// current holder of the small ID. An entry left by a previous occupant of that ID is ignored.
	/// </summary>
	private bool HasTpBack(byte small) {
		if (!tpBack.TryGetValue(small, out var tb)) return false;
		string cur = FusionCompat.Plat(LabFusion.Player.PlayerIDManager.GetPlayerID(small));
		return !FusionCompat.Has(tb.Plat) || tb.Plat == cur;
	}
	private void BringBack(byte small, string name) {
		if (!LabFusion.Network.NetworkInfo.IsHost) { Notify("Bring Back: only when you are host", 2f); return; }
		// A stale entry is removed here, so the menu stops offering it after the next rebuild.
		if (!HasTpBack(small)) { tpBack.Remove(small); Notify(name + ": no position to bring him back to", 2f); return; }
		// The entry is consumed, so each saved position can be used for one Bring Back.
		var tb = tpBack[small]; tpBack.Remove(small);
		LabFusion.Senders.PlayerSender.SendPlayerTeleport(small, tb.Pos + Vector3.up * 0.1f);
		AddLog(name + " sent back where he was"); Notify(name + " sent back where he was", 2f); adminDirty = true;
	}
	/// <summary>
	/// The destination is your feet pushed 1.2 m along the camera's forward with y zeroed, so
	/// looking up or down doesn't change the height. The push is skipped when looking almost
	/// straight up or down, where the flattened vector is near zero.
	/// </summary>
	private void Bring(byte small, string name) {
		var rm = BoneLib.Player.RigManager;
		if (rm == null || !LabFusion.Network.NetworkInfo.IsHost) return;
		Vector3 dest = FeetOf(rm);
		try { var cam = FindHeadCamera(); if (cam != null) { Vector3 f = cam.transform.forward; f.y = 0f; if (f.sqrMagnitude > 0.001f) dest += f.normalized * 1.2f; } } catch { }
		// A new origin is stored only when there is no valid entry, or when the player is more
		// than 5 m from where he was last sent. If he was brought to D1 and has not moved, a
		// second Bring keeps the first origin, so Bring Back returns him to where he stood before
		// any bring. SentTo always takes the new destination.
		try { if (TryGetPlayerPos(small, out var repos) && (!(tpBack.TryGetValue(small, out var oldtb) && HasTpBack(small)) || Vector3.Distance(repos, oldtb.SentTo) > 5f)) tpBack[small] = new TpBack { Pos = repos, Plat = FusionCompat.Plat(LabFusion.Player.PlayerIDManager.GetPlayerID(small)) }; if (tpBack.TryGetValue(small, out var tb)) tb.SentTo = dest; } catch { }
		LabFusion.Senders.PlayerSender.SendPlayerTeleport(small, dest + Vector3.up * 0.1f);
		AddLog(name + " brought to you"); adminDirty = true;
	}
	/// <summary>
	/// Candidates come from two sources: entities recorded in spawnedBy for this small ID that are
	/// unowned or still his, and every registered entity he currently owns. The HashSet removes
	/// overlaps. Only network props with a pooled component are despawned, and n counts just those.
	/// </summary>
	private void DespawnPlayerStuff(byte small, string name) {
		if (!LabFusion.Network.NetworkInfo.IsHost) return;
		var targets = new HashSet<LabFusion.Entities.NetworkEntity>();
		var idm = LabFusion.Entities.NetworkEntityManager.IDManager.RegisteredEntities;
		if (spawnedBy.TryGetValue(small, out var ent)) foreach (var id in ent) { try { var e = idm.GetEntity(id); if (e != null && (!e.HasOwner || e.OwnerID.SmallID == small)) targets.Add(e); } catch { } }
		foreach (var e in idm.EntityIDLookup.Keys.ToList()) { try { if (e != null && e.HasOwner && e.OwnerID.SmallID == small) targets.Add(e); } catch { } }
		int n = 0;
		foreach (var e in targets) { try {
			if (e.GetExtender<LabFusion.Entities.NetworkProp>() == null) continue;
			var pe = e.GetExtender<LabFusion.Marrow.Extenders.PooleeExtender>();
			if (pe == null || pe.Component == null) continue;
			pe.Component.Despawn(); n++;
		} catch { } }
		// The spawn record is emptied even for entries that were skipped, so a later despawn looks
		// only at newer spawns and current ownership.
		if (spawnedBy.ContainsKey(small)) spawnedBy[small].Clear();
		AddLog(name + ": " + n + " props despawned"); Notify(n + " props from " + name + " despawned", 2f);
	}
	/// <summary>Hide locally only the spawner's props, not yours, not the level, not gamemode circuits.</summary>
	private void ClearMapLocal() {
		// Objects are only deactivated on this client. They are kept in hiddenProps for
		// ShowHiddenLocal. Objects already inactive are skipped, so they aren't listed twice and
		// aren't later switched on by Show.
		int n = 0;
		try {
			var idm = LabFusion.Entities.NetworkEntityManager.IDManager.RegisteredEntities;
			foreach (var e in idm.EntityIDLookup.Keys.ToList()) {
				try {
					if (e == null || e.GetExtender<LabFusion.Entities.NetworkProp>() == null) continue;
					if (e.GetExtender<LabFusion.Marrow.Extenders.CircuitSocketExtender>() != null) continue; // gamemode circuit
					if (e.HasOwner && e.OwnerID.IsMe) continue; // your stuff
					var pe = e.GetExtender<LabFusion.Marrow.Extenders.PooleeExtender>();
					if (pe == null || pe.Component == null) continue;
					var go = pe.Component.gameObject;
					if (go == null || !go.activeSelf) continue;
					go.SetActive(false);
					hiddenProps.Add(go); n++;
				} catch { }
			}
		} catch (Exception e) { LoggerInstance.Warning("[Admin] clear local : " + e.Message); }
		AddLog(n + " props hidden for you (Clear Map Local)"); Notify(n + " props hidden for you", 2f); adminDirty = true;
	}
	/// <summary>
	/// Destroyed objects are skipped and not counted, and the list is cleared in every case.
	/// </summary>
	private void ShowHiddenLocal() {
		int n = 0;
		foreach (var go in hiddenProps) { try { if (go != null) { go.SetActive(true); n++; } } catch { } }
		hiddenProps.Clear();
		Notify(n + " props shown again", 2f); adminDirty = true;
	}

	/// <summary>
	/// The signature holds the host flag, each player's small ID, platform ID and detected platform
	/// (blank for yourself), plus sorted frozen and trusted keys. Sorting makes it independent of
	/// dictionary order. The rebuild runs when forced, when the signature changed, or when
	/// adminDirty is set.
	/// </summary>
	private void RefreshAdmin(bool force) {
		string sig = LabFusion.Network.NetworkInfo.IsHost + "|" + string.Join(",", LabFusion.Player.PlayerIDManager.PlayerIDs.ToList().Where(x => x != null).Select(x => x.SmallID + ":" + FusionCompat.Plat(x) + ":" + (x.IsMe ? "" : PlatformDetect.Get(FusionCompat.Plat(x))))) + "|F" + string.Join(",", frozen.Keys.OrderBy(k => k)) + "|T" + string.Join(",", trusted.Keys.OrderBy(k => k));
		bool changed = sig != boneAdminSig;
		if (!force && !changed && !adminDirty) return;
		adminDirty = false;
		// The current page's tag and scroll are saved because BuildPlayersPage and BuildToolsPage
		// create new page objects. The new subpage is found by Tag.Equals, and the list page is
		// used when that player is gone.
		MenuPage cur = currentPage;
		object tag = cur?.Tag; int scroll = cur?.Scroll ?? 0;
		MenuPage players = null;
		if (cur != null && (cur.Parent == playersPage || cur.Parent == toolsPage)) players = cur.Parent;
		bool inPlayers = cur != null && (cur == playersPage || cur == toolsPage || players != null);
		BuildPlayersPage(); BuildToolsPage();
		if (players != null && tag != null) {
			MenuPage sub = null; foreach (var it in players.Items) if (it.Target != null && it.Target.Tag != null && it.Target.Tag.Equals(tag)) sub = it.Target;
			if (sub != null) sub.Scroll = scroll;
			currentPage = sub ?? players;
		}
		// The visible menu is rebuilt only if it shows one of these pages or home.
		if (menuRoot != null && menuRoot.activeSelf && (inPlayers || currentPage == homePage)) RebuildMenu();
		// Bone pages and hold cleanup run only on a real signature change, not for a plain
		// adminDirty.
		if (changed) {
			boneAdminSig = sig;
			RebuildBoneDynamic();
			// holds of players who left get automatically released
			foreach (var h in holds.Values.ToList()) if (LabFusion.Player.PlayerIDManager.GetPlayerID(h.SmallID) == null) { holds.Remove(h.SmallID); holdsDirty = true; }
		}
	}
	/// <summary>
	/// Tags are compared by reference here, so the subpage is restored only if the rebuilt pending
	/// page reuses the same tag object. adminDirty is set so the admin pages update on the next
	/// RefreshAdmin.
	/// </summary>
	private void RefreshPending(bool force) {
		if (!holdsDirty && !force) return;
		holdsDirty = false;
		object tag = currentPage?.Tag;
		bool inPend = currentPage != null && currentPage.Parent == pendingPage;
		RefreshPendingPage();
		adminDirty = true;
		if (inPend && tag != null) {
			MenuPage sh = null; foreach (var it in pendingPage.Items) if (it.Target != null && it.Target.Tag == tag) sh = it.Target;
			currentPage = sh ?? pendingPage;
		}
		if (menuRoot != null && menuRoot.activeSelf && (inPend || currentPage == pendingPage || currentPage == homePage)) RebuildMenu();
		RebuildBonePending();
	}
	/// <summary>
	/// Jumps straight to the hold's own page only when it is the single hold; otherwise it shows
	/// the pending list.
	/// </summary>
	private void OpenHoldPage(PlayerHold h) { currentPage = pendingPage; if (holds.Count==1&&h!=null){foreach(var it in pendingPage.Items)if(it.Target!=null&&it.Target.Tag==h)currentPage=it.Target;} if (menuRoot!=null&&menuRoot.activeSelf) RebuildMenu(); }
	private void OpenTagPage(object tag) {
		currentPage = pendingPage;
		foreach (var it in pendingPage.Items) if (it.Target != null && it.Target.Tag == tag) currentPage = it.Target;
		if (menuRoot != null && menuRoot.activeSelf) RebuildMenu();
	}

	// ---------------- in-game menu ----------------

	private string BindName() { bool left = menuHand == 0; string by = left ? "Y" : "B"; string bx = left ? "X" : "A"; switch (menuBind) { case 0: return bx + " + " + by; case 1: return "Stick + " + by; case 2: return "Stick Click"; case 3: return by; default: return "Off"; } }
	/// <summary>
	/// menuHand 0 puts the menu on the left hand and the pointer on the right; any other value
	/// swaps them.
	/// </summary>
	private Hand MenuHand(RigManager rm) { return menuHand == 0 ? rm.physicsRig.leftHand : rm.physicsRig.rightHand; }
	private Hand PointerHand(RigManager rm) { return menuHand == 0 ? rm.physicsRig.rightHand : rm.physicsRig.leftHand; }
	/// <summary>
	/// menuBind 0 to 3 mean A+B, stick+B, stick click and B alone, read on the menu hand's
	/// controller; 4 is off. Exceptions count as not pressed.
	/// </summary>
	private bool ReadCombo(Hand hand) {
		if (hand == null || menuBind == 4) return false;
		var c = hand.Controller; if (c == null) return false;
		try {
			bool a = c.GetAButton(), b = c.GetBButton(), st = c.GetThumbStick();
			switch (menuBind) { case 0: return a && b; case 1: return st && b; case 2: return st; default: return b; }
		} catch { return false; }
	}
	/// <summary>
	/// touchSafety 1 gives longer settle and dwell times, 0.5 s and 0.12 s instead of 0.3 s and
	/// 0.04 s.
	/// </summary>
	private float SettleTime() { return touchSafety == 1 ? 0.5f : 0.3f; }
	private float DwellTime() { return touchSafety == 1 ? 0.12f : 0.04f; }
	/// <summary>
	/// Opening resumes the last page and sets pressLock and a settle deadline, so a finger already
	/// on the panel doesn't press a button. Closing saves the page to resume unless the menu was
	/// opened automatically, so auto-opens don't overwrite the user's place.
	/// </summary>
	private void SetMenuOpen(bool open) {
		menuOpen = open;
		if (open) { currentPage = ResumeTarget(); pressLock = true; armedBtn = null; approachBtn = null; settleUntil = Time.time + SettleTime(); }
		else { if (!menuAutoOpened) resumePage = currentPage; menuAutoOpened = false; armedBtn = null; approachBtn = null; }
	}

	// where a reopened menu go back to (page kept)
	private MenuPage ResumeTarget() {
		// Pages may have been rebuilt since closing. Home's tree is walked and the saved page
		// returned if still reachable; otherwise a reachable page with the same title and parent
		// title is used, then each ancestor is tried in turn. Home is returned as the last resort
		// and on any exception.
		MenuPage r = resumePage;
		if (r == null || homePage == null) return homePage;
		try {
			List<MenuPage> pages = new List<MenuPage>();
			HashSet<MenuPage> visited = new HashSet<MenuPage>();
			Stack<MenuPage> st = new Stack<MenuPage>(); st.Push(homePage);
			// "visited" holds every page already walked, so a page reached twice is walked only once.
			while (st.Count > 0) { MenuPage q = st.Pop(); if (q == null || !visited.Add(q)) continue; pages.Add(q); foreach (var it in q.Items) if (it.Kind == ItemKind.Page && it.Target != null) st.Push(it.Target); }
			MenuPage cur = r;
			while (cur != null) { if (visited.Contains(cur)) return cur; MenuPage c = pages.FirstOrDefault(x => x.Title == cur.Title && x.Parent != null && cur.Parent != null && x.Parent.Title == cur.Parent.Title); if (c != null) return c; cur = cur.Parent; }
		} catch { }
		return homePage;
	}


	private void UpdateHandMenu(RigManager rm) {
		if (rm.physicsRig == null) return;
		bool combo = ReadCombo(MenuHand(rm));
		// The menu toggles only on the press edge, so holding the combo doesn't flip it every
		// frame.
		if (combo && !lastCombo) { SetMenuOpen(!menuOpen); Haptic(MenuHand(rm), 0.05f, 0.5f); if (menuOpen) MarkTutorialDone(); }
		lastCombo = combo;
		// The open fraction moves 7 units per second, so a full open or close takes about 0.14 s.
		menuAnim = Mathf.MoveTowards(menuAnim, menuOpen ? 1f : 0f, Time.deltaTime * 7f);

		// Tutorial hint errors are logged at most once every 10 seconds.
		try { UpdateHint(rm); } catch (Exception e) { if (Time.time >= nextHintErr) { nextHintErr = Time.time + 10f; LoggerInstance.Warning("[Tutorial] " + e.Message); } }
		try { FlushUpdateNotify(); } catch { }

		if (menuAnim <= 0f) { if (menuRoot != null) menuRoot.SetActive(false); if (pointerBall != null) pointerBall.SetActive(false); return; }
		if (menuRoot == null) CreateMenuRoot();
		if (!menuRoot.activeSelf) { menuRoot.SetActive(true); RebuildMenu(); }
		if (pointerBall == null) CreatePointer();
		pointerBall.SetActive(true);
		// The menu is rebuilt when a confirm arms or expires, so the confirm button's look changes
		// without any other input.
		bool armed = confirmKey != null && Time.time < confirmUntil;
		if (armed != lastArmedState) RebuildMenu();
		PlaceMenu(rm);
		// An accent index past the preset list means a computed colour, which is pushed to every
		// accent renderer and text on each frame.
		if (menuAccent >= AccentColors.Length) {
			Color ac = Accent();
			foreach (var r in accentRends) { try { if (r != null) SetMatColor(r.sharedMaterial, ac); } catch { } }
			foreach (var tm in accentTexts) { try { if (tm != null) tm.color = ac; } catch { } }
		}
		Vector3 tip = FingerTip(rm);
		pointerBall.transform.position = tip;
		pointerBall.transform.localScale = Vector3.one * 0.014f * menuSize;
		// Touches are handled only when fully open, never during the open animation.
		if (menuAnim >= 1f) HandleTouch(rm, tip);
	}

	private void CreateMenuRoot() {
		menuRoot = new GameObject("FG_HandMenu"); menuRoot.layer = 0;
		RebuildMenu();
	}
	/// <summary>
	/// The collider is removed so the fingertip sphere never touches physics; its shadows are off.
	/// </summary>
	private void CreatePointer() {
		pointerBall = GameObject.CreatePrimitive(PrimitiveType.Sphere);
		pointerBall.name = "FG_MenuPointer"; pointerBall.layer = 0;
		KillCollider(pointerBall);
		pointerRend = pointerBall.GetComponent<Renderer>();
		pointerRend.shadowCastingMode = ShadowCastingMode.Off; pointerRend.receiveShadows = false;
		pointerRend.sharedMaterial = MakeMat(Color.white, 4010, false);
	}
	/// <summary>
	/// The target sits 0.205 m × menuSize above the palm. Its rotation looks along the
	/// camera-to-menu direction, with the camera forward as a fallback when they coincide.
	/// </summary>
	private void PlaceMenu(RigManager rm) {
		Camera cam = FindHeadCamera(); Hand hand = MenuHand(rm);
		if (cam == null || hand == null) return;
		Transform pt = hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform;
		Vector3 tgt = pt.position + Vector3.up * 0.205f * menuSize;
		Vector3 fwd = tgt - cam.transform.position;
		if (fwd.sqrMagnitude < 0.0001f) fwd = cam.transform.forward;
		Quaternion tgtRot = Quaternion.LookRotation(fwd, Vector3.up);
		// 1 − e^(−22·dt) smooths the same amount at any frame rate; at 90 fps (dt ≈ 0.011) each
		// frame closes about 22% of the gap.
		float lerp = 1f - Mathf.Exp(-22f * Time.deltaTime);
		Transform mr = menuRoot.transform;
		// The menu snaps instead of easing when just opening or when more than 1 m away, for
		// example after a teleport.
		if (menuAnim < 0.05f || Vector3.Distance(mr.position, tgt) > 1f) { mr.position = tgt; mr.rotation = tgtRot; }
		else { mr.position = Vector3.Lerp(mr.position, tgt, lerp); mr.rotation = Quaternion.Slerp(mr.rotation, tgtRot, lerp); }
		// Cubic ease-out of the open fraction, so at 0.5 the scale is 1 − 0.5³ = 0.875. The 0.001
		// floor keeps the scale from reaching zero.
		float pop = 1f - Mathf.Pow(1f - menuAnim, 3f);
		mr.localScale = Vector3.one * menuSize * Mathf.Max(pop, 0.001f);
	}
	}
}
