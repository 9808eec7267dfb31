// Stand-in for the Unity engine's GameObject (UnityEngine), not Unity itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal bool m_DontDestroyOnLoad;
        [NonSerialized] string m_Tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            m_Name = name ?? "";
            Attach((Component)Activator.CreateInstance(typeof(Transform), true));
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            if (c is Transform t)
            {
                m_Transform = t;
                m_Components.Insert(0, t);
            }
            else
            {
                m_Components.Add(c);
            }
        }

        internal override Object NameOwner => this;

        public Transform transform
        {
            get
            {
                Check();
                return m_Transform;
            }
        }

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and reports an error otherwise.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted here, null becomes Untagged, and CompareTag just compares
        /// strings; Unity reports an error for a tag not defined in the project.
        /// </summary>
        public string tag
        {
            get => m_Tag;
            set => m_Tag = value ?? "Untagged";
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy => m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            Check();
            if (m_ActiveSelf != value)
            {
                m_ActiveSelf = value;
                RefreshTree();
            }
        }

        // Sends Awake/OnEnable/OnDisable to whatever behaviours changed state, parents first.
        internal void RefreshTree()
        {
            foreach (Component c in m_Components.ToArray())
            {
                (c as Behaviour)?.Refresh();
            }
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                child.m_GameObject.RefreshTree();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Check();
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (t != null && GetComponent(t) == null)
                    {
                        AddComponent(t);
                    }
                }
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                return ReplaceTransform(componentType);
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            (c as Behaviour)?.Refresh();
            return c;
        }

        // A RectTransform takes the place of the plain Transform, keeping its place in the tree.
        internal Transform ReplaceTransform(Type type)
        {
            Transform old = m_Transform;
            if (type.IsInstanceOfType(old))
            {
                return old;
            }
            Transform t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = this;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            t.m_Children.AddRange(old.m_Children);
            foreach (Transform child in t.m_Children)
            {
                child.m_Parent = t;
            }
            if (old.m_Parent != null)
            {
                old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = t;
            }
            m_Components[0] = t;
            m_Transform = t;
            old.Kill();
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T match && !c.m_Destroyed)
                {
                    return match;
                }
            }
            return default;
        }

        public Component GetComponent(Type type) =>
            m_Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_Destroyed);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).ToArray();

        // Depth first, this object first; inactive objects only when asked.
        IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            foreach (T c in GetComponents<T>())
            {
                yield return c;
            }
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                foreach (T c in child.m_GameObject.InChildren<T>(includeInactive))
                {
                    yield return c;
                }
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => InParents<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive) => InParents<T>(includeInactive).ToArray();

        IEnumerable<T> InParents<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (includeInactive || t.m_GameObject.activeInHierarchy)
                {
                    foreach (T c in t.m_GameObject.GetComponents<T>())
                    {
                        yield return c;
                    }
                }
            }
        }

        // The whole tree goes: OnDisable, then OnDestroy, children with it.
        internal override void DestroyNow()
        {
            List<GameObject> tree = new List<GameObject>();
            Collect(tree);
            foreach (GameObject go in tree)
            {
                foreach (Behaviour b in go.m_Components.OfType<Behaviour>().ToArray())
                {
                    b.Disable();
                }
            }
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    c.Finish();
                }
            }
            m_Transform.m_Parent?.m_Children.Remove(m_Transform);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_Components)
                {
                    c.Kill();
                }
                go.Kill();
            }
        }

        void Collect(List<GameObject> into)
        {
            into.Add(this);
            foreach (Transform child in m_Transform.m_Children)
            {
                child.m_GameObject.Collect(into);
            }
        }
    }
}
