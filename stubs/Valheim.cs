// Plain stand-in for Valheim: items, inventories, the player and the inventory screen, doing the
// game's inventory bookkeeping for real. Networking, animation, effects and the HUD are reduced to
// what lets the plug-in run; messages go to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    // The items lying in the world.
    public static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab);
        go.transform.position = position;
        go.transform.rotation = rotation;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        s_instances.Add(drop);
        return drop;
    }

    public void OnPlayerDrop() { }
    private void OnDestroy() => s_instances.Remove(this);
    internal override Component Copy() { var copy = (ItemDrop)base.Copy(); copy.m_itemData = m_itemData.Clone(); return copy; }

    public class ItemData
    {
        public SharedData m_shared = new();
        public Dictionary<string, string> m_customData = new();
        public bool m_equipped, m_cheated, m_pickedUp;
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public float m_durability = 100f;
        public Vector2i m_gridPos;

        public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_customData = new(m_customData); return copy; }
        public float GetWeight() => m_shared.m_weight * m_stack;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)] : null;

        public enum ItemType { Material, Misc }

        public class SharedData
        {
            public string m_name = "", m_description = "";
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value;
            public float m_weight = 1f;
            public bool m_useDurability, m_questItem;
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            internal SharedData Copy() => (SharedData)MemberwiseClone();
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width, m_height;
    private readonly string m_name;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
    private IEnumerable<ItemDrop.ItemData> StacksOf(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i != item && i.m_dropPrefab?.name == item.m_dropPrefab?.name && i.m_quality == item.m_quality);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) =>
        (stack < 0 ? item.m_stack : stack) <= StacksOf(item).Sum(i => item.m_shared.m_maxStackSize - i.m_stack) + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData stack in StacksOf(item).ToList())
        {
            int moved = Math.Min(item.m_stack, item.m_shared.m_maxStackSize - stack.m_stack);
            if (moved > 0) { stack.m_stack += moved; item.m_stack -= moved; }
        }
        if (item.m_stack > 0) { item.m_gridPos = FindEmptySlot(true); m_inventory.Add(item); }
        Changed(false, false);
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
    }

    /// <summary>
    /// topFirst is ignored here and the search always starts at the top row; the game searches from
    /// the bottom row when it is false.
    /// </summary>
    private Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; ++y)
            for (int x = 0; x < m_width; ++x)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private void Changed(bool save, bool sort) => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write(110);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab.name); pkg.Write(i.m_stack); pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_equipped); pkg.Write(i.m_quality); pkg.Write(i.m_variant); pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_crafterID); pkg.Write(i.m_crafterName); pkg.Write(i.m_durability); pkg.Write(i.m_pickedUp);
            pkg.Write(i.m_customData.Count);
            foreach (var pair in i.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    // Reads what Save wrote; an item whose prefab is not registered is left out, as the game does.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; --n)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(pkg.ReadString());
            ItemDrop.ItemData i = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            i.m_dropPrefab = prefab;
            i.m_stack = pkg.ReadInt(); i.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            i.m_equipped = pkg.ReadBool(); i.m_quality = pkg.ReadInt(); i.m_variant = pkg.ReadInt(); i.m_worldLevel = pkg.ReadInt();
            i.m_crafterID = pkg.ReadLong(); i.m_crafterName = pkg.ReadString(); i.m_durability = pkg.ReadSingle(); i.m_pickedUp = pkg.ReadBool();
            i.m_customData = new();
            for (int c = pkg.ReadInt(); c > 0; --c) i.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab) m_inventory.Add(i);
        }
        Changed(false, false);
    }
}

public class Humanoid : MonoBehaviour
{
    private readonly Inventory m_inventory = new("Inventory", null, 8, 4);
    private readonly ZSyncAnimation m_zanim = new();
    public EffectList m_dropEffects = new();

    public Inventory GetInventory() => m_inventory;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public ZDOID GetZDOID() => default;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = true) => Console.WriteLine($"[{type}] {msg}");

    /// <summary>
    /// Only sets the flag and returns true; the game first checks whether the item can be equipped
    /// and unequips whatever it replaces.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) => item.m_equipped = true;
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) => item.m_equipped = false;

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (!drop || !m_inventory.AddItem(drop.m_itemData)) return false;
        ZNetScene.instance.Destroy(go);
        return true;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (item.m_equipped) UnequipItem(item);
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>
    /// Always false in this stub; the game reports the player's actual state.
    /// </summary>
    public bool IsDead() => false;
    public bool IsTeleporting() => false;

    /// <summary>
    /// Picks up every world drop that fits, at any distance and with no delay; the game only takes
    /// items within the player's auto-pickup range.
    /// </summary>
    private void AutoPickup(float dt)
    {
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
            if (drop && GetInventory().CanAddItem(drop.m_itemData)) Pickup(drop.gameObject);
    }
}

public class ZSyncAnimation { public void SetTrigger(string name) { } }
public class EffectList { public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID owner) { } }
public struct ZDOID { }
public class MessageHud { public enum MessageType { TopLeft, Center } }

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_dedicated;
    private void Awake() => instance = this;
    public bool IsDedicated() => m_dedicated;
}

/// <summary>
/// True here while the component exists; in the game a ZNetView is valid only while it has a ZDO.
/// </summary>
public class ZNetView : MonoBehaviour { public bool IsValid() => this; }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
    /// <summary>
    /// Only destroys the object; the game also releases the object's ZDO and removes it from the
    /// scene's instances.
    /// </summary>
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data); m_stream.Position = 0; }
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public int ReadInt() => m_reader.ReadInt32();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
}

// Stand-in for the game's input: the button pressed in this frame.
public static class ZInput
{
    public static string m_buttonDown;
    public static bool GetButtonDown(string name) => name == m_buttonDown;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }
    public class Element { public Vector2i m_pos; }
    private Inventory m_inventory;
    private Element m_hovered;
    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// Only stores the inventory and ignores the player and drag item; the game rebuilds the grid's
    /// slot elements from them.
    /// </summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem) => m_inventory = inventory;
    public Element GetHoveredElement() => m_hovered;
    // Stand-in for the mouse: the slot under the cursor.
    public void Hover(Vector2i pos) => m_hovered = new Element { m_pos = pos };
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public Transform m_container;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        m_containerGrid = new GameObject("ContainerGrid").AddComponent<InventoryGrid>();
        m_container = new GameObject("Container").transform;
        m_container.gameObject.SetActive(false);
    }

    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() { m_visible = true; m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem); }
    public void Hide() { m_visible = false; SetupDragItem(null, null, 1); }
    /// <summary>
    /// Empty here, where the game handles input and its panels every frame, so in this stub a frame
    /// does only what the Harmony patches on Update add.
    /// </summary>
    private void Update() { }
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) { m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount; }

    // A click on a grid slot: with nothing dragged, picks the item up to drag it (Split takes half).
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        // A click while an item is being dragged does nothing here; the game places or swaps the
        // dragged item into the clicked slot.
        if (m_dragItem == null && item != null)
            SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split ? Math.Max(1, item.m_stack / 2) : item.m_stack);
    }

    // A release of the dragged item outside the inventory screen.
    public void OnDropOutside()
    {
        if (m_dragItem != null) Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }
}
