/*
 * Keeps one open-bag session in Active and serves it from four Harmony patches on the game's
 * inventory screen. Each Update postfix first handles Interact over the hovered satchel, then
 * drops a session that no longer holds, and only then shows the panel and binds the container grid
 * to Active.Inventory, so a closed bag is never drawn again in the same frame. Clicks and drops
 * are checked through SatchelStorage.Owner: any drag, quick move or drop that has a bag inventory
 * on either side goes to SatchelStorage.Transfer or DropContents, and the game's own handler is
 * skipped.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace LorroTia.EnchantingSatchel
{
    // Joins the bag to the inventory screen: hover the equipped satchel and press Interact to show
    // it in the container panel; drags, quick moves and drops that touch the bag go through SatchelStorage.
    internal static class SatchelUI
    {
        /// <summary>
        /// SetupDragItem is private, so it is looked up once by name; it is called with (null,
        /// null, 1), as Hide does, to end the drag after a bag transfer.
        /// </summary>
        private static readonly MethodInfo SetupDragMethod = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        /// <summary>
        /// Null whenever no bag is open; the patches use it to tell whether the container grid
        /// currently shows a bag.
        /// </summary>
        internal static BagState Active { get; private set; }

        internal static void Open(ItemDrop.ItemData satchel)
        {
            // Any exception from SatchelStorage.Open is caught, so a bag that fails to read leaves
            // no session and only shows a centre message.
            try { Active = SatchelStorage.Open(satchel); }
            catch (Exception)
            {
                Active = null;
                Message("The satchel's contents could not be read. Check the log.");
                return;
            }
            Plugin.Trace($"Opened bag {Active.Envelope.Id}: {Active.Envelope.Columns}x{Active.Envelope.Rows}, {Active.Inventory.NrOfItems()} stacks.");
        }

        internal static void Close(string reason)
        {
            // With no session this returns at once, so Hide's postfix can always call it and the
            // container panel is left as it is.
            if (Active == null) return;
            Active = null;
            if (InventoryGui.instance) InventoryGui.instance.m_container.gameObject.SetActive(false);
            Plugin.Trace("Closed bag: " + reason + ".");
        }

        /// <summary>
        /// ReferenceEquals compares object identity: a different BagState object, even one with the
        /// same contents, ends the session.
        /// </summary>
        internal static bool IsValidSession() =>
            Active != null && InventoryGui.IsVisible() && ReferenceEquals(SatchelStorage.EquippedBag(Player.m_localPlayer), Active);

        internal static void Message(string text)
        {
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class ShowBag
        {
            private static void Postfix(InventoryGui __instance, ItemDrop.ItemData ___m_dragItem)
            {
                // GetHoveredElement is null when no slot is hovered, and then the Interact check
                // is skipped.
                if (InventoryGui.IsVisible() && ZInput.GetButtonDown("Use") && __instance.m_playerGrid.GetHoveredElement() is { } hovered)
                {
                    ItemDrop.ItemData item = __instance.m_playerGrid.GetInventory()?.GetItemAt(hovered.m_pos.x, hovered.m_pos.y);
                    if (Plugin.IsSatchel(item) && item.m_equipped)
                    {
                        // Owner is compared by reference: Interact on the open satchel closes it,
                        // and on another equipped satchel Open replaces Active without calling
                        // Close.
                        if (Active != null && Active.Owner == item) Close("Interact on the open satchel");
                        else Open(item);
                    }
                }
                // Checked every frame, so hiding the inventory or unequipping the satchel closes
                // the bag on the next Update.
                if (Active != null && !IsValidSession()) Close("satchel unequipped or unavailable");
                if (Active == null) return;
                __instance.m_container.gameObject.SetActive(true);
                __instance.m_containerGrid.UpdateInventory(Active.Inventory, null, ___m_dragItem);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static class CloseWithInventory
        {
            private static void Postfix() => Close("inventory closed");
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class MoveItems
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod,
                Vector2i pos, ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory, int ___m_dragAmount)
            {
                Inventory target = grid.GetInventory();
                if (___m_dragItem != null)
                {
                    // Owner returns null for both inventories only when neither belongs to a bag,
                    // and then the game places the dragged item as usual.
                    if (SatchelStorage.Owner(___m_dragInventory) == null && SatchelStorage.Owner(target) == null) return true;
                    SatchelStorage.Transfer(___m_dragInventory, target, ___m_dragItem, ___m_dragAmount, pos);
                    // Clears the drag so the next click starts a new one; returning false skips
                    // the game's handler, which would place the item a second time.
                    SetupDragMethod.Invoke(__instance, [null, null, 1]);
                    return false;
                }
                Inventory player = __instance.m_playerGrid.GetInventory();
                // With no drag, the patch handles only a Move click on an item in the open bag or
                // in the player inventory.
                if (Active == null || item == null || mod != InventoryGrid.Modifier.Move || (target != Active.Inventory && target != player)) return true;
                // Sends the whole stack to the other side: for example, Wood x10 quick-moved from
                // the player grid becomes Transfer(player, Active.Inventory, wood, 10).
                SatchelStorage.Transfer(target, target == Active.Inventory ? player : Active.Inventory, item, item.m_stack);
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        private static class DropFromBag
        {
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, int amount, ref bool __result)
            {
                if (SatchelStorage.Owner(inventory) == null) return true;
                // Setting __result and returning false gives DropContents' answer to the caller of
                // Humanoid.DropItem, and the game's drop does not run.
                __result = SatchelStorage.DropContents(__instance, inventory, item, amount);
                return false;
            }
        }
    }
}
