// A stand-in for the Unity engine: rendering kept as data, with nothing drawn. Only the members
// that the plugin and the other stand-ins call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore, Vulkan, Direct3D11 }
    public enum CameraEvent { BeforeImageEffects }
    public enum BlendMode { Zero, One, SrcAlpha, OneMinusSrcAlpha }
    public enum CompareFunction { Never, Less, LessEqual, Always }
    public enum CullMode { Off, Front, Back }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }

    /// <summary>Keeps the draws it is given until Clear, so a highlight can be seen in it.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        public readonly List<(Renderer renderer, Material material, int submesh)> draws = new();
        public void Clear() => draws.Clear();
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) => draws.Add((renderer, material, submeshIndex));
        public void Dispose() => draws.Clear();
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, where graphicsDeviceType is read-only, the host can set it here, and it starts
    /// as Vulkan.
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>A real device unless the host sets Null, as a batch-mode run has.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        private Vector3[] directions = Array.Empty<Vector3>();
        private readonly List<int[]> submeshes = new() { Array.Empty<int>() };
        /// <summary>Nothing is drawn, so of each blend shape only its name is kept.</summary>
        private readonly List<string> shapes = new();

        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])directions.Clone(); set => directions = (Vector3[])value.Clone(); }
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        public Bounds bounds { get; set; }
        public int vertexCount => positions.Length;
        public int blendShapeCount => shapes.Count;

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(Array.Empty<int>());
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        /// <summary>
        /// Unity's SetTriangles recalculates bounds by default, but this stub only stores a copy of
        /// the list, so bounds stay as they were until RecalculateBounds is called.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => submeshes[submesh] = triangles.ToArray();
        public void SetVertices(List<Vector3> inVertices) => positions = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags) => positions = inVertices.Skip(start).Take(length).ToArray();
        public void SetNormals(Vector3[] inNormals, int start, int length, MeshUpdateFlags flags) => directions = inNormals.Skip(start).Take(length).ToArray();

        /// <summary>Each vertex gets the normalized sum of its triangles' area-weighted normals.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[positions.Length];
            foreach (var triangles in submeshes)
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    var face = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                    sums[a] += face; sums[b] += face; sums[c] += face;
                }
            directions = sums.Select(sum => sum.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = default; return; }
            var min = positions[0];
            var max = positions[0];
            foreach (var point in positions)
            {
                min = new Vector3(Mathf.Min(min.x, point.x), Mathf.Min(min.y, point.y), Mathf.Min(min.z, point.z));
                max = new Vector3(Mathf.Max(max.x, point.x), Mathf.Max(max.y, point.y), Mathf.Max(max.z, point.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Nothing here reads tangents, so there are none to compute.</summary>
        public void RecalculateTangents() { }

        /// <summary>Only a hint to the engine's upload of vertex data.</summary>
        public void MarkDynamic() { }

        /// <summary>
        /// The frame weight and the normal and tangent offsets are ignored, and each call adds a
        /// new name. Unity adds a call with an existing name as another frame of that shape, so
        /// blendShapeCount here counts frames, not shapes.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices.Length != positions.Length) throw new ArgumentException("A blend shape needs one offset for each vertex.");
            shapes.Add(shapeName);
        }

    }

    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> blendShapeWeights = new();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public Bounds localBounds { get; set; }
        public void SetBlendShapeWeight(int index, float value) => blendShapeWeights[index] = value;
        public float GetBlendShapeWeight(int index) => blendShapeWeights.TryGetValue(index, out var weight) ? weight : 0f;
    }

    public sealed class Shader : Object
    {
        /// <summary>The built-in shader and the game's creature shader, with their properties.</summary>
        private static readonly Shader[] Known =
        {
            new("Custom/Creature", "_MainTex", "_Color", "_Glossiness", "_EmissionColor", "_UseWind"),
            new("Hidden/Internal-Colored", "_Color", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_Cull"),
        };

        internal readonly string[] properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        /// <summary>No shader runs without a graphics device.</summary>
        public bool isSupported => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        /// <summary>
        /// Only the two names in Known are found, and any other name gives null. Unity also finds
        /// every other shader included in the build.
        /// </summary>
        public static Shader Find(string name) => Known.FirstOrDefault(shader => shader.name == name);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new();
        public Shader shader { get; set; }
        public Material(Shader shader) => this.shader = shader;
        public bool HasProperty(string name) => shader && shader.properties.Contains(name);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var value) ? value as Texture : null;
        public Color GetColor(string name) => values.TryGetValue(name, out var value) && value is Color color ? color : default;
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };

        /// <summary>
        /// The format and mipChain arguments are ignored and no pixels are kept, so only the size
        /// can be read back.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Takes PNG or JPEG bytes and the image's size from its header; anything else is refused
        /// and leaves the texture as it was.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            if (data.Length >= 24 && data.Take(8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            {
                width = BigEndian(data, 16, 4);
                height = BigEndian(data, 20, 4);
                return true;
            }
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return false;
            // Walks the JPEG markers to the frame header that holds the size.
            for (int at = 2; at + 9 < data.Length && data[at] == 0xFF;)
            {
                byte marker = data[at + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
                {
                    height = BigEndian(data, at + 5, 2);
                    width = BigEndian(data, at + 7, 2);
                    return true;
                }
                at += 2 + BigEndian(data, at + 2, 2);
            }
            return false;
        }

        private static int BigEndian(byte[] data, int at, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++) value = value << 8 | data[at + i];
            return value;
        }
    }

    public sealed class Sprite : Object { }

    public class Light : Behaviour { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class CapsuleCollider : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
    }

    public class Camera : Behaviour
    {
        private readonly List<(CameraEvent evt, CommandBuffer buffer)> buffers = new();

        /// <summary>The first enabled camera, on an active object, tagged MainCamera.</summary>
        public static Camera main => GameObject.Live
            .Where(gameObject => gameObject.tag == "MainCamera" && gameObject.activeInHierarchy)
            .Select(gameObject => gameObject.GetComponent<Camera>())
            .FirstOrDefault(camera => camera && camera.enabled);

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Remove((evt, buffer));
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.Where(entry => entry.evt == evt).Select(entry => entry.buffer).ToArray();
    }
}
