// Small working replacement for Jotunn (not served): custom items cloned from the game's prefabs,
// recipes, translations and the two registration events, raised by whoever plays the game's part.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RecipeConfig
    {
        public string Name, Item, CraftingStation;
        public int Amount = 1, MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }

    public class ConfigurationManagerAttributes { public bool? IsAdminOnly; }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        // Clones the base prefab into a new prefab with its own item and shared data.
        public CustomItem(string name, string basePrefabName)
        {
            GameObject basePrefab = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (!basePrefab) return;
            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop) ItemDrop.m_itemData.m_shared = ItemDrop.m_itemData.m_shared.Copy();
        }
    }

    public class CustomRecipe
    {
        public RecipeConfig Recipe { get; }
        public CustomRecipe(RecipeConfig recipe) => Recipe = recipe;
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> translations = new();
        public void AddTranslation(in string language, Dictionary<string, string> tokens)
        {
            if (!translations.TryGetValue(language, out var known)) translations[language] = known = new();
            foreach (var pair in tokens) known[pair.Key] = pair.Value;
        }
        public string TryTranslate(string language, string token) => translations.TryGetValue(language, out var known) && known.TryGetValue(token, out string text) ? text : token;
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        // The game's and the registered custom prefabs.
        public GameObject GetPrefab(string name) => ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        public static event Action OnItemsRegistered;
        public readonly List<CustomRecipe> Recipes = new();

        public bool AddItem(CustomItem item)
        {
            if (!item.ItemPrefab || PrefabManager.Instance.GetPrefab(item.ItemPrefab.name)) return false;
            ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
            return true;
        }

        public bool AddRecipe(CustomRecipe recipe)
        {
            if (Recipes.Exists(r => r.Recipe.Name == recipe.Recipe.Name)) return false;
            Recipes.Add(recipe);
            return true;
        }

        public static void RaiseItemsRegistered() => OnItemsRegistered?.Invoke();
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        private readonly CustomLocalization localization = new();
        public CustomLocalization GetLocalization() => localization;
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
    }
}
