using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TrinketAndBindingFramework
{
    /// <summary>
    /// Challenges: each names the exact set of trinkets and settings a run must have
    /// switched on. Anything else switched on fails the challenge.
    ///
    /// Clears are committed by hooks: CL_GameManager.Win for campaign and gamemode
    /// challenges, the loop room for loop challenges, and the endless pass for pass
    /// challenges. Records are kept in challenges.json next to the plugin.
    ///
    /// The title screen gets a header button at the top right that folds open a
    /// column of challenges, with a hover tip beside it.
    /// </summary>
    public static class Challenges
    {
        public class Challenge
        {
            public string Id;
            public string Title;
            public string[] Trinkets;
            public string[] Modes;
            public string How;
            public string Gamemode;
            public string LoopRoom;   // level name fragment (loop challenges)
            public int    MinPass;    // >0 = Endless Parasite pass challenge
            public string Color;      // optional #RRGGBB text colour

            public Challenge(string id, string title, string how, string[] trinkets, string[] modes = null,
                             string gamemode = null, string loopRoom = null)
            {
                Id = id; Title = title; How = how;
                Trinkets = trinkets;
                Modes = modes ?? Array.Empty<string>();
                Gamemode = gamemode;
                LoopRoom = loopRoom;
            }

            public bool IsLoop => !string.IsNullOrEmpty(LoopRoom);
            public bool IsPass => MinPass > 0;
        }

        static RectTransform _root;     // the header
        static RectTransform _list;     // the column below it
        static RectTransform _content;  // the rows, scrolled inside _list
        static RectTransform _tip;      // the hover tip
        static TextMeshProUGUI _header;
        static TextMeshProUGUI _tipText;
        static TMP_FontAsset _font;

        const string RootName = "GalnoZo_Challenges";
        const float WinW = 380f;
        const float HeaderH = 30f;
        const float ListH = 220f;
        const float RowH = 24f;
        const float TipW = 320f;

        static bool _expanded;

        static readonly Color BgColor   = new Color(0f, 0f, 0f, 1f);
        static readonly Color EdgeColor = new Color(1f, 1f, 1f, 0.75f);

        static readonly List<Challenge> _all = new List<Challenge>();
        public static IReadOnlyList<Challenge> All => _all;

        /// Rows are rebuilt when a challenge is registered after the first build,
        /// otherwise the new one has nowhere to appear.
        static bool _rowsDirty;

        static Store _store;

        public static void Register(Challenge c)
        {
            // A challenge without an id is ignored.
            if (c == null || string.IsNullOrEmpty(c.Id)) return;
            // A duplicate id replaces the earlier challenge in place, keeping its position in the
            // list.
            for (int i = 0; i < _all.Count; i++)
                if (_all[i].Id == c.Id) { _all[i] = c; _rowsDirty = true; return; }
            _all.Add(c);
            _rowsDirty = true;
        }

        public static void Register(string id, string title, string how, string[] trinkets,
                                    string[] modes = null, string gamemode = null, string loopRoom = null)
            => Register(new Challenges.Challenge(id, title, how, trinkets, modes, gamemode, loopRoom));

        // =====================================================================
        //  Pass challenges (Endless Parasite)
        // =====================================================================

        /// One challenge per endless loop reached: cleared the moment the run hits
        /// <paramref name="minPass"/> with exactly these trinkets and settings on.
        public static void RegisterPass(string id, string title, string how, int minPass,
                                        string[] modes, string[] trinkets = null, string color = null)
            => Register(new Challenge(id, title, how, trinkets ?? Array.Empty<string>(), modes,
                                      gamemode: "parasite", loopRoom: null)
                        { MinPass = minPass, Color = color });

        /// Challenges the mod ships with.
        internal static void RegisterBuiltIn()
        {
            // With no trinkets given, the count check in Satisfied means no trinket may be on at
            // all.
            RegisterPass("meat_freezer", "Meat Freezer",
                "Gamemode: <b>Parasite</b>. Gamemode settings: <b>Endless Parasite</b> + <b>SB12 Anomaly</b>.",
                minPass: 30,
                modes: new[] { "galnozo_endless_parasite", "galnozo_sb12_anomaly" },
                color: FreezerTeal);

            RegisterPass("new_home", "A New Home",
                "Gamemode: <b>Parasite</b>. Gamemode settings: <b>Endless Parasite</b>.",
                minPass: 51,
                modes: new[] { "galnozo_endless_parasite" },
                color: ParasiteGreen);
        }

        public const string ParasiteGreen = "#18420F";
        public const string ChimneyBlue   = "#8DDDF5";
        public const string FreezerTeal   = "#528F82";

        /// An endless pass is judged against the current run's loadout the moment it's reached.
        internal static void OnEndlessPass(int pass, float totalSeconds)
        {
            try
            {
                M_Gamemode gm = CL_GameManager.GetCurrentGamemode();
                if (gm == null) return;
                List<string> saved = StatManager.saveData?.GetGamemodeTrinkets(gm.GetGamemodeName(true));
                bool any = false;
                // Uses >= rather than ==, so every pass past MinPass is judged again. Because time
                // only grows, Complete refuses those repeat clears and no save follows.
                foreach (Challenge c in All)
                    if (c.IsPass && pass >= c.MinPass && Satisfied(c, saved, gm))
                        any |= Complete(c, totalSeconds);
                // The file is written once per hook even when several challenges clear together.
                if (any) Save();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Challenges] pass hook failed: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------- catalogue UI

        static RectTransform NewRect(string name, Transform parent)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            return rt;
        }

        /// An anchored position is the box's TOP RIGHT corner, y negative = down.
        static void TopRight(RectTransform rt, float x, float y, float w, float h)
        {
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        static Image Box(RectTransform rt, Color fill, bool edge)
        {
            Image img = rt.GetComponent<Image>() ?? rt.gameObject.AddComponent<Image>();
            img.color = fill;
            if (edge)
            {
                var o = rt.GetComponent<Outline>() ?? rt.gameObject.AddComponent<Outline>();
                o.effectColor = EdgeColor;
                o.effectDistance = new Vector2(1.5f, -1.5f);
            }
            return img;
        }

        static TextMeshProUGUI Text(RectTransform rt, float size, TextAlignmentOptions align)
        {
            TextMeshProUGUI t = rt.GetComponent<TextMeshProUGUI>() ?? rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (_font != null) t.font = _font;
            t.fontSize = size;
            t.alignment = align;
            t.richText = true;
            t.enableWordWrapping = false;
            return t;
        }

        static void Build(MenuManager mm)
        {
            // Unity's null check also catches a header destroyed with its scene, which lets a new
            // menu build again.
            if (_root != null && _root.gameObject != null) return;

            // The menu's own canvas, with the first canvas in the scene as the fallback.
            Canvas canvas = mm != null && mm.menu != null ? mm.menu.GetComponentInParent<Canvas>() : null;
            if (canvas == null) canvas = UnityEngine.Object.FindFirstObjectByType<Canvas>();
            if (canvas == null) return;
            RectTransform parent = canvas.transform as RectTransform;
            _font = mm?.menu != null ? mm.menu.GetComponentInChildren<TMP_Text>(true)?.font : null;

            Transform old = parent.Find(RootName);
            // Removes a header left on this canvas, so repeated menu starts don't stack copies.
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);

            // The header rides at the canvas' top right corner; the column hangs below it.
            _root = NewRect(RootName, parent);
            TopRight(_root, -16f, -16f, WinW, HeaderH);
            // Drawn last, so the panel sits above the menu's other canvas children.
            _root.SetAsLastSibling();

            var hdr = NewRect("Header", _root);
            TopRight(hdr, 0f, 0f, WinW, HeaderH);
            // The header's image is what receives clicks for the Button. Its text below is
            // excluded from raycasts so it doesn't swallow them.
            Box(hdr, BgColor, edge: true).raycastTarget = true;

            var ht = NewRect("Text", hdr);
            ht.anchorMin = Vector2.zero;
            ht.anchorMax = Vector2.one;
            ht.offsetMin = new Vector2(10f, 0f);
            ht.offsetMax = new Vector2(-10f, 0f);
            _header = Text(ht, 18f, TextAlignmentOptions.Left);
            _header.fontStyle = FontStyles.Bold;
            _header.raycastTarget = false;

            // The button IS the header: clicking it folds the panel open and shut.
            var btn = hdr.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() => { _expanded = !_expanded; Refresh(); });

            // ---- the column: a scroll box below the header, one row per challenge.
            _list = NewRect("List", _root);
            TopRight(_list, 0f, -HeaderH, WinW, ListH);
            Box(_list, BgColor, edge: true).raycastTarget = true;

            // The viewport sits 4px inside the list and clips the rows.
            var viewport = NewRect("Viewport", _list);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(4f, 4f);
            viewport.offsetMax = new Vector2(-4f, -4f);
            viewport.gameObject.AddComponent<RectMask2D>();
            var viewportImage = viewport.gameObject.AddComponent<Image>();
            // Barely visible, but it gives the viewport a graphic that can receive pointer input.
            viewportImage.color = new Color(0f, 0f, 0f, 0.01f);

            _content = NewRect("Content", viewport);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;

            var scroll = _list.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = _content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Wheel scrolling is scaled by one row height.
            scroll.scrollSensitivity = RowH;

            BuildRows();

            // ---- the hover tip: a box left of the column, with the row's how-to inside it.
            _tip = NewRect("Tip", _root);
            // Sits 10px left of the column's left edge, since x is measured from the canvas' right
            // edge.
            TopRight(_tip, -WinW - 10f, -HeaderH, TipW, 80f);
            Box(_tip, BgColor, edge: true).raycastTarget = false;

            var tp = NewRect("Text", _tip);
            tp.anchorMin = Vector2.zero;
            tp.anchorMax = Vector2.one;
            tp.offsetMin = new Vector2(10f, 8f);
            tp.offsetMax = new Vector2(-10f, -8f);
            _tipText = Text(tp, 14f, TextAlignmentOptions.TopLeft);
            _tipText.enableWordWrapping = true;
            _tipText.raycastTarget = false;
            _tip.gameObject.SetActive(false);
        }

        static void BuildRows()
        {
            // Each old row leaves the column before its Destroy, which the engine carries out only
            // at the end of the frame, so Refresh reaches the new rows by index.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                Transform old = _content.GetChild(i);
                old.SetParent(null, false);
                UnityEngine.Object.Destroy(old.gameObject);
            }
            // Stretched horizontally to the viewport, with the height fixed by row count. For
            // example, 10 rows make 240px against a 212px viewport, so the list scrolls.
            _content.sizeDelta = new Vector2(0f, RowH * All.Count);

            for (int i = 0; i < All.Count; i++)
            {
                var row = NewRect("Row_" + All[i].Id, _content);
                row.anchorMin = new Vector2(0f, 1f);
                row.anchorMax = new Vector2(1f, 1f);
                row.pivot = new Vector2(0.5f, 1f);
                row.anchoredPosition = new Vector2(0f, -RowH * i);
                row.sizeDelta = new Vector2(0f, RowH);

                var img = row.gameObject.AddComponent<Image>();
                // Fully transparent but still a raycast target, so the row gets pointer enter and
                // exit events.
                img.color = new Color(1f, 1f, 1f, 0f);            // transparent unless hovered

                var t = NewRect("Text", row);
                t.anchorMin = Vector2.zero;
                t.anchorMax = Vector2.one;
                t.offsetMin = new Vector2(8f, 0f);
                t.offsetMax = new Vector2(-8f, 0f);
                // Text ignores raycasts so hover events land on the row image.
                Text(t, 15f, TextAlignmentOptions.Left).raycastTarget = false;

                var hover = row.gameObject.AddComponent<RowHover>();
                hover.Index = i;
                hover.Highlight = img;
            }
            // Row order and RowHover.Index follow All's order, so rows and challenges line up by
            // index.
            _rowsDirty = false;
        }

        /// Reads the records and writes the header and every row.
        static void Refresh()
        {
            if (_root == null) return;
            // A registration after the first build adds or replaces a challenge, so the rows are
            // built again.
            if (_rowsDirty || _content.childCount != All.Count) BuildRows();

            int done = 0;
            foreach (Challenge c in All) if (Get(c.Id)?.done == true) done++;

            _header.text = string.Format("Challenges  <color=#AAAAAA>{0}/{1}</color>  {2}",
                                         done, All.Count, _expanded ? "–" : "+");
            _list.gameObject.SetActive(_expanded);
            // The tip is a child of the header, not of the column, so it must be hidden separately
            // when the panel folds shut.
            if (!_expanded) { _tip.gameObject.SetActive(false); return; }

            for (int i = 0; i < All.Count; i++)
            {
                Challenge c = All[i];
                TextMeshProUGUI t = _content.GetChild(i).GetComponentInChildren<TextMeshProUGUI>();
                Record r = Get(c.Id);
                string mark = r != null && r.done ? "<color=#6CE26C>[•]</color>" : "<color=#888888>[ ]</color>";
                string stats = r != null && r.done
                    ? "   <color=#AAAAAA>" + Fmt(r.seconds) + " · " + r.date + "</color>" : "";
                string title = c.Color != null ? "<color=" + c.Color + ">" + c.Title + "</color>" : c.Title;
                t.text = mark + "  " + title + stats;
            }
        }

        static void ShowTip(int index)
        {
            if (_tip == null || index < 0 || index >= All.Count) return;
            Challenge c = All[index];
            Record r = Get(c.Id);
            // Zero or one pick reads "this", more reads "these".
            int picks = c.Trinkets.Length + c.Modes.Length;
            string need = (c.IsPass ? $"Reach loop {c.MinPass}"
                         : c.IsLoop ? "Finish the first loop"
                         : c.Gamemode != null ? "Beat the run" : "Beat the campaign")
                        + " with only " + (picks > 1 ? "these" : "this") + " active.";
            string done = r != null && r.done
                ? "\n<color=#6CE26C>Done</color> — best " + Fmt(r.seconds) + " on " + r.date : "";
            string col = c.Color ?? "#FFFFFF";
            _tipText.text = "<b><color=" + col + ">" + c.Title + "</color></b>\n"
                          + "<color=" + col + ">" + c.How + "</color>\n"
                          + "<color=#AAAAAA>" + need + "</color>" + done;
            // This refreshes the text layout now, so preferredHeight measures the new text rather
            // than the previous tip.
            _tipText.ForceMeshUpdate();
            // Adds 8px padding top and bottom, with a 60px floor. For example, a preferred height
            // of 70 gives 86.
            float h = Mathf.Max(60f, _tipText.preferredHeight + 16f);
            // Beside the hovered row, kept within the column's height.
            float y = -HeaderH - 4f - RowH * index + _content.anchoredPosition.y;
            // The y value is the tip's top edge. The lower bound keeps its bottom edge at the
            // column's bottom, -HeaderH - ListH = -250. For example, with row 3, no scroll and h =
            // 80, y = -30 - 4 - 72 = -106, which already lies within [-170, -30].
            TopRight(_tip, -WinW - 10f, Mathf.Clamp(y, -HeaderH - ListH + h, -HeaderH), TipW, h);
            _tip.gameObject.SetActive(true);
        }

        static void HideTip()
        {
            if (_tip != null) _tip.gameObject.SetActive(false);
        }

        /// Each row's pointer events, so the tip shows the moment the cursor arrives.
        public class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public int Index;
            public Image Highlight;

            public void OnPointerEnter(PointerEventData eventData)
            {
                if (Highlight) Highlight.color = new Color(1f, 1f, 1f, 0.12f);
                ShowTip(Index);
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                if (Highlight) Highlight.color = new Color(1f, 1f, 1f, 0f);
                HideTip();
            }
        }

        // =====================================================================
        //  Records
        // =====================================================================

        [Serializable]
        class Store { public List<Record> records = new List<Record>(); }

        [Serializable]
        class Record
        {
            /// <summary>
            /// These field names are the JSON keys in the saved file. Renaming one drops that value
            /// from existing records on load.
            /// </summary>
            public string id;
            public bool done;
            public float seconds;
            public string date;
        }

        /// <summary>
        /// If the assembly has no directory, this falls back to "", so the file resolves against
        /// the working directory.
        /// </summary>
        static string Dir
            => System.IO.Path.GetDirectoryName(typeof(Challenges).Assembly.Location) ?? "";

        static string FilePath => System.IO.Path.Combine(Dir, "challenges.json");

        static readonly string[] LegacySavePaths =
        {
            System.IO.Path.Combine(Dir, "CiCisAssortment", "cicis_challenges.json"),
            System.IO.Path.Combine(Dir, "CiCisAssortment", "rowans_challenges.json"),
            System.IO.Path.Combine(Dir, "cicis_challenges.json"),
        };

        // The store is read once, from challenges.json or else the first legacy file
        // found, and kept in memory after that.
        static Store Load()
        {
            // The first call fixes the store for the whole session. Later calls never reread the
            // file.
            if (_store != null) return _store;
            try
            {
                string src = File.Exists(FilePath) ? FilePath : null;
                if (src == null)
                    foreach (string p in LegacySavePaths)
                        if (File.Exists(p)) { src = p; break; }
                // A legacy file is only read. The next Save writes challenges.json, which takes
                // precedence from then on.
                if (src != null)
                    _store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(src));
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("[Challenges] load failed: " + ex.Message); }
            // An empty file deserializes to null and a failed read leaves null. Either way the
            // store starts empty.
            return _store ?? (_store = new Store());
        }

        static void Save()
        {
            // Writes the whole in-memory store, overwriting the file.
            try   { File.WriteAllText(FilePath, JsonConvert.SerializeObject(Load(), Formatting.Indented)); }
            catch (Exception ex) { Plugin.Log?.LogWarning("[Challenges] save failed: " + ex.Message); }
        }

        static Record Get(string id)
        {
            foreach (Record r in Load().records) if (r.id == id) return r;
            return null;
        }

        /// Records the win if it's new, or faster than the stored time. Returns
        /// whether a save is due.
        static bool Complete(Challenge c, float secs)
        {
            Record r = Get(c.Id);
            if (r == null)
            {
                r = new Record { id = c.Id };
                Load().records.Add(r);
            }
            else if (!(!r.done || secs < r.seconds))
            {
                return false;
            }

            r.done = true;
            r.seconds = secs;
            // Local date in yyyy-MM-dd form, so stored dates sort correctly as plain text.
            r.date = DateTime.Now.ToString("yyyy-MM-dd");
            Plugin.Log?.LogInfo("[Challenges] completed '" + c.Title + "' in " + Fmt(secs));
            return true;
        }

        static string Fmt(float s)
        {
            TimeSpan t = TimeSpan.FromSeconds(s);
            // For example, 125 s gives "2:05" and 3725 s gives "1:02:05". TimeSpan.Hours is the
            // hours part within a day, so whole days are not shown.
            return t.Hours > 0
                ? $"{t.Hours}:{t.Minutes:00}:{t.Seconds:00}"
                : $"{t.Minutes}:{t.Seconds:00}";
        }

        // =====================================================================
        //  Matching
        // =====================================================================

        /// A save id matches a challenge id if it's the id or ends in "_" + the id.
        /// '|' separates alternatives; a trailing '*' matches a whole family of ids.
        static bool Has(List<string> saved, string id)
        {
            if (saved == null) return false;
            if (id.IndexOf('|') >= 0)
            {
                foreach (string alt in id.Split('|')) if (Has(saved, alt)) return true;
                return false;
            }
            // Matching ignores case. For example, "Magnet" matches a saved "mymod_magnet", "magn*"
            // matches "magnet" or "x_magnetic", and "a|b" matches if either one does.
            string want = id.ToLowerInvariant();
            foreach (string s in saved)
            {
                if (string.IsNullOrEmpty(s)) continue;
                string v = s.ToLowerInvariant();
                if (want.EndsWith("*"))
                {
                    string prefix = want.Substring(0, want.Length - 1);
                    // A family prefix matches at the start of the saved id or after any underscore
                    // inside it, not only after the last one.
                    if (v.StartsWith(prefix) || v.Contains("_" + prefix)) return true;
                }
                else if (v == want || v.EndsWith("_" + want)) return true;
            }
            return false;
        }

        /// Whether the run's displayed mode name contains the given name, case ignored.
        static bool InGamemode(M_Gamemode gm, string name)
        {
            try
            {
                if (gm == null) return false;
                string current = (gm.GetGamemodeName(false) ?? "").Trim().ToLowerInvariant();
                return current.Contains(name.ToLowerInvariant());
            }
            catch { return false; }
        }

        /// Whether a named-mode setting is switched on.
        static bool ModeOn(M_Gamemode gm, string id)
        {
            try
            {
                if (gm == null) return false;
                return gm.HasActiveSetting(id);
            }
            catch { return false; }
        }

        /// The exact-match rule: the run's mode is the challenge's gamemode, the
        /// challenge's trinkets and settings are all switched on, no other trinket is,
        /// and no registered custom mode the challenge doesn't name is on.
        static bool Satisfied(Challenge c, List<string> saved, M_Gamemode gm)
        {
            // Without a gamemode, the run's mode isn't checked. Otherwise any displayed mode name
            // containing it passes.
            if (c.Gamemode != null && !InGamemode(gm, c.Gamemode)) return false;
            foreach (string t in c.Trinkets) if (!Has(saved, t)) return false;
            foreach (string m in c.Modes)    if (!ModeOn(gm, m)) return false;

            int nTrinkets = 0;
            if (saved != null)
                foreach (string s in saved) if (!string.IsNullOrEmpty(s)) nTrinkets++;
            // Counts every non-empty saved entry, so any trinket on beyond the challenge's list
            // fails the match. With no saved list, only a challenge naming zero trinkets can pass.
            if (nTrinkets != c.Trinkets.Length) return false;

            // Any registered modifier page switched on that this challenge doesn't name:
            // the run isn't that challenge.
            foreach (var kv in CustomModeRegistry.All)
                if (Array.IndexOf(c.Modes, kv.Key) < 0 && ModeOn(gm, kv.Key)) return false;
            return true;
        }

        // =====================================================================
        //  Hooks
        // =====================================================================

        /// The campaign and every other gamemode clear through the win hook.
        [HarmonyPatch(typeof(CL_GameManager), "Win")]
        static class WinPatch
        {
            [HarmonyPostfix]
            static void Postfix()
            {
                try
                {
                    M_Gamemode gm = CL_GameManager.GetCurrentGamemode();
                    if (gm == null) return;
                    List<string> saved = StatManager.saveData?.GetGamemodeTrinkets(gm.GetGamemodeName(true));
                    float secs = CL_GameManager.GetGametime();
                    bool any = false;
                    // Loop and pass challenges clear only through their own hooks, never on a win.
                    foreach (Challenge c in All)
                        if (!c.IsLoop && !c.IsPass && Satisfied(c, saved, gm))
                            any |= Complete(c, secs);
                    if (any) Save();
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("[Challenges] win hook failed: " + ex.Message);
                }
            }
        }

        /// The loop challenges whose loop room has been seen; reset whenever a fresh gamemode starts.
        static readonly HashSet<string> _loopRoomSeen = new HashSet<string>();
        [HarmonyPatch(typeof(M_Gamemode), "StartFreshGamemode")]
        static class FreshRunPatch
        {
            [HarmonyPostfix]
            static void Postfix() => _loopRoomSeen.Clear();
        }

        /// A loop challenge clears on the first new level entered after its loop room
        /// has been seen.
        [HarmonyPatch(typeof(M_Level), "OnEnter")]
        static class LevelEnterPatch
        {
            [HarmonyPrefix]
            static void Prefix(M_Level __instance, out bool __state)
            {
                // OnEnter may run for a level that has already been entered. The prefix records
                // the flag before OnEnter changes it, so the postfix only acts on a first entry.
                __state = __instance != null && __instance.HasEntered();
            }

            [HarmonyPostfix]
            static void Postfix(M_Level __instance, bool __state)
            {
                // Ran already, or no level: a re-entry never commits a loop clear.
                if (__state || __instance == null) return;
                try
                {
                    M_Gamemode gm = CL_GameManager.GetCurrentGamemode();
                    if (gm == null) return;
                    // Joined with '|' so a LoopRoom fragment can match either the level name or
                    // the object name.
                    string room = __instance.levelName + "|" + __instance.name;
                    List<string> saved = StatManager.saveData?.GetGamemodeTrinkets(gm.GetGamemodeName(true));
                    bool any = false;
                    foreach (Challenge c in All)
                    {
                        if (!c.IsLoop || (c.Gamemode != null && !InGamemode(gm, c.Gamemode))) continue;
                        // Each challenge's own room is remembered until a fresh gamemode. Each
                        // later first entry re-judges, and slower times are dropped by Complete.
                        if (room.IndexOf(c.LoopRoom, StringComparison.OrdinalIgnoreCase) >= 0)
                            _loopRoomSeen.Add(c.Id);
                        else if (_loopRoomSeen.Contains(c.Id) && Satisfied(c, saved, gm))
                            any |= Complete(c, CL_GameManager.GetGametime());
                    }
                    if (any) Save();
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("[Challenges] loop hook failed: " + ex.Message);
                }
            }
        }

        [HarmonyPatch(typeof(MenuManager), "Start")]
        static class MenuPatch
        {
            [HarmonyPostfix]
            static void Postfix(MenuManager __instance)
            {
                try
                {
                    Build(__instance);
                    Refresh();
                }
                catch (Exception ex) { Plugin.Log?.LogWarning("[Challenges] menu panel failed: " + ex.Message); }
            }
        }
    }
}
