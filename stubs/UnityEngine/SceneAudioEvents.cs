// Stand-in for UnityEngine.SceneManagement, UnityEngine.Events and the audio pieces (AudioClip,
// AudioSource, AudioMixerGroup). There is no sound device: a source that plays tells the host.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public bool IsValid()
        {
            return name != null;
        }

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();

            foreach (GameObject gameObject in PlayerHost.GameObjects)
            {
                if (gameObject && gameObject.transform.parent == null)
                {
                    roots.Add(gameObject);
                }
            }

            return roots.ToArray();
        }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene()
        {
            return new Scene(PlayerHost.SceneName);
        }

        internal static void RaiseSceneLoaded()
        {
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }

        internal static void ClearHandlers()
        {
            sceneLoaded = null;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            _listeners.Add(call);
        }

        public void RemoveListener(UnityAction call)
        {
            _listeners.Remove(call);
        }

        /// <summary>
        /// Only listeners added through AddListener are called; Unity's UnityEvent also calls
        /// persistent listeners set up in the Inspector.
        /// </summary>
        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray())
            {
                listener();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            _listeners.Add(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            _listeners.Remove(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in _listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _startTime;
        private bool _playing;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float time
        {
            get
            {
                float elapsed = Time.unscaledTime - _startTime;

                return loop && clip != null && clip.length > 0f ? elapsed % clip.length : elapsed;
            }
        }

        public bool isPlaying
        {
            get { return _playing && clip != null && (loop || Time.unscaledTime - _startTime < clip.length); }
        }

        public void Play()
        {
            if (clip == null)
            {
                return;
            }

            _startTime = Time.unscaledTime;
            _playing = true;
            PlayerHost.Print("sound " + clip.name + " volume " + volume.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }

        public void Stop()
        {
            _playing = false;
        }
    }
}
