using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SummonInheritanceFix
{
    /// <summary>
    /// Per-minion component that keeps the minion's permanent items at the owner's counts, scaled
    /// and capped, and copies the owner's equipment. It works only on the server, and
    /// SummonInheritancePlugin's queue drives its passes.
    /// </summary>
    public class MinionInheritanceSync : MonoBehaviour
    {
        // -------------------------------------------------------------------
        // Eligible-item cache (dynamic tier support)
        // -------------------------------------------------------------------

        private static readonly List<ItemIndex> eligibleItems = new List<ItemIndex>();

        // Item indices rejected by the blacklist (summon items, skill replacements,
        // etc.) or by the hidden and tier filters. Kept separately so a previously
        // inherited item that is no longer eligible can be revoked.
        private static readonly HashSet<int> blockedItems = new HashSet<int>();

        /// <summary>
        /// This version is shared by all instances. passCacheVersion is kept per instance so each
        /// one can tell that its half-finished pass was built on an older list.
        /// </summary>
        private static int cacheVersion = -1;
        private int passCacheVersion = -1;

        /// <summary>
        /// Emptying both sets is enough to force a rebuild, because EnsureItemCache treats an empty
        /// cache as unbuilt.
        /// </summary>
        public static void InvalidateItemCache()
        {
            cacheVersion = -1;
            eligibleItems.Clear();
            blockedItems.Clear();
        }

        private static void EnsureItemCache()
        {
            // An empty cache counts as unbuilt, so the cache is rebuilt on every call while the
            // catalog yields no eligible or blocked item.
            if (cacheVersion == ModConfig.EligibilityVersion
                && (eligibleItems.Count > 0 || blockedItems.Count > 0))
            {
                return;
            }

            cacheVersion = ModConfig.EligibilityVersion;
            eligibleItems.Clear();
            blockedItems.Clear();
            foreach (var itemIndex in ItemCatalog.allItems)
            {
                ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
                if (itemDef == null)
                {
                    continue;
                }
                // Blacklisted, hidden and tier-disallowed items all land in blockedItems, so
                // copies given earlier can be revoked whichever filter turns them away.
                if (IsBlacklisted(itemDef)
                    || (itemDef.hidden && !ModConfig.InheritHiddenItems.Value)
                    || !ModConfig.IsTierAllowed(itemDef))
                {
                    blockedItems.Add((int)itemIndex);
                    continue;
                }
                eligibleItems.Add(itemIndex);
            }
        }

        // Items this pass contributed to the minion. Tracked ourselves so removals are
        // exact and we never touch items the minion got from elsewhere. If something
        // else removes items we gave, SyncOneItem re-anchors this bookkeeping to the
        // count actually in the inventory.
        private readonly Dictionary<ItemIndex, int> given = new Dictionary<ItemIndex, int>();

        public CharacterMaster MinionMaster { get; private set; }
        public CharacterMaster OwnerMaster { get; private set; }

        public void Initialize(CharacterMaster minion, CharacterMaster owner)
        {
            MinionMaster = minion;
            OwnerMaster = owner;
            SummonInheritancePlugin.RegisterMinion(this);
            SummonInheritancePlugin.EnqueueSync(this);
        }

        private void OnDestroy()
        {
            SummonInheritancePlugin.UnregisterMinion(this);
        }

        // -------------------------------------------------------------------
        // Sync pass (time-sliced)
        // -------------------------------------------------------------------
        // A full pass costs O(eligible items). Running it inside every item acquisition
        // callback is what hitched frames during boss fights, so the plugin queues syncs
        // and a coroutine drains the queue under a per-frame item-operation budget.

        // True while a pass is running, so re-entrant SyncStep calls return immediately.
        private bool syncing;

        public bool QueuedForSync;

        // Resume position for an unfinished pass so SyncStep can stop at the budget
        // and continue on the next frame.
        private int syncCursor;

        /// <summary>
        /// EnqueueSync calls this. It also rewinds a pass the pump is partway through, so the next
        /// step rescans from the first item.
        /// </summary>
        public void RestartPass() => syncCursor = 0;

        /// <summary>
        /// Names of items this component currently supplies, compared case-insensitively. Copies
        /// the minion got from elsewhere are not listed.
        /// </summary>
        public HashSet<string> GetInheritedItemNames()
        {
            var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in given)
            {
                if (kvp.Value > 0)
                {
                    ItemDef itemDef = ItemCatalog.GetItemDef(kvp.Key);
                    if (itemDef != null)
                    {
                        set.Add(itemDef.name);
                    }
                }
            }
            return set;
        }

        /// <summary>
        /// Returns false only when the budget runs out with items left, and keeps syncCursor so the
        /// next call resumes there. True means the pass finished or there was nothing to do. Each
        /// changed item costs one op and unchanged items cost none, so with maxOps 50 a pass that
        /// changes 120 items takes three calls (50, 50, 20).
        /// </summary>
        public bool SyncStep(int maxOps, out int opsUsed)
        {
            opsUsed = 0;

            // Reporting done here makes the pump drop this call instead of waiting on it.
            if (syncing)
            {
                return true;
            }

            if (!NetworkServer.active
                || !ModConfig.ModEnabled.Value
                || MinionMaster == null
                || MinionMaster.inventory == null
                || OwnerMaster == null
                || OwnerMaster.inventory == null)
            {
                // Nothing can be synced in this state, so the next pass starts from the first
                // item.
                syncCursor = 0;
                return true;
            }

            syncing = true;
            try
            {
                Inventory ownerInventory = OwnerMaster.inventory;
                Inventory minionInventory = MinionMaster.inventory;

                // Config values outside 0.05..5 are pulled into range; for example, 10 acts as 5.
                float multiplier = Mathf.Clamp(ModConfig.ItemStackMultiplier.Value, 0.05f, 5f);
                int countCap = ModConfig.ItemCountCap.Value;

                EnsureItemCache();

                // A config change invalidates a half-finished pass; start over so the
                // whole pass comes from the same settings.
                if (passCacheVersion != cacheVersion)
                {
                    syncCursor = 0;
                    passCacheVersion = cacheVersion;
                }

                int ops = 0;
                while (syncCursor < eligibleItems.Count)
                {
                    ItemIndex itemIndex = eligibleItems[syncCursor];
                    syncCursor++;
                    ops += SyncOneItem(itemIndex, ownerInventory, minionInventory, multiplier, countCap);
                    // The stop is skipped after the last item so revocation and equipment run in
                    // the same call. Those extra ops can push the total past maxOps.
                    if (ops >= maxOps && syncCursor < eligibleItems.Count)
                    {
                        opsUsed = ops;
                        return false;
                    }
                }

                ops += RevokeBlockedItems(minionInventory);
                SyncEquipment(ownerInventory, minionInventory);

                syncCursor = 0;
                opsUsed = ops;
                return true;
            }
            finally
            {
                syncing = false;
            }
        }

        /// <summary>
        /// Moves the count this component supplies (its window) toward the target. Returns 1 if it
        /// gave or removed anything, else 0. Example: owner has 3, multiplier 1.5, cap 3, so
        /// floor(4.5) = 4, capped to 3. If the minion holds 5 of which 2 are ours, its 3 other
        /// copies already meet the target, so the window drops from 2 to 0 and 2 are removed.
        /// </summary>
        private int SyncOneItem(ItemIndex itemIndex, Inventory ownerInventory, Inventory minionInventory, float multiplier, int countCap)
        {
            int ownerCount = ownerInventory.GetItemCountPermanent(itemIndex);
            given.TryGetValue(itemIndex, out int removeWindow);

            // This skips items the owner lacks and we never gave, which covers most of the
            // catalog.
            if (ownerCount <= 0 && removeWindow <= 0)
            {
                return 0;
            }

            int minionCount = minionInventory.GetItemCountPermanent(itemIndex);

            // Our bookkeeping can drift high when something else removes items we gave.
            // Re-anchor the window to what is actually in the inventory so neither the
            // logic below nor the next pass trusts a count that is already gone.
            if (removeWindow > minionCount)
            {
                removeWindow = minionCount;
                if (removeWindow > 0)
                {
                    given[itemIndex] = removeWindow;
                }
                else
                {
                    given.Remove(itemIndex);
                }
            }

            // Copies the minion got from elsewhere count toward the target. We only top up the
            // difference and never remove those copies.
            int preExisting = minionCount - removeWindow;

            int desiredInjected = 0;
            if (ownerCount > 0)
            {
                // Any owned item yields at least one copy: owner 1 at multiplier 0.5 floors to 0
                // but becomes 1. A cap of zero or less means no cap.
                desiredInjected = Mathf.Max(1, Mathf.FloorToInt(ownerCount * multiplier));
                if (countCap > 0)
                {
                    desiredInjected = Mathf.Min(desiredInjected, countCap);
                }
            }

            int targetWindow = Mathf.Max(0, desiredInjected - preExisting);

            if (targetWindow > removeWindow)
            {
                minionInventory.GiveItemPermanent(itemIndex, targetWindow - removeWindow);
                given[itemIndex] = targetWindow;
                return 1;
            }
            if (targetWindow < removeWindow)
            {
                minionInventory.RemoveItemPermanent(itemIndex, removeWindow - targetWindow);
                if (targetWindow > 0)
                {
                    given[itemIndex] = targetWindow;
                }
                else
                {
                    given.Remove(itemIndex);
                }
                return 1;
            }
            return 0;
        }

        // Remove anything we previously gave that is now blocked (blacklisted, hidden or of a
        // disallowed tier).
        // Only items still in `given` are touched (we gave them).
        private int RevokeBlockedItems(Inventory minionInventory)
        {
            if (given.Count == 0 || blockedItems.Count == 0)
            {
                return 0;
            }

            // Keys are collected first because removing from `given` while enumerating it would
            // throw.
            List<ItemIndex> toRemove = null;
            foreach (var kvp in given)
            {
                if (kvp.Value <= 0)
                {
                    continue;
                }
                if (blockedItems.Contains((int)kvp.Key))
                {
                    toRemove ??= new List<ItemIndex>();
                    toRemove.Add(kvp.Key);
                }
            }

            if (toRemove == null)
            {
                return 0;
            }

            int ops = 0;
            for (int i = 0; i < toRemove.Count; i++)
            {
                ItemIndex itemIndex = toRemove[i];
                int window = given[itemIndex];
                int current = minionInventory.GetItemCountPermanent(itemIndex);
                // This never removes more than is present, so copies from elsewhere stay even when
                // ours were already taken away.
                int remove = Mathf.Min(window, current);
                if (remove > 0)
                {
                    minionInventory.RemoveItemPermanent(itemIndex, remove);
                    ops++;
                }
                given.Remove(itemIndex);
            }
            return ops;
        }

        /// <summary>
        /// Only the owner's current equipment is copied. When the owner has none, the minion keeps
        /// whatever it holds. An equipment drone that already has equipment also keeps it.
        /// </summary>
        private void SyncEquipment(Inventory ownerInventory, Inventory minionInventory)
        {
            if (!ModConfig.InheritEquipment.Value)
            {
                return;
            }

            EquipmentIndex ownerEquipment = ownerInventory.currentEquipmentIndex;
            if (ownerEquipment == EquipmentIndex.None)
            {
                return;
            }

            if (ModConfig.IsSummonEquipment(ownerEquipment))
            {
                if (ModConfig.VerboseLogging.Value)
                {
                    SummonInheritancePlugin.Log.LogInfo("Blocked summon equipment from inheritance: "
                        + EquipmentCatalog.GetEquipmentDef(ownerEquipment).name);
                }
                return;
            }

            bool isEquipmentDrone = (MinionMaster != null && MinionMaster.bodyPrefab != null
                                     && MinionMaster.bodyPrefab.name.Contains("EquipmentDrone"))
                                    || MinionMaster.name.Contains("EquipmentDrone");

            if (!isEquipmentDrone || minionInventory.currentEquipmentIndex == EquipmentIndex.None)
            {
                if (minionInventory.currentEquipmentIndex != ownerEquipment)
                {
                    minionInventory.SetEquipmentIndex(ownerEquipment);
                }
            }
        }

        /// <summary>
        /// Blacklisted items are never given, and any given earlier are revoked. The ExtraLife
        /// variants are blocked unless InheritDios is on.
        /// </summary>
        private static bool IsBlacklisted(ItemDef itemDef)
        {
            if (itemDef.ContainsTag(ItemTag.CannotDuplicate))
            {
                return true;
            }
            if (ModConfig.IsSummonItem(itemDef))
            {
                if (ModConfig.VerboseLogging.Value)
                {
                    SummonInheritancePlugin.Log.LogInfo("Blocked summon item from inheritance: " + itemDef.name);
                }
                return true;
            }
            if (itemDef.name == "LunarPrimaryReplacement"
                || itemDef.name == "LunarSecondaryReplacement"
                || itemDef.name == "LunarUtilityReplacement"
                || itemDef.name == "LunarSpecialReplacement")
            {
                return true;
            }
            if (itemDef.name == "ExtraLife" || itemDef.name == "ExtraLifeVoid")
            {
                if (!ModConfig.InheritDios.Value)
                {
                    return true;
                }
            }
            if (itemDef.name == "Ghost")
            {
                return true;
            }
            if (ModConfig.IsItemBlacklisted(itemDef.name))
            {
                return true;
            }
            return false;
        }
    }
}
