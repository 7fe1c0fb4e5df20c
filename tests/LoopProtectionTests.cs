/*
 * Tests the summon-loop protection: when an inheriting minion spawns an ally, the ally must get a
 * NoInheritMarker, and the item whose ItemDef the calling code reads may be written to
 * LearnedSummonItems. The callers come from the Modded namespace and are driven by hand after
 * Boot. Later tests cover the start-up scan of ItemBehavior types, the catalog checks with their
 * optional codename dumps, and how the user's extra summon lists match codenames, localized names
 * and English names.
 */
using RoR2;
using SummonInheritanceFix.Tests.Modded;
using Xunit;
using static SummonInheritanceFix.Tests.Host;

namespace SummonInheritanceFix.Tests
{
    // The summon watcher, the start-up behaviour scan, the catalog checks and the user's summon lists.
    public class LoopProtectionTests
    {
        [Fact]
        public void SummonByAnInheritingMinionBlocksTheAllyAndLearnsTheItemItsCallerReads()
        {
            Boot();
            Give(Player, "Lantern");
            Give(Player, "Syringe");
            // The body is spawned up front because the summon callers need drone.GetBody().
            CharacterMaster drone = Minion("Drone1Master", before: m => m.SpawnBody());
            CharacterMaster other = Minion("Drone2Master");
            Frames(3);

            // LanternItem's static ItemDef is set only after Boot, so the catalog lookup through
            // Def can succeed.
            LanternItem.itemDef = Def("Lantern");
            CharacterMaster ally = LanternItem.Summon(drone.GetBody());
            // The ally is then owned by the player, so without the marker it would inherit like
            // any drone.
            ally.minionOwnership.SetOwner(Player);
            Frames(4);

            Assert.NotNull(ally.GetComponent<NoInheritMarker>());
            Assert.Equal("", Items(ally));
            // Lantern is learned because LanternItem.Summon reads its own itemDef field on the way
            // to the spawn.
            Assert.Equal("Lantern", ModConfig.LearnedSummonItems.Value);
            // Both drones keep their Syringe and hold no Lantern.
            Assert.Equal("Syringe 1", Items(drone));
            Assert.Equal("Syringe 1", Items(other));
        }

        [Fact]
        public void AnItemBehaviorOnTheStackIsLearned()
        {
            Boot();
            Give(Player, "Banner");
            CharacterMaster drone = Minion("Drone1Master", before: m => m.SpawnBody());
            Frames(3);

            // Added at run time, after the start-up scan; Fire reaches the spawn only through
            // Spawner, so the item is learned from the ItemBehavior on the stack.
            BannerBehavior banner = drone.GetBody().gameObject.AddComponent<BannerBehavior>();
            banner.body = drone.GetBody();
            banner.Fire();
            Frames(4);

            Assert.Equal("Banner", ModConfig.LearnedSummonItems.Value);
            // Banner, now learned, is not on the drone.
            Assert.Equal("", Items(drone));
        }

        [Fact]
        public void MoreThanFourCandidatesTeachNothingButTheAllyIsStillBlocked()
        {
            Boot();
            string[] items = { "Syringe", "Hoof", "Feather", "Behemoth", "Knurl" };
            foreach (string item in items)
            {
                Give(Player, item);
            }
            CharacterMaster drone = Minion("Drone1Master", before: m => m.SpawnBody());
            Frames(3);

            // Five ItemDef fields are read before the spawn, one more than the attribution
            // accepts.
            CrowdItems.first = Def(items[0]);
            CrowdItems.second = Def(items[1]);
            CrowdItems.third = Def(items[2]);
            CrowdItems.fourth = Def(items[3]);
            CrowdItems.fifth = Def(items[4]);
            CharacterMaster ally = CrowdItems.Summon(drone.GetBody());
            Frames(3);

            Assert.NotNull(ally.GetComponent<NoInheritMarker>());
            Assert.Equal("", ModConfig.LearnedSummonItems.Value);
            // The ambiguity is reported with its candidate count, yet the ally is still marked.
            Assert.Contains("summon attribution ambiguous (5 candidates)", Log.ToString());
        }

        [Fact]
        public void AnUnattributedSummonIsBlockedAndDiagnosedAtMostOncePer15Seconds()
        {
            Boot();
            // A frame of 16 lets the 15-second diagnostic window lapse before the first summon.
            Frames(1, 16f);
            Give(Player, "Syringe");
            CharacterMaster drone = Minion("Drone1Master", before: m => m.SpawnBody());
            Frames(3);

            CharacterMaster first = Spawner.Ally(drone.GetBody());
            // A second summon straight away is blocked too but adds no diagnostic: split into 2
            // parts means one occurrence.
            Spawner.Ally(drone.GetBody());
            Assert.NotNull(first.GetComponent<NoInheritMarker>());
            Assert.Equal("", ModConfig.LearnedSummonItems.Value);
            Assert.Equal(2, Log.ToString().Split("DIAG: spawned master").Length);

            // After another 16 seconds the next summon is diagnosed again, giving 3 parts.
            Frames(1, 16f);
            Spawner.Ally(drone.GetBody());
            Assert.Equal(3, Log.ToString().Split("DIAG: spawned master").Length);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SummonsChangeNothingWhenTheSummonerDoesNotInheritOrDetectionIsOff(bool summonerInherits)
        {
            // When the summoner inherits, detection is switched off; when detection is on, the
            // summoner carries the marker instead.
            Boot(() => ModConfig.AutoDetectSummoners.Value = !summonerInherits);
            Give(Player, "Lantern");
            CharacterMaster drone = Minion("Drone1Master", before: m =>
            {
                m.SpawnBody();
                if (!summonerInherits)
                {
                    m.gameObject.AddComponent<NoInheritMarker>();
                }
            });
            Frames(3);

            LanternItem.itemDef = Def("Lantern");
            // Lantern is given to the drone directly so the count check in LanternItem.Summon
            // passes and an ally is returned.
            Give(drone, "Lantern");
            CharacterMaster ally = LanternItem.Summon(drone.GetBody());
            Frames(3);

            Assert.Null(ally.GetComponent<NoInheritMarker>());
            Assert.Equal("", ModConfig.LearnedSummonItems.Value);
        }

        [Fact]
        public void StartUpScanKeepsItemsOfAllySpawningBehavioursFromMinions()
        {
            Boot();
            // One item for each behaviour in the Modded namespace, plus Syringe as an ordinary
            // item.
            foreach (string item in new[] { "Syringe", "Beacon", "Totem", "Altar", "Shrine", "Kennel", "Zapper", "Orb" })
            {
                Give(Player, item);
            }
            CharacterMaster drone = Minion("Drone1Master");
            Frames(3);

            // Beacon summons, Totem spawns a character card, Altar and Kennel make director spawns with
            // character evidence or none; Zapper and Orb are resolved through an ItemDefAssociation
            // getter and a singleton. Shrine spawns interactables only.
            Assert.Equal("Syringe 1, Shrine 1", Items(drone));
            string log = Log.ToString();
            // A behaviour that spawns interactables only is logged and its item stays inheritable.
            Assert.Contains("spawn objects but not allies (ignored, items stay inheritable): SummonInheritanceFix.Tests.Modded.ShrineBehavior", log);
            // A behaviour that spawns allies but has no item tied to it is logged by type name.
            Assert.Contains("could not be resolved (add the item to ExtraSummonItems if needed): SummonInheritanceFix.Tests.Modded.MysteryBehavior", log);
        }

        [Fact]
        public void CatalogChecksLogUnresolvedSummonNamesAndOptionallyEveryCodename()
        {
            // The codename dumps are written only when this setting is on during start-up.
            Boot(() => ModConfig.DumpItemCodenames.Value = true);
            string log = Log.ToString();

            // Names from the built-in summon list that this catalog lacks are listed, not treated
            // as errors.
            Assert.Contains("summon-item names were not found in the item catalog (harmless, may be renamed or from a mod that is not installed): RoboBallBuddy, TitanGoldDuringTP, Squid,", log);
            Assert.Contains("Loop protection: all 1 summon-equipment names resolved.", log);
            Assert.Contains("ITEM CODENAMES: Syringe, Hoof, Feather,", log);
            Assert.Contains("EQUIPMENT CODENAMES: Fruit, Missile, DroneBackup, Egg", log);

            // Each Boot starts a fresh log, so a second boot without the setting prints no
            // codename lists.
            Boot();
            Assert.DoesNotContain("CODENAMES", Log.ToString());
        }

        [Fact]
        public void ExtraSummonListsMatchCodenamesLocalizedAndEnglishNames()
        {
            // Strings are registered before Boot, and French is made current inside the callback,
            // so the lists are read in French.
            Language.SetString("fr", "ITEM_COMET_NAME", "Comète Fumante");
            Language.SetString("en", "ITEM_WISP_NAME", "Vengeful Spirit");
            Language.SetString("en", "EQUIPMENT_EGG_NAME", "Volcanic Egg");
            Boot(() =>
            {
                Language.currentLanguageName = "fr";
                // The entries differ from the names in case, use a hyphen for a space, give a
                // French name, and give an English name while French is current.
                ModConfig.ExtraSummonItems.Value = "item_spark, comète-fumante, VENGEFUL spirit";
                ModConfig.ExtraSummonEquipment.Value = "volcanic egg";
            });
            foreach (string item in new[] { "Syringe", "Spark", "Comet", "Wisp" })
            {
                Give(Player, item);
            }
            Equip(Player, "Egg");
            CharacterMaster drone = Minion("Drone1Master");
            Frames(3);

            // All three listed items and the listed equipment are kept off the drone.
            Assert.Equal("Syringe 1", Items(drone));
            Assert.Null(Equipment(drone));
        }
    }
}
