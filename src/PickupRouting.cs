/*
 * Routes an accepted material that the local player picks up from the world into the equipped
 * satchel instead of the player inventory. The Pickup prefix opens a per-thread Context, and the
 * AddItem prefix stores that object's own item in the satchel and keeps a receipt. The Pickup
 * finalizer then restores the prior context and rolls the receipt back if the pickup failed.
 * During auto-pickup, the capacity check reports room when the satchel can hold the whole stack.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace LorroTia.EnchantingSatchel
{
    internal static class PickupRouting
    {
        /// <summary>
        /// Per-pickup state whose Receipt stays null until RouteNativePickup stores the item; once
        /// set, it also blocks a second routing within the same pickup.
        /// </summary>
        internal sealed class Context
        {
            internal readonly Player Player;
            internal readonly GameObject WorldObject;
            internal SatchelStorage.PickupReceipt Receipt;
            internal Context(Player player, GameObject worldObject) { Player = player; WorldObject = worldObject; }
        }

        [ThreadStatic] internal static Context Current;
        // Set while the local player's native auto-pickup is running.
        [ThreadStatic] internal static Player AutoPlayer;
        internal static bool Enabled = true;

        [HarmonyPatch(typeof(Player), "AutoPickup")]
        private static class AutoScope
        {
            private static void Prefix(Player __instance, out Player __state)
            {
                // The old value is saved here and restored by a Finalizer, which runs even when
                // AutoPickup throws, so AutoPlayer never outlives the call.
                __state = AutoPlayer;
                AutoPlayer = Enabled && __instance == Player.m_localPlayer ? __instance : null;
            }

            private static void Finalizer(Player __state) { AutoPlayer = __state; }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        private static class PickupScope
        {
            private static void Prefix(Humanoid __instance, GameObject go, out Context __state)
            {
                __state = Current;
                // Context is null for other humanoids, for a destroyed object, or when routing is
                // disabled, and a null context makes the AddItem prefix fall through to native
                // behaviour.
                Current = Enabled && __instance == Player.m_localPlayer && go ? new Context(Player.m_localPlayer, go) : null;
            }

            private static void Finalizer(bool __result, Exception __exception, Context __state)
            {
                Context completed = Current;
                Current = __state;

                if (completed?.Receipt == null) return;
                if (!__result || __exception != null)
                {
                    // Native code may add-then-destroy or add transactionally.  If it
                    // still owns the zdo at this point, remove only the routed item.
                    if (completed.WorldObject)
                    {
                        var netView = completed.WorldObject.GetComponent<ZNetView>();
                        // A missing net view, or one that is still valid, is taken to mean the
                        // world copy survived, so rolling back the receipt avoids holding the item
                        // both on the ground and in the satchel.
                        if (!netView || netView.IsValid()) completed.Receipt.Rollback();
                    }
                }
                Plugin.Trace($"World pickup completed after satchel routing: success={__result}, exception={__exception != null}.");
            }
        }

        // Native auto-pickup skips world objects when its capacity check fails.
        // For an eligible material, report true when the complete item fits the
        // equipped satchel.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
        private static class AutoPickupCapacity
        {
            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                if (__result || !Enabled || !AutoPlayer || __instance != AutoPlayer.GetInventory() || !MaterialPolicy.Accepts(item)) return;
                // Any explicit positive requested stack must be the whole item.
                if (stack > 0 && stack != item.m_stack) return;
                BagState bag = SatchelStorage.EquippedBag(AutoPlayer);
                if (bag != null && SatchelStorage.CanStorePickup(bag, item)) __result = true;
            }
        }

        // Route an eligible world pickup into the satchel before native inventory placement.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
        private static class RouteNativePickup
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                Context context = Current;
                // A Receipt that is already set stops a second AddItem in the same pickup from
                // routing again.
                if (!Enabled || context == null || context.Receipt != null || !context.WorldObject ||
                    __instance != context.Player.GetInventory() || !MaterialPolicy.Accepts(item)) return true;

                var drop = context.WorldObject.GetComponent<ItemDrop>();
                // Only the exact item data held by the picked-up object is routed, so any other
                // AddItem call made during the pickup uses normal placement.
                if (!drop || drop.m_itemData != item) return true;

                BagState bag = SatchelStorage.EquippedBag(context.Player);
                if (bag == null) return true;

                context.Receipt = SatchelStorage.StorePickup(bag, item);
                if (context.Receipt == null)
                {
                    Plugin.Trace($"Pickup uses normal inventory: {item.m_dropPrefab.name}; satchel has insufficient capacity or is unavailable.");
                    return true;
                }
                // Reporting success while skipping the original lets the native pickup continue as
                // though the item had entered the inventory.
                __result = true;
                return false;
            }
        }
    }
}
