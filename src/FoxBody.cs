using System;
using UnityEngine;

namespace ValheimFox;

/// <summary>
/// The fox's body on a player: a smaller hitbox, a faster and cheaper sprint and a lower base
/// carry weight. Dispose puts back exactly the values it found.
/// </summary>
internal sealed class FoxBody : IDisposable
{
    private const float SprintSpeed = 1.15f;
    private const float SprintStamina = 0.8f;
    private const float CarryWeight = 225f;
    /// <summary>
    /// The fox rig stands about 0.75 high, so the capsule is cut to 0.8 with its centre at half
    /// that height.
    /// </summary>
    private const float Height = 0.8f, Radius = 0.3f;

    private readonly Player player;
    private readonly CapsuleCollider collider;
    private readonly float runSpeed, runStaminaDrain, maxCarryWeight, height, radius;
    private readonly Vector3 center;

    internal FoxBody(Player player)
    {
        this.player = player;
        collider = player.GetComponent<CapsuleCollider>();
        (runSpeed, runStaminaDrain, maxCarryWeight) = (player.m_runSpeed, player.m_runStaminaDrain, player.m_maxCarryWeight);
        (height, radius, center) = (collider.height, collider.radius, collider.center);
        player.m_runSpeed = runSpeed * SprintSpeed;
        player.m_runStaminaDrain = runStaminaDrain * SprintStamina;
        player.m_maxCarryWeight = CarryWeight;
        collider.height = Height;
        collider.radius = Radius;
        collider.center = new Vector3(0f, Height / 2f, 0f);
    }

    public void Dispose()
    {
        // A player that is already gone has nothing left to restore.
        if (!player) return;
        (player.m_runSpeed, player.m_runStaminaDrain, player.m_maxCarryWeight) = (runSpeed, runStaminaDrain, maxCarryWeight);
        (collider.height, collider.radius, collider.center) = (height, radius, center);
    }
}
