/*
 * Drives a host through player states and checks which clip the fox form plays, how the sit emote
 * bends the mesh and restores it, and when the form is released or built again. It also checks
 * where the camera sits, how the creator copes without its panel, and when paw steps sound. Expect
 * runs the given number of frames and only then compares the current clip, so each check sees the
 * form after it has had those frames to react.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimFox.Tests;

/// <summary>The rules under the fox form, its camera, paw steps and the creator's error path.</summary>
public class FormTests
{
    private static void Expect(string clip, int frames = 1)
    {
        Host.Run(frames);
        Assert.Equal(clip, Host.Clip);
    }

    /// <summary>
    /// Gaits hold under hysteresis. 6.5 gives run and 4.8 keeps it, but 4.5 drops to trot, while a
    /// trot at 4.8 does not start running. A trot holds at 2.4 and falls to walk at 2.3, and a walk
    /// at 1.5 is still a walk at 2.6.
    /// </summary>
    [Theory]
    [InlineData(6.5f, 4.8f, "run")]
    [InlineData(3.5f, 4.8f, "trot")]
    [InlineData(6.5f, 4.5f, "trot")]
    [InlineData(3.5f, 2.4f, "trot")]
    [InlineData(3.5f, 2.3f, "walk")]
    [InlineData(1.5f, 2.6f, "walk")]
    public void GaitThresholdsHoldTheCurrentGait(float before, float after, string clip)
    {
        using var host = new Host();
        var player = host.Enter();
        // One frame at the first speed sets the gait that the second speed must then hold or
        // leave.
        player.velocity = new Vector3(0f, 0f, before);
        Host.Run(1);
        player.velocity = new Vector3(0f, 0f, after);
        Expect(clip);
    }

    [Fact]
    public void HigherStatesOutrankLowerOnes()
    {
        using var host = new Host();
        var player = host.Enter();
        (player.dead, player.sleeping, player.attached, player.swimming, player.dodging, player.staggering) = (true, true, true, true, true, true);
        Expect("death");
        player.dead = false;
        Expect("sleep");
        (player.sleeping, player.inBed) = (false, true);
        Expect("sleep");
        player.inBed = false;
        Expect("sit");
        (player.attached, player.riding) = (false, true);
        Expect("sit");
        player.riding = false;
        Expect("swim");
        player.swimming = false;
        Expect("scurry");
        player.dodging = false;
        Expect("stagger");
    }

    [Fact]
    public void MovementStatesFollowThePlayer()
    {
        using var host = new Host();
        var player = host.Enter();
        // Off the ground with no downward speed is the rising jump, and a falling velocity
        // switches to the fall.
        player.onGround = false;
        Expect("jump_air");
        player.velocity = new Vector3(0f, -0.5f, 0f);
        Expect("jump_fall");
        (player.onGround, player.velocity) = (true, Vector3.zero);
        // The landing plays for at least twelve frames, and idle returns one frame later.
        Expect("jump_land", 12);
        Expect("idle");

        player.crouching = true;
        Expect("crouch_idle");
        player.velocity = new Vector3(0f, 0f, 1f);
        Expect("crouch_walk");
        // Blocking outranks crouching, so the crouched walk becomes guard_walk.
        player.blocking = true;
        Expect("guard_walk");
        player.velocity = Vector3.zero;
        Expect("guard");

        (player.blocking, player.crouching, player.drawingBow, player.drawPercentage) = (false, false, true, 0.5f);
        Expect("bow_draw");
        // At half draw the clip's phase is expected at 0.15 to four places. At 0.95 draw the fox
        // aims, and moving gives the walking aim.
        Assert.Equal(0.15f, Host.Rig.Playback.phase, 4);
        player.drawPercentage = 0.95f;
        Expect("bow_aim");
        player.velocity = new Vector3(0f, 0f, 1f);
        Expect("bow_aim_walk");
    }

    [Fact]
    public void SitEmoteSitsDownHoldsAndStandsUpBendingTheMesh()
    {
        using var host = new Host();
        var player = host.Enter();
        var mesh = player.transform.Find("ValheimFoxVisual").GetComponent<SkinnedMeshRenderer>().sharedMesh;
        var rest = mesh.vertices;
        player.StartEmote("sit");
        Expect("sit_down");
        var phase = 0f;
        // The last phase seen before the clip changes must be 1, so sit_down plays to its end. The
        // 500-frame cap turns a stuck clip into a failure.
        for (var frame = 0; frame < 500 && Host.Clip == "sit_down"; frame++)
        {
            phase = Host.Rig.Playback.phase;
            Host.Run(1);
        }
        Assert.Equal(1f, phase);
        // vertices returns a copy, so rest is a snapshot, and after twenty frames of sitting the
        // bent mesh must differ from it.
        Expect("sit_idle", 20);
        Assert.NotEqual(rest, mesh.vertices);

        player.StopEmote();
        Expect("sit_up");
        for (var frame = 0; frame < 500 && Host.Clip == "sit_up"; frame++) Host.Run(1);
        Expect("idle", 10);
        // Standing up must restore every vertex exactly.
        Assert.Equal(rest, mesh.vertices);
    }

    [Fact]
    public void FoxIsReleasedWhenTheLocalPlayerChangesOrTheWorldIsLeft()
    {
        using var host = new Host();
        var fox = host.Enter();
        var body = fox.GetVisual().GetComponentInChildren<SkinnedMeshRenderer>();
        var viking = World.Spawn<Player>("Player", Vector3.one);
        // Making another player the local one releases the fox: its visual is gone, the original
        // body renders again and no avatar is left.
        Player.m_localPlayer = viking;
        Host.Run(1);
        Assert.Null(fox.transform.Find("ValheimFoxVisual"));
        Assert.False(body.forceRenderingOff);
        Assert.Null(Host.Avatar);

        Plugin.SetSpeciesForNewCharacter(viking, true);
        Host.Run(1);
        Assert.NotNull(viking.transform.Find("ValheimFoxVisual"));
        // Leaving the world releases the form as well.
        World.Leave();
        Host.Run(1);
        Assert.Null(Host.Avatar);
    }

    [Fact]
    public void FailedFormMessagesOnceAndANewPlayerRetries()
    {
        using var host = new Host();
        host.Menu.NewCharacter();
        host.Species("Fox").isOn = true;
        host.Menu.m_csNewCharacterName.text = "Vixen";
        var player = World.Enter(host.Menu.CreateCharacter());
        // With no visual to build on, the form cannot load, and fifty frames must still show its
        // message exactly once.
        player.m_visual = null;
        Host.Run(50);
        Assert.Single(MessageHud.instance.messages, "Fox form could not load");
        Assert.Null(Host.Avatar);

        // A new local fox player gets the form again, so the failure does not stop later attempts.
        var next = World.Spawn<Player>("Player", Vector3.one);
        Plugin.SetSpeciesForNewCharacter(next, true);
        Player.m_localPlayer = next;
        Host.Run(1);
        Assert.NotNull(next.transform.Find("ValheimFoxVisual"));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void CameraKeepsItsBaseForAVikingOrAFoxInBed(bool fox, bool inBed)
    {
        using var host = new Host();
        var player = host.Enter(fox);
        player.inBed = inBed;
        Host.Run(1);
        Assert.Equal(1.6f, GameCamera.instance.transform.position.y - player.transform.position.y, 3);
    }

    [Theory]
    [InlineData("CusomizationPanel", "appearance panel")]
    [InlineData("CusomizationPanel/SexPanel", "selection controls")]
    public void CreatorWithoutItsPanelOnlyWarns(string missing, string warning)
    {
        using var host = new Host();
        // Removing the whole panel or only its selection controls must log the matching warning
        // and add no FoxCreator, counting inactive ones too.
        UnityEngine.Object.Destroy(host.Menu.m_newCharacterPanel.transform.Find(missing).gameObject);
        host.Menu.NewCharacter();
        Assert.Contains("Warning: Valheim Fox could not find the character creator's " + warning + ".", host.Log.ToString());
        Assert.Empty(host.Menu.m_newCharacterPanel.GetComponentsInChildren<FoxCreator>(true));
    }

    [Fact]
    public void PawWindowsPlayEachLandingOnceOnTheGround()
    {
        using var host = new Host();
        var player = host.Enter();
        var steps = player.GetComponent<FootStep>().steps;
        // Clears the recorded steps and returns the feet that land between the two walk phases.
        string[] Play(float from, float to)
        {
            steps.Clear();
            Host.Avatar.Footsteps.Update("walk", from, to);
            return steps.Select(foot => foot.name).ToArray();
        }
        // FFB.R lands between 0.3 and 0.47 and FF.R between 0.47 and 0.6, so the shared 0.47 edge
        // plays neither foot twice. A window from 0.9 to 3.2 spans more than two cycles, yet each
        // foot lands once, in order. An empty or backward window plays nothing, and no step sounds
        // off the ground.
        Assert.Equal(new[] { "FFB.R" }, Play(0.3f, 0.47f));
        Assert.Equal(new[] { "FF.R" }, Play(0.47f, 0.6f));
        Assert.Equal(new[] { "FFB.R", "FF.R", "FFB.L", "FF.L" }, Play(0.9f, 3.2f));
        Assert.Empty(Play(0.5f, 0.5f));
        Assert.Empty(Play(0.6f, 0.4f));
        player.onGround = false;
        Assert.Empty(Play(0f, 1f));
    }

    [Fact]
    public void SwimmingFoxKeepsTheNativeSteps()
    {
        using var host = new Host();
        var player = host.Enter();
        var steps = player.GetComponent<FootStep>().steps;
        (player.swimming, player.velocity) = (true, new Vector3(0f, 0f, 1.5f));
        Host.Run(100);
        Assert.Equal(new[] { "LeftFoot", "RightFoot" }, steps.Select(foot => foot.name).Distinct().Order());
    }
}
