/*
 * Overlays baked per-vertex offsets on a mesh's rest pose for clips whose names begin with "sit_".
 * All tracks are read once from an embedded resource into a table keyed by clip name, and each
 * track inflates and undoes its delta coding only when it is first sampled. Remember must run
 * before Apply, because it snapshots the last pose Apply wrote. While clipBlend is below one,
 * Apply crossfades from that snapshot, or from rest if nothing was displaced. Results go straight
 * into the mesh's vertices and normals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimFox;

internal sealed class FoxSeatDeformation
{
    /// <summary>
    /// One clip's data is Frames blocks of Vertices × 6 shorts, holding the position xyz then the
    /// normal xyz offsets. They are multiplied by the shared scales only when sampled.
    /// </summary>
    internal sealed class Track
    {
        internal readonly int Vertices, Frames;
        private readonly float positionScale, normalScale;
        private readonly Lazy<short[]> samples;

        internal Track(int vertices, int frames, float positionScale, float normalScale, byte[] compressed)
        {
            Vertices = vertices; Frames = frames; this.positionScale = positionScale; this.normalScale = normalScale;
            samples = new(() => Decode(compressed));
        }

        private short[] Decode(byte[] compressed)
        {
            // One frame holds six shorts per vertex, and the byte buffer is twice the short count.
            // For example, 1000 vertices and 30 frames give a stride of 6000 and 360000 bytes.
            int stride = Vertices * 6;
            var bytes = new byte[Frames * stride * 2];
            // Read can return fewer bytes than asked, so the loop keeps reading until the buffer
            // is full. A zero-length read before then means the data is short, and it throws.
            using (var deflate = new DeflateStream(new MemoryStream(compressed, writable: false), CompressionMode.Decompress))
                for (int filled = 0; filled < bytes.Length;)
                    filled += deflate.Read(bytes, filled, bytes.Length - filled) is > 0 and int read ? read :
                        throw new EndOfStreamException("Incomplete fox seated deformation samples.");
            var deltas = new short[Frames * stride];
            Buffer.BlockCopy(bytes, 0, deltas, 0, bytes.Length);
            // Every frame after the first stores differences from the previous frame. Adding the
            // already restored value one stride back makes them absolute, with short wraparound.
            // For example, stored 10, 3, -2 for one component become 10, 13, 11.
            for (int i = stride; i < deltas.Length; i++)
                deltas[i] = (short)(deltas[i] + deltas[i - stride]);
            return deltas;
        }

        /// <summary>
        /// from and to are frame indices in 0..Frames-1, and all four arrays need at least Vertices
        /// entries. blend 0 gives from's frame and 1 gives to's frame. Values outside 0..1
        /// extrapolate because the lerp is unclamped.
        /// </summary>
        internal void Sample(Vector3[] restVertices, Vector3[] restNormals, Vector3[] vertices, Vector3[] normals, int from, int to, float blend)
        {
            var data = samples.Value;
            int first = from * Vertices * 6, second = to * Vertices * 6;
            float Mix(int axis) => Mathf.LerpUnclamped(data[first + axis], data[second + axis], blend);
            for (int i = 0; i < Vertices; i++, first += 6, second += 6)
            {
                vertices[i] = restVertices[i] + new Vector3(Mix(0), Mix(1), Mix(2)) * positionScale;
                normals[i] = restNormals[i] + new Vector3(Mix(3), Mix(4), Mix(5)) * normalScale;
            }
        }
    }

    private readonly Mesh mesh;
    private readonly Vector3[] restVertices, restNormals;
    /// <summary>
    /// vertices and normals are the buffers written to the mesh, and previousVertices and
    /// previousNormals hold Remember's snapshot. All four are allocated on first use with the rest
    /// pose's length.
    /// </summary>
    private Vector3[] vertices, normals, previousVertices, previousNormals;
    /// <summary>
    /// displaced means the mesh currently shows a pose written by Apply. hadDisplacement records
    /// that flag as it stood at the last Remember.
    /// </summary>
    private bool displaced, hadDisplacement;

    internal FoxSeatDeformation(Mesh mesh, Vector3[] vertices, Vector3[] normals)
    {
        this.mesh = mesh;
        restVertices = vertices; restNormals = normals;
    }

    private static readonly Lazy<Dictionary<string, Track>> Tracks = new(ReadTracks);

    /// <summary>
    /// Names without the "sit_" prefix never touch the table, so the resource is only loaded on the
    /// first "sit_" lookup. An unknown name returns null.
    /// </summary>
    internal static Track ForClip(string clip) => clip.StartsWith("sit_", StringComparison.Ordinal) && Tracks.Value.TryGetValue(clip, out var track) ? track : null;

    internal void Remember()
    {
        hadDisplacement = displaced;
        // With nothing displaced there is nothing to snapshot, so Apply fades from the rest arrays
        // instead.
        if (!hadDisplacement) return;
        int count = restVertices.Length;
        previousVertices ??= new Vector3[count];
        previousNormals ??= new Vector3[count];
        Array.Copy(vertices, previousVertices, count);
        Array.Copy(normals, previousNormals, count);
    }

    internal void Apply(Track track, int from, int to, float frameBlend, float clipBlend)
    {
        if (track is null)
        {
            // With no track and nothing to fade from, or with the fade finished, the mesh snaps
            // back to rest. That rest write is skipped when the mesh is already at rest.
            if (!hadDisplacement || clipBlend >= 1f)
            {
                if (displaced) SetMesh(restVertices, restNormals);
                displaced = false;
                return;
            }
        }
        int count = restVertices.Length;
        vertices ??= new Vector3[count];
        normals ??= new Vector3[count];
        bool blending = clipBlend < 1f;
        var committedVertices = hadDisplacement ? previousVertices : restVertices;
        var committedNormals = hadDisplacement ? previousNormals : restNormals;

        if (track is not null) track.Sample(restVertices, restNormals, vertices, normals, from, to, frameBlend);
        else { Array.Copy(restVertices, vertices, count); Array.Copy(restNormals, normals, count); }
        if (blending)
            for (int i = 0; i < count; i++)
            {
                // For example, clipBlend 0.25 puts each vertex a quarter of the way from the
                // committed pose to the new target.
                vertices[i] = Vector3.LerpUnclamped(committedVertices[i], vertices[i], clipBlend);
                normals[i] = Vector3.LerpUnclamped(committedNormals[i], normals[i], clipBlend);
            }

        SetMesh(vertices, normals);
        // This stays true even while fading back to rest, so a later null-track call with
        // clipBlend >= 1 still writes the rest pose.
        displaced = true;
    }

    private void SetMesh(Vector3[] points, Vector3[] directions)
    {
        mesh.SetVertices(points, 0, points.Length, MeshUpdateFlags.DontRecalculateBounds);
        mesh.SetNormals(directions, 0, directions.Length, MeshUpdateFlags.DontRecalculateBounds);
    }

    /// <summary>
    /// The layout is an 8-byte ASCII tag, two float scales shared by every track, and a track
    /// count. Each track then has a length-prefixed UTF-8 name, a vertex count, a frame count, a
    /// compressed length and the compressed bytes, all read little-endian by BinaryReader.
    /// </summary>
    private static Dictionary<string, Track> ReadTracks()
    {
        using var stream = typeof(FoxSeatDeformation).Assembly.GetManifestResourceStream("ValheimFox.fox-seats.bin")
            ?? throw new InvalidDataException("Missing fox seated deformation.");
        using var reader = new BinaryReader(stream);
        if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "AFXSIT01") throw new InvalidDataException("Unknown fox seated deformation format.");
        float positionScale = reader.ReadSingle(), normalScale = reader.ReadSingle();
        int count = reader.ReadInt32();
        var tracks = new Dictionary<string, Track>(count);
        for (int i = 0; i < count; i++)
        {
            string clip = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            int vertices = reader.ReadInt32(), frames = reader.ReadInt32(), length = reader.ReadInt32();
            var bytes = reader.ReadBytes(length);
            // ReadBytes returns a short array at end of stream, so a length mismatch marks
            // truncated data, reported under the clip's name.
            if (bytes.Length != length) throw new EndOfStreamException(clip);
            // Add throws if two tracks share a clip name.
            tracks.Add(clip, new(vertices, frames, positionScale, normalScale, bytes));
        }
        return tracks;
    }
}
