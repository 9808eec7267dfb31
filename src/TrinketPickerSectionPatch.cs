using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TrinketAndBindingFramework
{
    /// <summary>
    /// Inserts collapsible UI sections at the top of the trinket / binding
    /// picker's existing icon layout containers.
    /// </summary>
    [HarmonyPatch(typeof(UI_TrinketPicker), "ReloadTrinkets")]
    public static class TrinketPickerSectionPatch
    {
        // Internal so TrinketPickerExtras can recognise sub-section headers
        // and skip them during its search-filter row hiding.
        internal const string SectionPrefix = "GalnoZo_Section_";

        // Scale applied to the icon cell size; spacing is halved inside leaf grids.
        private const float IconScale = 0.75f;
        /// <summary>
        /// Kept apart from IconScale so each tab's icon scale can change on its own.
        /// </summary>
        private const float BindingsIconScale = 0.75f;
        private const float SpacingScale = 0.5f;
        /// <summary>
        /// Set once per process and never reset; see EnsureRootIsVertical.
        /// </summary>
        private static bool _stashed;

        // The credit label sits in the picker's parentPanel. Its alpha follows the
        // picker's activeInHierarchy via a per-instance CreditLabelVisibility component.
        private const string CreditLabelGoName = "GalnoZo_FrameworkCreditLabel";
        private const string CreditLabelText = "GalnoZo's Trinkets & Bindings Framework Menu — Made & Designed by: Ixrotix";

        // Mod-name string for trinkets whose registry entry has no source mod.
        private const string FrameworkModLabel = "GalnoZo's Trinket & Binding Framework";

        // GalnoZo-author GUID prefix: trinkets whose sourceModGuid starts with this go under
        // the GalnoZo's outer instead of "Modded".
        private const string GalnoZoGuidPrefix = "com.cicismods.";

        // Vanilla AudioClips resolved lazily on first menu open via vanilla UT_ButtonAudio
        // components, so framework headers reuse the game's own UI sounds.
        internal static AudioClip _vanillaHoverClip;
        internal static AudioClip _vanillaClickClip;
        private static bool _vanillaClipsResolved;

        // Phase offset counter — each header that gets a HeaderPulse
        // gets a unique starting sin phase so they don't pulse in lockstep.
        internal static int _pulsePhaseCounter;

        // Postfix builds the sections after ReloadTrinkets has populated the icon
        // roots. Priority.Low runs after default-priority postfixes.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        public static void Postfix(UI_TrinketPicker __instance)
        {
            if (__instance == null) return;
            // Any exception is logged and swallowed so a failure here does not propagate out of
            // the patched ReloadTrinkets.
            try
            {
                // Resolved before any header is built so header components find the clips ready.
                EnsureVanillaClips();

                // A null font leaves TextMeshPro's default in place on new labels. The trinket
                // root below is built before the binding root, and the first root converted
                // supplies the grid parameters both tabs reuse.
                TMP_FontAsset font = __instance.descriptionText != null
                    ? __instance.descriptionText.font
                    : null;

                // Credit label created on first build pass and re-used thereafter.
                EnsureFrameworkCreditLabel(__instance, font);

                // Trinket picker: flat "All" outer containing WK + GalnoZo's + modded sections
                BuildSections(__instance, __instance.trinketIconRoot, "trinkets",
                    outerLabel: "All",
                    wkLabel: "White Knuckle",
                    galnozoLabel: "GalnoZo's Trinkets",
                    font: font,
                    forcedColumns: 0,
                    iconScale: IconScale,
                    horizontalNudge: +5f);

                // Binding picker: flat "All" outer containing WK + GalnoZo's sections
                BuildSections(__instance, __instance.bindingIconRoot, "bindings",
                    outerLabel: "All",
                    wkLabel: "White Knuckle",
                    galnozoLabel: "GalnoZo's Bindings",
                    font: font,
                    forcedColumns: 4,
                    iconScale: BindingsIconScale,
                    horizontalNudge: -5f);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[Sections] failed: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        // Single shared credit-label builder. Finds by name so it's safe across
        // rebuilds (we either reuse the existing GO or create a fresh one parented to the
        // picker's parentPanel).
        private static void EnsureFrameworkCreditLabel(UI_TrinketPicker picker, TMP_FontAsset font)
        {
            if (picker == null) return;

            // Falls back to the picker's own transform when it has no parentPanel.
            Transform host = picker.parentPanel != null ? picker.parentPanel.transform : picker.transform;

            // Transform.Find matches direct children by name, so a label from an earlier pass is
            // reused instead of duplicated.
            Transform existing = host.Find(CreditLabelGoName);
            if (existing != null)
            {
                TextMeshProUGUI tmpExisting = existing.GetComponentInChildren<TextMeshProUGUI>();
                // On reuse only the font is refreshed; text, colour and position stay as first
                // built.
                if (tmpExisting != null && font != null && tmpExisting.font != font)
                    tmpExisting.font = font;
                return;
            }

            GameObject go = new GameObject(CreditLabelGoName, typeof(RectTransform));
            go.transform.SetParent(host, false);

            RectTransform rt = (RectTransform)go.transform;
            // Anchor along the bottom edge, stretched horizontally across the panel.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 1f);
            // Used only when the label is first created. With anchors on the bottom edge and the
            // pivot at top centre, this places the label's top 130 above the panel's bottom,
            // shifted 330 right.
            rt.anchoredPosition = _creditLabelInitialAnchoredPos;
            // Width 0 with stretched anchors gives exactly the panel width; height is 18.
            rt.sizeDelta = new Vector2(0f, 18f);

            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            tmp.text = CreditLabelText;
            tmp.fontSize = 12f;
            tmp.alignment = TextAlignmentOptions.Top;
            tmp.color = new Color(0.65f, 0.65f, 0.65f, 0.6f);
            tmp.raycastTarget = false;

            // Alpha is driven by CreditLabelVisibility from the picker's active state.
            CanvasGroup cg = go.AddComponent<CanvasGroup>();
            // Starts matching the picker's current state; CreditLabelVisibility drives it from
            // there.
            cg.alpha = picker.gameObject.activeInHierarchy ? 1f : 0f;
            // Never interactive and never blocks raycasts, so clicks pass through to the picker.
            cg.interactable = false;
            cg.blocksRaycasts = false;

            CreditLabelVisibility visibility = go.AddComponent<CreditLabelVisibility>();
            visibility.target = cg;
            visibility.picker = picker.gameObject;
        }

        // ---------------------------------------------------------------------
        // Source classification
        // ---------------------------------------------------------------------
        private enum SourceBucket { Wk, GalnoZo, External }

        // Returns the bucket and sets outModLabel / outComponent:
        //   1. No trinket, no registry entry, or vanilla content → Wk
        //   2. Entry without a source mod → GalnoZo's, labelled with FrameworkModLabel
        //   3. Source GUID with the GalnoZo prefix → GalnoZo's; otherwise External
        private static SourceBucket ClassifySource(Trinket t, out string outModLabel, out string outComponent)
        {
            outModLabel = null;
            outComponent = null;
            if (t == null)
            {
                // No trinket → treat as vanilla content.
                return SourceBucket.Wk;
            }

            TrinketRegistry.Entry entry = TrinketRegistry.FindEntryForTrinket(t);
            if (entry == null)
            {
                // Trinket object exists but no registry entry — bucket under White Knuckle.
                return SourceBucket.Wk;
            }

            // Registry stamped this entry as vanilla content.
            if (entry.isVanillaContent) return SourceBucket.Wk;

            // An empty component is normalised to null, and AddBySource maps null back to "", the
            // key for a mod's top-level content. Every Wk result leaves outComponent null, since
            // it is assigned only after those checks.
            outComponent = string.IsNullOrEmpty(entry.sourceComponent) ? null : entry.sourceComponent;

            // Checked before the GUID prefix, so an entry with no source mod is GalnoZo's whatever
            // its GUID.
            if (string.IsNullOrEmpty(entry.sourceMod))
            {
                outModLabel = FrameworkModLabel;
                return SourceBucket.GalnoZo;
            }

            // GalnoZo-author plugins register under any GUID that starts with the conventional
            // "com.cicismods." prefix.
            if (!string.IsNullOrEmpty(entry.sourceModGuid) &&
                entry.sourceModGuid.StartsWith(GalnoZoGuidPrefix))
            {
                outModLabel = entry.sourceMod;
                return SourceBucket.GalnoZo;
            }

            outModLabel = entry.sourceMod;
            return SourceBucket.External;
        }

        // Strips a leading "GalnoZo's " from mod display keys so they don't
        // get a redundant prefix under the GalnoZo's bucket.
        internal static string StripGalnoZoPrefix(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Case-insensitive, so "galnozo's Lanterns" becomes "Lanterns". Only the display label
            // is stripped; section keys use the unstripped mod name.
            if (!s.StartsWith("GalnoZo's ", StringComparison.OrdinalIgnoreCase)) return s;
            return s.Substring("GalnoZo's ".Length);
        }

        // Alphanumeric-only, lowercase key for stable GO names and section keys.
        // Avoids spaces/punctuation that Unity GameObject names handle awkwardly.
        internal static string SafeKey(string s)
        {
            // "My Mod #2" becomes "mymod2", and names with no letters or digits become "unknown".
            // char.IsLetterOrDigit also accepts non-ASCII letters. Names differing only in case,
            // spacing or punctuation map to the same key.
            if (string.IsNullOrEmpty(s)) return "unknown";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.Length > 0 ? sb.ToString().ToLowerInvariant() : "unknown";
        }


        // Recompute leaf-level visibility for every leaf the framework has built.
        //
        // Two passes per leaf:
        //   1. The header is hidden when none of its icons are activeSelf.
        //   2. The container's SetActive mirrors the user's collapse choice
        //      AND a has-visible-children check, so an empty leaf collapses.
        internal static void RefreshLeafVisibility()
        {
            foreach (KeyValuePair<string, List<SubInfo>> kvp in _leavesByTab)
            {
                foreach (SubInfo sub in kvp.Value)
                {
                    // HeaderRefs is a struct, so its go is checked rather than the header itself.
                    // Destroyed Unity objects compare equal to null and are skipped.
                    if (sub == null || sub.container == null || sub.header.go == null || sub.icons == null) continue;

                    bool hasVisible = false;
                    // This checks activeSelf rather than activeInHierarchy. A collapsed container
                    // makes every icon inactive in the hierarchy, which would read as empty and
                    // hide the header for good.
                    foreach (Transform t in sub.icons)
                    {
                        if (t != null && t.gameObject.activeSelf)
                        {
                            hasVisible = true;
                            break;
                        }
                    }

                    if (sub.header.go.activeSelf != hasVisible) sub.header.go.SetActive(hasVisible);

                    // An empty leaf stays hidden whatever its saved state. The saved state is left
                    // untouched, so the leaf reopens as saved once any icon becomes active again.
                    bool shouldShowContainer = hasVisible && SectionState.IsOpen(sub.key, true);
                    if (sub.container.activeSelf != shouldShowContainer) sub.container.SetActive(shouldShowContainer);
                }
            }
        }

        // Force-expand a leaf and every descendant beneath it. Used by the right-
        // click handler when the user wants to see ALL child icons in one go.
        // Mirrors what the left-click toggle would do but applied recursively.
        internal static void ExpandRecursively(SubInfo s)
        {
            if (s == null || s.container == null) return;
            // Only closed containers are opened and saved, so open sections keep their state.
            // Leaves end the recursion because their children is null.
            if (!s.container.activeSelf)
            {
                s.container.SetActive(true);
                s.header.text.text = "v " + s.label;
                SectionState.SetOpen(s.key, true);
            }
            if (s.children != null)
            {
                foreach (var child in s.children)
                {
                    ExpandRecursively(child);
                }
            }
        }

        // -------------------------------------------------------------------
        // sub-section header tinting
        // -------------------------------------------------------------------

        // Parasite category colour — tints the Parasite bucket header and its subsections.
        private static readonly Color ParasiteHeaderColor = ParseHex("#18420F");

        // Chimney category colour — Chimney bucket and its subsections.
        private static readonly Color ChimneyHeaderColor = ParseHex("#8DDDF5");

        // Nest category colour, a lavender.
        private static readonly Color NestHeaderColor = ParseHex("#8A7BFF");

        // Trinkets without a registry entry that still route to the Nest bucket.
        private static readonly HashSet<string> NestTrinketSoNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Trinket_ClimbingShoes"
        };

        // Binding-pane variant of the vanilla header colour.
        private static readonly Color VanillaBindingHeaderColor = ParseHex("#E03434");

        // GalnoZo mod-author headers tint a deep gold so they read as branded rather than vanilla.
        internal static readonly Color GalnoZoHeaderColor = ParseHex("#FFD700");
        internal static readonly Color VanillaTrinketHeaderColor = ParseHex("#FD44FF");

        // Trinkets always placed in WK's Misc bucket.
        private static readonly HashSet<string> MiscTrinketSoNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Trinket_Totem"
        };

        private static Color ParseHex(string hex)
        {
            Color c;
            // The return value is ignored; only literal "#RRGGBB" constants are passed here.
            ColorUtility.TryParseHtmlString(hex, out c);
            return c;
        }

        // Set color on a header and recursively on all its children headers.
        internal static void TintHeaders(SubInfo s, Color color)
        {
            if (s == null) return;
            if (s.header.text != null) s.header.text.color = color;
            if (s.children != null) foreach (var child in s.children) TintHeaders(child, color);
        }

        // Resolve vanilla UI audio clips once, lazily on the first menu open.
        // Vanilla UT_ButtonAudio components hold the hover/click clips; the
        // first non-null of each is stashed for our header components.
        internal static void EnsureVanillaClips()
        {
            if (_vanillaClipsResolved) return;
            // Set before the search, so neither a failure nor a scene without UT_ButtonAudio is
            // retried on later opens. Any clip not found stays null.
            _vanillaClipsResolved = true;
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only
                // active scene objects.
                UT_ButtonAudio[] buttons = Resources.FindObjectsOfTypeAll<UT_ButtonAudio>();
                // Stops as soon as both clips are found.
                for (int i = 0; i < buttons.Length && (_vanillaHoverClip == null || _vanillaClickClip == null); i++)
                {
                    UT_ButtonAudio btn = buttons[i];
                    if (btn == null) continue;
                    if (_vanillaHoverClip == null && btn.hoverSound != null) _vanillaHoverClip = btn.hoverSound;
                    if (_vanillaClickClip == null && btn.clickSound != null) _vanillaClickClip = btn.clickSound;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Sections] UI clip resolve failed: " + ex.Message);
            }
        }

        // Each section header gets its own HeaderPulse so the alpha drift
        // isn't synchronized across the menu. The phase counter ensures
        // adjacent sections are offset by ~0.55 rad of sin.
        internal static void AttachPulse(HeaderRefs h)
        {
            if (h.text == null) return;
            HeaderPulse p = h.text.gameObject.AddComponent<HeaderPulse>();
            // Phase grows by 0.55 rad per header in build order: the first gets 0, the third 1.10.
            // A header without a label returns early and does not advance the counter.
            p.Init(h.text, h.text.color, _pulsePhaseCounter * 0.55f);
            _pulsePhaseCounter++;
        }

        internal static void AttachPulseRecursive(SubInfo s)
        {
            if (s == null) return;
            AttachPulse(s.header);
            if (s.children != null)
            {
                foreach (var child in s.children)
                {
                    AttachPulseRecursive(child);
                }
            }
        }
        // Split a set of icons by registry category — index 0 = trinkets (and
        // non-perk bindings), 1 = items, 2 = perks.
        private static List<Transform>[] ClassifyByCategory(List<Transform> icons)
        {
            List<Transform> trinkets = new List<Transform>();
            List<Transform> items = new List<Transform>();
            List<Transform> perks = new List<Transform>();

            foreach (Transform icon in icons)
            {
                // An icon without UI_TrinketPicker_Icon, or whose trinket has no registry entry,
                // lands in the first group.
                UI_TrinketPicker_Icon uiIcon = icon.GetComponent<UI_TrinketPicker_Icon>();
                Trinket t = (uiIcon != null) ? uiIcon.trinket : null;
                TrinketRegistry.Entry e = (t != null) ? TrinketRegistry.FindEntryForTrinket(t) : null;

                if (e == null)
                {
                    // No registry metadata — safe default.
                    trinkets.Add(icon);
                    continue;
                }

                // Bindings that aren't perks stay in the first group.
                if (e.isBinding && e.category != TrinketRegistry.Category.Perk)
                {
                    trinkets.Add(icon);
                    continue;
                }

                switch (e.category)
                {
                    case TrinketRegistry.Category.Perk:
                        perks.Add(icon);
                        break;
                    case TrinketRegistry.Category.Consumable:
                    case TrinketRegistry.Category.Tool:
                    case TrinketRegistry.Category.Other:
                    case TrinketRegistry.Category.Artifact:
                        items.Add(icon);
                        break;
                    case TrinketRegistry.Category.Trinket:
                    default:
                        trinkets.Add(icon);
                        break;
                }
            }

            // Fixed order: [0] trinkets, [1] items, [2] perks, matching the key and label arrays
            // in BuildSections and BuildCategoryNode.
            return new List<Transform>[] { trinkets, items, perks };
        }
        private static List<Transform>[] ClassifyByBucket(List<Transform> wkIcons)
        {
            List<Transform> vanilla = new List<Transform>();
            List<Transform> parasite = new List<Transform>();
            List<Transform> chimney = new List<Transform>();
            List<Transform> nest = new List<Transform>();
            List<Transform> misc = new List<Transform>();

            foreach (Transform icon in wkIcons)
            {
                UI_TrinketPicker_Icon uiIcon = icon.GetComponent<UI_TrinketPicker_Icon>();
                Trinket t = (uiIcon != null) ? uiIcon.trinket : null;
                TrinketRegistry.Entry e = (t != null) ? TrinketRegistry.FindEntryForTrinket(t) : null;

                // The name list and pinToVanilla send icons to misc before the registry bucket is
                // read, so a listed name wins over its entry's bucket.
                if (t != null && MiscTrinketSoNames.Contains(t.name))
                {
                    misc.Add(icon);
                }
                else if (e != null && e.pinToVanilla)
                {
                    misc.Add(icon);
                }
                else if (e == null)
                {
                    // No registry entry. Code-listed trinkets route to nest; everything else to
                    // vanilla so the user still sees every trinket.
                    if (t != null && NestTrinketSoNames.Contains(t.name))
                        nest.Add(icon);
                    else
                        vanilla.Add(icon);
                }
                else
                {
                    switch (e.bucket)
                    {
                        case TrinketRegistry.Bucket.Parasite:
                            parasite.Add(icon);
                            break;
                        case TrinketRegistry.Bucket.Chimney:
                            chimney.Add(icon);
                            break;
                        case TrinketRegistry.Bucket.Nest:
                            nest.Add(icon);
                            break;
                        case TrinketRegistry.Bucket.Vanilla:
                            vanilla.Add(icon);
                            break;
                        // Unknown bucket values fall back to vanilla so no icon is dropped.
                        default:
                            vanilla.Add(icon);
                            break;
                    }
                }
            }

            // Fixed order: [0] vanilla, [1] parasite, [2] chimney, [3] nest, [4] misc (pin-to-vanilla).
            return new List<Transform>[] { vanilla, parasite, chimney, nest, misc };
        }

        // Shared section-builder. Parameterised per picker tab so the trinket
        // and binding pickers get structurally similar but tint-independent layouts.
        private static void BuildSections(UI_TrinketPicker picker,
                                          Transform iconRoot,
                                          string keyPrefix,
                                          string outerLabel,
                                          string wkLabel,
                                          string galnozoLabel,
                                          TMP_FontAsset font,
                                          int forcedColumns,
                                          float iconScale,
                                          float horizontalNudge)
        {
            if (iconRoot == null) return;

            RectTransform iconRootRT = iconRoot as RectTransform;
            if (iconRootRT == null) return;

            // Walked backwards because DestroyImmediate removes a child at once and shifts the
            // indices of later children. Only objects carrying SectionPrefix, the headers and
            // containers from an earlier pass, are removed.
            for (int k = iconRoot.childCount - 1; k >= 0; k--)
            {
                Transform child = iconRoot.GetChild(k);
                if (child != null && child.name != null && child.name.StartsWith(SectionPrefix))
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }

            // Reset before any BuildSub call. BuildSub registers a leaf only when its tab key is
            // already present, and the old list still references objects destroyed just above.
            _leavesByTab[keyPrefix] = new List<SubInfo>();

            List<Transform> wkIcons = new List<Transform>();
            // bySource: "ModName" -> sub-component (or "" for top-level content) -> icons.
            var galnozoBySource = new Dictionary<string, Dictionary<string, List<Transform>>>(StringComparer.Ordinal);
            var externalBySource = new Dictionary<string, Dictionary<string, List<Transform>>>(StringComparer.Ordinal);

            // Bucket every icon by its source.
            for (int i = 0; i < iconRoot.childCount; i++)
            {
                Transform child = iconRoot.GetChild(i);
                if (child == null) continue;
                UI_TrinketPicker_Icon uiIcon = child.GetComponent<UI_TrinketPicker_Icon>();
                if (uiIcon == null) continue;
                // An entry that a mod hid from this picker keeps its icon inactive, so a section
                // left without active icons hides.
                var visibility = TrinketRegistry.FindEntryForTrinket(uiIcon.trinket)?.pickerVisible;
                if (visibility != null) child.gameObject.SetActive(visibility(picker));

                string modName;
                string component;
                switch (ClassifySource(uiIcon.trinket, out modName, out component))
                {
                    case SourceBucket.Wk:
                        wkIcons.Add(child);
                        break;
                    case SourceBucket.GalnoZo:
                        AddBySource(galnozoBySource, modName, component, child);
                        break;
                    case SourceBucket.External:
                        AddBySource(externalBySource, modName, component, child);
                        break;
                }
            }

            int total = wkIcons.Count;
            foreach (var src in galnozoBySource)
            {
                foreach (var kv in src.Value) total += kv.Value.Count;
            }
            foreach (var src in externalBySource)
            {
                foreach (var kv in src.Value) total += kv.Value.Count;
            }
            // Returns after old sections are cleared but before the root grid is swapped for a
            // vertical layout, so a root that never had icons keeps its vanilla grid.
            if (total == 0) return;

            // Pulse phase counter resets so the drift offsets are deterministic per tab.
            _pulsePhaseCounter = 0;

            // Replace the root's grid layout with a vertical stack for our sections.
            EnsureRootIsVertical(iconRoot);

            // Optional per-tab horizontal nudge of the section stack root.
            if (horizontalNudge != 0f)
            {
                // Assigns x outright rather than adding to it, so repeated rebuilds do not drift
                // the stack sideways.
                iconRootRT.anchoredPosition = new Vector2(
                    horizontalNudge,
                    iconRootRT.anchoredPosition.y);
            }

            // ---- Single "All" outer container ----
            string outerKey = keyPrefix + ".outer";
            bool outerOpen = SectionState.IsOpen(outerKey, true);

            HeaderRefs outerHeader = MakeHeader(iconRoot, "Header_outer_" + keyPrefix, outerLabel, outerOpen, font, indentPx: 10f);

            GameObject outerContainerGo = new GameObject("GalnoZo_Section_Container_outer_" + keyPrefix, typeof(RectTransform));
            outerContainerGo.transform.SetParent(iconRoot, false);
            VerticalLayoutGroup outerVLG = outerContainerGo.AddComponent<VerticalLayoutGroup>();
            outerVLG.childAlignment = TextAnchor.UpperCenter;
            outerVLG.childForceExpandWidth = true;
            outerVLG.childForceExpandHeight = false;
            outerVLG.childControlWidth = true;
            // childControlHeight so the children's preferred heights drive the layout.
            outerVLG.childControlHeight = true;
            outerVLG.spacing = 2f;
            outerVLG.padding = new RectOffset(0, 0, 0, 0);
            ContentSizeFitter outerFitter = outerContainerGo.AddComponent<ContentSizeFitter>();
            outerFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            outerFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // When the outer section is closed, everything beneath it is still built and
            // registered, only inactive in the hierarchy.
            outerContainerGo.SetActive(outerOpen);
            // Flushes pending canvas layout so iconRootRT.rect, read below for the leaf grid
            // width, reflects the root's new vertical layout.
            Canvas.ForceUpdateCanvases();

            // Cascade header toggle through all subs in this tab (wired below).
            List<SubInfo> subs = new List<SubInfo>();

            // Size cells proportionally to the scaled icon; the available width
            // for leaf grids is read from the icon root's rect minus the grid padding.
            Vector2 baseCellSize = _cellSize * iconScale;
            float availableW = iconRootRT.rect.width - _gridPadding.left - _gridPadding.right;

            if (wkIcons.Count > 0)
            {
                SubInfo wkNode = BuildGroup(outerContainerGo.transform, keyPrefix + ".sub.wk", "wk_" + keyPrefix, wkLabel,
                    font: font,
                    indentPx: 28f);

                List<Transform>[] vanillaBuckets = ClassifyByBucket(wkIcons);
                string[] vanillaBucketKeys = { "vanilla", "parasite", "chimney", "nest", "misc" };
                string[] vanillaBucketLabels = { "Vanilla", "Parasite", "Chimney", "Nest", "Misc" };
                // Buckets that get a category split (Trinkets / Items / Perks) beneath them.
                HashSet<int> vanillaGroupIdxs = new HashSet<int> { 0, 2, 3 };

                // Five matches the length of the ClassifyByBucket result and of the key and label
                // arrays; all three must keep the same order.
                for (int bi = 0; bi < 5; bi++)
                {
                    if (vanillaBuckets[bi].Count == 0) continue;

                    bool isVanillaGroup = vanillaGroupIdxs.Contains(bi);
                    // Tint by bucket index: 0 depends on the tab, 1 to 3 have category colours,
                    // and 4 (misc) gets none and stays white.
                    Color? bucketHeaderColor = bi == 0
                        ? (keyPrefix == "bindings"
                            ? VanillaBindingHeaderColor
                            : VanillaTrinketHeaderColor)
                        : (bi == 3
                            ? NestHeaderColor
                            : bi == 2
                                ? ChimneyHeaderColor
                                : bi == 1
                                    ? ParasiteHeaderColor
                                    : (Color?)null);

                    if (isVanillaGroup)
                    {
                        SubInfo bucketNode = BuildGroup(wkNode.container.transform, keyPrefix + ".sub.wk." + vanillaBucketKeys[bi],
                            "wk_" + vanillaBucketKeys[bi] + "_" + keyPrefix, vanillaBucketLabels[bi],
                            font: font,
                            indentPx: 46f);

                        // Classify this bucket's icons by category and build
                        // the appropriate sub-containers.
                        List<Transform>[] catSplit = ClassifyByCategory(vanillaBuckets[bi]);
                        // These keys stay "trinkets" in both tabs even where the label reads
                        // "Bindings", so saved open state does not depend on the label.
                        string[] subKeys = { "trinkets", "items", "perks" };
                        // Trinkets-bucket leaf renders as "Bindings" in the bindings tab.
                        string trinketsLeafLabel = keyPrefix == "bindings" ? "Bindings" : "Trinkets";
                        string[] subLabels = { trinketsLeafLabel, "Items", "Perks" };
                        for (int si = 0; si < 3; si++)
                        {
                            if (catSplit[si].Count == 0) continue;
                            SubInfo subNode = BuildSub(bucketNode.container.transform, keyPrefix + ".sub.wk." + vanillaBucketKeys[bi] + "." + subKeys[si],
                                "wk_" + vanillaBucketKeys[bi] + "_" + subKeys[si] + "_" + keyPrefix,
                                subLabels[si],
                                catSplit[si], font,
                                indentPx: 64f,
                                forcedColumns: forcedColumns,
                                baseCell: baseCellSize,
                                availableW: availableW);
                            bucketNode.children.Add(subNode);
                        }
                        wkNode.children.Add(bucketNode);
                        // Tinted after the children are added, since TintHeaders only reaches
                        // children already in the list.
                        if (bucketHeaderColor.HasValue) TintHeaders(bucketNode, bucketHeaderColor.Value);
                    }
                    else
                    {
                        SubInfo node = BuildSub(wkNode.container.transform, keyPrefix + ".sub.wk." + vanillaBucketKeys[bi],
                            "wk_" + vanillaBucketKeys[bi] + "_" + keyPrefix, vanillaBucketLabels[bi],
                            vanillaBuckets[bi], font,
                            indentPx: 46f,
                            forcedColumns: forcedColumns,
                            baseCell: baseCellSize,
                            availableW: availableW);
                        wkNode.children.Add(node);
                        if (bucketHeaderColor.HasValue) TintHeaders(node, bucketHeaderColor.Value);
                    }
                }
                subs.Add(wkNode);
            }

            // GalnoZo's bundle: per-mod nodes, always split by category.
            if (galnozoBySource.Count > 0)
            {
                SubInfo galnozoNode = BuildGroup(outerContainerGo.transform, keyPrefix + ".sub.galnozo", "galnozo_" + keyPrefix, galnozoLabel,
                    font: font,
                    indentPx: 28f);

                List<string> sortedNames = new List<string>(galnozoBySource.Keys);
                // Sorted because Dictionary enumeration order is not guaranteed. Sorting ignores
                // case so display order does too.
                sortedNames.Sort(StringComparer.OrdinalIgnoreCase);

                foreach (string modName in sortedNames)
                {
                    List<SubInfo> nodes = BuildSourceNode(galnozoNode.container.transform,
                        keyPrefix + ".sub.galnozo." + SafeKey(modName),
                        "galnozo_" + SafeKey(modName) + "_" + keyPrefix,
                        StripGalnoZoPrefix(modName), galnozoBySource[modName], font, 46f, forcedColumns, baseCellSize, availableW, alwaysSplit: true);
                    galnozoNode.children.AddRange(nodes);
                }
                // The gold tint is applied after every mod node is added so it reaches each header
                // beneath. The Modded group below gets no tint and keeps the white set in
                // MakeHeader.
                TintHeaders(galnozoNode, GalnoZoHeaderColor);
                subs.Add(galnozoNode);
            }

            // External (non-GalnoZo) provenance: same per-mod + category sub-node layout, but no
            // GalnoZo-gold header tint — these mods are presented as third-party content.
            if (externalBySource.Count > 0)
            {
                SubInfo externalNode = BuildGroup(outerContainerGo.transform, keyPrefix + ".sub.modded", "modded_" + keyPrefix, "Modded",
                    font: font,
                    indentPx: 28f);

                List<string> sortedExternal = new List<string>(externalBySource.Keys);
                sortedExternal.Sort(StringComparer.OrdinalIgnoreCase);

                foreach (string modName in sortedExternal)
                {
                    List<SubInfo> nodes = BuildSourceNode(externalNode.container.transform,
                        keyPrefix + ".sub.modded." + SafeKey(modName),
                        "modded_" + SafeKey(modName) + "_" + keyPrefix,
                        modName, externalBySource[modName], font, 46f, forcedColumns, baseCellSize, availableW, alwaysSplit: false);
                    externalNode.children.AddRange(nodes);
                }
                subs.Add(externalNode);
            }

            HeaderClickRouter outerRouter = outerHeader.go.AddComponent<HeaderClickRouter>();
            outerRouter.onLeft = delegate
            {
                bool nowOpen = !outerContainerGo.activeSelf;
                outerContainerGo.SetActive(nowOpen);
                outerHeader.text.text = (nowOpen ? "v " : "> ") + outerLabel;
                SectionState.SetOpen(outerKey, nowOpen);
            };
            // Opens the outer container first, then every top-level section recursively.
            outerRouter.onRight = delegate
            {
                if (!outerContainerGo.activeSelf)
                {
                    outerContainerGo.SetActive(true);
                    outerHeader.text.text = "v " + outerLabel;
                    SectionState.SetOpen(outerKey, true);
                }
                // subs holds the White Knuckle, GalnoZo's and Modded nodes added above; the
                // closure reads the list at click time.
                foreach (var sub in subs)
                {
                    ExpandRecursively(sub);
                }
            };

            // Pulses are attached only after all tinting above, because each HeaderPulse is handed
            // the label's colour as it is at this moment.
            AttachPulse(outerHeader);
            foreach (var sub in subs)
            {
                AttachPulseRecursive(sub);
            }

            RefreshLeafVisibility();
        }

        // Add an icon to the mod -> component -> icons map, creating entries as needed.
        private static void AddBySource(Dictionary<string, Dictionary<string, List<Transform>>> bySource,
                                         string modName, string component, Transform icon)
        {
            Dictionary<string, List<Transform>> byComp;
            if (!bySource.TryGetValue(modName, out byComp))
            {
                byComp = new Dictionary<string, List<Transform>>(StringComparer.Ordinal);
                bySource[modName] = byComp;
            }
            string key = component ?? "";
            List<Transform> bucket;
            if (!byComp.TryGetValue(key, out bucket))
            {
                bucket = new List<Transform>();
                byComp[key] = bucket;
            }
            bucket.Add(icon);
        }

        // returns the SubInfo list for a mod:
        //   only top-level content → [single node]
        //   only named components → one node per component
        //   both → [parent group] with one node per component under it
        // The tint (gold for GalnoZo's, none for Modded) is chosen by the caller.
        private static List<SubInfo> BuildSourceNode(Transform parent,
                                                     string fullKey,
                                                     string goNameId,
                                                     string label,
                                                     Dictionary<string, List<Transform>> byComponent,
                                                     TMP_FontAsset font,
                                                     float indentPx,
                                                     int forcedColumns,
                                                     Vector2 baseCell,
                                                     float availableW,
                                                     bool alwaysSplit = false)
        {
            List<SubInfo> result = new List<SubInfo>(2);

            // Has any real component (non-empty key)?
            bool hasReal = false;
            foreach (var kv in byComponent)
            {
                if (kv.Key.Length > 0) { hasReal = true; break; }
            }

            if (!hasReal)
            {
                // Empty-component-only content goes straight to a single node.
                List<Transform> bucket;
                // Reached only when every key is "". The fallback keeps a missing entry from
                // passing null into BuildCategoryNode.
                byComponent.TryGetValue("", out bucket);
                SubInfo leaf = BuildCategoryNode(parent, fullKey, goNameId, label,
                    bucket ?? new List<Transform>(),
                    font, indentPx, forcedColumns, baseCell, availableW, alwaysSplit);
                result.Add(leaf);
                return result;
            }

            // Has real component(s). If we also have empty-component icons, those top-level
            // ones go to a separate sub-node labelled with the mod's name.
            bool hasEmpty = byComponent.TryGetValue("", out List<Transform> emptyBucket)
                && emptyBucket != null && emptyBucket.Count > 0;

            List<string> sortedComps = new List<string>(byComponent.Keys);
            sortedComps.Sort(StringComparer.OrdinalIgnoreCase);

            if (!hasEmpty)
            {
                foreach (string comp in sortedComps)
                {
                    // With no top-level icons the "" key is absent, so only named components
                    // become nodes here.
                    if (comp.Length == 0) continue;
                    result.Add(BuildCategoryNode(parent,
                        fullKey + "." + SafeKey(comp),
                        goNameId + "_" + SafeKey(comp),
                        comp,
                        byComponent[comp],
                        font, indentPx, forcedColumns, baseCell, availableW, alwaysSplit));
                }
                return result;
            }

            // Mixed: parent group with per-component sub-nodes.
            SubInfo parentGroup = BuildGroup(parent, fullKey, goNameId, label, font, indentPx);
            foreach (string comp in sortedComps)
            {
                // Take mod "Foo" with top-level icons and a component "Bar": this gives group
                // "Foo" with leaves "Foo" and "Bar". The "" key sorts first, so the top-level leaf
                // leads.
                string childLabel = comp.Length > 0 ? comp : label;
                SubInfo leaf = BuildCategoryNode(
                    parentGroup.container.transform,
                    fullKey + "." + SafeKey(childLabel),
                    goNameId + "_" + SafeKey(childLabel),
                    childLabel,
                    byComponent[comp],
                    font, indentPx + 18f, forcedColumns, baseCell, availableW,
                    alwaysSplit);
                parentGroup.children.Add(leaf);
            }
            result.Add(parentGroup);
            return result;
        }

        // Split a leaf's icons into category sub-leaves. Fewer than two categories
        // present (and no forced split): returns a plain leaf. Otherwise returns a
        // group (no direct icons) with one sub-leaf per present category.
        private static SubInfo BuildCategoryNode(Transform parent,
                                                 string fullKey,
                                                 string goNameId,
                                                 string label,
                                                 List<Transform> icons,
                                                 TMP_FontAsset font,
                                                 float indentPx,
                                                 int forcedColumns,
                                                 Vector2 baseCell,
                                                 float availableW,
                                                 bool alwaysSplit = false)
        {
            List<Transform>[] byCat = ClassifyByCategory(icons);
            int nonEmpty = 0;
            foreach (List<Transform> l in byCat) if (l.Count > 0) nonEmpty++;

            // With alwaysSplit a single category still gets a group holding one leaf. Without it,
            // one category yields a plain leaf.
            if (nonEmpty < 2 && !alwaysSplit)
            {
                return BuildSub(parent, fullKey, goNameId, label, icons, font,
                    indentPx, forcedColumns, baseCell, availableW);
            }

            // In the bindings tab the Trinkets sub-bucket is labelled "Bindings".
            bool isBindingsTab = fullKey.StartsWith("bindings", StringComparison.Ordinal);
            // Relies on every fullKey starting with its tab's keyPrefix.
            string trinketsLeafLabel = isBindingsTab ? "Bindings" : "Trinkets";

            string[] keys = { "trinkets", "items", "perks" };
            string[] labels = { trinketsLeafLabel, "Items", "Perks" };

            SubInfo group = BuildGroup(parent, fullKey, goNameId, label, font, indentPx);
            for (int i = 0; i < byCat.Length; i++)
            {
                if (byCat[i].Count == 0) continue;
                // Here the child key comes from the display label, so in the bindings tab the
                // first child's key ends in ".bindings", not ".trinkets".
                SubInfo child = BuildSub(group.container.transform,
                    fullKey + "." + SafeKey(labels[i]),
                    goNameId + "_" + SafeKey(labels[i]),
                    labels[i], byCat[i], font,
                    indentPx + 18f, forcedColumns, baseCell, availableW);
                group.children.Add(child);
            }
            return group;
        }

        // Build a generic collapsible group (no direct icons; just child sections).
        private static SubInfo BuildGroup(Transform parent, string fullKey, string goNameId, string label, TMP_FontAsset font, float indentPx)
        {
            bool open = SectionState.IsOpen(fullKey, true);
            HeaderRefs header = MakeHeader(parent, "Header_group_" + goNameId, label, open, font, indentPx);

            GameObject container = new GameObject("GalnoZo_Section_Container_group_" + goNameId, typeof(RectTransform));
            container.transform.SetParent(parent, false);
            VerticalLayoutGroup vlg = container.AddComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.spacing = 2f;
            vlg.padding = new RectOffset(0, 0, 0, 0);
            ContentSizeFitter f = container.AddComponent<ContentSizeFitter>();
            f.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            f.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            container.SetActive(open);

            SubInfo info = new SubInfo
            {
                container = container,
                header = header,
                key = fullKey,
                label = label,
                children = new List<SubInfo>()
            };

            HeaderClickRouter router = header.go.AddComponent<HeaderClickRouter>();
            router.onLeft = delegate
            {
                bool nowOpen = !info.container.activeSelf;
                info.container.SetActive(nowOpen);
                info.header.text.text = (nowOpen ? "v " : "> ") + info.label;
                SectionState.SetOpen(info.key, nowOpen);
            };
            // Right click opens this group and every closed section beneath it; left click toggles
            // only this one.
            router.onRight = delegate
            {
                ExpandRecursively(info);
            };
            return info;
        }

        // Build a collapsible leaf for a subset of icons. The leaf is parented to `parent`
        // and uses the GridLayoutGroup parameters stashed from the vanilla root.
        // Icons are reparented into the leaf. The leaf is registered in
        // _leavesByTab so refresh-visibility passes can recompute properly.
        private static SubInfo BuildSub(Transform parent,
                                         string fullKey,
                                         string goNameId,
                                         string label,
                                         List<Transform> icons,
                                         TMP_FontAsset font,
                                         float indentPx,
                                         int forcedColumns,
                                         Vector2 baseCell,
                                         float availableW)
        {
            // Sections default to open the first time a key is seen.
            bool open = SectionState.IsOpen(fullKey, true);
            HeaderRefs header = MakeHeader(parent, "Header_sub_" + goNameId, label, open, font, indentPx);

            GameObject container = new GameObject("GalnoZo_Section_Container_sub_" + goNameId, typeof(RectTransform));
            container.transform.SetParent(parent, false);
            GridLayoutGroup grid = container.AddComponent<GridLayoutGroup>();
            // Leaf grids use half the vanilla spacing, so 8×8 becomes 4×4. Vertical padding is
            // dropped so stacked leaves sit tight under their headers.
            grid.spacing = _gridSpacing * SpacingScale;
            grid.padding = new RectOffset(_gridPadding.left, _gridPadding.right, 0, 0);
            grid.childAlignment = TextAnchor.UpperCenter;
            grid.startAxis = _gridStartAxis;
            grid.startCorner = _gridStartCorner;

            if (forcedColumns > 0)
            {
                // Bindings tab: derive cell dimensions from availableW so every leaf
                // hosts exactly forcedColumns icons per row. Icon aspect
                // is preserved by deriving cellSize.y from cellSize.x.
                float spacingX = grid.spacing.x;
                // Columns plus gaps fill the width. With availableW 400, four columns and spacing
                // 4, cellW = (400 − 3×4) / 4 = 97, and a 48×48 base cell gives cellH = 48 × 97/48
                // = 97.
                float cellW = (availableW - ((forcedColumns - 1) * spacingX)) / forcedColumns;
                float cellH = baseCell.y * (cellW / baseCell.x);
                grid.cellSize = new Vector2(cellW, cellH);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = forcedColumns;
            }
            else
            {
                // Trinkets tab: keep baseCell sizing, let Constraint.Flexible pack columns.
                grid.cellSize = baseCell;
                // Flexible lets the grid choose how many columns fit the container width.
                grid.constraint = GridLayoutGroup.Constraint.Flexible;
            }

            ContentSizeFitter gridFitter = container.AddComponent<ContentSizeFitter>();
            gridFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            gridFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            foreach (Transform t in icons) t.SetParent(container.transform, false);
            // Set after reparenting, so a leaf saved as closed holds its icons inactive in the
            // hierarchy from the start.
            container.SetActive(open);

            // The icon list is copied, so later changes to the caller's list do not alter what
            // RefreshLeafVisibility scans.
            SubInfo info = new SubInfo
            {
                container = container,
                header = header,
                key = fullKey,
                label = label,
                icons = new List<Transform>(icons)
            };

            // The tab key is the text before the first dot, e.g. "bindings.sub.wk.nest.perks"
            // gives "bindings", so keyPrefix must contain no dot.
            string tabKey = fullKey.Split('.')[0];
            // Only leaves register here. Groups are never checked by RefreshLeafVisibility, so a
            // group header stays visible even when all its leaves are empty.
            if (_leavesByTab.TryGetValue(tabKey, out List<SubInfo> bucket))
                bucket.Add(info);

            HeaderClickRouter router = header.go.AddComponent<HeaderClickRouter>();
            // Sub headers only toggle on left click; right-click does nothing extra.
            router.onLeft = delegate
            {
                // The toggle reads the container's activeSelf, so it always inverts what is on
                // screen, then stores the result.
                bool nowOpen = !info.container.activeSelf;
                info.container.SetActive(nowOpen);
                info.header.text.text = (nowOpen ? "v " : "> ") + info.label;
                SectionState.SetOpen(info.key, nowOpen);
            };
            return info;
        }

        // Create a section header row with label + hover effect.
        // indentPx pads the label's left edge to visually link header rows to their parent.
        // Internal so TrinketPickerExtras can build its own headers with the same look.
        internal static HeaderRefs MakeHeader(Transform parent,
                                      string nameSuffix,
                                      string label,
                                      bool isOpen,
                                      TMP_FontAsset font,
                                      float indentPx)
        {
            // The SectionPrefix in the name lets BuildSections remove the header on the next pass
            // and lets TrinketPickerExtras recognise it.
            GameObject headerGo = new GameObject(SectionPrefix + nameSuffix, typeof(RectTransform));
            headerGo.transform.SetParent(parent, false);
            LayoutElement le = headerGo.AddComponent<LayoutElement>();
            // The parent layouts control child height, so this 26 px preferred height sets the row
            // height.
            le.preferredHeight = 26f;
            // Header expands horizontally to fill its parent layout cell so
            // the indented label has a real starting x.
            le.flexibleWidth = 1f;
            // A fully transparent Image gives the whole row a raycast target for clicks and hover.
            // The label has raycastTarget off, so the hit always lands on the row.
            Image bg = headerGo.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0f);
            bg.raycastTarget = true;

            GameObject labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.transform.SetParent(headerGo.transform, false);
            RectTransform labelRT = (RectTransform)labelGo.transform;
            labelRT.anchorMin = Vector2.zero;
            labelRT.anchorMax = Vector2.one;
            // The label is inset by indentPx on the left and 10 on the right. Callers step
            // indentPx by 18 per nesting level: 10, 28, 46, 64.
            labelRT.offsetMin = new Vector2(indentPx, 0f);
            labelRT.offsetMax = new Vector2(-10f, 0f);

            TextMeshProUGUI text = labelGo.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;            // inherit menu font
            text.fontSize = 16f;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.color = Color.white;
            text.raycastTarget = false;
            // "v " marks open and "> " closed; every toggle handler rewrites the label in this
            // same format.
            text.text = (isOpen ? "v " : "> ") + label;

            // Visual hover feedback on the label.
            headerGo.AddComponent<HeaderHoverFX>().labelTransform = labelGo.transform;

            return new HeaderRefs { go = headerGo, text = text };
        }

        // ---------------------------------------------------------------------
        // Vanilla layout reuse
        // ---------------------------------------------------------------------
        // The vanilla picker uses GridLayoutGroup on its icon roots.
        // We need VerticalLayoutGroup for sections. The grid parameters are
        // stashed once for the leaf grids, then the GLG is replaced by a VLG.
        private static void EnsureRootIsVertical(Transform iconRoot)
        {
            // A root converted on an earlier pass keeps its vertical layout, so each root's grid
            // is removed only once.
            if (iconRoot.GetComponent<VerticalLayoutGroup>() != null) return;

            GridLayoutGroup glg = iconRoot.GetComponent<GridLayoutGroup>();
            if (glg != null)
            {
                // Stash values once so leaf grids reuse the vanilla grid parameters.
                if (!_stashed)
                {
                    _cellSize = glg.cellSize;
                    _gridSpacing = glg.spacing;
                    // Copied into a new RectOffset because RectOffset is a class, and glg.padding
                    // belongs to a component destroyed below.
                    _gridPadding = new RectOffset(
                        glg.padding.left, glg.padding.right, glg.padding.top, glg.padding.bottom
                    );
                    _gridChildAlign = glg.childAlignment;
                    _gridConstraint = glg.constraint;
                    _gridConstraintCount = glg.constraintCount;
                    _gridStartAxis = glg.startAxis;
                    _gridStartCorner = glg.startCorner;
                    _stashed = true;
                }
                // DestroyImmediate, so the grid is gone before the vertical layout is added later
                // in this same call.
                UnityEngine.Object.DestroyImmediate(glg);
            }
            else
            {
                // Leaf grids then use the default cache values below.
                Plugin.Log?.LogWarning("[Sections] " + iconRoot.name + " had no GridLayoutGroup — using default cell layout.");
            }

            VerticalLayoutGroup vlg = iconRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.spacing = 2f;
            vlg.padding = new RectOffset(0, 0, 0, 0);
        }

        // ---------------------------------------------------------------------
        // Vanilla grid layout caches — populated on the first root conversion.
        // ---------------------------------------------------------------------
        private static Vector2 _cellSize = new Vector2(64f, 64f);
        /// <summary>
        /// These defaults apply until a vanilla grid is stashed, and for good if none is ever
        /// found.
        /// </summary>
        private static Vector2 _gridSpacing = new Vector2(8f, 8f);
        private static RectOffset _gridPadding = new RectOffset(0, 0, 0, 0);
        private static TextAnchor _gridChildAlign = TextAnchor.UpperLeft;
        private static GridLayoutGroup.Constraint _gridConstraint = GridLayoutGroup.Constraint.Flexible;
        private static int _gridConstraintCount = 1;
        private static GridLayoutGroup.Axis _gridStartAxis = GridLayoutGroup.Axis.Horizontal;
        private static GridLayoutGroup.Corner _gridStartCorner = GridLayoutGroup.Corner.UpperLeft;

        // Credit-label anchored position within the picker's panel.
        private static Vector2 _creditLabelInitialAnchoredPos = new Vector2(330f, 130f);

        // ---------------------------------------------------------------------
        // Section registry: which leaves are registered per tab
        // ---------------------------------------------------------------------
        // Used by RefreshLeafVisibility to step over each leaf and reconcile
        // its container's activeSelf against the leaf's CURRENT icon count.
        private static readonly Dictionary<string, List<SubInfo>> _leavesByTab = new Dictionary<string, List<SubInfo>>(StringComparer.Ordinal);

        /// <summary>
        /// A leaf has icons set and children null; a group has children set and icons null. Code
        /// that recurses or scans must handle both.
        /// </summary>
        internal class SubInfo
        {
            public GameObject container;
            public HeaderRefs header;
            public string key;
            public string label;
            public List<SubInfo> children;
            public List<Transform> icons;
        }

        /// <summary>
        /// Copied by value. text may be null, which AttachPulse and TintHeaders check before use.
        /// </summary>
        internal struct HeaderRefs
        {
            public GameObject go;
            public TextMeshProUGUI text;
        }
    }
}
