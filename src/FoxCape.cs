using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimFox;

/// <summary>
/// Builds the drape of a cape or a tunic's short cape, bakes the blend shapes it sways with, and
/// drives their weights from how the fox moves.
/// </summary>
internal sealed class FoxCape
{
    /// <summary>
    /// FoxArmorGeometry's material slots, which are also its submesh indexes.
    /// </summary>
    private const int Body = 0, Trim = 1, Accent = 3, Lining = 4;
    /// <summary>
    /// Blend shape indexes, in the order AddMotion adds them.
    /// </summary>
    private const int Swing = 0, Lift = 1;
    /// <summary>
    /// Below critical damping, so a cape overshoots once or twice before it settles, as cloth does.
    /// </summary>
    private const float Damping = 0.45f;

    /// <summary>
    /// Length runs back from the collar along the spine, Width is the half-angle in degrees the hem
    /// wraps down each flank, and Flare is how far the hem stands off the collar's radius.
    /// Stiffness is the spring's angular frequency in radians per second.
    /// </summary>
    internal readonly struct Profile
    {
        internal readonly float Length, Width, Flare, Stiffness;

        private Profile(float length, float width, float flare, float stiffness)
        {
            Length = length;
            Width = width;
            Flare = flare;
            Stiffness = stiffness;
        }

        /// <summary>
        /// A capelet that ends over the shoulder blades, so it never reaches the jacket's belt.
        /// </summary>
        internal static readonly Profile Tunic = new(0.15f, 78f, 0.015f, 7f);

        /// <summary>
        /// Feather capes are told apart by key, because their finish shares the Fur shape with
        /// heavy pelts. Shapes without a cape of their own hang like cloth.
        /// </summary>
        internal static Profile For(string key, FoxArmor.Shape shape) => key == "Feather"
            ? new Profile(0.31f, 108f, 0.06f, 4.5f)
            : shape switch
            {
                FoxArmor.Shape.Plate or FoxArmor.Shape.Scale => new Profile(0.24f, 92f, 0.02f, 14f),
                FoxArmor.Shape.Fur => new Profile(0.27f, 104f, 0.035f, 10f),
                FoxArmor.Shape.Hide or FoxArmor.Shape.Root => new Profile(0.29f, 96f, 0.03f, 9f),
                _ => new Profile(0.33f, 100f, 0.045f, 6f)
            };
    }

    private readonly SkinnedMeshRenderer renderer;
    private readonly Transform root;
    private readonly float stiffness;
    private readonly float[] weights = new float[2], speeds = new float[2];
    private Vector3 lastPosition;
    private Quaternion lastRotation;

    internal FoxCape(SkinnedMeshRenderer renderer, Transform root, float stiffness)
    {
        this.renderer = renderer;
        this.root = root;
        this.stiffness = stiffness;
        // Starting from the current pose keeps a freshly equipped cape from reading the fox's
        // whole journey so far as one frame of motion.
        lastPosition = root.position;
        lastRotation = root.rotation;
    }

    internal void Update(float delta)
    {
        // A paused frame has no motion to read and would divide by zero.
        if (delta <= 0f) return;
        var velocity = root.InverseTransformDirection(root.position - lastPosition) / delta;
        var turn = Mathf.DeltaAngle(0f, (Quaternion.Inverse(lastRotation) * root.rotation).eulerAngles.y) / delta;
        lastPosition = root.position;
        lastRotation = root.rotation;
        // Heavy capes hang rather than billow, so they reach only part of each shape.
        var reach = Mathf.Min(1f, 8f / stiffness) * 100f;
        // The hem trails along the path the fox just left, which lies inside a turn and opposite a
        // sidestep. Full swing comes at 240°/s or 4 m/s sideways, full lift at a 7 m/s run.
        Spring(Swing, Mathf.Clamp(turn / 240f - velocity.x / 4f, -1f, 1f) * reach, delta);
        Spring(Lift, Mathf.Clamp01(velocity.z / 7f) * reach, delta);
    }

    private void Spring(int shape, float target, float delta)
    {
        // Semi-implicit Euler stays stable while stiffness × step is below 2, so a frame hitch is
        // cut to 50 ms instead of letting the stiffest capes blow up.
        var step = Mathf.Min(delta, 0.05f);
        speeds[shape] += (stiffness * stiffness * (target - weights[shape]) - 2f * Damping * stiffness * speeds[shape]) * step;
        weights[shape] += speeds[shape] * step;
        renderer.SetBlendShapeWeight(shape, weights[shape]);
    }

    /// <summary>
    /// Hangs the drape from the shoulders, rigid on Torso3 so it rides the shoulders and leaves the
    /// swaying to the blend shapes.
    /// </summary>
    internal static void Build(FoxArmorGeometry.MeshBuilder builder, FoxRig rig, Profile profile, string item)
    {
        var shoulders = rig.FindBone("Torso3");
        Func<Vector3, BoneWeight> weight = _ => FoxArmorGeometry.Rigid(shoulders);
        // A tunic's cape shares its mesh with the jacket, whose Body colour it would vanish
        // into, so it takes the accent instead.
        var cloth = item == "Tunic" ? Accent : Body;
        Vector2 Fabric(float t, float u) => new(u, t);
        // t runs rearward while u runs left to right, which would wind the outer face inward, so
        // the outer face is reversed and the lining, 2 mm below and facing in, is not.
        builder.Surface(10, 16, (t, u) => Drape(profile, t, u, 0f), weight, cloth, true, Fabric);
        builder.Surface(10, 16, (t, u) => Drape(profile, t, u, -0.002f), weight, Lining, false, Fabric);
        builder.Surface(1, 16, (t, u) => Drape(profile, 0.07f * t, u, 0.004f), weight, Trim, true, (t, u) => Fabric(0.07f * t, u));
    }

    /// <summary>
    /// The collar gathers to 70% of the hem's spread, and the radius clears the thickest jacket
    /// over the shoulders and the fox's wider haunches toward the hem.
    /// </summary>
    private static Vector3 Drape(Profile profile, float t, float u, float lift)
    {
        var angle = Mathf.Lerp(-profile.Width, profile.Width, u) * Mathf.Lerp(0.7f, 1f, t) * Mathf.Deg2Rad;
        var radius = 0.162f + 0.014f * t + profile.Flare * t * t + lift;
        return new Vector3(Mathf.Sin(angle) * radius, Axis(t) + Mathf.Cos(angle) * radius, 0.25f - profile.Length * t);
    }

    /// <summary>
    /// Height of the line the drape curves around. It sinks toward the rear like the fox's back,
    /// and AddMotion reuses it to swing each vertex around the same line.
    /// </summary>
    private static float Axis(float t) => 0.372f - 0.03f * t;

    private static Vector3 Offset(Vector3 vertex, float t) => new(vertex.x, vertex.y - Axis(t), 0f);

    /// <summary>
    /// Both shapes scale with fabric.y, so the collar row and every vertex outside the cape
    /// (fabric 0) stay put.
    /// </summary>
    internal static void AddMotion(Mesh mesh, List<int>[] triangles, List<Vector3> vertices, List<Vector2> fabric)
    {
        // Rest normals come from the same routine as the moved ones, so a vertex whose faces do not
        // move gets an exactly zero normal delta even if the engine weights its normals otherwise.
        var rest = Normals(triangles, vertices);
        // Swing slides the cloth around the body, along the tangent of the drape's circle, so
        // neither flank sinks into the fox. Its length is the radius, making 0.45 an angle in
        // radians, about 26° at the hem.
        AddShape(mesh, triangles, vertices, rest, "Swing", i =>
        {
            var offset = Offset(vertices[i], fabric[i].y);
            return new Vector3(offset.y, -offset.x, 0f) * (0.45f * fabric[i].y);
        });
        // Lift pushes the cloth away from the body and streams it back, as running air would.
        AddShape(mesh, triangles, vertices, rest, "Lift",
                 i => (Offset(vertices[i], fabric[i].y).normalized * 0.05f + Vector3.back * 0.035f) * fabric[i].y);
    }

    private static void AddShape(Mesh mesh, List<int>[] triangles, List<Vector3> vertices, Vector3[] rest, string name, Func<int, Vector3> shift)
    {
        var deltas = new Vector3[vertices.Count];
        var moved = new Vector3[vertices.Count];
        for (int i = 0; i < deltas.Length; i++)
        {
            deltas[i] = shift(i);
            moved[i] = vertices[i] + deltas[i];
        }
        var normals = Normals(triangles, moved);
        for (int i = 0; i < normals.Length; i++) normals[i] -= rest[i];
        // The mesh has no tangents, so the frame carries none.
        mesh.AddBlendShapeFrame(name, 100f, deltas, normals, null);
    }

    /// <summary>
    /// Unnormalised cross products weight each face by its area. The winding matches the
    /// engine's, so these point the same way as the mesh's own normals.
    /// </summary>
    private static Vector3[] Normals(List<int>[] triangles, IList<Vector3> positions)
    {
        var normals = new Vector3[positions.Count];
        foreach (var list in triangles)
            for (int i = 0; i < list.Count; i += 3)
            {
                int a = list[i], b = list[i + 1], c = list[i + 2];
                var face = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                normals[a] += face;
                normals[b] += face;
                normals[c] += face;
            }
        for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
        return normals;
    }
}
