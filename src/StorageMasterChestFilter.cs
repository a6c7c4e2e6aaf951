using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ValheimLocalMods;

/// <summary>
/// Hides chests from Storage Master through reflection. The Harmony postfix is static, so it reaches
/// the predicate through hidden.
/// </summary>
internal static class StorageMasterChestFilter
{
    private static Func<Container, bool> hidden;

    internal static void Install(Assembly assembly, Harmony harmony, Func<Container, bool> hide)
    {
        Type chestAccess = assembly.GetType("StorageMaster.ChestAccess");
        if (chestAccess == null)
            throw new InvalidOperationException("This version of Storage Master has an unsupported storage API.");
        // Set before the patch is applied so the postfix never sees it as null.
        hidden = hide;
        harmony.Patch(
            AccessTools.Method(chestAccess, "FindChests") ??
            throw new MissingMethodException(chestAccess.FullName, "FindChests"),
            postfix: new HarmonyMethod(typeof(StorageMasterChestFilter), nameof(RemoveHidden)));
    }

    /// <summary>
    /// Storage Master neither shows nor requests a chest that is not in the list.
    /// </summary>
    private static void RemoveHidden(List<Container> __result) => __result.RemoveAll(chest => hidden(chest));

    /// <summary>
    /// A live chest that is not a Deep Chest, which only the storage guard protects.
    /// </summary>
    internal static bool IsLegacyChest(Container chest) => chest && !DeepChestPlugin.IsDeepChest(chest);
}
