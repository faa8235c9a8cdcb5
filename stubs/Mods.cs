// Small working replacements for the mods the plug-in works beside (none is served):
// AzuEPI's equipment-slot API, Epic Loot's shard definitions and Recycle_N_Reclaim's inventory recycling.
using System.Collections.Generic;

namespace AzuEPI
{
    public static class API
    {
        // Slot names with the prefab each one holds, in display order.
        public static readonly List<(string Slot, string Prefab)> Slots = new();

        public static bool AddSlot(string slotName, string prefabName, int index)
        {
            if (Slots.Exists(s => s.Slot == slotName)) return false;
            Slots.Insert(index < 0 || index > Slots.Count ? Slots.Count : index, (slotName, prefabName));
            return true;
        }

        public static bool TryGetSlotIndexByName(string slotName, out int index, bool includeHidden) => (index = Slots.FindIndex(s => s.Slot == slotName)) >= 0;
    }
}

namespace EpicLoot.ShardStones.Shards
{
    public class ShardDefinition { public List<string> Rarities; }

    // Shard effects by name, filled by whoever plays the game's part.
    public static class ShardDefinitions { public static readonly Dictionary<string, ShardDefinition> ShardEffects = new(); }
}

namespace Recycle_N_Reclaim.GamePatches
{
    public static class Utils
    {
        // Recycles an item from the local player's inventory; refunds are the game's business.
        public static void InventoryRecycleItem(ItemDrop.ItemData item)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            if (inventory.ContainsItem(item)) inventory.RemoveItem(item, item.m_stack);
        }
    }
}
