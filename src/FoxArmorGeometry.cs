/*
 * Generates skinned armour meshes for a fox rig by sampling parametric surfaces over shared torso,
 * leg and head frames. Create picks a builder routine per equipment slot. Each routine calls
 * MeshBuilder primitives (Surface grids, Stone pyramids and Tube sweeps), which append vertices,
 * bone weights and per-material triangle lists; Build then turns these into one Mesh with five
 * submeshes. Torso parts are placed through Thorax, or through Jacket.At, which reshapes it, and
 * are skinned by TorsoSkin blending along z. Legs, head, paws and pauldrons are bound rigidly to
 * one bone each. Chest items first try the tailored jacket and fall back to the plain vest, while
 * cape geometry and cloth motion come from FoxCape.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimFox;

/// <summary>Tailored vest plates plus separately skinned metalwork, leather, cuffs, collars, and purpose-built capes.</summary>
internal static class FoxArmorGeometry
{
    /// <summary>
    /// Submesh indices. MeshBuilder keeps exactly five triangle lists, so every material passed to
    /// it must be one of these values (0–4), or the list lookup throws.
    /// </summary>
    private const int Body = 0, Trim = 1, Strap = 2, Accent = 3, Lining = 4;

    /// <summary>
    /// Builds one mesh for a slot. A slot value without a case leaves the builder empty, so Build
    /// returns a mesh with no vertices.
    /// </summary>
    internal static Mesh Create(FoxRig rig, FoxArmor.Slot slot, FoxArmor.Finish finish, string item, bool separateCape)
    {
        var style = finish.Shape;
        var builder = new MeshBuilder();
        switch (slot)
        {
            // The plain vest is built only when TailoredChest returns false.
            case FoxArmor.Slot.Chest: if (!TailoredChest(builder, rig, finish, item)) Chest(builder, rig, finish); break;
            case FoxArmor.Slot.Legs: Greaves(builder, rig, finish); break;
            case FoxArmor.Slot.Head: Headpiece(builder, rig, finish); break;
            // The cape profile is chosen from the item name and the finish shape.
            case FoxArmor.Slot.Cape: FoxCape.Build(builder, rig, FoxCape.Profile.For(item, style), item); break;
            case FoxArmor.Slot.Utility: Accessory(builder, rig, finish, false); break;
            case FoxArmor.Slot.Trinket: Accessory(builder, rig, finish, true); break;
        }
        // A chest counts as flowing only when its detail is ShortCape and the caller did not ask
        // for a separate cape. The Cape slot is always flowing.
        var flowing = slot == FoxArmor.Slot.Cape
                      || (slot == FoxArmor.Slot.Chest && !separateCape && finish.Detail == FoxArmor.Detail.ShortCape);
        // flowing already requires Chest or Cape, so this adds a Tunic cape only in the chest
        // case; the Cape slot built its cape in the switch. The flag also gives the mesh cloth
        // motion in Build.
        if (flowing && slot == FoxArmor.Slot.Chest) FoxCape.Build(builder, rig, FoxCape.Profile.Tunic, "Tunic");
        // The mesh name is built from the enum names of style and slot, e.g. "Fox Plate Chest".
        return builder.Build($"Fox {style} {slot}", flowing);
    }

    /// <summary>
    /// Plain vest. Every part goes through Drape, so decorations follow the same deformed body as
    /// the base, are layered outward by their lift values and are skinned with TorsoSkin.Weight.
    /// </summary>
    private static void Chest(MeshBuilder builder, FoxRig rig, FoxArmor.Finish finish)
    {
        var style = finish.Shape;
        var detail = finish.Detail;
        var torso = new TorsoSkin(rig);
        var sportive = style is FoxArmor.Shape.Cloth or FoxArmor.Shape.Weave or FoxArmor.Shape.Root;

        // Drape adds detail-specific shaping on top of Thorax. flare is 1 at t = 0 and reaches 0
        // once t·2.8 ≥ 1 (t ≈ 0.36), so the widening only affects the rear third. For example, at
        // t = 0.18, SmoothStep of 0.504 ≈ 0.506, which gives flare ≈ 0.49.
        Vector3 Drape(float t, float angle, float lift)
        {
            float flare = 1f - Mathf.SmoothStep(0f, 1f, t * 2.8f);
            var point = Thorax(t, angle, lift);
            if (detail is FoxArmor.Detail.Hunter or FoxArmor.Detail.Woven or FoxArmor.Detail.Embla)
            {
                point.z -= flare * 0.073f;
                point.x *= 1f + 0.16f * flare;
                // The drop scales with |angle|/105, so the centre line at 0° stays put and the
                // edges near ±105° drop the full amount.
                point.y -= flare * 0.018f * Mathf.Abs(angle) / 105f;
            }
            // This widens with t², so these details broaden toward the t = 1 end, where the width
            // grows by 14%.
            if (detail is FoxArmor.Detail.Bone or FoxArmor.Detail.Carapace or FoxArmor.Detail.Protector) point.x *= 1f + 0.14f * t * t;
            // Ragged pushes the rear edge along z by a sine of the angle to make it uneven. Like
            // the flare, the effect vanishes past t ≈ 0.36.
            if (detail == FoxArmor.Detail.Ragged) point.z += flare * (0.014f + 0.015f * Mathf.Sin(angle * 0.24f));
            return point;
        }

        // A narrow two-row band from start to start + length along the body, spanning ±arc degrees
        // at the given lift.
        void Ribbon(float start, float length, float arc, float lift, int material) =>
            builder.Surface(2, 18, (t, u) => Drape(start + length * t, Mathf.Lerp(-arc, arc, u), lift), torso.Weight, material);

        // Base shell over the full t range and ±108°, leaving the underside around ±180° open. The
        // Cloth, Weave and Root styles use Strap for it instead of Body.
        builder.Surface(11, 18, (t, u) => Drape(t, Mathf.Lerp(-108f, 108f, u), 0f), torso.Weight, sportive ? Strap : Body);

        if (style == FoxArmor.Shape.Scale)
        {
            // Scale grid size depends on the detail; the default is 5 rows × 7 columns.
            int rows = detail == FoxArmor.Detail.Carapace ? 4 : detail == FoxArmor.Detail.Hunter ? 6 : 5;
            int columns = detail == FoxArmor.Detail.Bone ? 5 : detail == FoxArmor.Detail.Carapace ? 5 : 7;
            // The columns share 203°, so with 7 columns each slot is 29° wide, starting at −102°.
            // Odd rows shift by 3° so the tiles stagger.
            float spacing = 203f / columns;
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    // Rows advance 0.89/rows along the body, while each tile spans 0.84/rows,
                    // which leaves small gaps. Each tile narrows to 77% of its width at its t = 0
                    // edge, and its lift is highest there, so it tilts like a scale.
                    float depth = 0.045f + row * (0.89f / rows);
                    float angle = -102f + column * spacing + (row % 2 == 0 ? 0f : 3f);
                    // columns/2 is the middle column (3 of 7, 2 of 5), which gets Trim; Bone also
                    // trims every even row.
                    builder.Surface(3, 3, (t, u) => Drape(depth + t * (0.84f / rows), angle + Mathf.Lerp(1f, spacing - 3f, u) * Mathf.Lerp(0.77f, 1f, t),
                                                          0.008f + (detail == FoxArmor.Detail.Carapace ? 0.029f : 0.018f) * (1f - t)),
                                    torso.Weight, column == columns / 2 || (detail == FoxArmor.Detail.Bone && row % 2 == 0) ? Trim : Body);
                }
        }
        else if (style == FoxArmor.Shape.Root)
        {
            // Eight fixed strip angles, symmetric about 0°. Each strip is 20° wide and sways ±7°
            // with sin(tπ); the two central strips at ±14° get Trim.
            float[] angles = { -94f, -68f, -42f, -14f, 14f, 42f, 68f, 94f };
            for (int i = 0; i < angles.Length; i++)
            {
                float stripAngle = angles[i];
                builder.Surface(9, 3, (t, u) => Drape(0.04f + 0.91f * t, stripAngle + 7f * Mathf.Sin(t * Mathf.PI) + Mathf.Lerp(-10f, 10f, u),
                                                      0.012f + 0.007f * Mathf.Sin(t * Mathf.PI)),
                                torso.Weight, Mathf.Abs(stripAngle) < 20f ? Trim : Body);
            }
        }
        else if (detail == FoxArmor.Detail.Quilted)
        {
            for (int i = 0; i < 7; i++)
            {
                // Seven padded bands start 0.137 apart and are each 0.113 long, so 0.024 gaps
                // separate them and the last one ends at 0.96. sin(πt) puffs each band out in its
                // middle.
                float start = 0.025f + i * 0.137f;
                builder.Surface(4, 18, (t, u) => Drape(start + 0.113f * t, Mathf.Lerp(-104f, 104f, u), 0.016f + 0.014f * Mathf.Sin(Mathf.PI * t)), torso.Weight, Body);
            }
            // Two wide-arc trim ribbons sit near each end at lift 0.034, above the bands.
            Ribbon(0.13f, 0.05f, 110f, 0.034f, Trim);
            Ribbon(0.79f, 0.05f, 110f, 0.034f, Trim);
        }
        else if (style == FoxArmor.Shape.Plate)
        {
            // Each panel starts every 0.95/panels and spans 0.89/panels. For example, 4 panels
            // start 0.2375 apart and are 0.2225 long, leaving 0.015 gaps. A trim ribbon runs just
            // inside each panel's start.
            int panels = detail == FoxArmor.Detail.Flame ? 3 : detail == FoxArmor.Detail.Protector ? 2 : 4;
            for (int i = 0; i < panels; i++)
            {
                float start = 0.025f + i * (0.95f / panels);
                // The panel's lift bulges by 0.014 at mid-length through sin(tπ).
                builder.Surface(5, 18, (t, u) => Drape(start + 0.89f / panels * t, Mathf.Lerp(-105f, 105f, u), 0.013f + 0.014f * Mathf.Sin(t * Mathf.PI)),
                                torso.Weight, Body);
                Ribbon(start + 0.016f, 0.019f, 101f, 0.026f, Trim);
            }
            // Flame and Protector add a ridge along the centre line. Its ±12° width follows
            // sin(tπ), so it closes to a point at both ends.
            if (detail is FoxArmor.Detail.Flame or FoxArmor.Detail.Protector)
                builder.Surface(11, 4, (t, u) => Drape(0.1f + t * 0.85f, Mathf.Lerp(-12f, 12f, u) * Mathf.Sin(t * Mathf.PI), 0.037f), torso.Weight, Trim);
        }
        else
        {
            // Other vests get two strap ribbons, one near each end, and then optional trims.
            Ribbon(0.105f, 0.073f, 115f, 0.009f, Strap);
            Ribbon(0.757f, 0.075f, 115f, 0.009f, Strap);
            if (style == FoxArmor.Shape.Fur || detail is FoxArmor.Detail.FurRuff or FoxArmor.Detail.Ragged)
            {
                // The ruff hangs back from t = 0.98 by length, with its free edge at t = 0. The
                // 0.024·sin(18πu) term gives nine scallops across ±123° and fades to nothing at
                // the attached t = 1 row.
                float length = detail == FoxArmor.Detail.Fenris ? 0.11f : detail is FoxArmor.Detail.Bone or FoxArmor.Detail.Carapace ? 0.24f : 0.17f;
                builder.Surface(6, 24, (t, u) => Drape(0.98f - length * (1f - t) + 0.024f * Mathf.Sin(u * 18f * Mathf.PI) * (1f - t),
                                                       Mathf.Lerp(-123f, 123f, u), 0.018f + 0.015f * Mathf.Sin(t * Mathf.PI)), torso.Weight, Trim);
            }
            if (detail is FoxArmor.Detail.Laced or FoxArmor.Detail.Hunter or FoxArmor.Detail.Woven or FoxArmor.Detail.Embla)
            {
                // Eight short laces start at 0.16, 0.092 apart. Each sweeps ±25° in the opposite
                // direction to its neighbour, so together they zig-zag.
                for (int i = 0; i < 8; i++)
                {
                    float start = 0.16f + i * 0.092f;
                    float direction = i % 2 == 0 ? 1f : -1f;
                    builder.Surface(3, 2, (t, u) => Drape(start + t * 0.1f, direction * Mathf.Lerp(-25f, 25f, t) + Mathf.Lerp(-2f, 2f, u), 0.012f), torso.Weight, Trim);
                }
            }
            if (detail == FoxArmor.Detail.Beaded)
            {
                // Nine beads sit 17° apart, and |i| pushes the outer beads further along the body
                // to form a V: i = 0 sits at t = 0.74 and i = ±4 at t = 0.912.
                for (int i = -4; i <= 4; i++)
                {
                    float angle = i * 17f;
                    builder.Stone(Drape(0.74f + Mathf.Abs(i) * 0.043f, angle, 0.021f), new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad), 1f, 0.35f), 0.012f,
                                  torso.Weight, Trim);
                }
            }
        }

        // Both end hems are added for every vest style.
        Ribbon(0.002f, 0.033f, 108f, 0.007f, Trim);
        Ribbon(0.954f, 0.045f, 108f, 0.007f, Trim);
        // Each side gets a seam line at ±104° and two sideways-facing studs at ±83°, placed at t =
        // 0.13 and t = 0.78.
        foreach (float side in new[] { -1f, 1f })
        {
            builder.Surface(11, 2, (t, u) => Drape(t, side * 104f + Mathf.Lerp(-3f, 3f, u), 0.007f), torso.Weight, Trim);
            foreach (float t in new[] { 0.13f, 0.78f })
                builder.Stone(Drape(t, side * 83f, 0.016f), new Vector3(side, 0.15f, 0f).normalized, 0.017f, torso.Weight, Trim);
        }
    }

    /// <summary>
    /// Shared torso frame. t runs along the body (z goes from −0.105 at t = 0 to 0.308 at t = 1),
    /// and degrees run around it, with 0° at the top (cos = 1) and ±90° at the sides. lift is added
    /// to both radii, so layers stack by lift. bulge is 0 at t = 0.5 and 1 at both ends, so the
    /// section is narrowest mid-body: the half-width is 0.094 there and 0.122 at the ends.
    /// </summary>
    private static Vector3 Thorax(float t, float degrees, float lift)
    {
        var bulge = Mathf.Pow(Mathf.Abs(2f * t - 1f), 1.5f);
        float halfWidth = 0.094f + bulge * 0.028f;
        float halfDepth = 0.102f + bulge * 0.014f;
        var angle = degrees * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(angle) * (halfWidth + lift), 0.353f + 0.023f * t * t + Mathf.Cos(angle) * (halfDepth + lift),
                           Mathf.Lerp(-0.105f, 0.308f, t));
    }

    /// <summary>
    /// Four leg guards, one per lower-leg bone. Each is a tube between fixed ankle and upper points
    /// and is bound rigidly to that bone. The local At maps (t along the leg, angle around it,
    /// lift) to a point, and the later surfaces and TailoredCuff all reuse it.
    /// </summary>
    private static void Greaves(MeshBuilder builder, FoxRig rig, FoxArmor.Finish finish)
    {
        var style = finish.Shape;
        var detail = finish.Detail;
        bool sportive = style is FoxArmor.Shape.Cloth or FoxArmor.Shape.Weave or FoxArmor.Shape.Root;
        foreach (var suffix in new[] { "L", "R" })
            foreach (var front in new[] { true, false })
            {
                var bone = rig.FindBone((front ? "FrontLowerLeg." : "BackLowerLeg.") + suffix);
                float side = suffix == "L" ? -1f : 1f;
                // side mirrors x: −1 for the L bones and +1 for the R bones.
                var ankle = front ? new Vector3(0.063f * side, 0.093f, 0.319f) : new Vector3(0.098f * side, 0.066f, -0.153f);
                var upper = front ? new Vector3(0.064f * side, 0.182f, 0.295f) : new Vector3(0.088f * side, 0.137f, -0.163f);
                Vector3 At(float t, float angle, float lift)
                {
                    var a = angle * Mathf.Deg2Rad;
                    float width = Mathf.Lerp(0.024f, 0.036f, t) + lift;
                    // phase remaps t along the ankle→upper line. Flame, Drake and Protector run
                    // 10% past the upper point, which LerpUnclamped allows; Ragged and Hunter
                    // cover only 0.16–0.85; all others cover the exact span.
                    float phase = detail is FoxArmor.Detail.Flame or FoxArmor.Detail.Drake or FoxArmor.Detail.Protector
                                      ? t * 1.1f
                                      : (detail == FoxArmor.Detail.Ragged || detail == FoxArmor.Detail.Hunter) ? 0.16f + t * 0.69f : t;
                    // Fur scallops the edges with five lobes around the ring. The shift is scaled
                    // by phase above the middle and by phase − 1 below it, so it is largest at the
                    // two ends.
                    if (style == FoxArmor.Shape.Fur) phase += 0.055f * Mathf.Sin(a * 5f) * (phase > 0.5f ? phase : phase - 1f);
                    // Using width + 0.005 makes the ring slightly deeper than it is wide. At angle
                    // 0 the offset points along −z.
                    return Vector3.LerpUnclamped(ankle, upper, phase) + new Vector3(Mathf.Sin(a) * width, 0f, -Mathf.Cos(a) * (width + 0.005f));
                }
                // A full closed shell from −180° to 180°.
                builder.Surface(5, 10, (t, u) => At(t, Mathf.Lerp(-180f, 180f, u), 0f), _ => Rigid(bone), sportive ? Strap : Body);
                // Extra raised panels: 3 for Root, Scale or Quilted, 1 for the other sportive
                // styles and none otherwise. They cover the half ring from 94° to 266°, centred on
                // 180°.
                int panels = style == FoxArmor.Shape.Root ? 3 : style == FoxArmor.Shape.Scale || detail == FoxArmor.Detail.Quilted ? 3 : sportive ? 1 : 0;
                for (int i = 0; i < panels; i++)
                {
                    float start = 0.1f + 0.82f / panels * i;
                    builder.Surface(4, 8, (t, u) => At(start + 0.77f / panels * t, Mathf.Lerp(94f, 266f, u), 0.007f + 0.007f * Mathf.Sin(t * Mathf.PI)), _ => Rigid(bone), Body);
                }
                // Two trim bands, covering t 0.035–0.16 and t 0.875–1.0.
                foreach (float t in new[] { 0.035f, 0.875f })
                    builder.Surface(2, 10, (v, u) => At(t + 0.125f * v, Mathf.Lerp(-180f, 180f, u), 0.004f), _ => Rigid(bone), Trim);
                // Four short lace bars, 0.19 apart, over 139°–220°.
                if (detail is FoxArmor.Detail.Fenris or FoxArmor.Detail.Laced or FoxArmor.Detail.Woven or FoxArmor.Detail.Embla or FoxArmor.Detail.Hunter)
                    for (int i = 0; i < 4; i++)
                    {
                        float start = 0.16f + 0.19f * i;
                        builder.Surface(2, 3, (t, u) => At(start + 0.05f * t, Mathf.Lerp(139f, 220f, u), 0.004f + 0.002f * Mathf.Sin(u * Mathf.PI)), _ => Rigid(bone), Trim);
                    }
                // Passing the local At makes the cuff decorations land on this same tube.
                TailoredCuff(builder, At, bone, finish, front, side);
            }
    }

    /// <summary>
    /// Head covering bound rigidly to the Head bone. The flags set the cap size: a circlet starts
    /// at 0.501, a hood starts further back at 0.402 and wraps ±101°, an acorn wraps ±85° and
    /// anything else ±71°.
    /// </summary>
    private static void Headpiece(MeshBuilder builder, FoxRig rig, FoxArmor.Finish finish)
    {
        var style = finish.Shape;
        var detail = finish.Detail;
        int head = rig.FindBone("Head");
        bool circlet = style == FoxArmor.Shape.Circlet || detail is FoxArmor.Detail.Roots or FoxArmor.Detail.Headband;
        bool acorn = style is FoxArmor.Shape.Cloth or FoxArmor.Shape.Weave;
        bool hood = style == FoxArmor.Shape.Fur && detail != FoxArmor.Detail.Cap
                    || detail is FoxArmor.Detail.Fenris or FoxArmor.Detail.Hunter or FoxArmor.Detail.Woven or FoxArmor.Detail.Embla;
        float back = circlet ? 0.501f : hood ? 0.402f : 0.443f;
        float front = circlet ? 0.55f : 0.561f;
        float arc = acorn ? 85f : hood ? 101f : 71f;
        // An elliptical section narrowing from the back at t = 0 (half-width 0.065) to the front
        // at t = 1 (0.044). Hoods swell by up to 0.018 and 0.024 mid-length through sin(tπ). The
        // section is centred at y = 0.493, with 0° on top.
        Vector3 At(float t, float degrees, float lift)
        {
            float angle = degrees * Mathf.Deg2Rad;
            float halfWidth = Mathf.Lerp(0.065f, 0.044f, t);
            float halfDepth = Mathf.Lerp(0.086f, 0.039f, t * t);
            if (hood)
            {
                halfWidth += 0.018f * Mathf.Sin(t * Mathf.PI);
                halfDepth += 0.024f * Mathf.Sin(t * Mathf.PI);
            }
            return new Vector3(Mathf.Sin(angle) * (halfWidth + lift), 0.493f + Mathf.Cos(angle) * (halfDepth + lift), Mathf.Lerp(back, front, t));
        }
        builder.Surface(7, 12, (t, u) => At(t, Mathf.Lerp(-arc, arc, u), 0.006f), _ => Rigid(head), Body);
        // A trim band over the front quarter of the cap, lifted just above the body.
        builder.Surface(2, 12, (t, u) => At(0.75f + 0.25f * t, Mathf.Lerp(-arc, arc, u), 0.012f), _ => Rigid(head), Trim);
        // Acorn and Root styles get a raised ridge along the centre, ±15° wide.
        if (acorn || style == FoxArmor.Shape.Root)
            builder.Surface(7, 4, (t, u) => At(t, Mathf.Lerp(-15f, 15f, u), 0.016f + 0.012f * Mathf.Sin(t * Mathf.PI)), _ => Rigid(head), Trim);
        // A gem stone near the front edge for acorns and circlets.
        if (acorn || circlet) builder.Stone(At(0.94f, 0f, 0.014f), new Vector3(0f, 0.62f, 0.78f), 0.022f, _ => Rigid(head), Trim);

        if (hood || acorn || style == FoxArmor.Shape.Root)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                float flap = hood ? 42f : detail is FoxArmor.Detail.Flame or FoxArmor.Detail.Protector ? 55f : 30f;
                // Flaps start just inside the cap edge (arc - 8°). sin(t·π) gives them zero width
                // at both ends. The left flap is wound in reverse to match the mirrored right one.
                builder.Surface(7, 5, (t, u) => At(0.11f + 0.7f * t, side * (arc - 8f + flap * u * Mathf.Sin(t * Mathf.PI)), 0.012f),
                                _ => Rigid(head), hood ? Trim : Body, side < 0f);
            }
        }

        // Hat crowns are closed surfaces of revolution: u wraps 0–2π and the crown rises by
        // height.
        if (detail is FoxArmor.Detail.Cap or FoxArmor.Detail.Lamp or FoxArmor.Detail.Caller or FoxArmor.Detail.Fishing or FoxArmor.Detail.FlaredCap or FoxArmor.Detail.Pom)
        {
            bool pointed = detail is FoxArmor.Detail.Caller or FoxArmor.Detail.Fishing;
            bool broadCrown = detail is FoxArmor.Detail.Cap or FoxArmor.Detail.Lamp or FoxArmor.Detail.FlaredCap;
            float radius = broadCrown ? 0.055f : 0.04f;
            float height = pointed ? 0.104f : detail == FoxArmor.Detail.FlaredCap ? 0.046f : 0.033f;
            Vector3 Crest(float t, float u)
            {
                float angle = u * 2f * Mathf.PI;
                // Pointed crests shrink linearly to a 3.5% tip. The others follow cos(1.55t),
                // which reaches about 0.02 of the radius at the top, so they close into a dome.
                // Pom tips lean sideways by 0.038·t², and pointed tips lean back by 0.035·t².
                float ringFade = pointed ? Mathf.Max(0.035f, 1f - t) : Mathf.Cos(t * 1.55f);
                float rx = radius * ringFade;
                // The depth is 78% of the width, which makes each ring oval.
                float rz = rx * 0.78f;
                return new Vector3(rx * Mathf.Sin(angle) + (detail == FoxArmor.Detail.Pom ? t * t * 0.038f : 0f), 0.563f + height * t,
                                   0.509f + rz * Mathf.Cos(angle) - (pointed ? 0.035f * t * t : 0f));
            }
            builder.Surface(8, 16, Crest, _ => Rigid(head), Body, true);
            // The hat band is a thin ring at t 0.12–0.2, pushed 0.003 outward radially.
            builder.Surface(3, 16, (t, u) => Crest(0.12f + 0.08f * t, u) + new Vector3(0.003f * Mathf.Sin(u * 2f * Mathf.PI), 0f, 0.003f * Mathf.Cos(u * 2f * Mathf.PI)),
                            _ => Rigid(head), Trim, true);
            // Broad crowns get a brim that sticks out 0.029 on the cos > 0 half and 0.011 on the
            // other, sloping down by 0.014 toward its rim.
            if (broadCrown)
            {
                Vector3 Brim(float t, float u)
                {
                    float angle = u * 2f * Mathf.PI;
                    float rx = Mathf.Lerp(radius, radius + (Mathf.Cos(angle) > 0f ? 0.029f : 0.011f), t);
                    return new Vector3(rx * Mathf.Sin(angle), 0.566f - 0.014f * t, 0.513f + rx * 0.83f * Mathf.Cos(angle));
                }
                builder.Surface(4, 20, Brim, _ => Rigid(head), Trim);
                // A second copy 0.002 lower with reversed winding gives the brim an underside in
                // Body.
                builder.Surface(4, 20, (t, u) => Brim(t, u) - Vector3.up * 0.002f, _ => Rigid(head), Body, true);
            }
            if (detail == FoxArmor.Detail.Pom) builder.Stone(Crest(1f, 0.5f), Vector3.up, 0.024f, _ => Rigid(head), Trim);
            if (detail == FoxArmor.Detail.Fishing) builder.Stone(new Vector3(0.041f, 0.586f, 0.532f), Vector3.right, 0.017f, _ => Rigid(head), Strap);
        }
        else if (detail is FoxArmor.Detail.Fenris or FoxArmor.Detail.Bear or FoxArmor.Detail.Protector or FoxArmor.Detail.Vanguard or FoxArmor.Detail.Drake)
        {
            // Two tapered cones, one per side, rise by height and sweep outward and back. The
            // radius falls to 8% at the tip, and the section is flattened to 58% vertically.
            foreach (float side in new[] { -1f, 1f })
            {
                float height = detail is FoxArmor.Detail.Protector or FoxArmor.Detail.Drake ? 0.075f : 0.043f;
                builder.Surface(6, 9, (t, u) =>
                {
                    float angle = u * 2f * Mathf.PI;
                    float radius = 0.02f * Mathf.Max(0.08f, 1f - t);
                    return new Vector3(side * (0.058f + 0.034f * t) + Mathf.Sin(angle) * radius, 0.535f + height * t + Mathf.Cos(angle) * radius * 0.58f,
                                       0.479f - 0.092f * t);
                }, _ => Rigid(head), Trim, true);
            }
        }
        else if (detail is FoxArmor.Detail.Roots or FoxArmor.Detail.Flowers or FoxArmor.Detail.Beaded)
        {
            // Seven ornaments sit 20° apart across the top, with the outer ones further forward
            // (each step of |petal| adds 0.09 to t). Flowers add a small centre stone; the other
            // details get a tapering spike that shortens by 0.005 per step outward.
            for (int petal = -3; petal <= 3; petal++)
            {
                float angle = petal * 20f;
                var ornament = At(0.38f + Mathf.Abs(petal) * 0.09f, angle, 0.023f);
                builder.Stone(ornament, new Vector3(petal * 0.24f, 1f, 0.8f), 0.015f, _ => Rigid(head), Trim);
                if (detail == FoxArmor.Detail.Flowers) builder.Stone(ornament + new Vector3(0.006f, 0.004f, 0.003f), Vector3.up, 0.01f, _ => Rigid(head), Strap);
                else
                    builder.Surface(4, 3, (t, u) => ornament + new Vector3((u - 0.5f) * (1f - t) * 0.017f, t * (0.037f - Mathf.Abs(petal) * 0.005f), -0.014f * t),
                                    _ => Rigid(head), Trim);
            }
        }
        else if (detail is FoxArmor.Detail.Headband or FoxArmor.Detail.Scarf)
        {
            // Two hanging tails start from one point at −68°; the second sits 0.014 further back
            // in z and uses Trim.
            for (int offset = 0; offset < 2; offset++)
            {
                builder.Surface(7, 4, (t, u) => At(0.44f, -68f, 0.013f) + new Vector3(-0.04f * t, -0.045f * t + u * 0.025f * (1f - t), -0.036f * t - offset * 0.014f),
                                _ => Rigid(head), offset == 0 ? Body : Trim);
            }
        }
        // Lamp adds a forward-facing stone on the front.
        if (detail == FoxArmor.Detail.Lamp) builder.Stone(new Vector3(0f, 0.554f, 0.574f), Vector3.forward, 0.031f, _ => Rigid(head), Trim);
        // The tailored extras reuse At and the same rigid head binding.
        TailoredHead(builder, finish, At, _ => Rigid(head));
    }

    /// <summary>
    /// Utility and trinket pieces. Skates and snowshoes go to Footgear and skip the torso parts.
    /// </summary>
    private static void Accessory(MeshBuilder builder, FoxRig rig, FoxArmor.Finish finish, bool trinket)
    {
        if (finish.Detail is FoxArmor.Detail.Skate or FoxArmor.Detail.Snowshoe)
        {
            Footgear(builder, rig, finish.Detail == FoxArmor.Detail.Skate);
            return;
        }

        var torso = new TorsoSkin(rig);
        if (finish.Detail == FoxArmor.Detail.Belt)
        {
            // The belt is a band over t 0.035–0.145 covering ±135°, with a buckle stone at −88°.
            builder.Surface(3, 18, (t, u) => Thorax(0.035f + 0.11f * t, Mathf.Lerp(-135f, 135f, u), 0.053f), torso.Weight, Body);
            builder.Stone(Thorax(0.09f, -88f, 0.061f), new Vector3(-1f, 0.15f, 0f), 0.031f, torso.Weight, Trim);
        }
        else
        {
            // Trinkets hang on the +x side and utility items on the −x side. The +x cord uses
            // reversed winding so that both mirrored copies keep the same facing.
            float side = trinket ? 1f : -1f;
            var pendant = new Vector3(side * 0.108f, 0.392f, 0.352f);
            // A cord runs from a neck point (y 0.489, z 0.318) down to the pendant, narrowing from
            // 0.016 wide to 0.007.
            builder.Surface(5, 5, (t, u) => Vector3.Lerp(new Vector3(side * (0.048f + u * 0.016f), 0.489f, 0.318f), pendant + Vector3.right * (0.007f * (u - 0.5f)), t), torso.Weight, Body, side > 0f);
            if (finish.Detail == FoxArmor.Detail.Wishbone)
            {
                // Wishbone adds two prongs, 0.035 long, that split apart in z from the pendant;
                // each prong's winding follows its stem sign.
                foreach (float stem in new[] { -1f, 1f })
                    builder.Surface(5, 4, (t, u) => pendant + new Vector3(side * 0.002f + Mathf.Sin(u * Mathf.PI) * 0.005f, -0.035f * t,
                                                                            stem * 0.022f * t + (u - 0.5f) * 0.009f), torso.Weight, Trim, stem > 0f);
            }
            else
            {
                // Wisp gets a slightly larger main stone, and a small Strap stone hangs 0.03 below
                // it.
                builder.Stone(pendant, new Vector3(side, 0f, 0.35f), finish.Detail == FoxArmor.Detail.Wisp ? 0.023f : 0.021f, torso.Weight, Trim);
                builder.Stone(pendant + Vector3.down * 0.03f, new Vector3(side, 0.3f, 0.4f), 0.009f, torso.Weight, Strap);
            }
        }
    }

    /// <summary>
    /// Four paw pieces, each bound rigidly to its foot bone. Sole is a dome: an ellipse of width ×
    /// length that rises 0.027 and shrinks by 24% toward the top.
    /// </summary>
    private static void Footgear(MeshBuilder builder, FoxRig rig, bool skate)
    {
        foreach (float sign in new[] { -1f, 1f })
            foreach (var front in new[] { true, false })
            {
                int paw = rig.FindBone((front ? "FF." : "FFB.") + (sign < 0f ? "L" : "R"));
                var center = new Vector3((front ? 0.062f : 0.106f) * sign, 0.025f, front ? 0.345f : -0.143f);
                float width = skate ? 0.028f : 0.047f;
                float length = skate ? 0.059f : 0.076f;
                Vector3 Sole(float t, float u)
                {
                    float angle = u * 2f * Mathf.PI;
                    return center + new Vector3(width * Mathf.Sin(angle), 0.027f * t, length * Mathf.Cos(angle)) * (1f - 0.24f * t);
                }
                builder.Surface(5, 14, Sole, _ => Rigid(paw), Body, true);
                // A rim band at t 0.09–0.19, pushed 0.002 outward.
                builder.Surface(3, 14, (t, u) => Sole(0.09f + 0.1f * t, u) + new Vector3(0.002f * Mathf.Sin(u * 2f * Mathf.PI), 0f, 0.002f * Mathf.Cos(u * 2f * Mathf.PI)), _ => Rigid(paw), Trim, true);
                // Skates get a blade made of two surfaces 0.008 apart with opposite winding. It
                // dips to 0.042 below centre at mid-length and runs 0.015 past the +z end.
                // Snowshoes instead get a flat ring frame 0.012 below, spanning 67% to 100% of an
                // enlarged outline.
                if (skate)
                    foreach (var face in new[] { -1f, 1f })
                        builder.Surface(6, 3, (t, u) => center + new Vector3(face * 0.004f, -0.018f - 0.024f * u * Mathf.Sin(t * Mathf.PI), Mathf.Lerp(-length, length + 0.015f, t)),
                                        _ => Rigid(paw), Trim, face < 0f);
                else builder.Surface(4, 16, (t, u) => center + new Vector3(width * Mathf.Sin(u * 2f * Mathf.PI) * Mathf.Lerp(0.67f, 1f, t), -0.012f, (length + 0.018f) * Mathf.Cos(u * 2f * Mathf.PI) * Mathf.Lerp(0.67f, 1f, t)), _ => Rigid(paw), Trim);
            }
    }

    /// <summary>
    /// Binds a vertex fully to one bone; every part that moves as one piece uses this.
    /// </summary>
    internal static BoneWeight Rigid(int bone) => new() { boneIndex0 = bone, weight0 = 1f };

    /// <summary>
    /// Builds the fitted jacket for chest pieces that have one; returns false so the plain vest is built instead.
    /// </summary>
    private static bool TailoredChest(MeshBuilder builder, FoxRig rig, FoxArmor.Finish finish, string item)
    {
        // dress is decided by the item name: names starting with "Dress" (ordinal, case-sensitive)
        // or exactly "Harvester2".
        var detail = finish.Detail;
        bool dress = item.StartsWith("Dress", StringComparison.Ordinal) || item == "Harvester2";
        bool plate = detail is FoxArmor.Detail.Quilted or FoxArmor.Detail.Ribbed or FoxArmor.Detail.Bone or FoxArmor.Detail.Carapace or FoxArmor.Detail.Flame or FoxArmor.Detail.Protector;
        bool noble = dress || detail is FoxArmor.Detail.Hunter or FoxArmor.Detail.Woven or FoxArmor.Detail.Embla;
        // Any detail outside the plate, noble and Root groups and this list returns false, and
        // Create falls back to the vest.
        if (!plate && !noble && finish.Shape != FoxArmor.Shape.Root &&
            detail != FoxArmor.Detail.Stitched && detail != FoxArmor.Detail.Laced && detail != FoxArmor.Detail.FurRuff &&
            detail != FoxArmor.Detail.Fenris && detail != FoxArmor.Detail.Lox && detail != FoxArmor.Detail.Bear &&
            detail != FoxArmor.Detail.Hunter && detail != FoxArmor.Detail.Vanguard && detail != FoxArmor.Detail.Beaded &&
            detail != FoxArmor.Detail.ShortCape) return false;

        var torso = new TorsoSkin(rig);
        // Every jacket part is skinned with TorsoSkin, and noble turns on the robe flare in
        // Jacket.At.
        var jacket = new Jacket(builder, torso.Weight, noble);
        // The base layer is Lining for plate details or the Root shape, and Body otherwise.
        jacket.Base(plate || finish.Shape == FoxArmor.Shape.Root ? Lining : Body);
        // Order matters: plate details win over the Root shape, and Root wins over noble. noble is
        // still passed to Jacket, so a noble or dress item with a plate detail keeps the robe
        // flare under its plates.
        if (plate) { MetalJacket(jacket, builder, rig, finish); return true; }
        if (finish.Shape == FoxArmor.Shape.Root) { RootJacket(jacket); return true; }
        if (noble) { WovenJacket(jacket, detail, dress); return true; }

        // The remaining details each get their own layering. Stitched gets its own layout only
        // with the Hide shape; otherwise it goes to default.
        switch (detail)
        {
            case FoxArmor.Detail.Stitched when finish.Shape == FoxArmor.Shape.Hide:
                jacket.Panel(0.19f, 0.92f, 79f, .005f, Accent, 0.12f);
                jacket.Ribbon(0.88f, 0.05f, 106f, .013f, Trim);
                jacket.Rivets(0.37f, new[] { -62f, -35f, 0f, 35f, 62f }, .008f, Trim);
                jacket.Rivets(0.69f, new[] { -62f, -35f, 0f, 35f, 62f }, .008f, Trim);
                jacket.Belt(0.42f, .069f, .017f);
                break;
            case FoxArmor.Detail.Laced:
                // Laced gets a 13-tooth fringe over the rear end (t 0.05–0.2).
                jacket.Fringe(0.05f, 0.2f, 103f, .007f, Lining, 13);
                jacket.Ribbon(0.88f, 0.07f, 115f, .01f, Lining);
                jacket.Belt(0.28f, .103f, .015f);
                break;
            case FoxArmor.Detail.Hunter:
                jacket.Panel(0.47f, 0.97f, 83f, .024f, Lining, 0.13f);
                jacket.Panel(0.55f, 0.9f, 72f, .033f, Accent, 0.05f);
                jacket.Belt(0.34f, .083f, .017f);
                foreach (var sign in new[] { -1f, 1f })
                {
                    jacket.Seam(0.43f, 0.99f, sign * 65f, sign * 46f, .029f, .007f, Strap);
                    jacket.Loop(0.81f, sign * 48f, 0.048f, 0.015f, Trim);
                    jacket.Loop(0.63f, sign * 56f, 0.044f, 0.012f, Trim);
                }
                break;
            case FoxArmor.Detail.Fenris:
                // Two stacked fringes with 17 and 19 teeth, plus five laces per side, each
                // stepping 0.038 toward the rear.
                jacket.Fringe(0.66f, 0.96f, 122f, .024f, Lining, 17);
                jacket.Fringe(0.74f, 0.98f, 116f, .036f, Trim, 19);
                jacket.Belt(0.38f, .071f, .013f);
                foreach (var sign in new[] { -1f, 1f })
                    for (int lace = 0; lace < 5; lace++)
                        jacket.Seam(0.31f - 0.038f * lace, 0.5f - 0.029f * lace, sign * (124f - lace * 4f), sign * (83f + lace * 2f),
                                    .016f, .005f, lace % 2 == 0 ? Trim : Accent);
                break;
            case FoxArmor.Detail.FurRuff:
            case FoxArmor.Detail.Lox:
            case FoxArmor.Detail.Bear:
            case FoxArmor.Detail.Vanguard:
                // FurRuff, Lox, Bear and Vanguard share the same layering: two fringes, a lining
                // panel, a diagonal cross strap and a belt.
                jacket.Fringe(0.59f, 0.99f, 120f, .018f, Accent, 15);
                jacket.Fringe(0.68f, 1.01f, 111f, .038f, Trim, 19);
                jacket.Panel(0.1f, 0.67f, 100f, .01f, Lining, 0.18f);
                jacket.CrossStrap(0.2f, 0.91f, .016f, Accent);
                jacket.Belt(0.19f, .08f, .019f);
                break;
            default:
                jacket.Ribbon(0.07f, 0.055f, 106f, .014f, Trim);
                jacket.Ribbon(0.8f, 0.042f, 111f, .014f, Trim, 0.16f);
                jacket.Belt(0.38f, .073f, .014f);
                // Beaded adds a V of beads whose ends reach t = 0.89.
                if (detail == FoxArmor.Detail.Beaded) jacket.Beads(0.89f, 0.2f, 102f, .032f);
                break;
        }
        return true;
    }

    /// <summary>
    /// Plate-group jackets. The torso layers go through the shared Jacket; the shoulder guards use
    /// the builder directly because they are bound rigidly to the shoulder bones rather than
    /// blended by TorsoSkin.
    /// </summary>
    private static void MetalJacket(Jacket fit, MeshBuilder builder, FoxRig rig, FoxArmor.Finish finish)
    {
        var detail = finish.Detail;
        // Ribbed takes this branch only with the Plate shape; otherwise it falls to the scale
        // layout below.
        if (detail == FoxArmor.Detail.Ribbed && finish.Shape == FoxArmor.Shape.Plate)
        {
            // Four bands start 0.155 apart, are each 0.145 long and widen by 4° per band. They
            // alternate Body and Accent, and each carries a raised trim ribbon.
            for (int band = 0; band < 4; band++)
            {
                float start = 0.23f + band * 0.155f;
                fit.Panel(start, start + 0.145f, 75f + band * 4f, 0.023f, band % 2 == 0 ? Body : Accent, 0.13f, 0.017f);
                fit.Ribbon(start + 0.022f, 0.024f, 72f + band * 4f, 0.035f, Trim, 0.09f);
            }
            fit.Rivets(0.84f, new[] { -88f, 88f }, .01f, Trim);
            fit.Belt(0.2f, .071f, .019f);
        }
        else if (detail is FoxArmor.Detail.Flame or FoxArmor.Detail.Drake or FoxArmor.Detail.Protector)
        {
            // Three rows start 0.21 apart and are each 0.2 long. The hem (0.22, or 0.08 for
            // Protector) shifts each row's t = 0 edge at its sides, curving its corners.
            for (int row = 0; row < 3; row++)
            {
                float start = 0.24f + row * 0.21f;
                fit.Panel(start, start + 0.2f, 79f + row * 6, .027f, Body, detail == FoxArmor.Detail.Protector ? 0.08f : 0.22f, 0.024f);
                fit.Ribbon(start + 0.03f, 0.018f, 79f + row * 4f, 0.043f, detail == FoxArmor.Detail.Flame ? Accent : Trim, 0.12f);
            }
            if (detail == FoxArmor.Detail.Protector)
            {
                fit.Fringe(0.65f, 0.99f, 117f, 0.046f, Accent, 17);
                fit.CrossStrap(0.27f, 0.82f, .032f, Trim);
            }
            else if (detail == FoxArmor.Detail.Flame)
            {
                foreach (var sign in new[] { -1f, 1f })
                    fit.Seam(0.34f, 0.9f, sign * 23f, sign * 14f, .055f, .005f, Accent);
                fit.Rivets(0.78f, new[] { -72f, -43f, 43f, 72f }, .008f, Trim);
            }
            fit.Belt(0.17f, .073f, .028f);
        }
        else
        {
            // Scale layout: 6 rows (7 for Quilted) × 8 columns 27.5° apart starting at −105°. Each
            // tile is 23° wide, and odd rows shift by 5°. Tiles step 0.83/rows but are 1/rows
            // long, so rows overlap: with 6 rows the step is about 0.138 and the overlap about
            // 0.028.
            int scaleRows = (detail == FoxArmor.Detail.Quilted ? 7 : 6);
            for (int row = 0; row < scaleRows; row++)
                for (int column = 0; column < 8; column++)
                {
                    float angle = -105f + column * 27.5f + (row % 2 == 1 ? 5f : 0f);
                    float depth = 0.12f + row * (0.83f / scaleRows);
                    // Bone gives every even row Trim.
                    fit.Scale(depth, depth + 1f / scaleRows, angle, angle + 23f, 0.014f,
                              detail == FoxArmor.Detail.Bone && row % 2 == 0 ? Trim : Body);
                }
            if (detail == FoxArmor.Detail.Quilted)
            {
                fit.Panel(0.54f, 0.94f, 56f, .038f, Lining, 0.11f);
                fit.Rivets(0.6f, new[] { -46f, -22f, 22f, 46f }, .006f, Accent);
                fit.Rivets(0.86f, new[] { -46f, -22f, 22f, 46f }, .006f, Accent);
            }
            else
            {
                fit.CrossStrap(0.16f, 0.94f, .031f, Accent);
                fit.Rivets(0.78f, new[] { -80f, -46f, 46f, 80f }, .0065f, Trim);
            }
            fit.Belt(0.33f, .089f, .025f);
        }
        // Each side's pauldron has 2 rows (3 for Flame, Drake and Protector). The rows start 23°
        // apart from 48°, and each spans drop degrees down the flank.
        foreach (var side in new[] { -1f, 1f })
        {
            var shoulder = rig.FindBone(side < 0f ? "FrontShoulder.L" : "FrontShoulder.R");
            bool broad = detail is FoxArmor.Detail.Flame or FoxArmor.Detail.Drake or FoxArmor.Detail.Protector;
            int levels = broad ? 3 : 2;
            for (int row = 0; row < levels; row++)
            {
                float start = 48f + row * 23f;
                float drop = broad ? 43f : 31f;
                // u runs down the flank while the row's t span shifts back by 0.045, so the plate
                // slants. The lift bulges with sin(tπ), shrinks by 0.007 per row and is 0.022
                // higher at the top edge (u = 0).
                Vector3 Pauldron(float t, float u) => fit.At(0.6f + 0.38f * t - 0.045f * u, side * (start + drop * u),
                                                             0.013f + (0.029f - row * 0.007f) * Mathf.Sin(t * Mathf.PI) + 0.022f * (1f - u));
                // The −x side uses reversed winding to mirror the other. The first row is Body and
                // the lower rows are Accent.
                builder.Surface(6, 7, Pauldron, _ => Rigid(shoulder), row == 0 ? Body : Accent, side < 0f);
                // A trim strip over u 0.81–0.93 of each row, nudged 0.004 outward in x on its own
                // side.
                builder.Surface(6, 2, (t, u) => Pauldron(t, 0.81f + 0.12f * u) + Vector3.right * (side * 0.004f),
                                _ => Rigid(shoulder), Trim, side < 0f);
            }
        }
    }

    /// <summary>
    /// Five curling strands per side fan from a wide start angle (71° + 7° per strand) toward the
    /// centre (17° + 17° per strand). Each starts 0.104 further along and ends at 0.98, and curl
    /// bends it 23° mid-way. Two heavier strands per side, a cross strap and a rear fringe finish
    /// the jacket.
    /// </summary>
    private static void RootJacket(Jacket fit)
    {
        foreach (float side in new[] { -1f, 1f })
        {
            for (int strand = 0; strand < 5; strand++)
            {
                float start = 0.07f + strand * 0.104f;
                float arc = 71f + strand * 7f;
                fit.Seam(start, 0.98f, side * arc, side * (17f + strand * 17f), 0.014f + 0.004f * (strand % 2), 0.015f - 0.0011f * strand, strand % 2 == 0 ? Body : Accent, 23f * side);
            }
            fit.Seam(0.13f, 0.46f, side * 107f, side * 45f, .033f, .014f, Trim, -15f * side);
            fit.Seam(0.5f, 0.94f, side * 96f, side * 78f, .039f, .013f, Body, 14f * side);
        }
        fit.CrossStrap(0.19f, 0.86f, .015f, Strap);
        fit.Fringe(0f, 0.23f, 104f, .014f, Lining, 11);
    }

    /// <summary>
    /// Noble and dress jackets, which always get a belt. Dress items get a negative hem, so the
    /// front panel's corners curve the opposite way, plus ribbons and an optional shawl or beads;
    /// the method then returns.
    /// </summary>
    private static void WovenJacket(Jacket fit, FoxArmor.Detail detail, bool dress)
    {
        fit.Belt(0.44f, .073f, .018f);
        if (dress)
        {
            fit.Panel(0.01f, 0.51f, 117f, .012f, Body, -0.13f, .005f);
            fit.Ribbon(0.055f, 0.075f, 113f, .024f, Accent, -0.16f);
            fit.Ribbon(0.135f, 0.034f, 111f, .024f, Trim, -0.13f);
            if (detail == FoxArmor.Detail.Shawl)
            {
                fit.Panel(0.58f, 0.99f, 117f, .028f, Accent, 0.29f);
                fit.Ribbon(0.69f, 0.029f, 114f, .036f, Trim, 0.18f);
                fit.Ribbon(0.6f, 0.021f, 117f, .034f, Trim, 0.26f);
            }
            if (detail == FoxArmor.Detail.Beaded) fit.Beads(0.87f, 0.19f, 106f, .023f);
            return;
        }
        // Caller uses a wider Body panel; the others use a Lining panel.
        fit.Panel(0.03f, 0.91f, detail == FoxArmor.Detail.Caller ? 101f : 82f, .013f, detail == FoxArmor.Detail.Caller ? Body : Lining, 0.23f);
        fit.Panel(0.12f, 0.91f, 47f, .02f, Body, 0.14f);
        // Woven ends in a fringe. The other details get a large lined panel with a trim ribbon,
        // plus a second ribbon at t 0.18.
        if (detail == FoxArmor.Detail.Woven) fit.Fringe(0.63f, 0.98f, 122f, .034f, Lining, 19);
        else
        {
            fit.Panel(0.63f, 1.01f, 113f, .033f, detail == FoxArmor.Detail.Caller ? Accent : Lining, 0.32f);
            fit.Ribbon(0.68f, 0.039f, 111f, .042f, Trim, 0.24f);
            fit.Ribbon(0.18f, 0.027f, 97f, .029f, Trim, 0.16f);
        }
        // Side ties, plus Embla's diagonal lacing.
        foreach (float side in new[] { -1f, 1f })
        {
            fit.Seam(0.1f, 0.74f, side * 49f, side * 35f, .024f, .005f, Trim);
            if (detail == FoxArmor.Detail.Embla)
                for (int lace = 0; lace < 5; lace++)
                {
                    float start = 0.14f + lace * 0.086f;
                    // Each of the five Embla laces is a V, running from 62° out to 75° and back;
                    // the laces are 0.086 apart along the body.
                    fit.Seam(start, start + 0.04f, side * 62f, side * 75f, .022f, .0045f, Trim);
                    fit.Seam(start + 0.04f, start + 0.072f, side * 75f, side * 62f, .022f, .0045f, Trim);
                }
        }
    }

    /// <summary>
    /// Leg-cuff decorations on the tube given by cuff (Greaves' At), bound rigidly to the leg bone.
    /// Root, Fenris and Hunter get three spiral bands, each winding from 40° to 336° over 0.35 of
    /// the leg, with the middle one in Accent. Plate-group details get two pointed plates, and Fur,
    /// Woven and Embla get a top fringe; anything else adds nothing.
    /// </summary>
    private static void TailoredCuff(MeshBuilder builder, Func<float, float, float, Vector3> cuff, int bone, FoxArmor.Finish finish, bool front, float side)
    {
        var detail = finish.Detail;
        if (finish.Shape == FoxArmor.Shape.Root || detail is FoxArmor.Detail.Fenris or FoxArmor.Detail.Hunter)
        {
            for (int band = 0; band < 3; band++)
                builder.Tube(12, t => cuff(0.12f + 0.19f * band + 0.35f * t, 40f + t * 296f, 0.009f), t => Mathf.Lerp(0.006f, 0.004f, t), _ => Rigid(bone), band == 1 ? Accent : Trim);
            return;
        }

        if (detail is FoxArmor.Detail.Quilted or FoxArmor.Detail.Ribbed or FoxArmor.Detail.Bone or FoxArmor.Detail.Carapace or FoxArmor.Detail.Flame or FoxArmor.Detail.Protector)
        {
            float panelWidth = front ? 94f : 70f;
            for (int scale = 0; scale < 2; scale++)
            {
                float start = 0.22f + 0.32f * scale;
                // The plate is centred at 180°, turned 18° toward side. The −0.14·t·|2u−1| term
                // pulls its sides back, so the t = 1 edge forms a point, and it narrows to 67% at
                // t = 0. Front legs use 94° of width and back legs 70°.
                builder.Surface(6, 8, (t, u) => cuff(start + 0.28f * t - 0.14f * t * Mathf.Abs(2f * u - 1f), 180f + side * 18f + (u - 0.5f) * panelWidth * Mathf.Lerp(0.67f, 1f, t), 0.01f + 0.01f * Mathf.Sin(t * Mathf.PI)), _ => Rigid(bone), scale == 0 ? Body : Accent);
                // A thin arched trim tube runs across each plate.
                builder.Tube(5, t => cuff(start + 0.13f + 0.12f * Mathf.Sin(t * Mathf.PI), 180f + side * 18f + (t - 0.5f) * panelWidth * 0.9f, 0.016f), _ => 0.0037f, _ => Rigid(bone), Trim);
            }
            return;
        }
        if (finish.Shape == FoxArmor.Shape.Fur || detail is FoxArmor.Detail.Woven or FoxArmor.Detail.Embla)
            builder.Surface(4, 20, (t, u) => cuff(0.71f + 0.29f * t - 0.071f * Mathf.Cos(u * 14f * Mathf.PI) * (1f - t), u * 360f,
                                                  0.007f + 0.003f * Mathf.Sin(u * 20f * Mathf.PI)), _ => Rigid(bone), Trim);
    }

    /// <summary>
    /// Extra head parts chosen by shape and detail. brow is the headpiece's At, and weight is its
    /// rigid head binding. At most one group is built, because each earlier group returns after its
    /// own parts.
    /// </summary>
    private static void TailoredHead(MeshBuilder builder, FoxArmor.Finish finish, Func<float, float, float, Vector3> brow, Func<Vector3, BoneWeight> weight)
    {
        var detail = finish.Detail;
        if (finish.Shape == FoxArmor.Shape.Root && detail != FoxArmor.Detail.Roots)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                for (int branch = 0; branch < 3; branch++)
                {
                    float start = 0.2f + branch * 0.16f;
                    // Three branches per side start at t 0.2, 0.36 and 0.52 and run to the front,
                    // sweeping 43° inward with a wave. Each branch sits 17° closer to the centre
                    // than the last and tapers from 0.01 to 0.004.
                    builder.Tube(11, t => brow(start + (1f - start) * t, side * (76f - 43f * t + 11f * Mathf.Sin(t * Mathf.PI * 1.5f) - branch * 17f), 0.016f), t => Mathf.Lerp(0.01f, 0.004f, t), weight, branch == 1 ? Accent : Trim);
                }
                // A tapering tine rises up and back on each side.
                builder.Tube(10, t => new Vector3(side * (0.065f + 0.031f * t), 0.52f + 0.103f * t, 0.485f - 0.105f * t + 0.019f * Mathf.Sin(t * Mathf.PI)), t => Mathf.Lerp(0.012f, 0.003f, t), weight, Body);
            }
            return;
        }

        if (detail == FoxArmor.Detail.Caller)
        {
            // Caller gets a raised brow plate over ±57°. Each side then gets a curved horn tube
            // tapering from 0.017 to 0.003, a two-faced sheet along its outer 70% and three side
            // prongs.
            builder.Surface(8, 12, (t, u) => brow(t, Mathf.Lerp(-57f, 57f, u), 0.022f + 0.008f * Mathf.Sin(t * Mathf.PI)), weight, Body);
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 Horn(float t) => new Vector3(side * (0.043f + 0.174f * t), 0.546f + 0.161f * t + 0.019f * Mathf.Sin(t * 3.1f), 0.479f - 0.129f * t);
                builder.Tube(13, Horn, t => Mathf.Lerp(0.017f, 0.003f, Mathf.Pow(t, 1.6f)), weight, Body);
                for (int face = 0; face < 2; face++)
                    builder.Surface(8, 8, (t, u) =>
                    {
                        float bulge = Mathf.Sin(t * Mathf.PI) * u;
                        return Horn(0.3f + 0.7f * t) + new Vector3(side * 0.049f * bulge, 0.066f * bulge * (1f - 0.16f * Mathf.Cos(t * 8f * Mathf.PI)),
                                                                   -0.013f * bulge - 0.004f * face);
                    }, weight, face == 0 ? Body : Trim, (side > 0f) == (face == 0));
                // The prongs start at 0.37, 0.56 and 0.75 along the horn by repeating Horn's
                // formula inline at start.
                for (int r = 0; r < 3; r++)
                {
                    float start = 0.37f + r * 0.19f;
                    builder.Tube(6, t => new Vector3(side * (0.043f + 0.174f * start) + side * 0.061f * t, 0.546f + 0.161f * start + 0.019f * Mathf.Sin(start * 3.1f) + 0.075f * t, 0.479f - 0.129f * start - 0.047f * t),
                                 t => Mathf.Lerp(0.01f, 0.002f, t), weight, Body);
                }
            }
            return;
        }

        if (detail is FoxArmor.Detail.Laced or FoxArmor.Detail.Fenris or FoxArmor.Detail.Hunter or FoxArmor.Detail.Woven or FoxArmor.Detail.Embla)
        {
            // The cord material is Accent for Hunter, Lining for Fenris and Trim otherwise.
            int material = detail == FoxArmor.Detail.Hunter ? Accent : detail == FoxArmor.Detail.Fenris ? Lining : Trim;
            foreach (float side in new[] { -1f, 1f })
            {
                // Side flaps hang down, back and outward. The +x flap uses reversed winding to
                // mirror the other.
                builder.Surface(8, 6, (t, u) => new Vector3(side * Mathf.Lerp(0.044f, 0.093f, u), Mathf.Lerp(0.56f, 0.475f, t) - 0.045f * u * Mathf.Sin(t * Mathf.PI), Mathf.Lerp(0.481f, 0.361f, t) - 0.021f * u),
                                weight, detail == FoxArmor.Detail.Fenris ? Lining : Body, side > 0f);
                builder.Tube(9, t => brow(t, side * (65f + 9f * Mathf.Sin(t * Mathf.PI)), 0.014f), _ => 0.0045f, weight, material);
            }
            // Fenris adds a brow cover over ±66°, thickest at t = 0.
            if (detail == FoxArmor.Detail.Fenris) builder.Surface(8, 12, (t, u) => brow(t, Mathf.Lerp(-66f, 66f, u), 0.024f + 0.021f * (1f - t)), weight, Lining);
            return;
        }

        if (detail is FoxArmor.Detail.Quilted or FoxArmor.Detail.Ribbed or FoxArmor.Detail.Bone or FoxArmor.Detail.Carapace
            or FoxArmor.Detail.Flame or FoxArmor.Detail.Protector or FoxArmor.Detail.Drake)
        {
            // Plate group: a ridge runs along the centre, narrowing to 31% toward its t = 1 end
            // and peaking mid-length. Carapace makes it 1.8 times as wide.
            float width = detail == FoxArmor.Detail.Carapace ? 0.027f : 0.015f;
            builder.Surface(7, 7, (t, u) => new Vector3((2f * u - 1f) * width * Mathf.Lerp(1f, 0.31f, t), Mathf.Lerp(0.578f, 0.482f, t) + 0.022f * Mathf.Sin(t * Mathf.PI) * (1f - Mathf.Abs(2f * u - 1f)), Mathf.Lerp(0.519f, 0.582f, t)),
                            weight, detail == FoxArmor.Detail.Flame ? Accent : Trim);
            foreach (float side in new[] { -1f, 1f })
            {
                // Protector adds a cord per side sweeping from 14° to 52°. Quilted, Flame and
                // Drake add a cheek plate from 67° outward with three studs at 72°.
                if (detail == FoxArmor.Detail.Protector)
                    builder.Tube(8, t => brow(t, side * Mathf.Lerp(14f, 52f, t), 0.031f), _ => 0.007f, weight, Trim);
                else if (detail is FoxArmor.Detail.Quilted or FoxArmor.Detail.Flame or FoxArmor.Detail.Drake)
                {
                    builder.Surface(7, 7, (t, u) => brow(0.15f + 0.76f * t, side * (67f + (32f + 20f * Mathf.Sin(t * Mathf.PI)) * u), 0.011f + 0.024f * Mathf.Sin(t * Mathf.PI)),
                                    weight, detail == FoxArmor.Detail.Quilted ? Lining : Body, side < 0f);
                    for (int rib = 0; rib < 3; rib++)
                        builder.Stone(brow(0.28f + 0.23f * rib, side * 72f, 0.037f), new Vector3(side, 0.5f, 0.25f), 0.007f, weight, detail == FoxArmor.Detail.Flame ? Accent : Trim);
                }
            }
        }
    }

    /// <summary>
    /// Blends each vertex between two adjacent spine bones chosen by its z: Back→Torso up to
    /// −0.045, Torso→Torso2 up to 0.1, then Torso2→Torso3, with full Torso3 at 0.256. InverseLerp
    /// clamps, so points past either end bind fully to the end bone. For example, z = 0 gives Torso
    /// 0.69 and Torso2 0.31.
    /// </summary>
    private readonly struct TorsoSkin
    {
        private readonly int back, torso, ribs, shoulders;

        internal TorsoSkin(FoxRig rig)
        {
            back = rig.FindBone("Back");
            torso = rig.FindBone("Torso");
            ribs = rig.FindBone("Torso2");
            shoulders = rig.FindBone("Torso3");
        }

        internal BoneWeight Weight(Vector3 point)
        {
            if (point.z < -0.045f) return Blend(back, torso, Mathf.InverseLerp(-0.145f, -0.045f, point.z));
            if (point.z < 0.1f) return Blend(torso, ribs, Mathf.InverseLerp(-0.045f, 0.1f, point.z));
            return Blend(ribs, shoulders, Mathf.InverseLerp(0.1f, 0.256f, point.z));
        }

        private static BoneWeight Blend(int from, int to, float t) =>
            new() { boneIndex0 = from, weight0 = 1f - t, boneIndex1 = to, weight1 = t };
    }

    /// <summary>
    /// Accumulates geometry for one mesh: parallel lists of positions, bone weights and fabric
    /// coordinates, one entry per vertex, plus one triangle index list per material. Each call
    /// appends its own vertices, so separate parts never share vertices. Nothing is cleared after
    /// Build.
    /// </summary>
    internal sealed class MeshBuilder
    {
        private readonly List<Vector3> vertices = new();
        private readonly List<BoneWeight> weights = new();
        private readonly List<Vector2> fabric = new();
        private readonly List<int>[] triangles = { new(), new(), new(), new(), new() };

        /// <summary>
        /// Samples point on a (rows + 1) × (columns + 1) grid, with t = row/rows and u =
        /// column/columns, both inclusive from 0 to 1, so the edges land exactly on the end values.
        /// Each vertex's weight is computed from its own position. rows and columns must be at
        /// least 1, or the division gives NaN or infinity.
        /// </summary>
        internal void Surface(int rows, int columns, Func<float, float, Vector3> point, Func<Vector3, BoneWeight> weight, int material,
                              bool reverse = false, Func<float, float, Vector2> fabricPosition = null)
        {
            int first = vertices.Count;
            int stride = columns + 1;
            for (int row = 0; row <= rows; row++)
                for (int column = 0; column <= columns; column++)
                {
                    float t = (float)row / rows, u = (float)column / columns;
                    var position = point(t, u);
                    vertices.Add(position);
                    weights.Add(weight(position));
                    fabric.Add(fabricPosition != null ? fabricPosition(t, u) : Vector2.zero);
                    // The last row and column only add vertices; each cell is emitted from its
                    // first corner.
                    if (row == rows || column == columns) continue;
                    // Vertices are laid out row by row, so stride = columns + 1 reaches the same
                    // column in the next row; columns 18 gives stride 19.
                    int corner = first + row * stride + column;
                    // reverse swaps the winding of both triangles, flipping which side faces out.
                    // Callers use it for mirrored copies and double-faced parts.
                    if (reverse)
                    {
                        Triangle(material, corner, corner + 1, corner + stride);
                        Triangle(material, corner + 1, corner + stride + 1, corner + stride);
                    }
                    else
                    {
                        Triangle(material, corner, corner + stride, corner + 1);
                        Triangle(material, corner + 1, corner + stride, corner + stride + 1);
                    }
                }
        }

        /// <summary>
        /// A small four-sided pyramid: a diamond perpendicular to normal, with half-diagonals of
        /// size and 0.73·size, plus an apex 0.45·size along normal. It has four side triangles and
        /// no base.
        /// </summary>
        internal void Stone(Vector3 center, Vector3 normal, float size, Func<Vector3, BoneWeight> weight, int material)
        {
            normal.Normalize();
            // The reference axis switches to up when normal is within about 27° of ±z, so the
            // cross product never vanishes.
            var reference = Mathf.Abs(normal.z) > 0.89f ? Vector3.up : Vector3.forward;
            var across = Vector3.Cross(normal, reference).normalized * size;
            var along = Vector3.Cross(normal, across).normalized * (0.73f * size);
            int first = vertices.Count;
            foreach (var corner in new[] { center + across, center + along, center - across, center - along, center + normal * (0.45f * size) })
            {
                vertices.Add(corner);
                weights.Add(weight(corner));
                fabric.Add(Vector2.zero);
            }
            for (int i = 0; i < 4; i++) Triangle(material, first + i, first + (i + 1) % 4, first + 4);
        }

        /// <summary>
        /// Sweeps a ring of 8 vertices (7 segments, with the first and last coinciding) along path,
        /// sized by radius(t), built as a reversed Surface.
        /// </summary>
        internal void Tube(int steps, Func<float, Vector3> path, Func<float, float> radius, Func<Vector3, BoneWeight> weight, int material)
        {
            Surface(steps, 7, (t, u) =>
            {
                // The tangent comes from a central difference over ±0.004, clamped to 0–1, so the
                // ends use one-sided differences.
                var tangent = (path(Mathf.Min(1f, t + 0.004f)) - path(Mathf.Max(0f, t - 0.004f))).normalized;
                // The frame's reference swaps to right when the tangent is nearly vertical (|y| >
                // 0.92), so the cross product stays nonzero.
                var side = Vector3.Cross(Mathf.Abs(tangent.y) > 0.92f ? Vector3.right : Vector3.up, tangent).normalized;
                var up = Vector3.Cross(tangent, side);
                float angle = u * 2f * Mathf.PI;
                return path(t) + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius(t);
            }, weight, material, true);
        }

        private void Triangle(int material, int a, int b, int c)
        {
            triangles[material].Add(a);
            triangles[material].Add(b);
            triangles[material].Add(c);
        }

        /// <summary>
        /// Creates the Mesh with one submesh per material list, even empty ones, so each submesh
        /// index equals its material constant. Normals are recalculated per vertex, so separate
        /// parts shade independently at their joins. Flowing meshes then get cloth motion from the
        /// same lists.
        /// </summary>
        internal Mesh Build(string name, bool flowing)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.boneWeights = weights.ToArray();
            mesh.subMeshCount = triangles.Length;
            for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            if (flowing) FoxCape.AddMotion(mesh, triangles, vertices, fabric);
            return mesh;
        }
    }

    /// <summary>
    /// Torso helper for tailored chests. Every part goes through At, shares the TorsoSkin weight
    /// and is layered outward by lift.
    /// </summary>
    private sealed class Jacket
    {
        private readonly MeshBuilder builder;
        private readonly Func<Vector3, BoneWeight> weight;
        private readonly bool robe;

        internal Jacket(MeshBuilder builder, Func<Vector3, BoneWeight> weight, bool robe)
        {
            this.builder = builder;
            this.weight = weight;
            this.robe = robe;
        }

        /// <summary>
        /// Reshapes Thorax with a base lift of 0.01. flank (|sin angle|) and middle (sin πt) pinch
        /// the width by up to 7.5% mid-body, move the flanks toward +z at t = 1 and −z at t = 0,
        /// and lower them mid-body. robe adds a rear flare weighted by flank, so the centre line
        /// keeps its position; for example, at 90° and t = 0 the point drops 0.059 and moves 0.054
        /// along −z.
        /// </summary>
        internal Vector3 At(float t, float angle, float lift)
        {
            var point = Thorax(t, angle, lift + 0.01f);
            float flank = Mathf.Abs(Mathf.Sin(angle * Mathf.Deg2Rad));
            float middle = Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
            point.x *= 1f - 0.075f * middle;
            point.z += 0.043f * flank * t * t - 0.038f * flank * (1f - t) * (1f - t);
            point.y -= 0.012f * flank * middle;
            if (robe)
            {
                float flare = (1f - Mathf.SmoothStep(0f, 1f, t * 2.8f)) * flank;
                point.y -= 0.059f * flare;
                point.z -= 0.054f * flare;
                point.x *= 1f + 0.16f * flare;
            }
            return point;
        }

        /// <summary>
        /// The base covers t 0.04–0.98 and is wider for robes (±118° instead of ±109°).
        /// </summary>
        internal void Base(int material) => Panel(0.04f, 0.98f, robe ? 118f : 109f, 0f, material, 0.1f);

        /// <summary>
        /// A 9 × 22 surface spanning from→to over ±arc. hem moves the t = 0 edge by hem·edge², so
        /// its corners curve, and a negative hem curves them the other way; hem 0.12 shifts the
        /// corners by 0.12 and the centre by 0. crown puffs the middle along t, 48% less at the
        /// sides.
        /// </summary>
        internal void Panel(float from, float to, float arc, float lift, int material, float hem = 0f, float crown = 0f)
        {
            builder.Surface(9, 22, (t, u) =>
            {
                float across = 2f * u - 1f;
                float edge = Mathf.Abs(across);
                return At(Mathf.Lerp(from, to, t) + (1f - t) * hem * edge * edge, across * arc, lift + crown * Mathf.Sin(t * Mathf.PI) * (1f - 0.48f * edge));
            }, weight, material);
        }

        /// <summary>
        /// scallop shifts the band by scallop·|2u−1|^1.6, so its sides curve while the centre stays
        /// at start.
        /// </summary>
        internal void Ribbon(float start, float width, float arc, float lift, int material, float scallop = 0f)
        {
            builder.Surface(3, 22, (t, u) => At(start + width * t + scallop * Mathf.Pow(Mathf.Abs(2f * u - 1f), 1.6f), Mathf.Lerp(-arc, arc, u), lift), weight, material);
        }

        /// <summary>
        /// One scale tile. Its t = 0 edge is shifted by up to 0.033 at the sides, so the centre
        /// juts out as a point; that edge is also narrowed to 70% and raised by 0.019.
        /// </summary>
        internal void Scale(float from, float to, float left, float right, float lift, int material)
        {
            builder.Surface(4, 4, (t, u) => At(Mathf.Lerp(from, to, t) + 0.033f * Mathf.Abs(2f * u - 1f) * (1f - t),
                                               Mathf.Lerp(left, right, 0.5f + (u - 0.5f) * Mathf.Lerp(0.7f, 1f, t)), lift + 0.019f * (1f - t)), weight, material);
        }

        /// <summary>
        /// tooth is a triangle wave that is 0 between teeth and 1 at each point, with 4 columns per
        /// tooth, so 13 teeth give 52 columns. The t = 0 edge is pulled back by 0.074 between
        /// teeth, so only the points reach from; the lift at that edge grows with tooth.
        /// </summary>
        internal void Fringe(float from, float to, float arc, float lift, int material, int teeth)
        {
            builder.Surface(6, teeth * 4, (t, u) =>
            {
                float tooth = 1f - Mathf.Abs(Mathf.Repeat(u * teeth, 1f) * 2f - 1f);
                return At(Mathf.Lerp(from + 0.074f * (1f - tooth), to, t), Mathf.Lerp(-arc, arc, u), lift + (1f - t) * (0.008f + 0.012f * tooth));
            }, weight, material);
        }

        /// <summary>
        /// A rope from (from, a) to (to, b), built as a 10-step Tube. curl adds a sin(πt) bow
        /// mid-way, and the radius tapers to 64%.
        /// </summary>
        internal void Seam(float from, float to, float a, float b, float lift, float radius, int material, float curl = 0f)
        {
            builder.Tube(10, t => At(Mathf.Lerp(from, to, t), Mathf.Lerp(a, b, t) + curl * Mathf.Sin(t * Mathf.PI), lift),
                         t => radius * Mathf.Lerp(0.9f, 0.64f, t), weight, material);
        }

        /// <summary>
        /// Each rivet sits 0.039 out at the given t and faces radially along (sin, cos) of its
        /// angle.
        /// </summary>
        internal void Rivets(float position, float[] angles, float size, int material)
        {
            foreach (float angle in angles)
            {
                float radians = angle * Mathf.Deg2Rad;
                builder.Stone(At(position, angle, 0.039f), new Vector3(Mathf.Sin(radians), Mathf.Cos(radians), 0.12f), size, weight, material);
            }
        }

        /// <summary>
        /// The belt is a wide Strap ribbon, two Accent stripes at 12% and 77% of its width and a
        /// buckle loop at 70% on the 96° side. All of them share the 0.025 scallop, so they curve
        /// together.
        /// </summary>
        internal void Belt(float from, float width, float lift)
        {
            Ribbon(from, width, 125f, lift, Strap, 0.025f);
            Ribbon(from + width * 0.12f, 0.012f, 116f, lift + 0.004f, Accent, 0.025f);
            Ribbon(from + width * 0.77f, 0.012f, 116f, lift + 0.004f, Accent, 0.025f);
            Loop(from + width * 0.7f, 96f, lift + 0.021f, 0.021f, Trim);
        }

        /// <summary>
        /// A diagonal band sweeps from −96° at from to 96° at to, 23° wide, with a seam running
        /// along it.
        /// </summary>
        internal void CrossStrap(float from, float to, float lift, int material)
        {
            builder.Surface(14, 3, (t, u) => At(Mathf.Lerp(from, to, t), Mathf.Lerp(-96f, 96f, t) + (u - 0.5f) * 23f, lift), weight, material);
            Seam(from, to, -108f, 84f, lift + 0.003f, 0.005f, Trim);
        }

        /// <summary>
        /// An ellipse in (t, angle) space: ±2.15·radius along the body and ±645·radius degrees
        /// around it. For example, radius 0.021 spans ±0.045 in t and ±13.5°.
        /// </summary>
        internal void Loop(float t, float angle, float lift, float radius, int material)
        {
            builder.Tube(14, u => At(t + Mathf.Cos(2f * Mathf.PI * u) * radius * 2.15f, angle + Mathf.Sin(2f * Mathf.PI * u) * radius * 645f, lift),
                         _ => 0.004f, weight, material);
        }

        /// <summary>
        /// A V of 15 beads over ±arc: the centre reaches from − depth and the ends reach from,
        /// following a Lining ribbon with the same curve. i = 0, ±3 and ±6 are the larger Accent
        /// beads, since C# % gives 0 for negative multiples.
        /// </summary>
        internal void Beads(float from, float depth, float arc, float lift)
        {
            Ribbon(from - depth, 0.025f, arc, lift, Lining, depth);
            for (int i = -7; i <= 7; i++)
            {
                float angle = i * (arc / 7f);
                var bead = At(from - depth + depth * Mathf.Pow(Mathf.Abs(i) / 7f, 1.6f), angle, lift + 0.006f);
                builder.Stone(bead, new Vector3(angle / 85f, 1f, 0.3f), i % 3 == 0 ? 0.012f : 0.008f, weight, i % 3 == 0 ? Accent : Trim);
            }
        }
    }
}
