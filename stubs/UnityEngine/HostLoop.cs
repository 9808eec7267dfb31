// Stand-in for the Unity engine's player loop (UnityEngine), not Unity itself: the host drives frames from here.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class HostLoop
    {
        internal static readonly List<KeyValuePair<Object, double>> s_PendingDestroy = new List<KeyValuePair<Object, double>>();
        internal static bool s_InFrame;

        // One frame: Start, Update, coroutines, LateUpdate, destruction, end of frame.
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.unscaledDeltaTime = deltaTime;
            Time.s_Time += Time.deltaTime;
            Time.s_Unscaled += deltaTime;
            Time.frameCount++;
            s_InFrame = true;
            try
            {
                foreach (MonoBehaviour b in MonoBehaviour.s_All.ToArray())
                {
                    if (b.m_Running && !b.m_Started && !b.m_Destroyed)
                    {
                        b.m_Started = true;
                        Messages.Send(b, Messages.Start);
                    }
                }
                // Unity's player loop also runs FixedUpdate and physics before Update and renders
                // after LateUpdate; a frame here has none of these.
                Run(Messages.Update);
                Coroutine.RunAll(false);
                Run(Messages.LateUpdate);
                DestroyDue();
                Coroutine.RunAll(true);
                DestroyDue();
            }
            finally
            {
                s_InFrame = false;
                Input.EndFrame();
            }
        }

        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
            {
                Frame(deltaTime);
            }
        }

        // Like loading a new scene: every GameObject not kept by DontDestroyOnLoad (or HideFlags.DontSave) goes at once.
        public static void UnloadScene()
        {
            foreach (GameObject go in Object.s_Live.OfType<GameObject>().ToArray())
            {
                GameObject root = go.m_Transform.root.m_GameObject;
                if (!go.m_Destroyed && root == go && !go.m_DontDestroyOnLoad && (go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                {
                    Object.DestroyImmediate(go);
                }
            }
        }

        static void Run(int message)
        {
            foreach (MonoBehaviour b in MonoBehaviour.s_All.ToArray())
            {
                if (b.m_Running && b.m_Started && !b.m_Destroyed)
                {
                    Messages.Send(b, message);
                }
            }
        }

        static void DestroyDue()
        {
            foreach (KeyValuePair<Object, double> p in s_PendingDestroy.ToArray())
            {
                if (p.Value <= Time.s_Time)
                {
                    s_PendingDestroy.Remove(p);
                    Object.DestroyImmediate(p.Key);
                }
            }
        }
    }
}
