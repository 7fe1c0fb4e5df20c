/*
 * Keeps one minion's permanent item stacks, and optionally its equipment, in line with its
 * owner's. Initialize stores both masters, registers the component in the plugin's list and runs a
 * first Sync; later Syncs come from the plugin's stage, inventory and resync handlers. Sync walks
 * every catalog item, computes a target stack from the owner's count, and gives or removes the
 * difference. It records in given how many copies it added, so removals never take more than it
 * gave. GetInheritedItemNames passes those recorded items to SummonWatcher as candidates when an
 * inheriting minion summons an ally.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SummonInheritanceFix
{
    public class MinionInheritanceSync : MonoBehaviour
    {
        /// <summary>
        /// IsBlacklisted refuses items carrying this tag before any other check.
        /// </summary>
        private const ItemTag CopyBlockedTag = (ItemTag)13;

        /// <summary>
        /// Per item, how many copies this component gave the minion and has not yet taken back. The
        /// minion's own copies are never counted here, and this is what caps every removal.
        /// </summary>
        private readonly Dictionary<ItemIndex, int> given = new Dictionary<ItemIndex, int>();
        /// <summary>
        /// Set for the duration of Sync, so a nested call on the same component returns at once
        /// instead of running the item pass again.
        /// </summary>
        private bool syncing;

        /// <summary>
        /// Builds a case-insensitive set of item names whose count in given is still positive.
        /// Entries at zero are skipped, and indices the catalog cannot resolve are dropped.
        /// </summary>
        public HashSet<string> GetInheritedItemNames()
        {
            HashSet<string> names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<ItemIndex, int> kvp in given)
            {
                if (kvp.Value > 0)
                {
                    ItemDef itemDef = ItemCatalog.GetItemDef(kvp.Key);
                    if (itemDef != null)
                    {
                        names.Add(itemDef.name);
                    }
                }
            }
            return names;
        }

        public CharacterMaster MinionMaster { get; private set; }
        public CharacterMaster OwnerMaster { get; private set; }

        /// <summary>
        /// Call this once, right after the component is added. Registering first puts it in the
        /// plugin's list, which the per-owner cap and every later resync read. The closing Sync
        /// hands out the starting items.
        /// </summary>
        public void Initialize(CharacterMaster minion, CharacterMaster owner)
        {
            MinionMaster = minion;
            OwnerMaster = owner;
            SummonInheritancePlugin.RegisterMinion(this);
            Sync();
        }

        /// <summary>
        /// Unity calls this when the component or its object is destroyed. Leaving the plugin's
        /// list frees a slot under the per-owner cap.
        /// </summary>
        private void OnDestroy()
        {
            SummonInheritancePlugin.UnregisterMinion(this);
        }

        /// <summary>
        /// Does anything only on the server, with the mod enabled and both masters and their
        /// inventories present. Otherwise it returns without touching either inventory.
        /// </summary>
        public void Sync()
        {
            if (syncing)
                return;

            if (!NetworkServer.active || !ModConfig.ModEnabled.Value ||
                MinionMaster == null || MinionMaster.inventory == null ||
                OwnerMaster == null || OwnerMaster.inventory == null)
            {
                return;
            }

            syncing = true;
            try
            {
                Inventory ownerInventory = OwnerMaster.inventory;
                Inventory minionInventory = MinionMaster.inventory;

                // The multiplier is clamped to 0.05..5, so a configured 10 becomes 5. A cap of
                // zero or below means no cap.
                float stackMult = Mathf.Clamp(ModConfig.ItemStackMultiplier.Value, 0.05f, 5f);
                int itemCap = ModConfig.ItemCountCap.Value;

                // sync items
                foreach (ItemIndex itemIndex in ItemCatalog.allItems)
                {
                    ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
                    if (itemDef == null)
                    {
                        continue;
                    }

                    // Check blacklist first
                    if (IsBlacklisted(itemDef))
                    {
                        // A blacklisted item this component gave is taken back, but never more
                        // than the minion still holds. For example, given 3 but holding 2 removes
                        // 2, and the record is dropped.
                        if (given.TryGetValue(itemIndex, out int givenCount))
                        {
                            if (givenCount > 0)
                            {
                                int currentMinionCount = minionInventory.GetItemCountPermanent(itemIndex);
                                int toRemove = Mathf.Min(givenCount, currentMinionCount);
                                if (toRemove > 0)
                                {
                                    minionInventory.RemoveItemPermanent(itemIndex, toRemove);
                                }
                                given.Remove(itemIndex);
                            }
                        }
                        continue;
                    }

                    // Tier-disallowed items count as not owned, so copies this component gave are
                    // taken back if a tier is switched off later.
                    // target stack = owner's count * multiplier (at least 1), respecting cap
                    int ownerCount = ModConfig.IsTierAllowed(itemDef) ? ownerInventory.GetItemCountPermanent(itemIndex) : 0;
                    int targetCount = 0;
                    if (ownerCount > 0)
                    {
                        // Example: owner 3 with multiplier 0.5 gives floor(1.5) = 1. Owner 1 with
                        // 0.5 gives floor(0.5) = 0, raised to 1. Owner 10 with multiplier 1 and
                        // cap 2 gives 2.
                        targetCount = Mathf.Max(1, Mathf.FloorToInt(ownerCount * stackMult));
                        if (itemCap > 0) targetCount = Mathf.Min(targetCount, itemCap);
                    }

                    // The target is compared with the minion's whole count, so items the minion
                    // had of its own count toward the target, but only copies this component gave
                    // are removed when the owner has fewer.
                    int minionCount = minionInventory.GetItemCountPermanent(itemIndex);
                    if (minionCount < targetCount)
                    {
                        minionInventory.GiveItemPermanent(itemIndex, targetCount - minionCount);
                        // An absent entry reads as 0, so the first gift creates the record.
                        given.TryGetValue(itemIndex, out int oldCount);
                        given[itemIndex] = oldCount + (targetCount - minionCount);
                    }
                    else if (minionCount > targetCount)
                    {
                        // Example: the minion holds 5, of which 3 were given, and the target drops
                        // to 1. toRemove = min(4, 3) = 3, leaving the minion with 2 and given at
                        // 0.
                        given.TryGetValue(itemIndex, out int oldCount);
                        // Capped at what this component gave, so the minion's own items stay.
                        int toRemove = Mathf.Min(minionCount - targetCount, oldCount);
                        if (toRemove > 0)
                        {
                            minionInventory.RemoveItemPermanent(itemIndex, toRemove);
                        }
                        given[itemIndex] = oldCount - toRemove;
                    }
                }

            // sync equipment
            if (ModConfig.InheritEquipment.Value)
            {
                // Only the owner's current equipment slot is read. When it is empty, nothing on
                // the minion changes, and equipment set here is not recorded in given.
                EquipmentIndex equipmentIndex = ownerInventory.currentEquipmentIndex;
                if (equipmentIndex != EquipmentIndex.None)
                {
                    // Check blacklist
                    if (ModConfig.IsSummonEquipment(equipmentIndex))
                    {
                        if (ModConfig.VerboseLogging.Value)
                        {
                            SummonInheritancePlugin.Log.LogInfo("Blocked summon equipment from inheritance: " + EquipmentCatalog.GetEquipmentDef(equipmentIndex).name);
                        }
                    }
                    else
                    {
                        // Equipment Drones that already carry equipment keep it
                        bool isEquipDrone = (MinionMaster.bodyPrefab != null && MinionMaster.bodyPrefab.name.Contains("EquipmentDrone")) ||
                                            MinionMaster.name.Contains("EquipmentDrone");

                        if (isEquipDrone && minionInventory.currentEquipmentIndex != EquipmentIndex.None)
                        {
                            // Don't sync owner's equipment to upgrade/overwrite the original one
                        }
                        else
                        {
                            if (minionInventory.currentEquipmentIndex != equipmentIndex)
                            {
                                minionInventory.SetEquipmentIndex(equipmentIndex);
                            }
                        }
                    }
                }
            }
            }
            finally
            {
                // Cleared in finally, so an exception inside the pass does not leave the component
                // refusing every later Sync.
                syncing = false;
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins. Only the summon-item check logs, and it
        /// does so on every Sync while verbose logging is on.
        /// </summary>
        private static bool IsBlacklisted(ItemDef itemDef)
        {
            // 1. Items carrying the copy-blocking tag never inherit
            if (itemDef.ContainsTag(CopyBlockedTag))
            {
                return true;
            }

            // 2. Explicit item name blacklist for items with non-standard summon mechanics
            if (ModConfig.IsSummonItem(itemDef))
            {
                if (ModConfig.VerboseLogging.Value)
                {
                    SummonInheritancePlugin.Log.LogInfo("Blocked summon item from inheritance: " + itemDef.name);
                }
                return true;
            }

            // 3. Hardcoded blacklist for specific items
            if (itemDef.name == "LunarPrimaryReplacement" ||
                itemDef.name == "LunarSecondaryReplacement" ||
                itemDef.name == "LunarUtilityReplacement" ||
                itemDef.name == "LunarSpecialReplacement")
            {
                return true;
            }

            // These two names are blocked only while InheritDios is off. When it is on, they fall
            // through to the config-string check.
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

            // 4. Dynamic blacklist from config string
            if (ModConfig.IsItemBlacklisted(itemDef.name))
            {
                return true;
            }

            return false;
        }
    }
}
