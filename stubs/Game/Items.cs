// A stand-in for the host game: items, inventories, recipes and the equipment a character shows.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Inventory.AddItem takes a memberwise copy of the prefab's ItemData, so each copy has its own
/// stack, variant and drop prefab but shares the one SharedData object, and RemoveOneItem drops the
/// entry once its stack falls to zero. VisEquipment turns each slot's prefab name into a stable
/// hash, with 0 for an empty name, and rebuilds a hand or head visual only when that hash changes,
/// looking the prefab up through ObjectDB.instance, so a nonempty name needs an ObjectDB that has
/// already woken.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Helmet, Chest, Legs, Shoulder, Utility, Trinket, TwoHandedWeapon, TwoHandedWeaponLeft, Torch, Tool }

        public int m_stack = 1;
        public int m_variant;
        public GameObject m_dropPrefab;
        /// <summary>Shared by every item made from the same prefab.</summary>
        public SharedData m_shared = new();

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType;
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
            public DamageTypes m_damages;
            public StatusEffect m_consumeStatusEffect;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0) m_inventory.Remove(item);
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item && item.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item && item.name.GetStableHashCode() == hash);
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class StatusEffect : UnityEngine.Object { }

public class Skills
{
    public enum SkillType { None, Swords, Clubs, Spears, Axes, Bows, Crossbows, Unarmed }
}

/// <summary>
/// What a character shows of its equipment: the hash of each slot's item, and for the hands and
/// the head a copy of the item's "attach" visual under that bone.
/// </summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_helmet;
    private int m_currentRightItemHash, m_currentLeftItemHash, m_currentHelmetItemHash;
    private int m_currentChestItemHash, m_currentLegItemHash, m_currentShoulderItemHash, m_currentShoulderItemVariant;
    private int m_currentUtilityItemHash, m_currentTrinketItemHash;
    private GameObject m_rightItemInstance, m_leftItemInstance, m_helmetItemInstance;

    public void SetRightItem(string name) => m_rightItemInstance = Attach(name, m_rightHand, ref m_currentRightItemHash, m_rightItemInstance);
    public void SetLeftItem(string name) => m_leftItemInstance = Attach(name, m_leftHand, ref m_currentLeftItemHash, m_leftItemInstance);
    public void SetHelmetItem(string name) => m_helmetItemInstance = Attach(name, m_helmet, ref m_currentHelmetItemHash, m_helmetItemInstance);
    public void SetChestItem(string name) => m_currentChestItemHash = Hash(name);
    public void SetLegItem(string name) => m_currentLegItemHash = Hash(name);
    public void SetUtilityItem(string name) => m_currentUtilityItemHash = Hash(name);
    public void SetTrinketItem(string name) => m_currentTrinketItemHash = Hash(name);

    public void SetShoulderItem(string name, int variant)
    {
        m_currentShoulderItemHash = Hash(name);
        m_currentShoulderItemVariant = variant;
    }

    private static int Hash(string name) => name.Length > 0 ? name.GetStableHashCode() : 0;

    private static GameObject Attach(string name, Transform bone, ref int hash, GameObject instance)
    {
        if (Hash(name) == hash) return instance;
        hash = Hash(name);
        if (instance) Destroy(instance);
        var visual = hash != 0 ? ObjectDB.instance.GetItemPrefab(hash)?.transform.Find("attach") : null;
        return visual ? Instantiate(visual.gameObject, bone, false) : null;
    }
}
