/*
 * Hooks game events on the server to decide which minions inherit their player owner's items, and
 * keeps their MinionInheritanceSync components current. When a master starts or changes owner, a
 * coroutine waits one frame and then rejects masters that already sync, carry NoInheritMarker,
 * fail ShouldInherit or would pass the per-owner cap; any other master gets a sync attached and
 * initialized. Live syncs sit in the static ActiveMinions list, which the components join and
 * leave themselves. Stage starts, owner inventory changes and RequestSyncAll walk a copy of that
 * list and call Sync. ShouldInherit classifies a minion by body flags and by substrings of its
 * names, and each class maps to its own config switch.
 */
using BepInEx;
using BepInEx.Logging;
using RoR2;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace SummonInheritanceFix
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("com.Antigravity.SummonInheritance")]
    public class SummonInheritancePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.SummonInheritanceFix.Fork";
        public const string PluginName = "SummonInheritanceFix";
        public const string PluginVersion = "1.3.0";

        /// <summary>
        /// Bit masks tested against the body's flags by HasBodyFlag. The first two send a minion to
        /// the drone-and-turret switch, and the third sends it to the devoted switch.
        /// </summary>
        private const long DroneFlag = 4194304L;
        private const long RobotMinionFlag = 33554432L;
        private const long DevotedFlag = 8192L;

        /// <summary>
        /// Set in Awake. The static methods need it to start coroutines, and RequestSyncAll does
        /// nothing while it is null.
        /// </summary>
        public static SummonInheritancePlugin Instance { get; private set; }
        internal static ManualLogSource Log;
        /// <summary>
        /// Shared by all syncs. Destroyed components compare equal to null under Unity's rules, so
        /// the walkers below strip or skip them.
        /// </summary>
        private static readonly List<MinionInheritanceSync> ActiveMinions = new List<MinionInheritanceSync>();

        /// <summary>
        /// Instance and Log are set before ModConfig.Init and SummonWatcher.Install, because
        /// SummonWatcher logs through Log while installing.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            ModConfig.Init(Config);
            SummonWatcher.Install();

            // Connect to RoR2 game events
            MinionOwnership.onMinionOwnerChangedGlobal += OnMinionOwnerChanged;
            CharacterMaster.onStartGlobal += OnMasterStart;
            Inventory.onInventoryChangedGlobal += OnInventoryChanged;
            Stage.onStageStartGlobal += OnStageStart;

            Logger.LogInfo("SummonInheritance v" + PluginVersion + " initialized (dynamic tiers + summon-loop protection).");
        }

        /// <summary>
        /// Unsubscribes the same four handlers, so no event calls into a destroyed plugin.
        /// </summary>
        private void OnDestroy()
        {
            MinionOwnership.onMinionOwnerChangedGlobal -= OnMinionOwnerChanged;
            CharacterMaster.onStartGlobal -= OnMasterStart;
            Inventory.onInventoryChangedGlobal -= OnInventoryChanged;
            Stage.onStageStartGlobal -= OnStageStart;
        }

        private void OnMasterStart(CharacterMaster master)
        {
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value || master == null) return;
            // Every started master is queued here. The coroutine does the filtering once the
            // master has had a frame to set up.
            StartCoroutine(CheckAndAttachSync(master));
        }

        private void OnMinionOwnerChanged(MinionOwnership minionOwnership)
        {
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value || minionOwnership == null) return;
            CharacterMaster master = minionOwnership.GetComponent<CharacterMaster>();
            if (master != null)
            {
                StartCoroutine(CheckAndAttachSync(master));
            }
        }

        /// <summary>
        /// OnMasterStart and OnMinionOwnerChanged may both queue this for one master. AddComponent
        /// takes effect at once, so whichever run resumes second sees the first run's sync and
        /// stops.
        /// </summary>
        private IEnumerator CheckAndAttachSync(CharacterMaster master)
        {
            // wait a frame so body and minion ownership are initialized
            yield return null;
            if (master == null || master.inventory == null || master.GetComponent<MinionInheritanceSync>() != null)
            {
                yield break;
            }

            // learned summon-spawned allies never inherit (anti-loop)
            if (master.GetComponent<NoInheritMarker>() != null)
            {
                yield break;
            }

            // ShouldInherit can set owner even when it returns false, so owner is only used after
            // a true result.
            if (!ShouldInherit(master, out CharacterMaster owner) || owner == null)
            {
                yield break;
            }

            // hard backstop for unknown item-spawned-ally mods: per-player cap on inheriting minions
            int cap = ModConfig.MaxInheritingMinionsPerOwner.Value;
            // Example: with a cap of 3 and three live syncs for this owner, a fourth minion gets
            // no sync. A cap of zero or below turns the limit off.
            if (cap > 0 && CountInheritingMinions(owner) >= cap)
            {
                // nextCapWarningTime is static, so all players share one warning every 10 seconds
                // of unscaled time.
                if (Time.unscaledTime >= nextCapWarningTime)
                {
                    nextCapWarningTime = Time.unscaledTime + 10f;
                    Log.LogWarning("Inheriting-minion cap (" + cap + ") reached for one player; new minions will not inherit items until some die. " +
                                   "If this keeps happening, a modded item may be spawning allies: add its codename to ExtraSummonItems.");
                }
                yield break;
            }

            // All checks passed! Attach synchronization component.
            MinionInheritanceSync sync = master.gameObject.AddComponent<MinionInheritanceSync>();
            sync.Initialize(master, owner);
        }

        private static float nextCapWarningTime;

        /// <summary>
        /// SummonWatcher calls this after learning summon items, so each sync runs again against
        /// the updated config.
        /// </summary>
        public static void RequestSyncAll()
        {
            if (Instance != null)
            {
                Instance.StartCoroutine(SyncAllNextFrame());
            }
        }

        /// <summary>
        /// Waits a frame, drops destroyed entries, then syncs from an array copy. Sync changes
        /// inventories, which can fire OnInventoryChanged, and that handler's RemoveAll on
        /// ActiveMinions would otherwise break this loop's enumeration.
        /// </summary>
        private static IEnumerator SyncAllNextFrame()
        {
            yield return null;
            ActiveMinions.RemoveAll(m => m == null);
            foreach (MinionInheritanceSync sync in ActiveMinions.ToArray())
            {
                if (sync != null) sync.Sync();
            }
        }

        /// <summary>
        /// Counts live syncs whose owner is this exact master. Destroyed entries are skipped here,
        /// not removed.
        /// </summary>
        private static int CountInheritingMinions(CharacterMaster owner)
        {
            int count = 0;
            for (int i = 0; i < ActiveMinions.Count; i++)
            {
                MinionInheritanceSync sync = ActiveMinions[i];
                if (sync != null && sync.OwnerMaster == owner) count++;
            }
            return count;
        }

        /// <summary>
        /// Resyncs every live minion at each stage start, whether or not LiveSync is on.
        /// </summary>
        private static void OnStageStart(Stage stage)
        {
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value) return;
            ActiveMinions.RemoveAll(m => m == null);
            foreach (MinionInheritanceSync sync in ActiveMinions.ToArray())
            {
                if (sync != null) sync.Sync();
            }
        }

        /// <summary>
        /// Matches by inventory reference, so only minions of the owner whose inventory changed are
        /// synced. Nothing runs while LiveSync is off.
        /// </summary>
        private static void OnInventoryChanged(Inventory inventory)
        {
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value || !ModConfig.LiveSync.Value || inventory == null) return;
            
            // clean up
            ActiveMinions.RemoveAll(m => m == null);
            
            // find minions owned by owner's inventory
            foreach (MinionInheritanceSync sync in ActiveMinions.ToArray())
            {
                if (sync != null && sync.OwnerMaster != null && sync.OwnerMaster.inventory == inventory)
                {
                    sync.Sync();
                }
            }
        }

        /// <summary>
        /// A component already in the list is ignored, so repeat calls cannot count it twice toward
        /// the cap.
        /// </summary>
        public static void RegisterMinion(MinionInheritanceSync sync)
        {
            if (!ActiveMinions.Contains(sync))
            {
                ActiveMinions.Add(sync);
            }
        }

        public static void UnregisterMinion(MinionInheritanceSync sync)
        {
            ActiveMinions.Remove(sync);
        }

        /// <summary>
        /// bodyFlags is widened to long and masked. Any shared bit counts as a match, and a null
        /// body gives false.
        /// </summary>
        private static bool HasBodyFlag(CharacterBody body, long mask)
        {
            return body != null && ((long)body.bodyFlags & mask) != 0;
        }

        /// <summary>
        /// An unknown codename resolves to ItemIndex.None and gives false without querying the
        /// inventory.
        /// </summary>
        private static bool HasItemByName(Inventory inventory, string codename)
        {
            if (inventory == null) return false;
            ItemIndex index = ItemCatalog.FindItemIndex(codename);
            return index != ItemIndex.None && inventory.GetItemCountPermanent(index) > 0;
        }

        /// <summary>
        /// Only minions with an inventory, an owner other than themselves and a player-controlled
        /// owner qualify. The remaining checks run top to bottom, the first name or flag match
        /// decides through its config switch, and InheritOtherMinions is the fallback.
        /// </summary>
        public static bool ShouldInherit(CharacterMaster minionMaster, out CharacterMaster ownerMaster)
        {
            // ownerMaster is cleared first but is assigned before the player and name checks, so a
            // false result may still carry the owner.
            ownerMaster = null;
            if (!ModConfig.ModEnabled.Value || minionMaster == null || minionMaster.inventory == null)
                return false;

            MinionOwnership ownership = minionMaster.minionOwnership;
            if (ownership == null || ownership.ownerMaster == null)
                return false;

            ownerMaster = ownership.ownerMaster;
            if (ownerMaster == minionMaster)
                return false;

            if (ownerMaster.playerCharacterMasterController == null)
                return false;

            // Falls back to the live body's object name when there is no body prefab. The empty
            // string keeps the Contains checks below from running on null.
            string prefabName = minionMaster.bodyPrefab != null ? minionMaster.bodyPrefab.name : "";
            CharacterBody body = minionMaster.GetBody();
            if (string.IsNullOrEmpty(prefabName) && body != null)
            {
                prefabName = body.name;
            }

            string masterName = minionMaster.name ?? "";

            // Both turret names are listed because "EngiWalkerTurret" does not contain
            // "EngiTurret". This check runs before the generic Turret rule, so these minions never
            // inherit, whatever the drone switch says.
            if (prefabName.Contains("EngiTurret") || prefabName.Contains("EngiWalkerTurret") || masterName.Contains("EngiTurret") || masterName.Contains("EngiWalkerTurret"))
            {
                return false;
            }

            // Checked before the generic rule because "DroneBackup" also contains "Drone" and
            // would otherwise be decided by the drone switch.
            if (prefabName.Contains("DroneBackup") || masterName.Contains("DroneBackup"))
            {
                return ModConfig.InheritBackupDrones.Value;
            }

            // Drone or robot-minion flags catch modded drones whose names lack "Drone" or
            // "Turret". "SquidTurret" also contains "Turret", so it is left to its own, later
            // check.
            if (body != null && (HasBodyFlag(body, DroneFlag) || HasBodyFlag(body, RobotMinionFlag))
                || prefabName.Contains("Drone") || (prefabName.Contains("Turret") && !prefabName.Contains("SquidTurret"))
                || masterName.Contains("Drone") || (masterName.Contains("Turret") && !masterName.Contains("SquidTurret")))
            {
                return ModConfig.InheritDronesAndTurrets.Value;
            }

            if (prefabName.Contains("BeetleGuard") || masterName.Contains("BeetleGuard"))
            {
                return ModConfig.InheritBeetleGuards.Value;
            }

            if (prefabName.Contains("TitanGold") || masterName.Contains("TitanGold"))
            {
                return ModConfig.InheritAurelionite.Value;
            }

            if (prefabName.Contains("RoboBall") || prefabName.Contains("Solus") || masterName.Contains("RoboBall") || masterName.Contains("Solus"))
            {
                return ModConfig.InheritSolusProbes.Value;
            }

            if (prefabName.Contains("SquidTurret") || masterName.Contains("SquidTurret"))
            {
                return ModConfig.InheritSquidTurrets.Value;
            }

            // A minion holding an item named Ghost lands here even if its names say otherwise,
            // provided no earlier rule matched.
            if (HasItemByName(minionMaster.inventory, "Ghost") || prefabName.Contains("Ghost") || masterName.Contains("Ghost"))
            {
                return ModConfig.InheritGhosts.Value;
            }

            // "LemurianBruiser" is matched on the body-prefab name only; the master name is not
            // checked for it.
            if ((body != null && HasBodyFlag(body, DevotedFlag))
                || prefabName.Contains("Devotion") || masterName.Contains("Devotion") || prefabName.Contains("LemurianBruiser"))
            {
                return ModConfig.InheritDevoted.Value;
            }

            return ModConfig.InheritOtherMinions.Value;
        }
    }
}
