// Stand-in for MultiUserChest (com.maxsch.valheim.MultiUserChest), which can't be had here: its
// plug-in and the two questions Deep Chest's postfixes answer.
using BepInEx;

namespace MultiUserChest
{
    [BepInPlugin("com.maxsch.valheim.MultiUserChest", "MultiUserChest", "1.0.0")]
    public class MultiUserChestPlugin : BaseUnityPlugin { }

    public class InventoryOwner
    {
        public InventoryOwner(Inventory inventory) => Inventory = inventory;

        public Inventory Inventory { get; }
    }

    /// <summary>
    /// MultiUserChest's own answer: it handles every live container that has an inventory.
    /// </summary>
    public static class InventoryIgnore
    {
        public static bool IgnoreInventory(Container container) => !container || container.GetInventory() == null;
        public static bool IgnoreInventory(InventoryOwner owner) => owner.Inventory == null;
    }
}
