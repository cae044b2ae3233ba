// Stand-in for UnityEngine.Object, ScriptableObject and the engine attributes the code uses.
// Unity's null is kept: a destroyed object compares equal to null.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Gives every engine object a name, an id from a shared counter that also serves as its hash,
    /// and Unity's null semantics through IsNull and the operators. Instantiate hands off to
    /// Cloner, Destroy to EngineHost, and the find methods scan EngineHost's game objects.
    /// </summary>
    public class Object
    {
        static int nextInstanceId = 1;
        /// <summary>
        /// Ids here count up from 1 for every object, whereas Unity gives objects created at
        /// runtime negative ids.
        /// </summary>
        readonly int instanceId = nextInstanceId++;
        string objectName = "";
        internal bool destroyed;

        public Object()
        {
            if (!(this is GameObject) && !(this is Component))
            {
                EngineHost.RegisterAsset(this);
            }
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? ""; }
        }

        public int GetInstanceID()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        static bool IsNull(Object value)
        {
            return ReferenceEquals(value, null) || value.destroyed;
        }

        /// <summary>
        /// As in Unity, a destroyed object equals null, and two objects are otherwise compared by
        /// identity, destroyed or not.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return IsNull(a) && IsNull(b);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object value)
        {
            return !IsNull(value);
        }

        public override bool Equals(object other)
        {
            Object otherObject = other as Object;
            if (other != null && !(other is Object))
            {
                return false;
            }
            return this == otherObject;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, position, rotation);
        }

        /// <summary>
        /// The object goes at the end of the frame, or at the end of the first frame at least
        /// delay seconds later.
        /// </summary>
        public static void Destroy(Object target, float delay = 0f)
        {
            if (IsNull(target))
            {
                return;
            }
            EngineHost.ScheduleDestroy(target, Time.time + Math.Max(0f, delay));
        }

        /// <summary>
        /// Active objects in the scene only, as in Unity; assets are not searched.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            T[] found = FindObjectsOfType<T>();
            return found.Length > 0 ? found[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in EngineHost.AllGameObjects(false))
            {
                if (!gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (gameObject is T self)
                {
                    found.Add(self);
                }
                foreach (Component component in gameObject.ComponentList)
                {
                    if (component is T match && !(component is Behaviour behaviour && !behaviour.enabled))
                    {
                        found.Add(match);
                    }
                }
            }
            return found.ToArray();
        }

        internal virtual void OnDestroyedByEngine()
        {
            destroyed = true;
        }
    }

    public class ScriptableObject : Object
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; private set; }
    }
}
