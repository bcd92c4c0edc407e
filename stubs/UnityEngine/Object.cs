// Stand-in for UnityEngine.Object, Component, Behaviour and MonoBehaviour: registration, Unity-null,
// Destroy, the Find* family and the engine messages the scripts implement.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        private string _name;

        internal bool IsDestroyed { get; set; }

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null) && !exists.IsDestroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !x;
            bool yNull = !y;

            if (xNull || yNull)
            {
                return xNull && yNull;
            }

            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return other is Object otherObject ? this == otherObject : other == null && !this;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Returns the bare name; Unity's Object.ToString appends the type in parentheses after the
        /// name.
        /// </summary>
        public override string ToString()
        {
            return _name;
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj)
            {
                PlayerHost.ScheduleDestroy(obj, t);
            }
        }

        /// <summary>
        /// The body is empty, so the call has no effect in this stub; Unity keeps the target alive
        /// when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            T[] found = FindObjectsByType<T>(findObjectsInactive);

            return found.Length > 0 ? found[0] : null;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return FindAnyObjectByType<T>(findObjectsInactive);
        }

        /// <summary>
        /// The sortMode argument is ignored and results come back in host list order; Unity sorts
        /// them by instance ID when InstanceID is requested.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(findObjectsInactive);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var found = new List<T>();

            foreach (GameObject gameObject in PlayerHost.GameObjects)
            {
                if (!gameObject || (findObjectsInactive == FindObjectsInactive.Exclude && !gameObject.activeInHierarchy))
                {
                    continue;
                }

                if (gameObject is T matchingObject)
                {
                    found.Add(matchingObject);
                }

                foreach (Component component in gameObject.Components)
                {
                    if (component is T match && component)
                    {
                        found.Add(match);
                    }
                }
            }

            return found.ToArray();
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        internal void Attach(GameObject owner)
        {
            _gameObject = owner;
        }

        public GameObject gameObject
        {
            get { return _gameObject; }
        }

        public Transform transform
        {
            get { return _gameObject != null ? _gameObject.transform : null; }
        }

        public override string name
        {
            get { return _gameObject != null ? _gameObject.name : base.name; }
            set
            {
                if (_gameObject != null)
                {
                    _gameObject.name = value;
                }
            }
        }

        public T GetComponent<T>()
        {
            return _gameObject.GetComponent<T>();
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();

            return component != null && !(component is Object unityObject && !unityObject);
        }

        public T[] GetComponents<T>()
        {
            return _gameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return _gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return _gameObject.GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return _gameObject.GetComponentInParent<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                PlayerHost.RefreshEnabledState(this);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return _enabled && gameObject != null && gameObject.activeInHierarchy; }
        }

        internal bool IsAwake { get; set; }

        internal bool IsEnabledCalled { get; set; }

        internal bool IsStarted { get; set; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Coroutines.Add(coroutine);
            coroutine.Step();

            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.IsDone = true;
                Coroutines.Remove(routine);
            }
        }

        /// <summary>
        /// Internal here, so scripts cannot call it; in Unity, StopAllCoroutines is a public method
        /// of MonoBehaviour.
        /// </summary>
        internal void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in Coroutines)
            {
                coroutine.IsDone = true;
            }

            Coroutines.Clear();
        }

        internal void Send(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);

            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                PlayerHost.ReportException(exception.InnerException);
            }
        }

        internal bool HasMessage(string message)
        {
            return FindMessage(GetType(), message) != null;
        }

        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; current != null && method == null && current != typeof(MonoBehaviour); current = current.BaseType)
                {
                    method = current.GetMethod(
                        message,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null,
                        Type.EmptyTypes,
                        null);
                }

                s_messages[(type, message)] = method;
            }

            return method;
        }
    }
}
