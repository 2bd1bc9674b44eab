// Stand-in for the engine's rendering side (headless, no engine available): nothing is drawn.
// Cameras, canvases, mesh renderers (a unit cube for bounds), materials, textures, and
// Resources.Load for textures kept as PNG files in a Resources folder next to the program.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        internal static readonly List<Camera> s_All = new List<Camera>();

        /// <summary>The first enabled camera active in the running scene, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in s_All)
                {
                    if (camera.enabled && !camera.DestroyRequested && camera.Owner.IsLive)
                    {
                        return camera;
                    }
                }
                return null;
            }
        }
    }

    public class Canvas : Behaviour
    {
        [SerializeField] private Camera m_WorldCamera;

        public Camera worldCamera
        {
            get => m_WorldCamera;
            set => m_WorldCamera = value;
        }
    }

    public class Material : Object
    {
        public Color color { get; set; } = Color.white;
    }

    public class Texture : Object
    {
    }

    /// <summary>Shows a unit cube centred on its transform.</summary>
    public class MeshRenderer : Component
    {
        private Material m_Material;

        /// <summary>This renderer's own material, made on first use.</summary>
        public Material material
        {
            get => m_Material ??= new Material();
            set => m_Material = value;
        }

        /// <summary>The world axis-aligned box around the transformed unit cube.</summary>
        public Bounds bounds
        {
            get => Bounds.OfUnitCube(transform, out _, out _, out _);
        }
    }

    public static class Resources
    {
        /// <summary>
        /// For Texture: a new Texture named name when Resources/name.png exists next to the
        /// program; otherwise (and for other types) null.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T).IsAssignableFrom(typeof(Texture)))
            {
                string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".png");
                if (File.Exists(file))
                {
                    return (T)(Object)new Texture { name = path };
                }
            }
            return null;
        }
    }
}
