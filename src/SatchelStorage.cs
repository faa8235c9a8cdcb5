/*
 * Keeps the contents of a satchel item as an encoded payload in that item's custom data, and
 * rebuilds it on demand into a live Inventory wrapped in a BagState. Get decodes and caches that
 * state per item, and Open applies the configured grid size. Transfer, Swap, StorePickup and
 * DropContents edit the live inventories directly, then re-encode and write the payload. Each of
 * them snapshots the prior counts, positions and payload strings so that a failure puts both
 * inventories and the stored data back. A shared committing flag stops the inventory change
 * handler from re-saving while one of these operations is in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace LorroTia.EnchantingSatchel;

internal static class SatchelStorage {
  /// <summary>
  /// Key under which the encoded bag is stored in the satchel item's m_customData.
  /// </summary>
  internal const string DataKey = "LorroTia.EnchantingSatchel.storage";
  /// <summary>
  /// Configured grid size for new bags; an existing bag keeps its saved size until it is empty (see
  /// Open).
  /// </summary>
  internal static int Columns = 6;
  internal static int Rows = 4;
  /// <summary>
  /// Set for the length of a mutation block so that onChanged handlers skip SaveExternalChange;
  /// each block commits its own payload instead.
  /// </summary>
  private static bool committing;
  /// <summary>
  /// Weakly keyed on the satchel item, so a cache entry lives only as long as the item.
  /// </summary>
  private static readonly ConditionalWeakTable<ItemDrop.ItemData, Cache> CacheByItem = new();
  /// <summary>
  /// Reverse lookup from a live bag Inventory to its BagState, used by Owner to tell bag
  /// inventories from other ones.
  /// </summary>
  private static readonly ConditionalWeakTable<Inventory, BagState> Owners = new();
  private static readonly MethodInfo ChangedMethod = AccessTools.Method(typeof(Inventory), "Changed");
  private static readonly MethodInfo FindSlotMethod = AccessTools.Method(typeof(Inventory), "FindEmptySlot");
  /// <summary>
  /// Raw is the payload string last decoded or committed for the item. Error remembers a decode
  /// failure, so the same raw string rethrows without being parsed again.
  /// </summary>
  private sealed class Cache { internal bool Initialized; internal BagState State; internal string Error; internal string Raw = ""; }
  /// <summary>
  /// Snapshot of a bag taken before a world pickup was merged in, so that pickup can be undone
  /// later.
  /// </summary>
  internal sealed class PickupReceipt {
    internal readonly BagState Bag;
    internal readonly string Before;
    /// <summary>
    /// Payload captured at construction, right after StorePickup committed; Rollback uses it to
    /// detect later edits.
    /// </summary>
    internal readonly string After;
    internal readonly ItemDrop.ItemData[] Items;
    internal readonly int[] Counts;
    internal readonly bool[] PickedUp;
    internal PickupReceipt(BagState bag, string before, ItemDrop.ItemData[] items, int[] counts, bool[] pickedUp) {
      Bag = bag; Before = before; After = bag.Payload; Items = items; Counts = counts; PickedUp = pickedUp;
    }
    internal void Rollback() {
      // If anything has re-saved the bag since the pickup, restoring the snapshot would lose that
      // change, so nothing is touched.
      if (Bag.Payload != After) { Plugin.Error("Pickup rollback refused because the bag changed after routing; inspect the inventory totals."); return; }
      // Clearing and re-adding the snapshot also drops any new stack cloned in by the pickup.
      List<ItemDrop.ItemData> list = Bag.Inventory.GetAllItems();
      list.Clear();
      for (int i = 0; i < Items.Length; ++i) {
        Items[i].m_stack = Counts[i];
        Items[i].m_pickedUp = PickedUp[i];
        list.Add(Items[i]);
      }
      ApplyPayload(Bag, Before);
      Notify(Bag.Inventory);
      if (Player.m_localPlayer) Notify(Player.m_localPlayer.GetInventory());
      Plugin.Trace("Rolled back pickup into bag " + Bag.Envelope.Id + "; original world item remains.");
    }
  }
  /// <summary>
  /// Returns null for non-satchels, and for satchels with no stored data unless create is set.
  /// Otherwise it returns the cached state when the stored string matches what was last decoded. If
  /// not, it rebuilds the state, which throws again for data known to be bad.
  /// </summary>
  internal static BagState Get(ItemDrop.ItemData item, bool create = false) {
    if (!Plugin.IsSatchel(item)) return null;
    item.m_customData.TryGetValue(DataKey, out string raw);
    if (raw == null && !create) return null;
    Cache cache = CacheByItem.GetValue(item, _ => new Cache());
    // A cache hit needs stored data; a missing payload always falls through and builds a fresh
    // empty bag.
    if (raw != null && cache.Initialized && cache.Raw == raw) {
      if (cache.Error != null) throw new InvalidDataException(cache.Error);
      return cache.State;
    }
    // The previous inventory is unregistered so that Owner stops resolving it once it is replaced.
    if (cache.State != null) Owners.Remove(cache.State.Inventory);
    cache.State = null; cache.Initialized = true; cache.Raw = raw ?? ""; cache.Error = null;
    try {
      StorageEnvelope envelope = raw != null ? StorageEnvelope.Decode(raw) : new StorageEnvelope { Columns = Columns, Rows = Rows };
      Inventory inventory = new Inventory("Enchanting Satchel", null, envelope.Columns, envelope.Rows);
      if (raw != null) {
        ZPackage package = new ZPackage(envelope.InventoryBytes);
        // The header int and the ushort item count are peeked and compared with the envelope
        // before anything is loaded.
        if (package.ReadInt() != 110 || package.ReadUShort() != envelope.ItemCount) throw new InvalidDataException("Unsupported inventory format/count; original satchel payload retained.");
        // A new ZPackage is used because the header peek above advanced the first one's read
        // position.
        inventory.Load(new ZPackage(envelope.InventoryBytes)); Validate(inventory);
        // The stack total is summed as long, so many large stacks cannot overflow int before the
        // comparison.
        if (inventory.NrOfItems() != envelope.ItemCount || inventory.GetAllItems().Sum(i => (long)i.m_stack) != envelope.StackTotal) throw new InvalidDataException("Some satchel entries could not be restored; original payload retained.");
      }
      BagState state = new BagState(item, inventory, envelope, raw ?? "");
      cache.State = state; Owners.Add(inventory, state);
      // The handler closes over this state, so a replaced state's inventory keeps saving to its
      // own BagState.
      inventory.m_onChanged += delegate { if (!committing) SaveExternalChange(state); };
      // A newly created bag writes its payload immediately, so the next Get finds matching raw
      // data in the cache.
      if (raw == null) Commit(state);
      Plugin.Trace($"Loaded bag {envelope.Id}: {envelope.Columns}x{envelope.Rows}, {inventory.NrOfItems()} stacks, {envelope.StackTotal} items.");
      return state;
    } catch (Exception exception) {
      // The message is cached against cache.Raw, and the item's stored data is never rewritten on
      // failure.
      cache.Error = exception.Message; Plugin.Error("Satchel data could not be loaded. Original data left untouched. " + exception);
      throw;
    }
  }
  /// <summary>
  /// Like Get with create, but it also reconciles the bag with the configured Columns and Rows. For
  /// example, a saved 6x4 bag with the setting at 8x4 is resized only if it holds no items.
  /// </summary>
  internal static BagState Open(ItemDrop.ItemData item) {
    BagState state = Get(item, true);
    if (state.Envelope.Columns != Columns || state.Envelope.Rows != Rows) {
      // Resizing builds a new Inventory and BagState, moves the cache and Owners entries, wires
      // the save handler and commits. The old Payload is carried over until Commit replaces it.
      if (state.Inventory.NrOfItems() != 0) SatchelUI.Message($"Keeping saved size {state.Envelope.Columns}x{state.Envelope.Rows}. Empty the bag and reopen to apply {Columns}x{Rows}.");
      else { Inventory inventory = new("Enchanting Satchel", null, Columns, Rows); Owners.Remove(state.Inventory); state.Envelope.Columns = Columns; state.Envelope.Rows = Rows; state = new BagState(item, inventory, state.Envelope, state.Payload); CacheByItem.GetValue(item, _ => new Cache()).State = state; Owners.Add(inventory, state); BagState resized = state; inventory.m_onChanged += delegate { if (!committing) SaveExternalChange(resized); }; Commit(state); Plugin.Trace($"Resized empty bag {state.Envelope.Id} to {Columns}x{Rows}."); }
    }
    return state;
  }
  internal static BagState Owner(Inventory inventory) => inventory != null && Owners.TryGetValue(inventory, out BagState state) ? state : null;
  /// <summary>
  /// Changed is private on Inventory, so it is invoked through reflection. A failure is only
  /// logged, because the data has already been committed.
  /// </summary>
  internal static void Notify(Inventory inventory) { try { ChangedMethod.Invoke(inventory, [false, false]); } catch (Exception ex) { Plugin.Error("Inventory changed notification failed after committed mutation: " + ex); } }
  /// <summary>
  /// Rejects items with no drop prefab, nested satchels, stacks outside 1..65535, positions off the
  /// grid, or two items in one cell. Cells are keyed as y*width+x, so on a width of 6, (2,1)
  /// becomes 8.
  /// </summary>
  private static void Validate(Inventory inventory) {
    HashSet<int> cellsSeen = new();
    foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
      if (!item.m_dropPrefab || Plugin.IsSatchel(item) || item.m_stack < 1 || item.m_stack > 65535 || item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= inventory.GetWidth() || item.m_gridPos.y >= inventory.GetHeight() || !cellsSeen.Add(item.m_gridPos.y * inventory.GetWidth() + item.m_gridPos.x))
        throw new InvalidDataException("Invalid satchel item/position or nested bag; original data retained.");
    }
  }
  /// <summary>
  /// Validates before serialising, so an invalid inventory throws here and no payload is produced.
  /// ItemCount and StackTotal are refreshed so the checks in Get line up on reload.
  /// </summary>
  private static string Encode(BagState state) { Validate(state.Inventory); ZPackage package = new(); state.Inventory.Save(package); state.Envelope.InventoryBytes = package.GetArray(); state.Envelope.ItemCount = state.Inventory.NrOfItems(); state.Envelope.StackTotal = state.Inventory.GetAllItems().Sum(i => (long)i.m_stack); return state.Envelope.Encode(); }
  /// <summary>
  /// Writes the payload in three places: the item data, state.Payload and the cache Raw. Updating
  /// Raw makes the next Get a cache hit instead of a re-decode.
  /// </summary>
  internal static void Commit(BagState state) { string encoded = Encode(state); state.Owner.m_customData[DataKey] = encoded; state.Payload = encoded; CacheByItem.GetValue(state.Owner, _ => new Cache()).Raw = encoded; Plugin.Trace($"Saved bag {state.Envelope.Id}: {state.Envelope.ItemCount} stacks, {state.Envelope.StackTotal} items, {encoded.Length} encoded characters."); }
  /// <summary>
  /// Runs for changes made outside this class's own mutation blocks. If they cannot be encoded, the
  /// stored data stays as it was and the UI closes.
  /// </summary>
  private static void SaveExternalChange(BagState state) { try { Commit(state); } catch (Exception exception) { Plugin.Error("External bag mutation could not be saved; original payload retained. " + exception); SatchelUI.Close("unsafe external mutation"); } }
  /// <summary>
  /// Every field listed here must agree for two stacks to merge, including crafter, durability,
  /// pickedUp and custom data.
  /// </summary>
  private static StackIdentity Identity(ItemDrop.ItemData item) => new() { Prefab = item.m_dropPrefab.name, Quality = item.m_quality, Variant = item.m_variant, WorldLevel = item.m_worldLevel, CrafterId = item.m_crafterID, CrafterName = item.m_crafterName, Durability = item.m_durability, Cheated = item.m_cheated, PickedUp = item.m_pickedUp, CustomData = item.m_customData };
  /// <summary>
  /// Difference returns null when the identities agree; otherwise the same value is logged when a
  /// swap is chosen.
  /// </summary>
  private static bool CanMerge(ItemDrop.ItemData a, ItemDrop.ItemData b) => Identity(a).Difference(Identity(b)) == null;
  /// <summary>
  /// Moves up to amount of item between the player inventory and the active bag, or within one of
  /// them, and returns the count moved (0 on rejection). A target cell means an exact drop: merge
  /// into the occupant, fill an empty cell, or swap. With no target, it merges into every
  /// compatible stack and then the first empty slot.
  /// </summary>
  internal static int Transfer(Inventory source, Inventory destination, ItemDrop.ItemData item, int amount, Vector2i? target = null) {
    BagState sourceBag = Owner(source), destinationBag = Owner(destination);
    if (sourceBag == null && destinationBag == null) return 0;
    // && binds tighter than ||, so either side being a bag other than the active one rejects.
    if (sourceBag != null && !ReferenceEquals(sourceBag, SatchelUI.Active) || destinationBag != null && !ReferenceEquals(destinationBag, SatchelUI.Active)) return Reject("This bag is no longer the active equipped satchel.");
    if (!SatchelUI.IsValidSession() || !source.ContainsItem(item) || amount < 1 || item.m_shared.m_questItem || item.m_equipped) return Reject("The item or equipped satchel is no longer available.");
    Inventory player = Player.m_localPlayer.GetInventory();
    if ((sourceBag == null && !ReferenceEquals(source, player)) || (destinationBag == null && !ReferenceEquals(destination, player))) return Reject("Transfer through your player inventory first.");
    // The material rule applies only to items entering a bag from elsewhere; rearranging within
    // the bag skips it.
    if (destinationBag != null && !ReferenceEquals(source, destination)) { if (!MaterialPolicy.Ready || !MaterialPolicy.Accepts(item)) return Reject("Only Epic Loot enchanting materials can enter this satchel."); }
    // A same-inventory call with no target cell has nothing to do.
    if (ReferenceEquals(source, destination) && target == null) return 0;
    // For example, a request for 30 from a stack of 20 becomes 20.
    amount = Math.Min(amount, item.m_stack);
    List<(ItemDrop.ItemData Destination, int Amount)> assignments = [];
    List<ItemDrop.ItemData> candidates = [];
    Vector2i? empty = null;
    if (target is { } exact) {
      if (exact.x < 0 || exact.y < 0 || exact.x >= destination.GetWidth() || exact.y >= destination.GetHeight()) return 0;
      ItemDrop.ItemData occupant = destination.GetItemAt(exact.x, exact.y);
      // Dropping a stack onto its own cell counts as fully moved, with no change made.
      if (occupant == item) return amount;
      if (occupant != null) {
        if (!CanMerge(item, occupant)) { Plugin.Trace("Swap requested: " + item.m_dropPrefab.name + " / " + occupant.m_dropPrefab.name + "; stacking difference=" + Identity(item).Difference(Identity(occupant)) + "."); return Swap(source, destination, item, occupant, amount, sourceBag, destinationBag); }
        candidates.Add(occupant);
      } else empty = exact;
    } else {
      foreach (ItemDrop.ItemData existing in destination.GetAllItems()) if (CanMerge(item, existing)) candidates.Add(existing);
      // A negative x from FindEmptySlot means no free cell, so no new stack can be planned.
      Vector2i firstEmpty = (Vector2i)FindSlotMethod.Invoke(destination, [true]);
      if (firstEmpty.x >= 0) empty = firstEmpty;
    }
    // The plan gets each candidate's free room, maxStackSize minus its current stack. Its
    // MergeAmounts follow candidate order, and NewStackAmount is the part that needs the empty
    // cell.
    TransferPlan plan = TransferPlan.Create(amount, item.m_stack, item.m_shared.m_maxStackSize, candidates.Select(i => i.m_shared.m_maxStackSize - i.m_stack).ToArray(), empty.HasValue);
    for (int i = 0; i < candidates.Count; ++i) if (plan.MergeAmounts[i] > 0) assignments.Add((candidates[i], plan.MergeAmounts[i]));
    int newStack = plan.NewStackAmount;
    int count = plan.Moved; if (count <= 0) return Reject("No room for that stack.");
    List<ItemDrop.ItemData> sourceItems = source.GetAllItems();
    List<ItemDrop.ItemData> destinationItems = destination.GetAllItems();
    // Values captured for the catch block, which must undo every edit in reverse.
    int oldStack = item.m_stack; Vector2i oldPos = item.m_gridPos;
    bool[] oldPickedUp = assignments.Select(c => c.Destination.m_pickedUp).ToArray();
    ItemDrop.ItemData created = null;
    string sourcePayload = sourceBag != null ? sourceBag.Payload : null;
    string destinationPayload = destinationBag != null ? destinationBag.Payload : null;
    committing = true;
    try {
      // A merged stack becomes pickedUp if the incoming stack was.
      foreach (var assignment in assignments) { assignment.Destination.m_stack += assignment.Amount; assignment.Destination.m_pickedUp |= item.m_pickedUp; }
      if (newStack > 0) { created = item.Clone(); created.m_stack = newStack; created.m_equipped = false; created.m_gridPos = empty.Value; destinationItems.Add(created); }
      // A source stack that is emptied is removed from the list; the catch block re-adds it.
      item.m_stack -= count; if (item.m_stack == 0) sourceItems.Remove(item);
      // Both payloads are encoded before either is applied, so a Validate failure leaves both
      // bags' stored data untouched. A move within one bag encodes it once.
      string preparedSource = sourceBag == null ? null : Encode(sourceBag), preparedDestination = destinationBag == null || ReferenceEquals(destinationBag, sourceBag) ? null : Encode(destinationBag);
      if (sourceBag != null) ApplyPayload(sourceBag, preparedSource);
      if (destinationBag != null && !ReferenceEquals(destinationBag, sourceBag)) ApplyPayload(destinationBag, preparedDestination);
    } catch (Exception ex) {
      if (created != null) destinationItems.Remove(created);
      for (int i = 0; i < assignments.Count; ++i) { assignments[i].Destination.m_stack -= assignments[i].Amount; assignments[i].Destination.m_pickedUp = oldPickedUp[i]; }
      item.m_stack = oldStack; item.m_gridPos = oldPos;
      // The item is only re-added if it was removed, which avoids a duplicate entry.
      if (!sourceItems.Contains(item)) sourceItems.Add(item);
      if (sourceBag != null) ApplyPayload(sourceBag, sourcePayload);
      if (destinationBag != null && !ReferenceEquals(destinationBag, sourceBag)) ApplyPayload(destinationBag, destinationPayload);
      Plugin.Error("Transfer rolled back: " + ex);
      return Reject("Transfer failed; original inventories restored.");
    } finally { committing = false; }
    // Notifications fire after committing is cleared, once the data is saved; the player inventory
    // is notified even when it is not a party.
    Notify(source); if (!ReferenceEquals(destination, source)) Notify(destination); Notify(player);
    Plugin.Trace($"Transferred {count}/{amount} {item.m_dropPrefab.name}: {(sourceBag==null?"player":sourceBag.Envelope.Id)} -> {(destinationBag==null?"player":destinationBag.Envelope.Id)}. Metadata preserved.");
    return count;
  }
  /// <summary>
  /// Stores an already-encoded string without validating it; used to put back earlier payloads
  /// during rollback.
  /// </summary>
  private static void ApplyPayload(BagState state, string payload) { state.Owner.m_customData[DataKey] = payload; state.Payload = payload; CacheByItem.GetValue(state.Owner, _ => new Cache()).Raw = payload; }
  /// <summary>
  /// Logs and shows the reason, then returns 0 so callers can return it as the moved count.
  /// </summary>
  private static int Reject(string reason) { Plugin.Trace("Transfer rejected: " + reason); SatchelUI.Message(reason); return 0; }
  /// <summary>
  /// Trades two whole stacks between cells, which may be in different inventories. The moving item
  /// was already admitted by Transfer, so only the occupant is checked against the material rule
  /// when it enters a bag.
  /// </summary>
  private static int Swap(Inventory source, Inventory destination, ItemDrop.ItemData item, ItemDrop.ItemData occupant, int amount, BagState sourceBag, BagState destinationBag) {
    if (amount != item.m_stack) return Reject("Drag the whole stack to swap it with another item.");
    if (occupant.m_shared.m_questItem || occupant.m_equipped) return Reject("That item cannot be moved into this slot.");
    if (sourceBag != null && (!MaterialPolicy.Ready || !MaterialPolicy.Accepts(occupant))) {
      return Reject("Only Epic Loot enchanting materials can enter the satchel, including when swapping.");
    }
    Vector2i sourcePosition = item.m_gridPos, destinationPosition = occupant.m_gridPos;
    List<ItemDrop.ItemData> sourceItems = source.GetAllItems(), destinationItems = destination.GetAllItems();
    string oldSource = sourceBag != null ? sourceBag.Payload : null, oldDestination = destinationBag != null ? destinationBag.Payload : null;
    bool changed = false;
    committing = true;
    try {
      // Between two inventories, the list entries are exchanged. Within one inventory only the
      // positions change, and changed records whether the exchange needs undoing.
      if (!ReferenceEquals(source, destination)) { SlotExchange.Exchange(sourceItems, destinationItems, item, occupant); changed = true; }
      item.m_gridPos = destinationPosition; occupant.m_gridPos = sourcePosition;
      string newSource = sourceBag == null ? null : Encode(sourceBag), newDestination = destinationBag == null || ReferenceEquals(destinationBag, sourceBag) ? null : Encode(destinationBag);
      if (sourceBag != null) ApplyPayload(sourceBag, newSource);
      if (destinationBag != null && !ReferenceEquals(destinationBag, sourceBag)) ApplyPayload(destinationBag, newDestination);
    } catch (Exception ex) {
      // Exchanging with the arguments reversed restores each item to its original list.
      if (changed) SlotExchange.Exchange(sourceItems, destinationItems, occupant, item);
      item.m_gridPos = sourcePosition; occupant.m_gridPos = destinationPosition;
      if (sourceBag != null) ApplyPayload(sourceBag, oldSource);
      if (destinationBag != null && !ReferenceEquals(destinationBag, sourceBag)) ApplyPayload(destinationBag, oldDestination);
      Plugin.Error("Slot swap rolled back: " + ex);
      return Reject("Swap failed; original items restored.");
    } finally { committing = false; }
    Notify(source); if (!ReferenceEquals(destination, source)) Notify(destination); Notify(Player.m_localPlayer.GetInventory());
    Plugin.Trace($"Swapped full stacks: {item.m_dropPrefab.name} ({sourcePosition.x},{sourcePosition.y}) -> ({destinationPosition.x},{destinationPosition.y}); {occupant.m_dropPrefab.name} moved to the original slot. Metadata/counts retained.");
    return amount;
  }
  /// <summary>
  /// Only the living, non-teleporting local player has an equipped bag, and the first equipped
  /// satchel is used. A load failure was already logged by Get and becomes null here.
  /// </summary>
  internal static BagState EquippedBag(Player player) {
    if (!player || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting()) return null;
    ItemDrop.ItemData item = player.GetInventory().GetEquippedItems().FirstOrDefault(Plugin.IsSatchel);
    if (item == null) return null;
    try { return Get(item, true); } catch { return null; }
  }
  /// <summary>
  /// Plans the whole stack as the amount, and outputs the merge candidates and empty cell that
  /// StorePickup applies.
  /// </summary>
  private static TransferPlan PickupPlan(BagState bag, ItemDrop.ItemData item, out List<ItemDrop.ItemData> candidates, out Vector2i? empty) {
    candidates = bag.Inventory.GetAllItems().Where(i => CanMerge(item, i)).ToList();
    Vector2i slot = (Vector2i)FindSlotMethod.Invoke(bag.Inventory, [true]);
    empty = slot.x < 0 ? null : slot;
    return TransferPlan.Create(item.m_stack, item.m_stack, item.m_shared.m_maxStackSize, candidates.Select(i => i.m_shared.m_maxStackSize - i.m_stack).ToArray(), empty.HasValue);
  }
  internal static bool CanStorePickup(BagState bag, ItemDrop.ItemData item) {
    if (!MaterialPolicy.Ready || !MaterialPolicy.Accepts(item) || item.m_shared.m_questItem || item.m_stack < 1) return false;
    // Only pickups that fit completely are routed; a partial fit is left to the normal pickup.
    return PickupPlan(bag, item, out _, out _).Moved == item.m_stack;
  }
  internal static PickupReceipt StorePickup(BagState bag, ItemDrop.ItemData item) {
    if (!CanStorePickup(bag, item)) return null;
    Player player = Player.m_localPlayer;
    // The bag's satchel must still be equipped and held by the local player.
    if (!player || !bag.Owner.m_equipped || !player.GetInventory().ContainsItem(bag.Owner)) return null;
    TransferPlan plan = PickupPlan(bag, item, out List<ItemDrop.ItemData> candidates, out Vector2i? empty);
    if (plan.Moved != item.m_stack) return null;
    List<ItemDrop.ItemData> inventory = bag.Inventory.GetAllItems();
    // The list order, counts and pickedUp flags are snapshotted before any change, for the catch
    // block and the receipt.
    ItemDrop.ItemData[] before = inventory.ToArray();
    int[] originalCounts = before.Select(i => i.m_stack).ToArray();
    bool[] originalPickedUp = before.Select(i => i.m_pickedUp).ToArray();
    string oldPayload = bag.Payload;
    committing = true;
    try {
      // Candidates with a zero merge amount gain nothing, and their pickedUp flag is left alone.
      for (int i = 0; i < candidates.Count; ++i) { candidates[i].m_stack += plan.MergeAmounts[i]; if (plan.MergeAmounts[i] > 0) candidates[i].m_pickedUp |= item.m_pickedUp; }
      if (plan.NewStackAmount > 0) { ItemDrop.ItemData created = item.Clone(); created.m_stack = plan.NewStackAmount; created.m_equipped = false; created.m_gridPos = empty.Value; inventory.Add(created); }
      Commit(bag);
    } catch (Exception ex) {
      // Rebuilding from the snapshot also discards any clone added above.
      inventory.Clear();
      for (int i = 0; i < before.Length; ++i) { before[i].m_stack = originalCounts[i]; before[i].m_pickedUp = originalPickedUp[i]; inventory.Add(before[i]); }
      ApplyPayload(bag, oldPayload);
      Plugin.Error("Pickup routing failed; bag restored and ordinary pickup retained. " + ex);
      return null;
    } finally { committing = false; }
    // The receipt takes After from the just-committed payload, so Rollback can later confirm that
    // nothing else has changed.
    PickupReceipt receipt = new(bag, oldPayload, before, originalCounts, originalPickedUp);
    Notify(bag.Inventory); Notify(player.GetInventory());
    Plugin.Trace(string.Format("Routed world pickup directly into bag {0}: {1} {2}. World item removal remains with the native pickup routine.", bag.Envelope.Id, item.m_stack, item.m_dropPrefab.name));
    return receipt;
  }
  /// <summary>
  /// Drops up to amount of an item from the active bag into the world in front of the actor. It
  /// returns false without side effects when a guard fails, and after a rollback when the drop
  /// cannot be completed.
  /// </summary>
  internal static bool DropContents(Humanoid actor, Inventory inventory, ItemDrop.ItemData item, int amount) {
    BagState state = Owner(inventory);
    if (state == null || !ReferenceEquals(state, SatchelUI.Active) || actor != Player.m_localPlayer || !SatchelUI.IsValidSession() || !inventory.ContainsItem(item) || item.m_shared.m_questItem || amount <= 0) return false;
    // For example, a request for 10 from a stack of 4 drops 4.
    amount = Math.Min(amount, item.m_stack);
    List<ItemDrop.ItemData> sourceItems = inventory.GetAllItems();
    int oldStack = item.m_stack;
    string oldPayload = state.Payload;
    ItemDrop dropped = null;
    committing = true;
    try {
      // Vanilla drop plus compact bag accounting; no cross-container swap/full-stack requirement.
      dropped = ItemDrop.DropItem(item, amount, actor.transform.position + actor.transform.forward + actor.transform.up, actor.transform.rotation);
      // A missing world object is turned into an exception, so the stack and payload are never
      // reduced without a drop.
      if (!dropped) throw new InvalidOperationException("The world item could not be created.");
      dropped.OnPlayerDrop();
      item.m_stack -= amount; if (item.m_stack == 0) sourceItems.Remove(item);
      Commit(state);
    } catch (Exception ex) {
      // Putting the stack back first keeps the bag and its payload consistent before the world
      // object is removed.
      item.m_stack = oldStack; if (!sourceItems.Contains(item)) sourceItems.Add(item);
      ApplyPayload(state, oldPayload);
      if (dropped) {
        try { ZNetScene.instance.Destroy(dropped.gameObject); }
        catch (Exception cleanup) { Plugin.Error("Failed to clean up a rolled-back world drop: " + cleanup); }
      }
      Plugin.Error("Direct bag drop failed; source contents restored. " + ex);
      SatchelUI.Message("Could not drop the item. Check the log.");
      return false;
    } finally { committing = false; }
    Notify(inventory); Notify(actor.GetInventory());
    Plugin.Trace($"Dropped {amount} {item.m_dropPrefab.name} directly from bag {state.Envelope.Id}; original item metadata preserved.");
    // Runs after the commit; a failure here is logged but the drop stays in place.
    try {
      Rigidbody body = dropped.GetComponent<Rigidbody>();
      // Items weighing 300 or more are tossed at 0.5 along forward plus up; everything else is
      // tossed at 5.
      if (body) body.linearVelocity = (actor.transform.forward + Vector3.up) * (dropped.m_itemData.GetWeight() >= 300f ? .5f : 5f);
      actor.GetZAnim().SetTrigger("interact");
      actor.m_dropEffects.Create(actor.transform.position, Quaternion.identity, null, 1f, -1, actor.GetZDOID());
      actor.Message(MessageHud.MessageType.TopLeft, "$msg_dropped " + dropped.m_itemData.m_shared.m_name, amount, dropped.m_itemData.GetIcon(), false);
    } catch (Exception ex) { Plugin.Error("Item was dropped successfully, but drop feedback failed: " + ex); }
    return true;
  }
}
