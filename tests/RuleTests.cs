using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using LorroTia.EnchantingSatchel.Example;
using UnityEngine;
using Xunit;

namespace LorroTia.EnchantingSatchel.Tests
{
    // The rules the jobs rest on, and their error paths.
    public class RuleTests : WorldTest
    {
        [Fact]
        public void TransferPlan_FillsCandidatesInOrderWithinAmountStackAndMaxStack()
        {
            // Amount 30, stack 40 and max stack 50 fill the candidates in order: 5, 0, the -3
            // taken as 0, then 10, so 15 merges and the remaining 15 makes a new stack, 30 moved.
            TransferPlan plan = TransferPlan.Create(30, 40, 50, [5, 0, -3, 10], true);
            Assert.Equal([5, 0, 0, 10], plan.MergeAmounts);
            Assert.Equal((15, 30), (plan.NewStackAmount, plan.Moved));
            // Only the 12 in the stack can move, though 30 is asked for.
            Assert.Equal(12, TransferPlan.Create(30, 12, 50, [5], true).Moved);
            // A new stack is capped at the max stack: 20 of 100.
            Assert.Equal(20, TransferPlan.Create(100, 100, 20, [], true).NewStackAmount);
            // With false no new stack is made, so only the 4 that fit in the candidate move.
            plan = TransferPlan.Create(10, 10, 50, [4], false);
            Assert.Equal((0, 4), (plan.NewStackAmount, plan.Moved));
        }

        [Fact]
        public void StackIdentity_AFieldBlocksAMergeButPickedUpDoesNot()
        {
            // Stacks that differ in one field each; Difference returns null when they may merge,
            // else the name of the blocking field.
            static StackIdentity Stack(bool pickedUp, string crafter, string data) =>
                new() { Prefab = "DustMagic", Quality = 1, PickedUp = pickedUp, CrafterName = crafter, CustomData = new() { ["rune"] = data } };
            Assert.Null(Stack(false, "", "a").Difference(Stack(true, "", "a")));
            Assert.Equal("crafter", Stack(false, "", "a").Difference(Stack(false, "Lorro", "a")));
            Assert.Equal("custom data", Stack(false, "", "a").Difference(Stack(false, "", "b")));
        }

        [Fact]
        public void Storage_RefusesAnUnreadableOrMiscountedPayloadAndLeavesItUntouched()
        {
            Pickup("DustMagic", 5);
            // The one saved stack no longer matches the recorded count of 2.
            StorageEnvelope miscounted = Saved;
            miscounted.ItemCount = 2;
            foreach (string payload in new[] { "ES1|broken", miscounted.Encode() })
            {
                Satchel.m_customData[SatchelStorage.DataKey] = payload;
                Assert.Throws<InvalidDataException>(() => SatchelStorage.Get(Satchel));
                // A refused payload stays byte for byte as it was.
                Assert.Equal(payload, Satchel.m_customData[SatchelStorage.DataKey]);
            }
        }

        [Fact]
        public void Transfer_SwapsFullStacksMovesInsideAndQuickMovesButRefusesPartialOrForeignSwaps()
        {
            World.OpenSatchel(Satchel);
            ItemDrop.ItemData dust = World.Give("DustMagic", 20), shard = World.Give("ShardRare", 6), wood = World.Give("Wood", 1);
            Drag(PlayerGrid, dust, BagGrid, 0, 0);
            // A split drag onto an occupied slot is refused; only a whole stack swaps.
            Drag(PlayerGrid, shard, BagGrid, 0, 0, InventoryGrid.Modifier.Split);
            Assert.Contains("[Center] Drag the whole stack to swap it with another item.", Log.ToString());
            Drag(PlayerGrid, shard, BagGrid, 0, 0);
            Assert.Equal("ShardRare", Bag.GetItemAt(0, 0).m_dropPrefab.name);
            ItemDrop.ItemData swapped = World.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "DustMagic");
            Assert.Equal(20, swapped.m_stack);

            // The swap would put wood into the satchel, so it is refused.
            Drag(BagGrid, Bag.GetItemAt(0, 0), PlayerGrid, wood.m_gridPos.x, wood.m_gridPos.y);
            Assert.Contains("[Center] Only Epic Loot enchanting materials can enter the satchel, including when swapping.", Log.ToString());
            Drag(BagGrid, Bag.GetItemAt(0, 0), BagGrid, 3, 2);
            Assert.Equal(("ShardRare", 6), (Bag.GetItemAt(3, 2).m_dropPrefab.name, Bag.GetItemAt(3, 2).m_stack));
            Assert.Null(Bag.GetItemAt(0, 0));

            // A quick move puts the dust into the first free slot, 0,0.
            World.Click(PlayerGrid, swapped.m_gridPos.x, swapped.m_gridPos.y, InventoryGrid.Modifier.Move);
            Assert.Equal(20, Bag.GetItemAt(0, 0).m_stack);
            World.Click(BagGrid, 3, 2, InventoryGrid.Modifier.Move);
            Assert.Equal(["DustMagic 20"], Bag.GetAllItems().Select(i => i.m_dropPrefab.name + " " + i.m_stack));
            Assert.Equal(20, Saved.StackTotal);
        }

        [Fact]
        public void Transfer_MergesIntoAnIdenticalStackAndKeepsPickedUp()
        {
            World.OpenSatchel(Satchel);
            ItemDrop.ItemData first = World.Give("DustMagic", 10);
            Drag(PlayerGrid, first, BagGrid, 0, 0);
            ItemDrop.ItemData picked = World.Give("DustMagic", 5);
            // The incoming stack is the only picked-up one; after the merge the bag stack is too.
            picked.m_pickedUp = true;
            World.Click(PlayerGrid, picked.m_gridPos.x, picked.m_gridPos.y, InventoryGrid.Modifier.Move);
            Assert.Equal(15, Bag.GetItemAt(0, 0).m_stack);
            Assert.True(Bag.GetItemAt(0, 0).m_pickedUp);
        }

        [Fact]
        public void Transfer_RollsBackAMoveThatCannotBeSaved()
        {
            World.OpenSatchel(Satchel);
            ItemDrop.ItemData dust = World.Give("DustMagic", 1);
            // A stack this large cannot be saved, so the move must roll back.
            dust.m_shared.m_maxStackSize = 100000;
            dust.m_stack = 70000;
            Drag(PlayerGrid, dust, BagGrid, 0, 0);
            Assert.Equal(70000, dust.m_stack);
            Assert.True(World.Player.GetInventory().ContainsItem(dust));
            Assert.Equal(0, Bag.NrOfItems());
            Assert.Equal(0, Saved.ItemCount);
            Assert.Contains("[Center] Transfer failed; original inventories restored.", Log.ToString());
        }

        [Fact]
        public void Pickup_GoesToTheInventoryWhenNotWholeAndRollsBackWhenNativePickupFails()
        {
            // A one-slot bag: the second pickup cannot go in whole, so all 10 go to the inventory.
            World.Plugin.Columns.Value = 1;
            World.Plugin.Rows.Value = 1;
            Pickup("DustMagic", 45);
            Pickup("DustMagic", 10);
            Assert.Equal(45, Bag.GetItemAt(0, 0).m_stack);
            Assert.Equal(10, World.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "DustMagic").m_stack);

            string before = Satchel.m_customData[SatchelStorage.DataKey];
            ItemDrop world = World.Spawn("DustMagic", 5);
            ZNetScene scene = ZNetScene.instance;
            // Without a scene the native pickup throws; restored in finally so later steps and
            // disposal work.
            ZNetScene.instance = null;
            try { Assert.Throws<NullReferenceException>(() => World.Player.Pickup(world.gameObject)); }
            finally { ZNetScene.instance = scene; }
            Assert.Equal(45, Bag.GetItemAt(0, 0).m_stack);
            Assert.Equal(before, Satchel.m_customData[SatchelStorage.DataKey]);
            // The world item is still there, not destroyed.
            Assert.True(world);
        }

        [Fact]
        public void Open_ResizesOnlyAnEmptyBagAndRefusesAnUnreadableOne()
        {
            World.OpenSatchel(Satchel);
            World.Gui.Hide();
            // An empty bag takes the new column count on reopen.
            World.Plugin.Columns.Value = 3;
            World.OpenSatchel(Satchel);
            Assert.Equal((3, 4), (Bag.GetWidth(), Bag.GetHeight()));
            World.Gui.Hide();
            Pickup("DustMagic", 5);
            // Once it holds items the saved size wins.
            World.Plugin.Columns.Value = 5;
            World.OpenSatchel(Satchel);
            Assert.Equal((3, 4), (Bag.GetWidth(), Bag.GetHeight()));
            Assert.Contains("[Center] Keeping saved size 3x4.", Log.ToString());
            World.Gui.Hide();
            Satchel.m_customData[SatchelStorage.DataKey] = "broken";
            World.OpenSatchel(Satchel);
            Assert.Null(SatchelUI.Active);
            Assert.Contains("[Center] The satchel's contents could not be read.", Log.ToString());
        }

        [Fact]
        public void HeadlessLoad_RegistersItemAndRecipeWithoutSlotOrIcon()
        {
            // The default world is closed before the dedicated one starts.
            World.Dispose();
            using var server = new World(dedicated: true);
            GameObject prefab = PrefabManager.Instance.GetPrefab(Plugin.PrefabName);
            Assert.Empty(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons);
            Assert.DoesNotContain(prefab.GetComponentsInChildren<Renderer>(true), r => r.enabled);
            Assert.Single(prefab.GetComponentsInChildren<Collider>(true), c => c.enabled);
            Assert.Single(ItemManager.Instance.Recipes);
            Assert.Empty(AzuEPI.API.Slots);
            Assert.Contains("Registered dl_EnchantingSatchel and crafting recipe on headless server.", Log.ToString());
        }
    }
}
