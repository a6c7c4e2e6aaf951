/*
 * Exercises the Storage Master integration with Deep Chest through the Host and World helpers. It
 * covers chest claims that wait on ownership or time out, window actions that close once a claim
 * is lost, the Food transfer panel, and which chest prefabs each storage plugin may find. Each
 * test loads plugins with Host.Load, places chests, changes view ownership and advances with
 * World.Frame, then checks callback answers, inventories and the player's last message. Private
 * members of StorageWindow and the ChestAccess type are reached through AccessTools or reflection,
 * so the tests bind to them by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using StorageMaster;
using StorageMaster.UI;
using UnityEngine;
using UnityEngine.UI;
using ValheimLocalMods;
using Xunit;

namespace DeepChest.Tests;

public class StorageMasterTests
{
    /// <summary>
    /// The stand-in's ChestAccess, which this assembly's own ChestAccess hides from the compiler.
    /// </summary>
    private static void Request(Container chest, Action<bool> callback) =>
        AccessTools.Method(typeof(StorageWindow).Assembly.GetType("StorageMaster.ChestAccess"), "Request")
            .Invoke(null, new object[] { chest, callback });

    /// <summary>
    /// Opens a fresh window and runs one frame before returning, so the window has claimed the
    /// chests in reach when the caller inspects it.
    /// </summary>
    private static StorageWindow OpenWindow()
    {
        var window = new GameObject("StorageWindow").AddComponent<StorageWindow>();
        window.Open();
        World.Frame();
        return window;
    }

    /// <summary>
    /// Reads the static _cards list with a null target, so the count is shared state rather than
    /// this window's; after OpenWindow it equals the number of claimed chests.
    /// </summary>
    private static int ClaimedCards() =>
        ((IList)AccessTools.Field(typeof(StorageWindow), "_cards").GetValue(null)!).Count;

    /// <summary>
    /// Calls the private OnSelected handler, then runs a frame so the transfer panel reflects the
    /// new selection.
    /// </summary>
    private static void Select(StorageWindow window, Container chest)
    {
        AccessTools.Method(typeof(StorageWindow), "OnSelected").Invoke(window, new object[] { chest });
        World.Frame();
    }

    [Fact]
    public void AGrantIsHeldUntilThisPeerOwnsTheChest()
    {
        Host.Load(typeof(StorageMasterPlugin), typeof(DeepChestPlugin));
        var chest = Host.Place();
        var denied = Host.Place();
        Host.View(chest).SetOwner(2);
        Host.View(denied).SetOwner(2);
        Host.View(chest).Save(World.Stack("Wood", 3));
        var answers = new List<bool>();
        // Asking twice for the same chest yields only one immediate false, so the other request
        // stays pending.
        Request(chest, answers.Add);
        Request(chest, answers.Add);
        Assert.Equal(new[] { false }, answers);

        // A granting response alone delivers nothing while peer 2 still owns the chest.
        chest.RPC_StackResponse(0L, true);
        World.Frame();
        Assert.Equal(new[] { false }, answers);
        // Once ownership moves to the local peer, two frames pass before the pending request is
        // answered true, and the inventory then shows the three saved Wood.
        Host.View(chest).SetOwner(ZNetView.LocalPeer);
        World.Frame();
        World.Frame();
        Assert.Equal(new[] { false, true }, answers);
        Assert.Equal(3, Host.Count(chest.GetInventory(), "Wood"));

        var denials = new List<bool>();
        Request(denied, denials.Add);
        // A refusing response gives the denied chest a single false.
        denied.RPC_StackResponse(0L, false);
        World.Frame();
        Assert.Equal(new[] { false }, denials);
    }

    [Fact]
    public void AnUnconfirmedClaimIsForgottenAndItsLateResponseDropped()
    {
        Host.Load(typeof(StorageMasterPlugin), typeof(DeepChestPlugin));
        var late = Host.Place();
        var renewed = Host.Place();
        var answers = new List<bool>();
        foreach (var chest in new[] { late, renewed })
        {
            Host.View(chest).SetOwner(2);
            chest.GetInventory().AddItem(World.Stack("Wood", 1));
            Request(chest, answers.Add);
        }
        // Advancing unscaled time by three seconds and running one frame answers both unconfirmed
        // requests false.
        Time.unscaledTime += 3f;
        World.Frame();
        Assert.Equal(new[] { false, false }, answers);

        Host.View(late).SetOwner(ZNetView.LocalPeer);
        Host.View(renewed).SetOwner(ZNetView.LocalPeer);
        var player = Player.m_localPlayer.GetInventory();
        player.AddItem(World.Stack("Wood", 4));
        // This grant arrives after its claim was forgotten, so it moves nothing and the player
        // keeps four Wood.
        late.RPC_StackResponse(0L, true);
        Assert.Equal(4, Host.Count(player, "Wood"));
        // The owner answers a new request at once, and that response stacks.
        Request(renewed, answers.Add);
        Assert.Equal(0, Host.Count(player, "Wood"));
    }

    [Fact]
    public void AWindowActionOnAChestNoLongerOwnedClosesTheWindow()
    {
        Host.Load(typeof(StorageMasterPlugin), typeof(DeepChestPlugin));
        var chest = Host.Place();
        Host.Place();
        var window = OpenWindow();
        // Two placed chests give two claimed cards.
        Assert.Equal(2, ClaimedCards());

        Host.View(chest).SetOwner(2);
        // TakeAll on a chest now owned by peer 2 drops every card and leaves the access-changed
        // message.
        AccessTools.Method(typeof(StorageWindow), "TakeAll").Invoke(window, null);
        Assert.Equal(0, ClaimedCards());
        Assert.Equal("Storage access changed. Reopen Storage Master to continue", Player.m_localPlayer.LastMessage);
    }

    [Fact]
    public void TheFoodButtonGathersFoodFromTheOtherClaimedChests()
    {
        Host.Load(typeof(StorageMasterPlugin), typeof(DeepChestPlugin));
        var selected = Host.Place();
        var window = OpenWindow();
        // While this is the only placed chest, selecting it leaves the transfer panel hidden.
        Select(window, selected);
        var panel = window.transform.Find("Deep Chest Transfer")!.gameObject;
        Assert.False(panel.activeSelf);

        // Cell 0 holds 48 cooked meat, cells 1 to 3 are free and the rest hold stone.
        var inventory = selected.GetInventory();
        inventory.AddItem(World.Stack("CookedMeat", 48));
        // With eight cells per row, cell 4 is (4, 0) and cell 255 is (7, 31), so cells 1 to 3 stay
        // the only free ones.
        for (int cell = 4; cell < 256; cell++) inventory.AddItem(World.Stack("Stone", 50), cell % 8, cell / 8);
        var first = Host.Place();
        foreach (var item in new[] { World.Stack("CookedMeat", 5), World.Stack("Fish", 2), World.Stack("Wood", 20) })
            first.GetInventory().AddItem(item);
        var second = Host.Place();
        foreach (var item in new[] { World.Stack("Bread", 3), World.Stack("RawMeat", 6), World.Stack("CopperOre", 7) })
            second.GetInventory().AddItem(item);
        // Reopening lets the window claim the two new chests, after which selecting the first
        // chest shows the panel.
        window.Open();
        World.Frame();
        Select(window, selected);
        Assert.True(panel.activeSelf);
        // The other chests hold 5 CookedMeat, 2 Fish, 3 Bread and 6 RawMeat, 16 food in all. Two
        // meat top cell 0 up to 50, and the other 3 meat, the Fish and the Bread take cells 1 to
        // 3. The 6 RawMeat find no room, giving 10 moved and 6 left.
        panel.transform.Find("Food")!.GetComponent<Button>().onClick.Invoke();

        Assert.Equal(50, inventory.GetItemAt(0, 0)!.m_stack);
        Assert.Equal((53, 2, 3), (Host.Count(inventory, "CookedMeat"), Host.Count(inventory, "Fish"), Host.Count(inventory, "Bread")));
        // Non-food stacks stay where they were.
        Assert.Equal((20, 6, 7),
            (Host.Count(first.GetInventory(), "Wood"), Host.Count(second.GetInventory(), "RawMeat"), Host.Count(second.GetInventory(), "CopperOre")));
        Assert.Equal("Moved 10 Food items. 6 did not fit.", Player.m_localPlayer.LastMessage);
        // Closing the window hides the panel again.
        StorageWindow.Close();
        World.Frame();
        Assert.False(panel.activeSelf);
    }

    [Theory]
    [InlineData(typeof(StorageMasterPlugin), true, "LocalMods_DeepChest", "piece_chest_blackmetal")]
    [InlineData(typeof(StorageMasterPlugin), false, "LocalMods_DeepChest")]
    [InlineData(typeof(OldStorageMaster), true, "piece_chest_blackmetal")]
    [InlineData(typeof(OldStorageMaster), false)]
    public void StorageMasterFindsOnlyTheChestsItMayUse(Type storage, bool guard, params string[] found)
    {
        // StorageGuard is loaded only in the guarded cases, which changes which prefabs each
        // plugin returns.
        Host.Load(guard ? new[] { storage, typeof(StorageGuard), typeof(DeepChestPlugin) } : new[] { storage, typeof(DeepChestPlugin) });
        Host.Place();
        Host.Place("piece_chest_blackmetal");

        // FindChests is looked up in the storage plugin's own assembly, so each case calls that
        // plugin's ChestAccess. The expected names are compared in placement order.
        var chests = (List<Container>)storage.Assembly.GetType("StorageMaster.ChestAccess")!.GetMethod("FindChests")!.Invoke(null, null)!;
        Assert.Equal(found, chests.Select(chest => Utils.GetPrefabName(chest.name)));
    }
}
