// Stand-in for the Unity engine's object model (UnityEngine.Object and friends), not Unity itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;

        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;

        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
            : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }

    public class Object
    {
        // The engine's table of live objects, in creation order.
        internal static readonly List<Object> s_Live = new List<Object>();
        static int s_NextId;

        [NonSerialized] internal int m_Id;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal string m_Name = "";
        [NonSerialized] HideFlags m_HideFlags;

        public Object()
        {
            Register();
        }

        internal void Register()
        {
            // IDs here count up from 1 for every object, in creation order, so they are always
            // positive; Unity gives objects made at runtime negative instance IDs, so the sign and
            // order here do not match the engine's.
            m_Id = ++s_NextId;
            s_Live.Add(this);
        }

        // Components share their GameObject's name.
        internal virtual Object NameOwner => this;

        public string name
        {
            get
            {
                Check();
                return NameOwner.m_Name;
            }
            set
            {
                Check();
                NameOwner.m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags
        {
            get => m_HideFlags;
            set => m_HideFlags = value;
        }

        public int GetInstanceID() => m_Id;

        internal void Check()
        {
            if (m_Destroyed)
            {
                throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.");
            }
        }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null), yNull = ReferenceEquals(y, null);
            if (xNull && yNull)
            {
                return true;
            }
            if (xNull)
            {
                return !Alive(y);
            }
            if (yNull)
            {
                return !Alive(x);
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => Alive(exists);

        public override bool Equals(object other) => (other == null || other is Object) && this == (other as Object);
        public override int GetHashCode() => m_Id;
        public override string ToString() => m_Destroyed ? "null" : $"{NameOwner.m_Name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        // Destruction waits for the end of the frame, or for t seconds of game time.
        public static void Destroy(Object obj, float t)
        {
            if (Alive(obj))
            {
                HostLoop.s_PendingDestroy.Add(new KeyValuePair<Object, double>(obj, Time.s_Time + t));
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj))
            {
                return;
            }
            if (obj is Transform t)
            {
                Debug.LogError($"Can't destroy Transform component of '{t.gameObject.name}'. Destroy the GameObject instead.");
                return;
            }
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            Kill();
        }

        internal void Kill()
        {
            m_Destroyed = true;
            s_Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null)
            {
                return;
            }
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_DontDestroyOnLoad = true;
        }

        // Live objects of T; scene objects only while their GameObject is active, unless asked.
        internal static List<T> Find<T>(bool includeInactive, bool sort)
        {
            List<T> found = new List<T>();
            foreach (Object o in s_Live.ToArray())
            {
                if (o is T match && !o.m_Destroyed)
                {
                    GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
                    if (includeInactive || go == null || go.activeInHierarchy)
                    {
                        found.Add(match);
                    }
                }
            }
            if (sort)
            {
                found = found.OrderBy(f => (f as Object).m_Id).ToList();
            }
            return found;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false, false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find<T>(includeInactive, false).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Find<T>(false, false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Find<T>(includeInactive, false).FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Find<T>(findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            Find<T>(findObjectsInactive == FindObjectsInactive.Include, true).FirstOrDefault();

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, default);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, position, rotation);
    }

    public class ScriptableObject : Object
    {
        [NonSerialized] bool m_Enabled;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Wake();
            return so;
        }

        // Created or copied assets get Awake, then OnEnable.
        internal void Wake()
        {
            Messages.Send(this, Messages.Awake);
            if (!m_Destroyed)
            {
                m_Enabled = true;
                Messages.Send(this, Messages.OnEnable);
            }
        }

        internal override void DestroyNow()
        {
            if (m_Enabled)
            {
                m_Enabled = false;
                Messages.Send(this, Messages.OnDisable);
            }
            Messages.Send(this, Messages.OnDestroy);
            Kill();
        }
    }

    public static class Resources
    {
        // Every live object of T: active or not, assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>(true, false).ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type) =>
            Object.Find<Object>(true, false).Where(type.IsInstanceOfType).ToArray();
    }
}
