using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimLocalMods;

/// <summary>
/// Links to Storage Master through reflection. The Harmony prefixes are static, so they reach the
/// live bridge through instance.
/// </summary>
internal sealed class StorageMasterBridge
{
    private static StorageMasterBridge instance;
    private readonly Dictionary<Container, Claim> claims = new();
    /// <summary>
    /// Weak keys, so remembered cancellations do not keep destroyed containers alive.
    /// </summary>
    private readonly ConditionalWeakTable<Container, Claim> cancelledClaims = new();
    /// <summary>
    /// Update iterates this snapshot because callbacks and forget change claims during the loop.
    /// </summary>
    private readonly List<Container> checking = new();
    private readonly FieldInfo cards, cardChest, cardClaimed;
    private readonly Action close;
    private readonly Action<Container> forget;

    internal StorageMasterBridge(Assembly assembly, Harmony harmony, ManualLogSource log)
    {
        Type chestAccess = assembly.GetType("StorageMaster.ChestAccess");
        Type storageWindow = assembly.GetType("StorageMaster.UI.StorageWindow");
        Type card = storageWindow?.GetNestedType("Card", BindingFlags.NonPublic);
        if (chestAccess == null || storageWindow == null || card == null)
            throw new InvalidOperationException("This version of Storage Master has an unsupported storage API.");
        cards = AccessTools.Field(storageWindow, "_cards");
        cardChest = AccessTools.Field(card, "Chest");
        cardClaimed = AccessTools.Field(card, "Claimed");
        // Close and Forget are bound as static delegates with no target.
        close = AccessTools.MethodDelegate<Action>(AccessTools.Method(storageWindow, "Close"));
        forget = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(chestAccess, "Forget"));
        if (cards == null || cardChest == null || cardClaimed == null)
            throw new InvalidOperationException("Could not identify Storage Master's inventory cards.");

        // Set before any patch is applied so no prefix ever sees it as null.
        instance = this;
        Patch(chestAccess, "Request", nameof(Request));
        Patch(chestAccess, "Forget", nameof(Forget));
        foreach (string method in new[] { "Update", "OnSelected", "TakeAll", "GatherInto", "TidyUp",
                     "SortAll", "QuickStackHere" })
            Patch(storageWindow, method, nameof(CheckWindowOwnership));
        // Catch a stale response at its entry point so extra handlers do not
        // see it. Storage Master's own response predates cancellation.
        harmony.Patch(AccessTools.Method(typeof(Container), nameof(Container.RPC_StackResponse)),
            prefix: new HarmonyMethod(typeof(StorageMasterBridge), nameof(DiscardCancelledResponse)) { priority = Priority.First });
        log.LogInfo("Installed Storage Master ownership checks for sorting and bulk transfers.");
        // A missing method throws after the earlier patches are already in place.
        void Patch(Type type, string method, string patch) => harmony.Patch(
            AccessTools.Method(type, method) ?? throw new MissingMethodException(type.FullName, method),
            prefix: new HarmonyMethod(typeof(StorageMasterBridge), patch));
    }

    // First caller takes Storage Master's claim. Later callers fail closed
    // without reaching its multi-object callback machinery.
    private static bool Request(Container __0, ref Action<bool> __1)
    {
        // A destroyed chest or a second request for a pending chest is refused at once, and the
        // original is skipped.
        if (!__0 || instance.claims.ContainsKey(__0))
        {
            __1(false);
            return false;
        }
        // Unscaled time, so pausing or time scale does not stretch the 3-second limit.
        var claim = new Claim { Callback = __1, Expires = Time.unscaledTime + 3f };
        instance.claims.Add(__0, claim);
        // A grant is held until Update confirms ownership. A denial is reported only while the
        // claim is still pending, so the callback fires once.
        __1 = granted =>
        {
            if (granted) claim.Granted = true;
            else if (instance.claims.Remove(__0)) claim.Callback(false);
        };
        return true;
    }

    internal void Update()
    {
        checking.Clear();
        foreach (Container chest in claims.Keys) checking.Add(chest);
        foreach (Container chest in checking)
        {
            // An earlier callback in this loop may already have removed the claim.
            if (!claims.TryGetValue(chest, out Claim claim)) continue;
            if (claim.Granted && DeepChestPlugin.Owns(chest) && Player.m_localPlayer)
            {
                claims.Remove(chest);
                // Refreshes the chest before Storage Master is told it may act on it.
                DeepChestPlugin.Refresh(chest);
                claim.Callback(true);
            }
            else if (!chest || Time.unscaledTime >= claim.Expires)
            {
                // Storage Master only removes its inventory subscriptions in
                // Forget. Without this, a timed-out multi-object request can
                // leak inventory references on clients that left early.
                forget(chest);
                // The patched Forget has already removed the claim and, if it was never granted,
                // marked it cancelled.
                claim.Callback(false);
            }
        }
    }

    internal void GetClaimedChests(List<Container> result)
    {
        result.Clear();
        if (cards.GetValue(null) is not System.Collections.IList values) return;
        foreach (object value in values)
            if (cardClaimed.GetValue(value) is true &&
                cardChest.GetValue(value) is Container chest && chest) result.Add(chest);
    }

    // A forgotten request that was never granted is remembered so that its
    // late stack response can be discarded.
    private static void Forget(Container __0)
    {
        if (instance.claims.TryGetValue(__0, out Claim claim) &&
            instance.claims.Remove(__0) && !claim.Granted)
        {
            // ConditionalWeakTable.Add throws on an existing key, so any older entry is removed
            // first.
            instance.cancelledClaims.Remove(__0);
            instance.cancelledClaims.Add(__0, claim);
        }
    }

    // Drops the stack response of a cancelled request unless a new request
    // for the same chest is pending.
    private static bool DiscardCancelledResponse(Container __instance) =>
        !instance.cancelledClaims.Remove(__instance) || instance.claims.ContainsKey(__instance);

    // Storage Master's receive handlers live in a sibling window with private
    // state. Whole window actions are no-ops until it receives every response
    // and reopens, rather than letting the next tick act on only one chest.
    private static bool CheckWindowOwnership()
    {
        if (instance.cards.GetValue(null) is not System.Collections.IList cards) return true;
        foreach (object value in cards)
            if (instance.cardClaimed.GetValue(value) is true)
            {
                // If any claimed chest is no longer owned, the whole window closes, not just that
                // card.
                if (instance.cardChest.GetValue(value) is not Container chest || !DeepChestPlugin.Owns(chest))
                {
                    instance.close();
                    if (Player.m_localPlayer)
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                            "Storage access changed. Reopen Storage Master to continue");
                    return false;
                }
            }
        return true;
    }

    private sealed class Claim
    {
        internal Action<bool> Callback;
        internal float Expires;
        internal bool Granted;
    }
}
