// Stand-in for Storage Master (charmingbeaver.valheim.storagemaster), which can't be had here: the
// chest claims, made through each chest's StackAll and answered by its stack response, and a window
// of cards that moves items between the claimed chests and the player.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace StorageMaster
{
    [BepInPlugin("charmingbeaver.valheim.storagemaster", "Storage Master", "1.0.0")]
    public class StorageMasterPlugin : BaseUnityPlugin
    {
        private readonly Harmony harmony = new("charmingbeaver.valheim.storagemaster");

        private void Awake() => harmony.Patch(
            AccessTools.Method(typeof(Container), nameof(Container.RPC_StackResponse)),
            postfix: new HarmonyMethod(typeof(ChestAccess), nameof(ChestAccess.StackResponse)));

        private void OnDestroy() => harmony.UnpatchSelf();
    }

    public static class ChestAccess
    {
        private static readonly Dictionary<Container, Action<bool>> pending = new();

        /// <summary>
        /// The live chests placed in the world, not the prefabs.
        /// </summary>
        public static List<Container> FindChests() => UnityEngine.Object.FindObjectsOfType<Container>().ToList();

        public static void Request(Container chest, Action<bool> callback)
        {
            pending[chest] = callback;
            chest.StackAll();
        }

        public static void Forget(Container chest) => pending.Remove(chest);

        internal static void StackResponse(Container __instance, bool granted)
        {
            if (pending.Remove(__instance, out var callback)) callback(granted);
        }
    }
}

namespace StorageMaster.UI
{
    public class StorageWindow : MonoBehaviour
    {
        private static readonly List<Card> _cards = new();
        private Container? selected;

        /// <summary>
        /// The host's call: a card for each chest found, claimed when its request is granted.
        /// </summary>
        public void Open()
        {
            Close();
            foreach (var chest in ChestAccess.FindChests())
            {
                var card = new Card { Chest = chest };
                _cards.Add(card);
                ChestAccess.Request(chest, granted => card.Claimed = granted);
            }
        }

        public static void Close()
        {
            foreach (var card in _cards) ChestAccess.Forget(card.Chest);
            _cards.Clear();
        }

        private IEnumerable<Container> Others => _cards.Where(c => c.Claimed && c.Chest != selected).Select(c => c.Chest);

        private void Update() { }
        private void OnSelected(Container chest) => selected = chest;
        private void TakeAll() => Player.m_localPlayer.GetInventory().MoveAll(selected!.GetInventory());

        private void GatherInto()
        {
            foreach (var chest in Others.ToList()) selected!.GetInventory().MoveAll(chest.GetInventory());
        }

        private void TidyUp() { }
        private void SortAll() { }
        private void QuickStackHere() => selected!.GetInventory().StackAll(Player.m_localPlayer.GetInventory());

        private sealed class Card
        {
            public Container Chest = null!;
            public bool Claimed;
        }
    }
}
