/*
 * Builds the set of material prefab names the satchel accepts and answers, for each item, whether
 * it qualifies. A name is kept only if it resolves to a registered prefab that has an ItemDrop.
 * Refresh must therefore run after items are registered; until then the set is empty and Accepts
 * rejects every item.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;

namespace LorroTia.EnchantingSatchel
{
    // Accepts the registered enchanting material families plus EpicLoot's own
    // shard-stone definitions.
    internal static class MaterialPolicy
    {
        /// <summary>
        /// Ordinal comparison, so prefab names must match exactly, including case.
        /// </summary>
        private static readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.Ordinal);
        internal static bool Ready { get; private set; }

        internal static void Refresh()
        {
            Allowed.Clear();

            // Six kinds by six rarities gives 36 candidate names such as DustEpic, and each is
            // kept only if that prefab exists.
            foreach (string kind in new[] { "Shard", "Runestone", "Dust", "Essence", "Reagent", "EtchedRunestone" })
                foreach (string rarity in new[] { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" })
                    AddRegistered(kind + rarity);

            foreach (var entry in EpicLoot.ShardStones.Shards.ShardDefinitions.ShardEffects)
                if (entry.Value.Rarities != null)
                    foreach (var rarity in entry.Value.Rarities)
                        AddRegistered($"{entry.Key}_{rarity}_ShardStone");

            // Ready stays false when no candidate resolved, for example when refreshed before any
            // prefabs exist.
            Ready = Allowed.Count > 0;
            Plugin.Trace($"Material policy refreshed: {Allowed.Count} registered material prefabs accepted.");
        }

        private static void AddRegistered(string name)
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab && prefab.GetComponent<ItemDrop>())
                Allowed.Add(name);
            else
                Plugin.Trace($"Material prefab unavailable and excluded: {name}.");
        }

        internal static bool Accepts(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab && !Plugin.IsSatchel(item) && Allowed.Contains(item.m_dropPrefab.name);
    }
}
