using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using LorroTia.EnchantingSatchel.Example;
using Recycle_N_Reclaim.GamePatches;
using UnityEngine;
using Xunit;

namespace LorroTia.EnchantingSatchel.Tests
{
    // One test a job, through the plug-in as the program loads it.
    public class JobTests : WorldTest
    {
        private static readonly System.Reflection.MethodBase EquipItem = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem));

        [Fact]
        public void Load_BindsSettingsAddsStringsAndAppliesPatches()
        {
            string config = File.ReadAllText(World.Plugin.Config.ConfigFilePath);
            Assert.Contains("Columns = 6", config);
            Assert.Contains("Rows = 4", config);
            Assert.Contains("AutoStorePickups = True", config);
            Assert.DoesNotContain("OpenKey", config);
            Assert.Equal("Enchanting Satchel", LocalizationManager.Instance.GetLocalization().TryTranslate("English", "dl_enchanting_satchel_name"));
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(EquipItem).Owners);
            Assert.Contains("[Info   : Enchanting Satchel] Enchanting Satchel 1.0.0 by LorroTia.", Log.ToString());
        }

        [Fact]
        public void RegisterItem_MakesTheBluePouchItsRecipeAndSlotOnce()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(Plugin.PrefabName);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal((1, ItemDrop.ItemData.ItemType.Misc), (shared.m_maxStackSize, shared.m_itemType));
            Assert.Equal(16, Assert.Single(shared.m_icons).texture.width);
            MeshRenderer visual = prefab.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.enabled);
            Assert.All(visual.sharedMaterials, m => Assert.True(m.GetColor("_Color").b > m.GetColor("_Color").r));
            Assert.Single(prefab.GetComponentsInChildren<Collider>(true), c => c.enabled);
            Jotunn.Configs.RecipeConfig recipe = Assert.Single(ItemManager.Instance.Recipes).Recipe;
            Assert.Equal("piece_workbench", recipe.CraftingStation);
            Assert.Equal(["Raspberry 2", "Blueberries 5", "LeatherScraps 10", "DustEpic 1"], recipe.Requirements.Select(r => r.Item + " " + r.Amount));
            Assert.True(AzuEPI.API.TryGetSlotIndexByName(Plugin.SlotName, out _, true));

            PrefabManager.RaiseVanillaPrefabsAvailable();
            Assert.Single(ItemManager.Instance.Recipes);
            Assert.DoesNotContain("[Error", Log.ToString());
        }

        [Fact]
        public void VerifyRegistration_ChecksPrefabAndLogsEachMissingIngredient()
        {
            Assert.Contains("Item registration verified: dl_EnchantingSatchel, stack limit=1.", Log.ToString());
            Assert.True(MaterialPolicy.Ready);
            ZNetScene.instance.m_prefabs.RemoveAll(p => p.name == "Raspberry");
            ItemManager.RaiseItemsRegistered();
            Assert.Contains("[Error  : Enchanting Satchel] Satchel recipe ingredient prefab unavailable: Raspberry.", Log.ToString());
            Assert.DoesNotContain("unavailable: Blueberries", Log.ToString());
        }

        [Fact]
        public void MaterialPolicy_AcceptsOnlyRegisteredMaterialsAndShardStones()
        {
            Assert.True(MaterialPolicy.Accepts(World.Item("DustMagic", 1)));
            Assert.True(MaterialPolicy.Accepts(World.Item("Frost_Rare_ShardStone", 1)));
            Assert.False(MaterialPolicy.Accepts(World.Item("Wood", 1)));
            Assert.False(MaterialPolicy.Accepts(Satchel));
        }

        [Fact]
        public void OpenAndClose_InteractShowsTheBagAndInteractHideOrUnequipCloseIt()
        {
            World.OpenSatchel(Satchel);
            Assert.True(World.Gui.m_container.gameObject.activeSelf);
            Assert.Same(SatchelUI.Active.Inventory, BagGrid.GetInventory());
            Assert.Equal((6, 4), (Bag.GetWidth(), Bag.GetHeight()));
            World.Frame("Use");
            Assert.Null(SatchelUI.Active);
            Assert.False(World.Gui.m_container.gameObject.activeSelf);
            World.Frame("Use");
            Assert.NotNull(SatchelUI.Active);
            World.Gui.Hide();
            Assert.Null(SatchelUI.Active);
            World.OpenSatchel(Satchel);
            World.Player.UnequipItem(Satchel);
            World.Frame();
            Assert.Null(SatchelUI.Active);
        }

        [Fact]
        public void Move_DraggedMaterialEntersAndIsSavedWhileWoodIsRefused()
        {
            World.OpenSatchel(Satchel);
            ItemDrop.ItemData dust = World.Give("DustMagic", 20), wood = World.Give("Wood", 10);
            Drag(PlayerGrid, dust, BagGrid, 0, 0);
            Assert.Equal(20, Bag.GetItemAt(0, 0).m_stack);
            Assert.False(World.Player.GetInventory().ContainsItem(dust));
            Assert.Equal(20, Saved.StackTotal);
            Drag(PlayerGrid, wood, BagGrid, 1, 0);
            Assert.Null(Bag.GetItemAt(1, 0));
            Assert.Equal(10, wood.m_stack);
            Assert.Contains("[Center] Only Epic Loot enchanting materials can enter this satchel.", Log.ToString());
        }

        [Fact]
        public void Drop_AStackFromTheOpenBagLandsInTheWorld()
        {
            World.OpenSatchel(Satchel);
            Drag(PlayerGrid, World.Give("DustMagic", 20), BagGrid, 0, 0);
            World.Click(BagGrid, 0, 0, InventoryGrid.Modifier.Split);
            World.Gui.OnDropOutside();
            ItemDrop dropped = Assert.Single(ItemDrop.s_instances);
            Assert.Equal(("DustMagic", 10), (dropped.m_itemData.m_dropPrefab.name, dropped.m_itemData.m_stack));
            Assert.Equal(10, Bag.GetItemAt(0, 0).m_stack);
            Assert.Equal(10, Saved.StackTotal);
            Assert.Contains("Dropped 10 DustMagic directly from bag", Log.ToString());
        }

        [Fact]
        public void Pickup_ManualAndAutomaticGoIntoTheBagUnlessTurnedOff()
        {
            World.Spawn("ShardRare", 5);
            World.AutoPickup();
            Assert.True(Pickup("DustMagic", 3));
            Assert.Equal(["ShardRare 5", "DustMagic 3"], Bag.GetAllItems().Select(i => i.m_dropPrefab.name + " " + i.m_stack));
            Assert.Empty(ItemDrop.s_instances);
            Assert.Equal(1, World.Player.GetInventory().NrOfItems());

            World.Plugin.AutoStorePickups.Value = false;
            Assert.True(Pickup("DustMagic", 4));
            Assert.Equal(3, Bag.GetItemAt(1, 0).m_stack);
            Assert.Equal(4, World.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "DustMagic").m_stack);
        }

        [Fact]
        public void Persistence_BagSurvivesSavingAndLoadingThePlayerInventory()
        {
            Pickup("DustMagic", 20);
            var package = new ZPackage();
            World.Player.GetInventory().Save(package);
            var loaded = new Inventory("Inventory", null, 8, 4);
            loaded.Load(new ZPackage(package.GetArray()));
            BagState bag = SatchelStorage.Get(loaded.GetAllItems().Single(Plugin.IsSatchel));
            ItemDrop.ItemData dust = Assert.Single(bag.Inventory.GetAllItems());
            Assert.Equal(("DustMagic", 20), (dust.m_dropPrefab.name, dust.m_stack));
        }

        [Fact]
        public void Settings_ChangedWhileRunningApplyAtOnce()
        {
            World.Plugin.Columns.Value = 12;
            World.Plugin.Rows.Value = 2;
            World.OpenSatchel(Satchel);
            Assert.Equal((8, 2), (Bag.GetWidth(), Bag.GetHeight()));
            World.Plugin.AutoStorePickups.Value = false;
            Assert.False(PickupRouting.Enabled);
            World.Plugin.DebugLogging.Value = false;
            Assert.Contains("Detailed debug logging disabled.", Log.ToString());
            World.Gui.Hide();
            Assert.DoesNotContain("Closed bag", Log.ToString());
        }

        [Fact]
        public void Recycle_BlocksFilledOrUnreadableSatchelsAndRecyclesAnEmptyOne()
        {
            ItemDrop.ItemData unreadable = World.Give(Plugin.PrefabName, 1), empty = World.Give(Plugin.PrefabName, 1);
            Pickup("DustMagic", 5);
            unreadable.m_customData[SatchelStorage.DataKey] = "broken";
            Utils.InventoryRecycleItem(Satchel);
            Utils.InventoryRecycleItem(unreadable);
            Utils.InventoryRecycleItem(empty);
            Inventory inventory = World.Player.GetInventory();
            Assert.True(inventory.ContainsItem(Satchel) && inventory.ContainsItem(unreadable));
            Assert.False(inventory.ContainsItem(empty));
            Assert.Equal(2, Log.ToString().Split("[Center] Empty the Enchanting Satchel before recycling it.").Length - 1);
        }

        [Fact]
        public void Diagnostics_EquipUnequipAndDropAreTraced()
        {
            World.Player.UnequipItem(Satchel);
            World.Player.DropItem(World.Player.GetInventory(), Satchel, 1);
            string log = Log.ToString();
            Assert.Contains("Equip completed: success=True; equipped=True", log);
            Assert.Contains("Unequip completed: equipped=False", log);
            Assert.Contains("Drop completed: success=True; requested amount=1", log);
        }

        [Fact]
        public void Shutdown_ClosesTheBagAndRemovesHooksAndPatches()
        {
            World.OpenSatchel(Satchel);
            World.Dispose();
            Assert.Null(SatchelUI.Active);
            Assert.DoesNotContain(Plugin.PluginGuid, Harmony.GetPatchInfo(EquipItem)?.Owners ?? []);
            ZNetScene.instance.m_prefabs.RemoveAll(p => p.name == "Raspberry");
            ItemManager.RaiseItemsRegistered();
            Assert.DoesNotContain("ingredient prefab unavailable", Log.ToString());
        }
    }
}
