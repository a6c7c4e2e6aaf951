/*
 * Adds a 256-slot chest piece, cloned from the black metal chest, and lets its inventory change
 * only on the client that owns the chest's network view. Container.Awake records each deep chest's
 * inventory in a weak table, and the inventory, container and GUI prefixes consult that table
 * through CanWrite and Owns. TransferCategories sorts items into transfer groups using recipes and
 * station conversions, and ChestTransfer moves the items a predicate selects. Support for the
 * multi-user chest plugin and the storage plugin is installed only when they are loaded, each in
 * its own Harmony instance, so a failure unpatches only that integration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimLocalMods;

/// <summary>
/// Built from the item database and the prefab scene, it gathers shared item names into two sets
/// that GroupOf uses. The passes run in order because the windmill pass keeps only inputs whose
/// output is already an ingredient.
/// </summary>
internal sealed class TransferCategories
{
    /// <summary>
    /// Names of items that feed food, either as recipe requirements or as cooking-station inputs.
    /// Ordinal comparison keeps the match exact.
    /// </summary>
    private readonly HashSet<string> ingredients =
        new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> metals = new HashSet<string>(StringComparer.Ordinal);

    internal TransferCategories(ObjectDB items, ZNetScene scene)
    {
        // Unity's object check treats a destroyed database as false, so recipe ingredients are
        // skipped.
        if (items)
        {
            foreach (var recipe in items.m_recipes)
            {
                // Only recipes whose product has a food value count. A requirement amount of zero
                // or less adds nothing.
                if (recipe && recipe.m_item && IsFood(recipe.m_item.m_itemData) &&
                    recipe.m_resources != null)
                {
                    foreach (var requirement in recipe.m_resources)
                    {
                        if (requirement != null && requirement.m_amount > 0)
                        {
                            AddItemName(ingredients, requirement.m_resItem);
                        }
                    }
                }
            }
        }

        // Without a scene the constructor ends here, so the station passes and both metal passes
        // are skipped and metals stays empty.
        if (!scene) return;
        foreach (var prefab in scene.m_prefabs)
        {
            if (prefab && prefab.TryGetComponent<CookingStation>(out var station))
            {
                foreach (var conversion in station.m_conversion)
                    if (conversion?.m_to && IsFood(conversion.m_to.m_itemData))
                        AddItemName(ingredients, conversion.m_from);
            }
        }

        // A milling input counts only when its output is already an ingredient, which is why this
        // pass runs after the recipe and cooking passes.
        var mill = scene.GetPrefab("windmill");
        if (mill && mill!.TryGetComponent<Smelter>(out var milling))
        {
            foreach (var conversion in milling.m_conversion)
                if (conversion?.m_to && ingredients.Contains(conversion.m_to.m_itemData.m_shared.m_name))
                    AddItemName(ingredients, conversion.m_from);
        }

        // Both the input and the output of each smelter and blast furnace conversion go into
        // metals, so ores and the bars made from them group together.
        foreach (var name in new[] { "smelter", "blastfurnace" })
        {
            var smelter = scene.GetPrefab(name);
            if (smelter && smelter!.TryGetComponent<Smelter>(out var furnace))
            {
                foreach (var conversion in furnace.m_conversion)
                {
                    AddItemName(metals, conversion?.m_from);
                    AddItemName(metals, conversion?.m_to);
                }
            }
        }

        // Adds a fixed list of item prefabs to metals by name, which needs the item database to be
        // present.
        foreach (var name in new[] { "Bronze", "BronzeNails", "IronNails" })
        {
            var prefab = items ? items.GetItemPrefab(name) : null;
            if (prefab && prefab!.TryGetComponent<ItemDrop>(out var drop))
                AddItemName(metals, drop);
        }
    }

    /// <summary>
    /// Precedence decides the group: food values or the Fish type come first, then metal names,
    /// then the item type. For example, a Material whose name is in metals returns Metals, one in
    /// ingredients returns Food, and a weapon using the pickaxe skill returns Tools.
    /// </summary>
    internal TransferGroup GroupOf(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        if (IsFood(item) || shared.m_itemType == ItemDrop.ItemData.ItemType.Fish)
            return TransferGroup.Food;
        if (metals.Contains(shared.m_name)) return TransferGroup.Metals;

        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Material:
                return ingredients.Contains(shared.m_name)
                    ? TransferGroup.Food
                    : TransferGroup.Materials;
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                return TransferGroup.Tools;
            case ItemDrop.ItemData.ItemType.Trophy:
                return TransferGroup.Trophies;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return shared.m_skillType == Skills.SkillType.Pickaxes
                    ? TransferGroup.Tools
                    : TransferGroup.Gear;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
            case ItemDrop.ItemData.ItemType.Trinket:
                return TransferGroup.Gear;
            default:
                // Types not listed above fall back to Food when the name is a known ingredient,
                // and to Other when it is not.
                return ingredients.Contains(shared.m_name) ? TransferGroup.Food : TransferGroup.Other;
        }
    }

    /// <summary>
    /// An item counts as food when any of its health, stamina or eitr food values is positive. A
    /// null item is not food.
    /// </summary>
    private static bool IsFood(ItemDrop.ItemData? item)
    {
        var shared = item?.m_shared;
        return shared != null && (shared.m_food > 0f || shared.m_foodStamina > 0f ||
                                  shared.m_foodEitr > 0f);
    }

    /// <summary>
    /// Skips destroyed or null drops and drops without a shared name, so callers can pass
    /// conversion entries that may be null.
    /// </summary>
    private static void AddItemName(HashSet<string> names, ItemDrop? item)
    {
        if (!item) return;
        var name = item!.m_itemData?.m_shared?.m_name;
        if (name != null) names.Add(name);
    }
}

/// <summary>
/// Moves matching items from one inventory into another and returns the number of units moved and
/// the number left behind.
/// </summary>
internal static class ChestTransfer
{
    internal static (int, int) Move(
        Inventory source,
        Inventory destination,
        Predicate<ItemDrop.ItemData> include)
    {
        // Moving an inventory into itself moves nothing.
        if (source == destination) return (0, 0);
        // A snapshot of the destination stacks to merge into. Stacks placed during this call are
        // added to it, so later source items can top them up.
        var existing = new List<ItemDrop.ItemData>(destination.GetAllItems());
        // Empty slots are found once, row by row from left to right, and taken in that order. A
        // slot is used up even when the move into it fails.
        var free = new Queue<Vector2i>();
        for (int y = 0; y < destination.GetHeight(); y++)
            for (int x = 0; x < destination.GetWidth(); x++)
                if (destination.GetItemAt(x, y) == null) free.Enqueue(new Vector2i(x, y));

        int moved = 0;
        int failed = 0;
        // Iterates over a copy because each move removes items from the source list.
        foreach (var item in source.GetAllItems().ToArray())
        {
            // Skips empty stacks, items no longer in the source and items the predicate rejects.
            if (item.m_stack <= 0 || !source.ContainsItem(item) || !include(item)) continue;
            int original = item.m_stack;
            if (item.m_shared.m_maxStackSize > 1)
            {
                foreach (var candidate in existing)
                {
                    if (item.m_stack == 0) break;
                    // This is the room left in the candidate stack. For example, a max of 50 with
                    // 40 held gives 10, so an item of 25 moves 10 and keeps 15 for the next
                    // candidate.
                    int capacity = candidate.m_shared.m_maxStackSize - candidate.m_stack;
                    if (capacity <= 0 || !CanMerge(item, candidate)) continue;
                    destination.MoveItemToThis(
                        source, item, Math.Min(capacity, item.m_stack),
                        candidate.m_gridPos.x, candidate.m_gridPos.y);
                }
            }

            // Remaining units go into free slots, at most one full stack per slot. The loop stops
            // when the item has left the source or no slots are left.
            while (item.m_stack > 0 && free.Count > 0 && source.ContainsItem(item))
            {
                var point = free.Dequeue();
                int stack = Math.Min(item.m_stack, item.m_shared.m_maxStackSize);
                if (destination.MoveItemToThis(source, item, stack, point.x, point.y))
                {
                    var placed = destination.GetItemAt(point.x, point.y);
                    if (placed != null) existing.Add(placed);
                }
            }
            // When the item has left the source, all of it was moved. For example, 25 units with
            // 15 left after merging and no free slot add 10 to moved and 15 to failed.
            int remaining = source.ContainsItem(item) ? item.m_stack : 0;
            moved += original - remaining;
            failed += remaining;
        }
        return (moved, failed);
    }

    /// <summary>
    /// Allows a merge only when the two items match in type, prefab, quality, variant, durability,
    /// equipped and cheated flags, crafter and custom data. Trophies must also match in their
    /// picked-up flag.
    /// </summary>
    private static bool CanMerge(ItemDrop.ItemData item, ItemDrop.ItemData candidate)
    {
        if (!item.IsSameType(candidate) ||
            item.m_dropPrefab != candidate.m_dropPrefab ||
            item.m_quality != candidate.m_quality ||
            item.m_variant != candidate.m_variant ||
            item.m_durability != candidate.m_durability ||
            item.m_equipped != candidate.m_equipped ||
            item.m_cheated != candidate.m_cheated ||
            item.m_crafterID != candidate.m_crafterID ||
            item.m_crafterName != candidate.m_crafterName ||
            item.m_customData.Count != candidate.m_customData.Count) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy &&
            item.m_pickedUp != candidate.m_pickedUp) return false;
        // Since the counts are equal, finding each key with the same value in the candidate makes
        // the two dictionaries equal.
        foreach (var entry in item.m_customData)
            if (!candidate.m_customData.TryGetValue(entry.Key, out var value) ||
                entry.Value != value) return false;
        return true;
    }
}

/// <summary>
/// Jotunn is required. The soft dependencies make the optional plugins load first when present, and
/// network compatibility requires every peer to have this mod with the same minor version.
/// </summary>
[BepInPlugin(Id, "Deep Chest", "0.1.2")]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(
    "charmingbeaver.valheim.storagemaster",
    BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(
    "local.valheim.storageguard",
    BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(
    MultiUserId,
    BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class DeepChestPlugin : BaseUnityPlugin
{
    internal const string Id = "local.valheim.deepchest";
    internal const string PrefabName = "LocalMods_DeepChest";
    private const string MultiUserId = "com.maxsch.valheim.MultiUserChest";
    /// <summary>
    /// 8 columns by 32 rows gives the 256 slots promised in the description.
    /// </summary>
    private const int Columns = 8;
    private const int Rows = 32;

    /// <summary>
    /// Maps a deep chest's inventory to its container without keeping the inventory alive. It is
    /// filled only by the Container.Awake postfix.
    /// </summary>
    private static readonly ConditionalWeakTable<Inventory, Container> Inventories =
        new ConditionalWeakTable<Inventory, Container>();
    /// <summary>
    /// Reflective accessors for the container's private network view and its private Load method.
    /// </summary>
    private static readonly AccessTools.FieldRef<Container, ZNetView> NetworkView =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly Func<Container, bool> Load =
        AccessTools.MethodDelegate<Func<Container, bool>>(
            AccessTools.Method(typeof(Container), "Load"));

    /// <summary>
    /// Set once the multi-user types resolve, and read by IgnoreInventoryOwner.
    /// </summary>
    private static Func<object, Inventory?>? multiUserInventory;
    /// <summary>
    /// Set only when multi-user setup fails. It makes RefreshOnOpen close a deep chest panel for a
    /// client that does not own the chest.
    /// </summary>
    private static bool enforceOwnershipInGui;

    private Harmony? harmony;
    private Harmony? multiUserPatches;
    private Harmony? storagePatches;
    private Harmony? storageFilter;
    private Harmony? transferPatches;
    private StorageMasterBridge? storageMaster;
    private StorageMasterTransfer? storageTransfer;

    /// <summary>
    /// The core patches and translations are installed first. The optional integrations follow and
    /// are guarded, so their failures only log a warning.
    /// </summary>
    private void Awake()
    {
        harmony = new Harmony(Id);
        harmony.PatchAll(typeof(ChestPatches));
        var localization = LocalizationManager.Instance.GetLocalization();
        localization.AddTranslation("English", "piece_localmods_deepchest", "Deep Chest");
        localization.AddTranslation(
            "English",
            "piece_localmods_deepchest_description",
            "A chest with 256 slots. Scroll to reach every row.");
        // Prefab registration waits until the vanilla prefabs exist, because the chest is cloned
        // from one of them.
        PrefabManager.OnVanillaPrefabsAvailable += RegisterChest;
        harmony.PatchAll(typeof(DeepChestSearch));

        if (Chainloader.PluginInfos.TryGetValue(MultiUserId, out var multiUser))
        {
            multiUserPatches = new Harmony(Id + ".multiuser");
            try
            {
                KeepExclusiveOwnership(multiUser!.Instance!.GetType().Assembly);
            }
            catch (Exception exception)
            {
                // Undoes any partial patching and falls back to closing the panel for clients that
                // do not own the chest.
                multiUserPatches.UnpatchSelf();
                multiUserInventory = null;
                enforceOwnershipInGui = true;
                Logger.LogWarning(
                    $"Could not configure MultiUserChest compatibility. Deep Chest requires " +
                    $"local ownership to open. {exception}");
            }
        }
        if (Chainloader.PluginInfos.TryGetValue("charmingbeaver.valheim.storagemaster",
            out var storage))
        {
            ConfigureStorageMaster(storage!);
        }
    }

    private void RegisterChest()
    {
        // Unsubscribes at once so the piece is registered only one time.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterChest;
        var config = new PieceConfig
        {
            Name = "$piece_localmods_deepchest",
            Description = "$piece_localmods_deepchest_description",
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Furniture,
            CraftingStation = CraftingStations.Workbench
        };
        // The recipe costs 30 Wood, and the true flag marks the wood as recovered when the piece
        // is removed.
        config.AddRequirement("Wood", 30, true);
        var piece = new CustomPiece(PrefabName, "piece_chest_blackmetal", config);
        // If the clone has no Container, the piece is never added.
        if (!piece.PiecePrefab || !piece.PiecePrefab!.TryGetComponent<Container>(out var container))
        {
            Logger.LogError("The black metal chest prefab was unavailable. Deep Chest could not register.");
            return;
        }
        container!.m_name = config.Name;
        container.m_width = Columns;
        container.m_height = Rows;
        // Public privacy still honours guard stones because of the next setting.
        container.m_privacy = Container.PrivacySetting.Public;
        container.m_checkGuardStone = true;
        PieceManager.Instance.AddPiece(piece);
        Logger.LogInfo($"Registered Deep Chest with {Columns * Rows} slots.");
    }

    private void Update()
    {
        // Forwards the per-frame update to the storage integrations that were set up.
        storageMaster?.Update();
        storageTransfer?.Update();
    }

    /// <summary>
    /// Compares the prefab name with the clone suffix removed, so every placed instance matches.
    /// </summary>
    internal static bool IsDeepChest(Container container) =>
        container && Utils.GetPrefabName(container.name) == PrefabName;

    /// <summary>
    /// True only when the container has a valid network view owned by this client.
    /// </summary>
    internal static bool Owns(Container container) =>
        container != null && NetworkView(container) is { } view && view.IsValid() && view.IsOwner();

    /// <summary>
    /// Reloads the container through its private Load and ignores the returned value.
    /// </summary>
    internal static void Refresh(Container container) => Load(container);

    /// <summary>
    /// Null and untracked inventories always pass, so only deep chests that this client does not
    /// own are blocked.
    /// </summary>
    private static bool CanWrite(Inventory inventory) =>
        inventory == null || !Inventories.TryGetValue(inventory, out var container) || Owns(container);

    [HarmonyPatch]
    private static class ChestPatches
    {
        [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
        private static void RegisterInventory(Container __instance)
        {
            if (IsDeepChest(__instance) && __instance.GetInventory() is { } inventory)
                Inventories.Add(inventory, __instance);
        }

        /// <summary>
        /// Returning false skips the original method, so taking everything from a deep chest runs
        /// only on the owner.
        /// </summary>
        [HarmonyPatch(typeof(Container), nameof(Container.TakeAll)), HarmonyPrefix]
        private static bool TakeAll(Container __instance) =>
            !IsDeepChest(__instance) || Owns(__instance);

        /// <summary>
        /// The take-all response applies the same ownership rule.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse"), HarmonyPrefix]
        private static bool TakeAllResponse(Container __instance) => TakeAll(__instance);

        /// <summary>
        /// Other containers run unchanged. For a deep chest this client does not own, the original
        /// still runs unless enforcement is on. With enforcement on, the whole GUI hides when the
        /// panel shows this chest, only the panel closes otherwise, and the original is skipped. An
        /// owner reloads the chest when it is not in use, before the original runs.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer"), HarmonyPrefix]
        private static bool RefreshOnOpen(
            InventoryGui __instance,
            Container ___m_currentContainer)
        {
            if (!IsDeepChest(___m_currentContainer)) return true;
            if (!Owns(___m_currentContainer))
            {
                if (!enforceOwnershipInGui) return true;
                if (__instance.m_container!.gameObject.activeSelf &&
                    __instance.ContainerGrid.GetInventory() == ___m_currentContainer.GetInventory())
                {
                    __instance.Hide();
                }
                else
                {
                    __instance.m_container.gameObject.SetActive(false);
                }
                return false;
            }
            if (!___m_currentContainer.IsInUse()) Refresh(___m_currentContainer);
            return true;
        }

        /// <summary>
        /// The very high priority runs this check before other prefixes on StackAll.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll)),
         HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
        private static bool StackAll(Inventory __instance, Inventory fromInventory) =>
            CanWrite(__instance) && CanWrite(fromInventory);

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll)), HarmonyPrefix]
        private static bool MoveAll(Inventory __instance, Inventory fromInventory) =>
            CanWrite(__instance) && CanWrite(fromInventory);

        /// <summary>
        /// Both MoveItemToThis overloads are guarded, so moving a single item and moving a stack to
        /// a given slot follow the same rule.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData) }), HarmonyPrefix]
        private static bool MoveItem(Inventory __instance, Inventory fromInventory) =>
            CanWrite(__instance) && CanWrite(fromInventory);

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) }),
         HarmonyPrefix]
        private static bool MoveStack(Inventory __instance, Inventory fromInventory) =>
            CanWrite(__instance) && CanWrite(fromInventory);

        /// <summary>
        /// The first argument of DropItem is the inventory the item comes from, so both sides of
        /// the drop are checked.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem"), HarmonyPrefix]
        private static bool Drop(InventoryGrid __instance, Inventory __0) =>
            CanWrite(__instance.GetInventory()) && CanWrite(__0);
    }

    /// <summary>
    /// Sets up the ownership bridge first, then the transfer panel only if the bridge worked, and
    /// then decides whether a chest filter is needed.
    /// </summary>
    private void ConfigureStorageMaster(PluginInfo storage)
    {
        if (!storage.Instance)
        {
            Logger.LogWarning("Storage Master did not load. Deep Chest is available for direct access.");
            return;
        }
        var assembly = storage.Instance!.GetType().Assembly;
        storagePatches = new Harmony(Id + ".storagemaster");
        try
        {
            storageMaster = new StorageMasterBridge(assembly, storagePatches, Logger);
        }
        catch (Exception exception)
        {
            storagePatches.UnpatchSelf();
            Logger.LogWarning(
                $"Could not configure Storage Master ownership checks. Deep Chest is available " +
                $"for direct access. {exception}");
        }
        if (storageMaster != null)
        {
            transferPatches = new Harmony(Id + ".transfer");
            try
            {
                storageTransfer = new StorageMasterTransfer(
                    assembly, storageMaster, transferPatches, Logger);
            }
            catch (Exception exception)
            {
                transferPatches.UnpatchSelf();
                Logger.LogWarning($"Could not add the Storage Master transfer panel. {exception}");
            }
        }
        bool guardInstalled = Chainloader.PluginInfos.ContainsKey("local.valheim.storageguard");
        // No filter is installed when the bridge is working and the storage guard plugin is
        // loaded.
        if (storageMaster != null && guardInstalled) return;
        bool directAccessOnly = storageMaster == null;
        storageFilter = new Harmony(Id + ".storagefilter");
        try
        {
            // The predicate is true for deep chests only when the bridge failed, and true for
            // chests that IsLegacyChest reports only when the storage guard plugin is absent.
            StorageMasterChestFilter.Install(
                assembly, storageFilter,
                chest => directAccessOnly && IsDeepChest(chest) ||
                         !guardInstalled && StorageMasterChestFilter.IsLegacyChest(chest));
        }
        catch (Exception exception)
        {
            storageFilter.UnpatchSelf();
            Logger.LogWarning($"Could not filter chests from Storage Master. {exception}");
        }
    }

    /// <summary>
    /// Resolves the multi-user types by name and throws when any is missing, so the caller can
    /// unpatch and fall back. It then adds postfixes to both IgnoreInventory overloads.
    /// </summary>
    private void KeepExclusiveOwnership(Assembly assembly)
    {
        var ignoreType = assembly.GetType("MultiUserChest.InventoryIgnore");
        var ownerType = assembly.GetType("MultiUserChest.InventoryOwner");
        var inventoryProperty = ownerType?.GetProperty("Inventory");
        if (inventoryProperty == null || ignoreType == null)
        {
            throw new InvalidOperationException(
                "Cannot enable exclusive Deep Chest access with this version of MultiUserChest.");
        }
        multiUserInventory = item => inventoryProperty.GetValue(item) as Inventory;
        multiUserPatches!.Patch(
            AccessTools.Method(ignoreType, "IgnoreInventory", new[] { typeof(Container) }),
            postfix: new HarmonyMethod(typeof(DeepChestPlugin), nameof(IgnoreContainer)));
        multiUserPatches!.Patch(
            AccessTools.Method(ignoreType, "IgnoreInventory", new[] { ownerType! }),
            postfix: new HarmonyMethod(typeof(DeepChestPlugin), nameof(IgnoreInventoryOwner)));
    }

    /// <summary>
    /// Keeps a true result from the original and forces true for deep chests.
    /// </summary>
    private static void IgnoreContainer(Container __0, ref bool __result) =>
        __result = __result || IsDeepChest(__0);

    /// <summary>
    /// Reads the owner's Inventory property through the stored delegate and reports true when that
    /// inventory belongs to a tracked deep chest.
    /// </summary>
    private static void IgnoreInventoryOwner(object? __0, ref bool __result)
    {
        if (__result || __0 == null) return;
        var inventory = multiUserInventory!(__0);
        if (inventory != null && Inventories.TryGetValue(inventory, out _)) __result = true;
    }

    /// <summary>
    /// Unsubscribes and removes every patch set. The transfer patches come off before the transfer
    /// object is disposed, and the core patches come off last.
    /// </summary>
    private void OnDestroy()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterChest;
        transferPatches?.UnpatchSelf();
        storageTransfer?.Dispose();
        multiUserPatches?.UnpatchSelf();
        storagePatches?.UnpatchSelf();
        storageFilter?.UnpatchSelf();
        DeepChestSearch.Dispose();
        harmony?.UnpatchSelf();
    }
}
