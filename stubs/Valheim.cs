// Stand-in for Valheim's own assembly, which can't be had here. The game is not rebuilt: these are
// the members Deep Chest calls, with the plain inventory, ownership and GUI rules its jobs rest on.
// The piece's category and crafting station are kept as names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class Utils
{
    /// <summary>
    /// "LocalMods_DeepChest(Clone)" gives "LocalMods_DeepChest".
    /// </summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut < 0 ? name : name[..cut]).Trim();
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Pickaxes }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1, m_quality = 1, m_variant;
        public float m_durability = 100f;
        public bool m_equipped, m_cheated, m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new();
        public Vector2i m_gridPos;
        public GameObject? m_dropPrefab;

        public bool IsSameType(ItemData other) => m_shared.m_name == other.m_shared.m_name;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public int m_maxStackSize = 1;
            public float m_food, m_foodStamina, m_foodEitr;
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, AmmoNonEquipable,
            TwoHandedWeaponLeft, Fish, Trinket
        }
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "", m_description = "", m_category = "", m_craftingStation = "";
    public Requirement[] m_resources = Array.Empty<Requirement>();

    public class Requirement
    {
        public ItemDrop? m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop? m_item;
    public Piece.Requirement[]? m_resources;
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new();
    public class ItemConversion { public ItemDrop? m_from, m_to; }
}

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new();
    public class ItemConversion { public ItemDrop? m_from, m_to; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; } = null!;
    public List<Recipe> m_recipes = new();
    public List<GameObject> m_items = new();

    private void Awake() => instance = this;
    public GameObject? GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; } = null!;
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;
    public GameObject? GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new();
    private readonly int width, height;

    public Inventory(int width, int height)
    {
        this.width = width;
        this.height = height;
    }

    public int GetWidth() => width;
    public int GetHeight() => height;
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public bool ContainsItem(ItemDrop.ItemData item) => items.Contains(item);
    public ItemDrop.ItemData? GetItemAt(int x, int y) => items.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public void AddItem(ItemDrop.ItemData item) => Take(null, item);
    public void AddItem(ItemDrop.ItemData item, int x, int y) => Put(null, item, item.m_stack, x, y);
    public void RemoveAll() => items.Clear();
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item) => Take(fromInventory, item);

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y) =>
        Put(fromInventory, item, amount, x, y);

    /// <summary>
    /// Moves the items of which this inventory already holds a stack.
    /// </summary>
    public void StackAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.items.ToArray())
            if (items.Exists(item.IsSameType)) Take(fromInventory, item);
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.items.ToArray()) Take(fromInventory, item);
    }

    /// <summary>
    /// Into the stacks with room first, then whatever is left into the first free cell.
    /// </summary>
    internal void Take(Inventory? from, ItemDrop.ItemData item)
    {
        foreach (var stack in items.ToArray()) Put(from, item, item.m_stack, stack.m_gridPos.x, stack.m_gridPos.y);
        for (int cell = 0; cell < width * height && item.m_stack > 0; cell++)
            if (GetItemAt(cell % width, cell / width) == null && Put(from, item, item.m_stack, cell % width, cell / width))
                break;
    }

    /// <summary>
    /// Onto a free cell, where a whole stack is the same item object, moved, or onto a matching
    /// stack with room. An item that is not in the source moves nowhere.
    /// </summary>
    internal bool Put(Inventory? from, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (from != null && !from.ContainsItem(item) || amount <= 0 || x < 0 || y < 0 || x >= width || y >= height)
            return false;
        var target = GetItemAt(x, y);
        if (target == null)
        {
            var placed = amount >= item.m_stack ? item : item.Clone();
            if (placed == item) from?.items.Remove(item);
            else (placed.m_stack, item.m_stack) = (amount, item.m_stack - amount);
            placed.m_gridPos = new Vector2i(x, y);
            items.Add(placed);
            return true;
        }
        int moved = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
        if (target == item || !target.IsSameType(item) || target.m_quality != item.m_quality || moved <= 0) return false;
        target.m_stack += moved;
        item.m_stack -= moved;
        if (item.m_stack == 0) from?.items.Remove(item);
        return true;
    }
}

/// <summary>
/// Knows which peer owns it and keeps the contents that peers saved for its container.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public const long LocalPeer = 1;
    private long owner = LocalPeer;
    internal List<ItemDrop.ItemData> saved = new();
    internal int revision;

    /// <summary>
    /// Valheim tests whether the view has a network object; here it only tests that this component
    /// is not destroyed.
    /// </summary>
    public bool IsValid() => this;
    public bool IsOwner() => owner == LocalPeer;
    public void SetOwner(long peer) => owner = peer;

    public void Save(params ItemDrop.ItemData[] items)
    {
        saved = new List<ItemDrop.ItemData>(items);
        revision++;
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "$piece_chest";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public bool m_checkGuardStone;
    private Inventory m_inventory = null!;
    private ZNetView m_nview = null!;
    private bool m_inUse;
    private int m_loadedRevision;

    private void Awake()
    {
        m_inventory = new Inventory(m_width, m_height);
        m_nview = GetComponent<ZNetView>();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    /// <summary>
    /// Reloads the saved contents when they changed since the last load.
    /// </summary>
    private bool Load()
    {
        if (m_loadedRevision == m_nview.revision) return false;
        m_loadedRevision = m_nview.revision;
        m_inventory.RemoveAll();
        foreach (var item in m_nview.saved) m_inventory.AddItem(item.Clone());
        return true;
    }

    /// <summary>
    /// Valheim's TakeAll takes the character, checks access and asks the owner by RPC; here every
    /// item moves to the local player at once, whoever owns the chest.
    /// </summary>
    public void TakeAll() => MoveToPlayer();

    private void RPC_TakeAllResponse(long sender, bool granted)
    {
        if (granted) MoveToPlayer();
    }

    /// <summary>
    /// Asks the owner to stack. The owner's answer comes at once on this peer's own chests; on any
    /// other the host or a test gives it later, as the owner would.
    /// </summary>
    public void StackAll()
    {
        if (m_nview.IsOwner()) RPC_StackResponse(0L, true);
    }

    public void RPC_StackResponse(long sender, bool granted)
    {
        if (granted) m_inventory.StackAll(Player.m_localPlayer.GetInventory());
    }

    private void MoveToPlayer()
    {
        foreach (var item in m_inventory.GetAllItems().ToArray()) Player.m_localPlayer.GetInventory().Take(m_inventory, item);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer = null!;
    private readonly Inventory m_inventory = new(8, 4);
    public string LastMessage = "";

    private void Awake() => m_localPlayer = this;
    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Valheim shows the text on the message HUD; here it is printed and kept in LastMessage.
    /// </summary>
    public void Message(MessageHud.MessageType type, string text)
    {
        LastMessage = text;
        Console.WriteLine($"[{type}] {text}");
    }
}

public class MessageHud
{
    public enum MessageType { Center = 2 }
}

public class Localization
{
    public static Localization instance { get; internal set; } = new();
    private readonly Dictionary<string, string> words = new();

    public void AddWord(string key, string word) => words[key] = word;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", token => words.TryGetValue(token.Groups[1].Value, out var word) ? word : token.Value);
}

public static class ZInput
{
    private static readonly HashSet<string> down = new();

    /// <summary>
    /// The host's key press; it lasts until the frame ends.
    /// </summary>
    public static void SetButtonDown(string name) => down.Add(name);
    public static bool GetButtonDown(string name) => down.Contains(name);
    public static void ResetButtonStatus(string name) => down.Remove(name);
    internal static void Clear() => down.Clear();
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance = null!;
    public RectTransform m_container = null!;
    public TMP_Text m_containerName = null!;
    public InventoryGrid ContainerGrid { get; private set; } = null!;
    private Container? m_currentContainer;

    /// <summary>
    /// The container panel holds a scroll view whose viewport holds the grid.
    /// </summary>
    private void Awake()
    {
        instance = this;
        m_container = Child("Container", transform);
        m_container.gameObject.SetActive(false);
        m_containerName = Child("Name", m_container).gameObject.AddComponent<TextMeshProUGUI>();
        m_containerName.font = new TMP_FontAsset { name = "Norse" };
        var scroll = Child("Scroll", m_container).gameObject.AddComponent<ScrollRect>();
        scroll.viewport = Child("Viewport", scroll.transform);
        scroll.viewport.pivot = new Vector2(0f, 1f);
        scroll.viewport.sizeDelta = new Vector2(560f, 400f);
        ContainerGrid = Child("ContainerGrid", scroll.viewport).gameObject.AddComponent<InventoryGrid>();
        scroll.content = ContainerGrid.m_gridRoot;
    }

    internal static RectTransform Child(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    public void Show(Container container) => m_currentContainer = container;

    public void Hide()
    {
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    public void Update()
    {
        if (ZInput.GetButtonDown("Inventory")) Hide();
        else UpdateContainer(Player.m_localPlayer);
    }

    private void UpdateContainer(Player player)
    {
        bool open = m_currentContainer;
        m_container.gameObject.SetActive(open);
        if (open) ContainerGrid.UpdateInventory(m_currentContainer!.GetInventory());
    }
}

public class InventoryElement
{
    public Image m_icon = null!;
    public RectTransform GetElementRectTransform() => (RectTransform)m_icon.transform;
}

/// <summary>
/// One element per cell, 70 apart in rows from the top left of the root.
/// </summary>
public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot = null!;
    private List<InventoryElement> m_elements = new();
    private Inventory? m_inventory;

    private void Awake()
    {
        m_gridRoot = InventoryGui.Child("Root", transform);
        m_gridRoot.pivot = new Vector2(0f, 1f);
    }

    public Inventory? GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        int width = inventory.GetWidth(), cells = width * inventory.GetHeight();
        if (m_elements.Count != cells)
        {
            foreach (var element in m_elements) Destroy(element.m_icon.gameObject);
            m_elements.Clear();
            for (int i = 0; i < cells; i++)
            {
                var rect = InventoryGui.Child("Element", m_gridRoot);
                rect.pivot = new Vector2(0f, 1f);
                rect.sizeDelta = new Vector2(64f, 64f);
                rect.anchoredPosition = new Vector2(i % width * 70f, -(i / width) * 70f);
                m_elements.Add(new InventoryElement { m_icon = rect.gameObject.AddComponent<Image>() });
            }
            m_gridRoot.sizeDelta = new Vector2(width * 70f, cells / width * 70f);
        }
        // Every icon is drawn at full colour again each frame.
        foreach (var element in m_elements) element.m_icon.color = new Color(1f, 1f, 1f, 1f);
    }

    /// <summary>
    /// Drops an item dragged from fromInventory onto the cell at pos.
    /// </summary>
    private void DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) =>
        m_inventory!.Put(fromInventory, item, amount, pos.x, pos.y);
}
