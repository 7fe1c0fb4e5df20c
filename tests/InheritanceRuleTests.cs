/*
 * Runs the plug-in's inheritance rules end to end: each test boots a fresh host, gives the player
 * items or equipment, spawns minions, runs a few frames so the attach and sync jobs act, then
 * reads the minions' inventories. Settings are changed either in the Boot callback, before the
 * plug-in starts, or between frames, which shows that later syncs pick up new values without a
 * restart. The private helpers set up minion bodies, switch the nine category settings by
 * reflection and count repeated log warnings.
 */
using System;
using BepInEx.Configuration;
using RoR2;
using Xunit;
using static SummonInheritanceFix.Tests.Host;

namespace SummonInheritanceFix.Tests
{
    // The rules the attach and sync jobs rest on: who inherits, which items, the bookkeeping of
    // what was given, and equipment.
    public class InheritanceRuleTests
    {
        /// <summary>
        /// Names of public static bool entries on ModConfig that SetCategories looks up by
        /// reflection; a name with no matching field makes GetField return null and the test throw.
        /// </summary>
        private static readonly string[] Categories =
        {
            "InheritBackupDrones", "InheritDronesAndTurrets", "InheritBeetleGuards", "InheritAurelionite", "InheritSolusProbes",
            "InheritSquidTurrets", "InheritGhosts", "InheritDevoted", "InheritOtherMinions"
        };

        [Fact]
        public void OnlyMinionsOwnedByAnotherPlayerMasterInherit()
        {
            Boot();
            Give(Player, "Syringe");
            // A bare master on the monster team with no owner at all; it must stay empty.
            CharacterMaster monster = new UnityEngine.GameObject("LemurianMaster").AddComponent<CharacterMaster>();
            monster.teamIndex = TeamIndex.Monster;
            CharacterMaster selfOwned = Minion("Drone1Master");
            // Owned by itself, so its owner exists but is not a different player master.
            selfOwned.minionOwnership.SetOwner(selfOwned);
            CharacterMaster drone = Minion("Drone2Master");
            // Owned by a minion rather than by the player, so only the player's direct minions
            // qualify.
            CharacterMaster minionOfMinion = Minion("Drone3Master", owner: drone);
            Frames(4);

            // Items gives an empty string for an empty inventory and "Name count" pairs otherwise.
            Assert.Equal("", Items(monster));
            Assert.Equal("", Items(selfOwned));
            Assert.Equal("", Items(minionOfMinion));
            Assert.Equal("Syringe 1", Items(drone));
        }

        /// <summary>
        /// One row is refused by its master name alone, the other is a generic master refused by
        /// its walker-turret body.
        /// </summary>
        [Theory]
        [InlineData("EngiTurretMaster", null)]
        [InlineData("Minion1Master", "EngiWalkerTurretBody")]
        public void EngineerTurretsNeverInherit(string master, string body)
        {
            Boot();
            Give(Player, "Syringe");
            CharacterMaster turret = Minion(master, body);
            Frames(3);

            Assert.Equal("", Items(turret));
        }

        // Each row names a minion of one category and that category's setting. With only that
        // setting on the minion inherits; with only that one off it does not, whichever earlier or
        // later category its names also touch.
        [Theory]
        [InlineData("DroneBackupMaster", null, CharacterBody.BodyFlags.None, null, "InheritBackupDrones")]
        [InlineData("Drone1Master", null, CharacterBody.BodyFlags.None, null, "InheritDronesAndTurrets")]
        [InlineData("Minion1Master", "Turret1Body", CharacterBody.BodyFlags.None, null, "InheritDronesAndTurrets")]
        [InlineData("Minion1Master", null, CharacterBody.BodyFlags.Drone, null, "InheritDronesAndTurrets")]
        [InlineData("Minion1Master", null, CharacterBody.BodyFlags.Turret, null, "InheritDronesAndTurrets")]
        [InlineData("BeetleGuardAllyMaster", null, CharacterBody.BodyFlags.None, null, "InheritBeetleGuards")]
        [InlineData("Minion1Master", "TitanGoldBody", CharacterBody.BodyFlags.None, null, "InheritAurelionite")]
        [InlineData("RoboBallBuddyMaster", null, CharacterBody.BodyFlags.None, null, "InheritSolusProbes")]
        [InlineData("SquidTurretMaster", "SquidTurretBody", CharacterBody.BodyFlags.None, null, "InheritSquidTurrets")]
        [InlineData("Minion1Master", null, CharacterBody.BodyFlags.None, "Ghost", "InheritGhosts")]
        [InlineData("Minion1Master", null, CharacterBody.BodyFlags.Devotion, null, "InheritDevoted")]
        [InlineData("Minion1Master", "LemurianBruiserBody", CharacterBody.BodyFlags.None, null, "InheritDevoted")]
        [InlineData("Minion1Master", "WispBody", CharacterBody.BodyFlags.None, null, "InheritOtherMinions")]
        public void EachCategoryFollowsItsOwnSetting(string master, string body, CharacterBody.BodyFlags flags, string held, string setting)
        {
            Boot();
            Give(Player, "Syringe");

            // Every other category off and only this one on, so the minion can inherit only
            // through this row's setting.
            SetCategories(others: false, setting, true);
            // Flags and the held item are applied in the before hook, so they are in place when
            // the plug-in first examines the minion. For example, the LemurianBruiserBody row
            // inherits with only InheritDevoted on, and gets 0 with only InheritDevoted off even
            // though InheritOtherMinions is then on.
            CharacterMaster allowed = Minion(master, body, before: m => Prepare(m, flags, held));
            Frames(3);
            SetCategories(others: true, setting, false);
            CharacterMaster refused = Minion(master, body, before: m => Prepare(m, flags, held));
            Frames(3);

            Assert.Equal(1, Count(allowed, "Syringe"));
            Assert.Equal(0, Count(refused, "Syringe"));
        }

        [Fact]
        public void NoInheritMarkerBlocksInheritance()
        {
            Boot();
            Give(Player, "Syringe");
            // The marker is added in the before hook, so it is already present when the plug-in
            // first sees the master.
            CharacterMaster marked = Minion("Drone1Master", before: m => m.gameObject.AddComponent<NoInheritMarker>());
            Frames(3);

            Assert.Equal("", Items(marked));
        }

        [Fact]
        public void PerOwnerCapLimitsInheritingMinionsAndWarnsOncePerTenSeconds()
        {
            // Cap of two inheriting minions per owner, set before start-up.
            Boot(() => ModConfig.MaxInheritingMinionsPerOwner.Value = 2);
            // One long frame first, so more than the ten-second warning interval has passed before
            // the first refusal.
            Frames(1, 11f);
            Give(Player, "Syringe");
            // Spawned together: the first two fill the cap of two, the third gets nothing.
            CharacterMaster[] drones = { Minion("Drone1Master"), Minion("Drone2Master"), Minion("Drone3Master") };
            Frames(3);
            CharacterMaster late = Minion("Drone4Master");
            Frames(3);

            // The fourth minion, spawned later, is refused too; slots do not free up while the
            // first two live.
            Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { Count(drones[0], "Syringe"), Count(drones[1], "Syringe"), Count(drones[2], "Syringe"), Count(late, "Syringe") });
            // Two refusals inside one window give a single warning.
            Assert.Equal(1, Occurrences(Log.ToString(), "cap (2) reached"));

            // Ten more seconds pass, so the next refusal warns again and the count reaches two.
            Frames(1, 10f);
            Minion("Drone5Master");
            Frames(3);
            Assert.Equal(2, Occurrences(Log.ToString(), "cap (2) reached"));

            // Zero turns the cap off, and the change applies to the next minion without a restart.
            ModConfig.MaxInheritingMinionsPerOwner.Value = 0;
            CharacterMaster uncapped = Minion("Drone6Master");
            Frames(3);
            Assert.Equal(1, Count(uncapped, "Syringe"));
        }

        [Fact]
        public void ItemEligibilityFollowsTagsListsHiddenAndTierSettings()
        {
            Boot(() =>
            {
                // Appended, so the default blacklist entries stay in force.
                ModConfig.BlacklistedItems.Value += ", Hoof";
                // Spark is made a summon item, which the default BlockSummonItems keeps off
                // minions.
                ModConfig.ExtraSummonItems.Value = "Spark";
                ModConfig.TierConfigs[ItemTier.Tier2].Value = false;
                ModConfig.TierConfigs[ItemTier.VoidTier1].Value = false;
            });
            foreach (string item in new[]
            {
                "Syringe", "Unique", "BeetleGland", "Spark", "LunarPrimaryReplacement", "Ghost", "Hoof", "ExtraLife",
                "ExtraLifeVoid", "Marker", "Scrap", "Feather", "Needle", "Relic", "Oddity"
            })
            {
                Give(Player, item);
            }
            CharacterMaster drone = Minion("Drone1Master");
            Frames(3);
            // Feather's tier is off by its def's name, Needle's (no def) by its tier value; Relic's
            // discovered tier is on, and Oddity's unknown tier falls to InheritModdedOrUnknownTiers.
            Assert.Equal("Syringe 1, Relic 1, Oddity 1", Items(drone));

            // With Dios and hidden items allowed, unknown tiers refused and summon items no longer
            // blocked, Oddity drops out while Marker, ExtraLife, ExtraLifeVoid and Spark come in.
            ModConfig.InheritDios.Value = true;
            ModConfig.InheritHiddenItems.Value = true;
            ModConfig.InheritModdedOrUnknownTiers.Value = false;
            ModConfig.BlockSummonItems.Value = false;
            // A new minion is spawned so the result reflects the changed settings from its first
            // attach.
            CharacterMaster later = Minion("Drone2Master");
            Frames(3);

            Assert.Equal("Syringe 1, Relic 1, Marker 1, ExtraLife 1, ExtraLifeVoid 1, Spark 1", Items(later));
        }

        [Fact]
        public void MultiplierIsClampedAndEveryHeldItemGivesAtLeastOne()
        {
            // A multiplier of 10 with 2 held would give 20, yet the drone gets 10, so the value is
            // limited.
            Boot(() => ModConfig.ItemStackMultiplier.Value = 10f);
            Give(Player, "Syringe", 2);
            CharacterMaster drone = Minion("Drone1Master");
            Frames(3);
            Assert.Equal(10, Count(drone, "Syringe"));

            ModConfig.ItemStackMultiplier.Value = 0.01f;
            // The player now holds 100; 100 × 0.01 would be 1, yet 5 arrive, so the multiplier is
            // raised.
            Give(Player, "Syringe", 98);
            // One Hoof at a tiny multiplier still gives one, since every held item gives at least
            // one.
            Give(Player, "Hoof");
            // The existing drone is resynced, not respawned, so the new multiplier applies to a
            // sync.
            Frames(4);
            Assert.Equal("Syringe 5, Hoof 1", Items(drone));
        }

        [Fact]
        public void CopiesFromElsewhereCountTowardTheTargetAndAreNeverRemoved()
        {
            Boot();
            Give(Player, "Syringe", 3);
            // The drone already holds 2 Syringes from elsewhere; with a target of 3 the plug-in
            // adds only 1.
            CharacterMaster drone = Minion("Drone1Master", before: m => Give(m, "Syringe", 2));
            Frames(3);
            Assert.Equal(3, Count(drone, "Syringe"));

            // The target drops to 0, so the plug-in takes back only the one it gave, leaving the
            // other 2.
            Take(Player, "Syringe", 3);
            Frames(4);
            Assert.Equal(2, Count(drone, "Syringe"));

            Give(Player, "Syringe", 3);
            Frames(4);
            // With the target back at 3 the drone holds 3 again; blacklisting then removes just
            // the given copy and leaves 2.
            ModConfig.BlacklistedItems.Value += ", Syringe";
            Frames(3);
            Assert.Equal(2, Count(drone, "Syringe"));
        }

        [Fact]
        public void ItemsRemovedByOthersAreNotRemovedAgainLater()
        {
            Boot();
            Give(Player, "Syringe", 3);
            CharacterMaster drone = Minion("Drone1Master");
            Frames(3);

            // Something else takes 2 of the 3 given Syringes from the drone.
            Take(drone, "Syringe", 2);
            // The target falls to 0; only 1 given copy is left, so the drone ends with none.
            Take(Player, "Syringe", 3);
            Frames(4);
            Assert.Equal(0, Count(drone, "Syringe"));

            // Two Syringes from elsewhere arrive afterwards; the Feather triggers a sync, and the
            // 2 stay because the plug-in's record already dropped to what was really left.
            Give(drone, "Syringe", 2);
            Give(Player, "Feather");
            Frames(4);
            Assert.Equal("Syringe 2, Feather 1", Items(drone));
        }

        [Fact]
        public void EquipmentIsCopiedOnlyWhenAllowedAndNeverOverAnEquipmentDronesOwn()
        {
            Boot();
            Equip(Player, "Fruit");
            // An ordinary drone's own equipment is overwritten by the player's.
            CharacterMaster drone = Minion("Drone1Master", before: m => Equip(m, "Missile"));
            // An equipment drone keeps equipment it already has; one with an empty slot takes the
            // player's.
            CharacterMaster equipmentDrone = Minion("EquipmentDroneMaster", before: m => Equip(m, "Missile"));
            CharacterMaster emptyEquipmentDrone = Minion("EquipmentDroneMaster");
            Frames(3);
            Assert.Equal("Fruit", Equipment(drone));
            Assert.Equal("Missile", Equipment(equipmentDrone));
            Assert.Equal("Fruit", Equipment(emptyEquipmentDrone));

            // DroneBackup is a summon equipment, blocked by default, so the drone keeps Fruit.
            Equip(Player, "DroneBackup");
            Frames(4);
            Assert.Equal("Fruit", Equipment(drone));
            ModConfig.BlockSummonEquipment.Value = false;
            // After unblocking, a Syringe gives the inventory a change, and the drone then takes
            // DroneBackup.
            Give(Player, "Syringe");
            Frames(4);
            Assert.Equal("DroneBackup", Equipment(drone));

            // An empty player slot is not copied, so the drone keeps what it has.
            Player.inventory.SetEquipmentIndex(EquipmentIndex.None);
            Frames(4);
            Assert.Equal("DroneBackup", Equipment(drone));

            // With equipment inheritance off, new player equipment is not copied and the drone
            // keeps its last piece.
            ModConfig.InheritEquipment.Value = false;
            Equip(Player, "Fruit");
            Frames(4);
            Assert.Equal("DroneBackup", Equipment(drone));
        }

        private static void Prepare(CharacterMaster master, CharacterBody.BodyFlags flags, string held)
        {
            // The body is spawned here so its flags can be set before the plug-in classifies the
            // minion.
            master.SpawnBody().bodyFlags = flags;
            if (held != null)
            {
                // The held item marks the category, as the Ghost row does.
                Give(master, held);
            }
        }

        private static void SetCategories(bool others, string setting, bool value)
        {
            // Every category is set on each call, so no value from an earlier run of the theory
            // carries over.
            foreach (string name in Categories)
            {
                ((ConfigEntry<bool>)typeof(ModConfig).GetField(name).GetValue(null)).Value = name == setting ? value : others;
            }
        }

        private static int Occurrences(string text, string part)
        {
            int count = 0;
            // The search restarts one past each match, so overlapping matches count too; ordinal
            // comparison ignores culture.
            for (int at = text.IndexOf(part, StringComparison.Ordinal); at >= 0; at = text.IndexOf(part, at + 1, StringComparison.Ordinal))
            {
                count++;
            }
            return count;
        }
    }
}
