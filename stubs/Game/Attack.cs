// A stand-in for the host game: an attack plays an "attack"-tagged animator state, hits at its
// clip's OnAttackTrigger event, and is done at the clip's end.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    private static readonly int AttackTag = ZSyncAnimation.GetHash("attack");
    private static readonly int Locomotion = ZSyncAnimation.GetHash("Locomotion");
    public string m_attackAnimation = "";
    public AttackType m_attackType;
    public float m_attackStamina = 20f;
    public float m_attackAngle = 90f;
    public float m_attackRange = 1.5f;
    public int m_attackChainLevels;
    public string m_attackOriginJoint = "";
    public bool m_requiresReload;
    /// <summary>The length of the attack's clip, and the time of its hit in it, in seconds.</summary>
    public float clipLength = 1f;
    public float hitTime = 0.45f;
    private int m_currentAttackCainLevel;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private Animator m_animator;
    private AnimationClip m_clip;
    private float m_time;
    private bool m_hit, m_done;

    public Attack Clone() => (Attack)MemberwiseClone();
    public bool IsDone() => m_done;

    /// <summary>
    /// Spends the attack's stamina; a start within the chain time of the same attack goes on to
    /// the chain's next step.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Animator animator, VisEquipment visEquipment, Attack previousAttack, float timeSinceLastAttack, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(m_attackAnimation) || character.stamina < m_attackStamina) return false;
        character.stamina -= m_attackStamina;
        m_character = character;
        m_weapon = weapon;
        m_animator = animator;
        if (m_attackChainLevels > 1 && previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation && timeSinceLastAttack < character.m_attackChainTime)
            m_currentAttackCainLevel = (previousAttack.m_currentAttackCainLevel + 1) % m_attackChainLevels;
        m_clip = new AnimationClip
        {
            name = m_attackAnimation,
            length = clipLength,
            events = new[] { new AnimationEvent { functionName = "OnAttackTrigger", time = hitTime } },
        };
        return true;
    }

    /// <summary>From the frame after Start, the animator is in the attack's state.</summary>
    internal void Update(float delta)
    {
        if (m_done) return;
        m_time += delta;
        if (m_animator)
        {
            m_animator.currentState = new AnimatorStateInfo
            {
                tagHash = AttackTag,
                fullPathHash = ZSyncAnimation.GetHash(m_attackAnimation + m_currentAttackCainLevel),
                normalizedTime = m_time / clipLength,
            };
            m_animator.currentClips = new() { new AnimatorClipInfo { clip = m_clip, weight = 1f } };
        }
        if (!m_hit && m_time >= hitTime)
        {
            m_hit = true;
            OnAttackTrigger();
        }
        if (m_time < clipLength) return;
        m_done = true;
        if (!m_animator) return;
        m_animator.currentState = new AnimatorStateInfo { fullPathHash = Locomotion };
        m_animator.currentClips.Clear();
    }

    /// <summary>Hits every other character within range of the attack's origin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        var origin = GetAttackOrigin();
        var hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_point = origin.position };
        ModifyDamage(hit, 1f);
        foreach (var target in Character.GetAllCharacters().ToArray())
            if (target != m_character && !target.IsDead() && Vector3.Distance(target.transform.position, origin.position) <= m_attackRange)
                target.Damage(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Transform GetAttackOrigin() => m_attackOriginJoint.Length > 0
        ? Utils.FindChild(m_character.GetVisual().transform, m_attackOriginJoint)
        : m_character.transform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDamage(HitData hitData, float damageFactor) => hitData.m_damage.Modify(damageFactor);
}

public class HitData
{
    public DamageTypes m_damage;
    /// <summary>Where the hit struck from.</summary>
    public Vector3 m_point;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

[Serializable]
public struct DamageTypes
{
    public float m_blunt;
    public float m_slash;
    public float m_pierce;
    public float GetTotalDamage() => m_blunt + m_slash + m_pierce;

    public void Modify(float multiplier)
    {
        m_blunt *= multiplier;
        m_slash *= multiplier;
        m_pierce *= multiplier;
    }
}
