/*
 * Binds the settings and pushes them into SatchelStorage and PickupRouting, then registers the
 * satchel item, its workbench recipe and, on clients only, its equipment slot. Registration waits
 * for Jotunn's vanilla-prefab event and verification waits for its items-registered event, so
 * MaterialPolicy.Refresh runs only once prefabs exist. All Harmony patches in the assembly are
 * applied in Awake and removed in OnDestroy. The diagnostic patches only log satchel equip,
 * unequip and drop results, and RecyclerCompatibility refuses to recycle a satchel that still
 * holds items.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LorroTia.EnchantingSatchel
{
    /// <summary>
    /// Every client and the server must run this plugin with versions matching at patch level; the
    /// recycler mod is optional.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [BepInDependency("Azumatt.AzuExtendedPlayerInventory", "2.6.3")] // Loaded for equipment layout compatibility.
    [BepInDependency("randyknapp.mods.epicloot", "0.14.13")]
    [BepInDependency("Azumatt.Recycle_N_Reclaim", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "LorroTia.EnchantingSatchel";
        public const string PluginName = "Enchanting Satchel";
        public const string PluginVersion = "1.0.0";
        public const string Author = "LorroTia";
        public const string PrefabName = "dl_EnchantingSatchel";
        public const string SlotName = "Enchanting Satchel";

        /// <summary>
        /// Guards against running registration a second time if the vanilla-prefab event fires
        /// again.
        /// </summary>
        private bool itemRegistered;
        private Harmony harmony;
        /// <summary>
        /// Static handle used by Trace and Error; it is null before Awake and after OnDestroy, and
        /// in those states both methods log nothing.
        /// </summary>
        private static Plugin instance;
        internal ConfigEntry<bool> DebugLogging { get; private set; }
        internal ConfigEntry<int> Columns { get; private set; }
        internal ConfigEntry<int> Rows { get; private set; }
        internal ConfigEntry<bool> AutoStorePickups { get; private set; }
        /// <summary>
        /// True on a dedicated server or when there is no graphics device, such as a batch-mode
        /// process; the ZNet check is skipped while ZNet.instance is absent.
        /// </summary>
        internal static bool IsHeadless =>
            (ZNet.instance && ZNet.instance.IsDedicated()) || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        private void Awake()
        {
            instance = this;
            DebugLogging = Config.Bind("General", "Debug", false,
                "Enable detailed diagnostics in the BepInEx console/log. Disabled by default. Errors and essential startup messages remain visible.");
            // Values are clamped to 1 through 8 on each axis, so a new bag has 1 to 64 slots; the
            // default of 6 by 4 gives 24.
            Columns = Config.Bind("Inventory", "Columns", 6, new ConfigDescription(
                "Columns for new/empty satchels. A non-empty bag keeps its saved dimensions. Synchronized by Jotunn from the server.",
                new AcceptableValueRange<int>(1, 8),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Rows = Config.Bind("Inventory", "Rows", 4, new ConfigDescription(
                "Rows for new/empty satchels. A non-empty bag keeps its saved dimensions. Synchronized by Jotunn from the server.",
                new AcceptableValueRange<int>(1, 8),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Binding the obsolete key adopts any value already saved in the file, and removing it
            // afterwards leaves it out of the Save that follows, so older config files lose the
            // key.
            Config.Bind("Controls", "OpenKey", KeyCode.B,
                "Obsolete; now uses hover plus the game's Interact action.");
            Config.Remove(new ConfigDefinition("Controls", "OpenKey"));
            AutoStorePickups = Config.Bind("General", "AutoStorePickups", true,
                "Route eligible world pickups into the equipped satchel when the entire stack fits. Otherwise use normal inventory. Honors native automatic-pickup and weight rules. Local preference.");
            // Applied before the change handler is attached, so the storage and routing statics
            // hold the loaded values from the start.
            ApplySettings();
            // Writes all bound entries to the file, creating it on first run.
            Config.Save();
            Config.SettingChanged += OnSettingChanged;

            var locales = LocalizationManager.Instance.GetLocalization();
            locales.AddTranslation("English",
                new Dictionary<string, string>
                {
                    ["dl_enchanting_satchel_name"] = "Enchanting Satchel",
                    ["dl_enchanting_satchel_description"] =
                        "A modest pouch of blue leather, its depths far greater than its size suggests. Alas, its magic makes room only for enchanting materials.\n\nEquip the satchel, open your inventory, hover over it, and press Interact (E by default) to open.",
                });

            // Registration needs the vanilla prefabs in order to clone LeatherScraps, and
            // verification runs only after Jotunn has registered items.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterItem;
            ItemManager.OnItemsRegistered += VerifyRegistration;

            harmony = new Harmony(PluginGuid);
            // PatchAll applies every HarmonyPatch class in the assembly, including the nested
            // routing and diagnostic classes and RecyclerCompatibility.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Called after PatchAll, so it can read Harmony's patch info for the recycler hook.
            RecyclerCompatibility.LogRegistration();

            Logger.LogInfo($"{PluginName} {PluginVersion} by {Author}.");
            Logger.LogInfo($"Configured dimensions: {Columns.Value} columns x {Rows.Value} rows ({Columns.Value * Rows.Value} slots). Open: hover equipped satchel + Interact (E by default).");
            Trace($"Configuration file: {Config.ConfigFilePath}. Debug={DebugLogging.Value}.");
            foreach (string guid in new[] { "com.jotunn.jotunn", "Azumatt.AzuExtendedPlayerInventory", "randyknapp.mods.epicloot" })
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var info))
                    Trace($"Dependency {guid}: {info.Metadata.Version}.");
            Trace("Lifecycle hooks and satchel-only action diagnostics installed. Waiting for vanilla prefabs.");
        }

        private void RegisterItem()
        {
            if (itemRegistered)
            {
                Trace("Ignored repeated vanilla-prefab callback: satchel already registered.");
                return;
            }
            try { RegisterItemCore(); }
            catch (Exception e)
            {
                Logger.LogError($"Satchel registration failed. Prefab={PrefabName}; slot={SlotName}. {e}");
                // The rethrow lets the exception reach the event's caller, while itemRegistered
                // stays false and the handler stays subscribed.
                throw;
            }
        }

        private void RegisterItemCore()
        {
            // LeatherScraps is only a cloned placeholder for a lightweight,
            // inventory-only item.
            Trace("Creating dl_EnchantingSatchel from LeatherScraps; configuring a non-stackable Misc item.");
            var item = new CustomItem(PrefabName, "LeatherScraps");
            if (!item.ItemPrefab || !item.ItemDrop)
                throw new InvalidOperationException("Could not create satchel from the LeatherScraps placeholder.");

            ItemDrop.ItemData data = item.ItemDrop.m_itemData;
            data.m_shared.m_name = "$dl_enchanting_satchel_name";
            data.m_shared.m_description = "$dl_enchanting_satchel_description";
            // A max stack of 1 keeps each satchel a separate item instance, and turning off
            // durability means it never wears out.
            data.m_shared.m_maxStackSize = 1;
            data.m_shared.m_maxQuality = 1;
            data.m_shared.m_weight = 1f;
            data.m_shared.m_value = 0;
            data.m_shared.m_useDurability = false;
            data.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            data.m_customData = new Dictionary<string, string>();
            data.m_equipped = false;
            // IsSatchel and MaterialPolicy.Accepts compare the name of this drop prefab, so it
            // must point at the new prefab.
            data.m_dropPrefab = item.ItemPrefab;
            SatchelAppearance.Apply(item.ItemPrefab, data);

            if (!ItemManager.Instance.AddItem(item))
                throw new InvalidOperationException("Jotunn rejected the satchel prefab registration.");

            // RequirementConfig takes the prefab name, the amount, the amount per upgrade level
            // and the recover flag; every per-level amount is 0 because max quality is 1.
            var recipe = new CustomRecipe(new RecipeConfig
            {
                Name = "dl_Recipe_EnchantingSatchel",
                Item = PrefabName,
                Amount = 1,
                CraftingStation = "piece_workbench",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig("Raspberry", 2, 0, true),
                    new RequirementConfig("Blueberries", 5, 0, true),
                    new RequirementConfig("LeatherScraps", 10, 0, true),
                    new RequirementConfig("DustEpic", 1, 0, true),
                },
            });
            if (!ItemManager.Instance.AddRecipe(recipe))
                throw new InvalidOperationException("Jotunn rejected the satchel crafting recipe.");
            Trace("Registered dl_Recipe_EnchantingSatchel: 1 satchel at workbench level 1; Raspberry x2, Blueberries x5, LeatherScraps x10, DustEpic x1. Jotunn resolves ingredient references after item registration.");

            // Headless servers keep the item and recipe but skip the client-only
            // AzuEPI equipment slot.
            if (IsHeadless)
            {
                Trace("Headless server: equipment slot registration skipped; slots are registered on player clients.");
            }
            else
            {
                Trace("Jotunn accepted the item. Registering the AzuEPI equipment slot by exact prefab name.");
                // A false return throws, and RegisterItem rethrows it, so itemRegistered stays
                // false on clients without the slot.
                if (!AzuEPI.API.AddSlot(SlotName, PrefabName, -1))
                    throw new InvalidOperationException("AzuEPI rejected the dedicated satchel equipment slot.");
            }

            // Set only after every step has succeeded; the handler is then unsubscribed so later
            // vanilla-prefab events skip registration.
            itemRegistered = true;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItem;
            Logger.LogInfo(IsHeadless
                ? $"Registered {PrefabName} and crafting recipe on headless server."
                : $"Registered {PrefabName} and dedicated slot '{SlotName}'. Appearance: original blue pouch and pixelated icon.");
        }

        private void VerifyRegistration()
        {
            // Re-reads the prefab through the prefab manager rather than the CustomItem, which
            // confirms Jotunn actually registered it.
            GameObject prefab = PrefabManager.Instance.GetPrefab(PrefabName);
            if (!prefab || !prefab.GetComponent<ItemDrop>())
            {
                Logger.LogError("Item registration verification failed: " + PrefabName + " missing or has no ItemDrop.");
                return;
            }
            Trace($"Item registration verified: {prefab.name}, stack limit={prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize}.");
            if (IsHeadless)
            {
                Trace("Headless server: equipment slot verification skipped (client UI only).");
            }
            else if (!AzuEPI.API.TryGetSlotIndexByName(SlotName, out int slotIndex, true))
            {
                Logger.LogError($"Slot verification failed: '{SlotName}' not found. Check AzuEPI configuration/removal settings.");
            }
            else
            {
                Trace($"Dedicated equipment slot verified at index {slotIndex}.");
            }
            // Runs here, after items are registered, so EpicLoot's material prefabs can resolve; a
            // slot-verification failure above only logs and does not prevent the refresh.
            MaterialPolicy.Refresh();
            // These ingredient checks only log, so a missing prefab leaves the recipe registered.
            foreach (string ingredient in new[] { "Raspberry", "Blueberries", "LeatherScraps", "DustEpic" })
                if (!PrefabManager.Instance.GetPrefab(ingredient))
                    Logger.LogError("Satchel recipe ingredient prefab unavailable: " + ingredient + ".");
                else
                    Trace($"Recipe ingredient resolved: {ingredient}.");
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            // Toggling Debug needs nothing applied, because Trace reads the setting on every call.
            if (args.ChangedSetting == DebugLogging)
            {
                Logger.LogInfo($"Detailed debug logging {(DebugLogging.Value ? "enabled" : "disabled")}.");
                return;
            }
            // Any other change re-pushes all three values, even when only one of them changed.
            ApplySettings();
            Trace($"Config changed: {args.ChangedSetting.Definition.Section}.{args.ChangedSetting.Definition.Key}. Dimensions={Columns.Value}x{Rows.Value}; new/empty bags use these dimensions.");
        }

        private void ApplySettings()
        {
            SatchelStorage.Columns = Columns.Value;
            SatchelStorage.Rows = Rows.Value;
            PickupRouting.Enabled = AutoStorePickups.Value;
        }

        /// <summary>
        /// The message is silently dropped when no plugin instance exists.
        /// </summary>
        internal static void Error(string message) { if (instance != null) instance.Logger.LogError(message); }

        /// <summary>
        /// Identifies a satchel by the exact name of its drop prefab, so an item with no drop
        /// prefab is never a satchel.
        /// </summary>
        internal static bool IsSatchel(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab && item.m_dropPrefab.name == PrefabName;

        internal static void Trace(string message)
        {
            // Debug output is off by default; callers still build their message strings even when
            // those messages are discarded.
            if (instance != null && instance.DebugLogging.Value)
                instance.Logger.LogInfo($"[DEBUG] {message}");
        }

        private void OnDestroy()
        {
            Trace("Plugin shutting down: removing lifecycle hooks and diagnostic patches.");
            SatchelUI.Close("plugin shutdown");
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItem;
            ItemManager.OnItemsRegistered -= VerifyRegistration;
            Config.SettingChanged -= OnSettingChanged;
            // Unpatching by this Harmony id removes only this plugin's patches.
            harmony?.UnpatchAll(harmony.Id);
            // Clears the static only if it still refers to this instance.
            if (instance == this) instance = null;
        }

        // Non-invasive lifecycle diagnostics: no gameplay prefixes that could cancel
        // vanilla behavior. These postfixes identify equip/unequip/drop-session paths
        // in the BepInEx log without logging an unrelated inventory item.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class EquipDiagnostics
        {
            private static void Postfix(ItemDrop.ItemData item, bool __result)
            {
                if (IsSatchel(item)) Trace($"Equip completed: success={__result}; equipped={item.m_equipped}; stack={item.m_stack}.");
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class UnequipDiagnostics
        {
            private static void Postfix(ItemDrop.ItemData item)
            { if (IsSatchel(item)) Trace($"Unequip completed: equipped={item.m_equipped}; stack={item.m_stack}."); }
        }

        // Do not change gameplay: this only logs that a real drop path is running.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        private static class DropDiagnostics
        {
            private static void Postfix(ItemDrop.ItemData item, int amount, bool __result)
            {
                if (IsSatchel(item)) Trace($"Drop completed: success={__result}; requested amount={amount}; equipped={item.m_equipped}.");
            }
        }
    }

    // Binds to Recycle_N_Reclaim's inventory recycling only when that mod is present.
    // If the method is absent, Harmony simply finds no target.
    [HarmonyPatch]
    internal static class RecyclerCompatibility
    {
        /// <summary>
        /// An empty sequence leaves the class with no targets; an error is logged only when the
        /// type exists but the method does not.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var type = AccessTools.TypeByName("Recycle_N_Reclaim.GamePatches.Utils");
            if (type == null) yield break;
            var method = AccessTools.Method(type, "InventoryRecycleItem");
            if (method == null)
                Plugin.Error("Recycle_N_Reclaim is present but its inventory-recycling hook was not found. Filled satchel recycling is not verified.");
            else yield return method;
        }

        internal static void LogRegistration()
        {
            var type = AccessTools.TypeByName("Recycle_N_Reclaim.GamePatches.Utils");
            var method = type == null ? null : AccessTools.Method(type, "InventoryRecycleItem");
            // Reports only when Harmony lists this plugin's id among the method's patch owners,
            // meaning the Prefix was actually applied.
            var info = method == null ? null : Harmony.GetPatchInfo(method);
            if (info?.Owners.Contains(Plugin.PluginGuid) == true)
                Plugin.Trace("Registered filled-satchel protection for Recycle_N_Reclaim inventory recycling.");
        }

        /// <summary>
        /// __0 binds the target's first parameter by position, whatever its name.
        /// </summary>
        private static bool Prefix(ItemDrop.ItemData __0)
        {
            if (!Plugin.IsSatchel(__0)) return true;
            try
            {
                BagState state = SatchelStorage.Get(__0, false);
                // Recycling proceeds for non-satchels, for a satchel with no state, or for an
                // empty bag; any other outcome, including an exception while reading the bag,
                // falls through and blocks it.
                if (state == null || state.Inventory.NrOfItems() == 0) return true;
            }
            catch (Exception e) { Plugin.Error("Blocked recycling a satchel with unreadable contents: " + e.Message); }
            // Returning false skips the recycler method, and the player is shown this message
            // instead.
            SatchelUI.Message("Empty the Enchanting Satchel before recycling it.");
            Plugin.Trace("Blocked inventory recycling of a filled or unreadable satchel.");
            return false;
        }
    }
}
