using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using ValheimLocalMods;
using Xunit;

// The tests share one world, one Harmony and one console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeepChest.Tests
{
    /// <summary>
    /// The host's part for the tests: a new world, the plug-ins loaded as BepInEx loads them, and
    /// what they logged.
    /// </summary>
    internal static class Host
    {
        internal static StringWriter Log = new();

        internal static void Start(params Type[] plugins)
        {
            World.Create();
            Console.SetOut(Log = new StringWriter());
            Chainloader.Load(plugins);
        }

        internal static void Load(params Type[] plugins)
        {
            Start(plugins);
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        internal static Container Place(string prefab = DeepChestPlugin.PrefabName) => World.Place(prefab);

        internal static ZNetView View(Container chest) => chest.GetComponent<ZNetView>();

        internal static int Count(Inventory inventory, string item) =>
            inventory.GetAllItems().Where(i => i.m_dropPrefab!.name == item).Sum(i => i.m_stack);
    }

    [BepInPlugin("local.valheim.storageguard", "Storage Guard", "1.0.0")]
    public class StorageGuard : BaseUnityPlugin { }

    /// <summary>
    /// A MultiUserChest build without the types Deep Chest links to.
    /// </summary>
    [BepInPlugin("com.maxsch.valheim.MultiUserChest", "MultiUserChest", "0.1.0")]
    public class OldMultiUserChest : BaseUnityPlugin { }

    /// <summary>
    /// A Storage Master build whose assembly, this one, holds a ChestAccess and no window.
    /// </summary>
    [BepInPlugin("charmingbeaver.valheim.storagemaster", "Storage Master", "0.1.0")]
    public class OldStorageMaster : BaseUnityPlugin { }
}

namespace StorageMaster
{
    public static class ChestAccess
    {
        public static List<Container> FindChests() => UnityEngine.Object.FindObjectsOfType<Container>().ToList();
    }
}
