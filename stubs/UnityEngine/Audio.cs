// Stand-in for the Unity engine's audio classes (UnityEngine), not Unity itself: no sound is made.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        AudioClip()
        {
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioBehaviour : Behaviour
    {
    }

    // Playing lasts the clip's length on the unscaled clock, or for ever when looping.
    public sealed class AudioSource : AudioBehaviour
    {
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }

        [System.NonSerialized] bool m_Playing;
        [System.NonSerialized] double m_Until;

        /// <summary>
        /// Pitch is ignored here, so a clip counts as playing for its plain length at any pitch,
        /// while in Unity pitch speeds up or slows down playback.
        /// </summary>
        public bool isPlaying => m_Playing && (loop || Time.s_Unscaled < m_Until);

        public void Play()
        {
            // An inactive or disabled source just stays silent here, without the warning Unity
            // logs when asked to play one.
            m_Playing = clip != null && isActiveAndEnabled;
            m_Until = Time.s_Unscaled + (clip != null ? clip.length : 0f);
        }

        public void Stop() => m_Playing = false;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null && isActiveAndEnabled)
            {
                double end = Time.s_Unscaled + clip.length;
                m_Until = m_Playing && m_Until > end ? m_Until : end;
                m_Playing = true;
            }
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            GameObject go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }

        internal override void OnTurnOn()
        {
            if (playOnAwake)
            {
                Play();
            }
        }

        internal override void OnTurnOff() => Stop();
    }
}
