// A stand-in for the host game: what the game's start-up and scenes would do, as calls for the
// host, and a plain set of prefabs built in code.
using System.Linq;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;
using Skill = Skills.SkillType;

/// <summary>
/// Boot must come first: it sets the input and text singletons and builds every prefab as a child
/// of one inactive holder. It registers items with both ObjectDB and ZNetScene, but stations,
/// creatures and the player with ZNetScene alone. Enter then removes the menu, sets the profile,
/// spawns the "Player" prefab at the origin, loads the profile into it and makes it the local
/// player. AddRemotePlayer spawns the same prefab but gives its ZDO another owner. Spawn copies
/// whatever prefab ZNetScene.instance finds by name. Leave destroys every character from a copy of
/// the shared list, and Shutdown clears the input and text singletons.
/// </summary>
public static class World
{
    /// <summary>The folder the profiles are saved in.</summary>
    public static string saveFolder;
    private static Transform prefabs;

    /// <summary>
    /// Starts the game at its start screen: input, texts, the prefabs and items, the camera, the
    /// message display and the menu.
    /// </summary>
    public static FejdStartup Boot(string folder)
    {
        saveFolder = folder;
        ZInput.instance = new ZInput();
        Localization.instance = new Localization();
        var holder = new GameObject("Prefabs");
        // Prefabs wait in an inactive holder, so they never wake or update; their copies do.
        holder.SetActive(false);
        prefabs = holder.transform;
        BuildPrefabs(new GameObject("_ZNetScene").AddComponent<ZNetScene>(), new GameObject("_ObjectDB").AddComponent<ObjectDB>());
        new GameObject("MessageHud").AddComponent<MessageHud>();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        return new GameObject("Menu", typeof(RectTransform)).AddComponent<FejdStartup>();
    }

    /// <summary>Leaves the start screen for a solo world, where the profile's character is the local player.</summary>
    public static Player Enter(PlayerProfile profile)
    {
        if (FejdStartup.instance) Object.Destroy(FejdStartup.instance.gameObject);
        Game.SetProfile(profile);
        new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_Game").AddComponent<Game>();
        var player = Spawn<Player>("Player", Vector3.zero);
        profile.LoadPlayerData(player);
        Player.m_localPlayer = player;
        return player;
    }

    public static T Spawn<T>(string prefab, Vector3 position) where T : Component
    {
        var spawned = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab));
        spawned.transform.position = position;
        return spawned.GetComponent<T>();
    }

    /// <summary>Another peer's player, whose ZDO that peer owns and writes.</summary>
    public static Player AddRemotePlayer(long peer, Vector3 position)
    {
        var player = Spawn<Player>("Player", position);
        player.GetComponent<ZNetView>().GetZDO().owner = peer;
        return player;
    }

    /// <summary>Logs out: the world, and every character in it, goes.</summary>
    public static void Leave()
    {
        foreach (var character in Character.GetAllCharacters().ToArray()) Object.Destroy(character.gameObject);
        if (ZNet.instance) Object.Destroy(ZNet.instance.gameObject);
        if (Game.instance) Object.Destroy(Game.instance.gameObject);
    }

    /// <summary>Quits: every object goes, plugins too, so the next Boot starts afresh.</summary>
    public static void Shutdown()
    {
        Engine.DestroyAll();
        ZInput.instance = null;
        Localization.instance = null;
    }

    private static GameObject Prefab(string name, Transform parent = null)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(parent ?? prefabs, false);
        return prefab;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        var child = Prefab(name, parent.transform);
        child.transform.localPosition = position;
        return child;
    }

    private static void BuildPrefabs(ZNetScene scene, ObjectDB items)
    {
        var creature = Shader.Find("Custom/Creature");
        ItemDrop Item(string name, Type type, Skill skill = Skill.None, float damage = 0f, bool visual = false, int variants = 1)
        {
            var prefab = Prefab(name);
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = prefab;
            var shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_skillType = skill;
            shared.m_damages.m_slash = damage;
            shared.m_icons = Enumerable.Range(0, variants).Select(variant => new Sprite { name = name + variant }).ToArray();
            if (visual)
            {
                var attach = Child(prefab, "attach", Vector3.zero);
                attach.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
                attach.AddComponent<MeshRenderer>();
            }
            items.m_items.Add(prefab);
            scene.m_prefabs.Add(prefab);
            return drop;
        }
        Attack Swing(string animation, Attack.AttackType type, float angle = 90f, int chain = 0) =>
            new() { m_attackAnimation = animation, m_attackType = type, m_attackAngle = angle, m_attackChainLevels = chain, m_attackStamina = 10f };

        foreach (var material in new[] { "BoneFragments", "Flint", "Bronze", "Iron", "Silver", "LeatherScraps", "DeerHide", "ElderBark", "WolfFang" })
            Item(material, Type.Material);

        var unarmed = Item("PlayerUnarmed", Type.OneHandedWeapon, Skill.Unarmed);
        unarmed.m_itemData.m_shared.m_damages = new DamageTypes { m_blunt = 6f };
        unarmed.m_itemData.m_shared.m_attack = Swing("punch", Attack.AttackType.Horizontal);
        unarmed.m_itemData.m_shared.m_secondaryAttack = Swing("kick", Attack.AttackType.Horizontal);
        var sword = Item("SwordIron", Type.OneHandedWeapon, Skill.Swords, 50f, true).m_itemData.m_shared;
        sword.m_attack = Swing("swing_longsword", Attack.AttackType.Horizontal, 120f, 3);
        sword.m_secondaryAttack = Swing("sword_secondary", Attack.AttackType.Horizontal, 120f);
        var spear = Item("SpearBronze", Type.OneHandedWeapon, Skill.Spears, 30f, true).m_itemData.m_shared;
        spear.m_attack = Swing("spear_poke", Attack.AttackType.Horizontal, 30f);
        spear.m_secondaryAttack = Swing("spear_throw", Attack.AttackType.Projectile);
        Item("Bow", Type.Bow, Skill.Bows, 20f, true).m_itemData.m_shared.m_attack = Swing("bow_fire", Attack.AttackType.Projectile);
        var crossbow = Item("CrossbowArbalest", Type.Bow, Skill.Crossbows, 60f, true).m_itemData.m_shared;
        crossbow.m_attack = Swing("crossbow_fire", Attack.AttackType.Projectile);
        crossbow.m_attack.m_requiresReload = true;
        Item("Torch", Type.Torch, Skill.Clubs, 5f, true).m_itemData.m_shared.m_attack = Swing("swing_torch", Attack.AttackType.Horizontal);
        Item("AxeBerzerkr", Type.TwoHandedWeaponLeft, Skill.Axes, 40f, true).m_itemData.m_shared.m_attack = Swing("dual_axes", Attack.AttackType.Horizontal, 90f, 4);

        Item("ArmorLeatherChest", Type.Chest);
        Item("ArmorTunic2", Type.Chest);
        Item("ArmorBronzeLegs", Type.Legs);
        var helmet = Item("HelmetDverger", Type.Helmet, visual: true);
        Child(helmet.transform.Find("attach").gameObject, "Light", new Vector3(0f, 0.1f, 0.1f)).AddComponent<Light>();
        Item("CapeLinen", Type.Shoulder, variants: 7);
        Item("CapeDeerHide", Type.Shoulder);
        Item("BeltStrength", Type.Utility);
        Item("IceShoes", Type.Utility);
        Item("TrinketBronzeHealth", Type.Trinket);

        foreach (var (name, title) in new[] { ("piece_workbench", "$piece_workbench"), ("forge", "$piece_forge") })
        {
            var station = Prefab(name);
            station.AddComponent<CraftingStation>().m_name = title;
            scene.m_prefabs.Add(station);
        }

        foreach (var name in new[] { "Deer", "Boar", "Hare", "Wolf", "Skeleton" })
        {
            var prefab = Prefab(name);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<CapsuleCollider>();
            var visual = Child(prefab, "Visual", Vector3.zero);
            var body = visual.AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = new Mesh { name = name, subMeshCount = 2 };
            body.sharedMaterials = new[] { new Material(creature) { name = name } };
            var character = prefab.AddComponent<Character>();
            character.m_visual = visual;
            character.m_name = "$enemy_" + name.ToLowerInvariant();
            scene.m_prefabs.Add(prefab);
        }

        var player = Prefab("Player");
        player.AddComponent<ZNetView>();
        var collider = player.AddComponent<CapsuleCollider>();
        collider.height = 1.85f;
        collider.radius = 0.4f;
        collider.center = new Vector3(0f, 0.9f, 0f);
        var model = Child(player, "Visual", Vector3.zero);
        model.AddComponent<Animator>();
        var skin = Child(model, "body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh { name = "body" };
        skin.sharedMaterials = new[] { new Material(creature) { name = "Player" } };
        var equipment = player.AddComponent<VisEquipment>();
        equipment.m_rightHand = Child(model, "RightHand", new Vector3(0.3f, 1f, 0.2f)).transform;
        equipment.m_leftHand = Child(model, "LeftHand", new Vector3(-0.3f, 1f, 0.2f)).transform;
        equipment.m_helmet = Child(model, "Head", new Vector3(0f, 1.7f, 0f)).transform;
        player.AddComponent<FootStep>().m_feet = new[] { Child(model, "LeftFoot", new Vector3(-0.1f, 0f, 0f)).transform, Child(model, "RightFoot", new Vector3(0.1f, 0f, 0f)).transform };
        var human = player.AddComponent<Player>();
        human.m_visual = model;
        human.m_name = "Human";
        human.m_unarmedWeapon = unarmed;
        scene.m_prefabs.Add(player);
    }
}
