// Stand-in for the Unity engine's renderers, particles and lighting (UnityEngine), not Unity itself: settings are kept, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_Materials = new Material[0];
        // Property blocks belong to the running renderer only; slot -1 is the whole renderer's.
        [NonSerialized] readonly Dictionary<int, MaterialPropertyBlock> m_Blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }
                m_Materials[0] = value;
            }
        }

        // Handed over and taken as copies of the array.
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>
        /// This is a zero-size box at the transform's position; Unity gives the world-space box
        /// around what the renderer draws.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public bool HasPropertyBlock() => m_Blocks.Count > 0;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (m_Blocks.TryGetValue(materialIndex, out MaterialPropertyBlock block))
            {
                properties.CopyFrom(block);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                m_Blocks.Remove(materialIndex);
                return;
            }
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            m_Blocks[materialIndex] = copy;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class LineRenderer : Renderer
    {
        /// <summary>
        /// The start colour, end colour and gradient are stored apart here, so setting one leaves
        /// the others as they were; in Unity the start and end colours are the gradient's ends,
        /// read from it and written into it.
        /// </summary>
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public sealed class TrailRenderer : Renderer
    {
        /// <summary>
        /// As in LineRenderer here, these three are independent, unlike Unity, where startColor and
        /// endColor write into colorGradient.
        /// </summary>
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4,
    }

    public sealed class ParticleSystem : Component
    {
        MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        bool m_ColorOverLifetimeEnabled;
        MinMaxGradient m_ColorOverLifetime = new MinMaxGradient(new Gradient());

        // Modules are handles: setting through a copy writes into the system.
        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system) => m_System = system;

            public MinMaxGradient startColor
            {
                get => m_System.m_StartColor;
                set => m_System.m_StartColor = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_System;

            internal ColorOverLifetimeModule(ParticleSystem system) => m_System = system;

            public bool enabled
            {
                get => m_System.m_ColorOverLifetimeEnabled;
                set => m_System.m_ColorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => m_System.m_ColorOverLifetime;
                set => m_System.m_ColorOverLifetime = value;
            }
        }

        public struct MinMaxGradient
        {
            ParticleSystemGradientMode m_Mode;
            Gradient m_GradientMin;
            Gradient m_GradientMax;
            Color m_ColorMin;
            Color m_ColorMax;

            public MinMaxGradient(Color color) : this()
            {
                m_Mode = ParticleSystemGradientMode.Color;
                m_ColorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                m_Mode = ParticleSystemGradientMode.TwoColors;
                m_ColorMin = min;
                m_ColorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                m_Mode = ParticleSystemGradientMode.Gradient;
                m_GradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                m_Mode = ParticleSystemGradientMode.TwoGradients;
                m_GradientMin = min;
                m_GradientMax = max;
            }

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }
            public Gradient gradientMin { get => m_GradientMin; set => m_GradientMin = value; }
            public Gradient gradientMax { get => m_GradientMax; set => m_GradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3,
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightType type { get; set; } = LightType.Point;
    }

    public sealed class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
        public Texture2D shadowMask { get; set; }
    }

    public sealed class LightmapSettings : Object
    {
        static LightmapData[] s_Lightmaps = new LightmapData[0];

        LightmapSettings()
        {
        }

        // Read and written as copies: editing what the getter gave changes nothing until it is set back.
        public static LightmapData[] lightmaps
        {
            get => Copy(s_Lightmaps);
            set => s_Lightmaps = Copy(value ?? new LightmapData[0]);
        }

        static LightmapData[] Copy(LightmapData[] maps) => Array.ConvertAll(maps, m => m == null ? new LightmapData() :
            new LightmapData { lightmapColor = m.lightmapColor, lightmapDir = m.lightmapDir, shadowMask = m.shadowMask });
    }

    public sealed class RenderSettings : Object
    {
        RenderSettings()
        {
        }

        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.grey;
        public static float fogDensity { get; set; } = 0.01f;
        public static Color ambientLight { get; set; } = Color.black;
    }
}
