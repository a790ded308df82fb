/*
 * Manages three spawn controls for the mod's Core class: a list of item words that block spawns by
 * name, a list of blacklisted crate barcodes, and a per-player queue of spawns held for approval.
 * LoadBlockedItems creates and parses the preferences, migrates older saved versions and also
 * loads the blacklist. Every later change is written back through SaveBlockedItems or
 * SaveBlacklist, and each of these rebuilds its menu page. PostSpawnCheck judges each spawn from
 * another player against both lists; it either despawns the object (offline, as host, or as its
 * owner) or deactivates it locally and keeps it in hiddenProps. UpdateLaser raycasts from an empty
 * pointer hand and blacklists the aimed crate when the trigger is first pressed. Held spawns go to
 * replayQueue when approved, are counted as refused when rejected, and are dropped when they time
 * out or the player leaves.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        // ---------------------------------------------------------- items blocked by name (BoneMenu, Spawns)

        void LoadBlockedItems()
        {
            // Any failure while creating entries or parsing is logged as a warning, and the lists
            // keep whatever was loaded up to that point. A throw early in this block also skips
            // the watchlist migration and the blacklist load.
            try
            {
                var cat = MelonPreferences.CreateCategory("FusionGuard");
                // The default is the joined DefaultBlockedItems, so the stored string uses the
                // same prefix syntax that ParseWord reads and SaveBlockedItems writes back.
                blockedItemsPref = cat.CreateEntry("BlockedItems", string.Join(",", DefaultBlockedItems), null,
                    "Items blocked by name, comma separated. \"-word\" = disabled, \"!word\" = blocked everywhere (otherwise only from the spawn gun)");
                // The version entries default to 1, so a fresh config counts as the oldest format
                // and goes through the migration below on its first load.
                blockedItemsVer = cat.CreateEntry("BlockedItemsVersion", 1);
                watchPref = cat.CreateEntry("Watchlist", DefaultWatchlist, null,
                    "Watchlist: names to spot (nickname or username) or exact Steam / Epic IDs, comma separated");
                watchVer = cat.CreateEntry("WatchlistVersion", 1);
                MigrateWatchlist();
                // The blacklist entry is created in this same category, next to the item and
                // watchlist entries.
                LoadBlacklist(cat);

                // Clearing first makes a repeated load rebuild the list instead of adding to it.
                blockedItems.Clear();
                // A null stored value counts as empty. Every comma-separated part, including empty
                // ones, goes through ParseWord, and only non-null results are kept.
                foreach (var part in (blockedItemsPref.Value ?? "").Split(','))
                {
                    var bw = ParseWord(part);
                    // When two parts parse to the same Word, only the first one is kept, together
                    // with its On and Everywhere flags.
                    if (bw != null && !blockedItems.Any(x => x.Word == bw.Word)) blockedItems.Add(bw);
                }

                // The migration runs once per version bump, because the stored version is raised
                // to BlockedItemsVersion at the end and saved.
                if (blockedItemsVer.Value < BlockedItemsVersion)
                {
                    // This step is for configs older than version 2. It removes "rocket" and makes
                    // every remaining word an everywhere block, except the five explosive words,
                    // which stay spawn-gun only.
                    if (blockedItemsVer.Value < 2)
                    {
                        string[] spawnGunOnly = { "missile", "explosion", "explosive", "bomb", "c4" };
                        blockedItems.RemoveAll(x => x.Word == "rocket");
                        foreach (var bw in blockedItems) if (!spawnGunOnly.Contains(bw.Word)) bw.Everywhere = true;
                        LoggerInstance.Msg("[Items] list updated (rocket removed for RPGs)");
                    }
                    // On any upgrade, "void orb" is added as an everywhere block unless an entry
                    // with that word already exists, whatever its flags.
                    if (!blockedItems.Any(x => x.Word == "void orb"))
                    {
                        var orb = ParseWord("!void orb");
                        if (orb != null) blockedItems.Add(orb);
                    }
                    // Passing false writes the preference without rebuilding the items page.
                    blockedItemsVer.Value = BlockedItemsVersion;
                    SaveBlockedItems(false);
                }
            }
            catch (Exception e) { LoggerInstance.Warning("[Items] " + e.Message); }
        }

        /// <summary>
        /// Writes the list back in prefix form: "-" marks a disabled word and "!" an everywhere
        /// block, so a disabled everywhere "bomb" is saved as "-!bomb", which ParseWord reads on
        /// the next load.
        /// </summary>
        void SaveBlockedItems(bool rebuild = true)
        {
            // itemMatch is cleared before the save attempt, so cached per-barcode verdicts are
            // worked out again against the edited list even if saving fails.
            itemMatch.Clear();
            // Save errors are swallowed, and the in-memory list stays as edited.
            try
            {
                if (blockedItemsPref != null)
                {
                    blockedItemsPref.Value = string.Join(",", blockedItems.Select(x => (x.On ? "" : "-") + (x.Everywhere ? "!" : "") + x.Word));
                    MelonPreferences.Save();
                }
            }
            catch { }
            // rebuild defaults to true; the load path passes false.
            if (rebuild) RebuildItemsPage();
        }

        /// <summary>
        /// Trims and lower-cases the query before comparing, so it matches only stored Words that
        /// are already lower case.
        /// </summary>
        BlockedWord FindWord(string word)
        {
            word = (word ?? "").Trim().ToLowerInvariant();
            return blockedItems.FirstOrDefault(x => x.Word == word);
        }

        /// <summary>
        /// A word added here always ends up active and blocked everywhere, even if an existing
        /// entry was disabled or spawn-gun only.
        /// </summary>
        void AddBlockedItem(string word)
        {
            var parsed = ParseWord(word);
            // Input is ignored if ParseWord rejects it or if its NormKeyword form is empty.
            if (parsed == null || NormKeyword(parsed.Word).Length == 0) return;
            var existing = FindWord(parsed.Word);
            if (existing != null)
            {
                existing.On = true;
                existing.Everywhere = true;
            }
            else
            {
                parsed.On = true;
                parsed.Everywhere = true;
                blockedItems.Add(parsed);
            }
            // The page is saved and rebuilt before the log entry and the notice.
            SaveBlockedItems(true);
            AddLog("Blocked item added: " + parsed.Word);
            Notify("Nobody can spawn this anymore: " + parsed.Word, 2f);
        }

        /// <summary>
        /// Rebuilds the page from scratch in a fixed order: a summary line, one toggle per word,
        /// one scope cycle per word, the reset confirm and the help lines.
        /// </summary>
        void RebuildItemsPage()
        {
            if (itemsPage == null) return;
            itemsPage.Items.Clear();
            itemsPage.Items.Add(Info(() => blockedItems.Count(x => x.On) + " active  |  " + itemsBlocked + " spawns stopped"));
            // The loop walks a ToList snapshot of blockedItems.
            foreach (var item in blockedItems.ToList())
            {
                // Each closure gets its own local copy, so every toggle or cycle changes its own
                // BlockedWord in place and then saves, which rebuilds the page.
                var w = item;
                // The "(all)" or "(spawn gun)" label is fixed when the page is built; changing the
                // scope saves and rebuilds, which refreshes the label.
                itemsPage.Items.Add(Toggle("Block: " + w.Word + (w.Everywhere ? " (all)" : " (spawn gun)"), () => w.On, v =>
                {
                    w.On = v;
                    SaveBlockedItems(true);
                }));
            }
            foreach (var item in blockedItems.ToList())
            {
                var w = item;
                itemsPage.Items.Add(Cycle(w.Word + " from", () => w.Everywhere ? "Everywhere" : "Spawn Gun", () =>
                {
                    w.Everywhere = !w.Everywhere;
                    SaveBlockedItems(true);
                }));
            }
            // Reset replaces the list with freshly parsed DefaultBlockedItems, dropping added
            // words and any changed flags.
            itemsPage.Items.Add(Confirm("Reset List", "resetitems", TRefuse, () =>
            {
                blockedItems.Clear();
                foreach (var def in DefaultBlockedItems)
                {
                    var bw = ParseWord(def);
                    if (bw != null) blockedItems.Add(bw);
                }
                SaveBlockedItems(true);
                Notify("List reset to default", 2f);
            }));
            itemsPage.Items.Add(Info("Never blocked: RPG / launcher / bazooka"));
            itemsPage.Items.Add(Info("Add: BoneMenu > Fusion Guard > Spawns > Add Blocked Item"));
            itemsPage.Items.Add(Info("or 'Block Item' on a spawn hold (Alerts)"));
            // If the items page is the one currently shown in an open menu, the menu is redrawn so
            // the new items appear.
            if (currentPage == itemsPage && menuRoot != null && menuRoot.activeSelf) RebuildMenu();
        }

        // ---------------------------------------------------------- auto-blacklist (BoneMenu, Spawns)
        // Barcode list (comma separated): these spawn crates are despawned on arrival, whoever spawns them.
        // Laser: aim at an object, trigger = blacklist it (removes all of them right away)

        bool IsBlacklisted(string barcode)
        {
            // A null or empty barcode is never treated as blacklisted.
            return !string.IsNullOrEmpty(barcode) && blacklist.Contains(barcode);
        }

        void LoadBlacklist(MelonPreferences_Category cat)
        {
            try
            {
                // The empty default means nothing is blacklisted on a fresh config.
                blacklistPref = cat.CreateEntry("BlacklistedItems", "", null,
                    "Blacklisted objects (barcodes, comma separated): nobody but you can spawn them. Add them in game with the Blacklist Laser.");
                blacklist.Clear();
                foreach (var part in (blacklistPref.Value ?? "").Split(','))
                {
                    // Parts are trimmed, and empty parts and repeats are skipped.
                    string bc = part.Trim();
                    if (bc.Length > 0 && !blacklist.Contains(bc)) blacklist.Add(bc);
                }
            }
            catch (Exception e) { LoggerInstance.Warning("[Blacklist] " + e.Message); }
        }

        void SaveBlacklist()
        {
            try
            {
                if (blacklistPref != null)
                {
                    // Saved as comma-joined barcodes, the format that LoadBlacklist splits again.
                    blacklistPref.Value = string.Join(",", blacklist);
                    MelonPreferences.Save();
                }
            }
            catch { }
            // The page is rebuilt even if the save threw, which also adds or removes the Undo
            // button.
            RebuildBlacklistPage();
        }

        void AddToBlacklist(string barcode, Poolee pointed)
        {
            if (string.IsNullOrEmpty(barcode)) return;
            // The title is looked up before the duplicate check so that both notices can name the
            // crate.
            string title = GetCrateTitle(barcode);
            if (blacklist.Contains(barcode))
            {
                Notify(title + " is already blacklisted", 1.5f);
                return;
            }
            // lastBlacklisted feeds the Undo button, which the rebuild inside SaveBlacklist
            // creates straight away.
            blacklist.Add(barcode);
            lastBlacklisted = barcode;
            SaveBlacklist();
            int removed = RemoveAllOf(barcode, pointed);
            AddLog("Blacklisted: " + title + " (" + barcode + ")" + (removed > 0 ? ", " + removed + " removed" : ""));
            SecLog("BLACKLIST + " + title + " (" + barcode + ")");
            // The wording is "hidden for you" only when connected as a client that is not the
            // host; offline or as host it reads "despawned". No suffix is shown when nothing was
            // removed.
            Notify("Blacklisted: " + title + (removed > 0
                ? " (" + removed + (!NetworkInfo.IsHost && NetworkInfo.HasServer ? " hidden for you)" : " despawned)")
                : ""), 2.5f);
        }

        void RemoveFromBlacklist(string barcode)
        {
            // Remove returns false for a barcode that is not listed, and then nothing is saved,
            // logged or shown.
            if (!blacklist.Remove(barcode)) return;
            SaveBlacklist();
            AddLog("Removed from the blacklist: " + GetCrateTitle(barcode));
            Notify("Removed from the blacklist: " + GetCrateTitle(barcode), 2f);
        }

        // offline only the pointed object goes; on a server every networked prop of that crate is despawned
        // (host or owner) or hidden for you
        int RemoveAllOf(string barcode, Poolee pointed)
        {
            int removed = 0;
            // Without a server only the aimed Poolee is despawned, so a null pointed gives 0.
            if (!NetworkInfo.HasServer)
            {
                try
                {
                    if (pointed != null)
                    {
                        pointed.Despawn();
                        removed++;
                    }
                }
                catch { }
                return removed;
            }
            try
            {
                var entities = NetworkEntityManager.IDManager.RegisteredEntities;
                // Walks a snapshot of the registered entities' keys while matching props against
                // the barcode.
                foreach (var entity in entities.EntityIDLookup.Keys.ToList())
                {
                    try
                    {
                        // Only entities that carry a NetworkProp extender are considered.
                        if (entity == null || entity.GetExtender<NetworkProp>() == null) continue;
                        var ext = entity.GetExtender<PooleeExtender>();
                        Poolee poolee = ext != null ? ext.Component : null;
                        if (poolee == null || poolee.SpawnableCrate == null || poolee.SpawnableCrate.Barcode.ID != barcode) continue;
                        // The host, or the owner of the entity, despawns it; any other client only
                        // deactivates the GameObject locally and records it in hiddenProps.
                        if (NetworkInfo.IsHost || (entity.HasOwner && entity.OwnerID.IsMe)) poolee.Despawn();
                        else
                        {
                            var go = poolee.gameObject;
                            // Objects that are already inactive are skipped and not counted, so a
                            // second pass does not count the same hidden prop again.
                            if (go == null || !go.activeSelf) continue;
                            go.SetActive(false);
                            hiddenProps.Add(go);
                        }
                        // removed counts both despawned and hidden props. An error on one entity
                        // only skips that entity, and the sweep goes on.
                        removed++;
                    }
                    catch { }
                }
            }
            catch (Exception e) { LoggerInstance.Warning("[Blacklist] remove: " + e.Message); }
            return removed;
        }

        void PostSpawnCheck(byte owner, string barcode, Poolee poolee, bool fromSpawner)
        {
            // Nothing is checked while protection is off, for the local player's own spawns, or
            // when the barcode or Poolee is missing.
            if (!protection || owner == PlayerIDManager.LocalSmallID || string.IsNullOrEmpty(barcode) || poolee == null) return;
            string reason = null;
            // The blacklist is checked first, so a crate on both lists is reported as blacklisted.
            if (IsBlacklisted(barcode)) reason = "blacklisted";
            else if (blockItems && unresolvedCrates.Contains(barcode) && CrateKnown(barcode))
            {
                // This branch handles a crate whose name was not known when it spawned but that
                // CrateKnown now reports. The owner counts as trusted through the trusted map by
                // platform ID, or as host when trustHost is on.
                var id = PlayerIDManager.GetPlayerID(owner);
                string plat = FusionCompat.Plat(id);
                bool isTrusted = (FusionCompat.Has(plat) && trusted.ContainsKey(plat)) || (trustHost && id != null && id.IsHost);
                // the crate got its real name: judge it again
                itemMatch.Remove(barcode);
                // The explosive verdict for this barcode is also dropped, so IsExplosive works it
                // out again from the real name.
                explosiveCache.Remove(barcode);
                var bw = BlockedItemOf(barcode, fromSpawner);
                // Only everywhere-scoped words block at this point. A trusted owner is exempt
                // unless noExplosiveExceptions is on. A spawn-gun-only match such as "bomb" leaves
                // reason null, and the spawn stays.
                if (bw != null && bw.Everywhere && (!isTrusted || noExplosiveExceptions)) reason = "forbidden item: " + bw.Word;
            }
            if (reason == null) return;
            try
            {
                bool networked = IsNetworked(poolee, out NetworkEntity entity);
                // A prop that is not networked, or one seen as host or as its owner, is despawned;
                // otherwise it is deactivated locally and kept in hiddenProps.
                if (!networked || NetworkInfo.IsHost || (entity != null && entity.IsOwner)) poolee.Despawn();
                else
                {
                    var go = poolee.gameObject;
                    if (go != null)
                    {
                        go.SetActive(false);
                        hiddenProps.Add(go);
                    }
                }
                // These counters feed the summary lines of the blacklist page and the items page.
                if (reason == "blacklisted") blacklistStopped++; else itemsBlocked++;
                Warn(owner, GetName(PlayerIDManager.GetPlayerID(owner), owner), "spawned " + GetCrateTitle(barcode) + " (" + reason + ", " + (NetworkInfo.IsHost ? "despawned" : "hidden for you") + ")");
            }
            catch { }
        }

        void RebuildBlacklistPage()
        {
            if (blacklistPage == null) return;
            blacklistPage.Items.Clear();
            // The first line shows the number of blacklisted barcodes and the count of stopped
            // spawns.
            blacklistPage.Items.Add(Info(() => blacklist.Count + " blacklisted  |  " + blacklistStopped + " spawns stopped"));
            blacklistPage.Items.Add(Toggle("Blacklist Laser", () => laserOn, SetLaser));
            // Undo appears only while the most recently added barcode is still on the list.
            if (!string.IsNullOrEmpty(lastBlacklisted) && blacklist.Contains(lastBlacklisted))
            {
                // The barcode is copied to a local, so the button keeps its target even if
                // lastBlacklisted changes later.
                string lb = lastBlacklisted;
                blacklistPage.Items.Add(Button("Undo: " + GetCrateTitle(lb), () =>
                {
                    RemoveFromBlacklist(lb);
                    lastBlacklisted = null;
                }));
            }
            foreach (var entry in blacklist.ToList())
            {
                string bc = entry;
                blacklistPage.Items.Add(Confirm("Remove: " + GetCrateTitle(bc), "bl" + bc, TRefuse, () => RemoveFromBlacklist(bc)));
            }
            // The clear button is added only when the list is not empty.
            if (blacklist.Count > 0)
                blacklistPage.Items.Add(Confirm("Clear Blacklist", "blclear", TBlock, () =>
                {
                    blacklist.Clear();
                    lastBlacklisted = null;
                    SaveBlacklist();
                    Notify("Blacklist cleared", 2f);
                }));
            blacklistPage.Items.Add(Info("Laser: empty pointer hand, trigger = blacklist"));
            if (currentPage == blacklistPage && menuRoot != null && menuRoot.activeSelf) RebuildMenu();
        }

        // ---------------------------------------------------------- blacklist laser (point at an object, right trigger)

        void SetLaser(bool on)
        {
            laserOn = on;
            // Setting laserLastTrig to true means a trigger that is already held when the laser
            // turns on does not fire; it has to be released and pressed again.
            laserLastTrig = true;
            if (!on) HideLaser();
            // A menuHand of 0 is reported as the right hand, and any other value as the left.
            Notify(on
                ? "Blacklist Laser ON: point at an object with your empty " + (menuHand == 0 ? "right" : "left") + " hand, trigger = blacklist"
                : "Blacklist Laser OFF", 3f);
        }

        void HideLaser()
        {
            laserTarget = null;
            laserPoolee = null;
            // A reference is set to null if deactivating it throws, so the next UpdateLaser finds
            // it missing and calls CreateLaser.
            try { if (laserBeam != null) laserBeam.SetActive(false); } catch { laserBeam = null; }
            try { if (laserDot != null) laserDot.SetActive(false); } catch { laserDot = null; }
            try { if (laserLabelGo != null) laserLabelGo.SetActive(false); } catch { laserLabelGo = null; }
        }

        void CreateLaser()
        {
            // One material is created once and shared by the beam and the dot, so a single
            // SetMatColor call colours both.
            if (laserMat == null) laserMat = MakeMat(Color.white, 4005, false);

            laserBeam = GameObject.CreatePrimitive(PrimitiveType.Cube);
            laserBeam.name = "FG_BlacklistLaser";
            laserBeam.layer = 0;
            KillCollider(laserBeam);
            var beamRenderer = laserBeam.GetComponent<Renderer>();
            beamRenderer.shadowCastingMode = ShadowCastingMode.Off;
            beamRenderer.receiveShadows = false;
            beamRenderer.sharedMaterial = laserMat;

            laserDot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            laserDot.name = "FG_BlacklistDot";
            laserDot.layer = 0;
            KillCollider(laserDot);
            var dotRenderer = laserDot.GetComponent<Renderer>();
            dotRenderer.shadowCastingMode = ShadowCastingMode.Off;
            dotRenderer.receiveShadows = false;
            dotRenderer.sharedMaterial = laserMat;

            laserLabelGo = new GameObject("FG_BlacklistLabel");
            laserLabelGo.layer = 0;
            laserLabel = MakeText(laserLabelGo.transform, "", Vector3.zero, 0.035f, Color.white, TextAnchor.LowerCenter);
        }

        void UpdateLaser(RigManager rm)
        {
            // With the laser off or no usable rig, the objects are hidden only if they exist, and
            // the trigger state is left unchanged.
            if (!laserOn || rm == null || rm.physicsRig == null)
            {
                if (laserBeam != null || laserDot != null) HideLaser();
                return;
            }
            var hand = PointerHand(rm);
            if (hand == null) { HideLaser(); return; }

            bool trig = false;
            // A failed button read counts as not pressed.
            try { trig = hand.Controller != null && hand.Controller.GetPrimaryInteractionButton(); } catch { }

            // something in the hand: no laser
            if (HeldGO(hand) != null || IsHolding(hand))
            {
                HideLaser();
                // The trigger is still recorded while the hand holds something, so letting go of
                // an object with the trigger down does not blacklist anything on the next frame.
                laserLastTrig = trig;
                return;
            }
            // All parts are created again when any one of them is missing.
            if (laserBeam == null || laserDot == null || laserLabelGo == null || laserLabel == null) CreateLaser();

            var palm = hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform;
            Vector3 origin = palm.position;
            Vector3 dir;
            // laserAxis picks the direction. With 2 the beam aims from the palm toward the
            // fingertip, falling back to the hand's forward when the two are under 1 cm apart
            // (0.0001 is 0.01 squared). With 1 it uses the hand's forward, and with any other
            // value the controller's forward.
            if (laserAxis == 2)
            {
                dir = FingerTip(rm) - origin;
                if (dir.sqrMagnitude < 0.0001f) dir = hand.transform.forward;
            }
            else if (laserAxis == 1) dir = hand.transform.forward;
            else dir = hand.Controller != null ? hand.Controller.transform.forward : hand.transform.forward;
            dir.Normalize();
            // The origin is moved 6 cm along the beam.
            origin += dir * 0.06f;

            // The range is 25 m, and dist shrinks to the distance of the first relevant hit.
            float dist = 25f;
            string target = null;
            Poolee targetPoolee = null;
            try
            {
                var hits = UnityEngine.Physics.RaycastAll(origin, dir, dist, -1, QueryTriggerInteraction.Ignore);
                if (hits != null)
                {
                    // RaycastAll returns hits in no set order, so they are sorted nearest first.
                    // The -1 mask covers all layers, and trigger colliders are ignored.
                    foreach (var hit in hits.OrderBy(x => x.distance))
                    {
                        var col = hit.collider;
                        if (col == null) continue;
                        var hitRig = col.GetComponentInParent<RigManager>();
                        // Colliders belonging to the rig that was passed in are passed through.
                        if (hitRig != null && hitRig == rm) continue;
                        dist = hit.distance;
                        // another player stops the beam
                        if (hitRig != null) break;
                        // The first other collider ends the search. A Poolee with a crate barcode
                        // becomes the target; anything else only sets where the beam ends.
                        var p = col.GetComponentInParent<Poolee>();
                        string bc = p != null && p.SpawnableCrate != null ? p.SpawnableCrate.Barcode.ID : null;
                        if (!string.IsNullOrEmpty(bc))
                        {
                            target = bc;
                            targetPoolee = p;
                        }
                        break;
                    }
                }
            }
            catch { }

            // The haptic tick and the title lookup happen only when the aim moves onto a different
            // crate, and laserTitle caches the title between frames.
            if (target != laserTarget && target != null)
            {
                Haptic(hand, 0.02f, 0.3f);
                laserTitle = GetCrateTitle(target);
            }
            laserTarget = target;
            laserPoolee = targetPoolee;

            bool already = target != null && blacklist.Contains(target);
            // Translucent white means no target, orange means already blacklisted, and red means
            // it can be blacklisted.
            Color color = target == null ? new Color(1f, 1f, 1f, 0.6f)
                : already ? new Color(1f, 0.6f, 0.1f, 1f)
                : new Color(1f, 0.15f, 0.15f, 1f);
            try { SetMatColor(laserMat, color); } catch { }

            Vector3 end = origin + dir * dist;
            laserBeam.SetActive(true);
            // The unit cube is centred halfway along the beam and stretched to dist along its
            // forward axis, so it spans from origin to end. For dist 10 its centre sits 5 m out,
            // and it is 3 mm thick.
            laserBeam.transform.position = origin + dir * (dist * 0.5f);
            laserBeam.transform.rotation = Quaternion.LookRotation(dir);
            laserBeam.transform.localScale = new Vector3(0.003f, 0.003f, dist);
            laserDot.SetActive(true);
            laserDot.transform.position = end;
            laserDot.transform.localScale = Vector3.one * (target != null ? 0.035f : 0.02f);

            laserLabelGo.SetActive(target != null);
            if (target != null)
            {
                laserLabel.text = laserTitle + (already ? "\n(already blacklisted)" : "\ntrigger = blacklist");
                laserLabel.color = color;
                laserLabelGo.transform.position = end + Vector3.up * 0.12f;
                var cam = FindHeadCamera();
                if (cam != null)
                {
                    laserLabelGo.transform.rotation = Quaternion.LookRotation(laserLabelGo.transform.position - cam.transform.position);
                    float camDist = Vector3.Distance(cam.transform.position, end);
                    // The label scale is 0.6 per metre of camera distance, clamped to 0.5–8, so at
                    // 5 m it is 3.
                    laserLabelGo.transform.localScale = Vector3.one * Mathf.Clamp(camDist * 0.6f, 0.5f, 8f);
                }
            }

            // Acts only on the press edge: the trigger is down now but was not last frame, and the
            // target is not blacklisted yet.
            if (trig && !laserLastTrig && target != null && !already)
            {
                Haptic(hand, 0.08f, 0.9f);
                AddToBlacklist(target, targetPoolee);
            }
            laserLastTrig = trig;
        }

        static string CleanTags(string s)
        {
            // Null, empty and tag-free strings are returned unchanged.
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s;
            // Removes bracketed runs of at most 40 characters that contain no inner bracket, so
            // "<color=red>Bomb</color>" becomes "Bomb".
            return Regex.Replace(s, "<[^<>]{0,40}>", "");
        }

        // only what the crate name tells counts; a crate not resolved yet keeps only a positive verdict
        bool IsExplosive(string barcode)
        {
            // "?" is treated like a missing barcode.
            if (string.IsNullOrEmpty(barcode) || barcode == "?") return false;
            if (explosiveCache.TryGetValue(barcode, out bool cached)) return cached;
            string words = CrateWords(barcode);
            // Allowed words take priority: if any allowed keyword appears in the crate words, the
            // result is false even when explosive keywords match too.
            bool result = !AllowedItemWords.Any(a => HasKeyword(words, a)) && ExplosiveWords.Any(k => HasKeyword(words, k));
            if (result || !unresolvedCrates.Contains(barcode)) explosiveCache[barcode] = result;
            return result;
        }

        // ---------------------------------------------------------- approval queue (BoneMenu, Fusion Guard)

        void EnqueueApproval(object handler, System.Reflection.MethodInfo method, ReceivedMessage received, byte owner, string platformId, string name, string barcode, int entityId)
        {
            // There is one hold per sender SmallID, and later spawns from the same player join
            // that hold.
            bool isNew = !approvals.TryGetValue(owner, out var hold);
            if (isNew)
            {
                // Since is set only when the hold is created, so the timeout counts from the first
                // held spawn.
                hold = new ApprovalHold { SmallID = owner, PlatformID = platformId, Name = name, Since = Time.realtimeSinceStartup };
                approvals[owner] = hold;
            }
            // When the queue is full, the spawn is dropped and counted as refused; a newly created
            // hold stays in approvals all the same.
            if (hold.Queue.Count >= MaxApprovalQueue)
            {
                explosivesRefused++;
                return;
            }
            var message = received;
            // The byte array is cloned, so the held message has its own copy of the payload.
            if (received.Bytes != null) message.Bytes = (byte[])received.Bytes.Clone();
            hold.Queue.Add(new PendingSpawn { Handler = handler, Method = method, Message = message, Owner = owner, EntityID = entityId });
            string title = GetCrateTitle(barcode);
            // Spawns are counted per crate title, so two bombs and a mine show up in the summary
            // as "2x Bomb, 1x Mine" (order follows Counts).
            hold.Counts.TryGetValue(title, out int count);
            hold.Counts[title] = count + 1;
            // The log line, the notice and the auto-open request happen only for the first spawn
            // of a hold.
            if (isNew)
            {
                AddLog(name + " wants to spawn " + title + " → waiting for your approval" + (NetworkInfo.IsHost ? " (whole server)" : ""));
                Notify("/!\\ " + name + " wants to spawn " + title + ": approve in the menu", 4f);
                if (autoOpen)
                {
                    pendingAutoOpen = true;
                    autoOpenApproval = hold;
                    autoOpenAlert = null;
                    autoOpenTarget = null;
                }
            }
            holdsDirty = true;
            holdsRefreshTimer = 0f;
        }

        void ResolveApproval(ApprovalHold ah, bool allow, bool remember)
        {
            // The hold is taken out first, so any new spawn from this player starts a fresh hold.
            approvals.Remove(ah.SmallID);
            string summary = string.Join(", ", ah.Counts.Select(kv => kv.Value + "x " + kv.Key));
            if (allow)
            {
                // held spawns are replayed through the original handler
                foreach (var ps in ah.Queue) replayQueue.Enqueue(ps);
                // The choice is remembered only for players with a platform ID. Trust and block
                // are kept exclusive by removing the player from the other map.
                if (remember && FusionCompat.Has(ah.PlatformID))
                {
                    explosiveTrusted[ah.PlatformID] = ah.Name;
                    explosiveBlocked.Remove(ah.PlatformID);
                }
                AddLog(ah.Name + ": explosives allowed (" + summary + ")" + (remember ? " + allowed for the session" : ""));
            }
            else
            {
                // A refusal counts every queued spawn, not one per hold.
                explosivesRefused += ah.Queue.Count;
                if (remember && FusionCompat.Has(ah.PlatformID))
                {
                    explosiveBlocked[ah.PlatformID] = ah.Name;
                    explosiveTrusted.Remove(ah.PlatformID);
                }
                AddLog(ah.Name + ": explosives refused (" + summary + ")" + (remember ? " + blocked for the session" : ""));
            }
            holdsDirty = true;
            holdsRefreshTimer = 0f;
            adminDirty = true;
            RefreshPending(true);
            AutoCloseIfDone();
        }

        void ExpireApprovals()
        {
            float now = Time.realtimeSinceStartup;
            // Loops over a copy of the values, because both branches remove entries from
            // approvals.
            foreach (var ah in approvals.Values.ToList())
            {
                // player left: the hold goes with him
                if (PlayerIDManager.GetPlayerID(ah.SmallID) == null) { approvals.Remove(ah.SmallID); holdsDirty = true; }
                // timed out: refused by default
                else if (now - ah.Since > ApprovalTimeout) ResolveApproval(ah, false, false);
            }
        }

        // ---------------------------------------------------------- explosive trust per player

        // sticky per-player setting: 0 = ask, 1 = allow explosives, 2 = refuse explosives (session only)
        int ExplosiveModeOf(string plat)
        {
            // A player without a platform ID is always asked.
            if (!FusionCompat.Has(plat)) return 0;
            // Blocked is checked before trusted, although ResolveApproval keeps each player in
            // only one of the two maps.
            if (explosiveBlocked.ContainsKey(plat)) return 2;
            if (explosiveTrusted.ContainsKey(plat)) return 1;
            return 0;
        }
    }
}
