using System;
using System.IO;
using LorroTia.EnchantingSatchel.Example;
using Xunit;

// Harmony patches and the local player are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorroTia.EnchantingSatchel.Tests
{
    // Each test runs in a new world with the plug-in loaded and an equipped satchel; the log is captured.
    public abstract class WorldTest : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        protected readonly StringWriter Log = new();
        protected readonly World World;
        protected readonly ItemDrop.ItemData Satchel;

        protected WorldTest()
        {
            // Redirected before the world starts, so messages logged while the plug-in loads are
            // captured too.
            Console.SetOut(Log);
            World = new World();
            Satchel = World.Give(Plugin.PrefabName, 1);
            World.Player.EquipItem(Satchel);
        }

        public void Dispose()
        {
            World.Dispose();
            Console.SetOut(console);
        }

        private protected InventoryGrid PlayerGrid => World.Gui.m_playerGrid;
        private protected InventoryGrid BagGrid => World.Gui.m_containerGrid;
        /// <summary>
        /// Read through storage on each use, so it shows the current saved contents.
        /// </summary>
        private protected Inventory Bag => SatchelStorage.Get(Satchel).Inventory;
        private protected StorageEnvelope Saved => StorageEnvelope.Decode(Satchel.m_customData[SatchelStorage.DataKey]);

        /// <summary>
        /// Picks up with the given modifier, then drops with a plain click.
        /// </summary>
        protected void Drag(InventoryGrid from, ItemDrop.ItemData item, InventoryGrid to, int x, int y, InventoryGrid.Modifier mod = InventoryGrid.Modifier.Select)
        {
            World.Click(from, item.m_gridPos.x, item.m_gridPos.y, mod);
            World.Click(to, x, y);
        }

        protected bool Pickup(string prefab, int amount) => World.Player.Pickup(World.Spawn(prefab, amount).gameObject);
    }
}
