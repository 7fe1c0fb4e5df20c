/*
 * Tests the Risk of Options menu registration, the settings made for item tiers found at run time,
 * and the worker that hides the renderers and lights of auras on a player's minions. Menu tests
 * read the descriptions, icons and options collected by ModSettingsManager. Aura tests build
 * objects with a Renderer and a child Light, attach them to bodies or effects, let scan intervals
 * pass and check both parts are switched off together. Other tests toggle settings while running,
 * remove the run, or load a second copy of the plug-in without the menu assembly.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using Xunit;
using static SummonInheritanceFix.Tests.Host;

namespace SummonInheritanceFix.Tests
{
    // The settings menu, tiers discovered at run time and the hiding of minion auras.
    public class MenuAndVisualsTests
    {
        /// <summary>
        /// Key of the plug-in's entries in ModSettingsManager's Descriptions and Icons.
        /// </summary>
        private const string Guid = "com.SummonInheritanceFix.Fork";

        [Fact]
        public void WithRiskOfOptionsTheDescriptionIconAndOptionsAreRegistered()
        {
            Boot();

            Assert.StartsWith("Allows all summoned minions", ModSettingsManager.Descriptions[Guid]);
            Assert.Equal(64f, ModSettingsManager.Icons[Guid].rect.width);
            Assert.Contains(ModSettingsManager.Options, o => o is CheckBoxOption && o.ConfigEntry == ModConfig.ModEnabled);
            StepSliderOption multiplier = ModSettingsManager.Options.OfType<StepSliderOption>().Single(o => o.ConfigEntry == ModConfig.ItemStackMultiplier);
            // The multiplier slider runs from 0.1 to 2 in steps of 0.1.
            Assert.Equal((0.1f, 2f, 0.1f), (multiplier.Config.min, multiplier.Config.max, multiplier.Config.increment));
            Assert.Contains(ModSettingsManager.Options, o => o is IntSliderOption && o.ConfigEntry == ModConfig.ItemCountCap);
            // Each of the nine base tiers has exactly one option.
            foreach (ItemTier tier in new[] { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss, ItemTier.Lunar, ItemTier.VoidTier1, ItemTier.VoidTier2, ItemTier.VoidTier3, ItemTier.VoidBoss })
            {
                Assert.Single(ModSettingsManager.Options, o => o.ConfigEntry == ModConfig.TierConfigs[tier]);
            }
        }

        [Fact]
        public void WithoutRiskOfOptionsNothingIsRegisteredAndThePluginStillWorks()
        {
            // Without the menu mod nothing is registered, yet inheritance still works.
            Boot(riskOfOptions: false);
            Give(Player, "Syringe");
            CharacterMaster drone = Minion("Drone1Master");
            Frames(3);

            Assert.Empty(ModSettingsManager.Descriptions);
            Assert.Empty(ModSettingsManager.Icons);
            Assert.Empty(ModSettingsManager.Options);
            Assert.Equal("Syringe 1", Items(drone));
        }

        [Fact]
        public void DiscoveredTierGetsItsOwnSettingAndCheckboxWhileABaseTierDefAliasesItsOwn()
        {
            Boot();
            Give(Player, "Relic");
            CharacterMaster before = Minion("Drone1Master");
            Frames(3);

            // The discovered tier's setting is found under both its setting key and its tier def's
            // name.
            var relic = ModConfig.TierDefNameConfigs["InheritTier_Relic"];
            Assert.Same(relic, ModConfig.TierDefNameConfigs["RelicDef"]);
            Assert.Single(ModSettingsManager.Options, o => o.ConfigEntry == relic);
            // A base tier def's name maps to the existing base tier setting rather than a new one.
            Assert.Same(ModConfig.TierConfigs[ItemTier.Tier1], ModConfig.TierDefNameConfigs["Tier1Def"]);
            Assert.Equal("Relic 1", Items(before));

            // Switching the discovered tier off affects the next minion.
            relic.Value = false;
            CharacterMaster after = Minion("Drone2Master");
            Frames(3);
            Assert.Equal("", Items(after));
        }

        [Fact]
        public void WithoutTheRiskOfOptionsAssemblyADiscoveredTierIsStillBound()
        {
            Boot(riskOfOptions: false);
            // A second copy of the plug-in, loaded where the menu mod's assembly can't be found.
            Assembly copy = new WithoutRiskOfOptions().LoadFromAssemblyPath(typeof(ModConfig).Assembly.Location);
            // The plug-in type belongs to the copy's context, so AddComponent is called through
            // reflection.
            typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(copy.GetType(typeof(SummonInheritancePlugin).FullName))
                .Invoke(new GameObject("BepInEx_Manager"), null);

            // Read through reflection and the non-generic IDictionary, which needs no type from
            // the copy.
            var tiers = (IDictionary)copy.GetType(typeof(ModConfig).FullName).GetField("TierDefNameConfigs").GetValue(null);
            Assert.True(tiers.Contains("InheritTier_Relic"));
        }

        [Fact]
        public void AurasOnAPlayersMinionAreHiddenWithinAScanInterval()
        {
            Boot(() => ModConfig.HideMinionAuraVisuals.Value = true);
            CharacterMaster drone = Minion("Drone1Master", before: m => m.SpawnBody());
            Frames(3);
            // A 1.5-second frame lets a scan interval pass before the auras are made.
            Frames(1, 1.5f);

            GameObject attachment = Attachment("RingAura", drone.GetBody());
            GameObject effect = Aura("SpeedEffect");
            // The effect is tied to the drone only through its health component.
            effect.AddComponent<TemporaryVisualEffect>().healthComponent = drone.GetBody().GetComponent<HealthComponent>();
            Frames(2);
            // Another interval passes so the worker sees the new objects.
            Frames(1, 1.5f);

            Assert.False(Visible(attachment));
            Assert.False(Visible(effect));
        }

        [Fact]
        public void KeepListPlayersMonstersAndMinionsOfOthersStayVisible()
        {
            Boot(() =>
            {
                ModConfig.HideMinionAuraVisuals.Value = true;
                // The blank entry must not match everything, otherwise RingAura would stay
                // visible; "shield" keeps ShieldAura despite the case difference.
                ModConfig.MinionVisualsToKeep.Value = " ,shield";
            });
            CharacterMaster drone = Minion("Drone1Master", before: m => m.SpawnBody());
            // A minion of a minion counts as another owner's minion, so its aura stays.
            CharacterMaster droneOfDrone = Minion("Drone2Master", owner: drone, before: m => m.SpawnBody());
            CharacterMaster monster = new GameObject("LemurianMaster").AddComponent<CharacterMaster>();
            monster.teamIndex = TeamIndex.Monster;
            monster.SpawnBody();
            Frames(3);

            GameObject kept = Attachment("ShieldAura", drone.GetBody());
            GameObject hidden = Attachment("RingAura", drone.GetBody());
            GameObject onPlayer = Attachment("RingAura", Player.GetBody());
            GameObject onMonster = Attachment("RingAura", monster.GetBody());
            GameObject onOthersMinion = Attachment("RingAura", droneOfDrone.GetBody());
            Frames(1, 1.5f);

            Assert.Equal(new[] { true, false, true, true, true }, new[] { kept, hidden, onPlayer, onMonster, onOthersMinion }.Select(Visible));
        }

        [Fact]
        public void AnEffectWhoseOwnerIsNotKnownYetIsRetried()
        {
            Boot(() => ModConfig.HideMinionAuraVisuals.Value = true);
            CharacterMaster drone = Minion("Drone1Master", before: m => m.SpawnBody());
            Frames(3);
            Frames(1, 1.5f);

            GameObject effect = Aura("SpeedEffect");
            // The effect has neither a health component nor a parent yet, so its owner cannot be
            // found.
            TemporaryVisualEffect visual = effect.AddComponent<TemporaryVisualEffect>();
            Frames(2);
            Frames(1, 1.5f);
            Assert.True(Visible(effect));

            // Once the parent is the drone's body, the next scan hides the effect.
            visual.parentTransform = drone.GetBody().transform;
            Frames(1, 1.5f);
            Assert.False(Visible(effect));
        }

        [Fact]
        public void LogMinionVisualsLogsEachNameOnce()
        {
            Boot(() =>
            {
                ModConfig.HideMinionAuraVisuals.Value = true;
                ModConfig.LogMinionVisuals.Value = true;
            });
            CharacterMaster drone = Minion("Drone1Master", before: m => m.SpawnBody());
            Frames(3);

            Attachment("RingAura", drone.GetBody());
            Attachment("RingAura", drone.GetBody());
            Frames(1, 1.5f);

            // Two auras with the same name give one log line: a split into 2 parts means one
            // occurrence.
            Assert.Equal(2, Log.ToString().Split("NetworkedBodyAttachment 'RingAura' on minion 'Drone1MasterBody'").Length);
        }

        [Fact]
        public void TurningTheSettingOnStartsTheWorkerAndOffStopsIt()
        {
            Boot();
            CharacterMaster drone = Minion("Drone1Master", before: m => m.SpawnBody());
            Frames(3);
            // Made while the setting is off, so no worker hides it.
            GameObject early = Attachment("RingAura", drone.GetBody());
            Frames(1, 1.5f);
            Assert.True(Visible(early));

            // Turning the setting on while running hides auras that already exist.
            ModConfig.HideMinionAuraVisuals.Value = true;
            Frames(1, 1.5f);
            Assert.False(Visible(early));

            ModConfig.HideMinionAuraVisuals.Value = false;
            GameObject late = Attachment("RingAura", drone.GetBody());
            Frames(1, 1.5f);
            // After switching off, a new aura stays visible even after 30 more seconds.
            Frames(1, 30f);
            Assert.True(Visible(late));
        }

        [Fact]
        public void NothingIsHiddenOutsideARun()
        {
            Boot(() => ModConfig.HideMinionAuraVisuals.Value = true);
            CharacterMaster drone = Minion("Drone1Master", before: m => m.SpawnBody());
            Frames(3);

            // With the run gone, nothing is hidden even after long frames.
            Object.Destroy(Run.instance.gameObject);
            GameObject aura = Attachment("RingAura", drone.GetBody());
            Frames(1, 1.5f);
            Frames(1, 30f);

            Assert.True(Visible(aura));
        }

        private class WithoutRiskOfOptions : AssemblyLoadContext
        {
            /// <summary>
            /// Returning null leaves every other assembly to the default context; only
            /// RiskOfOptions fails.
            /// </summary>
            protected override Assembly Load(AssemblyName name) => name.Name == "RiskOfOptions" ? throw new FileNotFoundException(name.Name) : null;
        }

        // An object with a renderer and a child with a light.
        private static GameObject Aura(string name)
        {
            GameObject root = new GameObject(name);
            root.AddComponent<Renderer>();
            GameObject glow = new GameObject(name + "Glow");
            glow.AddComponent<Light>();
            glow.transform.parent = root.transform;
            return root;
        }

        private static GameObject Attachment(string name, CharacterBody body)
        {
            GameObject aura = Aura(name);
            aura.AddComponent<NetworkedBodyAttachment>().attachedBody = body;
            return aura;
        }

        // True while the renderer and the light are both on; false once both are off.
        private static bool Visible(GameObject aura)
        {
            // Inactive children are searched too, so a disabled light is still found.
            List<Light> lights = new List<Light>();
            aura.GetComponentsInChildren(true, lights);
            bool rendered = aura.GetComponent<Renderer>().enabled;
            // Exactly one light must exist and agree with the renderer, or the test fails here.
            Assert.Equal(rendered, lights.Single().enabled);
            return rendered;
        }
    }
}
