using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using MultiUserChest;
using StorageMaster;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimLocalMods;
using Xunit;

namespace DeepChest.Tests;

public class DeepChestTests
{
    private static InventoryGui Gui => InventoryGui.instance;
    /// <summary>
    /// Gives null once the box is gone, because Find gives null for a missing child and ?. passes
    /// that on; the unload test asserts this.
    /// </summary>
    private static TMP_InputField Box => Gui.m_container.Find("Deep Chest Search")?.GetComponent<TMP_InputField>()!;
    /// <summary>
    /// Read by reflection, since the grid keeps its elements private; cell (x, y) is element y *
    /// width + x.
    /// </summary>
    private static List<InventoryElement> Elements =>
        (List<InventoryElement>)AccessTools.Field(typeof(InventoryGrid), "m_elements").GetValue(Gui.ContainerGrid)!;

    [Fact]
    public void RegistersTheChestOnceOnTheHammer()
    {
        Host.Load(typeof(DeepChestPlugin));
        // Registration waits for the vanilla prefabs event. The piece must appear once on the
        // Hammer, cost 30 recoverable Wood and build an 8 by 32 public chest that checks guard
        // stones.
        PrefabManager.RaiseVanillaPrefabsAvailable();

        var piece = Assert.Single(PieceManager.Instance.Pieces);
        Assert.Equal(("Hammer", "Furniture", "piece_workbench"),
            (piece.PieceTable, piece.Piece!.m_category, piece.Piece.m_craftingStation));
        var wood = Assert.Single(piece.Piece.m_resources);
        Assert.Equal(("Wood", 30, true), (wood.m_resItem!.name, wood.m_amount, wood.m_recover));
        Assert.Equal("Deep Chest", Localization.instance.Localize(piece.Piece.m_name));
        var chest = Host.Place();
        Assert.Equal((8, 32, Container.PrivacySetting.Public, true),
            (chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight(), chest.m_privacy, chest.m_checkGuardStone));
    }

    [Fact]
    public void WithoutTheBlackMetalChestNothingIsRegistered()
    {
        Host.Start(typeof(DeepChestPlugin));
        ZNetScene.instance.m_prefabs.Remove(ZNetScene.instance.GetPrefab("piece_chest_blackmetal")!);
        // The black metal chest is removed from the scene before the event, so the plugin must
        // register nothing and log an error.
        PrefabManager.RaiseVanillaPrefabsAvailable();

        Assert.Empty(PieceManager.Instance.Pieces);
        Assert.Contains("[Error  :Deep Chest] The black metal chest prefab was unavailable.", Host.Log.ToString());
    }

    [Fact]
    public void OpeningAsOwnerReloadsTheSavedContentsUnlessInUse()
    {
        Host.Load(typeof(DeepChestPlugin));
        var chest = Host.Place();
        // Saving bumps the view's revision, so the stub container reloads the next time it loads;
        // while the chest is in use, the frame must not trigger that.
        Host.View(chest).Save(World.Stack("Wood", 7));
        chest.SetInUse(true);
        Gui.Show(chest);
        World.Frame();
        Assert.Equal(0, Host.Count(chest.GetInventory(), "Wood"));

        chest.SetInUse(false);
        // Once the chest is free, the next frame loads the 7 saved Wood.
        World.Frame();
        Assert.Equal(7, Host.Count(chest.GetInventory(), "Wood"));
    }

    /// <summary>
    /// Runs each write path on the chest holding 2 Wood beside a player holding 2 Wood, and tells for
    /// each whether the chest's wood changed.
    /// </summary>
    private static IEnumerable<bool> Writes(Container chest)
    {
        var player = Player.m_localPlayer.GetInventory();
        var drop = AccessTools.Method(typeof(InventoryGrid), "DropItem");
        InventoryGrid Grid(Inventory shown)
        {
            var grid = new GameObject("Grid").AddComponent<InventoryGrid>();
            grid.UpdateInventory(shown);
            return grid;
        }
        // The first two paths go through the container and the next four through the inventory's
        // moves. The last two drag between grids: onto the chest from the player, then from the
        // chest onto the player.
        var writes = new Action<Inventory>[]
        {
            inventory => chest.TakeAll(),
            inventory => AccessTools.Method(typeof(Container), "RPC_TakeAllResponse").Invoke(chest, new object[] { 0L, true }),
            inventory => inventory.StackAll(player),
            inventory => inventory.MoveAll(player),
            inventory => inventory.MoveItemToThis(player, player.GetAllItems()[0]),
            inventory => inventory.MoveItemToThis(player, player.GetAllItems()[0], 1, 1, 0),
            inventory => drop.Invoke(Grid(inventory), new object[] { player, player.GetAllItems()[0], 1, new Vector2i(1, 0) }),
            inventory => drop.Invoke(Grid(player), new object[] { inventory, inventory.GetAllItems()[0], 1, new Vector2i(1, 0) })
        };
        return writes.Select(write =>
        {
            var inventory = chest.GetInventory();
            // Both inventories are reset before every write, so one path's result cannot mask the
            // next.
            inventory.RemoveAll();
            player.RemoveAll();
            inventory.AddItem(World.Stack("Wood", 2));
            player.AddItem(World.Stack("Wood", 2));
            write(inventory);
            return Host.Count(inventory, "Wood") != 2;
        }).ToList();
    }

    [Fact]
    public void OnlyTheOwnerOfADeepChestChangesIt()
    {
        Host.Load(typeof(DeepChestPlugin));
        var chest = Host.Place();
        var other = Host.Place("piece_chest_blackmetal");
        Host.View(chest).SetOwner(2);
        Host.View(other).SetOwner(2);

        // A black metal chest owned by another peer still changes on every path, so the refusals
        // on the Deep Chest come from the plugin and not from the stubs.
        Assert.All(Writes(chest), changed => Assert.False(changed));
        Assert.All(Writes(other), changed => Assert.True(changed));
        Host.View(chest).SetOwner(ZNetView.LocalPeer);
        Assert.All(Writes(chest), changed => Assert.True(changed));
    }

    [Fact]
    public void SearchDimsOtherItemsAndScrollsOnceToTheFirstMatch()
    {
        Host.Load(typeof(DeepChestPlugin));
        var chest = Host.Place();
        chest.GetInventory().AddItem(World.Stack("Stone", 5), 0, 0);
        chest.GetInventory().AddItem(World.Stack("Wood", 5), 2, 20);
        chest.GetInventory().AddItem(World.Stack("Wood", 5), 3, 25);
        Gui.Show(chest);
        World.Frame();
        Box.text = "WOOD";
        World.Frame();

        // Stone at (0, 0) is element 0 and is dimmed to 0.22. The Wood at (2, 20) and (3, 25) are
        // elements 162 and 203 on the 8-wide grid and stay at full alpha, though the query is in
        // capitals.
        Assert.Equal((0.22f, 1f, 1f), (Elements[0].m_icon.color.a, Elements[162].m_icon.color.a, Elements[203].m_icon.color.a));
        var scroll = Gui.ContainerGrid.m_gridRoot.GetComponentInParent<ScrollRect>();
        var match = Elements[162].GetElementRectTransform();
        // The centre of the first match, taken into the viewport's space, must lie within 3 of the
        // viewport's centre.
        Assert.Equal(scroll.viewport!.rect.center.y,
            scroll.viewport.InverseTransformPoint(match.TransformPoint(match.rect.center)).y, 3f);
        // Scrolling back to the top by hand must survive the next frame, because the search
        // scrolls once and not on every frame.
        scroll.verticalNormalizedPosition = 1f;
        World.Frame();
        Assert.Equal(1f, scroll.verticalNormalizedPosition);

        // A query of spaces alone counts as no search, so nothing stays dimmed.
        Box.text = "   ";
        World.Frame();
        Assert.Equal(1f, Elements[0].m_icon.color.a);
    }

    [Fact]
    public void SearchBoxKeepsItsKeysAndStartsEmptyOnOwnedDeepChestsOnly()
    {
        Host.Load(typeof(DeepChestPlugin));
        var chest = Host.Place();
        chest.GetInventory().AddItem(World.Stack("Stone", 5));
        Gui.Show(chest);
        World.Frame();
        Box.text = "wood";
        Box.isFocused = true;
        // With the box focused, the Use and Inventory presses must be consumed before the GUI's
        // Update. The stub's Hide is then not reached and the panel stays open.
        ZInput.SetButtonDown("Use");
        ZInput.SetButtonDown("Inventory");
        Gui.Update();
        Assert.False(ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("Inventory"));
        Assert.True(Box.gameObject.activeInHierarchy);

        Box.isFocused = false;
        // Unfocused, the Inventory press reaches the GUI and closes the panel; reopening must show
        // an empty query with nothing dimmed.
        ZInput.SetButtonDown("Inventory");
        World.Frame();
        Assert.False(Box.gameObject.activeInHierarchy);
        Gui.Show(chest);
        World.Frame();
        Assert.Equal(("", 1f), (Box.text, Elements[0].m_icon.color.a));

        // The box must be shown neither on a black metal chest nor on a Deep Chest owned by
        // another peer.
        Gui.Show(Host.Place("piece_chest_blackmetal"));
        World.Frame();
        Assert.False(Box.gameObject.activeSelf);
        Host.View(chest).SetOwner(2);
        Gui.Show(chest);
        World.Frame();
        Assert.False(Box.gameObject.activeSelf);
    }

    [Fact]
    public void MultiUserChestLeavesDeepChestsAlone()
    {
        Host.Load(typeof(MultiUserChestPlugin), typeof(DeepChestPlugin));
        var chest = Host.Place();
        var other = Host.Place("piece_chest_blackmetal");

        // Both overloads of IgnoreInventory, by container and by inventory owner, must pick out
        // the Deep Chest and only it.
        Assert.Equal((true, true),
            (InventoryIgnore.IgnoreInventory(chest), InventoryIgnore.IgnoreInventory(new InventoryOwner(chest.GetInventory()))));
        Assert.Equal((false, false),
            (InventoryIgnore.IgnoreInventory(other), InventoryIgnore.IgnoreInventory(new InventoryOwner(other.GetInventory()))));
    }

    [Fact]
    public void WithoutMultiUserChestsTypesTheChestIsHiddenFromNonOwners()
    {
        // With OldMultiUserChest loaded, the plugin logs that compatibility failed. Non-owners are
        // then kept out by closing the panel, even after a fresh Show.
        Host.Load(typeof(OldMultiUserChest), typeof(DeepChestPlugin));
        Assert.Contains("[Warning:Deep Chest] Could not configure MultiUserChest compatibility.", Host.Log.ToString());
        var chest = Host.Place();
        Gui.Show(chest);
        World.Frame();
        Assert.True(Gui.m_container.gameObject.activeSelf);

        Host.View(chest).SetOwner(2);
        World.Frame();
        Assert.False(Gui.m_container.gameObject.activeSelf);
        Gui.Show(chest);
        World.Frame();
        Assert.False(Gui.m_container.gameObject.activeSelf);
    }

    [Fact]
    public void UnloadingRemovesThePatchesAndTheSearchBox()
    {
        Host.Load(typeof(MultiUserChestPlugin), typeof(StorageMasterPlugin), typeof(DeepChestPlugin));
        Gui.Show(Host.Place());
        World.Frame();
        Assert.NotNull(Box);

        // Destroying the plugin's instance must unpatch every method with a patch owner id
        // starting with DeepChestPlugin.Id, and must remove the search box.
        UnityEngine.Object.Destroy(Chainloader.PluginInfos[DeepChestPlugin.Id].Instance);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(),
            method => Harmony.GetPatchInfo(method).Owners.Any(owner => owner.StartsWith(DeepChestPlugin.Id)));
        Assert.Null(Box);
    }
}
