// Stand-in for UnityEngine.GameObject: components, activation with OnEnable/OnDisable cascading, lookups.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private bool _activeSelf = true;

        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform);
            transform = (Transform)CreateComponent(transformType);
            PlayerHost.Register(this);

            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; private set; }

        /// <summary>
        /// Accepts any int in this stub; Unity rejects layers outside 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = transform.parent;

                return _activeSelf && (parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        public Scene scene
        {
            // Gives the active scene for any object that is not destroyed, whereas Unity gives the
            // scene the object belongs to, which need not be the active one.
            get { return IsDestroyed ? default(Scene) : SceneManager.GetActiveScene(); }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            PlayerHost.RefreshActiveState(this, wasActive);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform))
                {
                    Transform old = transform;
                    var rectTransform = (RectTransform)CreateComponent(type);
                    rectTransform.CopyFrom(old);
                    Components.Remove(old);
                    Components.Remove(rectTransform);
                    Components.Insert(0, rectTransform);
                    transform = rectTransform;
                }

                return transform;
            }

            Component component = CreateComponent(type);
            PlayerHost.OnComponentAdded(component);

            return component;
        }

        private Component CreateComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            Components.Add(component);

            return component;
        }

        internal void RemoveComponent(Component component)
        {
            Components.Remove(component);
        }

        public T GetComponent<T>()
        {
            foreach (Component component in Components)
            {
                if (component is T match && component)
                {
                    return match;
                }
            }

            return default(T);
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            CollectComponents(found);

            return found.ToArray();
        }

        private void CollectComponents<T>(List<T> found)
        {
            foreach (Component component in Components)
            {
                if (component is T match && component)
                {
                    found.Add(match);
                }
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);

            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);

            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            CollectComponents(found);

            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.CollectInChildren(found, includeInactive);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (!includeInactive && !current.gameObject.activeInHierarchy)
                {
                    continue;
                }

                T found = current.gameObject.GetComponent<T>();

                if (found != null)
                {
                    return found;
                }
            }

            return default(T);
        }
    }
}
