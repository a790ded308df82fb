using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using MelonLoader;
using BoneLib;
using HarmonyLib;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Serialization;
using LabFusion.Senders;
using LabFusion.Entities;
using LabFusion.Representation;
using LabFusion.Voice;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
		// ==================== FEATURES ====================
		private void SendEveryoneBack()
		{
			// Turning no one back while a client avoids acting on state only the host controls.
			if (!NetworkInfo.IsHost) { Notify("Only when you are host", 2f); return; }
			int n = 0;
			// A snapshot, so players leaving while they are sent back do not break the loop.
			foreach (PlayerID pid in PlayerIDManager.PlayerIDs.ToList())
			{
				if (pid == null || pid.IsMe || !HasTpBack(pid.SmallID)) continue;
				// One failing player does not stop the others, and is not counted in n.
				try { BringBack(pid.SmallID, GetName(pid, pid.SmallID)); n++; } catch (Exception) { }
			}
			Notify(n > 0 ? n + " player(s) sent back where they were" : "Nobody to send back", 2.5f);
			adminDirty = true;
		}

		private void ToggleMegaphone()
		{
			// Only switching ON is gated; switching OFF, or either way outside a server, is always
			// allowed.
			if (!megaphone && NetworkInfo.HasServer && !NetworkInfo.IsHost && (int)MyLevel() < (int)PermissionLevel.OPERATOR)
			{
				Notify("Megaphone: you need to be host, Operator or Owner", 2.5f);
				return;
			}
			megaphone = !megaphone;
			try { LocalPlayer.Metadata.Metadata.TrySetMetadata(MegaKey, megaphone ? "1" : "0"); }
			catch (Exception) { }
			// Zero makes the next UpdateGuardLink run at once instead of waiting up to 30 s.
			guardTimer = 0;     // re-announce right away
			string who = ShowFgUsers ? MegaListeners() : "players with FusionGuard hear you everywhere";
			AddLog(megaphone ? "Megaphone ON: " + who : "Megaphone OFF");
			Notify(megaphone ? "Megaphone ON: " + who : "Megaphone OFF", 3.5f);
			adminDirty = true;
		}

		/// <summary>Who actually hears you.</summary>
		private string MegaListeners()
		{
			// Only up to 3 missing names are listed; "..." marks more. Example: 5 others, 1 with
			// FusionGuard, gives 3 names plus "...".
			int heard = 0, total = 0;
			List<string> others = new List<string>();
			try
			{
				foreach (PlayerID pid in PlayerIDManager.PlayerIDs.ToList())
				{
					if (pid == null || pid.IsMe) continue;
					total++;
					string p, v;
					if (HasGuard(pid, out p, out v)) heard++;
					else if (others.Count < 3) others.Add(GetName(pid, pid.SmallID));
				}
			}
			catch (Exception) { }
			if (total == 0) return "nobody else here";
			if (heard == total) return "all " + total + " player(s) hear you everywhere";
			return heard + " of " + total + " player(s) hear you everywhere (the others need FusionGuard"
				+ (others.Count > 0 ? ": " + string.Join(", ", others) + (total - heard > others.Count ? "..." : "") : "") + ")";
		}

		private bool IsMegaphone(byte small)
		{
			// The local voice is never treated as a megaphone.
			if (small == PlayerIDManager.LocalSmallID) return false;
			float now = Time.realtimeSinceStartup;
			KeyValuePair<float, bool> kv;
			// The metadata check runs on every voice update, so each result is reused for 1 s.
			// Example: an entry from t=10.2 serves until t=11.2.
			if (megaCache.TryGetValue(small, out kv) && now - kv.Key < 1f) return kv.Value;
			bool m = false;
			try
			{
				PlayerID pid = PlayerIDManager.GetPlayerID(small);
				string s;
				if (pid != null && pid.Metadata.Metadata.TryGetMetadata(MegaKey, out s) && s == "1"
					&& (pid.IsHost || (int)LevelOf(pid) >= (int)PermissionLevel.OPERATOR))
					m = true;     // the host is never spoofable
			}
			catch (Exception) { }
			megaCache[small] = new KeyValuePair<float, bool>(now, m);
			return m;
		}

		/// <summary>After each voice update: the voice of a megaphone user is unmuted, made
		/// non-spatial and unfiltered, so it is heard everywhere. Reverted when the megaphone stops.</summary>
		private static void VoiceRangePostfix(RigVoiceSource __instance)
		{
			Core c = Core.Instance;
			if (c == null || __instance == null) return;
			try
			{
				VoiceSource vs = __instance.VoiceSource;
				if (vs == null) return;
				int vid = vs.ID;
				AudioSource a = vs.AudioSource;
				if (a == null) return;
				// Ids outside 0..255 are rejected because a byte cast would wrap them (256 would
				// become 0).
				bool mega = GuardOn && vid >= 0 && vid < 256 && c.IsMegaphone((byte)vid);
				if (mega)
				{
					// A voice can be left muted or filtered: unmute it and open the low-pass filter.
					vs.Muted = false;
					a.spatialBlend = 0f;
					try { AudioLowPassFilter lpf = __instance.LowPassFilter; if (lpf != null) lpf.cutoffFrequency = 22000f; }
					catch (Exception) { }
					// Tracks changed voices so spatialBlend is set back to 1 only for those, once,
					// when the megaphone stops.
					c.megaApplied.Add(vid);
				}
				else if (c.megaApplied.Remove(vid)) a.spatialBlend = 1f;
			}
			catch (Exception) { }
		}

		// ==================== FUSIONGUARD USER DETECTION ====================
		private void UpdateGuardLink(float dt)
		{
			guardTimer -= dt;
			if (guardTimer > 0) return;
			// ANNOUNCE (mutual discovery): re-check every 5 s, back off to 30 s after repeated failed writes.
			guardTimer = guardTries > 3 ? 30f : 5f;
			// Outside a server the counters and seen sets are cleared, so the next server
			// re-announces and re-reports everyone.
			if (!NetworkInfo.HasServer) { guardTries = 0; guardSeen.Clear(); nyroSeen.Clear(); return; }
			string want = "FG|" + CurrentVersion() + "|" + (IsQuest ? "QUEST" : "PC");
			PlayerID local = PlayerIDManager.GetPlayerID(PlayerIDManager.LocalSmallID);
			if (local != null)
			{
				string cur = null;
				try { local.Metadata.Metadata.TryGetMetadata(GuardKey, out cur); } catch (Exception) { }
				// Written only when the published value differs, so a confirmed value is not
				// rewritten every 5 s.
				if (cur != want) { guardTries++; try { LocalPlayer.Metadata.Metadata.TrySetMetadata(GuardKey, want); } catch (Exception) { } }
				else guardTries = 0;
				try     // the megaphone does not wait for the first toggle
				{
					string curm = null;
					local.Metadata.Metadata.TryGetMetadata(MegaKey, out curm);
					string wantm = megaphone ? "1" : "0";
					// An unset key counts as "0", so nothing is written while the megaphone is off
					// and the key was never set.
					if ((curm ?? "0") != wantm) LocalPlayer.Metadata.Metadata.TrySetMetadata(MegaKey, wantm);
				}
				catch (Exception) { }
			}
			HashSet<byte> present = new HashSet<byte>();
			foreach (PlayerID pid in PlayerIDManager.PlayerIDs.ToList())
			{
				if (pid == null || pid.IsMe) continue;
				present.Add(pid.SmallID);
				// Cheat tag detection, reported once per player.
				string cheat = GuardOn && !nyroSeen.Contains(pid.SmallID) ? CheatTagOf(pid) : null;
				if (cheat != null)
				{
					nyroSeen.Add(pid.SmallID);
					string nm = GetName(pid, pid.SmallID);
					SecLog(cheat.ToUpperInvariant() + "? " + nm + " : player metadata written by the " + cheat + " cheat");
					// trusted players are only logged; others get an info message, no action
					if (!TrustedSmall(pid.SmallID))
					{
						AddLog(nm + " may be using " + cheat + " (cheat menu trace in his player data, info only)");
						Notify(nm + " may be using " + cheat + " (info only)", 3f);
					}
				}
				string ver, plat;
				// Each FusionGuard user is reported once while present.
				if (guardSeen.Contains(pid.SmallID) || !HasGuard(pid, out ver, out plat)) continue;
				guardSeen.Add(pid.SmallID);
				string nom = GetName(pid, pid.SmallID);
				if (ShowFgUsers && netDebug)
					NetLog("FG " + nom + " #" + pid.SmallID + " uses FusionGuard " + ver + " (" + plat + ")" + (pid.IsHost ? " — HOST" : ""));
				if (pid.IsHost) AddLog(ShowFgUsers
					? "The host (" + nom + ") has FusionGuard " + ver + ": your auto actions (kick) are off, manual only"
					: "Your auto actions (kick) are off on this server, manual only");
				adminDirty = true;
			}
			// Players who left are forgotten, so someone who later gets the same SmallID is
			// checked again.
			guardSeen.RemoveWhere(x => !present.Contains(x));
			nyroSeen.RemoveWhere(x => !present.Contains(x));
		}

		// ==================== MODERATION ====================
		private static PermissionLevel MyLevel()
		{
			// The host is always treated as OWNER.
			if (NetworkInfo.IsHost) return PermissionLevel.OWNER;
			PlayerID me = PlayerIDManager.GetPlayerID(PlayerIDManager.LocalSmallID);
			try
			{
				// own level as published in the player metadata
				string own = me?.Metadata.PermissionLevel.GetValueOrEmpty();
				PermissionLevel lv;
				// An empty, missing or unparsable published level falls back to LevelOf, also when
				// the local PlayerID is null.
				if (!string.IsNullOrEmpty(own) && Enum.TryParse(own, out lv)) return lv;
			}
			catch (Exception) { }
			return LevelOf(me);
		}

		// The real Fusion level of a player, fetched by platform id. No player (or no id) gives DEFAULT.
		private static PermissionLevel LevelOf(PlayerID pid) { return pid == null ? PermissionLevel.DEFAULT : FusionCompat.FetchPermission(FusionCompat.Plat(pid)); }

		// The levels this server's settings require to kick and to ban. Unreadable settings give OWNER.
		private static void Required(out PermissionLevel kick, out PermissionLevel ban)
		{
			try { LobbyInfo info = LobbyInfoManager.LobbyInfo; kick = info.Kicking; ban = info.Banning; }
			catch (Exception) { kick = ban = PermissionLevel.OWNER; }
		}

		// The present player with this platform id, or null.
		private static PlayerID PlayerByPlat(string plat)
		{
			return PlayerIDManager.PlayerIDs.ToList().FirstOrDefault(p => p != null && FusionCompat.Plat(p) == plat);
		}

		private bool CanModerate()
		{
			if (!NetworkInfo.HasServer) return false;
			if (NetworkInfo.IsHost) return true;
			if (!operatorMode) return false;
			PermissionLevel req, ban;
			Required(out req, out ban);
			// Only the kick level is compared; the ban level is checked later in Moderate.
			return (int)MyLevel() >= (int)req;
		}

		/// <summary>Moderation: as host directly; as an operator through PermissionSender
		/// (LabFusion's mechanism, the host acts).</summary>
		private string Moderate(PlayerID target, bool ban, string why)
		{
			// Never moderates self or the host. A null return means nothing was done, and callers
			// rely on that.
			if (target == null || target.IsMe || target.IsHost) return null;
			string nm = GetName(target, target.SmallID);
			// Host: kick/ban directly.
			if (NetworkInfo.IsHost)
			{
				if (ban) NetworkHelper.BanUser(target); else NetworkHelper.KickUser(target);
				return ban ? "banned" : "kicked";
			}
			if (!operatorMode) return null;     // override OFF: menu only, no auto action
			PermissionLevel kickLv, banLv;
			Required(out kickLv, out banLv);
			PermissionLevel my = MyLevel();
			// A ban without the ban level becomes a kick; below the kick level nothing is sent.
			if (ban && (int)my < (int)banLv) ban = false;
			if (!ban && (int)my < (int)kickLv) return null;
			try { PermissionSender.SendPermissionRequest(ban ? PermissionCommandType.BAN : PermissionCommandType.KICK, target.SmallID); }
			catch (Exception e) { LoggerInstance.Warning("[Operator] request refused: " + e.Message); return null; }
			SecLog((ban ? "BAN" : "KICK") + " with your perms (" + PermNames[PermIndex(my)] + ") " + Who(target, target.SmallID) + " : " + why);
			return ban ? "banned (with your perms)" : "kicked (with your perms)";
		}

		/// <summary>Crash spam strike, counted at most once per second per player. At the threshold
		/// the host despawns the player's props; an operator kicks him.</summary>
		private void CrashHit(byte small, string kind)
		{
			try
			{
				// 255 is the no-sender id, as in NetWho.
				if (small == NetNoSender || small == PlayerIDManager.LocalSmallID || !NetworkInfo.HasServer) return;
				bool doIt = NetworkInfo.IsHost ? hostCrashDespawn : autoBanCrashSpam;
				if (!doIt) return;
				PlayerID pid = PlayerIDManager.GetPlayerID(small);
				if (pid == null || pid.IsHost) return;
				// Strikes within the last 20 s, one per elapsed second.
				string plat = FusionCompat.Plat(pid);
				// Strikes are keyed by platform id, not SmallID, so they survive a rejoin with a
				// new SmallID.
				if (!FusionCompat.Has(plat) || trusted.ContainsKey(plat)) return;
				float now = Time.realtimeSinceStartup;
				List<float> l;
				if (!crashSeconds.TryGetValue(plat, out l)) { l = new List<float>(); crashSeconds[plat] = l; }
				// This check runs before adding and pruning, so a rejected hit changes nothing.
				if (l.Count > 0 && now - l[l.Count - 1] < 1f) return;   // one strike per elapsed second
				l.Add(now);
				l.RemoveAll(x => now - x > 20f);
				// Example: crashSpamSecs 5 needs 5 hits, each at least 1 s apart, within 20 s.
				if (l.Count < Mathf.RoundToInt(crashSpamSecs)) return;
				string nm = GetName(pid, small);
				// Host: despawn all of the offender's props.
				if (NetworkInfo.IsHost)
				{
					// Cleared so another despawn needs a full new set of strikes.
					l.Clear();
					try { DespawnPlayerStuff(small, nm); }
					catch (Exception) { }
					AddLog(nm + " spams crash attempts (" + kind + ") → all his props despawned");
					SecNotify("crashclean" + small, "/!\\ " + nm + " is trying to crash the server → his props despawned");
					SecLog("CRASH SPAM (host) " + Who(pid, small) + " (" + kind + ") → props despawned");
					return;
				}
				if (!CanModerate() || IsStaff(pid)) return;
				// If the HOST runs FusionGuard he handles the offender himself: do not double-kick.
				if (HostHasGuard()) return;
				float lastKick;
				// At most one kick request per platform id every 15 s.
				if (crashKickAt.TryGetValue(plat, out lastKick) && now - lastKick < 15f) return;
				string v = Moderate(pid, false, "crash spam (" + kind + ")");
				if (v == null) return;
				crashKickAt[plat] = now;
				// Cleared only after a kick went out; on null the strikes stay, so the next strike
				// retries.
				l.Clear();
				autoBans++;
				AddLog(nm + " spams crash attempts (" + kind + ") → " + v);
				Notify("/!\\ " + nm + " is trying to crash the server → " + v, 4f);
				SecLog("AUTO-KICK CRASH SPAM " + Who(pid, small) + " (" + kind + ") → " + v);
				foreach (var al in alerts.Where(x => x.Small == small)) { al.Kicked = true; al.KickedAt = now; }
				holdsDirty = true;
			}
			catch (Exception) { }
		}

		/// <summary>Spawn spam strike. nuke=true counts forbidden items, nuke=false counts unapproved
		/// explosives. Kick only when the threshold is really hit within the time window.</summary>
		private void SpawnStrike(PlayerID player, byte owner, string plat, bool nuke, string title)
		{
			try
			{
				// Unlike crash hits, every spawn counts, with no one-per-second limit.
				if (!kickNukeSpam || player == null || player.IsMe || player.IsHost || !FusionCompat.Has(plat)) return;
				if (trusted.ContainsKey(plat) || IsStaff(player)) return;
				float now = Time.realtimeSinceStartup;
				// Threshold within 120 s for forbidden items, 60 s for explosives.
				Dictionary<string, List<float>> tries = nuke ? nukeTries : explosiveTries;
				float win = nuke ? 120f : 60f;
				// Example: explosiveKickAt 10 means 10 explosives within 60 s.
				int lim = Mathf.RoundToInt(nuke ? nukeKickAt : explosiveKickAt);
				List<float> l;
				if (!tries.TryGetValue(plat, out l)) { l = new List<float>(); tries[plat] = l; }
				l.Add(now);
				l.RemoveAll(x => now - x > win);
				if (l.Count < lim) return;
				float lastKick;
				// During the 15 s cooldown the list keeps growing, so the first strike after it
				// can act at once.
				if (spawnKickAt.TryGetValue(plat, out lastKick) && now - lastKick < 15f) return;
				// Cleared and stamped before moderating, so the alert path also fires only once
				// per threshold crossing.
				l.Clear();
				spawnKickAt[plat] = now;
				string nm = GetName(player, owner);
				string what = nuke ? lim + " forbidden items (" + title + ")" : lim + " unapproved explosives";
				// If the host runs FusionGuard he handles the spawn himself.
				string v = (!NetworkInfo.IsHost && HostHasGuard()) ? null : Moderate(player, false, "spam of " + what);
				if (v == null)     // no moderation here: raise an alert instead
				{
					RaiseAlert("nukespam", owner, "Spams " + (nuke ? "forbidden items (" + title + ")" : "explosives"), null, false, true);
					return;
				}
				spawnKicks++;
				AddLog(nm + " spawned " + what + " → " + v);
				Notify("/!\\ " + nm + " spams " + (nuke ? "nukes / forbidden items" : "explosives") + " → " + v, 3.5f);
				SecLog("NUKE SPAM " + Who(player, owner) + " : " + what + " → " + v);
			}
			catch (Exception) { }
		}

		// ==================== SHIELD + PANIC ====================
		private bool ShieldActive { get { return shieldMode && NetworkInfo.HasServer && !NetworkInfo.IsHost; } }
		// shieldMode is set by the toggle; the shield starts and ends with nobody ignored (shieldDrop).
		private void ShieldOn() { shieldDrop.Clear(); }
		private void ShieldOff() { shieldDrop.Clear(); }

		/// <summary>Panic button (>> CLEAN): hide the props from others that arrived in the last 30 s.
		/// Local only: nothing is despawned on the server.</summary>
		private void PanicClear()
		{
			if (!NetworkInfo.HasServer) { Notify("Not in a server", 2f); return; }
			float now = Time.realtimeSinceStartup;
			EntityIDList<NetworkEntity> reg = NetworkEntityManager.IDManager.RegisteredEntities;
			int n = 0;
			// A snapshot of spawns from the last 30 s, so the list can change while props are
			// hidden.
			foreach (RecentSpawn rs in recentSpawns.Where(x => now - x.Time <= 30f).ToList())
			{
				try
				{
					PlayerID pid = PlayerIDManager.GetPlayerID(rs.Owner);
					string plat = FusionCompat.Plat(pid);
					// Trusted owners are skipped only when their platform id is known.
					if (FusionCompat.Has(plat) && trusted.ContainsKey(plat)) continue;
					NetworkEntity ent = reg.GetEntity(rs.Id);
					// Only props are hidden; player bodies and other entities stay.
					if (ent == null || ent.GetExtender<NetworkProp>() == null) continue;
					Poolee poolee = ent.GetExtender<PooleeExtender>()?.Component;
					GameObject go = poolee != null ? poolee.gameObject : null;
					if (go == null || !go.activeSelf) continue;     // already inactive
					ClearParticles(go);
					// Deactivated locally only; other players and the server still have the prop.
					go.SetActive(false);
					n++;
				}
				catch (Exception) { }
			}
			// also remove the effects spawned by others (local only)
			try { n += ClearOthersFxLocal(); } catch (Exception) { }
			AddLog("Panic: " + n + " props / effects from others hidden for you (last 30 s)");
			Notify(n + " props from others hidden for you", 2.5f);
		}

		/// <summary>Removes the effects spawned by other players, for the local view only.</summary>
		private int ClearOthersFxLocal()
		{
			int n = 0;
			foreach (KeyValuePair<int, FxEntry> k in activeFx.ToList())
			{
				FxEntry e = k.Value;
				// Own effects are skipped and stay tracked.
				if (e == null || e.Owner == PlayerIDManager.LocalSmallID) continue;
				// An effect already hidden above is not counted again.
				if (e.Go != null && e.Go.activeSelf && RemoveFx(e.Poolee, e.Go, false)) n++;
				// Removed from tracking even when RemoveFx fails; only successes are counted.
				activeFx.Remove(k.Key);
			}
			return n;
		}

		// ==================== NETWORK TRACE ====================
		/// <summary>Cyan line in the console. Never throws, never touches game state.</summary>
		private void NetLog(string line)
		{
			try { LoggerInstance.Msg(ConsoleColor.Cyan, "[NET] " + line); }
			catch (Exception) { }
		}

		/// <summary>True at most once per "secs" for the same key (trace dedupe, so a flood of the same message does not bury everything else).</summary>
		private bool NetAllow(string key, float secs)
		{
			float now = Time.realtimeSinceStartup;
			float at;
			// The timestamp moves only when a line is allowed. Example: key printed at 10.0 with
			// secs 1 is refused until 11.0, however often it repeats.
			if (netLineAt.TryGetValue(key, out at) && now - at < secs) return false;
			netLineAt[key] = now;
			return true;
		}

		/// <summary>Who a byte SmallID belongs to, with the roster name.</summary>
		private static string NetWho(byte small)
		{
			if (small == NetNoSender) return "(server / no sender)";
			PlayerID pid = PlayerIDManager.GetPlayerID(small);
			return GetName(pid, small) + " #" + small;
		}

		/// <summary>Shortens a string for the console line (metadata values can be long).</summary>
		private static string Cut(string s, int max)
		{
			if (s == null) return "null";
			// Newlines become spaces so each entry stays on one console line.
			s = s.Replace('\n', ' ').Replace('\r', ' ');
			// Example: a 100-character value with max 40 shows its first 40 characters plus
			// "…(100)".
			return s.Length <= max ? s : s.Substring(0, max) + "…(" + s.Length + ")";
		}

		/// <summary>Prefix on every incoming message handler: per-sender counters for the network trace,
		/// no behavior change. The message data is read right away.</summary>
		private static void NetStatPrefix(MessageHandler __instance, ReceivedMessage received)
		{
			if (!GuardOn) return;           // master switch
			Core c = Core.Instance;
			if (c == null || !c.netDebug || __instance == null) return;
			// The flag is reset here, so exactly one handler call is skipped.
			if (_fgDropped) { _fgDropped = false; return; } // our own dropped message: not counted
			try
			{
				// A missing sender is stored as 255, which NetWho shows as the server.
				byte sender = received.Sender.HasValue ? received.Sender.Value : NetNoSender;
				if (sender == PlayerIDManager.LocalSmallID) return;     // our own echo is local, not network
				string tn = __instance.GetType().Name;
				NetStat st;
				if (!c.netStats.TryGetValue(sender, out st)) { st = new NetStat(); c.netStats[sender] = st; }
				st.Msgs++;
				// Caught on its own so a failed size read still counts the message.
				try { st.Bytes += (received.Bytes != null ? received.Bytes.Length : 0); } catch (Exception) { }
				int n;
				st.Types.TryGetValue(tn, out n);
				st.Types[tn] = n + 1;

				// --- semantic counters ---
				switch (tn)
				{
					case "PlayerRepDamageMessage": st.Damage++; break;
					case "DespawnRequestMessage": st.Despawns++; break;
					case "EntityOwnershipRequestMessage": st.Owners++; break;
					case "SpawnRequestMessage":
					case "SpawnResponseMessage":
						st.Spawns++;
						c.NetDetailSpawn(tn, sender, received);     // data read now
						break;
					default:
						// admin traffic is rare, so each message is decoded
						c.NetDetail(tn, sender, received, st);
						break;
				}
			}
			catch (Exception) { }
		}

		/// <summary>Barcode of every spawn request / successful spawn.</summary>
		private void NetDetailSpawn(string tn, byte sender, ReceivedMessage received)
		{
			if (tn == "SpawnRequestMessage")
			{
				// only the HOST processes requests; from a client it is ignored
				if (!NetworkInfo.IsHost) return;
				// Decoded only on the host, where requests are handled.
				SerializedSpawnData d = received.ReadData<SerializedSpawnData>();
				string bc = d != null && d.Barcode != null ? d.Barcode : "?";
				if (NetAllow("spawn" + sender + bc, 1f))
					NetLog("SPAWN requested by " + NetWho(sender) + " : " + bc + " (source " + (d != null ? d.SpawnSource.ToString() : "?") + ")");
			}
			else
			{
				// only the OWNER side processes responses; from the host it is ignored
				if (NetworkInfo.IsHost) return;
				SpawnResponseData d = received.ReadData<SpawnResponseData>();
				string bc = d != null && d.SpawnData != null && d.SpawnData.Barcode != null ? d.SpawnData.Barcode : "?";
				// The owner named in the response is shown, falling back to the sender.
				byte own = d != null ? d.OwnerID : sender;
				if (NetAllow("spawn" + own + bc, 1f))
					NetLog("SPAWN from " + NetWho(own) + " : " + bc);
			}
		}

		/// <summary>Exact entity id behind a despawn request or an ownership request, plus the entity
		/// identity behind it.</summary>
		private void NetDetailEntity(byte sender, ReceivedMessage received, bool despawn)
		{
			try
			{
				// Rate-limited before decoding, so suppressed messages are never read.
				if (!NetAllow((despawn ? "desp" : "own") + sender, despawn ? 0.5f : 1f)) return;
				ushort id;
				if (despawn)
				{
					DespawnRequestData d = received.ReadData<DespawnRequestData>();
					if (d == null) return;
					id = d.Entity.ID;
				}
				else
				{
					EntityPlayerData d = received.ReadData<EntityPlayerData>();
					if (d == null) return;
					id = d.Entity.ID;
				}
				NetworkEntity ent = null;
				try { ent = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(id); }
				catch (Exception) { }
				NetLog((despawn ? "DESPAWN requested by " : "OWNERSHIP requested by ") + NetWho(sender) + " : #" + id + " " + AdminEntityDesc(ent));
			}
			catch (Exception) { }
		}

		/// <summary>The crate barcode of a registered entity (player body / prop) and who owns it.
		/// Read only; "(not registered here)" if the entity is not registered locally.</summary>
		private static string AdminEntityDesc(NetworkEntity ent)
		{
			if (ent == null) return "(not registered here)";
			string bc = null;
			string own = "no owner";
			try
			{
				// Player bodies are checked first; they carry no crate barcode here.
				if (ent.GetExtender<NetworkPlayer>() != null) bc = "a PLAYER body";
				else
				{
					EntityComponentExtender<Poolee> extender = ent.GetExtender<PooleeExtender>();
					Poolee poolee = extender != null ? extender.Component : null;
					if (poolee != null && poolee.SpawnableCrate != null) bc = poolee.SpawnableCrate.Barcode.ID;
				}
			}
			catch (Exception) { }
			try
			{
				if (ent.HasOwner && ent.OwnerID != null) own = "owner " + NetWho(ent.OwnerID.SmallID);
			}
			catch (Exception) { }
			return (bc != null ? bc : "?") + " (" + own + ")";
		}

		/// <summary>Semantic decode of the admin traffic (rare by definition). Everything is read right away.</summary>
		private void NetDetail(string tn, byte sender, ReceivedMessage received, NetStat st)
		{
			switch (tn)
			{
				case "PermissionCommandRequestMessage":
				{
					PermissionCommandRequestData d = received.ReadData<PermissionCommandRequestData>();
					if (d == null) return;
					if (d.Type == PermissionCommandType.KICK || d.Type == PermissionCommandType.BAN) st.Kicks++;
					string who = d.OtherPlayer.HasValue ? NetWho(d.OtherPlayer.Value) : "?";
					PermissionLevel lv = LevelOf(PlayerIDManager.GetPlayerID(sender));
					NetLog("COMMAND " + d.Type + " by " + NetWho(sender) + " [" + PermNames[PermIndex(lv)] + "] → " + who);
					return;
				}
				case "PlayerMetadataRequestMessage":
				case "PlayerMetadataResponseMessage":
				{
					PlayerMetadataData d = received.ReadData<PlayerMetadataData>();
					if (d == null) return;
					// only report what genuinely changed, and rate-limit each key so a key
					// that really changes fast still cannot bury the rest
					string mk = sender + "|" + d.Key;
					string prev;
					// Only real changes are printed. The last value is stored even when
					// rate-limited, so a suppressed change is not shown later.
					if (netMetaLast.TryGetValue(mk, out prev) && prev == d.Value) return;
					netMetaLast[mk] = d.Value;
					if (NetAllow("meta" + sender + d.Key, 0.5f))
						NetLog("METADATA " + (tn.Contains("Request") ? "requested" : "applied") + " by " + NetWho(sender) + " : " + Cut(d.Key, 40) + " = " + Cut(d.Value, 80));
					return;
				}
				case "GamemodeTriggerResponseMessage":
				{
					GamemodeTriggerResponseData d = received.ReadData<GamemodeTriggerResponseData>();
					if (d == null) return;
					if (NetAllow("trig" + sender, 0.25f))
						NetLog("GAMEMODE event from " + NetWho(sender) + " : " + Cut(d.TriggerName, 40)
							+ (string.IsNullOrEmpty(d.TriggerValue) ? "" : " = " + Cut(d.TriggerValue, 60)) + " (" + Cut(d.GamemodeBarcode, 60) + ")");
					return;
				}
				case "PlayerRepAvatarMessage":
				{
					PlayerRepAvatarData d = received.ReadData<PlayerRepAvatarData>();
					if (d != null && NetAllow("avatar" + sender, 2f))
						NetLog("AVATAR " + NetWho(sender) + " → " + Cut(d.Barcode, 80));
					return;
				}
				case "DisconnectMessage":
				{
					// private fields read through reflection
					DisconnectMessageData d = received.ReadData<DisconnectMessageData>();
					if (d == null) return;
					// "?" when the reflected field is missing or null; PlayerByPlat then looks
					// that text up.
					string plat = _discPlatF != null ? (_discPlatF.GetValue(d) != null ? _discPlatF.GetValue(d).ToString() : "?") : "?";
					PlayerID gone = PlayerByPlat(plat);
					NetLog("DISCONNECT sent by " + NetWho(sender) + " for " + (gone != null ? NetWho(gone.SmallID) : "[" + plat + "]")
						+ " : " + Cut(_discReasonF != null ? _discReasonF.GetValue(d) as string : null, 60));
					return;
				}
				case "ConnectionRequestMessage":
				{
					// the platform ID claimed by the joiner, and the Epic user behind it when known
					NetLog("CONNECTION requested" + (string.IsNullOrEmpty(_eosPeer) ? "" : " (Epic " + _eosPeer + ")")
						+ " → claimed ID " + (JoinerPlat(received) ?? "?"));
					return;
				}
				case "LevelRequestMessage":
				{
					LevelRequestData d = received.ReadData<LevelRequestData>();
					NetLog("MAP requested by " + NetWho(sender) + " : " + Cut(d != null ? d.Title : null, 40) + " (" + Cut(d != null ? d.Barcode : null, 60) + ")");
					return;
				}
				case "LevelLoadMessage":
				{
					LevelLoadData d = received.ReadData<LevelLoadData>();
					NetLog("MAP loaded by " + NetWho(sender) + " : " + Cut(d != null ? d.LevelBarcode : null, 80));
					return;
				}
				case "SlowMoButtonMessage":
					if (NetAllow("slowmo" + sender, 1f)) NetLog("SLOW-MO triggered by " + NetWho(sender));
					return;
				case "PlayerRepGrabMessage":
				{
					string bad = null; bool aim = false;
					try { Handedness h; bad = BadGrab(sender, received, out aim, out h); } catch (Exception) { }
					// Only grabs on the local player or flagged by BadGrab are logged.
					if ((aim || bad != null) && NetAllow("grab" + sender, 1f))
						NetLog("GRAB by " + NetWho(sender) + (aim ? " on YOU" : " on a player") + (bad != null ? " — " + bad : ""));
					return;
				}
				case "PlayerRepTeleportMessage":
					// Not rate-limited, so each teleport prints a line.
					NetLog("TP received (sent by " + NetWho(sender) + ")");
					return;
				case "ServerSettingsMessage":
				case "GamemodeMetadataSetMessage":
				case "GamemodeMetadataRemoveMessage":
					// "Message" is stripped from the type name for display.
					if (NetAllow(tn + sender, 1f)) NetLog(tn.Replace("Message", "") + " received from " + NetWho(sender));
					return;
				default:
					return;
			}
		}


    }
}
