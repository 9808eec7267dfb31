// A stand-in for the game's trinket, perk and asset classes and the trinket picker, not the game's code.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// A trinket or binding picked before a run; activated, it hands out its items, perks and pouches.
public class Trinket : ScriptableObject
{
    public string title;
    public string description;
    public string flavorText;
    public int cost = 1;
    public Sprite icon;
    public Sprite lockIcon;
    public bool isBinding;
    public bool comingSoon;
    public float scoreBonus;
    public float scoreMultiplierBonus;
    public ProgressionUnlock progressionUnlock;
    // Gamemode settings the trinket cannot be used with.
    public List<string> settingBlacklist = new List<string>();
    public List<Item_Object> itemsToGrant = new List<Item_Object>();
    public List<Perk> perksToGrant = new List<Perk>();
    public int pouchesToGrant;

    public string GetDescription()
    {
        return (isBinding ? "Binding: " : "Trinket: ") + title + ". " + description + "\n" + flavorText;
    }

    // Names what unlocks the trinket, so it needs a progression unlock unless it is coming soon.
    public string GetLockedDescription()
    {
        if (comingSoon) return title + "\nComing soon.";
        return title + "\nLocked: " + progressionUnlock.unlockHint;
    }

    public bool IsUnlocked()
    {
        return !comingSoon && (progressionUnlock == null || progressionUnlock.state);
    }

    // Grants go to the live inventory and player; without them nothing is handed out.
    public void Activate()
    {
        Inventory inv = Inventory.instance;
        if (inv != null)
        {
            if (itemsToGrant != null)
            {
                foreach (Item_Object item in itemsToGrant)
                {
                    if (item != null) inv.AddItem(item);
                }
            }
            inv.pouches += pouchesToGrant;
        }
        ENT_Player player = ENT_Player.GetPlayer();
        if (player != null && perksToGrant != null)
        {
            foreach (Perk perk in perksToGrant)
            {
                if (perk != null) player.perks.Add(perk);
            }
        }
    }
}

// The trinkets and bindings a gamemode offers.
public class TrinketList : ScriptableObject
{
    public List<Trinket> trinkets = new List<Trinket>();
    public List<Trinket> bindings = new List<Trinket>();
}

public class Perk : ScriptableObject
{
    public enum PerkType
    {
        DevAction = 0,
        Class = 1,
        Standard = 2
    }

    public string id;
    public string title;
    public string description;
    public string flavorText;
    public Sprite icon;
    public int cost;
    public int stackMax = 1;
    public PerkType perkType = PerkType.Standard;
    public BuffContainer buff;
    // Perk pages offer the perks carrying one of their required tags.
    public List<string> tags = new List<string>();
}

// A perk shop page: its cards are the loaded perks that carry one of its required tags.
public class App_PerkPage : MonoBehaviour
{
    public List<string> requiredPerkTags = new List<string>();
    public List<Perk> cards = new List<Perk>();

    void Start()
    {
        GenerateCards();
    }

    public void GenerateCards()
    {
        cards.Clear();
        if (requiredPerkTags == null) return;
        foreach (Perk perk in Resources.FindObjectsOfTypeAll<Perk>())
        {
            if (perk == null || perk.tags == null) continue;
            foreach (string tag in requiredPerkTags)
            {
                if (perk.tags.Contains(tag))
                {
                    cards.Add(perk);
                    break;
                }
            }
        }
    }
}

// The game's loaded assets by name; the tables stand for its asset bundles and are filled by the host.
public static class CL_AssetManager
{
    public static readonly Dictionary<string, Trinket> trinkets = new Dictionary<string, Trinket>();
    public static readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();
    public static readonly Dictionary<string, LevelData> levels = new Dictionary<string, LevelData>();

    // Null when the game has no trinket by that id.
    public static Trinket GetTrinketAsset(string id)
    {
        return id != null && trinkets.TryGetValue(id, out Trinket t) ? t : null;
    }

    // A folder, when given, is part of the key: "folder/name".
    public static GameObject GetAssetGameObject(string name, string folder = "")
    {
        return Find(assets, name, folder);
    }

    public static LevelData GetLevelAsset(string name, string folder = "")
    {
        return Find(levels, name, folder);
    }

    static T Find<T>(Dictionary<string, T> table, string name, string folder) where T : class
    {
        if (name == null) return null;
        string key = string.IsNullOrEmpty(folder) ? name : folder + "/" + name;
        return table.TryGetValue(key, out T found) ? found : null;
    }
}

// Lists a gamemode's trinkets and bindings as icons and keeps the player's picks.
public class UI_TrinketPicker : MonoBehaviour
{
    public Transform trinketIconRoot;
    public Transform bindingIconRoot;
    public TextMeshProUGUI descriptionText;
    public TextMeshProUGUI costText;
    public GameObject parentPanel;
    // Copied for each icon when set; otherwise a plain icon is built.
    public UI_TrinketPicker_Icon iconPrefab;
    public List<Trinket> selectedTrinkets = new List<Trinket>();
    [SerializeField] M_Gamemode currentGamemode;
    readonly List<GameObject> icons = new List<GameObject>();

    // Takes the gamemode of its panel (else the current or base one), lists it and restores the saved picks.
    public void Initialize()
    {
        UI_GamemodeScreen_Panel panel = parentPanel != null ? parentPanel.GetComponent<UI_GamemodeScreen_Panel>() : null;
        currentGamemode = panel != null ? panel.GetGamemode() : null;
        if (currentGamemode == null) currentGamemode = CL_GameManager.GetCurrentGamemode();
        if (currentGamemode == null) currentGamemode = CL_GameManager.GetBaseGamemode();
        ReloadTrinkets();
        selectedTrinkets.Clear();
        List<string> saved = currentGamemode != null && StatManager.saveData != null
            ? StatManager.saveData.GetGamemodeTrinkets(currentGamemode.GetGamemodeName(true)) : null;
        if (saved != null)
        {
            foreach (string name in saved)
            {
                Trinket t = Offered(name);
                if (t != null && !selectedTrinkets.Contains(t)) selectedTrinkets.Add(t);
            }
        }
        UpdateCost();
    }

    // One icon per trinket under the trinket root and per binding under the binding root.
    public void ReloadTrinkets()
    {
        // Removed at once, so the new icons are alone under their roots this frame.
        foreach (GameObject old in icons)
        {
            if (old != null) DestroyImmediate(old);
        }
        icons.Clear();
        TrinketList list = currentGamemode != null ? currentGamemode.availableTrinkets : null;
        if (list == null) return;
        AddIcons(list.trinkets, trinketIconRoot);
        AddIcons(list.bindings, bindingIconRoot);
    }

    void AddIcons(List<Trinket> trinkets, Transform root)
    {
        if (trinkets == null || root == null) return;
        foreach (Trinket t in trinkets)
        {
            if (t == null) continue;
            UI_TrinketPicker_Icon icon;
            if (iconPrefab != null)
            {
                icon = Instantiate(iconPrefab, root);
            }
            else
            {
                GameObject go = new GameObject("Icon", typeof(RectTransform));
                go.transform.SetParent(root, false);
                go.AddComponent<Image>();
                icon = go.AddComponent<UI_TrinketPicker_Icon>();
            }
            icon.name = t.name;
            icon.Set(this, t);
            icons.Add(icon.gameObject);
        }
    }

    // A locked trinket cannot be picked; picking a held one puts it back.
    public void SelectTrinket(Trinket t)
    {
        if (t == null || !t.IsUnlocked()) return;
        if (!selectedTrinkets.Remove(t)) selectedTrinkets.Add(t);
        if (currentGamemode != null && StatManager.saveData != null)
        {
            List<string> names = new List<string>();
            foreach (Trinket s in selectedTrinkets)
            {
                if (s != null) names.Add(s.name);
            }
            StatManager.saveData.GetOrAddGameMode(currentGamemode.GetGamemodeName(true)).trinkets = names;
        }
        UpdateCost();
    }

    public void ShowDescription()
    {
        descriptionText.enabled = true;
    }

    public void HideDescription()
    {
        descriptionText.enabled = false;
    }

    public void ShowTrinketDescription(Trinket t)
    {
        descriptionText.text = t.IsUnlocked() ? t.GetDescription() : t.GetLockedDescription();
        ShowDescription();
    }

    Trinket Offered(string name)
    {
        TrinketList list = currentGamemode.availableTrinkets;
        if (list == null) return null;
        Trinket found = list.trinkets?.Find(t => t != null && t.name == name);
        return found != null ? found : list.bindings?.Find(t => t != null && t.name == name);
    }

    void UpdateCost()
    {
        if (costText == null) return;
        int total = 0;
        foreach (Trinket t in selectedTrinkets)
        {
            if (t != null) total += t.cost;
        }
        costText.text = total.ToString();
    }
}

// One trinket's icon in the picker: hovering shows its description, a left click picks it.
public class UI_TrinketPicker_Icon : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    public Trinket trinket;
    [SerializeField] UI_TrinketPicker parentPicker;

    internal void Set(UI_TrinketPicker picker, Trinket t)
    {
        parentPicker = picker;
        trinket = t;
        Image image = GetComponent<Image>();
        if (image != null) image.sprite = t.IsUnlocked() ? t.icon : t.lockIcon;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        parentPicker.ShowTrinketDescription(trinket);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (parentPicker != null) parentPicker.HideDescription();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (parentPicker != null && eventData.button == PointerEventData.InputButton.Left) parentPicker.SelectTrinket(trinket);
    }
}
