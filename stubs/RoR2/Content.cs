// Stand-in for the game's content (RoR2.dll): item, tier and equipment definitions, their
// catalogs, and the content loading that fills them. Not the real game.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    public enum EquipmentIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier,
        VoidTier1,
        VoidTier2,
        VoidTier3,
        VoidBoss
    }

    public enum ItemTag
    {
        CannotDuplicate = 1
    }

    public class ItemDef
    {
        public string name;
        public string nameToken;
        public ItemTier tier;
        public bool hidden;
        public ItemTag[] tags = new ItemTag[0];

        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;

        public bool ContainsTag(ItemTag tag) => Array.IndexOf(tags, tag) >= 0;
    }

    public class ItemTierDef
    {
        public string name;
        public ItemTier tier;
    }

    public class EquipmentDef
    {
        public string name;
        public string nameToken;

        public EquipmentIndex equipmentIndex { get; internal set; } = EquipmentIndex.None;
    }

    // Runs callbacks once the resource is available, at once if it already is.
    public class ResourceAvailability
    {
        private Action onAvailable;
        private bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
            }
            else
            {
                onAvailable += callback;
            }
        }

        internal void MakeAvailable()
        {
            available = true;
            Action callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }

        internal void Reset() => available = false;
    }

    public static class ItemCatalog
    {
        internal static ItemDef[] itemDefs = new ItemDef[0];

        public static readonly ResourceAvailability availability = new ResourceAvailability();

        public static IEnumerable<ItemIndex> allItems
        {
            get
            {
                for (int i = 0; i < itemDefs.Length; i++)
                {
                    yield return (ItemIndex)i;
                }
            }
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex)
        {
            return itemIndex >= 0 && (int)itemIndex < itemDefs.Length ? itemDefs[(int)itemIndex] : null;
        }

        public static ItemIndex FindItemIndex(string name) => Array.Find(itemDefs, def => def.name == name)?.itemIndex ?? ItemIndex.None;
    }

    public static class ItemTierCatalog
    {
        internal static ItemTierDef[] tierDefs = new ItemTierDef[0];

        public static readonly ResourceAvailability availability = new ResourceAvailability();

        public static IEnumerable<ItemTierDef> allItemTierDefs => tierDefs;

        public static ItemTierDef GetItemTierDef(ItemTier tier) => Array.Find(tierDefs, def => def.tier == tier);
    }

    public static class EquipmentCatalog
    {
        internal static EquipmentDef[] equipmentDefs = new EquipmentDef[0];

        public static readonly ResourceAvailability availability = new ResourceAvailability();

        public static int equipmentCount => equipmentDefs.Length;

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex)
        {
            return equipmentIndex >= 0 && (int)equipmentIndex < equipmentDefs.Length ? equipmentDefs[(int)equipmentIndex] : null;
        }

        public static EquipmentIndex FindEquipmentIndex(string name) => Array.Find(equipmentDefs, def => def.name == name)?.equipmentIndex ?? EquipmentIndex.None;
    }
}

namespace RoR2.ContentManagement
{
    public class ContentPack
    {
        public ItemTierDef[] itemTierDefs = new ItemTierDef[0];
        public ItemDef[] itemDefs = new ItemDef[0];
        public EquipmentDef[] equipmentDefs = new EquipmentDef[0];
    }

    public static class ContentManager
    {
        // Fills the catalogs, indexing the defs in the order given, and makes them available:
        // tiers first, then items, then equipment.
        public static void Load(ContentPack pack)
        {
            ItemTierCatalog.tierDefs = pack.itemTierDefs;
            ItemTierCatalog.availability.MakeAvailable();
            for (int i = 0; i < pack.itemDefs.Length; i++)
            {
                pack.itemDefs[i].itemIndex = (ItemIndex)i;
            }
            ItemCatalog.itemDefs = pack.itemDefs;
            ItemCatalog.availability.MakeAvailable();
            for (int i = 0; i < pack.equipmentDefs.Length; i++)
            {
                pack.equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
            }
            EquipmentCatalog.equipmentDefs = pack.equipmentDefs;
            EquipmentCatalog.availability.MakeAvailable();
        }

        // Empties the catalogs, for a host that starts the game again.
        public static void Unload()
        {
            ItemTierCatalog.tierDefs = new ItemTierDef[0];
            ItemCatalog.itemDefs = new ItemDef[0];
            EquipmentCatalog.equipmentDefs = new EquipmentDef[0];
            ItemTierCatalog.availability.Reset();
            ItemCatalog.availability.Reset();
            EquipmentCatalog.availability.Reset();
        }
    }
}
