// Plays BepInEx's and the game's part for the plug-in: the game's prefabs, the loader, Jotunn's
// registration events, the local player and the inventory screen. The example and the tests share it.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using EpicLoot.ShardStones.Shards;
using Jotunn.Managers;
using UnityEngine;

namespace LorroTia.EnchantingSatchel.Example
{
    public sealed class World : IDisposable
    {
        public readonly GameObject Manager;
        public readonly Plugin Plugin;
        public readonly Player Player;
        public readonly InventoryGui Gui;

        public World(bool dedicated = false)
        {
            // BepInEx: the loaded dependencies and this plug-in's config file, with diagnostics on.
            foreach (var (guid, version) in new[] { ("com.jotunn.jotunn", "2.30.2"), ("Azumatt.AzuExtendedPlayerInventory", "2.6.3"), ("randyknapp.mods.epicloot", "0.14.13") })
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, version) };
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"), "[General]\nDebug = true\n");
            ItemDrop.s_instances.Clear();
            AzuEPI.API.Slots.Clear();
            ItemManager.Instance.Recipes.Clear();

            // The game: network, prefabs, Epic Loot's materials and one shard stone.
            new GameObject("_ZNet").AddComponent<ZNet>().m_dedicated = dedicated;
            new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            GameObject leather = Prefab("LeatherScraps", 50), model = new GameObject("model");
            model.transform.SetParent(leather.transform, false);
            model.AddComponent<MeshRenderer>().sharedMaterials = [new Material(new Shader("Custom/Creature", "_Color", "_MainTex", "_BumpMap")) { name = "leather_mat" }];
            leather.AddComponent<BoxCollider>();
            foreach (string name in new[] { "Raspberry", "Blueberries", "DustEpic", "DustMagic", "ShardRare", "RunestoneEpic", "Wood" }) Prefab(name, 50);
            ShardDefinitions.ShardEffects["Frost"] = new ShardDefinition { Rarities = ["Rare"] };
            Prefab("Frost_Rare_ShardStone", 20);

            // BepInEx loads the plug-in; Jotunn reports the game's prefabs, then the registered items.
            Manager = new GameObject("BepInEx_Manager");
            Plugin = Manager.AddComponent<Plugin>();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.RaiseItemsRegistered();

            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = Player;
            Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        }

        public static GameObject Prefab(string name, int maxStack)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_dropPrefab = prefab, m_shared = { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = maxStack } };
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<ZNetView>();
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }

        public static ItemDrop.ItemData Item(string prefab, int amount)
        {
            ItemDrop.ItemData item = PrefabManager.Instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            return item;
        }

        public ItemDrop.ItemData Give(string prefab, int amount)
        {
            ItemDrop.ItemData item = Item(prefab, amount);
            Player.GetInventory().AddItem(item);
            return item;
        }

        // A stack lying in the world in front of the player.
        public ItemDrop Spawn(string prefab, int amount) => ItemDrop.DropItem(Item(prefab, amount), amount, Player.transform.position, Quaternion.identity);

        // One frame of the inventory screen, with a button pressed.
        public void Frame(string button = null)
        {
            ZInput.m_buttonDown = button;
            Gui.gameObject.SendMessage("Update");
            ZInput.m_buttonDown = null;
        }

        public void AutoPickup() => Player.gameObject.SendMessage("AutoPickup", 0f);

        // Opens the inventory, hovers the satchel and presses Interact.
        public void OpenSatchel(ItemDrop.ItemData satchel)
        {
            Gui.Show();
            Gui.m_playerGrid.Hover(satchel.m_gridPos);
            Frame("Use");
        }

        // A mouse click on a slot of a grid.
        public void Click(InventoryGrid grid, int x, int y, InventoryGrid.Modifier mod = InventoryGrid.Modifier.Select) =>
            Gui.OnSelectedItem(grid, grid.GetInventory()?.GetItemAt(x, y), new Vector2i(x, y), mod);

        public void Dispose() => UnityEngine.Object.Destroy(Manager);
    }
}
