// Stand-in for the Unity player's runtime services: Time, Application, Screen, PlayerPrefs (kept in a
// plain text file whose path the host sets), Resources, coroutine handles and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }

        public static float time { get; internal set; }

        public static float unscaledTime { get; internal set; }

        public static int frameCount { get; internal set; }

        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        public static bool isPlaying
        {
            // Always true in this stub; in Unity it is false in the editor outside Play mode.
            get { return true; }
        }

        public static void Quit()
        {
            PlayerHost.QuitRequested = true;
            PlayerHost.Print("quit");
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public struct Resolution
    {
        public int height { get; set; }
    }

    public static class Screen
    {
        public static int width { get; internal set; }

        public static int height { get; internal set; }

        public static Resolution currentResolution
        {
            // A fixed height of 1080 with no width; Unity reports the display's actual resolution
            // and refresh rate.
            get { return new Resolution { height = 1080 }; }
        }

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
            PlayerHost.Print("window " + width + "x" + height);
        }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        private static string s_path;

        internal static void Load(string path)
        {
            s_values.Clear();
            s_path = path;

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('\t');

                if (parts.Length != 3)
                {
                    continue;
                }

                switch (parts[0])
                {
                    case "int":
                        s_values[parts[1]] = int.Parse(parts[2], CultureInfo.InvariantCulture);
                        break;
                    case "float":
                        s_values[parts[1]] = float.Parse(parts[2], CultureInfo.InvariantCulture);
                        break;
                    default:
                        s_values[parts[1]] = Uri.UnescapeDataString(parts[2]);
                        break;
                }
            }
        }

        public static int GetInt(string key, int defaultValue)
        {
            return s_values.TryGetValue(key, out object value) && value is int stored ? stored : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            return s_values.TryGetValue(key, out object value) && value is float stored ? stored : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            return s_values.TryGetValue(key, out object value) && value is string stored ? stored : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            s_values[key] = value;
        }

        public static void SetFloat(string key, float value)
        {
            s_values[key] = value;
        }

        public static void SetString(string key, string value)
        {
            s_values[key] = value ?? string.Empty;
        }

        public static void DeleteKey(string key)
        {
            s_values.Remove(key);
        }

        public static void Save()
        {
            if (string.IsNullOrEmpty(s_path))
            {
                return;
            }

            var lines = new List<string>();

            foreach (KeyValuePair<string, object> pair in s_values)
            {
                string type = pair.Value is int ? "int" : pair.Value is float ? "float" : "string";
                string text = pair.Value is string stored
                    ? Uri.EscapeDataString(stored)
                    : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                lines.Add(type + "\t" + pair.Key + "\t" + text);
            }

            File.WriteAllLines(s_path, lines);
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Searches only the host's game objects and their components, with inactive ones included;
        /// Unity also returns loaded assets and hidden objects that are not in any scene.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.FindObjectsByType<T>(FindObjectsInactive.Include);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        public WaitForSecondsRealtime(float time)
        {
            Seconds = time;
        }

        internal float Seconds { get; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private readonly MonoBehaviour _owner;
        private object _waitFor;
        private float _waitUntil;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
            StartFrame = Time.frameCount;
        }

        internal int StartFrame { get; }

        internal bool IsDone { get; set; }

        internal void Tick()
        {
            if (IsDone || IsWaiting())
            {
                return;
            }

            Step();
        }

        private bool IsWaiting()
        {
            switch (_waitFor)
            {
                case WaitForSeconds _:
                    return Time.time < _waitUntil;
                case WaitForSecondsRealtime _:
                    return Time.unscaledTime < _waitUntil;
                case Coroutine inner:
                    return !inner.IsDone;
                default:
                    return false;
            }
        }

        internal void Step()
        {
            _waitFor = null;

            while (!IsDone && _stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool moved;

                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    PlayerHost.ReportException(exception);
                    moved = false;
                    _stack.Clear();
                }

                if (!moved)
                {
                    if (_stack.Count > 0)
                    {
                        _stack.Pop();
                    }

                    continue;
                }

                object current = top.Current;

                if (current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }

                _waitFor = current;

                if (current is WaitForSeconds seconds)
                {
                    _waitUntil = Time.time + seconds.Seconds;
                }
                else if (current is WaitForSecondsRealtime realtime)
                {
                    _waitUntil = Time.unscaledTime + realtime.Seconds;
                }

                return;
            }

            IsDone = true;
            _owner.Coroutines.Remove(this);
        }
    }
}
