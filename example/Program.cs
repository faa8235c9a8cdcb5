// Loads the plug-in as BepInEx and the game would, then uses the satchel as a player would.
// The plug-in's log goes to the console.
using System;
using System.Linq;
using LorroTia.EnchantingSatchel;
using LorroTia.EnchantingSatchel.Example;

using var world = new World();
// Each Give adds a clone to the empty 8x4 player inventory at the first free slot, row by row: the
// satchel goes to (0,0), DustMagic to (1,0) and Wood to (2,0). The later clicks read these
// m_gridPos values.
ItemDrop.ItemData satchel = world.Give(Plugin.PrefabName, 1), dust = world.Give("DustMagic", 20), wood = world.Give("Wood", 10);
// ShowBag opens only a satchel whose m_equipped flag is set.
world.Player.EquipItem(satchel);
InventoryGrid playerGrid = world.Gui.m_playerGrid, bagGrid = world.Gui.m_containerGrid;

Step("Open the inventory, hover the equipped satchel and press Interact", () => world.OpenSatchel(satchel));
// The first click only starts a drag, which the patch leaves to the game; the second click lands
// on the bag and goes to SatchelStorage.Transfer.
Step("Drag DustMagic x20 onto the bag's first slot", () => { world.Click(playerGrid, dust.m_gridPos.x, dust.m_gridPos.y); world.Click(bagGrid, 0, 0); });
Step("Drag Wood onto the bag's second slot", () => { world.Click(playerGrid, wood.m_gridPos.x, wood.m_gridPos.y); world.Click(bagGrid, 1, 0); });
Step("Auto-pickup a world stack of ShardRare x5", () => { world.Spawn("ShardRare", 5); world.AutoPickup(); });
// Split drags half the stack, at least 1; OnDropOutside then calls Humanoid.DropItem on the bag's
// inventory, which DropFromBag passes to SatchelStorage.DropContents.
Step("Drag half of the bag's DustMagic out and drop it outside", () => { world.Click(bagGrid, 0, 0, InventoryGrid.Modifier.Split); world.Gui.OnDropOutside(); });
Step("Hide the inventory", world.Gui.Hide);
Console.WriteLine("Saved in the satchel: " + satchel.m_customData[SatchelStorage.DataKey]);

void Step(string title, Action act)
{
    Console.WriteLine($"\n== {title}");
    act();
    // Runs the Update postfix, which refreshes or closes the bag before the state is printed.
    world.Frame();
    Console.WriteLine($"-> bag panel shown: {world.Gui.m_container.gameObject.activeSelf}; bag: {List(bagGrid.GetInventory())}; player: {List(world.Player.GetInventory())}; world: "
        + string.Join(", ", ItemDrop.s_instances.Select(d => $"{d.m_itemData.m_dropPrefab.name} x{d.m_itemData.m_stack}")));
}

// The bag grid has no inventory until the first frame that shows a bag, so null prints "-".
static string List(Inventory inventory) => inventory == null ? "-" : string.Join(", ", inventory.GetAllItems().Select(i => $"{i.m_dropPrefab.name} x{i.m_stack}"));
