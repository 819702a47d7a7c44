/*
 * Builds an animated, skinned fox from embedded resources and plays its clips. Create reads one
 * binary stream in a fixed order: a header, the bone hierarchy with rest poses, mesh vertices and
 * weights, triangle indices that a separate region stream sorts into nine submeshes, and then the
 * animation clips. Play, Sample and SampleReplica all go through Select, which switches clips and
 * snapshots the current pose, and then Apply, which interpolates keyframes and cross-fades from
 * that snapshot. Each mesh, material and texture made here is recorded, so Dispose destroys them
 * along with the root object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimFox;

internal sealed class FoxRig : IDisposable
{
    private const string ResourcePrefix = "ValheimFox.";
    /// <summary>
    /// Clips are looked up by name here and by Id in clipsById, and a clip's Id is always its index
    /// in that list.
    /// </summary>
    private readonly Dictionary<string, Clip> clips = new();
    private readonly List<Clip> clipsById = new();
    /// <summary>
    /// One entry per bone in file order, which is also the skinning order given to every renderer
    /// bound to this rig.
    /// </summary>
    private readonly Transform[] bones;
    private readonly Pose[] current;
    /// <summary>
    /// previous holds the pose captured when a clip was selected, and the cross-fade in Apply
    /// blends away from it.
    /// </summary>
    private readonly Pose[] previous;
    /// <summary>
    /// Unity objects created by this rig, destroyed in Dispose.
    /// </summary>
    private readonly List<Object> assets = new();
    private Matrix4x4[] bindPoses = null!;
    private FoxSeatDeformation seatedDeformation = null!;
    private Clip? selected;
    private float elapsed;
    private float blendElapsed;
    /// <summary>
    /// Incremented on every switch or restart, so a restart of the same clip still shows up as a
    /// new value in Playback.
    /// </summary>
    private int generation;
    private float phase;

    internal GameObject Root { get; }
    internal Transform MouthGrip { get; private set; } = null!;
    internal string Animation { get; private set; } = "";
    internal bool ClipFinished => selected is { Loop: false } && phase >= 1f;
    internal Shader ArmorShader { get; private set; } = null!;
    /// <summary>
    /// The null-forgiving access depends on a clip being selected, and Load always selects "idle"
    /// before Create returns.
    /// </summary>
    internal (int clip, int generation, float phase, bool loops) Playback => (selected!.Id, generation, phase, selected.Loop);

    /// <summary>
    /// Root starts inactive so bones and the renderer can be assembled before it shows, and its
    /// 1.28 scale is set before any bind pose is computed.
    /// </summary>
    private FoxRig(Transform parent, int layer, int boneCount)
    {
        bones = new Transform[boneCount];
        current = new Pose[boneCount];
        previous = new Pose[boneCount];
        Root = new GameObject("ValheimFoxVisual") { layer = layer };
        Root.SetActive(false);
        Root.transform.SetParent(parent, false);
        Root.transform.localScale = Vector3.one * 1.28f;
    }

    /// <summary>
    /// Header and bone count are checked before any object exists, and if Load throws, Dispose
    /// destroys whatever was half-built before the exception is rethrown.
    /// </summary>
    internal static FoxRig Create(Transform parent, int layer, Shader shader, float albedoMultiplier)
    {
        using BinaryReader reader = new(Open("fox.rig"));
        if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "AFXRIG01")
            throw new InvalidDataException("Unrecognized fox rig.");
        int boneCount = reader.ReadInt32();
        if (boneCount != 56)
            throw new InvalidDataException($"Expected 56 fox bones, found {boneCount}.");
        FoxRig rig = new(parent, layer, boneCount);
        try { rig.Load(reader, shader, albedoMultiplier); return rig; }
        catch { rig.Dispose(); throw; }
    }

    private void Load(BinaryReader reader, Shader shader, float albedoMultiplier)
    {
        bindPoses = new Matrix4x4[bones.Length];
        ArmorShader = shader;
        Transform? headBone = null, jawBone = null;
        for (int bone = 0; bone < bones.Length; bone++)
        {
            string name = ReadName(reader);
            int parent = reader.ReadInt32();
            // A parent must be -1, meaning Root, or an earlier index, so bones[parent] always
            // exists by the time a child is attached.
            if (parent < -1 || parent >= bone) throw new InvalidDataException($"Invalid parent for {name}.");
            GameObject animatedBone = new(name) { layer = Root.layer };
            bones[bone] = animatedBone.transform;
            bones[bone].SetParent(parent < 0 ? Root.transform : bones[parent], false);
            current[bone] = ReadPose(reader);
            current[bone].Apply(bones[bone]);
            // Inverse of the bone's world matrix times Root's world matrix, so it maps root-local
            // mesh vertices into bone space wherever Root sits, and SkinMatrix multiplies the live
            // bone matrix back on.
            bindPoses[bone] = bones[bone].worldToLocalMatrix * Root.transform.localToWorldMatrix;
            if (name == "Head") headBone = bones[bone];
            if (name == "Jaw") jawBone = bones[bone];
        }
        if (!headBone || !jawBone)
            throw new InvalidDataException("The fox rig is missing its head or jaw.");
        MouthGrip = new GameObject("ValheimFoxMouthGrip") { layer = Root.layer }.transform;
        MouthGrip.SetParent(headBone, false);
        // The offset is given in root-local axes, and TransformVector applies Root's rotation and
        // its 1.28 scale. Parenting to the head makes the grip follow head motion.
        MouthGrip.SetPositionAndRotation(
            jawBone!.position + Root.transform.TransformVector(new Vector3(0f, 0.018f, 0.11f)),
            Root.transform.rotation);

        // Each vertex record is position, normal, UV, four bone indices and then four weights.
        int vertexCount = reader.ReadInt32();
        Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
        Vector2[] uvs = new Vector2[vertexCount];
        BoneWeight[] weights = new BoneWeight[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            vertices[i] = ReadVector(reader);
            normals[i] = ReadVector(reader);
            uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            weights[i] = new BoneWeight
            {
                boneIndex0 = reader.ReadInt32(), boneIndex1 = reader.ReadInt32(),
                boneIndex2 = reader.ReadInt32(), boneIndex3 = reader.ReadInt32(),
                weight0 = reader.ReadSingle(), weight1 = reader.ReadSingle(),
                weight2 = reader.ReadSingle(), weight3 = reader.ReadSingle()
            };
        }
        // Despite its name, this count must equal three times the region count, so it counts
        // indices. Each region byte then sends the next three indices, one triangle, to a submesh.
        int triangleCount = reader.ReadInt32();
        using BinaryReader regions = new(Open("regions.bin"));
        int regionCount = regions.ReadInt32();
        if (regionCount * 3 != triangleCount)
            throw new InvalidDataException("Fox material regions do not match its mesh.");
        // Nine index lists, one per submesh, and each region byte indexes into them, so it must be
        // 0 to 8.
        List<int>[] parts = Enumerable.Range(0, 9).Select(_ => new List<int>()).ToArray();
        for (int region = 0; region < regionCount; region++)
        {
            List<int> part = parts[regions.ReadByte()];
            part.Add(reader.ReadInt32()); part.Add(reader.ReadInt32()); part.Add(reader.ReadInt32());
        }
        // MarkDynamic tells Unity the mesh data will change often. The same vertex and normal
        // arrays are handed to FoxSeatDeformation.
        Mesh mesh = Own(new Mesh { name = "Fox coat mesh" });
        mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs;
        mesh.boneWeights = weights; mesh.bindposes = bindPoses; mesh.subMeshCount = parts.Length;
        for (int part = 0; part < parts.Length; part++) mesh.SetTriangles(parts[part], part);
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        mesh.MarkDynamic();
        seatedDeformation = new FoxSeatDeformation(mesh, vertices, normals);

        SkinnedMeshRenderer visual = Root.AddComponent<SkinnedMeshRenderer>();
        visual.sharedMesh = mesh;
        visual.bones = bones;
        visual.rootBone = bones[0];
        visual.quality = SkinQuality.Bone4;
        // A fixed box, 2 by 2 by 3 and centred 0.3 up in root space, is used for culling instead
        // of bounds taken from the current pose.
        visual.localBounds = new Bounds(Vector3.up * 0.3f, new Vector3(2f, 2f, 3f));
        visual.sharedMaterials = MakeMaterials(shader, albedoMultiplier);

        int clipCount = reader.ReadInt32();
        for (int i = 0; i < clipCount; i++)
        {
            string name = ReadName(reader);
            float duration = reader.ReadSingle();
            bool loop = reader.ReadInt32() != 0;
            int frames = reader.ReadInt32();
            // Keyframes are frame-major: the pose of bone b at frame f is at index f *
            // bones.Length + b.
            Pose[] data = new Pose[frames * bones.Length];
            for (int j = 0; j < data.Length; j++) data[j] = ReadPose(reader);
            // Passing the count before the Add makes the Id equal the clip's index in clipsById.
            Clip clip = new(clipsById.Count, name, duration, loop, frames, data);
            // A clip's deformation track must cover exactly the mesh's vertices and the clip's
            // frames, or loading stops.
            if (clip.Deformation != null && (clip.Deformation.Vertices != vertexCount || clip.Deformation.Frames != frames))
                throw new InvalidDataException("Fox seating samples do not match " + name + ".");
            // Dictionary.Add throws on a duplicate clip name, which aborts the whole load.
            clips.Add(name, clip);
            clipsById.Add(clip);
        }
        // Because nothing was selected before, Select sets blendElapsed to the full 0.12 s, so
        // idle appears at once with no fade from the rest pose.
        Play("idle", 1f, 0f);
        Root.SetActive(true);
    }

    /// <summary>
    /// Returns -1 when no bone has that name.
    /// </summary>
    internal int FindBone(string name) => Array.FindIndex(bones, bone => bone.name == name);
    internal Matrix4x4 SkinMatrix(int bone) => bones[bone].localToWorldMatrix * bindPoses[bone];

    /// <summary>
    /// The armor mesh takes this rig's bind poses and bone array, so its bone weights must use the
    /// same bone order as fox.rig.
    /// </summary>
    internal void BindArmor(SkinnedMeshRenderer renderer, Mesh mesh)
    {
        mesh.bindposes = bindPoses;
        renderer.sharedMesh = mesh;
        renderer.bones = bones;
        renderer.rootBone = bones[0];
        renderer.quality = SkinQuality.Bone4;
        renderer.localBounds = new Bounds(Vector3.up * 0.3f, new Vector3(2f, 2f, 3f));
    }

    /// <summary>
    /// Each property is set only if the shader has it, so shaders that lack _Color, _Glossiness or
    /// _UseWind still load.
    /// </summary>
    private Material[] MakeMaterials(Shader shader, float albedoMultiplier)
    {
        if (!shader || !shader.isSupported) throw new InvalidOperationException("Valheim could not find a supported fox shader.");
        Material MaterialFor(string name, Texture texture, Color color)
        {
            Material material = Own(new Material(shader) { name = "Fox " + name });
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            else material.mainTexture = texture;
            // Only the RGB channels are scaled and alpha is kept. With a multiplier of 0.8, the
            // teeth red of 0.94 becomes 0.752.
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", new Color(color.r * albedoMultiplier, color.g * albedoMultiplier, color.b * albedoMultiplier, color.a));
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0f);
            if (material.HasProperty("_UseWind")) material.SetFloat("_UseWind", 0f);
            return material;
        }
        Material coat = MaterialFor("Coat", LoadTexture("coat.png"), Color.white);
        Material mouthAndEyes = MaterialFor("Mouth and eyes", LoadTexture("base.jpg"), Color.white);
        Material lips = MaterialFor("Outer lips", LoadTexture("lips.png"), Color.white);
        Material teeth = MaterialFor("Teeth", Texture2D.whiteTexture, new Color(0.94f, 0.91f, 0.83f));
        Material eyelidCreases = MaterialFor("Eyelid creases", Texture2D.whiteTexture, new Color(0.07f, 0.035f, 0.018f));
        // Array position is the submesh index: coat is reused at 0, 4, 6 and 8, and mouth and eyes
        // at 1 and 5.
        return new[] { coat, mouthAndEyes, teeth, eyelidCreases, coat, mouthAndEyes, coat, lips, coat };
    }

    private Texture2D LoadTexture(string name)
    {
        using Stream stream = Open(name);
        using MemoryStream bytes = new();
        stream.CopyTo(bytes);
        // The 2 by 2 size is replaced when LoadImage decodes the file. Its second argument, true,
        // makes the pixels non-readable after upload.
        Texture2D texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Fox " + name });
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 4;
        if (!texture.LoadImage(bytes.ToArray(), true)) throw new InvalidDataException("Could not decode " + name + ".");
        return texture;
    }

    /// <summary>
    /// On the call that switches clips, elapsed stays at the 0 that Select set, so the new clip
    /// starts from its first frame without this frame's delta.
    /// </summary>
    internal (float from, float to) Play(string name, float timeScale, float delta, bool restart = false)
    {
        bool changed = Select(name, restart);
        Clip clip = selected!;
        float raw = elapsed;
        if (!changed) elapsed += delta * timeScale;
        // Looping clips wrap the time and one-shots hold at the end. With a duration of 2, an
        // elapsed of 2.3 plays at 0.3 if looping and at 2 if not.
        float local = clip.Loop ? elapsed % clip.Duration : Mathf.Min(elapsed, clip.Duration);
        Apply(local / clip.Duration, delta);
        // Returns the phase before and after this step. For a looping 2 s clip going from 1.9 to
        // 2.3 s, that is (0.95, 1.15), which lets a caller see that the step crossed the end of
        // the loop.
        return clip.Loop ? (raw / clip.Duration, elapsed / clip.Duration) : (Mathf.Min(raw / clip.Duration, 1f), local / clip.Duration);
    }

    /// <summary>
    /// The caller supplies the phase directly, clamped to 0 to 1, and the cross-fade is shorter, at
    /// 0.065 s.
    /// </summary>
    internal void Sample(string name, float phase, float delta, bool restart = false)
    {
        Select(name, restart);
        Apply(Mathf.Clamp01(phase), delta, 0.065f);
    }

    /// <summary>
    /// An out-of-range Id returns false and changes nothing. Looping phases wrap, so 1.25 plays as
    /// 0.25, while one-shots clamp.
    /// </summary>
    internal bool SampleReplica(int clipId, float phase, float delta, bool restart)
    {
        if (clipId < 0 || clipId >= clipsById.Count) return false;
        Clip clip = clipsById[clipId];
        Select(clip.Name, restart);
        Apply(clip.Loop ? Mathf.Repeat(phase, 1f) : Mathf.Clamp01(phase), delta);
        return true;
    }

    /// <summary>
    /// The dictionary indexer throws for an unknown name. Reselecting the current clip without
    /// restart keeps its time and blend running.
    /// </summary>
    private bool Select(string name, bool restart)
    {
        Clip clip = clips[name];
        if (selected == clip && !restart) return false;
        // The pose shown right now becomes the start of the cross-fade, together with the
        // deformation state that Remember stores.
        Array.Copy(current, previous, bones.Length);
        seatedDeformation.Remember();
        blendElapsed = selected == null ? 0.12f : 0f;
        elapsed = 0f; selected = clip; Animation = name; generation++;
        return true;
    }

    /// <summary>
    /// With 11 frames, phase 0.5 gives frame 5.0, so frames 5 and 6 with weight 0. Phase 1 gives
    /// frame 10, and second is clamped to 10 as well. The blend is blendElapsed over blendDuration,
    /// so 0.06 s into the default 0.12 s fade mixes half the old pose with half the new.
    /// </summary>
    private void Apply(float phase, float delta, float blendDuration = 0.12f)
    {
        this.phase = phase;
        blendElapsed += delta;
        Clip clip = selected!;
        float frame = phase * (clip.Frames - 1);
        int first = Mathf.Min((int)frame, clip.Frames - 1), second = Mathf.Min(first + 1, clip.Frames - 1);
        float blend = Mathf.Clamp01(blendElapsed / blendDuration);
        for (int bone = 0; bone < bones.Length; bone++)
        {
            Pose sample = Pose.Lerp(clip.Data[first * bones.Length + bone], clip.Data[second * bones.Length + bone], frame - first);
            current[bone] = blend < 1f ? Pose.Lerp(previous[bone], sample, blend) : sample;
            current[bone].Apply(bones[bone]);
        }
        seatedDeformation.Apply(clip.Deformation, first, second, frame - first, blend);
    }

    /// <summary>
    /// Records the asset for Dispose and returns it, so it can wrap a creation inline.
    /// </summary>
    private T Own<T>(T asset) where T : Object { assets.Add(asset); return asset; }

    /// <summary>
    /// Destroying Root also removes the bones, the mouth grip and the renderer under it. Unity's
    /// Destroy takes effect at the end of the frame.
    /// </summary>
    public void Dispose()
    {
        if (Root)
        {
            Root.SetActive(false);
            UnityEngine.Object.Destroy(Root);
        }
        foreach (Object asset in assets) UnityEngine.Object.Destroy(asset);
        assets.Clear();
    }

    /// <summary>
    /// Resources are embedded in this assembly under the "ValheimFox." prefix, and a missing one
    /// raises InvalidDataException instead of returning null.
    /// </summary>
    private static Stream Open(string name) =>
        typeof(FoxRig).Assembly.GetManifestResourceStream(ResourcePrefix + name) ??
        throw new InvalidDataException("Missing fox resource " + name + ".");

    /// <summary>
    /// A 32-bit byte length followed by that many UTF-8 bytes.
    /// </summary>
    private static string ReadName(BinaryReader reader) =>
        Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));

    private static Vector3 ReadVector(BinaryReader reader) =>
        new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    /// <summary>
    /// Ten floats: position, rotation in x, y, z, w order, then scale.
    /// </summary>
    private static Pose ReadPose(BinaryReader reader) =>
        new(ReadVector(reader), new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
            ReadVector(reader));

    private sealed class Clip
    {
        internal readonly int Id;
        internal readonly string Name;
        internal readonly float Duration;
        internal readonly bool Loop;
        internal readonly int Frames;
        internal readonly Pose[] Data;
        internal readonly FoxSeatDeformation.Track? Deformation;

        internal Clip(int id, string name, float duration, bool loop, int frames, Pose[] data)
        {
            Id = id; Name = name; Duration = duration; Loop = loop; Frames = frames; Data = data;
            Deformation = FoxSeatDeformation.ForClip(name);
        }
    }

    private readonly struct Pose
    {
        private readonly Vector3 position;
        private readonly Quaternion rotation;
        private readonly Vector3 scale;

        internal Pose(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            this.position = position; this.rotation = rotation; this.scale = scale;
        }

        internal void Apply(Transform bone)
        {
            bone.SetLocalPositionAndRotation(position, rotation);
            bone.localScale = scale;
        }
        /// <summary>
        /// Position and scale are interpolated linearly and rotation by Slerp, which keeps
        /// in-between rotations normalized.
        /// </summary>
        internal static Pose Lerp(Pose a, Pose b, float t) =>
            new(Vector3.Lerp(a.position, b.position, t), Quaternion.Slerp(a.rotation, b.rotation, t), Vector3.Lerp(a.scale, b.scale, t));
    }
}
