// A stand-in for the game's run manager, level, world, effects, lamp and cold-event classes, not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

// Runs a game: the current gamemode, the run's clock, roaches and win, and the entity hooks.
public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    // The mode being played or shown; the base one is the game's default mode.
    public static M_Gamemode currentGamemode;
    public static M_Gamemode baseGamemode;

    // Called with every entity as it starts.
    public List<Action<GameEntity>> gameEntityOnStart = new List<Action<GameEntity>>();
    public CL_UIManager uiMan;
    public bool won;
    public float gametime;
    public int roaches;

    void Awake()
    {
        gMan = this;
        if (uiMan == null) uiMan = GetComponent<CL_UIManager>();
    }

    void OnDestroy()
    {
        if (gMan == this) gMan = null;
    }

    // The run's clock stops once it is won.
    void Update()
    {
        if (!won) gametime += Time.deltaTime;
    }

    internal void ResetRun()
    {
        won = false;
        gametime = 0f;
        roaches = 0;
    }

    public static M_Gamemode GetCurrentGamemode()
    {
        return currentGamemode;
    }

    public static M_Gamemode GetBaseGamemode()
    {
        return baseGamemode;
    }

    public static float GetGametime()
    {
        return gMan != null ? gMan.gametime : 0f;
    }

    public static bool IsHardmode()
    {
        return currentGamemode != null && StatManager.saveData != null && currentGamemode.HasActiveSetting("hardmode");
    }

    // Banked roaches sit in the save data; the others belong to the run.
    public static int GetRoaches(bool banked)
    {
        if (banked) return StatManager.saveData != null ? StatManager.saveData.roaches : 0;
        return gMan != null ? gMan.roaches : 0;
    }

    public static void SetRoaches(int amount, bool banked)
    {
        if (banked && StatManager.saveData != null) StatManager.saveData.roaches = amount;
        else if (!banked && gMan != null) gMan.roaches = amount;
    }

    public void Win()
    {
        won = true;
    }

    // Unloads the scene; loading it again is the host's part.
    public void RestartScene()
    {
        HostLoop.UnloadScene();
    }
}

// The game's overlay; only the fade it is asked for is kept.
public class CL_UIManager : MonoBehaviour
{
    public float fadeTarget;

    public void SetFadeTarget(float target)
    {
        fadeTarget = target;
    }
}

// The root of a level.
public class M_Level : MonoBehaviour
{
    public string levelName;
    public M_Region region;
    [SerializeField] bool hasEntered;

    public bool HasEntered()
    {
        return hasEntered;
    }

    // The world loader places the level: it comes alive.
    public void OnSpawn()
    {
        gameObject.SetActive(true);
    }

    // The player steps in: the level counts as entered and its region's effects take over.
    public void OnEnter()
    {
        hasEntered = true;
        if (region != null && region.fxData != null) FXManager.fxData = region.fxData;
    }
}

// An area of the world whose levels share fog and tint.
public class M_Region : ScriptableObject
{
    public FXManager.FXData fxData = new FXManager.FXData();
}

// A level as the asset tables and the world loader hold it, with the world space it fills.
public class LevelData
{
    public M_Level level;
    public Bounds bounds;

    public M_Level GetLevel()
    {
        return level;
    }
}

// Loads the world: places its levels and knows which one the player is in.
public class WorldLoader : MonoBehaviour
{
    public static WorldLoader instance;
    public List<LevelData> levels = new List<LevelData>();

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        Initialize();
    }

    public void Initialize()
    {
        foreach (LevelData data in levels)
        {
            if (data != null && data.level != null) data.level.OnSpawn();
        }
    }

    // The loaded level whose bounds hold the player; null when none does.
    public static LevelData GetCurrentLevelFromBounds()
    {
        ENT_Player player = ENT_Player.GetPlayer();
        if (instance == null || player == null) return null;
        Vector3 at = player.transform.position;
        return instance.levels.Find(d => d != null && d.bounds.Contains(at));
    }
}

// The world's fog and colour settings.
public class FXManager : MonoBehaviour
{
    [Serializable]
    public class FXData
    {
        public Color fog;
        public Color fogTop;
        public Color worldTint;
        public Color brightCol;
        public Color minCol;
        public Color dustColor;
        // Hue, saturation and value offsets.
        public Vector3 hsv;
    }

    // The settings in force; levels and zones put their own in.
    public static FXData fxData;

    void Update()
    {
        if (fxData != null) RenderSettings.fogColor = fxData.fog;
    }
}

// A volume with its own effects, put in force when the player enters it.
public class FX_Zone : MonoBehaviour
{
    public FXManager.FXData fxData = new FXManager.FXData();

    void OnTriggerEnter(Collider other)
    {
        if (other.GetComponentInParent<ENT_Player>() != null) FXManager.fxData = fxData;
    }
}

// A lamp: starts at its start colour and passes colour changes to its light.
public class CL_Lamp : MonoBehaviour
{
    public Color startColor = Color.white;
    public Color color;

    void Awake()
    {
        SetColor(startColor);
    }

    public void SetColor(Color c)
    {
        color = c;
        Light light = GetComponent<Light>();
        if (light != null) light.color = c;
    }
}

// The cold event: chills the player, and with the blizzard on adds the blizzard's debuff.
public class Event_Cold : MonoBehaviour
{
    static Event_Cold instance;
    // Whether the blizzard blows; it holds for the event in the world and any that starts later.
    public static bool eventActive;

    [SerializeField] BuffContainer coldDebuff = new BuffContainer { id = "freezing" };
    public BuffContainer blizzardDebuff = new BuffContainer { id = "blizzard" };

    public static void SetEventStatus(bool b)
    {
        eventActive = b;
        ENT_Player player = ENT_Player.GetPlayer();
        if (instance == null || player == null) return;
        if (b) player.curBuffs.AddBuff(instance.blizzardDebuff);
        else player.curBuffs.RemoveBuffContainer(instance.blizzardDebuff);
    }

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Start()
    {
        ENT_Player player = ENT_Player.GetPlayer();
        if (player == null || player.curBuffs == null) return;
        if (!player.curBuffs.HasBuffContainer(coldDebuff.id)) player.curBuffs.AddBuff(coldDebuff);
        if (eventActive && !player.curBuffs.HasBuffContainer(blizzardDebuff.id)) player.curBuffs.AddBuff(blizzardDebuff);
    }
}
