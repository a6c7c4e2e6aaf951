using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimLocalMods;

/// <summary>
/// The groups in the order TransferCategories.GroupOf checks them.
/// </summary>
internal enum TransferGroup { Food, Metals, Materials, Tools, Trophies, Gear, Other }

/// <summary>
/// A panel under Storage Master's window that moves one group of items from every claimed chest into
/// the selected one. The Harmony postfix is static, so it reaches the live panel through instance.
/// </summary>
internal sealed class StorageMasterTransfer
{
    private static StorageMasterTransfer instance;
    private readonly StorageMasterBridge bridge;
    /// <summary>
    /// Filled again from the bridge each time it is read.
    /// </summary>
    private readonly List<Container> claimed = new();
    private TransferCategories categories;
    private Container selected;
    private GameObject panel;

    internal StorageMasterTransfer(Assembly assembly, StorageMasterBridge bridge, Harmony harmony, ManualLogSource log)
    {
        Type storageWindow = assembly.GetType("StorageMaster.UI.StorageWindow");
        if (storageWindow == null)
            throw new InvalidOperationException("This version of Storage Master has an unsupported storage window.");
        this.bridge = bridge;
        // Set before the patch is applied so the postfix never sees it as null.
        instance = this;
        harmony.Patch(
            AccessTools.Method(storageWindow, "OnSelected", new[] { typeof(Container) }) ??
            throw new MissingMethodException(storageWindow.FullName, "OnSelected"),
            postfix: new HarmonyMethod(typeof(StorageMasterTransfer), nameof(Selected)));
        log.LogInfo("Installed the Storage Master transfer panel.");
    }

    /// <summary>
    /// The selected chest becomes the destination. The panel is built under the window the first
    /// time.
    /// </summary>
    private static void Selected(Component __instance, Container __0)
    {
        instance.selected = __0;
        if (!instance.panel) instance.panel = Build(__instance.transform);
    }

    private static GameObject Build(Transform window)
    {
        var root = (RectTransform)new GameObject("Deep Chest Transfer", typeof(RectTransform)).transform;
        root.SetParent(window, false);
        // The row of buttons hangs from the window's bottom-left corner, 8 right and 40 below it.
        root.anchorMin = root.anchorMax = root.pivot = Vector2.zero;
        root.anchoredPosition = new Vector2(8f, -40f);
        TMP_FontAsset font = InventoryGui.instance.m_containerName.font;
        foreach (TransferGroup group in Enum.GetValues(typeof(TransferGroup)))
        {
            var button = new GameObject(group.ToString(), typeof(RectTransform), typeof(Image), typeof(Button));
            var rect = (RectTransform)button.transform;
            rect.SetParent(root, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2((int)group * 84f, 0f);
            rect.sizeDelta = new Vector2(80f, 27f);
            button.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 0.95f);
            DeepChestSearch.MakeText("Label", rect, font).text = group.ToString();
            button.GetComponent<Button>().onClick.AddListener(() => instance.Transfer(group));
        }
        return root.gameObject;
    }

    /// <summary>
    /// Moves every item of the group from each claimed chest into the selected one, then tells the
    /// player how many units moved and how many did not fit.
    /// </summary>
    private void Transfer(TransferGroup group)
    {
        categories ??= new TransferCategories(ObjectDB.instance, ZNetScene.instance);
        bridge.GetClaimedChests(claimed);
        int moved = 0;
        int failed = 0;
        // Moving the selected chest onto itself does nothing.
        foreach (Container chest in claimed)
        {
            var (chestMoved, chestFailed) = ChestTransfer.Move(
                chest.GetInventory(), selected.GetInventory(), item => categories.GroupOf(item) == group);
            moved += chestMoved;
            failed += chestFailed;
        }
        if (Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                $"Moved {moved} {group} items. {failed} did not fit.");
    }

    /// <summary>
    /// The panel shows only while the selected chest is one of at least two claimed chests, so it
    /// also hides once the window closes.
    /// </summary>
    internal void Update()
    {
        if (!panel) return;
        bridge.GetClaimedChests(claimed);
        bool show = claimed.Count >= 2 && claimed.Contains(selected);
        if (panel.activeSelf != show) panel.SetActive(show);
    }

    internal void Dispose()
    {
        if (panel) UnityEngine.Object.Destroy(panel);
        instance = null;
    }
}
