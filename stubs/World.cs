// The host's world, shared by the example and the tests: a fresh scene with the vanilla content that
// Deep Chest names and a few items of each transfer group, and the host's frame.
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using static ItemDrop.ItemData.ItemType;

public static class World
{
    /// <summary>
    /// Destroys every object of the last world, as loading a scene does, and makes the new one.
    /// </summary>
    public static void Create()
    {
        foreach (var gameObject in GameObject.live.ToArray()) UnityEngine.Object.Destroy(gameObject);
        Localization.instance = new Localization();
        PieceManager.Instance = new PieceManager();
        Time.unscaledTime = 0f;
        ZInput.Clear();
        new GameObject("_ZNetScene", typeof(ZNetScene), typeof(ObjectDB));
        new GameObject("_GameMain", typeof(InventoryGui), typeof(Player));

        Item("CookedMeat", Consumable, food: 30f);
        Item("Bread", Consumable, food: 25f);
        foreach (var name in new[] { "RawMeat", "BarleyFlour", "Barley", "Oats", "OatFlour", "CopperOre", "Copper",
                     "BlackMetalScrap", "BlackMetal", "Bronze", "BronzeNails", "IronNails", "Wood", "Stone" })
            Item(name, Material);
        Item("Fish", Fish);
        Item("Pickaxe", TwoHandedWeapon, 1, skill: Skills.SkillType.Pickaxes);
        Item("Torch", Torch, 1);
        Item("Hammer", Tool, 1);
        Item("TrophyDeer", Trophy, 20);
        Item("Sword", OneHandedWeapon, 1, skill: Skills.SkillType.Swords);
        Item("Coins", Misc, 999);

        ObjectDB.instance.m_recipes.Add(new Recipe
        {
            m_item = Drop("Bread"),
            m_resources = new[] { new Piece.Requirement { m_resItem = Drop("BarleyFlour"), m_amount = 4 } }
        });
        Prefab("piece_cookingstation", typeof(CookingStation)).GetComponent<CookingStation>().m_conversion
            .Add(new CookingStation.ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat") });
        Smelt("windmill", ("Barley", "BarleyFlour"), ("Oats", "OatFlour"));
        Smelt("smelter", ("CopperOre", "Copper"));
        Smelt("blastfurnace", ("BlackMetalScrap", "BlackMetal"));
        var chest = Prefab("piece_chest_blackmetal", typeof(ZNetView), typeof(Piece), typeof(Container))
            .GetComponent<Container>();
        (chest.m_name, chest.m_width, chest.m_height) = ("$piece_chest_blackmetal", 6, 4);
    }

    /// <summary>
    /// Runs one frame: every live, active object gets "Update", then the pressed buttons are released.
    /// </summary>
    public static void Frame()
    {
        foreach (var gameObject in GameObject.live.ToArray())
            if (gameObject && gameObject.activeInHierarchy) gameObject.SendMessage("Update");
        ZInput.Clear();
    }

    /// <summary>
    /// Builds a placed copy of a prefab, awake and active.
    /// </summary>
    public static Container Place(string prefab)
    {
        var placed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab)!);
        placed.SetActive(true);
        return placed.GetComponent<Container>();
    }

    public static ItemDrop.ItemData Stack(string item, int amount)
    {
        var data = Drop(item).m_itemData.Clone();
        data.m_stack = amount;
        return data;
    }

    /// <summary>
    /// Prefabs are kept inactive, so they are never found as placed objects.
    /// </summary>
    private static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name, components);
        prefab.SetActive(false);
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    private static ItemDrop Drop(string item) => ObjectDB.instance.GetItemPrefab(item)!.GetComponent<ItemDrop>();

    private static void Item(string name, ItemDrop.ItemData.ItemType type, int maxStack = 50, float food = 0f,
        Skills.SkillType skill = Skills.SkillType.None)
    {
        var drop = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        (shared.m_name, shared.m_itemType, shared.m_maxStackSize, shared.m_food, shared.m_skillType) =
            ("$item_" + name.ToLowerInvariant(), type, maxStack, food, skill);
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        Localization.instance.AddWord("item_" + name.ToLowerInvariant(), name);
        ObjectDB.instance.m_items.Add(drop.gameObject);
    }

    private static void Smelt(string name, params (string From, string To)[] conversions) =>
        Prefab(name, typeof(Smelter)).GetComponent<Smelter>().m_conversion.AddRange(conversions.Select(c =>
            new Smelter.ItemConversion { m_from = Drop(c.From), m_to = Drop(c.To) }));
}
