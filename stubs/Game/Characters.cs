// A stand-in for the host game: characters keep in plain fields the state the host example and
// the tests set; they move by their velocity, fight with attacks and equip items.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Every Character adds itself to one shared static list on Awake and removes itself on OnDestroy,
/// and Player keeps a second list in the same way, clearing the local player when that player goes.
/// Each frame a character moves by its velocity, and a Humanoid then advances its current attack. A
/// new attack starts only when none is running, and it hands Attack.Start the previous attack and
/// the seconds since the last one started. Equipping fills one slot field: a bow or left two-hander
/// empties the right hand, and any other hand item empties the left. Both equipping and unequipping
/// then push every slot's prefab name to the VisEquipment on the same object. FootStep adds up the
/// ground distance moved and plays the next foot in turn each time that sum reaches the step
/// distance.
/// </summary>
public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new();
    private ZNetView m_nview;
    public GameObject m_visual;
    public string m_name = "";
    public float m_runSpeed = 7f;

    public Vector3 velocity;
    public Vector3 moveDir;
    public bool onGround = true;
    public bool swimming;
    public bool dead;
    public bool crouching;
    public bool blocking;
    public bool staggering;
    public bool tamed;
    public bool debugFlying;
    public bool wallRunning;
    public float stamina = 100f;
    public float health = 100f;
    /// <summary>The last hit this character took.</summary>
    public HitData lastHit;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>Moves by the velocity and turns to face the way it goes.</summary>
    protected virtual void Update()
    {
        transform.position += velocity * Time.deltaTime;
        var heading = new Vector3(velocity.x, 0f, velocity.z);
        if (heading.magnitude > 0.1f) transform.rotation = Quaternion.LookRotation(heading);
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public GameObject GetVisual() => m_visual;
    public Vector3 GetVelocity() => velocity;
    public Vector3 GetMoveDir() => moveDir;
    public bool IsOnGround() => onGround;
    public bool IsSwimming() => swimming;
    public bool IsDead() => dead;
    public bool IsCrouching() => crouching;
    public bool IsBlocking() => blocking;
    public bool IsStaggering() => staggering;
    public bool IsTamed() => tamed;
    public bool IsDebugFlying() => debugFlying;
    public bool IsWallRunning() => wallRunning;
    public virtual bool IsPlayer() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool InAttack() => false;

    public void Damage(HitData hit)
    {
        lastHit = hit;
        health -= hit.GetTotalDamage();
        if (health <= 0f) dead = true;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    /// <summary>From an attack's start, longer than its swing, so the next attack can follow it.</summary>
    public float m_attackChainTime = 1.5f;
    public bool drawingBow;
    public float drawPercentage;
    protected Inventory m_inventory = new();
    protected VisEquipment m_visEquipment;
    private Attack m_currentAttack;
    private Attack m_previousAttack;
    private float m_lastAttackTime = -1000f;
    private ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected override void Update()
    {
        base.Update();
        m_currentAttack?.Update(Time.deltaTime);
    }

    public Inventory GetInventory() => m_inventory;
    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    public bool IsDrawingBow() => drawingBow;
    public float GetAttackDrawPercentage() => drawPercentage;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem ?? (m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null);

    /// <summary>
    /// Starts a copy of the current weapon's primary or secondary attack; a new attack within
    /// the chain time of the last one goes on to the chain's next step.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, GetComponentInChildren<Animator>(), m_visEquipment, m_previousAttack, Time.time - m_lastAttackTime, weapon)) return false;
        m_previousAttack = attack;
        m_currentAttack = attack;
        m_lastAttackTime = Time.time;
        return true;
    }

    public void EquipItem(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: m_leftItem = item; m_rightItem = null; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: m_trinketItem = item; break;
            default: m_rightItem = item; m_leftItem = null; break;
        }
        SetupVisEquipment();
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        SetupVisEquipment();
    }

    private void SetupVisEquipment()
    {
        static string Name(ItemDrop.ItemData item) => item?.m_dropPrefab ? item.m_dropPrefab.name : "";
        m_visEquipment.SetRightItem(Name(m_rightItem));
        m_visEquipment.SetLeftItem(Name(m_leftItem));
        m_visEquipment.SetChestItem(Name(m_chestItem));
        m_visEquipment.SetLegItem(Name(m_legItem));
        m_visEquipment.SetHelmetItem(Name(m_helmetItem));
        m_visEquipment.SetShoulderItem(Name(m_shoulderItem), m_shoulderItem?.m_variant ?? 0);
        m_visEquipment.SetUtilityItem(Name(m_utilityItem));
        m_visEquipment.SetTrinketItem(Name(m_trinketItem));
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public Dictionary<string, string> m_customData = new();
    public float m_runStaminaDrain = 10f;
    public float m_maxCarryWeight = 300f;

    public bool sleeping;
    public bool inBed;
    public bool attached;
    public bool riding;
    public bool dodging;
    public bool teleporting;
    public bool inCutscene;
    public bool inIntro;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public override bool IsAttached() => attached;
    public override bool IsTeleporting() => teleporting;
    public bool IsSleeping() => sleeping;
    public bool InBed() => inBed;
    public bool IsRiding() => riding;
    public bool InDodge() => dodging;
    public bool InCutscene() => inCutscene;
    public bool InIntro() => inIntro;

    /// <summary>An emote is published on the player's ZDO, where every peer reads it.</summary>
    public void StartEmote(string emote) => GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_emote, emote);
    public void StopEmote() => StartEmote("");

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
        else EquipItem(item);
    }

    /// <summary>Spends one of a consumable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        inventory.RemoveOneItem(item);
        return true;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }
}

/// <summary>Plays a step at each foot while the character moves on the ground.</summary>
public class FootStep : MonoBehaviour
{
    private Character m_character;
    public Transform[] m_feet = new Transform[0];
    public float m_stepDistance = 0.8f;
    /// <summary>Every foot that has played a step.</summary>
    public readonly List<Transform> steps = new();
    private float walked;
    private int nextFoot;

    private void Awake() => m_character = GetComponent<Character>();

    private void Update()
    {
        var velocity = m_character.GetVelocity();
        float speed = new Vector2(velocity.x, velocity.z).magnitude;
        if (!m_character.IsOnGround() || speed < 0.1f || m_feet.Length == 0) return;
        walked += speed * Time.deltaTime;
        if (walked < m_stepDistance) return;
        walked = 0f;
        OnFoot(m_feet[nextFoot++ % m_feet.Length]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnFoot(Transform foot)
    {
        steps.Add(foot);
        Debug.Log($"Step: {m_character.name} {foot.name}");
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public static int GetHash(string name) => Animator.StringToHash(name);
}
