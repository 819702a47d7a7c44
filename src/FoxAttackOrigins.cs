using HarmonyLib;
using UnityEngine;

namespace ValheimFox;

/// <summary>
/// Moves the origin of the fox's bite, and of a weapon it holds in its mouth, to the mouth.
/// </summary>
internal static class FoxAttackOrigins
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Attacker = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

    internal static void Initialize(Harmony patches) =>
        patches.Patch(AccessTools.Method(typeof(Attack), "GetAttackOrigin"), postfix: new HarmonyMethod(typeof(FoxAttackOrigins), nameof(AfterGetAttackOrigin)));

    private static void AfterGetAttackOrigin(Attack __instance, ref Transform __result)
    {
        // Only a melee attack can be the unarmed bite; a weapon in the mouth strikes from there
        // either way.
        var melee = __instance.m_attackType is not (Attack.AttackType.Projectile or Attack.AttackType.TriggerProjectile);
        if (Attacker(__instance) is not Player player || !Plugin.TryGetAttackGrip(player, Weapon(__instance), melee, out var mouth, out var origin)) return;
        // The game's rotation is kept, so the attack still faces where the game aimed it.
        origin.SetPositionAndRotation(mouth.position, __result.rotation);
        __result = origin;
    }
}
