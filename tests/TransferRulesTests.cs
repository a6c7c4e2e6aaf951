/*
 * Checks the shared transfer rules on plain inventories. It covers how TransferCategories sorts
 * items into TransferGroup values using ObjectDB and ZNetScene, and how ChestTransfer.Move carries
 * items between inventories and returns a pair of moved and did-not-fit counts. Every test calls
 * World.Create first so item prefabs exist before World.Stack builds stacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimLocalMods;
using Xunit;
using static ValheimLocalMods.TransferGroup;

namespace DeepChest.Tests;

public class TransferRulesTests
{
    /// <summary>
    /// Builds a width by height inventory and adds each item with AddItem in the order given.
    /// </summary>
    private static Inventory Holding(int width, int height, params ItemDrop.ItemData[] items)
    {
        var inventory = new Inventory(width, height);
        foreach (var item in items) inventory.AddItem(item);
        return inventory;
    }

    [Fact]
    public void CategoriesFollowRecipesStationsAndItemTypes()
    {
        World.Create();
        var categories = new TransferCategories(ObjectDB.instance, ZNetScene.instance);
        var expected = new Dictionary<string, TransferGroup>
        {
            ["CookedMeat"] = Food, ["Fish"] = Food, ["BarleyFlour"] = Food, ["RawMeat"] = Food, ["Barley"] = Food,
            ["Oats"] = Materials, ["Wood"] = Materials,
            ["CopperOre"] = Metals, ["Copper"] = Metals, ["BlackMetal"] = Metals, ["Bronze"] = Metals,
            ["BronzeNails"] = Metals, ["IronNails"] = Metals,
            ["Pickaxe"] = Tools, ["Torch"] = Tools, ["Hammer"] = Tools, ["TrophyDeer"] = Trophies, ["Sword"] = Gear,
            ["Coins"] = Other
        };
        // The map is rebuilt from GroupOf on a one-item stack of each name, so a failure shows
        // every group at once.
        Assert.Equal(expected, expected.ToDictionary(entry => entry.Key, entry => categories.GroupOf(World.Stack(entry.Key, 1))));
    }

    [Fact]
    public void MoveMergesOnlyWithAMatchingStack()
    {
        World.Create();
        (string Item, Action<ItemDrop.ItemData> Change, bool Merges)[] cases =
        {
            ("Wood", item => { }, true),
            ("Wood", item => item.m_quality = 2, false),
            ("Wood", item => item.m_crafterID = 7, false),
            ("Wood", item => item.m_customData["rune"] = "fire", false),
            ("Wood", item => item.m_pickedUp = true, true),
            ("TrophyDeer", item => item.m_pickedUp = true, false)
        };
        foreach (var (name, change, merges) in cases)
        {
            var moving = World.Stack(name, 5);
            change(moving);
            var destination = Holding(2, 1, World.Stack(name, 10));
            // Move always reports all five moved. Cell (0, 0) reaches 15 only when the stacks
            // merge; otherwise the five land in the second cell.
            Assert.Equal((5, 0), ChestTransfer.Move(Holding(1, 1, moving), destination, _ => true));
            Assert.Equal((name, merges ? 15 : 10), (name, destination.GetItemAt(0, 0)!.m_stack));
        }
    }

    [Fact]
    public void MoveFillsFreeCellsAndCountsWhatDidNotFit()
    {
        World.Create();
        var destination = new Inventory(4, 1);
        // 120 Wood fills stacks of at most 50 in order, giving 50, 50 and 20 in three of the four
        // cells.
        Assert.Equal((120, 0), ChestTransfer.Move(Holding(1, 1, World.Stack("Wood", 120)), destination, _ => true));
        Assert.Equal(new[] { 50, 50, 20 }, destination.GetAllItems().Select(item => item.m_stack));
        var swords = Holding(2, 1, World.Stack("Sword", 1), World.Stack("Sword", 1));
        // Each sword takes its own cell, so both fit the two cells.
        Assert.Equal((2, 0), ChestTransfer.Move(swords, new Inventory(2, 1), _ => true));

        var source = Holding(1, 1, World.Stack("Stone", 10));
        // A full destination leaves all ten Stone in the source and counts them as not fitting.
        Assert.Equal((0, 10), ChestTransfer.Move(source, Holding(1, 1, World.Stack("Wood", 1)), _ => true));
        Assert.Equal(10, Host.Count(source, "Stone"));
        // Moving an inventory into itself reports nothing moved and nothing left over.
        Assert.Equal((0, 0), ChestTransfer.Move(source, source, _ => true));
    }
}
