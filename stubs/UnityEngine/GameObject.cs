// Stand-in for UnityEngine.GameObject, Component, Behaviour and MonoBehaviour with coroutines.
// Messages (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy) are sent by
// EngineHost the way Unity sends them; objects loaded as assets get none.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each object's components in one list with the Transform first, and answers component
    /// lookups by walking that list and the transform tree while skipping destroyed components.
    /// Activation and enabling compare which behaviours were live before and after a change and ask
    /// EngineHost to send the matching disable or enable. Coroutines run as a stack of nested
    /// enumerators that resume by Time.time.
    /// </summary>
    public class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        internal bool isAsset;
        bool activeSelfValue = true;
        Transform transformValue;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            isAsset = EngineHost.LoadingAssets;
            transformValue = new Transform();
            transformValue.Attach(this);
            ComponentList.Add(transformValue);
            EngineHost.Register(this);
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        /// <summary>
        /// Any string is accepted here, whereas Unity throws when the tag has not been defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// No range check here, whereas Unity keeps layers in 0..31 and logs an error for a value
        /// outside that range.
        /// </summary>
        public int layer { get; set; }

        public Transform transform
        {
            get { return transformValue; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return activeSelfValue; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transformValue; t != null; t = t.parent)
                {
                    if (!t.gameObject.activeSelfValue)
                    {
                        return false;
                    }
                }
                // A destroyed object reads as inactive here, whereas in Unity reading a property
                // of a destroyed game object throws MissingReferenceException.
                return !destroyed;
            }
        }

        /// <summary>
        /// Activation wakes the behaviours that were never awake and enables the others; deactivation
        /// disables them and stops their coroutines.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
            {
                return;
            }
            List<Behaviour> before = EngineHost.ActiveBehavioursUnder(this);
            activeSelfValue = value;
            List<Behaviour> after = EngineHost.ActiveBehavioursUnder(this);
            foreach (Behaviour behaviour in before)
            {
                if (!after.Contains(behaviour))
                {
                    EngineHost.SendDisable(behaviour);
                }
            }
            foreach (Behaviour behaviour in after)
            {
                if (!before.Contains(behaviour))
                {
                    EngineHost.SendEnable(behaviour);
                }
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            AttachComponent(component);
            if (component is Behaviour behaviour && activeInHierarchy)
            {
                EngineHost.SendEnable(behaviour);
            }
            return component;
        }

        internal void AttachComponent(Component component)
        {
            component.Attach(this);
            ComponentList.Add(component);
            if (component is ParticleSystem)
            {
                // Unity adds the renderer with the particle system.
                if (GetComponent<ParticleSystemRenderer>() == null)
                {
                    ParticleSystemRenderer renderer = new ParticleSystemRenderer();
                    renderer.Attach(this);
                    ComponentList.Add(renderer);
                }
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component component in ComponentList)
            {
                if (component is T match && !component.destroyed)
                {
                    return match;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in ComponentList)
            {
                if (type.IsInstanceOfType(component) && !component.destroyed)
                {
                    return component;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in ComponentList)
            {
                if (component is T match && !component.destroyed)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transformValue; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default(T);
        }

        /// <summary>
        /// Depth first, this object first, skipping inactive objects unless asked.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            CollectInChildren(transformValue, includeInactive, found);
            return found.ToArray();
        }

        static void CollectInChildren<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (node.destroyed || (!includeInactive && !node.gameObject.activeInHierarchy))
            {
                return;
            }
            found.AddRange(node.gameObject.GetComponents<T>());
            foreach (Transform child in node.ChildList)
            {
                CollectInChildren(child, includeInactive, found);
            }
        }

        internal override void OnDestroyedByEngine()
        {
            base.OnDestroyedByEngine();
            foreach (Component component in ComponentList)
            {
                component.OnDestroyedByEngine();
            }
        }
    }

    public class Component : Object
    {
        GameObject owner;

        internal void Attach(GameObject gameObject)
        {
            owner = gameObject;
        }

        public GameObject gameObject
        {
            get { return owner; }
        }

        public Transform transform
        {
            get { return owner != null ? owner.transform : null; }
        }

        public override string name
        {
            get { return owner != null ? owner.name : base.name; }
            set
            {
                if (owner != null)
                {
                    owner.name = value;
                }
            }
        }

        public string tag
        {
            get { return owner.tag; }
            set { owner.tag = value; }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return owner.GetComponent(type);
        }

        public T[] GetComponents<T>()
        {
            return owner.GetComponents<T>();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return owner.GetComponentInParent<T>(includeInactive);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return owner.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        internal bool awoken;
        internal bool started;
        internal bool enableSent;

        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value)
                {
                    return;
                }
                bool wasActive = isActiveAndEnabled;
                enabledValue = value;
                if (wasActive && !isActiveAndEnabled)
                {
                    EngineHost.SendDisable(this);
                }
                else if (!wasActive && isActiveAndEnabled)
                {
                    EngineHost.SendEnable(this);
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return enabledValue && !destroyed && gameObject != null && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>
        /// The routine runs at once up to its first yield, as in Unity.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in Coroutines)
            {
                coroutine.finished = true;
            }
            Coroutines.Clear();
        }
    }

    public class YieldInstruction
    {
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        float resumeAt;
        internal bool finished;

        internal Coroutine(IEnumerator routine)
        {
            routines.Push(routine);
        }

        internal bool Ready
        {
            get { return !finished && Time.time >= resumeAt; }
        }

        /// <summary>
        /// Runs to the next yield. WaitForSeconds waits on Time.time; a nested routine runs inside
        /// this one; anything else waits one frame.
        /// </summary>
        internal void Step()
        {
            while (routines.Count > 0)
            {
                IEnumerator current = routines.Peek();
                if (!current.MoveNext())
                {
                    routines.Pop();
                    continue;
                }
                object yielded = current.Current;
                if (yielded is WaitForSeconds wait)
                {
                    resumeAt = Time.time + wait.seconds;
                    return;
                }
                if (yielded is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }
                // A yielded Coroutine also ends up here and waits only one frame, whereas Unity
                // holds the caller until that coroutine has finished.
                resumeAt = Time.time + 1e-6f;
                return;
            }
            finished = true;
        }
    }
}
