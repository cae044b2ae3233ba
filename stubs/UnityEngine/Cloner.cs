// Stand-in for Unity's Instantiate: copies a hierarchy with its components' fields. References
// into the copied hierarchy point into the copy; arrays and lists are copied; other references
// are shared. The copy is in the scene and gets its messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original is Component part ? part.gameObject : original as GameObject;
            if (source == null)
            {
                // A plain asset such as a ScriptableObject: a field copy.
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            bool wasLoading = EngineHost.LoadingAssets;
            EngineHost.LoadingAssets = false;
            GameObject root;
            try
            {
                root = CopyHierarchy(source, map);
            }
            finally
            {
                EngineHost.LoadingAssets = wasLoading;
            }
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
            root.name = source.name + "(Clone)";
            Transform rootTransform = root.transform;
            if (parent != null)
            {
                rootTransform.SetParent(parent, false);
            }
            if (position.HasValue)
            {
                rootTransform.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else if (parent == null)
            {
                rootTransform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            }
            rootTransform.localScale = source.transform.localScale;

            foreach (Behaviour behaviour in root.GetComponentsInChildren<Behaviour>(true))
            {
                if (behaviour.gameObject.activeInHierarchy)
                {
                    EngineHost.SendEnable(behaviour);
                }
            }
            return original is Component ? map[original] : root;
        }

        static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.tag = source.tag;
            copy.layer = source.layer;
            if (!source.activeSelf)
            {
                copy.SetActive(false);
            }
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.ComponentList)
            {
                if (component is Transform || component.destroyed || map.ContainsKey(component))
                {
                    continue;
                }
                Component added = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.AttachComponent(added);
                map[component] = added;
                if (component is ParticleSystem)
                {
                    // AttachComponent added the renderer; it stands for the source's own.
                    ParticleSystemRenderer sourceRenderer = source.GetComponent<ParticleSystemRenderer>();
                    if (sourceRenderer != null)
                    {
                        map[sourceRenderer] = copy.GetComponent<ParticleSystemRenderer>();
                    }
                }
            }
            foreach (Transform child in source.transform.ChildList)
            {
                GameObject childCopy = CopyHierarchy(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        /// <summary>
        /// Fields of the component's own classes are copied, and Behaviour's enabled; the engine's
        /// bookkeeping in Object, Component and MonoBehaviour is not.
        /// </summary>
        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            // Every instance field is copied here, private and unserialized ones included. Unity's
            // Instantiate copies only serialized fields and leaves the rest at their defaults.
            for (Type type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                if (type == typeof(Component) || type == typeof(MonoBehaviour))
                {
                    continue;
                }
                if (type == typeof(Behaviour))
                {
                    ((Behaviour)to).enabled = ((Behaviour)from).enabled;
                    continue;
                }
                foreach (FieldInfo field in type.GetFields(Fields))
                {
                    if (field.IsInitOnly)
                    {
                        // A readonly list keeps its own instance and takes the original's items.
                        CopyInto(field.GetValue(from), field.GetValue(to), map);
                        continue;
                    }
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
                }
            }
        }

        static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object unityObject)
            {
                Object mapped;
                return map.TryGetValue(unityObject, out mapped) ? mapped : value;
            }
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                }
                return copy;
            }
            if (value != null && IsList(value.GetType()))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                CopyInto(value, copy, map);
                return copy;
            }
            return value;
        }

        static void CopyInto(object from, object to, Dictionary<Object, Object> map)
        {
            if (from is IList source && to is IList target && !(to is Array))
            {
                target.Clear();
                foreach (object item in source)
                {
                    target.Add(CopyValue(item, map));
                }
            }
        }
    }
}
