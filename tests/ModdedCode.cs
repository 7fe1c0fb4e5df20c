/*
 * Supplies the code the summon-loop protection inspects: ItemBehavior subclasses whose private
 * Spawn methods call spawn entry points, and static callers that summon while running. The
 * start-up scan reads the behaviours' method bodies, and the watcher attributes live summons by
 * looking at the callers on the stack. NoInlining keeps each such caller as its own stack frame.
 * The ItemDef fields on LanternItem and CrowdItems are set by the tests before they call Summon.
 */
using System;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

// Input for the summon-loop protection: code as another mod would write it. The scanner and the
// watcher read it; every verdict comes from the plug-in.
namespace SummonInheritanceFix.Tests.Modded
{
    // Spawn entry points, matched by their simple names.
    public class CharacterSpawnCard
    {
        /// <summary>
        /// The body is empty; only the call to it from a behaviour matters.
        /// </summary>
        public void Spawn()
        {
        }
    }

    /// <summary>
    /// Passing this type marks a spawn as an interactable rather than a character.
    /// </summary>
    public class InteractableSpawnCard
    {
    }

    public static class DirectorCore
    {
        /// <summary>
        /// The argument is typed object, so what kind of card a call passes is what tells the
        /// spawns apart.
        /// </summary>
        public static void TrySpawnObject(object card)
        {
        }
    }

    /// <summary>
    /// Marks a static getter that returns the ItemDef a behaviour belongs to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ItemDefAssociationAttribute : Attribute
    {
    }

    public static class Spawner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CharacterMaster Ally(CharacterBody summoner)
        {
            // The summoner's body object is passed so the summon can be traced to that body.
            return new MasterSummon { masterPrefab = new GameObject("AllyMaster"), summonerBodyObject = summoner.gameObject }.Perform();
        }
    }

    // Reads its own ItemDef field where it summons.
    public static class LanternItem
    {
        public static ItemDef itemDef;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CharacterMaster Summon(CharacterBody body)
        {
            // Returns null when the master holds no permanent copies of the item.
            return body.master.inventory.GetItemCountPermanent(itemDef.itemIndex) > 0 ? Spawner.Ally(body) : null;
        }
    }

    // Reads five ItemDef fields where it summons.
    public static class CrowdItems
    {
        public static ItemDef first, second, third, fourth, fifth;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CharacterMaster Summon(CharacterBody body)
        {
            Inventory inventory = body.master.inventory;
            // Any of the five items held is enough to summon.
            int held = inventory.GetItemCountPermanent(first.itemIndex) + inventory.GetItemCountPermanent(second.itemIndex)
                + inventory.GetItemCountPermanent(third.itemIndex) + inventory.GetItemCountPermanent(fourth.itemIndex)
                + inventory.GetItemCountPermanent(fifth.itemIndex);
            return held > 0 ? Spawner.Ally(body) : null;
        }
    }

    // Summons through a helper, so the start-up scan sees no spawn call in it.
    public class BannerBehavior : CharacterBody.ItemBehavior
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CharacterMaster Fire() => Spawner.Ally(body);
    }

    public class BeaconBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// A direct summon, tied to the Beacon item.
        /// </summary>
        private void Spawn() => new MasterSummon().Perform();
    }

    public class TotemBehavior : CharacterBody.ItemBehavior
    {
        public CharacterSpawnCard card;

        /// <summary>
        /// A character card spawn, which counts as an ally spawn.
        /// </summary>
        private void Spawn() => card.Spawn();
    }

    public class AltarBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// Passes null, so the call carries no card evidence either way.
        /// </summary>
        private void Spawn() => DirectorCore.TrySpawnObject(null);
    }

    public class ShrineBehavior : CharacterBody.ItemBehavior
    {
        public InteractableSpawnCard card;

        /// <summary>
        /// Passes only an interactable card, so no ally is spawned.
        /// </summary>
        private void Spawn() => DirectorCore.TrySpawnObject(card);
    }

    public class KennelBehavior : CharacterBody.ItemBehavior
    {
        public InteractableSpawnCard kennel;
        public CharacterSpawnCard keeper;

        private void Spawn()
        {
            // An interactable and a character card together; the character card makes it an ally
            // spawn.
            DirectorCore.TrySpawnObject(kennel);
            DirectorCore.TrySpawnObject(keeper);
        }
    }

    public class ZapBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// The only link from this behaviour to its item, found through the attribute.
        /// </summary>
        [ItemDefAssociation]
        private static ItemDef GetItemDef() => ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Zapper"));

        private void Spawn() => new MasterSummon().Perform();
    }

    public class OrbItem
    {
        /// <summary>
        /// The static instance through which the nested Behavior's item is reached.
        /// </summary>
        public static OrbItem instance = new OrbItem();

        public ItemDef itemDef => ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Orb"));

        public class Behavior : CharacterBody.ItemBehavior
        {
            private void Spawn() => new MasterSummon().Perform();
        }
    }

    // Spawns allies, but no item can be found for it.
    public class MysteryBehavior : CharacterBody.ItemBehavior
    {
        private void Spawn() => new MasterSummon().Perform();
    }
}
