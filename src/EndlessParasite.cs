/*
 * Turns the Parasite gamemode into an endless loop through Harmony patches that share static
 * state. When Win fires with the mode active, WinPatch snapshots the player's save data, health
 * and roaches, sets _pending, increments Loop and adds the gametime to TotalTime. It then has the
 * persistent Driver fade out and restart the scene. On the next StartFreshGamemode, FreshPatch
 * sees _pending and restores the snapshot two frames later; without _pending it resets Loop,
 * TotalTime and CellsCollected. Other patches keep a run-long fuel-cell count on the only
 * objective line allowed to change, mute announcements after the first pass, bring live phages to
 * PhagesFor(Loop), and re-roll certain items that start within RollWindowSec of an extraction
 * level spawning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace TrinketAndBindingFramework
{
    /// <summary>
    /// Endless Parasite — a loop mode for the Parasite gamemode. Reaching the exit
    /// does not end the run: the player (inventory, perks, health, roaches) is
    /// snapshotted with the game's ENT_Player save, the level restarts, and the
    /// snapshot is loaded back into the new player.
    ///
    /// Later passes bring more phages, cloned from a live one. Pitons and rebar
    /// placed around the extraction level's spawn are re-rolled every pass;
    /// scanners and inoculators from the second pass on. Fuel cells picked up
    /// are counted over the whole run on a single objective line, and the
    /// announcer is muted after the first pass.
    /// </summary>
    public static class EndlessParasite
    {
        /// <summary>
        /// Key passed to CustomModeRegistry and checked with HasActiveSetting in Active; Register
        /// also injects it into the Parasite gamemode.
        /// </summary>
        public const string ModeId = "galnozo_endless_parasite";
        public const string Title  = "Endless Parasite";
        /// <summary>
        /// Divisor in PhagesFor: pass 2 gives 1 + 2/3 = 1 phage, pass 3 gives 1 + 1 = 2, pass 6
        /// gives 1 + 2 = 3.
        /// </summary>
        public const int LoopsPerExtraPhage = 3;
        /// <summary>
        /// Real-time seconds Rebuild waits between starting the fade and restarting the scene,
        /// unaffected by timeScale.
        /// </summary>
        private const float FadeSeconds = 0.9f;

        /// <summary>
        /// Set by WinPatch, consumed and cleared by RestoreSoon, so it is non-null only while a
        /// pass change is in flight.
        /// </summary>
        private static ENT_Player.SaveData _carry;
        /// <summary>
        /// Health and roaches are kept beside the save data and re-applied by RestoreSoon after the
        /// save data has been loaded.
        /// </summary>
        private static float _carryHealth;
        private static int _carryRoaches;
        /// <summary>
        /// True from a swallowed Win until RestoreSoon runs or the restart throws; while set,
        /// WinPatch lets Win through and FreshPatch restores instead of resetting.
        /// </summary>
        private static bool _pending;
        /// <summary>
        /// Completed passes: 0 on the first pass, incremented per swallowed Win, reset only by a
        /// fresh start with nothing pending.
        /// </summary>
        public static int Loop { get; private set; }
        /// <summary>
        /// Sum of GetGametime read at each swallowed Win; the running pass is not included until
        /// its own Win.
        /// </summary>
        public static float TotalTime { get; private set; }

        private static bool IsParasite(M_Gamemode gm)
        {
            // A null gamemode name is treated as empty and never matches.
            return gm != null && (gm.gamemodeName ?? "")
                .IndexOf("parasite", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool Active
        {
            get
            {
                // Without a game manager, or if the lookup throws, the mode counts as off and
                // every patch falls back to game behaviour.
                if (CL_GameManager.gMan == null) return false;
                try
                {
                    M_Gamemode gm = CL_GameManager.GetCurrentGamemode();
                    return IsParasite(gm) && gm.HasActiveSetting(ModeId);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Registers the mode, adds it to the Parasite gamemode's settings, and creates the Driver
        /// so its Update starts ticking EndlessProps before any run.
        /// </summary>
        public static void Register()
        {
            CustomModeRegistry.Register(ModeId, Title,
                "This place is giving me deja vu...",
                CustomModeRegistry.Difficulty.Medium, null);
            CustomModeRegistry.InjectIntoGamemode("Parasite", new[] { ModeId });
            _ = Driver.Instance; // own the per-frame host
        }

        /// <summary>
        /// Incremented on each first pickup of a power cell; it survives pass restarts and is
        /// zeroed only on a fresh start.
        /// </summary>
        public static int CellsCollected { get; private set; }
        private const string CellWords = "Fuel Cell";
        private const string CellTitle = "Recover Fuel Cells";
        public const int HardmodeStartPhages = 2;
        /// <summary>
        /// Suffix that marks phage clones by name: it excludes them as a template, sorts them last
        /// for removal, and stops them queueing settles.
        /// </summary>
        private const string CloneTag = "_EPClone";
        /// <summary>
        /// Guards against more than one SettlePhages coroutine; FreshPatch clears it, which ends a
        /// running one at its next check.
        /// </summary>
        private static bool _phageCheckQueued;
        /// <summary>
        /// Never reset, so each clone name stays unique for the session.
        /// </summary>
        private static int _cloneSerial;
        /// <summary>
        /// Optional hook that may put something in a surviving scanner's place; when it returns
        /// true, Roll neither destroys the scanner nor picks a gun.
        /// </summary>
        public static Func<Item_Object, bool> ScannerSpotExtra;
        /// <summary>
        /// Chance that a scanner is not destroyed outright; about nine in ten scanners simply
        /// vanish.
        /// </summary>
        public const float ScannerSpotGunChance = 0.10f;
        /// <summary>
        /// Applies only from the second pass on; a losing draw leaves the inoculator untouched and
        /// unmarked.
        /// </summary>
        public const float InoculatorToInjectorChance = 0.50f;
        /// <summary>
        /// Appended to Item.data so an item, and the clone that replaces it, is rolled at most
        /// once.
        /// </summary>
        private const string RolledKey = "galnozo_ep_rolled";

        // Items are only re-rolled within a few seconds of the extraction level
        // spawning, so only its initial placements are touched.
        private const float RollWindowSec = 5f;
        /// <summary>
        /// A roll picks uniformly from the whole list, the current kind included, so a piton keeps
        /// its kind one time in two.
        /// </summary>
        private static readonly string[] PitonKinds  = { "Item_Piton", "Item_AutoPiton" };
        private static readonly string[] RebarKinds  =
            { "Item_RebarRope", "Item_Rebar", "Item_Rebar_Explosive", "Item_Rebar_Bone" };
        private static readonly string[] ScannerKinds = { "Item_Flaregun", "Item_Handgun" };
        /// <summary>
        /// Used instead of ScannerKinds when the SB12 anomaly mode is active, adding the cryogun to
        /// the pool.
        /// </summary>
        private static readonly string[] ScannerKindsCold =
            { "Item_Flaregun", "Item_Handgun", "Item_Cryogun" };
        /// <summary>
        /// Starts far in the past: with Time.time at 0 the gap is already 100 seconds, so nothing
        /// rolls before an extraction level spawns.
        /// </summary>
        private static float _prisonSpawnedAt = -100f;
        /// <summary>
        /// NameToLayer yields -1 when the layer does not exist, and no object has layer -1, so that
        /// test then never matches.
        /// </summary>
        private static readonly int InventoryLayer = LayerMask.NameToLayer("Inventory");

        private static bool SB12On
        {
            get { return CustomModeRegistry.IsActive("galnozo_sb12_anomaly"); }
        }

        // A pickup already held by the player is never swapped.
        private static bool IsPlayersItem(Item_Object io)
        {
            // The checks run from cheapest to costliest: bag flag, layer, inventory lists, then
            // the parent chain.
            Item it = io.itemData;
            if (it != null && it.inBag) return true;
            if (io.gameObject.layer == InventoryLayer) return true;
            try
            {
                Inventory inv = Inventory.instance;
                if (inv != null)
                {
                    // Hands are compared by reference, so another Item with equal data does not
                    // count.
                    if (inv.bagItems != null && inv.bagItems.Contains(it)) return true;
                    if (inv.itemHands != null)
                        foreach (Inventory.ItemHand hand in inv.itemHands)
                            if (hand != null && ReferenceEquals(hand.currentItem, it)) return true;
                }
            }
            catch { }
            // Any ENT_Player among the ancestors counts, e.g. an item parented under the player's
            // hand rig.
            for (Transform t = io.transform; t != null; t = t.parent)
                if (t.GetComponent<ENT_Player>() != null) return true;
            return false;
        }

        private static bool Rolled(Item item)
        {
            // No data list means the item was never marked.
            if (item.data == null) return false;
            for (int i = 0; i < item.data.Count; i++)
                if (item.data[i] == RolledKey) return true;
            return false;
        }

        private static void MarkRolled(Item item)
        {
            // The list is created lazily, so items whose data was null gain a list holding only
            // RolledKey.
            if (item.data == null) item.data = new List<string>();
            item.data.Add(RolledKey);
        }

        // Pitons and rebar are re-rolled on every pass, loop 0 included.
        // Scanners and inoculators are only re-rolled from the second pass on.
        private static void Roll(Item_Object itemObject)
        {
            // Runs only while the mode is active and for objects that have item data.
            if (!Active || itemObject == null || itemObject.itemData == null) return;
            // Example: an item starting 6 seconds after the extraction level spawned gives 6 > 5
            // and is left alone.
            if (Time.time - _prisonSpawnedAt > RollWindowSec) return;
            Item item = itemObject.itemData;
            string kind = item.prefabName;
            // Checked before IsPlayersItem so already-rolled items skip the costlier ownership
            // test.
            if (string.IsNullOrEmpty(kind) || Rolled(item)) return;
            if (IsPlayersItem(itemObject)) return;
            string[] rerolls = null;
            // Piton and rebar lists apply on every pass; scanner and inoculator branches need Loop
            // > 0.
            if (kind == "Item_Piton" || kind == "Item_AutoPiton") rerolls = PitonKinds;
            else if (Array.IndexOf(RebarKinds, kind) >= 0) rerolls = RebarKinds;
            else if (kind == "Item_EntityScanner")
                rerolls = Loop > 0 ? (SB12On ? ScannerKindsCold : ScannerKinds) : null;
            else if (kind == "Item_Inoculator" && Loop > 0
                && UnityEngine.Random.value < InoculatorToInjectorChance)
                rerolls = new[] { "Item_Injector" };
            if (rerolls == null) return;
            // Marked before the swap is attempted, so a swap that throws or finds no prefab is not
            // retried.
            MarkRolled(item);
            try
            {
                // Reference comparison against the two shared arrays identifies the scanner
                // branch.
                if (rerolls == ScannerKinds || rerolls == ScannerKindsCold)
                {
                    // a scanner usually vanishes; otherwise it becomes a pack
                    // extra or one of the guns
                    item.prefabName = "Item_EP_Swapped";
                    // Random.value lies in [0, 1], so values of 0.10 and up (about 90%) destroy
                    // the scanner with no replacement.
                    if (UnityEngine.Random.value >= ScannerSpotGunChance)
                    {
                        UnityEngine.Object.Destroy(itemObject.gameObject);
                        Plugin.Log?.LogInfo("[EndlessParasite] " + kind + " → nothing");
                        return;
                    }
                    // Range with int bounds excludes its maximum: for the two guns it yields 0 to
                    // 2, and 2 (one in three) tries the extra; with the cold list it is one in
                    // four.
                    if (ScannerSpotExtra != null
                        && UnityEngine.Random.Range(0, rerolls.Length + 1) == rerolls.Length)
                    {
                        bool done = false;
                        // A throwing hook is logged and treated as not done, so a gun is picked
                        // instead.
                        try { done = ScannerSpotExtra(itemObject); }
                        catch (Exception e)
                        {
                            Plugin.Log?.LogWarning("[EndlessParasite] extra spawner failed: "
                                + e.Message);
                        }
                        if (done)
                        {
                            Plugin.Log?.LogInfo("[EndlessParasite] " + kind + " → pack extra");
                            return;
                        }
                    }
                }
                // For scanners the pick can never equal the kind, so a surviving scanner is always
                // replaced by a gun.
                string pick = rerolls[UnityEngine.Random.Range(0, rerolls.Length)];
                // Same kind rolled: the original stays, already marked, so it is not rolled again.
                if (pick == kind) return;
                GameObject prefab = CL_AssetManager.GetAssetGameObject(pick, "");
                if (prefab == null)
                {
                    Plugin.Log?.LogWarning("[EndlessParasite] no prefab '" + pick + "'");
                    return;
                }
                Transform old = itemObject.transform;
                // The replacement takes the old object's position, rotation and parent.
                GameObject clone = UnityEngine.Object.Instantiate(
                    prefab, old.position, old.rotation, old.parent);
                Item_Object cloneItem = clone.GetComponent<Item_Object>();
                // Marking the clone makes its own Start roll return early instead of chaining
                // further swaps.
                if (cloneItem != null && cloneItem.itemData != null) MarkRolled(cloneItem.itemData);
                // Activated explicitly so the clone is live even if the prefab asset is stored
                // inactive.
                clone.SetActive(true);
                item.prefabName = "Item_EP_Swapped";
                UnityEngine.Object.Destroy(itemObject.gameObject);
                Plugin.Log?.LogInfo("[EndlessParasite] " + kind + " → " + pick);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[EndlessParasite] swap of " + kind + " failed: "
                    + e.Message);
            }
        }

        // ------------------------------------------------------------- win swallow

        [HarmonyPatch(typeof(CL_GameManager), "Win")]
        private static class WinPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(CL_GameManager __instance)
            {
                // Falls through to the game's Win when the mode is off or a pass change is already
                // pending.
                if (!Active || _pending) return true;
                ENT_Player player = ENT_Player.GetPlayer();
                if (player == null) return true;
                try
                {
                    // The snapshot is taken with the game's own player save routine before
                    // anything else changes.
                    _carry = new ENT_Player.SaveData();
                    _carry.SaveDataIntoClass(player);
                    _carryHealth = player.health;
                    _carryRoaches = CL_GameManager.GetRoaches(false);
                    _pending = true;
                    // Incremented before Rebuild, so a first Win moves Loop from 0 to 1 and the
                    // scrawl reads "LOOP 2".
                    Loop++;
                    try { TotalTime += CL_GameManager.GetGametime(); }
                    catch { }
                    // Challenges receive the pass number about to start, Loop + 1 after the
                    // increment.
                    try { Challenges.OnEndlessPass(Loop + 1, TotalTime); }
                    catch { }
                    Plugin.Log?.LogInfo("[EndlessParasite] exit reached — loop " + Loop
                        + " begins (" + (_carry.inventory?.Length ?? 0) + " bag items, "
                        + (_carry.perks?.Count ?? 0) + " perks, health "
                        + _carryHealth.ToString("0.#") + ")");
                    // Coroutines need a MonoBehaviour, and Driver persists across the scene
                    // restart.
                    Driver.Instance.StartCoroutine(Driver.Instance.Rebuild(__instance));
                    // Returning false skips the game's Win entirely.
                    return false;
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("[EndlessParasite] snapshot failed, ending the run normally: "
                        + e.Message);
                    // Clearing the flag lets the game's Win run and keeps the next fresh start
                    // from trying to restore.
                    _pending = false;
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(M_Gamemode), "StartFreshGamemode")]
        private static class FreshPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Runs after every StartFreshGamemode; clearing the flag ends any running
                // SettlePhages loop at its next check.
                _phageCheckQueued = false;
                if (!_pending)
                {
                    // No pending pass means a new run, so all run-long counters start over.
                    Loop = 0;
                    TotalTime = 0f;
                    CellsCollected = 0;
                    if (Active) Driver.Instance.StartCoroutine(
                        Driver.Instance.ShowCellLineSoon());
                    return;
                }
                // Pending pass: the snapshot is loaded once the new player exists.
                Driver.Instance.StartCoroutine(Driver.Instance.RestoreSoon());
            }
        }

        /// <summary>
        /// A hidden host that survives scene loads; it runs the coroutines and ticks EndlessProps
        /// every frame.
        /// </summary>
        private sealed class Driver : MonoBehaviour
        {
            private static Driver _instance;
            public static Driver Instance
            {
                get
                {
                    if (_instance != null) return _instance;
                    var go = new GameObject("GalnoZo_EndlessParasite");
                    // HideAndDontSave keeps the host out of the hierarchy view and out of scene
                    // saving.
                    go.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<Driver>();
                    return _instance;
                }
            }

            private void Update()
            {
                // Failures are logged under the EndlessProps tag so the tick keeps running on
                // later frames.
                try { EndlessProps.Tick(); }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("[EndlessProps] tick failed: " + e.Message);
                }
            }

            // The cell line goes up two frames after a fresh start.
            public IEnumerator ShowCellLineSoon()
            {
                yield return null;
                yield return null;
                ShowCellLine(false);
            }

            public IEnumerator Rebuild(CL_GameManager gm)
            {
                // The text and fade calls are each wrapped so a missing UI does not stop the
                // restart.
                try { UT_TextScrawl.ShowTextOnScrawl("bottom-header", "LOOP " + (Loop + 1)); }
                catch { }
                try { gm.uiMan?.SetFadeTarget(1f); }
                catch { }
                yield return new WaitForSecondsRealtime(FadeSeconds);
                // If the restart throws, _pending is cleared so a later fresh start resets the run
                // instead of restoring.
                try { gm.RestartScene(); }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("[EndlessParasite] restart failed: " + e.Message);
                    _pending = false;
                }
            }

            public IEnumerator RestoreSoon()
            {
                yield return null;
                yield return null;
                // The player is fetched two frames after the fresh start, when the new scene's
                // player is expected to exist.
                ENT_Player player = ENT_Player.GetPlayer();
                // Nothing to do if no pass is pending, for example after a failed restart.
                if (!_pending) yield break;
                // Cleared before loading, so a failing load still ends the pending state.
                _pending = false;
                if (player == null || _carry == null)
                {
                    Plugin.Log?.LogWarning("[EndlessParasite] restore skipped: no player/snapshot");
                    yield break;
                }
                try
                {
                    _carry.LoadDataIntoPlayer(player, true, true, true, "disk");
                    SB12Anomaly.RelinkCold();
                    // Clamped to at least 1 and at most maxHealth: carried 0.4 becomes 1, and
                    // carried 150 with a max of 100 becomes 100.
                    player.health = Mathf.Clamp(_carryHealth, 1f, player.maxHealth);
                    CL_GameManager.SetRoaches(_carryRoaches, false);
                    Plugin.Log?.LogInfo("[EndlessParasite] loop " + Loop
                        + ": carried inventory + perks restored, health "
                        + player.health.ToString("0.#") + ", roaches " + _carryRoaches);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("[EndlessParasite] restore failed: " + e.Message);
                }
                // The snapshot is dropped whether or not the load succeeded.
                _carry = null;
                // Re-shows the run-long total in the new scene without the punch effect.
                ShowCellLine(false);
            }

            // While a check is queued and the mode runs, the phage count is
            // settled every three seconds.
            public IEnumerator SettlePhages()
            {
                // Both conditions are rechecked after each wait, so a fresh start or the mode
                // turning off stops the loop within three seconds; PhagesFor is recomputed every
                // round.
                while (_phageCheckQueued && Active)
                {
                    yield return new WaitForSeconds(3f);
                    if (!_phageCheckQueued || !Active) break;
                    try { SettlePhagesNow(PhagesFor(Loop)); }
                    catch (Exception e)
                    {
                        Plugin.Log?.LogWarning("[EndlessParasite] phage settle failed: " + e.Message);
                    }
                }
            }
        }

        // ------------------------------------------------------------ cell count

        // The objective line shows the fuel cells picked up over the whole run;
        // it turns green once the game's cell objective is completed.
        private static void ShowCellLine(bool punch)
        {
            if (!Active) return;
            try
            {
                // the title is taken from the game's cell objective when there is one
                string title = CellTitle;
                // Yellow until the game's cell objective reports completion.
                string colorName = "yellow";
                // Only the first counter whose objectives mention fuel cells is used, and only its
                // first objective.
                foreach (CH_ChallengeCounter c in
                    UnityEngine.Object.FindObjectsByType<CH_ChallengeCounter>(FindObjectsSortMode.None))
                {
                    if (!IsCellCounter(c)) continue;
                    foreach (CH_ChallengeCounter.ObjectiveCounter oc in c.objectives)
                    {
                        if (!string.IsNullOrEmpty(oc.objectiveTitle)) title = oc.objectiveTitle;
                        try
                        {
                            // hasCompleted is read through Traverse; if the read fails the line
                            // stays yellow.
                            if (Traverse.Create(oc).Field("hasCompleted").GetValue<bool>())
                                colorName = "green";
                        }
                        catch { }
                        break;
                    }
                    break;
                }

                // The title doubles as the id, and PanelWritePatch lets it through only when it
                // contains CellWords, as CellTitle does.
                UI_ObjectiveViewer.CreateOrUpdateObjective(title, title,
                    "<color=" + colorName + ">" + CellsCollected + " Fuel Cells Found</color>",
                    punch);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[EndlessParasite] cell line: " + e.Message);
            }
        }

        private static bool IsCellLine(string id)
        {
            // A case-insensitive substring test, e.g. "Recover Fuel Cells" matches; a null id
            // never does.
            return id != null && id.IndexOf(CellWords, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsCellCounter(CH_ChallengeCounter c)
        {
            if (c == null || c.objectives == null) return false;
            // A counter counts if any objective mentions fuel cells in its title or its
            // description.
            foreach (CH_ChallengeCounter.ObjectiveCounter oc in c.objectives)
            {
                if ((oc.objectiveTitle ?? "").IndexOf(CellWords, StringComparison.OrdinalIgnoreCase) >= 0
                    || (oc.objectiveDesc ?? "").IndexOf(CellWords, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        // The announcer is muted on every pass after the first.
        private static bool AnnouncerMuted
        {
            get { return Active && Loop > 0; }
        }

        // The current pass, counting from one.
        public static int Pass { get { return Loop + 1; } }

        // No phages on the first pass, then 1 + pass / LoopsPerExtraPhage;
        // Hardmode adds HardmodeStartPhages on top.
        public static int PhagesFor(int loop)
        {
            int pass = loop + 1;
            // Example: loop 0 is pass 1 and gives 0; loop 1 gives 1 + 2/3 = 1; loop 2 gives 2;
            // loop 5 gives 3.
            int n = pass <= 1 ? 0 : 1 + pass / LoopsPerExtraPhage;
            bool hard = false;
            try { hard = CL_GameManager.IsHardmode(); }
            catch { }
            // In Hardmode the result is never 0; the first pass already asks for 2 phages, so
            // PhagePatch never puts them back to sleep.
            if (!hard) return n;
            return HardmodeStartPhages + n;
        }

        // True on every third pass.
        public static bool ShopOnThisPass { get { return Pass % 3 == 0; } }

        // Brings the number of live phages to the target: surplus ones are
        // disabled, missing ones are cloned from a live phage, or from an
        // original one when none is live.
        private static void SettlePhagesNow(int want)
        {
            var live = new List<DEN_Phage>();
            DEN_Phage template = null;
            foreach (DEN_Phage p in UnityEngine.Object.FindObjectsByType<DEN_Phage>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (p == null) continue;
                // The template is the first non-clone found, even if inactive or dead, so clones
                // can still be made after all live phages are gone.
                if (template == null && !p.gameObject.name.Contains(CloneTag))
                    template = p;
                // Only phages active in the hierarchy and not dead count toward the target.
                if (p.gameObject.activeInHierarchy && !p.dead) live.Add(p);
            }
            int have = live.Count;
            if (have == want) return;
            // clones sort last, so surplus taken from the end of the list is clones first
            live.Sort((a, b) =>
                a.gameObject.name.Contains(CloneTag).CompareTo(
                    b.gameObject.name.Contains(CloneTag)));
            // Example: two originals and two clones live with a target of 1 disable indices 3, 2
            // and 1, so both clones and one original go.
            for (int i = live.Count - 1; i >= want; i--)
            {
                live[i].gameObject.SetActive(false);
                live.RemoveAt(i);
            }
            // When only clones are live, the new clone is copied from one, and its name gains a
            // second CloneTag suffix.
            DEN_Phage source = live.Count > 0 ? live[0] : template;
            if (source != null)
                for (int i = live.Count; i < want; i++)
                {
                    // Random horizontal offset of up to 2 units so clones do not stack on their
                    // source.
                    Vector3 offset = UnityEngine.Random.insideUnitSphere * 2f;
                    offset.y = 0f;
                    GameObject clone = UnityEngine.Object.Instantiate(source.gameObject,
                        source.transform.position + offset, source.transform.rotation,
                        source.transform.parent);
                    clone.name = source.gameObject.name + CloneTag + (_cloneSerial++);
                    clone.SetActive(true);
                }
            Plugin.Log?.LogInfo("[EndlessParasite] loop " + Loop + ": phages " + have + " → "
                + want + (source == null ? " (no phage to clone)" : ""));
        }

        [HarmonyPatch(typeof(DEN_Phage), "OnEnable")]
        private static class PhageWakeLog
        {
            [HarmonyPostfix]
            private static void Postfix(DEN_Phage __instance)
            {
                // Logs every phage that enables, with all active custom modes, whether or not this
                // mode is on.
                if (__instance == null) return;
                var modes = new List<string>();
                try
                {
                    foreach (KeyValuePair<string, CustomModeRegistry.Mode> kv in
                        CustomModeRegistry.All)
                        if (CustomModeRegistry.IsActive(kv.Key)) modes.Add(kv.Key);
                }
                catch { }
                Plugin.Log?.LogInfo("[Phage] woke: " + __instance.gameObject.name + " at "
                    + __instance.transform.position + " | modes on: " + string.Join(",", modes));
            }
        }

        // Logs phage trigger zones and what entered them.
        [HarmonyPatch(typeof(UT_TriggerZone), "OnTriggerEnter")]
        private static class PhageTriggerLog
        {
            [HarmonyPostfix]
            private static void Postfix(UT_TriggerZone __instance, Collider other)
            {
                // Only zones whose object name contains "Phage" are logged.
                if (__instance == null
                    || __instance.gameObject.name.IndexOf("Phage", StringComparison.OrdinalIgnoreCase) < 0)
                    return;
                Plugin.Log?.LogInfo("[Phage] trigger '" + __instance.gameObject.name
                    + "' entered by '" + (other != null ? other.name : "?")
                    + "' (runOnce=" + __instance.runOnce + ")");
            }
        }

        [HarmonyPatch(typeof(CH_ChallengeCounter.ObjectiveCounter), "GetDescString")]
        private static class CellTextPatch
        {
            [HarmonyPostfix]
            private static void Postfix(string s, ref string __result)
            {
                // Harmony binds s by name to GetDescString's parameter; only descriptions
                // mentioning fuel cells are replaced, e.g. with "3 Fuel Cells Found".
                if (!Active || s == null
                    || s.IndexOf(CellWords, StringComparison.OrdinalIgnoreCase) < 0) return;
                __result = CellsCollected + " Fuel Cells Found";
            }
        }

        // The game's cell objective loses its header texts while the mode runs.
        [HarmonyPatch(typeof(CH_ChallengeCounter), "Start")]
        private static class CellHeaderPatch
        {
            [HarmonyPrefix]
            private static void Prefix(CH_ChallengeCounter __instance)
            {
                // Runs before Start, so the counter starts with empty header texts.
                if (!Active || !IsCellCounter(__instance)) return;
                foreach (CH_ChallengeCounter.ObjectiveCounter oc in __instance.objectives)
                {
                    oc.progressHeaderDesc = "";
                    oc.finishedHeaderDesc = "";
                }
            }
        }

        // While the mode runs, only the cell line may be written to the
        // objective panel, and only other lines may be removed from it.
        [HarmonyPatch(typeof(UI_ObjectiveViewer), "CreateOrUpdateObjective")]
        private static class PanelWritePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(string id)
            {
                // Returning false skips the game's method, so only ids containing CellWords reach
                // the panel.
                return !Active || IsCellLine(id);
            }
        }

        [HarmonyPatch(typeof(UI_ObjectiveViewer), "RemoveObjective")]
        private static class PanelRemovePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(string id)
            {
                // The inverse test: the cell line can never be removed while the mode runs.
                return !Active || !IsCellLine(id);
            }
        }

        // No panel title is set while the mode runs.
        [HarmonyPatch(typeof(UI_ObjectiveViewer), "SetTitle")]
        private static class PanelTitlePatch
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                return !Active;
            }
        }

        // Only the announcer: every other voice keeps its game defaults.
        [HarmonyPatch(typeof(AnnouncementSource), "PlayAnnouncement")]
        private static class AnnouncePlayPatch
        {
            /// <summary>
            /// On the first pass (Loop 0) announcements still play.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix() { return !AnnouncerMuted; }
        }

        [HarmonyPatch(typeof(AnnouncementSource), "ForceAnnouncement")]
        private static class AnnounceForcePatch
        {
            [HarmonyPrefix]
            private static bool Prefix() { return !AnnouncerMuted; }
        }

        // Counts each fuel cell the first time it is picked up.
        [HarmonyPatch(typeof(Item_Object), "Pickup")]
        private static class CellPickupPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Item_Object __instance, out bool __state)
            {
                // Computed before the game's Pickup runs, while the private hasPickedUp flag still
                // holds its earlier value; Harmony hands __state to Postfix.
                __state = false;
                try
                {
                    __state = Active && __instance != null && __instance.itemData != null
                        && __instance.itemData.prefabName == "Item_Powercell"
                        && !Traverse.Create(__instance).Field("hasPickedUp").GetValue<bool>();
                }
                catch { }
            }

            [HarmonyPostfix]
            private static void Postfix(bool __state)
            {
                // Only power cells that were not yet picked up are counted, so dropping and
                // re-taking one adds nothing.
                if (!__state) return;
                CellsCollected++;
                ShowCellLine(true);
            }
        }

        // Phages are put back to sleep on the first pass; on later passes a
        // waking original queues a settle of the phage count.
        [HarmonyPatch(typeof(DEN_Phage), "OnEnable")]
        private static class PhagePatch
        {
            [HarmonyPostfix]
            private static void Postfix(DEN_Phage __instance)
            {
                if (!Active || __instance == null) return;
                // clones do not queue a settle
                if (__instance.gameObject.name.Contains(CloneTag)) return;
                // Puts the phage back to sleep only when the target is 0, which is the first pass
                // outside Hardmode.
                if (PhagesFor(Loop) == 0)
                {
                    __instance.gameObject.SetActive(false);
                    Plugin.Log?.LogInfo("[EndlessParasite] first pass: phage put back to sleep");
                    return;
                }
                // One settle loop at a time; later wakes rely on the loop already running.
                if (_phageCheckQueued) return;
                _phageCheckQueued = true;
                Driver.Instance.StartCoroutine(Driver.Instance.SettlePhages());
            }
        }

        // While the mode runs, the "Powercells-" hard-mode volumes skip the
        // game's check and are simply active unless flagged to disable.
        [HarmonyPatch(typeof(UT_HardModeEnable), "CheckStatus")]
        private static class CellLocatorPatch
        {
            /// <summary>
            /// Set during SetActive so a nested CheckStatus call on the same path runs the game's
            /// original.
            /// </summary>
            private static bool _inside;
            [HarmonyPrefix]
            private static bool Prefix(UT_HardModeEnable __instance)
            {
                if (_inside || __instance == null || !Active) return true;
                if (!__instance.gameObject.name.StartsWith("Powercells-", StringComparison.OrdinalIgnoreCase))
                    return true;
                // The volume is active exactly when its disable flag is off, skipping the game's
                // hard-mode test.
                bool want = !__instance.disable;
                _inside = true;
                try { if (__instance.gameObject.activeSelf != want)
                        __instance.gameObject.SetActive(want); }
                finally { _inside = false; }
                // Always skips the game's check for these volumes.
                return false;
            }
        }

        // Marks when the extraction level spawned; item rolls only happen
        // within RollWindowSec of it.
        [HarmonyPatch(typeof(M_Level), "OnSpawn")]
        private static class PrisonSpawnPatch
        {
            [HarmonyPostfix]
            private static void Postfix(M_Level __instance)
            {
                if (__instance == null) return;
                // levelName is preferred, with the object name as fallback; an "MH_Extraction"
                // match restarts the roll window.
                string n = __instance.levelName ?? __instance.name ?? "";
                if (n.IndexOf("MH_Extraction", StringComparison.OrdinalIgnoreCase) >= 0)
                    _prisonSpawnedAt = Time.time;
            }
        }

        // Each item is rolled as it starts.
        [HarmonyPatch(typeof(Item_Object), "Start"), HarmonyPriority(Priority.High)]
        private static class ItemSpawnPatch
        {
            /// <summary>
            /// High priority orders this postfix ahead of normal-priority postfixes on Start.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(Item_Object __instance)
            {
                EndlessParasite.Roll(__instance);
            }
        }

        // Flashlight items are rolled from their own Start as well.
        [HarmonyPatch(typeof(Item_Object_Flashlight), "Start"), HarmonyPriority(Priority.High)]
        private static class FlashlightSpawnPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Item_Object_Flashlight __instance)
            {
                // Rolled guards against a second roll if both Start patches fire for one item.
                EndlessParasite.Roll(__instance);
            }
        }
    }
}
