// A stand-in for the game's utility components, objective and scrawl texts, announcer and menu, not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

// The sounds a button makes.
public class UT_ButtonAudio : MonoBehaviour
{
    public AudioClip hoverSound;
    public AudioClip clickSound;
}

// Hurts the player who touches it.
public class UT_DamageTrigger : MonoBehaviour
{
    public float damage = 10f;

    void OnTriggerEnter(Collider other)
    {
        ENT_Player player = other.GetComponentInParent<ENT_Player>();
        if (enabled && player != null) player.health -= damage;
    }
}

// Keeps its object only in hardmode, or, with disable set, only outside it.
public class UT_HardModeEnable : MonoBehaviour
{
    public bool disable;

    void Start()
    {
        CheckStatus();
    }

    public void CheckStatus()
    {
        bool want = CL_GameManager.IsHardmode() != disable;
        if (gameObject.activeSelf != want) gameObject.SetActive(want);
    }
}

// Moves its object at a steady velocity.
public class UT_Move : MonoBehaviour
{
    public Vector3 velocity;

    void Update()
    {
        transform.position += velocity * Time.deltaTime;
    }
}

// Moves its object along a loop of points, its sound running while it moves.
public class UT_PathMover : MonoBehaviour
{
    public Transform[] path;
    public float speed = 1f;
    public AudioSource aud;
    bool moving = true;
    int next;

    void Update()
    {
        if (!moving || path == null || path.Length == 0 || path[next] == null) return;
        Vector3 to = path[next].position - transform.position;
        float step = speed * Time.deltaTime;
        if (to.sqrMagnitude <= step * step)
        {
            transform.position = path[next].position;
            next = (next + 1) % path.Length;
            return;
        }
        to.Normalize();
        transform.position += to * step;
    }

    public void StopMove()
    {
        moving = false;
        if (aud != null) aud.Stop();
    }
}

// On start, switches on a random number (minActive to maxActive) of its children and off the rest.
public class UT_RandomChildActivator : MonoBehaviour
{
    public int minActive = 1;
    public int maxActive = 1;

    void Start()
    {
        List<Transform> pool = new List<Transform>();
        foreach (Transform child in transform)
        {
            child.gameObject.SetActive(false);
            pool.Add(child);
        }
        int count = Mathf.Min(UnityEngine.Random.Range(minActive, maxActive + 1), pool.Count);
        for (int i = 0; i < count; i++)
        {
            int pick = UnityEngine.Random.Range(0, pool.Count);
            pool[pick].gameObject.SetActive(true);
            pool.RemoveAt(pick);
        }
    }
}

// Shakes the view near it; nothing is drawn here, so only its strength is kept.
public class UT_ScreenShake : MonoBehaviour
{
    public float amount = 1f;
}

// Turns its object by degreesPerSecond while spinning.
public class UT_Spin : MonoBehaviour
{
    public bool spinning = true;
    public Vector3 degreesPerSecond;

    void Update()
    {
        if (!spinning) return;
        Vector3 d = degreesPerSecond * Time.deltaTime;
        transform.localRotation = transform.localRotation * Quaternion.Euler(d.x, d.y, d.z);
    }
}

// Scrawled messages on screen, by place ("bottom-header", ...); the last text of each is kept.
public class UT_TextScrawl : MonoBehaviour
{
    public static readonly Dictionary<string, string> shown = new Dictionary<string, string>();

    public static void ShowTextOnScrawl(string scrawl, string text)
    {
        shown[scrawl] = text;
    }
}

// Fires onEnter when something enters it; with runOnce set, only the first time.
public class UT_TriggerZone : MonoBehaviour
{
    public bool runOnce;
    public UnityEvent onEnter = new UnityEvent();
    bool hasRun;

    public void OnTriggerEnter(Collider other)
    {
        if (runOnce && hasRun) return;
        hasRun = true;
        onEnter.Invoke();
    }
}

// The objective panel: lines by id, and a title.
public class UI_ObjectiveViewer : MonoBehaviour
{
    [Serializable]
    public class Objective
    {
        public string title;
        public string text;
    }

    public static readonly Dictionary<string, Objective> objectives = new Dictionary<string, Objective>();
    public static string title;

    // punch asks for the line to be flashed; nothing is drawn here.
    public static void CreateOrUpdateObjective(string id, string title, string text, bool punch)
    {
        objectives[id] = new Objective { title = title, text = text };
    }

    public static void RemoveObjective(string id)
    {
        objectives.Remove(id);
    }

    public static void SetTitle(string text)
    {
        title = text;
    }
}

// Counts progress on a level's objectives and writes them to the objective panel.
public class CH_ChallengeCounter : MonoBehaviour
{
    [Serializable]
    public class ObjectiveCounter
    {
        public string objectiveTitle;
        public string objectiveDesc;
        public string progressHeaderDesc;
        public string finishedHeaderDesc;
        public int count;
        public int goal = 1;
        [SerializeField] bool hasCompleted;

        public void Add(int amount)
        {
            count += amount;
            if (count >= goal) hasCompleted = true;
        }

        public string GetDescString(string s)
        {
            return s + " (" + count + "/" + goal + ")";
        }

        internal void Show()
        {
            string header = hasCompleted ? finishedHeaderDesc : progressHeaderDesc;
            if (!string.IsNullOrEmpty(header)) UI_ObjectiveViewer.SetTitle(header);
            UI_ObjectiveViewer.CreateOrUpdateObjective(objectiveTitle, objectiveTitle, GetDescString(objectiveDesc), false);
        }
    }

    public List<ObjectiveCounter> objectives = new List<ObjectiveCounter>();

    void Start()
    {
        foreach (ObjectiveCounter oc in objectives)
        {
            if (oc != null) oc.Show();
        }
    }

    public void AddProgress(int objective, int amount)
    {
        objectives[objective].Add(amount);
        objectives[objective].Show();
    }
}

// The announcer. PlayAnnouncement waits out the cooldown since the last one; ForceAnnouncement does not.
public class AnnouncementSource : MonoBehaviour
{
    public string announcement;
    public float cooldown;
    // How many announcements were made, and the last one.
    public int played;
    public static string lastAnnouncement;
    float nextTime;

    public void PlayAnnouncement()
    {
        if (Time.time >= nextTime) Announce();
    }

    public void ForceAnnouncement()
    {
        Announce();
    }

    void Announce()
    {
        played++;
        lastAnnouncement = announcement;
        nextTime = Time.time + cooldown;
    }
}

// The title screen; its menu is shown when it starts.
public class MenuManager : MonoBehaviour
{
    public GameObject menu;

    void Start()
    {
        if (menu != null) menu.SetActive(true);
    }
}
