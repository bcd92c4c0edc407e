// Stand-in for the Unity player itself: starting a scene, the player loop (Start, Update, coroutines,
// LateUpdate in [DefaultExecutionOrder] order), delayed Destroy, input state and pointer events. These are
// the calls the host (example/ and tests/) makes; the game's scripts never call them.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PointerEventKind
    {
        Down,
        Drag,
        Up,
        Click,
        Enter,
        Exit
    }

    public static class PlayerHost
    {
        /// <summary>
        /// Every frame the host runs lasts exactly 1/60 s, whereas the Unity player's frame time
        /// varies with the machine and load.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;

        internal static readonly List<GameObject> GameObjects = new List<GameObject>();

        private static readonly List<KeyValuePair<Object, float>> s_pendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<Type, int> s_executionOrders = new Dictionary<Type, int>();
        private static readonly List<Exception> s_errors = new List<Exception>();
        private static bool s_loading;

        public static Action<string> Output { get; set; }

        public static bool QuitRequested { get; internal set; }

        public static IReadOnlyList<Exception> Errors
        {
            get { return s_errors; }
        }

        internal static string SceneName { get; private set; }

        public static void Start(string sceneName, Action buildScene, string prefsPath, int seed)
        {
            foreach (GameObject gameObject in GameObjects)
            {
                gameObject.IsDestroyed = true;
                gameObject.Components.ForEach(component => component.IsDestroyed = true);
            }

            GameObjects.Clear();
            s_pendingDestroys.Clear();
            s_errors.Clear();
            SceneManager.ClearHandlers();
            Time.timeScale = 1f;
            Time.time = 0f;
            Time.unscaledTime = 0f;
            Time.deltaTime = 0f;
            Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            // After each Start the screen reports 1920 by 1080 in a window, whatever the display,
            // where Unity reports the real window or screen size.
            Screen.width = 1920;
            Screen.height = 1080;
            Screen.fullScreenMode = FullScreenMode.Windowed;
            QuitRequested = false;
            SetMouse(Vector2.zero, false);
            Mouse.current.leftButton.PressedFrame = -1;
            Keyboard.current.f5Key.PressedFrame = -1;
            // Preferences are read from the file path the host passes, not from the platform store
            // that Unity's PlayerPrefs uses.
            PlayerPrefs.Load(prefsPath);
            // The random generator gets the host's seed on every Start, so runs repeat; Unity
            // seeds it differently on each launch.
            Random.Seed(seed);
            SceneName = sceneName;

            // Methods marked [RuntimeInitializeOnLoadMethod] are looked for only in assemblies
            // that reference this stub assembly, and they run again on every Start. Unity runs
            // them once per play session, and load types other than BeforeSceneLoad and
            // AfterSceneLoad, such as SubsystemRegistration, are never run here.
            List<MethodInfo> initializers = FindInitializers(buildScene.Method.Module.Assembly);
            RunInitializers(initializers, RuntimeInitializeLoadType.BeforeSceneLoad);

            s_loading = true;
            buildScene();
            s_loading = false;

            foreach (MonoBehaviour behaviour in SortedBehaviours())
            {
                if (behaviour && !behaviour.IsAwake && behaviour.gameObject.activeInHierarchy)
                {
                    Enable(behaviour);
                }
            }

            SceneManager.RaiseSceneLoaded();
            RunInitializers(initializers, RuntimeInitializeLoadType.AfterSceneLoad);
            ProcessDestroys();
        }

        public static void Run(float seconds)
        {
            for (float elapsed = 0f; elapsed + FrameSeconds * 0.5f < seconds && !QuitRequested; elapsed += FrameSeconds)
            {
                Frame(FrameSeconds);
            }
        }

        /// <summary>
        /// A frame here has no FixedUpdate, physics or rendering step, unlike Unity's player loop;
        /// only Start, Update, coroutines, LateUpdate and due destroys run.
        /// </summary>
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.time += Time.deltaTime;

            List<MonoBehaviour> behaviours = SortedBehaviours();

            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (IsRunning(behaviour) && !behaviour.IsStarted)
                {
                    behaviour.IsStarted = true;
                    behaviour.Send("Start");
                }
            }

            SendToRunning(behaviours, "Update");

            foreach (MonoBehaviour behaviour in behaviours)
            {
                foreach (Coroutine coroutine in behaviour.Coroutines.ToArray())
                {
                    if (behaviour && coroutine.StartFrame < Time.frameCount)
                    {
                        coroutine.Tick();
                    }
                }
            }

            SendToRunning(behaviours, "LateUpdate");
            ProcessDestroys();
        }

        public static void SetMouse(Vector2 screenPosition, bool leftPressed)
        {
            Mouse mouse = Mouse.current;

            if (leftPressed && !mouse.leftButton.isPressed)
            {
                mouse.leftButton.PressedFrame = Time.frameCount + 1;
            }

            mouse.leftButton.isPressed = leftPressed;
            mouse.position.Value = screenPosition;
        }

        /// <summary>
        /// Only F5 is modelled: any other key returns false and changes nothing, whereas the player
        /// takes input from every key.
        /// </summary>
        public static bool PressKey(string key)
        {
            if (key != "F5")
            {
                return false;
            }

            Keyboard.current.f5Key.PressedFrame = Time.frameCount + 1;

            return true;
        }

        /// <summary>
        /// The caller names the target object, so nothing is raycast as Unity's event system does.
        /// A Click is also sent directly, without Unity's need for a Down and an Up on the same
        /// object first.
        /// </summary>
        public static void SendPointer(GameObject target, PointerEventKind kind, Vector2 screenPosition)
        {
            var eventData = new PointerEventData { position = screenPosition };

            for (Transform current = target != null ? target.transform : null; current != null; current = current.parent)
            {
                bool handled = false;

                foreach (Component component in current.gameObject.Components.ToArray())
                {
                    if (component is MonoBehaviour behaviour && behaviour.isActiveAndEnabled && Dispatch(component, kind, eventData))
                    {
                        handled = true;
                    }
                }

                if (handled)
                {
                    return;
                }
            }
        }

        private static bool Dispatch(Component component, PointerEventKind kind, PointerEventData eventData)
        {
            try
            {
                switch (kind)
                {
                    case PointerEventKind.Down when component is IPointerDownHandler handler:
                        handler.OnPointerDown(eventData);
                        return true;
                    case PointerEventKind.Drag when component is IDragHandler handler:
                        handler.OnDrag(eventData);
                        return true;
                    case PointerEventKind.Up when component is IPointerUpHandler handler:
                        handler.OnPointerUp(eventData);
                        return true;
                    case PointerEventKind.Click when component is IPointerClickHandler handler:
                        handler.OnPointerClick(eventData);
                        return true;
                    case PointerEventKind.Enter when component is IPointerEnterHandler handler:
                        handler.OnPointerEnter(eventData);
                        return true;
                    case PointerEventKind.Exit when component is IPointerExitHandler handler:
                        handler.OnPointerExit(eventData);
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception exception)
            {
                ReportException(exception);

                return true;
            }
        }

        internal static void Print(string line)
        {
            Output?.Invoke(line);
        }

        internal static void ReportException(Exception exception)
        {
            s_errors.Add(exception);
            Console.Error.WriteLine(exception);
        }

        internal static void Register(GameObject gameObject)
        {
            GameObjects.Add(gameObject);
        }

        internal static void MoveToLast(GameObject gameObject)
        {
            if (GameObjects.Remove(gameObject))
            {
                GameObjects.Add(gameObject);
            }
        }

        internal static void OnComponentAdded(Component component)
        {
            if (!s_loading && component is MonoBehaviour behaviour && component.gameObject.activeInHierarchy)
            {
                Enable(behaviour);
            }
        }

        internal static void RefreshEnabledState(Behaviour behaviour)
        {
            if (s_loading || !(behaviour is MonoBehaviour monoBehaviour) || !monoBehaviour.IsAwake || !behaviour.gameObject.activeInHierarchy)
            {
                return;
            }

            if (behaviour.enabled)
            {
                Enable(monoBehaviour);
            }
            else
            {
                Disable(monoBehaviour);
            }
        }

        internal static void RefreshActiveState(GameObject gameObject, bool wasActive)
        {
            if (s_loading || gameObject.activeInHierarchy == wasActive)
            {
                return;
            }

            foreach (MonoBehaviour behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!behaviour.gameObject.activeInHierarchy)
                {
                    Disable(behaviour);
                }
                else
                {
                    Enable(behaviour);
                }
            }
        }

        private static void Enable(MonoBehaviour behaviour)
        {
            if (!behaviour.IsAwake)
            {
                behaviour.IsAwake = true;
                behaviour.Send("Awake");
            }

            if (behaviour && behaviour.enabled && !behaviour.IsEnabledCalled && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.IsEnabledCalled = true;
                behaviour.Send("OnEnable");
            }
        }

        private static void Disable(MonoBehaviour behaviour)
        {
            if (behaviour.IsEnabledCalled)
            {
                behaviour.IsEnabledCalled = false;
                behaviour.Send("OnDisable");
            }

            if (!behaviour.gameObject.activeInHierarchy)
            {
                behaviour.StopAllCoroutines();
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_pendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        private static void ProcessDestroys()
        {
            foreach (KeyValuePair<Object, float> pending in s_pendingDestroys.ToArray())
            {
                if (pending.Value <= Time.time)
                {
                    s_pendingDestroys.Remove(pending);
                    DestroyNow(pending.Key);
                }
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (!obj)
            {
                return;
            }

            if (obj is GameObject gameObject)
            {
                while (gameObject.transform.childCount > 0)
                {
                    Transform child = gameObject.transform.GetChild(gameObject.transform.childCount - 1);
                    DestroyNow(child.gameObject);
                    child.Detach();
                }

                foreach (Component component in gameObject.Components.ToArray())
                {
                    DestroyComponent(component);
                }

                gameObject.transform.Detach();
                GameObjects.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                DestroyComponent(component);
                component.gameObject.RemoveComponent(component);
            }

            obj.IsDestroyed = true;
        }

        private static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                Disable(behaviour);
                behaviour.StopAllCoroutines();

                if (behaviour.IsAwake)
                {
                    behaviour.Send("OnDestroy");
                }
            }

            component.IsDestroyed = true;
        }

        private static bool IsRunning(MonoBehaviour behaviour)
        {
            return behaviour && behaviour.IsEnabledCalled && behaviour.isActiveAndEnabled;
        }

        private static void SendToRunning(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (IsRunning(behaviour) && behaviour.IsStarted)
                {
                    behaviour.Send(message);
                }
            }
        }

        private static List<MonoBehaviour> SortedBehaviours()
        {
            var behaviours = new List<MonoBehaviour>();

            foreach (GameObject gameObject in GameObjects.ToArray())
            {
                foreach (Component component in gameObject.Components)
                {
                    if (component is MonoBehaviour behaviour)
                    {
                        behaviours.Add(behaviour);
                    }
                }
            }

            return OrderByExecution(behaviours);
        }

        private static List<MonoBehaviour> OrderByExecution(List<MonoBehaviour> behaviours)
        {
            var indexed = new List<KeyValuePair<int, MonoBehaviour>>();

            for (int i = 0; i < behaviours.Count; i++)
            {
                indexed.Add(new KeyValuePair<int, MonoBehaviour>(i, behaviours[i]));
            }

            indexed.Sort((a, b) =>
            {
                int byOrder = ExecutionOrder(a.Value.GetType()).CompareTo(ExecutionOrder(b.Value.GetType()));

                return byOrder != 0 ? byOrder : a.Key.CompareTo(b.Key);
            });

            return indexed.ConvertAll(pair => pair.Value);
        }

        /// <summary>
        /// The order comes only from [DefaultExecutionOrder], not from the project's Script
        /// Execution Order settings. Equal orders keep the order in which objects were registered
        /// and components were listed, which Unity does not promise.
        /// </summary>
        private static int ExecutionOrder(Type type)
        {
            if (!s_executionOrders.TryGetValue(type, out int order))
            {
                var attribute = type.GetCustomAttribute<DefaultExecutionOrder>();
                order = attribute != null ? attribute.order : 0;
                s_executionOrders[type] = order;
            }

            return order;
        }

        private static List<MethodInfo> FindInitializers(Assembly hostAssembly)
        {
            var assemblies = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());

            foreach (AssemblyName reference in hostAssembly.GetReferencedAssemblies())
            {
                assemblies.Add(Assembly.Load(reference));
            }

            var methods = new List<MethodInfo>();
            var seen = new HashSet<Assembly>();

            foreach (Assembly assembly in assemblies)
            {
                if (!seen.Add(assembly) || assembly.IsDynamic || !References(assembly, typeof(PlayerHost).Assembly))
                {
                    continue;
                }

                Type[] types;

                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = Array.FindAll(exception.Types, type => type != null);
                }

                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null)
                        {
                            methods.Add(method);
                        }
                    }
                }
            }

            return methods;
        }

        private static bool References(Assembly assembly, Assembly stubs)
        {
            foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
            {
                if (reference.Name == stubs.GetName().Name)
                {
                    return true;
                }
            }

            return false;
        }

        private static void RunInitializers(List<MethodInfo> methods, RuntimeInitializeLoadType loadType)
        {
            foreach (MethodInfo method in methods)
            {
                if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType != loadType)
                {
                    continue;
                }

                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException exception)
                {
                    ReportException(exception.InnerException);
                }
            }
        }
    }
}
