/*
 * Adds a search box to the container panel of InventoryGui when the open chest passes
 * DeepChestPlugin.IsDeepChest and Owns. It also scales down the alpha of item icons whose
 * localized names do not contain the typed text. A Harmony prefix on InventoryGui.Update clears
 * the Use and Inventory button states while the box has focus. A last-priority postfix creates,
 * resets or hides the box each frame and applies the dimming. Each edit goes through SetQuery,
 * which trims the text, empties the name cache and arms a one-shot scroll that Reveal uses to show
 * the lowest-index match.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimLocalMods;

// A private inventory-text filter. No container names, categories, sorting, or item movement.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
internal static class DeepChestSearch
{
    /// <summary>
    /// Reads the grid's private m_elements list; the loop below assumes element index equals y *
    /// width + x.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
        AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
    /// <summary>
    /// Caches, per raw shared item name, whether its localized form contains the query; SetQuery
    /// empties it on every query change.
    /// </summary>
    private static readonly Dictionary<string, bool> Matches = new(StringComparer.Ordinal);
    private static TMP_InputField field;
    private static Container openChest;
    private static string query = string.Empty;
    private static bool findFirst;

    // Suppress pad actions while typing. The vanilla key-to-pad map is keyboard-wide.
    [HarmonyPrefix]
    private static void PreserveSearchInput(Container ___m_currentContainer)
    {
        // Resets only while the focused box belongs to the chest now open, so typed keys cannot
        // trigger those buttons.
        if (field && field.isFocused && field.gameObject.activeInHierarchy && openChest == ___m_currentContainer)
        {
            ZInput.ResetButtonStatus("Use");
            ZInput.ResetButtonStatus("Inventory");
        }
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Update(InventoryGui __instance, Container ___m_currentContainer)
    {
        Container chest = ___m_currentContainer;
        InventoryGrid grid = __instance.ContainerGrid;
        // Any failed check hides the box and forgets openChest, so reopening a chest later starts
        // with an empty query.
        if (!DeepChestPlugin.IsDeepChest(chest) || !DeepChestPlugin.Owns(chest) ||
            !__instance.m_container.gameObject.activeInHierarchy || grid.GetInventory() != chest.GetInventory())
        {
            if (field && field.gameObject.activeSelf) field.gameObject.SetActive(false);
            openChest = null;
            return;
        }
        // Rebuilds the box when it was destroyed or sits under another container transform.
        if (!field || field.transform.parent != __instance.m_container)
        {
            Dispose();
            field = CreateField(__instance);
        }
        // A different chest clears the text without firing onValueChanged, so SetQuery is called
        // directly.
        if (openChest != chest)
        {
            openChest = chest;
            field.SetTextWithoutNotify(string.Empty);
            SetQuery(string.Empty);
            field.gameObject.SetActive(true);
        }
        if (query.Length == 0) return;

        Inventory inventory = grid.GetInventory();
        int width = inventory.GetWidth();
        List<InventoryElement> elements = Elements(grid);
        // elements.Count acts as a sentinel for no match found.
        int firstMatch = elements.Count;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            Vector2i pos = item.m_gridPos;
            // For example, width 8 and position (3,2) give index 2 * 8 + 3 = 19.
            int index = pos.y * width + pos.x;
            // Skips items whose cell lies outside the grid's element list.
            if (pos.x < 0 || pos.x >= width || index < 0 || index >= elements.Count) continue;
            string raw = item.m_shared.m_name;
            if (!Matches.TryGetValue(raw, out bool match))
                Matches.Add(raw, match = Localization.instance.Localize(raw).IndexOf(query,
                    StringComparison.CurrentCultureIgnoreCase) >= 0);
            if (match) firstMatch = Mathf.Min(firstMatch, index);
            else
            {
                Image icon = elements[index].m_icon;
                Color color = icon.color;
                // An icon at alpha 1 drops to 0.22.
                color.a *= 0.22f;
                icon.color = color;
            }
        }
        // The scroll happens at most once per query change, and findFirst is cleared even when
        // nothing matched.
        if (findFirst && firstMatch < elements.Count) Reveal(grid, elements[firstMatch].GetElementRectTransform());
        findFirst = false;
    }

    private static void SetQuery(string value)
    {
        query = value.Trim();
        Matches.Clear();
        // An empty query leaves nothing to reveal.
        findFirst = query.Length != 0;
    }

    private static void Reveal(InventoryGrid grid, RectTransform item)
    {
        ScrollRect scroll = grid.m_gridRoot.GetComponentInParent<ScrollRect>();
        if (!scroll || !scroll.vertical) return;
        RectTransform viewport = scroll.viewport ? scroll.viewport : (RectTransform)scroll.transform;
        // For example, content 600 high in a 400-high viewport gives 200 units of travel.
        float scrollable = scroll.content.rect.height - viewport.rect.height;
        if (scrollable <= 0f) return;
        float y = viewport.InverseTransformPoint(item.TransformPoint(item.rect.center)).y;
        scroll.StopMovement();
        // Shifts by the item's offset from the viewport centre over the travel; an item 50 units
        // above centre with 200 travel adds 0.25, clamped to 0..1.
        scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition +
            (y - viewport.rect.center.y) / scrollable);
    }

    private static TMP_InputField CreateField(InventoryGui gui)
    {
        RectTransform root = gui.m_container;
        GameObject shell = new("Deep Chest Search", typeof(RectTransform), typeof(Image));
        // Built inactive; Update activates it once openChest is set, since Dispose leaves
        // openChest null.
        shell.SetActive(false);
        var rect = (RectTransform)shell.transform;
        rect.SetParent(root, false);
        // The top-left pivot with a negative y offset hangs the box just below the container's
        // bottom-left corner.
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(8f, -5f);
        rect.sizeDelta = new Vector2(160f, 27f);
        var frame = shell.GetComponent<Image>();
        frame.color = new Color(0.08f, 0.07f, 0.06f, 0.95f);

        var area = (RectTransform)new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D)).transform;
        area.SetParent(rect, false);
        area.anchorMin = Vector2.zero; area.anchorMax = Vector2.one;
        area.offsetMin = new Vector2(7f, 1f); area.offsetMax = new Vector2(-7f, -1f);
        var input = shell.AddComponent<TMP_InputField>();
        input.targetGraphic = frame;
        input.textViewport = area;
        input.textComponent = MakeText("Text", area, gui.m_containerName.font);
        var placeholder = MakeText("Placeholder", area, gui.m_containerName.font);
        placeholder.text = "Find item";
        placeholder.color = new Color(0.86f, 0.8f, 0.68f, 0.68f);
        input.placeholder = placeholder;
        input.characterLimit = 80;
        input.lineType = TMP_InputField.LineType.SingleLine;
        // Every edit re-runs SetQuery, which clears the cache and arms the reveal scroll.
        input.onValueChanged.AddListener(SetQuery);
        return input;
    }

    internal static TextMeshProUGUI MakeText(string name, RectTransform parent, TMP_FontAsset font)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // Kept inactive while the TextMeshProUGUI is added and configured, then enabled at the
        // end.
        go.SetActive(false);
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSize = 16;
        text.alignment = TextAlignmentOptions.Left;
        text.raycastTarget = false;
        text.richText = false;
        go.SetActive(true);
        return text;
    }

    internal static void Dispose()
    {
        if (field) UnityEngine.Object.Destroy(field.gameObject);
        field = null; openChest = null;
        // Resetting the query also clears the match cache and disarms the pending scroll.
        SetQuery(string.Empty);
    }
}
