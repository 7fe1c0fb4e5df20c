// Does the host's part that BepInEx and the game do in a real install: loads the plug-in, the
// content and a run, then lets a player's drone follow the player's items.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace SummonInheritanceFix.Example
{
    public static class Program
    {
        public static void Main()
        {
            Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
            new GameObject("BepInEx_Manager").AddComponent<SummonInheritancePlugin>();

            ItemDef syringe = new ItemDef { name = "Syringe", tier = ItemTier.Tier1 };
            ItemDef feather = new ItemDef { name = "Feather", tier = ItemTier.Tier2 };
            ItemDef behemoth = new ItemDef { name = "Behemoth", tier = ItemTier.Tier3 };
            EquipmentDef fruit = new EquipmentDef { name = "Fruit" };
            ContentManager.Load(new ContentPack
            {
                itemTierDefs = new[]
                {
                    new ItemTierDef { name = "Tier1Def", tier = ItemTier.Tier1 },
                    new ItemTierDef { name = "Tier2Def", tier = ItemTier.Tier2 },
                    new ItemTierDef { name = "Tier3Def", tier = ItemTier.Tier3 }
                },
                itemDefs = new[] { syringe, feather, behemoth },
                equipmentDefs = new[] { fruit }
            });

            NetworkServer.active = true;
            new GameObject("Run").AddComponent<Run>();
            new GameObject("Stage").AddComponent<Stage>();
            Frames(1);

            GameObject playerObject = new GameObject("PlayerMaster");
            playerObject.AddComponent<PlayerCharacterMasterController>();
            CharacterMaster player = playerObject.AddComponent<CharacterMaster>();
            player.teamIndex = TeamIndex.Player;
            player.inventory.GiveItemPermanent(syringe.itemIndex, 2);
            player.inventory.GiveItemPermanent(feather.itemIndex);
            player.inventory.SetEquipmentIndex(fruit.equipmentIndex);
            player.SpawnBody();

            CharacterMaster drone = new GameObject("Drone1Master").AddComponent<CharacterMaster>();
            drone.teamIndex = TeamIndex.Player;
            drone.bodyPrefab = new GameObject("Drone1Body");
            drone.minionOwnership.SetOwner(player);
            Frames(5);
            Print("after spawn", drone);

            player.inventory.GiveItemPermanent(behemoth.itemIndex);
            Frames(5);
            Print("after the pick-up", drone);
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Step(1f / 60f);
            }
        }

        private static void Print(string when, CharacterMaster drone)
        {
            List<string> items = new List<string>();
            foreach (ItemIndex index in ItemCatalog.allItems)
            {
                int count = drone.inventory.GetItemCountPermanent(index);
                if (count > 0)
                {
                    items.Add(ItemCatalog.GetItemDef(index).name + " x" + count);
                }
            }
            EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(drone.inventory.currentEquipmentIndex);
            Console.WriteLine("Drone " + when + ": items [" + string.Join(", ", items) + "], equipment "
                + (equipment != null ? equipment.name : "none"));
        }
    }
}
