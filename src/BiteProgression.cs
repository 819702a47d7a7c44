/*
 * Gives the player's active fox an unarmed bite whose pierce damage and stamina cost rise through
 * ranks 0 to 4, with the rank kept as text in the player's custom data. Once vanilla prefabs
 * exist, one consumable upgrade item is registered for each rank above zero. A prefix on
 * Attack.Start tags a qualifying bite with its tier in a weak table and sets its stamina, and the
 * ModifyDamage prefix reads that tag to replace blunt damage with the tier's pierce. A ConsumeItem
 * prefix and postfix pair accepts only the next rank's item, hands the tier to the postfix through
 * Harmony state, and records the rank only after consumption succeeds.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ValheimFox
{
    // The targeted Attack prefix applies only to the fox's configured unarmed bite.
    internal static class BiteProgression
    {
        /// <summary>
        /// The value under this key is the rank as invariant digits, read back by ReadRank and
        /// written by AfterConsumeItem.
        /// </summary>
        internal const string TierKey = "modder.valheim.fox.bite-tier";
        private const string ItemPrefix = "ValheimFoxBite";
        private const string ItemNamePrefix = "$item_valheimfox_bite_";
        /// <summary>
        /// Weak keys let entries disappear along with their Attack, so tagging bites never keeps
        /// finished attacks alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Tier> ActiveBites = new();
        /// <summary>
        /// Array index equals Rank, which ReadRank relies on. For example, index 2 is Bronze: 25
        /// pierce, 6 stamina, and a recipe of 4 Bronze plus 2 DeerHide.
        /// </summary>
        private static readonly Tier[] Tiers =
        {
            new(0, "", 5f, 4f, null, 0, null, 0),
            new(1, "Flint", 10f, 4f, "Flint", 5, "LeatherScraps", 2),
            new(2, "Bronze", 25f, 6f, "Bronze", 4, "DeerHide", 2),
            new(3, "Iron", 35f, 8f, "Iron", 4, "ElderBark", 2),
            new(4, "Silver", 50f, 10f, "Silver", 4, "WolfFang", 2),
        };

        internal static void Initialize(Harmony patches)
        {
            // The handler removes itself after its first run, so the items are registered once.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterUpgradeItems;
            patches.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.Start)),
                prefix: new HarmonyMethod(typeof(BiteProgression), nameof(BeforeAttackStart)));
            patches.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.ModifyDamage)),
                prefix: new HarmonyMethod(typeof(BiteProgression), nameof(BeforeModifyDamage)));
            patches.Patch(AccessTools.Method(typeof(Player), nameof(Player.ConsumeItem)),
                prefix: new HarmonyMethod(typeof(BiteProgression), nameof(BeforeConsumeItem)),
                postfix: new HarmonyMethod(typeof(BiteProgression), nameof(AfterConsumeItem)));
        }

        internal static void Unsubscribe() => PrefabManager.OnVanillaPrefabsAvailable -= RegisterUpgradeItems;

        private static void RegisterUpgradeItems()
        {
            // Starts at 1 because rank 0 is the default bite and has no item or materials.
            for (int rank = 1; rank < Tiers.Length; rank++)
            {
                Tier tier = Tiers[rank];
                var config = new ItemConfig
                {
                    Name = tier.NameToken,
                    Description = tier.NameToken + "_description",
                    CraftingStation = rank == 1 ? CraftingStations.Workbench : CraftingStations.Forge,
                    StackSize = 1,
                    Weight = 0.2f,
                };
                config.AddRequirement(tier.Material, tier.MaterialCount, 0);
                config.AddRequirement(tier.Ingredient, tier.IngredientCount, 0);
                // The item is cloned from the BoneFragments prefab, then reshaped below.
                var item = new CustomItem(
                    ItemPrefix + tier.Name,
                    "BoneFragments",
                    config
                );
                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                // Marking it Consumable with no food or status effect sends its use through
                // Player.ConsumeItem, where the prefix below intercepts it.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                shared.m_consumeStatusEffect = null;
                shared.m_food = 0f;
                shared.m_foodStamina = 0f;
                shared.m_foodEitr = 0f;
                // The icon is taken from the tier's material. If that lookup yields nothing, the
                // cloned icon stays.
                UnityEngine.Sprite icon = PrefabManager.Instance.GetPrefab(tier.Material)?
                    .GetComponent<ItemDrop>()?.m_itemData.GetIcon();
                if (icon) shared.m_icons = new[] { icon };

                var localization = LocalizationManager.Instance.GetLocalization();
                // Flint has no prerequisite. Silver, for example, gets " Requires the Iron Bite
                // Upgrade first."
                string requirement = rank == 1 ? ""
                    : " Requires the " + Tiers[rank - 1].Name + " Bite Upgrade first.";
                // Translation keys are stored without the leading '$' that item names carry.
                string token = tier.NameToken.TrimStart('$');
                localization.AddTranslation(ref token, tier.Name + " Bite Upgrade");
                token = (tier.NameToken + "_description").TrimStart('$');
                localization.AddTranslation(ref token,
                    $"Use to permanently raise a fox's primary bite to {tier.Damage:0} pierce damage for {tier.Stamina:0} base stamina.{requirement}");
                // A failure here throws, and tiers after this one are not registered.
                if (!ItemManager.Instance.AddItem(item))
                    throw new InvalidOperationException("Could not register the " + tier.Name + " Bite Upgrade.");
            }
            Unsubscribe();
        }

        /// <summary>
        /// Missing or unparsable text gives 0. NumberStyles.None also rejects signs and whitespace,
        /// so "-1" gives 0. Larger values are clamped, so "9" becomes 4.
        /// </summary>
        private static int ReadRank(Player player)
        {
            if (player.m_customData.TryGetValue(TierKey, out string text)
                && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int rank))
                return Math.Min(rank, Tiers.Length - 1);
            return 0;
        }

        /// <summary>
        /// Only the fox's unarmed weapon using its primary attack animation qualifies, so other
        /// attacks of that weapon keep their normal cost and damage.
        /// </summary>
        private static void BeforeAttackStart(Attack __instance, Humanoid __0, ItemDrop.ItemData __5)
        {
            if (__0 is not Player player || !Plugin.IsActiveFox(player) || !player.m_unarmedWeapon
                || !ReferenceEquals(__5, player.m_unarmedWeapon.m_itemData)
                || __instance.m_attackAnimation != __5.m_shared.m_attack.m_attackAnimation)
                return;
            Tier tier = Tiers[ReadRank(player)];
            // ConditionalWeakTable.Add throws on an existing key, so a reused Attack has its old
            // tag removed first.
            ActiveBites.Remove(__instance);
            ActiveBites.Add(__instance, tier);
            // The base cost is replaced with the tier's value. Iron, for example, gives 8.
            __instance.m_attackStamina = tier.Stamina;
        }

        private static void BeforeModifyDamage(Attack __instance, HitData __0)
        {
            if (!ActiveBites.TryGetValue(__instance, out Tier tier)) return;
            // Blunt is zeroed, and the tier's damage is added to any pierce already present. Iron,
            // for example, adds 35.
            __0.m_damage.m_blunt = 0f;
            __0.m_damage.m_pierce += tier.Damage;
        }

        /// <summary>
        /// Returning false skips the original ConsumeItem. __state carries the accepted tier to
        /// AfterConsumeItem.
        /// </summary>
        private static bool BeforeConsumeItem(Player __instance, Inventory __0, ItemDrop.ItemData __1,
            ref bool __result, out Tier __state)
        {
            __state = null;
            string name = __1?.m_shared.m_name;
            // Any other item passes straight through to the normal consume logic.
            if (name is null || !name.StartsWith(ItemNamePrefix, StringComparison.Ordinal)) return true;
            // Rank 0 is excluded because its token is the bare prefix and must not count as an
            // upgrade.
            Tier tier = Array.Find(Tiers, candidate => candidate.Rank > 0 && candidate.NameToken == name);
            if (tier is null) return true;

            // This is set before any rejection so that a skipped call reports failure.
            __result = false;
            if (!Plugin.IsActiveFox(__instance))
                return Reject(__instance, "Only a fox can use this bite upgrade.");
            if (!ReferenceEquals(__0, __instance.GetInventory()) || !__0.ContainsItem(__1))
                return Reject(__instance, "Put the bite upgrade in your inventory first.");
            if (__instance.InAttack() || __instance.IsDead() || __instance.IsTeleporting())
                return Reject(__instance, "Use the bite upgrade when you can move freely.");

            int current = ReadRank(__instance);
            if (current >= tier.Rank)
                return Reject(__instance, "Your bite already has this upgrade or a stronger one.");
            // Tiers cannot be skipped. At rank 1, using the Iron item (rank 3) asks for Bronze
            // first.
            if (current + 1 != tier.Rank)
                return Reject(__instance, "Use the " + Tiers[current + 1].Name + " Bite Upgrade first.");
            __state = tier;
            return true;
        }

        /// <summary>
        /// Returns false so the prefix can pass its result straight back and block the original
        /// method.
        /// </summary>
        private static bool Reject(Player player, string message)
        {
            player.Message(MessageHud.MessageType.Center, message);
            return false;
        }

        private static void AfterConsumeItem(Player __instance, bool __result, Tier __state)
        {
            // A null state means the prefix rejected the item or it was not an upgrade. A false
            // result means the original consume failed.
            if (!__result || __state is null) return;
            __instance.m_customData[TierKey] = __state.Rank.ToString(CultureInfo.InvariantCulture);
            __instance.Message(MessageHud.MessageType.Center,
                $"Bite upgraded to {__state.Damage:0} pierce damage");
            // The rank change is persisted right away instead of waiting for a later save.
            Plugin.SaveFoxCharacter(__instance);
        }

        private sealed class Tier
        {
            internal readonly int Rank;
            internal readonly string Name;
            internal readonly string NameToken;
            internal readonly float Damage;
            internal readonly float Stamina;
            internal readonly string Material;
            internal readonly int MaterialCount;
            internal readonly string Ingredient;
            internal readonly int IngredientCount;

            internal Tier(int rank, string name, float damage, float stamina, string material,
                int materialCount, string ingredient, int ingredientCount)
            {
                Rank = rank;
                Name = name;
                // The lowercase token must equal the item's m_shared.m_name for BeforeConsumeItem
                // to find the tier. For example, "Bronze" becomes "$item_valheimfox_bite_bronze".
                NameToken = ItemNamePrefix + name.ToLowerInvariant();
                Damage = damage;
                Stamina = stamina;
                Material = material;
                MaterialCount = materialCount;
                Ingredient = ingredient;
                IngredientCount = ingredientCount;
            }
        }
    }
}
