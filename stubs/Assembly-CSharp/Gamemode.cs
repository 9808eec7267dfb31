// A stand-in for the game's gamemode, setting and save-data classes and the gamemode screen, not the game's code.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A gamemode asset: its name, its settings and the trinkets offered in it.
public class M_Gamemode : ScriptableObject
{
    public string gamemodeName;
    public bool isEndless;
    public bool allowHardmode;
    public bool allowIronKnuckle;
    public bool useGamemodeSettings;
    public TrinketList availableTrinkets;
    public List<GamemodeSetting> gamemodeSettings = new List<GamemodeSetting>();

    // The raw name keys the save data; the shown name adds each active setting's append.
    public string GetGamemodeName(bool raw)
    {
        if (raw || gamemodeSettings == null) return gamemodeName;
        string name = gamemodeName;
        foreach (GamemodeSetting s in gamemodeSettings)
        {
            if (s != null && !string.IsNullOrEmpty(s.nameAppend) && HasActiveSetting(s.id)) name += s.nameAppend;
        }
        return name;
    }

    // Reads the save data, so it fails when there is none.
    public bool HasActiveSetting(string id)
    {
        StatManager.GamemodeData data = StatManager.saveData.GetGameMode(gamemodeName);
        return data != null && data.activeSettings.Contains(id);
    }

    // A new run of this mode: it becomes the current gamemode and the run's state starts over.
    public void StartFreshGamemode()
    {
        CL_GameManager.currentGamemode = this;
        if (CL_GameManager.gMan != null) CL_GameManager.gMan.ResetRun();
    }
}

// One switchable option of a gamemode.
public class GamemodeSetting : ScriptableObject
{
    public string id;
    public string title;
    public string description;
    public Color color = Color.white;
    public string nameAppend;
    public string leaderboardAppendID;
    // Settings that cannot be switched on while this one is.
    public List<string> exclusiveSettings = new List<string>();
    public ProgressionUnlock unlock;
}

// Whether something is unlocked (state), and the hint shown while it is not.
public class ProgressionUnlock : ScriptableObject
{
    // One step towards the unlock; only the list of them is kept here.
    [Serializable]
    public class UnlockRequirement
    {
    }

    public bool state;
    public string progressionString;
    public string unlockHint;
    public List<UnlockRequirement> unlockRequirements = new List<UnlockRequirement>();
}

// Holds the player's save data: per-gamemode settings and trinket picks, and banked roaches.
public class StatManager : MonoBehaviour
{
    [Serializable]
    public class GamemodeData
    {
        public string gamemodeName;
        public List<string> activeSettings = new List<string>();
        // Trinket asset names picked for the mode.
        public List<string> trinkets = new List<string>();
    }

    [Serializable]
    public class SaveData
    {
        public List<GamemodeData> gamemodes = new List<GamemodeData>();
        public int roaches;

        // Null when nothing was saved for that gamemode.
        public GamemodeData GetGameMode(string name)
        {
            return gamemodes.Find(g => g.gamemodeName == name);
        }

        public GamemodeData GetOrAddGameMode(string name)
        {
            GamemodeData data = GetGameMode(name);
            if (data == null)
            {
                data = new GamemodeData { gamemodeName = name };
                gamemodes.Add(data);
            }
            return data;
        }

        public List<string> GetGamemodeTrinkets(string name)
        {
            return GetGameMode(name)?.trinkets;
        }
    }

    public static SaveData saveData;

    void Awake()
    {
        if (saveData == null) saveData = new SaveData();
    }
}

public class CL_Leaderboard : MonoBehaviour
{
    public static class WK_Leaderboard_Core
    {
        // While set, no run is uploaded.
        public static bool disableLeaderboards;
    }
}

// The screen shown for a gamemode: its panels get the mode and fill themselves.
public class UI_GamemodeScreen : MonoBehaviour
{
    public Dictionary<string, GameObject> activePanels = new Dictionary<string, GameObject>();

    // The mode shown is the one a run would start, so it becomes the current gamemode.
    public void Initialize(M_Gamemode mode)
    {
        CL_GameManager.currentGamemode = mode;
        activePanels.Clear();
        foreach (UI_GamemodeScreen_Panel panel in GetComponentsInChildren<UI_GamemodeScreen_Panel>(true))
        {
            activePanels[panel.name] = panel.gameObject;
            panel.Initialize(mode);
        }
    }
}

// A page of the gamemode screen: its settings list and any trinket pickers under it.
public class UI_GamemodeScreen_Panel : MonoBehaviour
{
    public Transform settingRoot;
    // Copied for each row when set; otherwise a plain row is built.
    public UI_GamemodeSetting settingPrefab;
    [SerializeField] M_Gamemode gamemode;

    public M_Gamemode GetGamemode()
    {
        return gamemode;
    }

    public void Initialize(M_Gamemode mode)
    {
        gamemode = mode;
        FillSettings();
        foreach (UI_TrinketPicker picker in GetComponentsInChildren<UI_TrinketPicker>(false))
        {
            if (picker.parentPanel == null) picker.parentPanel = gameObject;
            picker.Initialize();
        }
    }

    // One row per setting of the gamemode, replacing the old rows.
    public void FillSettings()
    {
        if (settingRoot == null) return;
        for (int i = settingRoot.childCount - 1; i >= 0; i--)
        {
            // Taken off the root at once, since Destroy waits for the end of the frame.
            GameObject old = settingRoot.GetChild(i).gameObject;
            old.transform.SetParent(null, false);
            Destroy(old);
        }
        if (gamemode == null || !gamemode.useGamemodeSettings || gamemode.gamemodeSettings == null) return;
        foreach (GamemodeSetting s in gamemode.gamemodeSettings)
        {
            if (s == null) continue;
            UI_GamemodeSetting row = settingPrefab != null ? Instantiate(settingPrefab, settingRoot) : NewRow();
            row.name = "Setting_" + s.id;
            row.Bind(this, s);
            row.Initialize();
        }
    }

    UI_GamemodeSetting NewRow()
    {
        GameObject go = Part("Setting", settingRoot);
        UI_GamemodeSetting row = go.AddComponent<UI_GamemodeSetting>();
        row.outline = go.AddComponent<Image>();
        GameObject box = Part("Toggle", go.transform);
        row.toggle = box.AddComponent<Toggle>();
        row.toggle.targetGraphic = box.AddComponent<Image>();
        row.toggle.graphic = Part("Checkmark", box.transform).AddComponent<Image>();
        row.titleText = Part("Title", go.transform).AddComponent<TextMeshProUGUI>();
        row.descriptionText = Part("Description", go.transform).AddComponent<TextMeshProUGUI>();
        row.unlockHint = Part("UnlockHint", go.transform).AddComponent<TextMeshProUGUI>();
        row.lockObject = Part("Lock", go.transform);
        row.lockObject.SetActive(false);
        return row;
    }

    static GameObject Part(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }
}

// A row of the settings list: shows one setting and switches it in the save data.
public class UI_GamemodeSetting : MonoBehaviour
{
    public GamemodeSetting gamemodeSetting;
    public Toggle toggle;
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI descriptionText;
    public TextMeshProUGUI unlockHint;
    public Image outline;
    public GameObject lockObject;
    public float selectedHeight;
    public float unselectedHeight;
    [SerializeField] UI_GamemodeScreen_Panel gamemodePanel;
    bool listening;

    internal void Bind(UI_GamemodeScreen_Panel panel, GamemodeSetting setting)
    {
        gamemodePanel = panel;
        gamemodeSetting = setting;
    }

    M_Gamemode Gamemode()
    {
        return gamemodePanel != null ? gamemodePanel.GetGamemode() : null;
    }

    public void Initialize()
    {
        if (gamemodeSetting == null) return;
        if (titleText != null) titleText.text = gamemodeSetting.title;
        if (descriptionText != null) descriptionText.text = gamemodeSetting.description;
        if (toggle != null)
        {
            M_Gamemode gm = Gamemode();
            toggle.SetIsOnWithoutNotify(gm != null && gm.HasActiveSetting(gamemodeSetting.id));
            // A click on the toggle switches the setting.
            if (!listening) toggle.onValueChanged.AddListener(ToggleSetting);
            listening = true;
        }
        UpdateColor();
    }

    public void ToggleSetting(bool b)
    {
        M_Gamemode gm = Gamemode();
        if (gamemodeSetting == null || gm == null) return;
        List<string> active = StatManager.saveData.GetOrAddGameMode(gm.gamemodeName).activeSettings;
        active.Remove(gamemodeSetting.id);
        if (b) active.Add(gamemodeSetting.id);
        if (toggle != null && toggle.isOn != b) toggle.SetIsOnWithoutNotify(b);
        UpdateColor();
    }

    // Locked rows are grey and cannot be switched; rows that are off show their colour dimmed.
    public void UpdateColor()
    {
        if (gamemodeSetting == null) return;
        bool locked = IsLocked();
        bool on = toggle != null && toggle.isOn;
        if (lockObject != null) lockObject.SetActive(locked);
        if (unlockHint != null) unlockHint.text = locked && gamemodeSetting.unlock != null ? gamemodeSetting.unlock.unlockHint : "";
        Color c = locked ? Color.grey : on ? gamemodeSetting.color : gamemodeSetting.color * Color.grey;
        if (outline != null) outline.color = c;
        if (titleText != null) titleText.color = c;
        if (toggle != null)
        {
            toggle.interactable = !locked;
            if (toggle.targetGraphic != null) toggle.targetGraphic.color = c;
            if (toggle.graphic != null) toggle.graphic.color = c;
        }
        RectTransform rt = transform as RectTransform;
        float height = on ? selectedHeight : unselectedHeight;
        if (rt != null && height > 0f) rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
    }

    // Still to be unlocked, or shut out by an active exclusive setting.
    bool IsLocked()
    {
        if (gamemodeSetting.unlock != null && !gamemodeSetting.unlock.state) return true;
        M_Gamemode gm = Gamemode();
        if (gm == null || gamemodeSetting.exclusiveSettings == null || gm.HasActiveSetting(gamemodeSetting.id)) return false;
        foreach (string other in gamemodeSetting.exclusiveSettings)
        {
            if (gm.HasActiveSetting(other)) return true;
        }
        return false;
    }
}

// The line naming the current gamemode's active options.
public class UI_GamemodeOptionsText : MonoBehaviour
{
    public void Refresh()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        M_Gamemode gm = CL_GameManager.GetCurrentGamemode();
        if (text == null || gm == null || gm.gamemodeSettings == null) return;
        List<string> titles = new List<string>();
        foreach (GamemodeSetting s in gm.gamemodeSettings)
        {
            if (s != null && gm.HasActiveSetting(s.id)) titles.Add(s.title);
        }
        text.text = string.Join(", ", titles);
    }
}
