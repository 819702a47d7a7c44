/*
 * Checks, frame by frame through the host, that a fox may use a bite upgrade only from its own
 * inventory and while free to move, and that tiers apply strictly in order and are stored in
 * custom data. It also checks that the tier changes only the primary bite's damage and stamina,
 * and where each kind of attack strikes from and with what damage. The helpers build on each
 * other: Armed enters and equips, Hit waits out any earlier attack before starting one and steps
 * until the deer records a hit, and Use reads the message only after the item is gone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimFox.Tests;

/// <summary>The bite upgrades' rules, the bite's damage, where attacks strike from and the fox strike poses.</summary>
public class BiteAndAttackTests
{
    /// <summary>Uses an upgrade that must be accepted, and returns the last message.</summary>
    private static string Use(Player player, string tier)
    {
        var item = Host.Give(player, "ValheimFoxBite" + tier);
        player.UseItem(player.GetInventory(), item, false);
        // A consumed item is how acceptance shows, so a refused upgrade fails here.
        Assert.False(player.GetInventory().ContainsItem(item));
        return MessageHud.instance.messages.Last();
    }

    /// <summary>Enters as a fox or a viking, with the named weapon equipped (none: unarmed) and a deer in reach.</summary>
    private static (Player, Character) Armed(Host host, bool fox, string weapon)
    {
        var player = host.Enter(fox);
        if (weapon != null) player.UseItem(player.GetInventory(), Host.Give(player, weapon), false);
        // One frame lets the equip and the form take effect before the deer is placed 1.2 units
        // ahead, within reach.
        Host.Run(1);
        return (player, World.Spawn<Character>("Deer", new Vector3(0f, 0f, 1.2f)));
    }

    /// <summary>Waits out the last attack, attacks and runs until the target is hit.</summary>
    private static HitData Hit(Player player, Character target, bool secondary = false)
    {
        while (player.InAttack()) Host.Run(1);
        // Cleared so that only a hit from this attack is returned. The 100-frame cap makes a
        // missed attack fail the assertion instead of looping forever.
        target.lastHit = null;
        Assert.True(player.StartAttack(null, secondary));
        for (int frame = 0; frame < 100 && target.lastHit == null; frame++) Host.Run(1);
        Assert.NotNull(target.lastHit);
        return target.lastHit;
    }

    [Fact]
    public void RefusedUpgradesAnswerAndKeepTheItemAndRankAndTiersGoInOrder()
    {
        using var host = new Host();
        var player = host.Enter();
        var inventory = player.GetInventory();
        // Adds a fresh upgrade to the given inventory, uses it from there and checks the refusal:
        // the message, the item still present and the stored rank unchanged, which stays null
        // while no upgrade was ever accepted.
        void Refused(string tier, string message, Inventory from = null, string rank = null)
        {
            from ??= inventory;
            var item = from.AddItem(ObjectDB.instance.GetItemPrefab("ValheimFoxBite" + tier), 1);
            player.UseItem(from, item, false);
            Assert.Equal(message, MessageHud.instance.messages.Last());
            Assert.True(from.ContainsItem(item));
            Assert.Equal(rank, player.m_customData.GetValueOrDefault(BiteProgression.TierKey));
        }

        // The player starts as a viking, so the species check is the one that refuses.
        Plugin.SetSpeciesForNewCharacter(player, false);
        Host.Run(1);
        Refused("Flint", "Only a fox can use this bite upgrade.");
        Plugin.SetSpeciesForNewCharacter(player, true);
        Host.Run(1);

        const string elsewhere = "Put the bite upgrade in your inventory first.";
        Refused("Flint", elsewhere, new Inventory());
        // This item belongs to another inventory but is used as if it were in the player's, and it
        // is still refused.
        var loose = new Inventory().AddItem(ObjectDB.instance.GetItemPrefab("ValheimFoxBiteFlint"), 1);
        player.UseItem(inventory, loose, false);
        Assert.Equal(elsewhere, MessageHud.instance.messages.Last());

        const string busy = "Use the bite upgrade when you can move freely.";
        // The upgrade is refused while this attack runs. The loop then waits for the attack to
        // end, so that dead and then teleporting are each the only cause of the next refusals.
        Assert.True(player.StartAttack(null, false));
        Refused("Flint", busy);
        while (player.InAttack()) Host.Run(1);
        player.dead = true;
        Refused("Flint", busy);
        player.dead = false;
        player.teleporting = true;
        Refused("Flint", busy);
        player.teleporting = false;

        // Flint gives rank 1 at 10 pierce, and each later tier adds one rank, so Silver ends at
        // rank 4 and 50 pierce.
        Assert.Equal("Bite upgraded to 10 pierce damage", Use(player, "Flint"));
        Refused("Flint", "Your bite already has this upgrade or a stronger one.", rank: "1");
        // Iron skips Bronze, so it is refused for its order, not for its strength.
        Refused("Iron", "Use the Bronze Bite Upgrade first.", rank: "1");
        foreach (var (tier, rank) in new[] { ("Bronze", "2"), ("Iron", "3"), ("Silver", "4") })
        {
            Use(player, tier);
            Assert.Equal(rank, player.m_customData[BiteProgression.TierKey]);
        }
        Assert.Equal("Bite upgraded to 50 pierce damage", MessageHud.instance.messages.Last());
        Refused("Bronze", "Your bite already has this upgrade or a stronger one.", rank: "4");
    }

    [Fact]
    public void FailedSaveOnlyWarns()
    {
        using var host = new Host();
        var player = host.Enter();
        // A folder that does not exist makes the character save fail. The upgrade still applies
        // and its message still shows, only ahead of the warning.
        World.saveFolder = Path.Combine(host.Folder, "missing");
        Assert.Equal("Character save failed. Fox changes will save next time.", Use(player, "Flint"));
        Assert.Equal("1", player.m_customData[BiteProgression.TierKey]);
        Assert.Contains("Bite upgraded to 10 pierce damage", MessageHud.instance.messages);
    }

    [Fact]
    public void TierAppliesOnlyToThePrimaryBiteAndCapsAtTheTop()
    {
        using var host = new Host();
        var (player, deer) = Armed(host, true, null);
        // Iron's 8 stamina differs from the kick's own 10.
        player.m_customData[BiteProgression.TierKey] = "3";
        // The secondary kick keeps its own 6 blunt and no pierce, and stamina ends at 90.
        var kick = Hit(player, deer, secondary: true);
        Assert.Equal((6f, 0f, 90f), (kick.m_damage.m_blunt, kick.m_damage.m_pierce, player.stamina));

        // Rank 9 is past the top, so the bite takes the top tier's 50 pierce, and stamina falls
        // from 90 to 80.
        player.m_customData[BiteProgression.TierKey] = "9";
        var bite = Hit(player, deer);
        Assert.Equal((0f, 50f, 80f), (bite.m_damage.m_blunt, bite.m_damage.m_pierce, player.stamina));
    }

    [Theory]
    [InlineData(true, null, true, 0f, 5f)]
    [InlineData(false, null, false, 6f, 0f)]
    [InlineData(true, "AxeBerzerkr", false, 0f, 0f)]
    public void AttackStrikesFromTheMouthOnlyForTheBiteAndMouthWeapons(bool fox, string weapon, bool fromMouth, float blunt, float pierce)
    {
        using var host = new Host();
        var (player, deer) = Armed(host, fox, weapon);
        var hit = Hit(player, deer);
        Assert.True(Vector3.Distance(hit.m_point, fromMouth ? Host.Avatar.MouthGrip.position : player.transform.position) < 0.001f);
        Assert.Equal((blunt, pierce), (hit.m_damage.m_blunt, hit.m_damage.m_pierce));
    }

    [Theory]
    [InlineData("SpearBronze", false, false, "strike_lunge")]
    [InlineData("SpearBronze", true, false, "strike_lunge")]
    [InlineData("Bow", false, false, "bow_shoot")]
    [InlineData("SwordIron", true, false, "strike_heavy")]
    [InlineData("SwordIron", false, true, "strike_air")]
    public void WeaponAttackPlaysTheFittingStrike(string weapon, bool secondary, bool airborne, string clip)
    {
        using var host = new Host();
        var (player, _) = Armed(host, true, weapon);
        player.onGround = !airborne;
        Assert.True(player.StartAttack(null, secondary));
        Host.Run(2);
        Assert.Equal(clip, Host.Clip);
    }

    [Fact]
    public void SwordChainAlternatesSidesAndEndsHeavy()
    {
        using var host = new Host();
        var (player, _) = Armed(host, true, "SwordIron");
        // Each swing waits for the last one to end, so the chain goes side1, side2 and then heavy
        // on the third.
        foreach (var clip in new[] { "strike_side1", "strike_side2", "strike_heavy" })
        {
            Assert.True(player.StartAttack(null, false));
            Host.Run(2);
            Assert.Equal(clip, Host.Clip);
            while (player.InAttack()) Host.Run(1);
        }
    }
}
