/*
 * Maps the progress of the game's attack animation onto a 0..1 phase of a named fox clip, and
 * poses an equipped item held at a mouth transform. FoxWeaponAnimation works in a set order. Begin
 * picks a clip and its contact phase, and OnContact marks the hit. TrySample then turns animator
 * state into a clip name, a phase that never moves backwards, and a restart flag.
 * FoxWeaponGrip.Update takes an animation name and phase matched against the same clip names. It
 * turns the item toward a per-clip grip and places it at the mouth each call, and Clear restores
 * the item's local transform.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimFox;

internal sealed class FoxWeaponAnimation
{
    private static readonly int AttackTag = ZSyncAnimation.GetHash("attack");
    /// <summary>
    /// Reads Attack's private combo step field by its name through Harmony; SelectClip uses it to
    /// choose between heavy and alternating strikes.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Attack, int> ComboStep = HarmonyLib.AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");
    /// <summary>
    /// Seconds of recovery, counted from contact, that are still animated after the game reports
    /// the attack done.
    /// </summary>
    private const float EarlyRecoveryTime = 0.22f;
    private readonly Animator animator;
    private Attack attack;
    private string clip;
    /// <summary>
    /// foxContact is the phase on the fox clip where the hit lands. nativeContact is the normalized
    /// time in the game's clip where its hit event fires, and 0.42 is used until one is read.
    /// </summary>
    private float foxContact, nativeContact;
    private float startedAt, contactAt, lastPhase;
    private AnimatorStateInfo previousState;
    private bool startedPose, contactReached, showContact;
    private readonly List<AnimatorClipInfo> playingClips = [];
    /// <summary>
    /// Caches each source clip's earliest hit event as a fraction of its length; 1 marks a clip
    /// with no such event.
    /// </summary>
    private readonly Dictionary<AnimationClip, float> contactTimes = [];

    internal FoxWeaponAnimation(Animator animator) => this.animator = animator;

    /// <summary>
    /// Any previous attack is dropped first. previousState lets TrySample ignore the state that was
    /// already playing before this attack, and startedAt bounds how long it waits for a new one.
    /// </summary>
    internal void Begin(Attack next, ItemDrop.ItemData weapon, bool secondary, bool airborne)
    {
        Clear();
        if (!animator || weapon.m_shared.m_skillType == Skills.SkillType.Unarmed) return;
        (clip, foxContact) = SelectClip(next, weapon, secondary, airborne);
        if (clip is null) return;
        attack = next;
        previousState = animator.GetCurrentAnimatorStateInfo(0);
        startedAt = Time.time;
        nativeContact = 0.42f;
    }

    internal void OnContact(Attack source)
    {
        // Only the attack passed to Begin counts, and only its first contact. showContact makes
        // the next TrySample jump to the contact pose.
        if (source != attack || contactReached) return;
        contactReached = showContact = true;
        contactAt = Time.time;
    }

    internal void Clear()
    {
        attack = null;
        // clip and the contact values are left as they are, since the next Begin overwrites them;
        // a null attack alone stops sampling.
        startedPose = contactReached = showContact = false;
        lastPhase = 0;
    }

    internal bool TrySample(out string animation, out float phase, out bool restart)
    {
        animation = null; phase = 0; restart = false;
        if (attack is null) return false;
        if (showContact)
        {
            showContact = false;
            // If contact arrives before any pose was shown, the fox clip restarts and jumps
            // straight to contact.
            restart = !startedPose;
            startedPose = true;
            animation = clip;
            phase = lastPhase = foxContact;
            return true;
        }
        if (attack.IsDone()) return TryRecovery(out animation, out phase);

        var state = animator.GetCurrentAnimatorStateInfo(0);
        bool inTransition = false;
        if (animator.IsInTransition(0))
        {
            var incoming = animator.GetNextAnimatorStateInfo(0);
            // During a blend into an attack-tagged state the current state is still the old one,
            // so the incoming state drives the timing.
            if (incoming.tagHash == AttackTag) { state = incoming; inTransition = true; }
        }
        // This waits when the state is not an attack. It also waits before the first pose while
        // the animator still plays the state seen at Begin without restarting, meaning its time
        // has not dropped by more than 0.05.
        if (state.tagHash != AttackTag || !startedPose && !inTransition && !contactReached && state.fullPathHash == previousState.fullPathHash &&
            state.normalizedTime >= previousState.normalizedTime - 0.05f)
        {
            if (startedPose) return TryRecovery(out animation, out phase);
            // The wait gives up after 0.45 seconds without a new attack state.
            if (Time.time - startedAt > 0.45f) Clear();
            return false;
        }
        if (!startedPose)
        {
            nativeContact = ReadContact(inTransition);
            startedPose = true;
            restart = true;
        }
        float native = Mathf.Clamp01(state.normalizedTime);
        // Each side of the contact is mapped separately. For example, with nativeContact 0.4 and
        // foxContact 0.46, native 0.2 gives 0.23 and native 0.7 gives 0.46 + 0.54 × 0.5 = 0.73.
        phase = native < nativeContact
            ? foxContact * Mathf.InverseLerp(0, nativeContact, native)
            : Mathf.Lerp(foxContact, 1, Mathf.InverseLerp(nativeContact, 1, native));
        // Until contact is confirmed the phase is held just short of the contact pose, so the
        // strike is never shown before the hit.
        if (!contactReached) phase = Mathf.Min(phase, foxContact - 0.015f);
        // Keeping the maximum stops the phase going backwards when the animator's time loops or
        // drops.
        phase = lastPhase = Mathf.Max(lastPhase, phase);
        animation = clip;
        return true;
    }

    private bool TryRecovery(out string animation, out float phase)
    {
        float elapsed = Time.time - contactAt;
        // contactAt is only meaningful after contact, which the contactReached check guarantees.
        // For example, elapsed 0.11 lands halfway from foxContact to 1.
        if (contactReached && elapsed < EarlyRecoveryTime)
        {
            animation = clip;
            phase = lastPhase = Mathf.Max(lastPhase, Mathf.Lerp(foxContact, 1, elapsed / EarlyRecoveryTime));
            return true;
        }
        Clear();
        animation = null; phase = 0;
        return false;
    }

    private float ReadContact(bool incoming)
    {
        playingClips.Clear();
        if (incoming) animator.GetNextAnimatorClipInfo(0, playingClips);
        else animator.GetCurrentAnimatorClipInfo(0, playingClips);
        // Several clips can be live in one blend; the dominant one owns the timing, whatever its array order.
        float weight = -1, contact = 0.42f;
        foreach (var info in playingClips)
        {
            var source = info.clip;
            // Only a clip with strictly more weight than the best so far replaces it, so among
            // equal weights the earlier one wins.
            if (!source || info.weight <= weight || source.length <= 0) continue;
            if (!contactTimes.TryGetValue(source, out float time))
            {
                time = 1;
                foreach (var clipEvent in source.events)
                    if (clipEvent.functionName is "Hit" or "OnAttackTrigger") time = Mathf.Min(time, clipEvent.time / source.length);
                contactTimes[source] = time;
            }
            if (time >= 1) continue;
            weight = info.weight;
            // Clamping keeps both segments of TrySample's mapping longer than zero.
            contact = Mathf.Clamp(time, 0.02f, 0.98f);
        }
        return contact;
    }

    /// <summary>
    /// Rules apply in order: projectile attacks, no attack type, airborne, narrow horizontal sweeps
    /// of 60 degrees or less, and then heavy versus side strikes.
    /// </summary>
    private static (string clip, float hit) SelectClip(Attack attack, ItemDrop.ItemData item, bool secondary, bool airborne)
    {
        var skill = item.m_shared.m_skillType;
        if (attack.m_attackType is Attack.AttackType.Projectile or Attack.AttackType.TriggerProjectile)
            return skill != Skills.SkillType.Spears ? ("bow_shoot", .1f) : ("strike_lunge", .45f);
        if (attack.m_attackType == Attack.AttackType.None) return (null, 0);
        if (airborne) return ("strike_air", .45f);
        if (attack.m_attackType == Attack.AttackType.Horizontal && attack.m_attackAngle <= 60) return ("strike_lunge", .45f);
        int step = ComboStep(attack);
        // Heavy is used for vertical or area attacks, secondary attacks, and the last step of a
        // chain longer than two. Other steps alternate by parity, so a three-step chain gives
        // side1, side2, heavy.
        return attack.m_attackType is Attack.AttackType.Vertical or Attack.AttackType.Area || secondary ||
            attack.m_attackChainLevels > 2 && step == attack.m_attackChainLevels - 1
            ? ("strike_heavy", .48f) : ((step % 2 == 0 ? "strike_side1" : "strike_side2"), .46f);
    }
}

internal sealed class FoxWeaponGrip
{
    /// <summary>
    /// These read VisEquipment's private item instances and item hashes by field name.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, GameObject> RightItem = HarmonyLib.AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, GameObject> LeftItem = HarmonyLib.AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
    private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, int> RightHash = HarmonyLib.AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
    private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, int> LeftHash = HarmonyLib.AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash");

    private readonly VisEquipment equipment;
    private readonly Transform mouth;
    private Transform mounted;
    private GameObject previousRight, previousLeft;
    private Vector3 originalPosition;
    private Quaternion originalRotation;
    private Vector3 originalScale;
    private Quaternion gripRotation, currentGrip;
    private bool ranged, crossbow;

    internal FoxWeaponGrip(VisEquipment equipment, Transform mouth)
    {
        this.equipment = equipment;
        this.mouth = mouth;
    }

    /// <summary>
    /// Returns whether the held visuals changed, compared by instance. The right hand is tried
    /// first and the left only if the right cannot be mounted.
    /// </summary>
    internal bool Update(string animation, float phase, float delta)
    {
        if (!equipment || !ObjectDB.instance) return Clear();
        var right = RightItem(equipment);
        var left = LeftItem(equipment);
        bool changed = right != previousRight || left != previousLeft;
        if (changed)
        {
            Clear();
            previousRight = right; previousLeft = left;
            if (!TryMount(right, equipment.m_rightHand, RightHash(equipment))) TryMount(left, equipment.m_leftHand, LeftHash(equipment));
        }
        if (mounted)
        {
            // The grip turns at most 1440 degrees per second; for example, a delta of 1/60 allows
            // 24 degrees.
            currentGrip = Quaternion.RotateTowards(currentGrip, ActionGrip(animation, phase), 1440f * delta);
            // The item stays parented to the hand and is placed in world space each call,
            // overriding its local transform until Clear.
            mounted.SetPositionAndRotation(mouth.position, mouth.rotation * currentGrip);
        }
        return changed;
    }

    internal bool Owns(Renderer renderer) => mounted && renderer.transform.IsChildOf(mounted);
    internal bool HasWeapon => mounted;

    internal bool Clear()
    {
        // Returns true only if an item was mounted. Nulling previousRight and previousLeft makes
        // the next Update see a change and try to mount again.
        bool changed = mounted;
        if (mounted)
        {
            mounted.localPosition = originalPosition;
            mounted.localRotation = originalRotation;
            mounted.localScale = originalScale;
        }
        mounted = null;
        previousRight = previousLeft = null;
        return changed;
    }

    private bool TryMount(GameObject visual, Transform hand, int hash)
    {
        // Only a visual still parented directly to the given hand is taken.
        if (!visual || visual.transform.parent != hand) return false;
        var prefab = ObjectDB.instance.GetItemPrefab(hash);
        if (!prefab || !prefab.TryGetComponent(out ItemDrop drop)) return false;
        var shared = drop.m_itemData.m_shared;
        if (shared.m_itemType is not (ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Torch
            or ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)) return false;
        if (shared.m_skillType == Skills.SkillType.Unarmed || prefab.name == "AxeBerzerkr") return false;
        // An item is left in the hand when either of its attacks names an origin joint that is the
        // visual itself or one of its descendants.
        if (MovesAttackOrigin(visual.transform, shared.m_attack) || MovesAttackOrigin(visual.transform, shared.m_secondaryAttack))
            return false;
        mounted = visual.transform;
        originalPosition = mounted.localPosition;
        originalRotation = mounted.localRotation;
        originalScale = mounted.localScale;
        // Shrinks the item to 80%; Clear restores the scale captured just above.
        mounted.localScale *= 0.8f;
        bool torch = shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        ranged = shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        crossbow = ranged && shared.m_attack.m_requiresReload;
        // Torches use their own held direction, and bows roll 75 degrees where other items roll
        // 35.
        var along = torch ? new Vector3(.65f, .75f, .23f) : new Vector3(.89f, .15f, .43f);
        currentGrip = gripRotation = GripAlong(along, ranged ? 75 : 35);
        return true;
    }

    private Quaternion ActionGrip(string animation, float phase)
    {
        if (ranged)
        {
            // The aim weight is 1 in the aim clips. It rises over the first 0.2 of "bow_draw" and
            // falls from 0.12 to 0.83 of "bow_shoot"; any other clip keeps the resting grip.
            float aim = animation switch { "bow_aim" or "bow_aim_walk" => 1, "bow_draw" => Mathf.InverseLerp(0, .2f, phase), "bow_shoot" => 1 - Mathf.InverseLerp(.12f, .83f, phase), _ => 0 };
            var shoulder = crossbow ? GripAlong(new Vector3(0, .13f, .99f), 0) : GripAlong(new Vector3(.24f, .96f, .1f), 28);
            return Quaternion.Slerp(gripRotation, shoulder, aim);
        }
        Vector3 along = animation switch
        {
            "strike_side1" => new Vector3(-.51f, .1f, .86f),
            "strike_side2" => new Vector3(.51f, .1f, .86f),
            "strike_heavy" => new Vector3(.23f, .45f, .86f),
            "strike_lunge" => new Vector3(-.44f, .32f, .84f),
            "strike_air" => new Vector3(-.32f, .3f, .9f),
            _ => Vector3.zero
        };
        if (along == Vector3.zero) return gripRotation;
        // The strike grip rises over phase 0..0.3, holds, and then settles from 0.53 to 1. For
        // example, phase 0.4 gives the full strike grip and 0.765 gives half.
        float rise = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, .3f, phase));
        float settle = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.53f, 1, phase));
        return Quaternion.Slerp(gripRotation, GripAlong(along, 27), rise * settle);
    }

    /// <summary>
    /// The direction becomes forward with world up as the up hint, then the result is rolled about
    /// forward by roll degrees.
    /// </summary>
    private static Quaternion GripAlong(Vector3 direction, float roll) => Quaternion.LookRotation(direction, Vector3.up) * Quaternion.AngleAxis(roll, Vector3.forward);

    /// <summary>
    /// An empty or missing joint name never counts. Otherwise the visual's own name is checked,
    /// then a depth-first search of its children.
    /// </summary>
    private static bool MovesAttackOrigin(Transform visual, Attack attack) =>
        attack is not null && !string.IsNullOrEmpty(attack.m_attackOriginJoint) &&
        (visual.name == attack.m_attackOriginJoint || Utils.FindChild(visual, attack.m_attackOriginJoint, Utils.IterativeSearchType.DepthFirst));
}
