/*
 * Drives the fox mod end to end, one test per job. Each test creates its own Host in a using
 * declaration, so the Host is disposed when the test ends. The test then opens the menu or enters
 * the world and acts as a player would, by setting toggles, velocity, keys or items. It advances
 * frames before asserting on the visual, traits, camera, network keys or saved profile. FormKey
 * and PoseKey are shared with NetworkArmorScentTests, which checks the same replicated values in
 * finer detail.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimFox.Tests;

/// <summary>One test for each job in shared/jobs.md, driven through the host as a player would.</summary>
public class JobTests
{
    /// <summary>
    /// ZDO keys for the published fox form (a bool) and pose (a Vector3), hashed from fixed strings
    /// with GetStableHashCode. They are internal so the other test class reads the same integers.
    /// </summary>
    internal static readonly int FormKey = "example.valheim.fox.net.form".GetStableHashCode();
    internal static readonly int PoseKey = "example.valheim.fox.net.pose".GetStableHashCode();

    /// <summary>
    /// Constructing the Host alone must load the plugin: the ready line is logged, the private
    /// network and scent fields are filled, and Harmony holds patches under the mod's id.
    /// </summary>
    [Fact]
    public void StartPatchesTheGameAndLogsReady()
    {
        using var host = new Host();
        Assert.Contains("Valheim Fox ready. Fox is available during character creation.", host.Log.ToString());
        Assert.NotNull(Host.Field<FoxNetwork>(Host.Plugin, "network"));
        Assert.NotNull(Host.Field<FoxScent>(Host.Plugin, "scent"));
        Assert.True(HarmonyLib.Harmony.HasAnyPatches("examplemodder.valheim.fox"));
    }

    [Fact]
    public void SpeciesRowTurnsTheNewCharacterIntoAFoxAndBack()
    {
        using var host = new Host();
        // With gamepad input active, opening the new-character panel is expected to put selection
        // focus on the Viking toggle, as checked below.
        ZInput.instance.gamepadActive = true;
        host.Menu.NewCharacter();
        var panel = host.Menu.m_newCharacterPanel.transform.Find("CusomizationPanel");
        var (viking, fox) = (host.Species("Viking"), host.Species("Fox"));
        Assert.Equal("Species", panel.Find("ValheimFoxSpecies/Sex").GetComponent<TMP_Text>().text);
        Assert.True(viking.isOn);
        Assert.Same(viking, Selectable.selected);

        // Picking Fox turns the preview into a fox and switches Viking off. It fades the sex,
        // skin, hair and beard rows to alpha 0 through their CanvasGroups rather than disabling
        // them, shows the details panel, and links the toggle and name field for up and down
        // navigation.
        fox.isOn = true;
        var preview = host.Menu.GetPreviewPlayer();
        Assert.True(Plugin.IsFoxCharacter(preview));
        Assert.True(preview.transform.Find("ValheimFoxVisual").gameObject.activeSelf);
        Assert.False(viking.isOn);
        Assert.All(new[] { "SexPanel", "SkinPanel", "HairPanel", "BeardPanel" }, row => Assert.Equal(0f, panel.Find(row).GetComponent<CanvasGroup>().alpha));
        Assert.True(panel.Find("ValheimFoxSpeciesDetails").gameObject.activeSelf);
        Assert.Same(host.Menu.m_csNewCharacterName, fox.navigation.selectOnDown);
        Assert.Same(fox, host.Menu.m_csNewCharacterName.navigation.selectOnUp);

        // Switching back undoes each of those changes on the same preview player.
        viking.isOn = true;
        Assert.False(Plugin.IsFoxCharacter(preview));
        Assert.False(preview.transform.Find("ValheimFoxVisual").gameObject.activeSelf);
        Assert.Equal(1f, panel.Find("SkinPanel").GetComponent<CanvasGroup>().alpha);
        Assert.False(panel.Find("ValheimFoxSpeciesDetails").gameObject.activeSelf);

        // Reopening the panel must reset the species to Viking even though Fox was chosen before.
        fox.isOn = true;
        host.Menu.NewCharacter();
        Assert.True(viking.isOn);
        Assert.False(Plugin.IsFoxCharacter(host.Menu.GetPreviewPlayer()));

        // A created fox saves its species in Vixen.fch as a key and value separated by a tab.
        fox.isOn = true;
        host.Menu.m_csNewCharacterName.text = "Vixen";
        host.Menu.CreateCharacter();
        Assert.Contains("examplemodder.valheim.fox.species\tfox", File.ReadAllText(Path.Combine(host.Folder, "Vixen.fch")));
    }

    [Fact]
    public void ReloadedFoxProfileShowsTheFoxPreview()
    {
        // Relies on Enter leaving a fox profile named Vixen in host.Folder. After leaving the
        // world and booting the menu again, one frame after that profile is selected its preview
        // must show the fox and hide the native body mesh.
        using var host = new Host();
        host.Enter();
        World.Leave();
        var menu = World.Boot(host.Folder);
        menu.SelectCharacter(PlayerProfile.Load("Vixen"));
        Host.Run(1);
        var preview = menu.GetPreviewPlayer();
        Assert.True(preview.transform.Find("ValheimFoxVisual").gameObject.activeSelf);
        Assert.True(preview.GetVisual().GetComponentInChildren<SkinnedMeshRenderer>().forceRenderingOff);
    }

    [Fact]
    public void FoxFormReplacesTheNativeModelAndIsReleased()
    {
        using var host = new Host();
        var player = host.Enter();
        var body = player.GetVisual().GetComponentInChildren<SkinnedMeshRenderer>();
        Assert.True(player.transform.Find("ValheimFoxVisual").gameObject.activeSelf);
        Assert.True(body.forceRenderingOff);
        Assert.Equal("idle", Host.Clip);
        // Speed along z picks the gait: 1.5 plays walk, 3.5 trot and 6.5 run.
        foreach (var (speed, clip) in new[] { (1.5f, "walk"), (3.5f, "trot"), (6.5f, "run") })
        {
            player.velocity = new Vector3(0f, 0f, speed);
            Host.Run(1);
            Assert.Equal(clip, Host.Clip);
        }
        // Swimming overrides the gait chosen from speed.
        player.swimming = true;
        Host.Run(1);
        Assert.Equal("swim", Host.Clip);

        // Turning the species off removes the fox visual entirely and lets the native body render
        // again.
        Plugin.SetSpeciesForNewCharacter(player, false);
        Host.Run(1);
        Assert.Null(player.transform.Find("ValheimFoxVisual"));
        Assert.False(body.forceRenderingOff);
    }

    [Fact]
    public void FoxBodyChangesTheTraitsWhileAFox()
    {
        using var host = new Host();
        var player = host.Enter();
        var collider = player.GetComponent<CapsuleCollider>();
        // While a fox, run speed is 15% higher (7 × 1.15 = 8.05), run stamina drain drops from 10
        // to 8, carry weight drops from 300 to 225, and the capsule shrinks to 0.8 tall with its
        // centre at 0.4.
        Assert.Equal(7f * 1.15f, player.m_runSpeed, 4);
        Assert.Equal(8f, player.m_runStaminaDrain, 4);
        Assert.Equal(225f, player.m_maxCarryWeight);
        Assert.Equal((0.8f, 0.3f, new Vector3(0f, 0.4f, 0f)), (collider.height, collider.radius, collider.center));

        Plugin.SetSpeciesForNewCharacter(player, false);
        Host.Run(1);
        Assert.Equal((7f, 10f, 300f), (player.m_runSpeed, player.m_runStaminaDrain, player.m_maxCarryWeight));
        Assert.Equal((1.85f, 0.4f, new Vector3(0f, 0.9f, 0f)), (collider.height, collider.radius, collider.center));
    }

    [Fact]
    public void CameraIsLoweredButNotBelowItsFloor()
    {
        using var host = new Host();
        var player = host.Enter();
        // Camera height is measured from the player's root: 0.92 standing, 0.65 crouching and 1.2
        // while attached, to three decimals.
        float Height() => GameCamera.instance.transform.position.y - player.transform.position.y;
        Assert.Equal(0.92f, Height(), 3);
        player.crouching = true;
        Host.Run(1);
        Assert.Equal(0.65f, Height(), 3);
        player.attached = true;
        Host.Run(1);
        Assert.Equal(1.2f, Height(), 3);
    }

    [Fact]
    public void WeaponIsHeldInTheMouthAndStrikesOnTheNativeHit()
    {
        using var host = new Host();
        var player = host.Enter();
        // The deer stands 1.2 ahead on z, within reach of a strike from the mouth.
        var deer = World.Spawn<Character>("Deer", new Vector3(0f, 0f, 1.2f));
        var sword = Host.Give(player, "SwordIron");
        player.UseItem(player.GetInventory(), sword, false);
        Host.Run(1);
        // The sword's visual, the first child of the right-hand attach point, must sit on the
        // avatar's mouth grip to within 1 mm.
        var visual = Host.Field<VisEquipment>(player, "m_visEquipment").m_rightHand.GetChild(0);
        Assert.True(Vector3.Distance(visual.position, Host.Avatar.MouthGrip.position) < 0.001f);

        Assert.True(player.StartAttack(null, false));
        while (deer.lastHit == null) Host.Run(1);
        // When the native hit arrives, strike_side1 is at phase 0.46 and the hit point lies at the
        // mouth grip.
        Assert.Equal("strike_side1", Host.Clip);
        Assert.Equal(0.46f, Host.Rig.Playback.phase);
        Assert.True(Vector3.Distance(deer.lastHit.m_point, Host.Avatar.MouthGrip.position) < 0.001f);

        while (player.InAttack()) Host.Run(1);
        // The attack must finish before unequipping; with nothing in hand, the next attack plays
        // bite.
        player.UnequipItem(sword);
        Host.Run(1);
        Assert.True(player.StartAttack(null, false));
        Host.Run(1);
        Assert.Equal("bite", Host.Clip);
    }

    [Fact]
    public void BiteUpgradesAreRegisteredAndRaiseTheBite()
    {
        using var host = new Host();
        // The flint upgrade is a registered item with a localised name and a workbench recipe of 5
        // Flint and 2 LeatherScraps. The Bronze, Iron and Silver recipes are found by name and
        // must use the forge.
        var flint = ObjectDB.instance.GetItemPrefab("ValheimFoxBiteFlint");
        var recipe = ObjectDB.instance.m_recipes.Single(candidate => candidate.m_item.gameObject == flint);
        Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
        Assert.Equal(new[] { ("Flint", 5), ("LeatherScraps", 2) }, recipe.m_resources.Select(resource => (resource.m_resItem.name, resource.m_amount)));
        Assert.Equal("Flint Bite Upgrade", Localization.instance.Localize("$item_valheimfox_bite_flint"));
        Assert.All(new[] { "Bronze", "Iron", "Silver" }, tier => Assert.Equal("$piece_forge", ObjectDB.instance.m_recipes.Single(candidate => candidate.name == "Recipe_ValheimFoxBite" + tier).m_craftingStation.m_name));

        var player = host.Enter();
        // Using the upgrade consumes it, stores tier 1 under BiteProgression.TierKey in the custom
        // data, reports the new pierce damage and writes the tier into the saved profile.
        var item = player.GetInventory().AddItem(flint, 1);
        player.UseItem(player.GetInventory(), item, false);
        Assert.Equal("1", player.m_customData[BiteProgression.TierKey]);
        Assert.False(player.GetInventory().ContainsItem(item));
        Assert.Equal("Bite upgraded to 10 pierce damage", MessageHud.instance.messages.Last());
        Assert.Contains(BiteProgression.TierKey + "\t1", File.ReadAllText(Path.Combine(host.Folder, "Vixen.fch")));

        var deer = World.Spawn<Character>("Deer", new Vector3(0f, 0f, 1.2f));
        Assert.True(player.StartAttack(null, false));
        // Stamina reads 96 as soon as the bite starts, and the hit that follows deals 10 pierce
        // and no blunt damage.
        Assert.Equal(96f, player.stamina);
        while (deer.lastHit == null) Host.Run(1);
        Assert.Equal((0f, 10f), (deer.lastHit.m_damage.m_blunt, deer.lastHit.m_damage.m_pierce));
    }

    [Fact]
    public void ArmourIsDrawnFoxShapedAndClearedWhenHidden()
    {
        using var host = new Host();
        var player = host.Enter();
        // Six equipped items must give six fox-shaped renderers, each named with a "Fox " prefix
        // and carrying a non-empty mesh.
        foreach (var name in new[] { "ArmorLeatherChest", "ArmorBronzeLegs", "HelmetDverger", "CapeLinen", "BeltStrength", "TrinketBronzeHealth" })
            player.EquipItem(Host.Give(player, name));
        Host.Run(1);
        var rig = player.transform.Find("ValheimFoxVisual");
        var pieces = rig.GetComponentsInChildren<SkinnedMeshRenderer>().Where(renderer => renderer.name.StartsWith("Fox ")).ToArray();
        Assert.Equal(6, pieces.Length);
        Assert.All(pieces, piece => Assert.True(piece.sharedMesh.vertexCount > 0));
        var cape = pieces.Single(piece => piece.name.StartsWith("Fox Cape"));
        Assert.Equal(0xB2 / 255f * 0.52f, cape.sharedMaterials[0].color.r, 4);

        // A hood's two side flaps, built last, both face away from the head.
        var hood = FoxArmorGeometry.Create(Host.Rig, FoxArmor.Slot.Head, new FoxArmor.Finish(FoxArmor.Shape.Fur, 0, 0), "Hood", false);
        // The last 96 vertices form the two 48-vertex flaps. For each flap, the normals dotted
        // with the x and y offset from height 0.493 on the centre line must sum to more than 0.
        var (points, normals) = (hood.vertices, hood.normals);
        foreach (var flap in new[] { points.Length - 96, points.Length - 48 })
            Assert.True(Enumerable.Range(flap, 48).Sum(i => Vector3.Dot(normals[i], new Vector3(points[i].x, points[i].y - 0.493f, 0f))) > 0f);

        // Twenty running frames lift the cape's second blend shape past 10, and 200 still frames
        // settle it back under 0.5.
        player.velocity = new Vector3(0f, 0f, 6.5f);
        Host.Run(20);
        Assert.True(cape.GetBlendShapeWeight(1) > 10f);
        player.velocity = Vector3.zero;
        Host.Run(200);
        Assert.True(Mathf.Abs(cape.GetBlendShapeWeight(1)) < 0.5f);

        // Leaving fox form destroys every piece; Unity's overloaded bool makes a destroyed
        // renderer read false.
        Plugin.SetSpeciesForNewCharacter(player, false);
        Host.Run(1);
        Assert.All(pieces, piece => Assert.False(piece));
    }

    [Fact]
    public void PawsStepInTheGaitAndMuteTheNativeSteps()
    {
        using var host = new Host();
        var player = host.Enter();
        // Over 100 walking frames, every recorded footstep comes from one of the four paw bones.
        var steps = player.GetComponent<FootStep>().steps;
        player.velocity = new Vector3(0f, 0f, 1.5f);
        Host.Run(100);
        Assert.Equal(new[] { "FF.L", "FF.R", "FFB.L", "FFB.R" }, steps.Select(foot => foot.name).Distinct().Order());
    }

    [Fact]
    public void ScentPulseHighlightsNearbyWildlife()
    {
        using var host = new Host();
        var player = host.Enter();
        // The deer about 7 m away is in range and the wolf at 40 m is not; the skeleton at 3 m is
        // nearer but is not highlighted.
        var deer = World.Spawn<Character>("Deer", new Vector3(5f, 0f, 5f));
        World.Spawn<Character>("Wolf", new Vector3(40f, 0f, 0f));
        World.Spawn<Character>("Skeleton", new Vector3(3f, 0f, 0f));
        Input.heldKeys.Add(KeyCode.N);
        Host.Run(1);
        // The camera holds a single command buffer before image effects, and the deer's renderer
        // is drawn once for each of submeshes 0 and 1.
        var draws = Camera.main.GetCommandBuffers(UnityEngine.Rendering.CameraEvent.BeforeImageEffects).Single().draws;
        Assert.Equal("Following scents", MessageHud.instance.messages.Last());
        Assert.Equal(new[] { 0, 1 }, draws.Select(draw => draw.submesh));
        Assert.All(draws, draw => Assert.Same(deer.GetVisual().GetComponent<Renderer>(), draw.renderer));

        // After enough frames to cover 4 s, the same draw list taken above is found empty, so the
        // highlight has ended.
        Input.heldKeys.Clear();
        Host.Run((int)(4f / Host.Frame) + 1);
        Assert.Empty(draws);
    }

    [Fact]
    public void RemoteFoxIsShownAsAFoxFollowingItsPose()
    {
        using var host = new Host();
        var player = host.Enter();
        // The local fox's published form and pose are copied onto a remote player's ZDO, standing
        // in for replication, and the remote gets its own velocity.
        var remote = World.AddRemotePlayer(2, new Vector3(3f, 0f, 0f));
        var local = player.GetComponent<ZNetView>().GetZDO();
        var zdo = remote.GetComponent<ZNetView>().GetZDO();
        player.velocity = new Vector3(0f, 0f, 6.5f);
        Host.Run(1);
        Assert.True(local.GetBool(FormKey));
        local.GetVec3(PoseKey, out var pose);
        zdo.Set(FormKey, true);
        zdo.Set(PoseKey, pose);
        remote.velocity = new Vector3(0f, 0f, 3f);
        Host.Run(10);
        // The remote shows the fox visual, hides its native body mesh, takes the 0.8 capsule and
        // records no footsteps.
        Assert.True(remote.transform.Find("ValheimFoxVisual").gameObject.activeSelf);
        Assert.True(remote.GetVisual().GetComponentInChildren<SkinnedMeshRenderer>().forceRenderingOff);
        Assert.Equal(0.8f, remote.GetComponent<CapsuleCollider>().height);
        Assert.Empty(remote.GetComponent<FootStep>().steps);
        // The avatar is kept so its destruction can be checked once the remote's form is set back
        // to false.
        var avatar = remote.transform.Find("ValheimFoxVisual");

        zdo.Set(FormKey, false);
        Host.Run(1);
        Assert.False(avatar);
        Assert.Equal(1.85f, remote.GetComponent<CapsuleCollider>().height);
    }
}
