// The host's part: makes the world, loads the plug-ins as BepInEx does (dependencies first), raises
// Jotunn's vanilla-prefabs event, runs one frame, destroys the plug-ins and exits.
using BepInEx.Bootstrap;
using Jotunn.Managers;
using MultiUserChest;
using StorageMaster;
using ValheimLocalMods;

World.Create();
var plugins = Chainloader.Load(typeof(MultiUserChestPlugin), typeof(StorageMasterPlugin), typeof(DeepChestPlugin));
PrefabManager.RaiseVanillaPrefabsAvailable();
World.Frame();
UnityEngine.Object.Destroy(plugins);
