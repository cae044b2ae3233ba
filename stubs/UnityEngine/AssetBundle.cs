// Stand-in for Unity's AssetBundle. A bundle here is a small text file of blank placeholder
// assets: "asset Type Name" and "gameobject Name" start an asset, "component Type" adds a
// component to the gameobject above it, and "member = value" sets a field or property of what is
// above it (indentation gives the nesting; "@Name" refers to another asset of the file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>
        /// Null for a missing file, as Unity does.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            AssetBundle bundle = new AssetBundle();
            bundle.name = Path.GetFileName(path);
            bool wasLoading = EngineHost.LoadingAssets;
            EngineHost.LoadingAssets = true;
            try
            {
                bundle.Parse(File.ReadAllLines(path));
            }
            finally
            {
                EngineHost.LoadingAssets = wasLoading;
            }
            return bundle;
        }

        public T LoadAsset<T>(string assetName) where T : Object
        {
            Object asset;
            return assets.TryGetValue(assetName, out asset) ? asset as T : null;
        }

        void Parse(string[] lines)
        {
            // Each open line is kept with its indentation, so a deeper line applies to it.
            List<KeyValuePair<int, object>> open = new List<KeyValuePair<int, object>>();
            List<Action> references = new List<Action>();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                int indent = raw.Length - raw.TrimStart().Length;
                while (open.Count > 0 && open[open.Count - 1].Key >= indent)
                {
                    open.RemoveAt(open.Count - 1);
                }
                object above = open.Count > 0 ? open[open.Count - 1].Value : null;
                string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                object created = null;
                if (words[0] == "asset")
                {
                    Object asset = (Object)Activator.CreateInstance(FindType(words[1]), true);
                    asset.name = words[2];
                    assets[asset.name] = asset;
                    created = asset;
                }
                else if (words[0] == "gameobject")
                {
                    GameObject gameObject = new GameObject(words[1]);
                    if (above is GameObject parent)
                    {
                        gameObject.transform.SetParent(parent.transform, false);
                    }
                    else
                    {
                        assets[gameObject.name] = gameObject;
                    }
                    created = gameObject;
                }
                else if (words[0] == "component")
                {
                    GameObject owner = (GameObject)above;
                    Type type = FindType(words[1]);
                    // A particle system brings its renderer, which a later line may then set.
                    Component component = owner.GetComponent(type);
                    if (component == null || component.GetType() != type)
                    {
                        component = owner.AddComponent(type);
                    }
                    created = component;
                }
                else
                {
                    int equals = line.IndexOf('=');
                    string member = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    object target = above;
                    if (value.StartsWith("@"))
                    {
                        // References are set once every asset of the file exists.
                        references.Add(() => SetMember(target, member, assets[value.Substring(1)]));
                    }
                    else
                    {
                        SetMember(target, member, value);
                    }
                }
                if (created != null)
                {
                    open.Add(new KeyValuePair<int, object>(indent, created));
                }
            }
            foreach (Action reference in references)
            {
                reference();
            }
        }

        static Type FindType(string typeName)
        {
            // Every type a bundle holds is one of the host's, so the stand-ins' assembly is searched.
            foreach (Type type in typeof(Object).Assembly.GetTypes())
            {
                if (type.Name == typeName && typeof(Object).IsAssignableFrom(type))
                {
                    return type;
                }
            }
            throw new InvalidDataException("Unknown type in asset bundle: " + typeName);
        }

        /// <summary>
        /// A GameObject's own settings are its tag, layer and active; anything else is a field or a
        /// property of any access, converted from the text.
        /// </summary>
        static void SetMember(object target, string member, object value)
        {
            if (target is GameObject gameObject && member == "active")
            {
                gameObject.SetActive(bool.Parse((string)value));
                return;
            }
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(member, Members | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    field.SetValue(target, Convert(value, field.FieldType));
                    return;
                }
                PropertyInfo property = type.GetProperty(member, Members | BindingFlags.DeclaredOnly);
                if (property != null && property.GetSetMethod(true) != null)
                {
                    property.GetSetMethod(true).Invoke(target, new[] { Convert(value, property.PropertyType) });
                    return;
                }
            }
            throw new InvalidDataException("Unknown member in asset bundle: " + target.GetType().Name + "." + member);
        }

        static object Convert(object value, Type type)
        {
            string text = value as string;
            if (text == null)
            {
                return value;
            }
            if (type == typeof(string[]))
            {
                return text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
