// A stand-in for Jotunn: a plugin of its own that watches for the game's prefabs and registers
// the items, texts, keys and asset references that other plugins hand it.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.30.3")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "jotunn";
        /// <summary>Holds the custom prefabs out of the scene, as the game's own prefabs are.</summary>
        internal static Transform Prefabs;
        private ObjectDB seen;

        private void Awake()
        {
            var holder = new GameObject("JotunnPrefabs");
            holder.SetActive(false);
            Prefabs = holder.transform;
            PrefabManager.Instance = new PrefabManager();
            ItemManager.Instance = new ItemManager();
            LocalizationManager.Instance = new LocalizationManager();
            InputManager.Instance = new InputManager();
            AssetManager.Instance = new AssetManager();
        }

        /// <summary>Each new ObjectDB gets the custom items again, then the prefabs are announced.</summary>
        private void Update()
        {
            if (!ObjectDB.instance || !ZNetScene.instance || ObjectDB.instance == seen) return;
            seen = ObjectDB.instance;
            ItemManager.Instance.RegisterAll();
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        private void OnDestroy()
        {
            if (Prefabs) Destroy(Prefabs.gameObject);
            PrefabManager.Instance = null;
            ItemManager.Instance = null;
            LocalizationManager.Instance = null;
            InputManager.Instance = null;
            AssetManager.Instance = null;
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    /// <summary>Marks what a plugin asks of the other peers; no peer is checked here.</summary>
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>The plugin names this namespace but calls nothing in it.</summary>
    internal static class NamespaceHolder { }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
    }

    public class ItemConfig
    {
        internal readonly List<(string item, int amount, int amountPerLevel)> Requirements = new();
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int StackSize { get; set; } = 1;
        public float Weight { get; set; } = 1f;

        public void AddRequirement(string item, int amount, int amountPerLevel) => Requirements.Add((item, amount, amountPerLevel));
    }

    public class ButtonConfig
    {
        public string Name { get; set; }
        public ConfigEntry<KeyCode> Config { get; set; }
        public bool ActiveInGUI { get; set; }
        public bool ActiveInCustomGUI { get; set; }
    }
}

namespace Jotunn.Entities
{
    /// <summary>A copy of a base prefab under a new name, with the config's texts, stack, weight and recipe.</summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            var basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName) ?? throw new ArgumentException("No prefab " + basePrefabName);
            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab, Main.Prefabs, false);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            var shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = config.Name;
            shared.m_description = config.Description;
            shared.m_maxStackSize = config.StackSize;
            shared.m_weight = config.Weight;
            Recipe = new Recipe
            {
                name = "Recipe_" + name,
                m_item = ItemDrop,
                m_craftingStation = PrefabManager.Instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>(),
                m_resources = config.Requirements.Select(requirement => new Piece.Requirement
                {
                    m_resItem = PrefabManager.Instance.GetPrefab(requirement.item).GetComponent<ItemDrop>(),
                    m_amount = requirement.amount,
                    m_amountPerLevel = requirement.amountPerLevel,
                }).ToArray(),
            };
        }
    }

    public class CustomLocalization
    {
        /// <summary>Adds a text for a token, given without its leading $.</summary>
        public void AddTranslation(ref string token, string translation) => Localization.instance.AddWord(token, translation);
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; internal set; }
        public static event Action OnVanillaPrefabsAvailable;
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) =>
            (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null) ?? (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null);
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; internal set; }
        private readonly List<CustomItem> items = new();

        /// <summary>Adds the item and its recipe to the game, now and each time ObjectDB is set up again.</summary>
        public bool AddItem(CustomItem item)
        {
            if (items.Any(added => added.ItemPrefab.name == item.ItemPrefab.name)) return false;
            items.Add(item);
            if (ObjectDB.instance) Register(item);
            return true;
        }

        internal void RegisterAll() => items.ForEach(Register);

        private static void Register(CustomItem item)
        {
            if (!ObjectDB.instance.m_items.Contains(item.ItemPrefab)) ObjectDB.instance.m_items.Add(item.ItemPrefab);
            if (!ObjectDB.instance.m_recipes.Contains(item.Recipe)) ObjectDB.instance.m_recipes.Add(item.Recipe);
            if (!ZNetScene.instance.m_prefabs.Contains(item.ItemPrefab)) ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; internal set; }
        private readonly CustomLocalization localization = new();
        public CustomLocalization GetLocalization() => localization;
    }

    public class InputManager
    {
        public static InputManager Instance { get; internal set; }

        /// <summary>The button answers to the key its config holds.</summary>
        public void AddButton(string modGuid, ButtonConfig button) => ZInput.instance.AddButton(button.Name, button.Config.Value);
    }

    public class AssetManager
    {
        public static AssetManager Instance { get; internal set; }
        /// <summary>The game's assets exist once its scene holds its prefabs.</summary>
        public bool IsReady() => ZNetScene.instance;
        public SoftReference<T> GetSoftReference<T>(string name) where T : UnityEngine.Object =>
            ZNetScene.instance && ZNetScene.instance.GetPrefab(name) ? new SoftReference<T>(name) : default;
    }
}
