// Stand-in for Unity's renderers, materials, shaders, textures, cameras and Resources lookups.
// Nothing is drawn: a renderer keeps whether it is on and its material.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;

        // Used by the bundle loader and by Instantiate.
        Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// A loaded shader of that name (from a bundle or made by a host), or null: there is no
        /// built-in list.
        /// </summary>
        public static Shader Find(string name)
        {
            foreach (Object candidate in EngineHost.AllObjects())
            {
                if (candidate is Shader shader && shader.name == name)
                {
                    return shader;
                }
            }
            return null;
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "WhiteTexture" };
    }

    public class Camera : Behaviour
    {
    }

    public static class Resources
    {
        /// <summary>
        /// Every live object of the type: scene objects, inactive ones and assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object candidate in EngineHost.AllObjects())
            {
                if (candidate is T match)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }
    }
}
