/*
 * Builds a small game world for tests, then offers helpers that step frames and read or change
 * inventories by item codename. The world is a content pack of tier, item and equipment defs, a
 * plug-in instance, a run, a stage and a spawned player master. Boot first tears down the previous
 * world through Shutdown, then creates the plug-in, runs the caller's settings, loads the content,
 * turns the server on and spawns the player. The other helpers expect Boot to have run, because
 * they read the catalogs that Boot fills and default to Player. Plugin, Player and Log are static
 * and replaced on every Boot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RiskOfOptions;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

// The tests share the plug-in's and the stand-ins' static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SummonInheritanceFix.Tests
{
    /// <summary>
    /// Plays the host's part as the example does: BepInEx loads the plug-in, the game loads its
    /// content, starts a run and a stage, and a player joins. Items are reached by codename so that
    /// test methods hold no ItemDef fields, which the summon watcher would read as evidence.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// One frame at 60 frames per second, about 0.0167 seconds; Frames steps by this unless
        /// told otherwise.
        /// </summary>
        public const float Frame = 1f / 60f;

        /// <summary>
        /// Tiers 20 and 21 are plain numbers; only 20 has a tier def. Needle, ExtraLifeVoid and
        /// Scrap also use tiers with no tier def here. Only Comet, Wisp and Egg carry name tokens,
        /// Marker is the only hidden item, and Unique is the only tagged one.
        /// </summary>
        private static readonly ContentPack Content = new ContentPack
        {
            itemTierDefs = new[]
            {
                Tier("Tier1Def", ItemTier.Tier1), Tier("Tier2Def", ItemTier.Tier2), Tier("Tier3Def", ItemTier.Tier3),
                Tier("LunarDef", ItemTier.Lunar), Tier("BossDef", ItemTier.Boss), Tier("RelicDef", (ItemTier)20)
            },
            itemDefs = new[]
            {
                Item("Syringe", ItemTier.Tier1), Item("Hoof", ItemTier.Tier1), Item("Feather", ItemTier.Tier2),
                Item("Behemoth", ItemTier.Tier3), Item("Knurl", ItemTier.Boss), Item("Meteor", ItemTier.Lunar),
                Item("Needle", ItemTier.VoidTier1), Item("Relic", (ItemTier)20), Item("Oddity", (ItemTier)21),
                Item("Marker", ItemTier.Tier1, hidden: true), Item("Scrap", ItemTier.NoTier),
                Item("Unique", ItemTier.Tier1, ItemTag.CannotDuplicate), Item("BeetleGland", ItemTier.Boss),
                Item("LunarPrimaryReplacement", ItemTier.Lunar), Item("Ghost", ItemTier.Tier1),
                Item("ExtraLife", ItemTier.Tier3), Item("ExtraLifeVoid", ItemTier.VoidTier3),
                Item("Spark", ItemTier.Tier1), Item("Comet", ItemTier.Tier2, token: "ITEM_COMET_NAME"),
                Item("Wisp", ItemTier.Tier2, token: "ITEM_WISP_NAME"),
                Item("Lantern", ItemTier.Tier1), Item("Banner", ItemTier.Tier1), Item("Beacon", ItemTier.Tier2),
                Item("Totem", ItemTier.Tier2), Item("Altar", ItemTier.Tier2), Item("Shrine", ItemTier.Tier2),
                Item("Zapper", ItemTier.Tier2), Item("Orb", ItemTier.Tier2), Item("Kennel", ItemTier.Tier2)
            },
            equipmentDefs = new[]
            {
                new EquipmentDef { name = "Fruit" }, new EquipmentDef { name = "Missile" },
                new EquipmentDef { name = "DroneBackup" }, new EquipmentDef { name = "Egg", nameToken = "EQUIPMENT_EGG_NAME" }
            }
        };

        public static SummonInheritancePlugin Plugin;
        public static CharacterMaster Player;
        /// <summary>
        /// Holds everything written to the console since the latest Boot.
        /// </summary>
        public static StringWriter Log;

        /// <summary>
        /// Starts the game afresh with the plug-in loaded. <paramref name="settings"/> runs between the
        /// plug-in's load and the content's, as a config file read at start-up would.
        /// </summary>
        public static void Boot(Action settings = null, bool riskOfOptions = true)
        {
            // Clearing first keeps objects, patches, option entries and config tables from an
            // earlier test out of this one.
            Shutdown();
            Log = new StringWriter();
            // Each Boot gets a new writer, so a test reads only what was printed during its own
            // game.
            Console.SetOut(Log);
            if (riskOfOptions)
            {
                // The entry makes Risk of Options look installed; with false the table stays
                // empty, since Shutdown cleared it.
                Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
            }
            // The plug-in is created after the Risk of Options entry is set, so anything it checks
            // when added already sees that entry.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<SummonInheritancePlugin>();
            settings?.Invoke();
            ContentManager.Load(Content);
            // The server is switched on before the run starts and the player spawns, so both go
            // through the server side.
            NetworkServer.active = true;
            StartRun();
            GameObject playerObject = new GameObject("PlayerMaster");
            playerObject.AddComponent<PlayerCharacterMasterController>();
            Player = playerObject.AddComponent<CharacterMaster>();
            Player.teamIndex = TeamIndex.Player;
            Player.SpawnBody();
            // One step lets work queued during start-up run before the test acts.
            Frames(1);
        }

        public static Run StartRun()
        {
            // Each call adds a new run and stage; the run is returned so a test can hold it after
            // a restart.
            Run run = new GameObject("Run").AddComponent<Run>();
            new GameObject("Stage").AddComponent<Stage>();
            return run;
        }

        // Ends the last game: the world goes, the plug-in's coroutines run out, then BepInEx and
        // the game let go of the plug-in and the content.
        private static void Shutdown()
        {
            // Every object in the scene goes, except the plug-in's, which must outlive its
            // coroutines.
            foreach (Object found in Object.FindObjectsOfType(typeof(Transform)))
            {
                GameObject go = ((Transform)found).gameObject;
                if (Plugin == null || go != Plugin.gameObject)
                {
                    Object.Destroy(go);
                }
            }
            // Two steps let the destroys take effect and the coroutines run out before the plug-in
            // itself is removed.
            Frames(2);
            if (Plugin != null)
            {
                Object.Destroy(Plugin.gameObject);
            }
            // Removes the watcher's patches so the next Boot does not stack a second set on top.
            new Harmony("com.SummonInheritanceFix.Fork.watcher").UnpatchAll("com.SummonInheritanceFix.Fork.watcher");
            Chainloader.PluginInfos.Clear();
            // The options registry and the tier config tables are static, so they would keep the
            // last game's entries without these clears.
            ModSettingsManager.Descriptions.Clear();
            ModSettingsManager.Icons.Clear();
            ModSettingsManager.Options.Clear();
            ModConfig.TierConfigs.Clear();
            ModConfig.TierDefNameConfigs.Clear();
            Language.currentLanguageName = "en";
            // Content is unloaded last, after everything that might read the catalogs is gone.
            ContentManager.Unload();
            NetworkServer.active = false;
        }

        public static void Frames(int count, float seconds = Frame)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Step(seconds);
            }
        }

        /// <summary>A minion master of the player's team, owned by <paramref name="owner"/> (the player by default).</summary>
        public static CharacterMaster Minion(string masterName, string bodyPrefab = null, CharacterMaster owner = null, Action<CharacterMaster> before = null)
        {
            // The master joins the player's team before any owner is set.
            CharacterMaster master = new GameObject(masterName).AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            if (bodyPrefab != null)
            {
                // A bare named object stands in for the body prefab; with no name given the master
                // has none.
                master.bodyPrefab = new GameObject(bodyPrefab);
            }
            // The hook runs before SetOwner, so items or equipment it adds are already present
            // when ownership changes.
            before?.Invoke(master);
            master.minionOwnership.SetOwner(owner ?? Player);
            return master;
        }

        public static ItemIndex Index(string item) => ItemCatalog.FindItemIndex(item);

        public static ItemDef Def(string item) => ItemCatalog.GetItemDef(Index(item));

        /// <summary>
        /// Give, Take and Count work on permanent counts only.
        /// </summary>
        public static void Give(CharacterMaster master, string item, int count = 1) => master.inventory.GiveItemPermanent(Index(item), count);

        public static void Take(CharacterMaster master, string item, int count = 1) => master.inventory.RemoveItemPermanent(Index(item), count);

        public static int Count(CharacterMaster master, string item) => master.inventory.GetItemCountPermanent(Index(item));

        public static void Equip(CharacterMaster master, string equipment) => master.inventory.SetEquipmentIndex(EquipmentCatalog.FindEquipmentIndex(equipment));

        public static string Equipment(CharacterMaster master)
        {
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(master.inventory.currentEquipmentIndex);
            // Returns null when the current index has no def, as for a master with nothing
            // equipped.
            return def != null ? def.name : null;
        }

        /// <summary>Item codenames the master holds, with counts, in catalog order.</summary>
        public static string Items(CharacterMaster master)
        {
            List<string> held = new List<string>();
            // Walks the catalog in index order, so a master with two Syringes and a Feather yields
            // "Syringe 2, Feather 1".
            foreach (ItemIndex index in ItemCatalog.allItems)
            {
                int count = master.inventory.GetItemCountPermanent(index);
                if (count > 0)
                {
                    held.Add(ItemCatalog.GetItemDef(index).name + " " + count);
                }
            }
            // Returns an empty string when the master holds nothing.
            return string.Join(", ", held);
        }

        private static ItemTierDef Tier(string name, ItemTier tier) => new ItemTierDef { name = name, tier = tier };

        private static ItemDef Item(string name, ItemTier tier, ItemTag tag = 0, bool hidden = false, string token = null)
        {
            // A zero tag gives an empty tag array; any other tag gives a one-element array.
            return new ItemDef { name = name, tier = tier, hidden = hidden, nameToken = token, tags = tag != 0 ? new[] { tag } : new ItemTag[0] };
        }
    }
}
