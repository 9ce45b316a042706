// Stand-in for UnityEngine (Unity 6): Shader, Material and MaterialPropertyBlock, holding property values in dictionaries; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Loaded = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        private readonly List<(string name, ShaderPropertyType type)> m_Properties;

        static Shader() => LoadBuiltIns();

        // The engine's built-in shaders, always present in a player (Engine.Reset makes them anew).
        internal static void LoadBuiltIns()
        {
            new Shader("Standard", 2000,
                ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
                ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range),
                ("_BumpMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color));
            new Shader("Sprites/Default", 3000,
                ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
                ("_RendererColor", ShaderPropertyType.Color), ("_Flip", ShaderPropertyType.Vector),
                ("PixelSnap", ShaderPropertyType.Float), ("_AlphaTex", ShaderPropertyType.Texture),
                ("_EnableExternalAlpha", ShaderPropertyType.Float));
            new Shader("UI/Default", 3000,
                ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
                ("_StencilComp", ShaderPropertyType.Float), ("_Stencil", ShaderPropertyType.Float),
                ("_StencilOp", ShaderPropertyType.Float), ("_StencilWriteMask", ShaderPropertyType.Float),
                ("_StencilReadMask", ShaderPropertyType.Float), ("_ColorMask", ShaderPropertyType.Float),
                ("_UseUIAlphaClip", ShaderPropertyType.Float));
        }

        // Stand-in only (Unity loads shaders from its assets): makes a shader with these properties and registers it for Find.
        public Shader(string name, int renderQueue, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            this.renderQueue = renderQueue;
            m_Properties = new List<(string, ShaderPropertyType)>(properties);
            s_Loaded[name] = this;
        }

        public int renderQueue { get; }

        public static Shader Find(string name)
        {
            return s_Loaded.TryGetValue(name, out var shader) && shader != null ? shader : null;
        }

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id))
            {
                id = s_Ids.Count;
                s_Ids[name] = id;
            }
            return id;
        }

        public int GetPropertyCount() => m_Properties.Count;

        public string GetPropertyName(int propertyIndex) => m_Properties[propertyIndex].name;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_Properties[propertyIndex].type;

        internal bool Declares(string property)
        {
            foreach (var p in m_Properties)
            {
                if (p.name == property)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private int m_RenderQueue = -1;
        private readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private readonly Dictionary<string, int> m_Ints = new Dictionary<string, int>();
        private readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> m_TextureScales = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> m_TextureOffsets = new Dictionary<string, Vector2>();
        private readonly List<string> m_Keywords = new List<string>();

        public Material(Shader shader)
        {
            if (shader == null)
            {
                throw new ArgumentNullException(nameof(shader));
            }
            m_Shader = shader;
            name = "";
            // Each property starts at a fixed value for its type (colours white, numbers 0, no
            // texture) rather than the shader's declared default; in Unity the Standard shader
            // starts _Glossiness at 0.5 and _EmissionColor black.
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string p = shader.GetPropertyName(i);
                switch (shader.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color: m_Colors[p] = Color.white; break;
                    case ShaderPropertyType.Vector: m_Vectors[p] = new Vector4(0f, 0f, 0f, 0f); break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range: m_Floats[p] = 0f; break;
                    case ShaderPropertyType.Int: m_Ints[p] = 0; break;
                    case ShaderPropertyType.Texture:
                        m_Textures[p] = null;
                        m_TextureScales[p] = Vector2.one;
                        m_TextureOffsets[p] = Vector2.zero;
                        break;
                }
            }
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            m_RenderQueue = source.m_RenderQueue;
            foreach (var kv in source.m_Colors) m_Colors[kv.Key] = kv.Value;
            foreach (var kv in source.m_Floats) m_Floats[kv.Key] = kv.Value;
            foreach (var kv in source.m_Ints) m_Ints[kv.Key] = kv.Value;
            foreach (var kv in source.m_Vectors) m_Vectors[kv.Key] = kv.Value;
            foreach (var kv in source.m_Textures) m_Textures[kv.Key] = kv.Value;
            foreach (var kv in source.m_TextureScales) m_TextureScales[kv.Key] = kv.Value;
            foreach (var kv in source.m_TextureOffsets) m_TextureOffsets[kv.Key] = kv.Value;
            m_Keywords.AddRange(source.m_Keywords);
        }

        public Shader shader
        {
            get => m_Shader;
            set => m_Shader = value;
        }

        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000);
            set => m_RenderQueue = value;
        }

        // The main colour and texture: URP's _BaseColor/_BaseMap where the shader has them, else _Color/_MainTex.
        private string MainColorName => !HasProperty("_Color") && HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        private string MainTextureName => !HasProperty("_MainTex") && HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";

        public Color color
        {
            get => GetColor(MainColorName);
            set => SetColor(MainColorName, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTextureName);
            set => SetTexture(MainTextureName, value);
        }

        public string[] shaderKeywords
        {
            get => m_Keywords.ToArray();
            set
            {
                m_Keywords.Clear();
                foreach (var k in value)
                {
                    EnableKeyword(k);
                }
            }
        }

        public void EnableKeyword(string keyword)
        {
            if (!m_Keywords.Contains(keyword))
            {
                m_Keywords.Add(keyword);
            }
        }

        public void DisableKeyword(string keyword)
        {
            m_Keywords.Remove(keyword);
        }

        public bool HasProperty(string name)
        {
            // Any name set through a setter counts too, even one the shader does not declare;
            // Unity's HasProperty looks at the material's shader alone.
            return (m_Shader != null && m_Shader.Declares(name))
                || m_Colors.ContainsKey(name) || m_Floats.ContainsKey(name) || m_Ints.ContainsKey(name)
                || m_Vectors.ContainsKey(name) || m_Textures.ContainsKey(name);
        }

        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out var v) ? v : new Color(0f, 0f, 0f, 0f);

        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out var v) ? v : 0f;

        // SetInt is the old float-backed setter; SetInteger sets a true integer property.
        public void SetInt(string name, int value) => m_Floats[name] = value;
        public void SetInteger(string name, int value) => m_Ints[name] = value;
        public int GetInteger(string name) => m_Ints.TryGetValue(name, out var v) ? v : 0;

        public void SetVector(string name, Vector4 value) => m_Vectors[name] = value;
        public Vector4 GetVector(string name) => m_Vectors.TryGetValue(name, out var v) ? v : new Vector4(0f, 0f, 0f, 0f);

        public void SetTexture(string name, Texture value)
        {
            m_Textures[name] = value;
            if (!m_TextureScales.ContainsKey(name))
            {
                m_TextureScales[name] = Vector2.one;
                m_TextureOffsets[name] = Vector2.zero;
            }
        }

        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out var v) ? v : null;

        public void SetTextureScale(string name, Vector2 value) => m_TextureScales[name] = value;
        public Vector2 GetTextureScale(string name) => m_TextureScales.TryGetValue(name, out var v) ? v : Vector2.one;

        public void SetTextureOffset(string name, Vector2 value) => m_TextureOffsets[name] = value;
        public Vector2 GetTextureOffset(string name) => m_TextureOffsets.TryGetValue(name, out var v) ? v : Vector2.zero;
    }

    // Per-renderer overrides of material properties, by property id.
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public bool isEmpty => m_Values.Count == 0;

        public void Clear() => m_Values.Clear();

        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Values.Clear();
            if (other != null)
            {
                foreach (var kv in other.m_Values)
                {
                    m_Values[kv.Key] = kv.Value;
                }
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5,
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8,
    }
}
