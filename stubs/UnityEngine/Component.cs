// Stand-in for the Unity engine's Component, Behaviour and MonoBehaviour (UnityEngine), not Unity itself.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        internal override Object NameOwner => (Object)m_GameObject ?? this;

        public GameObject gameObject
        {
            get
            {
                Check();
                return m_GameObject;
            }
        }

        public Transform transform => gameObject.m_Transform;

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            (this as Behaviour)?.Disable();
            Finish();
            m_GameObject?.m_Components.Remove(this);
            Kill();
        }

        // The last word before the object goes.
        internal virtual void Finish()
        {
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_Running;

        /// <summary>
        /// Unlike Unity, which throws MissingReferenceException when enabled is read or set on a
        /// destroyed behaviour, this stub reads and writes the flag on a destroyed behaviour with
        /// no check and no exception.
        /// </summary>
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled != value)
                {
                    m_Enabled = value;
                    Refresh();
                }
            }
        }

        public bool isActiveAndEnabled => m_Running;

        // Awake once the object is first active (enabled or not), then OnEnable/OnDisable as the state changes.
        internal void Refresh()
        {
            if (m_Destroyed || m_GameObject == null)
            {
                return;
            }
            if (!m_Awoken && m_GameObject.activeInHierarchy)
            {
                m_Awoken = true;
                OnAwake();
            }
            bool on = m_Awoken && !m_Destroyed && m_Enabled && m_GameObject.activeInHierarchy;
            if (on && !m_Running)
            {
                m_Running = true;
                OnTurnOn();
            }
            else if (!on)
            {
                Disable();
            }
        }

        internal void Disable()
        {
            if (m_Running)
            {
                m_Running = false;
                OnTurnOff();
            }
        }

        internal virtual void OnAwake()
        {
        }

        internal virtual void OnTurnOn()
        {
        }

        internal virtual void OnTurnOff()
        {
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Every live script, in creation order: the frame loop walks these.
        internal static readonly List<MonoBehaviour> s_All = new List<MonoBehaviour>();
        [NonSerialized] internal bool m_Started;

        public MonoBehaviour()
        {
            s_All.Add(this);
        }

        internal override void OnAwake() => Messages.Send(this, Messages.Awake);
        internal override void OnTurnOn() => Messages.Send(this, Messages.OnEnable);

        internal override void OnTurnOff()
        {
            Messages.Send(this, Messages.OnDisable);
            // An inactive object runs no coroutines; a merely disabled script keeps them.
            if (m_GameObject == null || !m_GameObject.activeInHierarchy || m_Destroyed)
            {
                StopAllCoroutines();
            }
        }

        internal override void Finish()
        {
            StopAllCoroutines();
            if (m_Awoken)
            {
                Messages.Send(this, Messages.OnDestroy);
            }
            s_All.Remove(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (m_Destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{m_GameObject?.m_Name}' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in Coroutine.s_Running.ToArray())
            {
                if (c.m_Owner == this && c.m_Routine == routine)
                {
                    c.Stop();
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Coroutine.s_Running.ToArray())
            {
                if (c.m_Owner == this)
                {
                    c.Stop();
                }
            }
        }
    }
}
