using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SummonInheritanceFix
{
    /// <summary>
    /// Server-side entry point. It attaches MinionInheritanceSync to eligible minions, tracks their
    /// owners' inventories, and paces sync passes through a single coroutine. Risk of Options is
    /// optional, and BepInEx will not load this alongside the listed incompatible plugin.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("com.Antigravity.SummonInheritance")]
    public class SummonInheritancePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.SummonInheritanceFix.Fork";
        public const string PluginName = "SummonInheritanceFix";
        public const string PluginVersion = "1.7.0";

        public static SummonInheritancePlugin Instance { get; private set; }

        // Every live MinionInheritanceSync instance.
        private static readonly List<MinionInheritanceSync> ActiveMinions = new List<MinionInheritanceSync>();
        /// <summary>
        /// Masters with an attach coroutine in flight. This stops a master start and an owner
        /// change from each starting one for the same master.
        /// </summary>
        private static readonly HashSet<CharacterMaster> pendingAttach = new HashSet<CharacterMaster>();
        // Owners whose inventories we care about (only tracked owners get live sync).
        private static readonly HashSet<Inventory> ownerInventories = new HashSet<Inventory>();
        // Owner inventories that changed since the last sync pass; flushed next frame.
        private static readonly HashSet<Inventory> dirtyOwnerInventories = new HashSet<Inventory>();
        // One drip-feed for everything: time-sliced sync passes (see SyncPump).
        private static readonly Queue<MinionInheritanceSync> syncQueue = new Queue<MinionInheritanceSync>();
        internal static ManualLogSource Log;

        /// <summary>
        /// Unscaled time keeps the warning throttle running while the game is paused or slowed.
        /// </summary>
        private static float nextCapWarningTime;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            ModConfig.Init(Config);
            SummonWatcher.Install();
            MinionOwnership.onMinionOwnerChangedGlobal += OnMinionOwnerChanged;
            CharacterMaster.onStartGlobal += OnMasterStart;
            Inventory.onInventoryChangedGlobal += OnInventoryChanged;
            Stage.onStageStartGlobal += OnStageStart;
            // Never carry state across runs.
            Run.onRunStartGlobal += OnRunBoundary;
            Run.onRunDestroyGlobal += OnRunBoundary;
            MinionVisualTrimmer.Init(this);
            Logger.LogInfo("SummonInheritance v" + PluginVersion + " initialized (dynamic tiers + summon-loop protection).");
        }

        private void OnDestroy()
        {
            MinionOwnership.onMinionOwnerChangedGlobal -= OnMinionOwnerChanged;
            CharacterMaster.onStartGlobal -= OnMasterStart;
            Inventory.onInventoryChangedGlobal -= OnInventoryChanged;
            Stage.onStageStartGlobal -= OnStageStart;
            Run.onRunStartGlobal -= OnRunBoundary;
            Run.onRunDestroyGlobal -= OnRunBoundary;
            MinionVisualTrimmer.Shutdown();
        }

        /// <summary>
        /// Static collections outlive a run, so both run start and run end wipe them. Queued
        /// instances get QueuedForSync reset so a later EnqueueSync on them is not ignored.
        /// </summary>
        private static void OnRunBoundary(Run run)
        {
            ActiveMinions.Clear();
            ownerInventories.Clear();
            dirtyOwnerInventories.Clear();
            pendingAttach.Clear();
            while (syncQueue.Count > 0)
            {
                MinionInheritanceSync stale = syncQueue.Dequeue();
                if (stale != null)
                {
                    stale.QueuedForSync = false;
                }
            }
            MinionInheritanceSync.InvalidateItemCache();
            MinionVisualTrimmer.Reset();
        }

        private void OnMasterStart(CharacterMaster master)
        {
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value)
            {
                return;
            }
            // Monster-team masters never start an attach here. Ownership changes go through
            // OnMinionOwnerChanged, which has no team filter.
            if (master != null && master.teamIndex != TeamIndex.Monster)
            {
                StartAttach(master);
            }
        }

        private void OnMinionOwnerChanged(MinionOwnership minionOwnership)
        {
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value)
            {
                return;
            }
            if (minionOwnership != null)
            {
                CharacterMaster m = minionOwnership.GetComponent<CharacterMaster>();
                if (m != null)
                {
                    StartAttach(m);
                }
            }
        }

        private void StartAttach(CharacterMaster master)
        {
            if (pendingAttach.Add(master))
            {
                StartCoroutine(CheckAndAttachSync(master));
            }
        }

        private IEnumerator CheckAndAttachSync(CharacterMaster master)
        {
            try
            {
                // Wait a frame so the master/bodies are fully set up.
                yield return null;

                // Checked after the wait because the master may have been destroyed, or given a
                // sync component, during that frame.
                if (master == null || master.inventory == null
                    || master.GetComponent<MinionInheritanceSync>() != null)
                {
                    yield break;
                }

                // Opt-out markers for other mods' summons (never inherit).
                if (master.GetComponent<NoInheritMarker>() != null)
                {
                    yield break;
                }
                if (!ShouldInherit(master, out CharacterMaster owner) || owner == null)
                {
                    yield break;
                }

                // Resource sanity cap per owner. Counted by MinionInheritanceSync
                // instances (not ownerships) so a same-frame attach race can't skip a spot.
                int max = ModConfig.MaxInheritingMinionsPerOwner.Value;
                // Example: with a cap of 4 and four live components for this owner, the fifth
                // minion gets none until one is destroyed. A cap of zero or less disables the
                // limit.
                if (max > 0 && CountInheritingMinions(owner) >= max)
                {
                    if (Time.unscaledTime >= nextCapWarningTime)
                    {
                        // At most one warning per 10 seconds.
                        nextCapWarningTime = Time.unscaledTime + 10f;
                        Log.LogWarning($"Inheriting-minion cap ({max}) reached for one player; new minions will not inherit items until some die. If this keeps happening, a modded item may be spawning allies: add its codename to ExtraSummonItems.");
                    }
                    yield break;
                }

                master.gameObject.AddComponent<MinionInheritanceSync>().Initialize(master, owner);
            }
            finally
            {
                // Always release the attach guard, even on an early exit.
                pendingAttach.Remove(master);
            }
        }

        // Called by ModConfig on retier / any cached item state change: force a full
        // re-sync so already-given items are re-classified (and blocked ones removed).
        public static void RequestSyncAll()
        {
            EnqueueAll();
        }

        // Queue one minion for a time-sliced pass. Called from every event that can
        // change a sync result, the passes are coalesced per instance and paced
        // across frames so a boss-fight item surge costs frames, not a hitch.
        public static void EnqueueSync(MinionInheritanceSync sync)
        {
            // An instance already queued is not added again, so many events in one frame cost one
            // pass. The pump clears the flag on dequeue, so an event during a running pass queues
            // a second full pass.
            if (sync == null || sync.QueuedForSync)
            {
                return;
            }
            sync.QueuedForSync = true;
            sync.RestartPass();
            syncQueue.Enqueue(sync);
            // pumpRunning keeps a single pump alive. It is cleared only once the queue and the
            // current pass are both empty.
            if (!pumpRunning && Instance != null)
            {
                pumpRunning = true;
                Instance.StartCoroutine(SyncPump());
            }
        }

        private static void EnqueueAll()
        {
            // Prune destroyed instances (OnDestroy unregistration is a safety net).
            ActiveMinions.RemoveAll(m => m == null);
            // Snapshot-by-iteration: EnqueueSync never mutates ActiveMinions.
            for (int i = 0; i < ActiveMinions.Count; i++)
            {
                EnqueueSync(ActiveMinions[i]);
            }
        }

        // Drains the sync queue under a per-frame item-operation budget
        // (MaxItemChangesPerFrame) and a cap on passes started per frame
        // (MaxMinionSyncsPerFrame); unfinished passes resume on the next frame.
        private static bool pumpRunning;

        private static IEnumerator SyncPump()
        {
            // Wait a frame so syncs queued in the same frame are batched.
            yield return null;

            MinionInheritanceSync current = null;
            // `current` survives the yield, so a pass cut off by the budget resumes next frame
            // before anything new is dequeued.
            while (current != null || syncQueue.Count > 0)
            {
                // Budgets are re-read and clamped every frame, so config changes take effect
                // mid-drain.
                int budget = Mathf.Clamp(ModConfig.MaxItemChangesPerFrame.Value, 1, 1000);
                int maxStarts = Mathf.Clamp(ModConfig.MaxMinionSyncsPerFrame.Value, 1, 50);
                int ops = 0;
                int startsThisFrame = 0;
                while (ops < budget)
                {
                    if (current == null)
                    {
                        if (syncQueue.Count == 0 || startsThisFrame >= maxStarts)
                        {
                            break;
                        }
                        current = syncQueue.Dequeue();
                        // Destroyed instances compare as null in Unity. They are skipped without
                        // counting toward maxStarts.
                        if (current == null)
                        {
                            continue;
                        }
                        current.QueuedForSync = false;
                        startsThisFrame++;
                    }

                    int stepOps = 0;
                    bool done = true;
                    try
                    {
                        // An exception leaves done true and stepOps 0. The failing minion is
                        // dropped for this round rather than retried every frame.
                        done = current.SyncStep(budget - ops, out stepOps);
                    }
                    catch (System.Exception e)
                    {
                        Log.LogWarning("Minion sync failed: " + e);
                    }
                    ops += stepOps;
                    if (!done)
                    {
                        break; // spent the frame's budget mid-minion
                    }
                    current = null;
                }
                yield return null;
            }
            pumpRunning = false;
        }

        private static int CountInheritingMinions(CharacterMaster owner)
        {
            int count = 0;
            for (int i = 0; i < ActiveMinions.Count; i++)
            {
                MinionInheritanceSync sync = ActiveMinions[i];
                if (sync != null && sync.OwnerMaster == owner)
                {
                    count++;
                }
            }
            return count;
        }

        private static void OnStageStart(Stage stage)
        {
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value)
            {
                return;
            }
            EnqueueAll();
        }

        // Coalesce owner inventory changes into one sync per frame. The owner-set
        // check keeps this cheap for unrelated inventories.
        private static void OnInventoryChanged(Inventory inventory)
        {
            // The set lookup runs first because this event fires for every inventory in the game,
            // most of them unrelated.
            if (inventory == null || ownerInventories.Count == 0
                || !ownerInventories.Contains(inventory))
            {
                return;
            }
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value || !ModConfig.LiveSync.Value)
            {
                return;
            }
            dirtyOwnerInventories.Add(inventory);
            if (!flushScheduled && Instance != null)
            {
                flushScheduled = true;
                Instance.StartCoroutine(FlushDirtyOwners());
            }
        }

        private static bool flushScheduled;

        /// <summary>
        /// This runs one frame later, so a burst of item changes on the same owner collapses into
        /// one enqueue per minion.
        /// </summary>
        private static IEnumerator FlushDirtyOwners()
        {
            yield return null;
            flushScheduled = false;
            if (dirtyOwnerInventories.Count == 0)
            {
                yield break;
            }

            ActiveMinions.RemoveAll(m => m == null);
            for (int i = 0; i < ActiveMinions.Count; i++)
            {
                MinionInheritanceSync sync = ActiveMinions[i];
                if (sync != null && sync.OwnerMaster != null && sync.OwnerMaster.inventory != null
                    && dirtyOwnerInventories.Contains(sync.OwnerMaster.inventory))
                {
                    EnqueueSync(sync);
                }
            }
            dirtyOwnerInventories.Clear();
        }

        /// <summary>
        /// Only inventories of registered owners trigger live sync through OnInventoryChanged.
        /// </summary>
        public static void RegisterMinion(MinionInheritanceSync sync)
        {
            if (!ActiveMinions.Contains(sync))
            {
                ActiveMinions.Add(sync);
            }
            if (sync.OwnerMaster != null && sync.OwnerMaster.inventory != null)
            {
                ownerInventories.Add(sync.OwnerMaster.inventory);
            }
        }

        public static void UnregisterMinion(MinionInheritanceSync sync)
        {
            // Several minions can share one owner, so the owner set is rebuilt from the survivors
            // rather than dropping this owner's inventory outright.
            ActiveMinions.Remove(sync);
            // Rebuild owner set (cheap; owner count is tiny).
            ownerInventories.Clear();
            for (int i = 0; i < ActiveMinions.Count; i++)
            {
                MinionInheritanceSync m = ActiveMinions[i];
                if (m != null && m.OwnerMaster != null && m.OwnerMaster.inventory != null)
                {
                    ownerInventories.Add(m.OwnerMaster.inventory);
                }
            }
        }

        private static bool HasBodyFlag(CharacterBody body, long mask)
        {
            return body != null && ((long)body.bodyFlags & mask) != 0;
        }

        private static bool HasItemByName(Inventory inventory, string codename)
        {
            if (inventory == null)
            {
                return false;
            }
            ItemIndex idx = ItemCatalog.FindItemIndex(codename);
            return idx != ItemIndex.None && inventory.GetItemCountPermanent(idx) > 0;
        }

        /// <summary>
        /// Only minions owned by a player-controlled master other than themselves qualify.
        /// Categories are checked in order and the first match decides, so a name must be tested
        /// before any broader substring it contains: "DroneBackup" contains "Drone", and
        /// "EngiTurret" contains "Turret". "SquidTurret" also contains "Turret", so the drone
        /// category leaves it to its own, later one.
        /// </summary>
        public static bool ShouldInherit(CharacterMaster minionMaster, out CharacterMaster ownerMaster)
        {
            ownerMaster = null;

            if (!ModConfig.ModEnabled.Value || minionMaster == null || minionMaster.inventory == null)
            {
                return false;
            }

            MinionOwnership minionOwnership = minionMaster.minionOwnership;
            if (minionOwnership == null || minionOwnership.ownerMaster == null)
            {
                return false;
            }

            ownerMaster = minionOwnership.ownerMaster;
            if (ownerMaster == minionMaster)
            {
                return false;
            }
            if (ownerMaster.playerCharacterMasterController == null)
            {
                return false;
            }

            // --- COLLECT STRINGS FOR EXCLUSION CHECKS ---
            string prefabName = minionMaster.bodyPrefab != null ? minionMaster.bodyPrefab.name : "";
            CharacterBody currentBody = minionMaster.GetBody();
            // A missing body prefab falls back to the live body's object name. If both are missing
            // the name stays empty, which matches none of the substrings below.
            if (string.IsNullOrEmpty(prefabName) && currentBody != null)
            {
                prefabName = currentBody.name;
            }
            string masterName = minionMaster.name ?? "";

            // --- MINIMAL EXCLUSIONS ---
            // ONLY these specific entities are strictly rejected from inherit:
            if (prefabName.Contains("EngiTurret") ||
                prefabName.Contains("EngiWalkerTurret") ||
                masterName.Contains("EngiTurret") ||
                masterName.Contains("EngiWalkerTurret"))
            {
                return false;
            }

            // --- BEHAVIORAL CATEGORIZATION ---

            // 1. Backup Drone
            if (prefabName.Contains("DroneBackup") || masterName.Contains("DroneBackup"))
            {
                return ModConfig.InheritBackupDrones.Value;
            }

            // 2. Drones & Turrets
            if ((currentBody != null && (HasBodyFlag(currentBody, 4194304L) || HasBodyFlag(currentBody, 33554432L)))
                || prefabName.Contains("Drone") || (prefabName.Contains("Turret") && !prefabName.Contains("SquidTurret"))
                || masterName.Contains("Drone") || (masterName.Contains("Turret") && !masterName.Contains("SquidTurret")))
            {
                return ModConfig.InheritDronesAndTurrets.Value;
            }

            // 3. Beetle Guards
            if (prefabName.Contains("BeetleGuard") || masterName.Contains("BeetleGuard"))
            {
                return ModConfig.InheritBeetleGuards.Value;
            }

            // 4. Aurelionite
            if (prefabName.Contains("TitanGold") || masterName.Contains("TitanGold"))
            {
                return ModConfig.InheritAurelionite.Value;
            }

            // 5. Solus Drones and Probes
            if (prefabName.Contains("RoboBall") || prefabName.Contains("Solus") || masterName.Contains("RoboBall") || masterName.Contains("Solus"))
            {
                return ModConfig.InheritSolusProbes.Value;
            }

            // 6. Squid Turrets
            if (prefabName.Contains("SquidTurret") || masterName.Contains("SquidTurret"))
            {
                return ModConfig.InheritSquidTurrets.Value;
            }

            // 7. Ghosts
            if (HasItemByName(minionMaster.inventory, "Ghost") || prefabName.Contains("Ghost") || masterName.Contains("Ghost"))
            {
                // Reached for any minion carrying the Ghost item, even if its names do not mention
                // it.
                return ModConfig.InheritGhosts.Value;
            }

            // 8. Devoted allies
            if ((currentBody != null && HasBodyFlag(currentBody, 8192L))
                || prefabName.Contains("Devotion") || masterName.Contains("Devotion") || prefabName.Contains("LemurianBruiser"))
            {
                return ModConfig.InheritDevoted.Value;
            }

            // 9. Anything else
            return ModConfig.InheritOtherMinions.Value;
        }
    }
}
