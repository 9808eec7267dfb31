// A stand-in for the game's entity, creature, player, buff, inventory and item classes, not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

// Anything placed in the world. On Start it runs the game manager's entity hooks.
public class GameEntity : MonoBehaviour
{
    public string entityPrefabID;

    protected virtual void Start()
    {
        CL_GameManager gm = CL_GameManager.gMan;
        if (gm == null) return;
        // A copy, so a hook may add hooks or swap this entity out.
        foreach (Action<GameEntity> hook in gm.gameEntityOnStart.ToArray())
        {
            hook(this);
        }
    }

    // The entity is awake; nothing else is set up here.
    protected void OnEnable()
    {
    }

    public ObjectTagger GetTagger()
    {
        return GetComponent<ObjectTagger>();
    }

    // A copy of the given entity takes this one's place, parent, pose and active state; this one is destroyed.
    public GameEntity ReplaceWith(GameEntity prefab)
    {
        GameEntity made = Instantiate(prefab, transform.position, transform.rotation, transform.parent);
        made.gameObject.SetActive(gameObject.activeSelf);
        Destroy(gameObject);
        return made;
    }
}

// An entity that moves and acts on its own.
public class AIGameEntity : GameEntity
{
}

public class DEN_Mother : AIGameEntity
{
}

public class DEN_EngravedDoor : AIGameEntity
{
}

public class DEN_Face : AIGameEntity
{
}

public class DEN_Hunter : AIGameEntity
{
}

public class DEN_SimpleChaseKiller : AIGameEntity
{
}

public class DEN_VentThing : AIGameEntity
{
}

public class DEN_Teeth : AIGameEntity
{
    public void Despawn()
    {
        Destroy(gameObject);
    }
}

// A phage: when it wakes it goes after the player.
public class DEN_Phage : MonoBehaviour
{
    public bool dead;
    public Transform target;

    void OnEnable()
    {
        ENT_Player player = ENT_Player.GetPlayer();
        target = player != null ? player.transform : null;
    }
}

// A turret takes the player as its target when it starts.
public class DEN_Turret : MonoBehaviour
{
    public Transform target;

    void Start()
    {
        ENT_Player player = ENT_Player.GetPlayer();
        target = player != null ? player.transform : null;
    }
}

// The rising mass: while active it climbs at riseSpeed.
public class DEN_DeathFloor : MonoBehaviour
{
    public float riseSpeed = 1f;
    [SerializeField] bool active;

    void Start()
    {
        active = true;
    }

    void Update()
    {
        if (active) transform.position += Vector3.up * (riseSpeed * Time.deltaTime);
    }
}

// Tags set on an object at run time.
public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();

    public void AddTag(string tag)
    {
        if (!tags.Contains(tag)) tags.Add(tag);
    }

    public bool HasTag(string tag)
    {
        return tags.Contains(tag);
    }
}

// A group of buffs with one strength multiplier, such as a perk's or a cold event's.
[Serializable]
public class BuffContainer
{
    [Serializable]
    public class Buff
    {
        public string id;
        public float amount;
        public float maxAmount;
    }

    public string id;
    public List<Buff> buffs = new List<Buff>();
    [SerializeField] float multiplier = 1f;

    public float GetMultiplier()
    {
        return multiplier;
    }

    public void SetMultiplier(float value)
    {
        multiplier = value;
    }
}

// The buff containers acting on the player, found by id.
[Serializable]
public class BuffManager
{
    public List<BuffContainer> containers = new List<BuffContainer>();

    public void AddBuff(BuffContainer container)
    {
        if (container != null && !containers.Contains(container)) containers.Add(container);
    }

    public BuffContainer GetBuffContainer(string id)
    {
        return containers.Find(c => c.id == id);
    }

    public bool HasBuffContainer(string id)
    {
        return GetBuffContainer(id) != null;
    }

    public void RemoveBuffContainer(string id)
    {
        containers.RemoveAll(c => c.id == id);
    }

    public void RemoveBuffContainer(BuffContainer container)
    {
        containers.Remove(container);
    }
}

public class ENT_Player : GameEntity
{
    // A set of footstep effects; its landing effect plays when the player lands.
    [Serializable]
    public class Footsteps
    {
        public ParticleSystem landingEffect;
    }

    // A snapshot of the player (bag, perks, buffs) that can be put back into a player.
    [Serializable]
    public class SaveData
    {
        public Item[] inventory;
        public List<Perk> perks;
        public List<BuffContainer> buffs;

        public void SaveDataIntoClass(ENT_Player player)
        {
            Inventory inv = Inventory.instance;
            inventory = inv != null ? inv.bagItems.ToArray() : new Item[0];
            perks = new List<Perk>(player.perks);
            buffs = new List<BuffContainer>();
            foreach (BuffContainer c in player.curBuffs.containers)
            {
                // Copies, so later changes to the live buffs leave the snapshot alone.
                BuffContainer copy = new BuffContainer { id = c.id, buffs = new List<BuffContainer.Buff>(c.buffs) };
                copy.SetMultiplier(c.GetMultiplier());
                buffs.Add(copy);
            }
        }

        // source names where the snapshot came from ("disk", ...); it does not change what is loaded.
        public void LoadDataIntoPlayer(ENT_Player player, bool loadInventory, bool loadPerks, bool loadBuffs, string source)
        {
            Inventory inv = Inventory.instance;
            if (loadInventory && inv != null && inventory != null)
            {
                inv.bagItems.Clear();
                inv.bagItems.AddRange(inventory);
            }
            if (loadPerks && perks != null) player.perks = new List<Perk>(perks);
            if (loadBuffs && buffs != null)
            {
                player.curBuffs.containers.Clear();
                foreach (BuffContainer c in buffs)
                {
                    player.curBuffs.AddBuff(c);
                }
            }
        }
    }

    public static ENT_Player playerObject;

    public float health = 100f;
    public float maxHealth = 100f;
    public Camera cam;
    public BuffManager curBuffs = new BuffManager();
    public List<Perk> perks = new List<Perk>();
    public Transform effectsRoot;
    public List<Footsteps> footsteps = new List<Footsteps>();
    // The player's own copies of effects, by effect name.
    Dictionary<string, ParticleSystem> playerEffects = new Dictionary<string, ParticleSystem>();
    // The effect the last landing played.
    public ParticleSystem lastLandingEffect;

    void Awake()
    {
        playerObject = this;
    }

    void OnDestroy()
    {
        if (playerObject == this) playerObject = null;
    }

    // The effects under effectsRoot become the player's own.
    protected override void Start()
    {
        base.Start();
        if (effectsRoot == null) return;
        foreach (ParticleSystem ps in effectsRoot.GetComponentsInChildren<ParticleSystem>(true))
        {
            playerEffects[ps.name] = ps;
        }
    }

    public static ENT_Player GetPlayer()
    {
        return playerObject;
    }

    // Plays the first footstep set's landing effect, the player's own copy when there is one.
    public void LandingAudio()
    {
        if (footsteps == null || footsteps.Count == 0 || footsteps[0] == null) return;
        ParticleSystem fx = footsteps[0].landingEffect;
        if (fx == null) return;
        lastLandingEffect = playerEffects.TryGetValue(fx.name, out ParticleSystem own) ? own : fx;
    }
}

// The player's bag and hands.
public class Inventory : MonoBehaviour
{
    [Serializable]
    public class ItemHand
    {
        public Item currentItem;
    }

    public static Inventory instance;

    public List<Item> bagItems = new List<Item>();
    public List<ItemHand> itemHands = new List<ItemHand> { new ItemHand(), new ItemHand() };
    public int pouches;

    void Awake()
    {
        instance = this;
    }

    // A granted item is made from its prefab and picked up at once.
    public Item_Object AddItem(Item_Object prefab)
    {
        Item_Object item = Instantiate(prefab, transform);
        item.Pickup();
        return item;
    }
}

// An item's own data, which goes with it into the bag.
[Serializable]
public class Item
{
    public string prefabName;
    public Sprite normalSprite;
    public bool inBag;
    // Free-form strings the item carries along.
    public List<string> data = new List<string>();
    public List<string> tags = new List<string>();

    public bool InBag()
    {
        return inBag;
    }

    public bool HasTag(string tag)
    {
        return tags != null && tags.Contains(tag);
    }
}

// An item lying in the world.
public class Item_Object : GameEntity
{
    public Item itemData;
    [SerializeField] bool hasPickedUp;

    protected override void Start()
    {
        base.Start();
    }

    // The item goes into the bag and leaves the world.
    public void Pickup()
    {
        hasPickedUp = true;
        if (itemData != null)
        {
            itemData.inBag = true;
            Inventory inv = Inventory.instance;
            if (inv != null && !inv.bagItems.Contains(itemData)) inv.bagItems.Add(itemData);
        }
        gameObject.SetActive(false);
    }
}

// A flashlight item; its lamp starts switched off.
public class Item_Object_Flashlight : Item_Object
{
    public bool on;

    protected override void Start()
    {
        base.Start();
        on = false;
    }
}

// The scanner as held in the hand; Initialize readies it when it is drawn.
public class HandItem_HandScanner : MonoBehaviour
{
    public bool initialized;

    public void Initialize()
    {
        initialized = true;
    }
}
