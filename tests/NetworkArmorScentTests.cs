/*
 * Pins down the rules beneath the fox jobs: how the local pose is packed into a Vector3 and
 * published, and how a remote replica predicts from snapshots or rejects them. It also covers how
 * an item name and variant pick an armour finish, and how armour pieces react to motion and to
 * other slots. The scent pulse is tested against its key, cooldown and graphics device, and the
 * seat-track and rig loaders against their binary data. Private members are reached by reflection
 * through the Private flags and Host.Field. A sentinel pose written before each frame shows
 * whether that frame published.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ValheimFox.Tests;

/// <summary>The rules under the network, armour, scent and rig jobs.</summary>
public class NetworkArmorScentTests
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// NextPublished returns this value unchanged when a frame publishes nothing, so no real pose
    /// may equal it.
    /// </summary>
    private static readonly Vector3 Unpublished = new(-7f, -7f, -7f);

    private static ZDO Zdo(Player player) => player.GetComponent<ZNetView>().GetZDO();

    /// <summary>Runs one frame and returns the pose published in it, or Unpublished.</summary>
    private static Vector3 NextPublished(ZDO zdo, float frame = Host.Frame)
    {
        // Overwriting first lets a frame that publishes nothing be told apart from one that
        // republishes the same pose.
        zdo.Set(JobTests.PoseKey, Unpublished);
        Engine.RunFrame(frame);
        zdo.GetVec3(JobTests.PoseKey, out var pose);
        return pose;
    }

    /// <summary>
    /// The network's private replicas dictionary, keyed by remote player as ReplicaRig indexes it.
    /// </summary>
    private static IDictionary Replicas() => Host.Field<IDictionary>(Host.Field<FoxNetwork>(Host.Plugin, "network"), "replicas");

    /// <summary>
    /// Follows a remote player's replica to its avatar and from there to the FoxRig that plays its
    /// clips.
    /// </summary>
    private static FoxRig ReplicaRig(Player remote) => Host.Field<FoxRig>(Host.Field<FoxAvatar>(Replicas()[remote], "avatar"), "rig");

    /// <summary>
    /// Adds a remote at x = 3 and marks its ZDO as a fox with the given pose. It then runs one
    /// frame so a replica exists before the caller looks it up.
    /// </summary>
    private static (Player, ZDO) RemoteFox(Vector3 pose)
    {
        var remote = World.AddRemotePlayer(2, new Vector3(3f, 0f, 0f));
        var zdo = Zdo(remote);
        zdo.Set(JobTests.FormKey, true);
        zdo.Set(JobTests.PoseKey, pose);
        Host.Run(1);
        return (remote, zdo);
    }

    private static void Equip(Player player, string item) => player.EquipItem(Host.Give(player, item));

    /// <summary>
    /// Single fails unless exactly one piece carries the "Fox &lt;slot&gt; " prefix.
    /// </summary>
    private static SkinnedMeshRenderer Piece(Player player, string slot) =>
        player.transform.Find("ValheimFoxVisual").GetComponentsInChildren<SkinnedMeshRenderer>().Single(piece => piece.name.StartsWith("Fox " + slot + " "));

    /// <summary>
    /// Holds the key for exactly one frame, so each call counts as one press.
    /// </summary>
    private static void Press(KeyCode key)
    {
        Input.heldKeys.Add(key);
        Host.Run(1);
        Input.heldKeys.Clear();
    }

    [Fact]
    public void PoseIsPackedAndPublishedOnChangeOrEveryTenthSecond()
    {
        using var host = new Host();
        var player = host.Enter();
        var zdo = Zdo(player);
        // Right after a publish, only a pose change may publish in the next frame.
        for (var i = 0; i < 10 && NextPublished(zdo) == Unpublished; i++) { }
        // Starting to run changes the clip, which must publish in that same frame with a rate of
        // 0.
        player.velocity = new Vector3(0f, 0f, 6.5f);
        var run = NextPublished(zdo);
        var (clip, generation, phase, _) = Host.Rig.Playback;
        // x holds the clip in its low 8 bits with the low 16 bits of the generation above them.
        // For example, generation 3 and clip 2 give 3 × 256 + 2 = 770, which stays below 2^24 and
        // so is exact in a float.
        Assert.Equal(("run", ((generation & 0xFFFF) << 8) | clip, phase, 0f), (Host.Clip, (int)run.x, run.y, run.z));

        // With the clip unchanged over 50 frames, publishes come 8 to 10 times, never closer than
        // 0.0999 s apart, and each carries a positive rate.
        var steady = Enumerable.Range(0, 50).Select(_ => (pose: NextPublished(zdo), time: Time.time)).Where(frame => frame.pose != Unpublished).ToList();
        Assert.InRange(steady.Count, 8, 10);
        Assert.All(steady.Zip(steady.Skip(1)), pair => Assert.True(pair.Second.time - pair.First.time > 0.0999f));
        Assert.All(steady, frame => Assert.True(frame.pose.z > 0f));

        // Wrapping past 16 bits would need 65536 clip changes, so the count is set close to it.
        typeof(FoxRig).GetField("generation", Private).SetValue(Host.Rig, 0xFFFF);
        // Stopping changes the clip and bumps the generation from 0xFFFF, which wraps to 0 in 16
        // bits, so x is the bare clip number.
        player.velocity = Vector3.zero;
        var idle = NextPublished(zdo);
        Assert.Equal(("idle", Host.Rig.Playback.clip), (Host.Clip, (int)idle.x));

        // Leaving fox form clears the form flag in the ZDO.
        Plugin.SetSpeciesForNewCharacter(player, false);
        Host.Run(1);
        Assert.False(zdo.GetBool(JobTests.FormKey));
    }

    [Fact]
    public void PoseRateIsClampedToZeroToEightCyclesPerSecond()
    {
        using var host = new Host();
        var player = host.Enter();
        var zdo = Zdo(player);
        // Drawing from idle is a pose change that jumps the phase up to 0.27, so its rate must still be 0.
        (player.drawingBow, player.drawPercentage) = (true, 0.9f);
        // Frames of 0.01 s make a tenth of a second span 10 frames.
        var drawn = NextPublished(zdo, 0.01f);
        Assert.Equal(("bow_draw", 0f), (Host.Clip, drawn.z));
        var rates = new List<float>();
        var (from, to, frame) = (0.9f, 0f, 0);
        for (var i = 0; i < 200 && rates.Count < 6; i++)
        {
            // The draw holds until the next publish is due (0.1 s is 10 frames of 0.01 s), then
            // moves 0.135 of the clip in each frame, 13.5 cycles/s, alternately up and down.
            frame++;
            player.drawPercentage = frame < 10 ? from : frame == 10 ? (from + to) / 2f : to;
            var pose = NextPublished(zdo, 0.01f);
            if (pose == Unpublished) continue;
            rates.Add(pose.z);
            (from, to, frame) = (to, from, 0);
        }
        // Six publishes are collected. Upward moves at 13.5 cycles/s must come out clamped to 8,
        // and downward moves must not go below 0.
        Assert.Equal(6, rates.Count);
        Assert.All(rates, rate => Assert.InRange(rate, 0f, 8f));
        Assert.Contains(8f, rates);
    }

    /// <summary>
    /// Each row is a snapshot the replica must ignore: x = 2^24 is one past the 24 packed bits, x =
    /// -1 is negative, and a NaN phase or an infinite rate cannot be played.
    /// </summary>
    [Theory]
    [InlineData(16777216f, 0.9f, 0f)]
    [InlineData(-1f, 0.9f, 0f)]
    [InlineData(0f, float.NaN, 0f)]
    [InlineData(0f, 0.9f, float.PositiveInfinity)]
    public void ReplicaPredictsBrieflyAndIgnoresABadSnapshot(float x, float y, float z)
    {
        using var host = new Host();
        host.Enter();
        // From phase 0.2 at 2 cycles/s, 0.28 is 0.2 plus 0.04 s of prediction. After more frames,
        // prediction stops at 0.16 s and holds at 0.2 + 2 × 0.16 = 0.52.
        var (remote, zdo) = RemoteFox(new Vector3(Host.Rig.Playback.clip, 0.2f, 2f));
        var rig = ReplicaRig(remote);
        Host.Run(2);
        Assert.Equal(0.28f, rig.Playback.phase, 3);
        Host.Run(10);
        Assert.Equal(0.2f + 2f * 0.16f, rig.Playback.phase, 3);

        // A bad snapshot leaves the replica where it was, still at 0.52.
        zdo.Set(JobTests.PoseKey, new Vector3(x, y, z));
        Host.Run(1);
        Assert.Equal(0.52f, rig.Playback.phase, 3);
    }

    [Fact]
    public void ReplicaFallsBackToIdleOrDeathAndIsDroppedWithTheWorld()
    {
        using var host = new Host();
        var player = host.Enter();
        player.velocity = new Vector3(0f, 0f, 6.5f);
        Host.Run(1);
        var (remote, zdo) = RemoteFox(new Vector3(Host.Rig.Playback.clip, 0.5f, 0f));
        var rig = ReplicaRig(remote);
        Assert.Equal("run", rig.Animation);
        // Clip number 255 with generation 0 must fall back to idle, and a dead remote plays death.
        zdo.Set(JobTests.PoseKey, new Vector3(255f, 0.5f, 0f));
        Host.Run(1);
        Assert.Equal("idle", rig.Animation);
        remote.dead = true;
        Host.Run(1);
        Assert.Equal("death", rig.Animation);

        // The remote player outlives the connection here, so only the world check can drop it.
        UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        Host.Run(1);
        // Destroying ZNet must empty the replicas dictionary and remove the fox visual from the
        // remote, which still exists.
        Assert.Empty(Replicas());
        Assert.Null(remote.transform.Find("ValheimFoxVisual"));
    }

    /// <summary>
    /// An in-range variant of CapeLinen gets its own colour. Variant -1, an unknown cape and the
    /// ArmorCapeLinen name all get the same Plain default.
    /// </summary>
    [Theory]
    [InlineData("CapeLinen", "Cape", 9, "Plain", 0x614962u)]
    [InlineData("CapeLinen", "Cape", -1, "Plain", 0xB2A084u)]
    [InlineData("SP_ArmorTunic2", "Chest", 0, "ShortCape", 0x465E83u)]
    [InlineData("ArmorDress5", "Chest", 0, "Shawl", 0x465E83u)]
    [InlineData("ArmorTunic6", "Chest", 0, "Beaded", 0x783434u)]
    [InlineData("ArmorDress3", "Chest", 0, "Beaded", 0x7F6049u)]
    [InlineData("ArmorTunic4", "Chest", 0, "Stitched", 0x783434u)]
    [InlineData("ArmorTunic8", "Chest", 0, "ShortCape", 0xC1A13Fu)]
    [InlineData("ArmorDress10", "Chest", 0, "Dress", 0xB2A084u)]
    [InlineData("FW_HelmetRootCrown", "Head", 0, "Roots", 0x735A38u)]
    [InlineData("ArmorRootChest", "Chest", 0, "Plain", 0x534834u)]
    [InlineData("ArmorBerserkerUndeadChest", "Chest", 0, "Bone", 0x66564Au)]
    [InlineData("ArmorBerserkerChest", "Chest", 0, "Bear", 0x52413Au)]
    [InlineData("HelmetDeepNorthHeavy", "Head", 0, "Protector", 0x34536Du)]
    [InlineData("ArmorDeepNorthChest", "Chest", 0, "FurRuff", 0x837569u)]
    [InlineData("ArmorMageChest_Ashlands", "Chest", 0, "Embla", 0x344E66u)]
    [InlineData("ArmorMageChest", "Chest", 0, "Woven", 0x703731u)]
    [InlineData("IceShoes", "Utility", 0, "Snowshoe", 0x614E3Bu)]
    [InlineData("TrinketSilverDamage", "Trinket", 0, "Charm", 0x58646Eu)]
    [InlineData("BeltOfMystery", "Utility", 0, "Charm", 0x77543Du)]
    [InlineData("CapeOfMystery", "Cape", 0, "Plain", 0xB2A084u)]
    // Only one of Armor, Helmet or Cape is stripped, so this is an unknown cape, not Linen.
    [InlineData("ArmorCapeLinen", "Cape", 6, "Plain", 0xB2A084u)]
    public void ItemNameAndVariantPickTheFinish(string item, string slot, int variant, string detail, uint body)
    {
        // ItemKey reduces the name to a key, then Appearance picks a Finish from key, slot and
        // variant; both are private statics called by reflection.
        var key = typeof(FoxArmor).GetMethod("ItemKey", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { item });
        var finish = (FoxArmor.Finish)typeof(FoxArmor).GetMethod("Appearance", BindingFlags.Static | BindingFlags.NonPublic)
            .Invoke(null, new[] { key, Enum.Parse<FoxArmor.Slot>(slot), variant });
        // The Color32 bytes are packed as 0xRRGGBB to compare with the hex value in each row.
        Color32 color = finish.Body;
        Assert.Equal((detail, body), (finish.Detail.ToString(), (uint)(color.r << 16 | color.g << 8 | color.b)));
    }

    [Fact]
    public void ShortCapeTunicSwaysUnlessACapeIsWorn()
    {
        using var host = new Host();
        var player = host.Enter();
        Equip(player, "ArmorTunic2");
        Host.Run(1);
        var chest = Piece(player, "Chest");
        Assert.Equal(2, chest.sharedMesh.blendShapeCount);
        for (var frame = 0; frame < 30; frame++)
        {
            // Curving at 200°/s turns the fox, which swings the capelet as well as lifting it.
            player.velocity = Quaternion.Euler(0f, frame * 4f, 0f) * new Vector3(0f, 0f, 6.5f);
            Host.Run(1);
        }
        // Both blend shapes pass 10 while curving at speed and settle under 0.5 after 200 still
        // frames.
        Assert.True(Mathf.Abs(chest.GetBlendShapeWeight(0)) > 10f && chest.GetBlendShapeWeight(1) > 10f);
        player.velocity = Vector3.zero;
        Host.Run(200);
        Assert.True(Mathf.Abs(chest.GetBlendShapeWeight(0)) < 0.5f && Mathf.Abs(chest.GetBlendShapeWeight(1)) < 0.5f);

        // Wearing a real cape rebuilds the chest: the old renderer is destroyed, the new chest has
        // no blend shapes and the cape piece carries two.
        Equip(player, "CapeDeerHide");
        Host.Run(1);
        Assert.False(chest);
        Assert.Equal((0, 2), (Piece(player, "Chest").sharedMesh.blendShapeCount, Piece(player, "Cape").sharedMesh.blendShapeCount));
    }

    [Fact]
    public void IceShoesAreBuiltOnThePaws()
    {
        using var host = new Host();
        var player = host.Enter();
        Equip(player, "IceShoes");
        Host.Run(1);
        var shoes = Piece(player, "Utility");
        // Ice shoes stay between heights 0 and 0.06 and are skinned only to the four paw bones.
        Assert.All(shoes.sharedMesh.vertices, vertex => Assert.InRange(vertex.y, 0f, 0.06f));
        Assert.Equal(new[] { "FF.L", "FF.R", "FFB.L", "FFB.R" }, shoes.sharedMesh.boneWeights.Select(weight => shoes.bones[weight.boneIndex0].name).Distinct().Order());
    }

    [Fact]
    public void LampFollowsTheFoxHeadAndReturnsToItsNativePose()
    {
        using var host = new Host();
        var player = host.Enter();
        Equip(player, "HelmetDverger");
        // The light's native local position and rotation are captured before the first fox frame
        // moves it.
        var lamp = player.GetComponentInChildren<Light>(true).transform;
        var native = (lamp.localPosition, lamp.localRotation);
        Host.Run(1);
        var head = Utils.FindChild(player.transform.Find("ValheimFoxVisual"), "Head");
        // The lamp's position in head space is recorded while idle and must match to 1e-4 after 13
        // running frames; it also sits below 1 m.
        var onHead = head.InverseTransformPoint(lamp.position);
        Assert.True(lamp.position.y < 1f);
        player.velocity = new Vector3(0f, 0f, 6.5f);
        Host.Run(13);
        Assert.True(Vector3.Distance(onHead, head.InverseTransformPoint(lamp.position)) < 1e-4f);

        // Leaving fox form must restore exactly the native local pose.
        Plugin.SetSpeciesForNewCharacter(player, false);
        Host.Run(1);
        Assert.Equal(native, (lamp.localPosition, lamp.localRotation));
    }

    [Fact]
    public void ScentPulsesOncePerPressAndWaitsOutItsCooldown()
    {
        using var host = new Host();
        host.Enter();
        var messages = MessageHud.instance.messages;
        messages.Clear();
        // Holding N for 10 frames still pulses once. With no wildlife the pulse reports so, yet it
        // still starts the cooldown.
        Input.heldKeys.Add(KeyCode.N);
        Host.Run(10);
        Input.heldKeys.Clear();
        Assert.Equal(new[] { "No nearby wildlife" }, messages);

        World.Spawn<Character>("Deer", new Vector3(5f, 0f, 5f));
        Host.Run(213);
        // 4.46 s after the pulse, 10.54 s of the cooldown are left.
        Press(KeyCode.N);
        // 4.46 + 10.54 gives a 15 s cooldown; the 10.54 s left is shown rounded up to 11, and
        // nothing is drawn.
        Assert.Equal("Scent ready in 11s", messages.Last());
        Assert.Empty(Camera.main.GetCommandBuffers(CameraEvent.BeforeImageEffects).SelectMany(buffer => buffer.draws));

        // After 530 more frames the cooldown has run out and the deer is highlighted.
        Host.Run(530);
        Press(KeyCode.N);
        Assert.Equal("Following scents", messages.Last());
        Assert.NotEmpty(Camera.main.GetCommandBuffers(CameraEvent.BeforeImageEffects).Single().draws);
    }

    [Fact]
    public void ScentKeyIsReadFromTheConfig()
    {
        // The config is written before the plugin loads, so the scent key is M and N does nothing.
        using var host = new Host(beforeLoad: () =>
            File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "examplemodder.valheim.fox.cfg"), "[Controls]\nScent pulse = M\n"));
        host.Enter();
        World.Spawn<Character>("Deer", new Vector3(5f, 0f, 5f));
        var messages = MessageHud.instance.messages;
        messages.Clear();
        Press(KeyCode.N);
        Assert.Empty(messages);
        Press(KeyCode.M);
        Assert.Equal(new[] { "Following scents" }, messages);
    }

    [Fact]
    public void NoGraphicsDeviceBuildsNoScent()
    {
        // With a Null graphics device the scent field stays null and a press shows no pulse.
        using var host = new Host(GraphicsDeviceType.Null);
        host.Enter();
        World.Spawn<Character>("Deer", new Vector3(5f, 0f, 5f));
        Assert.Null(Host.Field<FoxScent>(Host.Plugin, "scent"));
        Press(KeyCode.N);
        Assert.DoesNotContain("Following scents", MessageHud.instance.messages);
    }

    /// <summary>
    /// Raw-deflates the shorts' bytes in memory order; the using block closes the DeflateStream so
    /// its final block is written before ToArray.
    /// </summary>
    private static byte[] Deflate(short[] values)
    {
        var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal)) deflate.Write(MemoryMarshal.AsBytes(values.AsSpan()));
        return output.ToArray();
    }

    [Fact]
    public void SeatTrackSumsItsStoredDifferencesAndRefusesShortData()
    {
        // One vertex (position, then normal) in three frames; frames after the first are differences.
        short[] stored = { 100, 32767, -5, 1, 2, 3, 5, 1, 0, 0, 0, -1, -10, 0, 5, 0, 0, 0 };
        var (vertices, normals) = (new Vector3[1], new Vector3[1]);
        void Sample(FoxSeatDeformation.Track track, int frame) => track.Sample(new[] { Vector3.zero }, new[] { Vector3.up }, vertices, normals, frame, frame, 0f);
        // Frame 2 adds the summed frames onto base vertex zero and normal up, scaled 0.5 for
        // positions and 1 for normals. So x = (100 + 5 − 10) × 0.5 = 47.5, and y = 32767 + 1 kept
        // in 16 bits is −32768, × 0.5 = −16384. The normal is (1, 2, 2) + up = (1, 3, 2).
        Sample(new FoxSeatDeformation.Track(1, 3, 0.5f, 1f, Deflate(stored)), 2);
        Assert.Equal((new Vector3(47.5f, -16384f, 0f), new Vector3(1f, 3f, 2f)), (vertices[0], normals[0]));

        // Declaring four frames over three frames of data throws EndOfStreamException even when
        // only frame 0 is sampled.
        var tooShort = new FoxSeatDeformation.Track(1, 4, 0.5f, 1f, Deflate(stored));
        Assert.Throws<EndOfStreamException>(() => Sample(tooShort, 0));
    }

    [Theory]
    [InlineData(-2)]
    [InlineData(1)]
    [InlineData(2)]
    public void RigRefusesABoneWhoseParentIsNotEarlier(int parent)
    {
        using var host = new Host();
        // Builds a FoxRig through its private constructor and feeds its private Load a two-bone
        // stream. Each bone is an int name length, the UTF-8 name, an int parent index and ten
        // floats.
        var rig = (FoxRig)typeof(FoxRig).GetConstructor(Private, new[] { typeof(Transform), typeof(int), typeof(int) })
            .Invoke(new object[] { new GameObject("Holder").transform, 0, 3 });
        var data = new MemoryStream();
        var writer = new BinaryWriter(data);
        // Head is bone 1, so its parent must come before it; −2, itself (1) and a later index (2)
        // are all refused with the same message.
        foreach (var (name, boneParent) in new[] { ("Root", -1), ("Head", parent) })
        {
            writer.Write(name.Length);
            writer.Write(Encoding.UTF8.GetBytes(name));
            writer.Write(boneParent);
            foreach (var value in new[] { 0f, 0f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f }) writer.Write(value);
        }
        data.Position = 0;
        var load = typeof(FoxRig).GetMethod("Load", Private).CreateDelegate<Action<BinaryReader, Shader, float>>(rig);
        Assert.Equal("Invalid parent for Head.", Assert.Throws<InvalidDataException>(() => load(new BinaryReader(data), null, 1f)).Message);
    }
}
