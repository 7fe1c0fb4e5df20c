/*
 * Each test boots the host with chosen settings, gives or takes the player's items, spawns minions
 * and advances frames before reading minion inventories. Settings changed inside the Boot callback
 * are in force before any minion exists. The short Frames calls give the plug-in's work time to
 * finish before each assertion.
 */
using RoR2;
using UnityEngine;
using Xunit;
using static SummonInheritanceFix.Tests.Host;

namespace SummonInheritanceFix.Tests
{
    // The attach and sync jobs, driven by the game's events as the plug-in receives them.
    public class SyncTests
    {
        [Fact]
        public void MinionInheritsScaledCappedItemsAndEquipmentOnSpawn()
        {
            // The multiplier and cap are set in the callback so they already apply when the drone
            // spawns.
            Boot(() =>
            {
                ModConfig.ItemStackMultiplier.Value = 0.5f;
                ModConfig.ItemCountCap.Value = 3;
            });
            Give(Player, "Syringe", 10);
            Give(Player, "Hoof", 4);
            Give(Player, "Feather");
            Equip(Player, "Fruit");

            CharacterMaster drone = Minion("Drone1Master", "Drone1Body");
            Frames(3);

            // Syringe 10 × 0.5 = 5 is capped to 3, Hoof 4 × 0.5 = 2 stays under the cap, and
            // Feather's 1 × 0.5 = 0.5 is expected to come out as 1, not 0.
            Assert.Equal("Syringe 3, Hoof 2, Feather 1", Items(drone));
            Assert.Equal("Fruit", Equipment(drone));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OwnerItemChangesReachEveryMinionOnlyWithLiveSync(bool liveSync)
        {
            Boot(() => ModConfig.LiveSync.Value = liveSync);
            Give(Player, "Syringe", 2);
            CharacterMaster first = Minion("Drone1Master");
            CharacterMaster second = Minion("Drone2Master");
            Frames(3);

            Give(Player, "Feather");
            Take(Player, "Syringe");
            Frames(4);

            // With live sync, the Feather is added and one of the two Syringes is removed. Without
            // it, the drones keep what they got at spawn.
            string expected = liveSync ? "Syringe 1, Feather 1" : "Syringe 2";
            Assert.Equal(expected, Items(first));
            Assert.Equal(expected, Items(second));
        }

        [Fact]
        public void ManyChangesArePacedAcrossFramesAndAllArrive()
        {
            Boot(() =>
            {
                // With one item change and one minion sync allowed per frame, three items for
                // three drones must arrive over several frames.
                ModConfig.MaxItemChangesPerFrame.Value = 1;
                ModConfig.MaxMinionSyncsPerFrame.Value = 1;
            });
            CharacterMaster[] drones = { Minion("Drone1Master"), Minion("Drone2Master"), Minion("Drone3Master") };
            Frames(3);

            Give(Player, "Syringe");
            Give(Player, "Hoof");
            Give(Player, "Feather");
            int given = 0;
            for (int frame = 0; frame < 20; frame++)
            {
                Frames(1);
                int now = Given(drones);
                // No single frame may deliver more than one item across all drones, and the total
                // must never go down.
                Assert.InRange(now - given, 0, 1);
                given = now;
            }

            // Three items reach each of three drones, 3 × 3 = 9, within the twenty frames.
            Assert.Equal(9, given);
        }

        [Fact]
        public void StageStartResyncsEveryLiveMinion()
        {
            // Live sync is off, so the Feather can reach the drone only through the stage-start
            // resync.
            Boot(() => ModConfig.LiveSync.Value = false);
            CharacterMaster drone = Minion("Drone1Master");
            Frames(3);
            Give(Player, "Feather");
            Frames(3);
            // Empty because the player held nothing when the drone spawned.
            Assert.Equal("", Items(drone));

            // Adding a Stage component is what brings on the stage start in this test.
            new GameObject("Stage").AddComponent<Stage>();
            Frames(3);

            Assert.Equal("Feather 1", Items(drone));
        }

        [Fact]
        public void RunEndAndStartClearAllState()
        {
            // With a cap of one inheriting minion per owner, the fresh drone inherits only if the
            // old run's count was cleared.
            Boot(() => ModConfig.MaxInheritingMinionsPerOwner.Value = 1);
            CharacterMaster old = Minion("Drone1Master");
            Frames(3);

            Object.Destroy(Run.instance.gameObject);
            StartRun();
            Frames(1);
            Give(Player, "Feather");
            CharacterMaster fresh = Minion("Drone2Master");
            Frames(4);

            // The old run's minion is no longer followed, and the per-owner cap counts afresh.
            Assert.Equal("", Items(old));
            Assert.Equal("Feather 1", Items(fresh));
        }

        [Theory]
        [InlineData("blacklist", "Feather 1, Marker 1")]
        [InlineData("tier", "Feather 1")]
        [InlineData("hidden", "Syringe 2, Feather 1")]
        public void AHeldItemThatStopsBeingEligibleLeavesMinionsWithoutAPickUp(string setting, string expected)
        {
            // Hidden items are turned on first so Marker is inherited at spawn, and the hidden
            // case can then turn them off.
            Boot(() => ModConfig.InheritHiddenItems.Value = true);
            Give(Player, "Syringe", 2);
            Give(Player, "Feather");
            Give(Player, "Marker");
            CharacterMaster drone = Minion("Drone1Master");
            Frames(3);
            Assert.Equal("Syringe 2, Feather 1, Marker 1", Items(drone));

            // Each case makes a held item ineligible without the player picking anything up. The
            // expected strings show which stacks the drone then loses.
            if (setting == "blacklist")
            {
                // Appended after a comma so the items already listed stay blacklisted.
                ModConfig.BlacklistedItems.Value += ", Syringe";
            }
            else if (setting == "tier")
            {
                ModConfig.TierConfigs[ItemTier.Tier1].Value = false;
            }
            else
            {
                ModConfig.InheritHiddenItems.Value = false;
            }
            Frames(3);

            Assert.Equal(expected, Items(drone));
        }

        /// <summary>
        /// Sums the counts of the three given items over all drones. Each was given once, so every
        /// delivery adds exactly one.
        /// </summary>
        private static int Given(CharacterMaster[] drones)
        {
            int total = 0;
            foreach (CharacterMaster drone in drones)
            {
                total += Count(drone, "Syringe") + Count(drone, "Hoof") + Count(drone, "Feather");
            }
            return total;
        }
    }
}
