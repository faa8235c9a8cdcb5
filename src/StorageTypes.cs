/*
 * Holds the plain data behind the bag's storage: the one-line text envelope that a bag's saved
 * state is packed into and read back from, the fields that decide whether two stacks may merge, a
 * plan that splits a moved amount over existing stacks and one new slot, and a swap of two items
 * between item lists. These types only compute and check; TransferPlan returns amounts without
 * moving anything, and apart from Exchange none of them changes an inventory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LorroTia.EnchantingSatchel;

// The one string kept in the satchel's custom data: bag id, size, summary and the saved inventory.
internal sealed class StorageEnvelope {
  /// <summary>
  /// Decode rejects any payload whose first field is not this tag.
  /// </summary>
  private const string Format = "ES1";
  /// <summary>
  /// A new envelope gets 32 hex digits ("N" format); Decode replaces it with the saved id.
  /// </summary>
  internal string Id { get; private set; } = Guid.NewGuid().ToString("N");
  internal int Columns, Rows, ItemCount;
  internal long StackTotal;
  internal byte[] InventoryBytes = [];
  /// <summary>
  /// Gives seven '|'-separated fields, for example "ES1|&lt;id&gt;|5|4|2|25|&lt;base64&gt;"; Base64
  /// text and numbers contain no '|', so Decode's Split returns the same seven. An empty byte array
  /// encodes as an empty last field, which decodes back to an empty array.
  /// </summary>
  internal string Encode() => string.Join("|", Format, Id, Columns, Rows, ItemCount, StackTotal, Convert.ToBase64String(InventoryBytes));
  internal static StorageEnvelope Decode(string payload) {
    // A null payload throws here, before the try, so that exception is not wrapped.
    string[] p = payload.Split('|');
    try {
      // Format and parse failures, Base64 errors and out-of-range numbers all come out as
      // InvalidDataException, with the first error kept as the inner exception.
      if (p.Length != 7 || p[0] != Format || p[1].Length == 0) throw new FormatException("unknown layout");
      StorageEnvelope envelope = new() { Id = p[1], Columns = int.Parse(p[2], CultureInfo.InvariantCulture), Rows = int.Parse(p[3], CultureInfo.InvariantCulture), ItemCount = int.Parse(p[4], CultureInfo.InvariantCulture), StackTotal = long.Parse(p[5], CultureInfo.InvariantCulture), InventoryBytes = Convert.FromBase64String(p[6]) };
      // Only the size is range-checked; ItemCount and StackTotal are taken as written.
      if (envelope.Columns < 1 || envelope.Rows < 1) throw new FormatException("bag size " + envelope.Columns + "x" + envelope.Rows);
      return envelope;
    } catch (Exception e) when (e is FormatException or OverflowException) { throw new InvalidDataException("Unreadable satchel payload: " + e.Message + ".", e); }
  }
}

// What decides whether two stacks may merge.
internal sealed class StackIdentity {
  internal string Prefab, CrafterName;
  internal int Quality, Variant, WorldLevel;
  internal long CrafterId;
  internal float Durability;
  internal bool Cheated, PickedUp; // PickedUp never blocks a merge: the merged stack takes it.
  internal Dictionary<string, string> CustomData;
  /// <summary>
  /// Names the first field that differs, in this fixed order, or returns null when the stacks may
  /// merge: quality 1 against 2 gives "quality" even if durability differs as well.
  /// </summary>
  internal string Difference(StackIdentity other) =>
    Prefab != other.Prefab ? "prefab" : Quality != other.Quality ? "quality" : Variant != other.Variant ? "variant" : WorldLevel != other.WorldLevel ? "world level" :
    CrafterId != other.CrafterId || CrafterName != other.CrafterName ? "crafter" : Durability != other.Durability ? "durability" : Cheated != other.Cheated ? "cheated" :
    !SameData(CustomData, other.CustomData) ? "custom data" : null;
  /// <summary>
  /// A null dictionary and an empty one count as equal; b is never read when a is null or empty,
  /// and if only b is null the counts already differ.
  /// </summary>
  private static bool SameData(Dictionary<string, string> a, Dictionary<string, string> b) => (a?.Count ?? 0) == (b?.Count ?? 0) && (a == null || a.All(pair => b.TryGetValue(pair.Key, out string value) && value == pair.Value));
}

// How much of a stack goes onto each mergeable stack, in order, and how much into one empty slot.
internal sealed class TransferPlan {
  internal int[] MergeAmounts;
  internal int NewStackAmount, Moved;
  internal static TransferPlan Create(int amount, int stack, int maxStackSize, int[] freeSpace, bool hasEmptySlot) {
    // The amount is limited to 0..stack: a negative amount moves nothing, and asking for 30 of a
    // stack of 20 moves at most 20.
    int left = Math.Max(0, Math.Min(amount, stack));
    int[] merges = new int[freeSpace.Length];
    // Free space is filled in the given order, and negative space counts as 0. Example: amount 30,
    // freeSpace [5, 0, 12] gives merges [5, 0, 12] and leaves 13 for the empty slot.
    for (int i = 0; i < merges.Length; ++i) { merges[i] = Math.Min(left, Math.Max(0, freeSpace[i])); left -= merges[i]; }
    // At most one new stack, no larger than maxStackSize: amount 50, freeSpace [5], max 20 gives 5
    // + 20, so Moved is 25 and 25 stay behind.
    int newStack = hasEmptySlot ? Math.Min(left, maxStackSize) : 0;
    return new TransferPlan { MergeAmounts = merges, NewStackAmount = newStack, Moved = merges.Sum() + newStack };
  }
}

internal static class SlotExchange {
  // item leaves the source list for the destination list; occupant goes the other way.
  internal static void Exchange(List<ItemDrop.ItemData> sourceItems, List<ItemDrop.ItemData> destinationItems, ItemDrop.ItemData item, ItemDrop.ItemData occupant) {
    // Only list membership changes; m_gridPos of either item is not touched here.
    sourceItems.Remove(item); destinationItems.Remove(occupant);
    destinationItems.Add(item); sourceItems.Add(occupant);
  }
}
