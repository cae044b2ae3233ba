// Stand-in for Unity's player loop, Time and Debug. EngineHost is the host-facing part that no
// caller in src/ names: RunFrame runs one frame of a given length and ResetScene empties the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<Object> assets = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messageCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly Dictionary<Type, int> executionOrderCache = new Dictionary<Type, int>();
        /// <summary>
        /// FixedUpdate is not in this list and no physics step runs, so no behaviour ever gets
        /// FixedUpdate here; Unity calls it on each physics step.
        /// </summary>
        static readonly string[] MessageNames = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy" };

        /// <summary>
        /// While set, new GameObjects are assets (as loaded from a bundle): they get no messages and
        /// are not in the scene.
        /// </summary>
        internal static bool LoadingAssets;

        /// <summary>
        /// Advances Time.time by seconds, then runs Start, Update, coroutines, the animators, LateUpdate and OnGUI
        /// (a Repaint event), ends the destroys that are due and clears the frame's key presses.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            // With no time scale or cap here, deltaTime always equals unscaledDeltaTime and can be
            // any length. In Unity, deltaTime is scaled by Time.timeScale and capped by
            // Time.maximumDeltaTime.
            Time.deltaTime = seconds;
            Time.unscaledDeltaTime = seconds;
            Time.time += seconds;

            List<MonoBehaviour> started = new List<MonoBehaviour>();
            bool more = true;
            while (more)
            {
                more = false;
                foreach (MonoBehaviour behaviour in Ordered())
                {
                    if (!behaviour.started && behaviour.isActiveAndEnabled)
                    {
                        behaviour.started = true;
                        Send(behaviour, "Start");
                        more = true;
                    }
                }
            }
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.started && behaviour.isActiveAndEnabled)
                {
                    Send(behaviour, "Update");
                }
            }
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.destroyed || !behaviour.gameObject.activeInHierarchy)
                {
                    continue;
                }
                foreach (Coroutine coroutine in behaviour.Coroutines.ToArray())
                {
                    if (coroutine.Ready)
                    {
                        coroutine.Step();
                    }
                    if (coroutine.finished)
                    {
                        behaviour.Coroutines.Remove(coroutine);
                    }
                }
            }
            Animator.StepAll(seconds);
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.started && behaviour.isActiveAndEnabled)
                {
                    Send(behaviour, "LateUpdate");
                }
            }
            GUI.BeginFrame();
            // Only one Repaint pass runs here. Unity also calls OnGUI with a Layout event first
            // and once more per input event, so here OnGUI runs exactly once a frame.
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.started && behaviour.isActiveAndEnabled)
                {
                    Send(behaviour, "OnGUI");
                }
            }
            Event.current = null;
            foreach (KeyValuePair<Object, float> pending in pendingDestroys.ToArray())
            {
                if (pending.Value <= Time.time)
                {
                    pendingDestroys.Remove(pending);
                    if (pending.Key != null)
                    {
                        DestroyNow(pending.Key);
                    }
                }
            }
            UnityEngine.InputSystem.Keyboard.EndFrame();
        }

        /// <summary>
        /// Destroys every object, assets included, and sets the clock back to 0, for tests.
        /// </summary>
        public static void ResetScene()
        {
            foreach (GameObject gameObject in gameObjects.ToArray())
            {
                if (gameObject != null && gameObject.transform.parent == null)
                {
                    DestroyNow(gameObject);
                }
            }
            gameObjects.Clear();
            assets.Clear();
            pendingDestroys.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.unscaledDeltaTime = 0f;
            GUI.BeginFrame();
            UnityEngine.InputSystem.Keyboard.ResetKeys();
        }

        /// <summary>
        /// Objects that are neither GameObjects nor components: clips, materials, items.
        /// </summary>
        internal static void RegisterAsset(Object asset)
        {
            assets.Add(asset);
        }

        /// <summary>
        /// Every live object, assets and inactive ones included, as Resources.FindObjectsOfTypeAll
        /// sees them.
        /// </summary>
        internal static IEnumerable<Object> AllObjects()
        {
            foreach (GameObject gameObject in AllGameObjects(true))
            {
                yield return gameObject;
                foreach (Component component in gameObject.ComponentList.ToArray())
                {
                    yield return component;
                }
            }
            foreach (Object asset in assets.ToArray())
            {
                if (!asset.destroyed)
                {
                    yield return asset;
                }
            }
        }

        internal static void Register(GameObject gameObject)
        {
            gameObjects.Add(gameObject);
        }

        /// <summary>
        /// Every live GameObject, in creation order; assets only when asked.
        /// </summary>
        internal static IEnumerable<GameObject> AllGameObjects(bool includeAssets)
        {
            foreach (GameObject gameObject in gameObjects.ToArray())
            {
                if (!gameObject.destroyed && (includeAssets || !gameObject.isAsset))
                {
                    yield return gameObject;
                }
            }
        }

        /// <summary>
        /// Unity guarantees no order among scripts with equal execution order. Here it is always
        /// GameObject creation order, then component order.
        /// </summary>
        static List<MonoBehaviour> Ordered()
        {
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            foreach (GameObject gameObject in AllGameObjects(false))
            {
                foreach (Component component in gameObject.ComponentList.ToArray())
                {
                    if (component is MonoBehaviour behaviour && !behaviour.destroyed)
                    {
                        behaviours.Add(behaviour);
                    }
                }
            }
            // OrderBy is stable, so the same order keeps creation order.
            return behaviours.OrderBy(ExecutionOrder).ToList();
        }

        /// <summary>
        /// Read once per type, as the frame loop asks for it several times a frame.
        /// </summary>
        static int ExecutionOrder(MonoBehaviour behaviour)
        {
            Type type = behaviour.GetType();
            int order;
            if (!executionOrderCache.TryGetValue(type, out order))
            {
                DefaultExecutionOrder attribute = type.GetCustomAttribute<DefaultExecutionOrder>(true);
                order = attribute != null ? attribute.order : 0;
                executionOrderCache[type] = order;
            }
            return order;
        }

        internal static List<Behaviour> ActiveBehavioursUnder(GameObject root)
        {
            List<Behaviour> found = new List<Behaviour>();
            if (root.isAsset)
            {
                return found;
            }
            foreach (Behaviour behaviour in root.GetComponentsInChildren<Behaviour>(true))
            {
                if (behaviour.isActiveAndEnabled)
                {
                    found.Add(behaviour);
                }
            }
            return found;
        }

        /// <summary>
        /// Awake the first time, then OnEnable; assets get neither.
        /// </summary>
        internal static void SendEnable(Behaviour behaviour)
        {
            if (behaviour.gameObject.isAsset || behaviour.destroyed)
            {
                return;
            }
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.isActiveAndEnabled && !behaviour.enableSent)
            {
                behaviour.enableSent = true;
                Send(behaviour, "OnEnable");
                // As in Unity, an audio source with playOnAwake plays its clip each time it is enabled.
                if (behaviour is AudioSource source && source.playOnAwake)
                {
                    source.Play();
                }
            }
        }

        internal static void SendDisable(Behaviour behaviour)
        {
            if (!behaviour.enableSent)
            {
                return;
            }
            behaviour.enableSent = false;
            if (behaviour is MonoBehaviour mono && !behaviour.gameObject.activeInHierarchy)
            {
                mono.StopAllCoroutines();
            }
            Send(behaviour, "OnDisable");
        }

        internal static void ScheduleDestroy(Object target, float at)
        {
            pendingDestroys.Add(new KeyValuePair<Object, float>(target, at));
        }

        /// <summary>
        /// A GameObject goes with its children: OnDisable and OnDestroy for each behaviour that
        /// was awake, then it equals null. A component alone leaves its GameObject.
        /// </summary>
        internal static void DestroyNow(Object target)
        {
            if (target.destroyed)
            {
                return;
            }
            if (target is Transform transform)
            {
                target = transform.gameObject;
            }
            if (target is GameObject gameObject)
            {
                foreach (Behaviour behaviour in gameObject.GetComponentsInChildren<Behaviour>(true))
                {
                    SendDisable(behaviour);
                    if (behaviour.awoken)
                    {
                        Send(behaviour, "OnDestroy");
                    }
                }
                if (gameObject.transform.parent != null)
                {
                    gameObject.transform.parent.ChildList.Remove(gameObject.transform);
                }
                foreach (Transform node in gameObject.GetComponentsInChildren<Transform>(true))
                {
                    node.gameObject.OnDestroyedByEngine();
                    gameObjects.Remove(node.gameObject);
                }
                return;
            }
            if (target is Component component)
            {
                if (component is Behaviour behaviour)
                {
                    SendDisable(behaviour);
                    if (behaviour.awoken)
                    {
                        Send(behaviour, "OnDestroy");
                    }
                }
                component.gameObject.ComponentList.Remove(component);
            }
            target.OnDestroyedByEngine();
        }

        /// <summary>
        /// Calls the message the most derived class declares, whatever its access.
        /// </summary>
        internal static void Send(Behaviour behaviour, string message)
        {
            if (!(behaviour is MonoBehaviour))
            {
                return;
            }
            Dictionary<string, MethodInfo> methods;
            Type type = behaviour.GetType();
            if (!messageCache.TryGetValue(type, out methods))
            {
                methods = new Dictionary<string, MethodInfo>();
                foreach (string name in MessageNames)
                {
                    for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        MethodInfo method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (method != null)
                        {
                            methods[name] = method;
                            break;
                        }
                    }
                }
                messageCache[type] = methods;
            }
            MethodInfo found;
            if (!methods.TryGetValue(message, out found))
            {
                return;
            }
            try
            {
                object result = found.Invoke(behaviour, null);
                if (result is System.Collections.IEnumerator routine)
                {
                    ((MonoBehaviour)behaviour).StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException ex)
            {
                // Unity logs an exception in a message and goes on with the frame.
                Debug.LogError(ex.InnerException.ToString());
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    /// <summary>
    /// Messages go only to the console, with a text prefix and no stack trace, unlike Unity's
    /// Debug, which writes to the player log with one.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning] " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[Error] " + message);
        }
    }
}
