// Stand-in for UnityEngine (Unity 6): MeshFilter, the renderer components (materials, property blocks, world bounds from the mesh), LODGroup, curves and gradients as data.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderer keeps its materials, a whole-renderer property block and per-slot blocks in memory,
    /// copying on every set so callers never share its arrays. Reading material clones the first
    /// material once, and later reads return that clone until a shared assignment clears the flag.
    /// World bounds come from a mesh each subclass names: MeshRenderer reads it from its MeshFilter
    /// and SkinnedMeshRenderer uses its own sharedMesh. LODGroup, curves and gradients only hold
    /// the data they are given.
    /// </summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        // Arrays, blocks and the slot table are replaced, never changed in place, so a copied renderer shares none of its state.
        private Material[] m_Materials = new Material[0];
        private bool m_Instanced;
        private MaterialPropertyBlock m_Block = new MaterialPropertyBlock();
        private Dictionary<int, MaterialPropertyBlock> m_SlotBlocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set
            {
                m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
                m_Instanced = false;
            }
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                var materials = m_Materials.Length == 0 ? new Material[1] : (Material[])m_Materials.Clone();
                materials[0] = value;
                m_Materials = materials;
                m_Instanced = false;
            }
        }

        // Reading material gives this renderer its own copy of its first material, as in Unity.
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0 || m_Materials[0] == null)
                {
                    return null;
                }
                if (!m_Instanced)
                {
                    var materials = (Material[])m_Materials.Clone();
                    materials[0] = new Material(materials[0]) { name = materials[0].name + " (Instance)" };
                    m_Materials = materials;
                    m_Instanced = true;
                }
                return m_Materials[0];
            }
            set
            {
                sharedMaterial = value;
                m_Instanced = true;
            }
        }

        internal virtual Mesh BoundsMesh => null;

        // The world-space box around the mesh's local bounds, or a point at the transform without a mesh.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds local = mesh.bounds;
                Vector3 lo = local.min, hi = local.max;
                var world = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    world.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                }
                return world;
            }
        }

        public bool HasPropertyBlock()
        {
            if (!m_Block.isEmpty)
            {
                return true;
            }
            foreach (var b in m_SlotBlocks.Values)
            {
                if (!b.isEmpty)
                {
                    return true;
                }
            }
            return false;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            var block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
            m_Block = block;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
            m_SlotBlocks = new Dictionary<int, MaterialPropertyBlock>(m_SlotBlocks) { [materialIndex] = block };
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(m_Block);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.CopyFrom(m_SlotBlocks.TryGetValue(materialIndex, out var block) ? block : null);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null ? filter.sharedMesh : null;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// Boxed here from sharedMesh.bounds through the transform, whereas Unity builds these
        /// bounds from the renderer's localBounds around its root bone, which follow the skinned
        /// pose.
        /// </summary>
        internal override Mesh BoundsMesh => sharedMesh;
    }

    /// <summary>
    /// With no mesh, its bounds are a point at the transform, while Unity's bounds cover the
    /// emitted particles.
    /// </summary>
    public class ParticleSystemRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public bool emitting { get; set; } = true;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Gradient colorGradient { get; set; } = new Gradient();

        // No trail points are kept without a renderer, so there is nothing to clear.
        public void Clear()
        {
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] m_LODs = new LOD[0];

        public int lodCount => m_LODs.Length;

        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();

        public void SetLODs(LOD[] lods) => m_LODs = (LOD[])lods.Clone();
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }
}
