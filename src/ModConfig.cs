/*
 * Declares every BepInEx setting the mod reads, keeps derived lookup sets in step with those
 * settings, and answers eligibility questions for items, equipment and item tiers. Init must run
 * first. It binds all entries, builds the summon-name and blacklist caches, hooks SettingChanged
 * handlers, registers Risk of Options controls when that plugin is loaded, and defers
 * catalog-dependent work to availability callbacks. Summon names come from the built-in arrays,
 * the user's Extra lists, the persisted learned list and a runtime-only set. Most changes that
 * affect eligibility increment the shared EligibilityVersion counter and call
 * SummonInheritancePlugin.RequestSyncAll.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using System.Runtime.CompilerServices;

namespace SummonInheritanceFix
{
    /// <summary>
    /// Holds BepInEx configuration definitions for SummonInheritance,
    /// with full customization support for all modded and vanilla item tiers.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// The null! initialisers only silence nullable warnings. Every entry is assigned in Init,
        /// so reading one before Init has run yields null, which is why some checks below test for
        /// null first.
        /// </summary>
        public static ConfigEntry<bool> ModEnabled = null!;
        public static ConfigEntry<bool> LiveSync = null!;
        public static ConfigEntry<bool> InheritEquipment = null!;
        /// <summary>
        /// The Risk of Options slider limits this to 0.1–2.0 in steps of 0.1, but a value typed
        /// into the config file is not clamped here.
        /// </summary>
        public static ConfigEntry<float> ItemStackMultiplier = null!;
        /// <summary>
        /// Its description treats 0 as uncapped. The Risk of Options slider offers 0–50.
        /// </summary>
        public static ConfigEntry<int> ItemCountCap = null!;

        /// <summary>
        /// Last fallback in IsTierAllowed, used when a tier matches neither a tier-def name nor an
        /// enum value in the two maps below.
        /// </summary>
        public static ConfigEntry<bool> InheritModdedOrUnknownTiers = null!;
        /// <summary>
        /// Keyed by the ItemTier enum value. Filled by BindBaseTier and by
        /// OnItemTierCatalogAvailable. A discovered tier whose enum value is already present
        /// replaces the stored entry.
        /// </summary>
        public static readonly Dictionary<ItemTier, ConfigEntry<bool>> TierConfigs = new Dictionary<ItemTier, ConfigEntry<bool>>();
        /// <summary>
        /// Case-insensitive map from both config keys (such as InheritTier_Tier1) and ItemTierDef
        /// names to a tier toggle, so several keys can share one ConfigEntry. IsTierAllowed checks
        /// it before the enum map.
        /// </summary>
        public static readonly Dictionary<string, ConfigEntry<bool>> TierDefNameConfigs = new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The summon-type toggles get no SettingChanged handler in this class. Here they are only
        /// bound and listed in Risk of Options.
        /// </summary>
        public static ConfigEntry<bool> InheritDronesAndTurrets = null!;
        public static ConfigEntry<bool> InheritBeetleGuards = null!;
        public static ConfigEntry<bool> InheritAurelionite = null!;
        public static ConfigEntry<bool> InheritSolusProbes = null!;
        public static ConfigEntry<bool> InheritSquidTurrets = null!;
        public static ConfigEntry<bool> InheritGhosts = null!;
        public static ConfigEntry<bool> InheritBackupDrones = null!;
        public static ConfigEntry<bool> InheritDevoted = null!;
        public static ConfigEntry<bool> InheritOtherMinions = null!;

        /// <summary>
        /// Defaults to false, unlike the other inheritance toggles. Changing it bumps
        /// EligibilityVersion and requests a full sync.
        /// </summary>
        public static ConfigEntry<bool> InheritDios = null!;
        /// <summary>
        /// Raw comma-separated text. Only parsedBlacklist is consulted at lookup time, and it is
        /// rebuilt from this value on every change.
        /// </summary>
        public static ConfigEntry<string> BlacklistedItems = null!;
        /// <summary>
        /// Trimmed entries from BlacklistedItems, compared case-insensitively but otherwise
        /// exactly, with no normalisation. "ghost" matches Ghost, but an in-game display name does
        /// not.
        /// </summary>
        private static readonly HashSet<string> parsedBlacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // --- Loop protection (summon-causing item detection) ---

        // Built-in list of items that spawn allies.
        private static readonly string[] BuiltinSummonItems = {
            "BeetleGland",        // Queen's Gland
            "RoboBallBuddy",
            "TitanGoldDuringTP",  // Halcyon Seed
            "Squid",              // Squid Polyp
            "GhostOnKill",        // Happiest Mask
            "Ghost",
            "MinorConstructOnKill",
            "VoidMegaCrabItem",
            "GummyClone",
            "MinionLeash"
        };
        /// <summary>
        /// Equipment counterpart of BuiltinSummonItems. It is copied into summonEquipmentSet on
        /// every rebuild.
        /// </summary>
        private static readonly string[] BuiltinSummonEquipment = {
            "DroneBackup",        // The Back-up!
        };

        /// <summary>
        /// Union of the built-in items, ExtraSummonItems entries and learned items, compared
        /// case-insensitively against ItemDef.name. RebuildSummonSets clears and refills it, so any
        /// name added only by LearnSummonItem survives because it is also written into
        /// LearnedSummonItems.
        /// </summary>
        private static readonly HashSet<string> summonItemSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Built-in equipment plus ExtraSummonEquipment entries, matched case-insensitively against
        /// EquipmentDef.name.
        /// </summary>
        private static readonly HashSet<string> summonEquipmentSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// When false, IsSummonItem returns false for every item, whatever the sets hold.
        /// </summary>
        public static ConfigEntry<bool> BlockSummonItems = null!;
        public static ConfigEntry<bool> BlockSummonEquipment = null!;
        public static ConfigEntry<string> ExtraSummonItems = null!;
        public static ConfigEntry<string> ExtraSummonEquipment = null!;
        /// <summary>
        /// Its description treats 0 as unlimited. The slider offers 0–100.
        /// </summary>
        public static ConfigEntry<int> MaxInheritingMinionsPerOwner = null!;
        public static ConfigEntry<bool> AutoDetectSummoners = null!;
        /// <summary>
        /// Read once, when the item catalog becomes available. Toggling it later has no effect
        /// until that callback runs again.
        /// </summary>
        public static ConfigEntry<bool> ProactiveBehaviorScan = null!;
        public static ConfigEntry<bool> ScanGameItems = null!;
        /// <summary>
        /// Normalized forms (see Normalize) of the Extra and learned item entries. A default
        /// comparer is enough because Normalize already upper-cases. Built-in names are not added
        /// here.
        /// </summary>
        private static readonly HashSet<string> userNormalizedSet = new HashSet<string>();
        /// <summary>
        /// Normalized forms of ExtraSummonEquipment only.
        /// </summary>
        private static readonly HashSet<string> userNormalizedEquipment = new HashSet<string>();
        /// <summary>
        /// Slider range 1–20.
        /// </summary>
        public static ConfigEntry<int> MaxMinionSyncsPerFrame = null!;
        /// <summary>
        /// Slider range 1–200.
        /// </summary>
        public static ConfigEntry<int> MaxItemChangesPerFrame = null!;
        public static ConfigEntry<bool> InheritHiddenItems = null!;
        public static ConfigEntry<bool> HideMinionAuraVisuals = null!;
        public static ConfigEntry<string> MinionVisualsToKeep = null!;
        public static ConfigEntry<bool> LogMinionVisuals = null!;
        /// <summary>
        /// Interval in seconds, default 1.
        /// </summary>
        public static ConfigEntry<float> MinionVisualScanSeconds = null!;

        /// <summary>
        /// Items added at runtime by AddAutoSummonItem. Nothing in this class saves or clears it,
        /// so RebuildSummonSets leaves it intact and it lasts only for the process.
        /// </summary>
        private static readonly HashSet<string> autoSummonSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Persisted list written by LearnSummonItem. A user edit, or the write itself, raises
        /// SettingChanged, which runs RebuildSummonSets.
        /// </summary>
        public static ConfigEntry<string> LearnedSummonItems = null!;
        /// <summary>
        /// Parsed copy of LearnedSummonItems. LearnSummonItem joins it back into the config string,
        /// so what is saved is exactly this set.
        /// </summary>
        private static readonly HashSet<string> learnedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static ConfigEntry<bool> VerboseLogging = null!;
        public static ConfigEntry<bool> DumpItemCodenames = null!;


        /// <summary>
        /// Public counter incremented whenever an input to the eligibility checks changes: tier
        /// toggles, blacklist, summon sets, hidden items or Dio's setting. Other code can compare a
        /// remembered value with it to notice such changes.
        /// </summary>
        public static int EligibilityVersion = 0;

        /// <summary>
        /// Kept so OnItemTierCatalogAvailable can bind new tier entries after Init has returned.
        /// </summary>
        private static ConfigFile configFile = null!;
        /// <summary>
        /// Decides whether any RiskOfOptions type is touched. Both registration methods are only
        /// called when this is true.
        /// </summary>
        private static bool riskOfOptionsInstalled = false;

        /// <summary>
        /// Initializes configuration settings, catalogs, and registers Risk of Options if installed.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // Must be stored before the catalog callbacks below are registered, since the tier
            // callback returns early while this is null.
            configFile = config;
            // Detects Risk of Options by its plugin GUID in the chainloader's loaded plugin table,
            // without referencing any of its types.
            riskOfOptionsInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");

            // 1. General Settings
            ModEnabled = config.Bind("1. General", "ModEnabled", true, "Enable or disable the SummonInheritance mod.");
            // The descriptions passed to Bind are what users see in the .cfg file and in Risk of
            // Options.
            LiveSync = config.Bind("1. General", "LiveSync", true, "Dynamically update living summons' inventories whenever you pick up new items during a stage.");
            InheritEquipment = config.Bind("1. General", "InheritEquipment", true, "Whether summons also inherit the player's active equipment.");
            ItemStackMultiplier = config.Bind("1. General", "ItemStackMultiplier", 1.0f, "Fraction of player's item count given to summons (1.0 = 100%, 0.5 = 50%).");
            ItemCountCap = config.Bind("1. General", "ItemCountCap", 0, "Maximum stacks of any single item granted to a summon (0 = uncapped).");

            // 2. Item Tiers
            InheritModdedOrUnknownTiers = config.Bind("2. Item Tiers", "InheritModdedOrUnknownTiers", true, "Automatically inherit items belonging to custom modded or uncataloged tiers (e.g. Starstorm 2 Relics, DLC tiers).");
            // The base tiers are bound before the tier catalog callback is registered, so that
            // callback finds their InheritTier_ keys and aliases the vanilla tier defs instead of
            // binding them twice.
            BindBaseTier(config, ItemTier.Tier1, "InheritTier_Tier1", "Common (White)");
            BindBaseTier(config, ItemTier.Tier2, "InheritTier_Tier2", "Uncommon (Green)");
            BindBaseTier(config, ItemTier.Tier3, "InheritTier_Tier3", "Legendary (Red)");
            BindBaseTier(config, ItemTier.Boss, "InheritTier_Boss", "Boss (Yellow)");
            BindBaseTier(config, ItemTier.Lunar, "InheritTier_Lunar", "Lunar (Blue)");
            BindBaseTier(config, ItemTier.VoidTier1, "InheritTier_VoidTier1", "Void Common");
            BindBaseTier(config, ItemTier.VoidTier2, "InheritTier_VoidTier2", "Void Uncommon");
            BindBaseTier(config, ItemTier.VoidTier3, "InheritTier_VoidTier3", "Void Legendary");
            BindBaseTier(config, ItemTier.VoidBoss, "InheritTier_VoidBoss", "Void Boss");

            // 3. Summon Types
            InheritDronesAndTurrets = config.Bind("3. Summon Types", "InheritDronesAndTurrets", true, "Inherit items on purchaseable drones and gunner turrets.");
            InheritBeetleGuards = config.Bind("3. Summon Types", "InheritBeetleGuards", true, "Inherit items on Queen's Gland Beetle Guards.");
            InheritAurelionite = config.Bind("3. Summon Types", "InheritAurelionite", true, "Inherit items on Halcyon Seed Golden Titan (Aurelionite).");
            InheritSolusProbes = config.Bind("3. Summon Types", "InheritSolusProbes", true, "Inherit items on Empathy Cores Solus Probes.");
            InheritSquidTurrets = config.Bind("3. Summon Types", "InheritSquidTurrets", true, "Inherit items on Squid Polyp turrets.");
            InheritGhosts = config.Bind("3. Summon Types", "InheritGhosts", true, "Inherit items on Happiest Mask ghosts.");
            InheritBackupDrones = config.Bind("3. Summon Types", "InheritBackupDrones", true, "Inherit items on The Back-up equipment strike drones.");
            InheritDevoted = config.Bind("3. Summon Types", "InheritDevoted", true, "Inherit items on Devoted Lemurians and Seekers of the Storm allies.");
            InheritOtherMinions = config.Bind("3. Summon Types", "InheritOtherMinions", true, "Inherit items on any other minion/creature belonging to your team (including modded summons).");

            // 4. Safety & Blacklist
            InheritDios = config.Bind("4. Safety & Blacklist", "InheritDios", false, "Allow summons to inherit ExtraLife (Dio's Best Friend). Disabled by default to prevent drone revival bugs.");
            BlacklistedItems = config.Bind("4. Safety & Blacklist", "BlacklistedItems", "LunarPrimaryReplacement, LunarSecondaryReplacement, LunarUtilityReplacement, LunarSpecialReplacement, TitanGoldDuringTP, RoboBallBuddy, BeetleGland, MinionLeash, Ghost", "Comma-separated item codenames to blacklist from being given to summons.");

            // 5. Loop Protection
            BlockSummonItems = config.Bind("5. Loop Protection", "BlockSummonItems", true, "Never copy items that spawn extra drones/allies (Queen's Gland, Defiant Gouge, Zoea, Squid Polyp, Happiest Mask, ...) onto summons. Prevents infinite summon loops. Strongly recommended.");
            BlockSummonEquipment = config.Bind("5. Loop Protection", "BlockSummonEquipment", true, "Never copy equipment that spawns allies (The Back-up) onto summons. Prevents infinite summon loops. Strongly recommended.");
            ExtraSummonItems = config.Bind("5. Loop Protection", "ExtraSummonItems", "", "Comma-separated extra items that spawn allies. Each entry can be the item codename (ITEM_BLUELEMURIAN) or its in-game name (Smouldering Comet, Vengeful Spirit). Added on top of the built-in list.");
            ExtraSummonEquipment = config.Bind("5. Loop Protection", "ExtraSummonEquipment", "", "Comma-separated extra equipment that spawns allies. Each entry can be the codename or the in-game name. Added on top of the built-in list.");
            MaxInheritingMinionsPerOwner = config.Bind("5. Loop Protection", "MaxInheritingMinionsPerOwner", 40, "Safety net: maximum number of minions per player that may receive inherited items at the same time (0 = unlimited). Stops runaway spawn loops caused by unknown modded summon items.");
            AutoDetectSummoners = config.Bind("5. Loop Protection", "AutoDetectSummoners", true, "Behaviour-based detection: if an inheriting minion summons an ally, the new ally is blocked from inheriting and the responsible item is learned automatically (works for modded items, no names needed).");
            ScanGameItems = config.Bind("5. Loop Protection", "ScanGameItems", true, "Also run the startup scan on the game's own item behaviours (catches new vanilla items that spawn allies). Detected items are listed in the log.");
            ProactiveBehaviorScan = config.Bind("5. Loop Protection", "ProactiveBehaviorScan", true, "At startup, scan the item-behaviour classes of installed mods; items whose code spawns allies (DirectorCore.TrySpawnObject / MasterSummon) are never inherited, before anything spawns. Detected items are listed in the log.");
            LearnedSummonItems = config.Bind("5. Loop Protection", "LearnedSummonItems", "", "Filled in automatically by AutoDetectSummoners. Comma-separated item codenames learned to spawn allies. You can edit or clear it.");
            VerboseLogging = config.Bind("5. Loop Protection", "VerboseLogging", false, "Log every item/equipment that gets blocked from inheritance. Useful for testing.");
            DumpItemCodenames = config.Bind("5. Loop Protection", "DumpItemCodenames", false, "On game load, print the codename of every item and equipment to the BepInEx log so you can find names for the Extra* lists.");

            // 6. Performance
            MaxMinionSyncsPerFrame = config.Bind("6. Performance", "MaxMinionSyncsPerFrame", 3, "How many minions are looked at per frame (the others wait in a queue). Looking at a minion is cheap; the expensive part is changing its inventory, which is limited by MaxItemChangesPerFrame.");
            MaxItemChangesPerFrame = config.Bind("6. Performance", "MaxItemChangesPerFrame", 30, "Maximum number of inventory changes (items given or removed) per frame across all minions. Each change makes the game and every installed mod react once, so this is what keeps frame times flat when many minions or many different items appear at once. Lower = smoother, items arrive a few frames later. Does not reduce what minions end up with.");
            InheritHiddenItems = config.Bind("4. Safety & Blacklist", "InheritHiddenItems", false, "Also copy hidden items (internal marker/helper items that never show in the inventory). Leave off unless a mod you use relies on a hidden item to give its effect to minions.");
            // Bound under section "4." even though it sits among later sections; the section
            // string, not the call order, decides where it appears in the file.
            InheritHiddenItems.SettingChanged += (_, _) => { EligibilityVersion++; SummonInheritancePlugin.RequestSyncAll(); };
            HideMinionAuraVisuals = config.Bind("7. Visuals", "HideMinionAuraVisuals", false, "Cosmetic only. Hides the auras, rings and indicators that items create around your minions (Focus Crystal, Bustling Fungus, modded item auras...). Only the drawing is turned off: the effects still work exactly the same. Helps readability and frame rate with many minions. Each player can turn this on for themselves, it does not have to be the host. Auras already on screen when you turn this off come back the next time they are created (for example next stage).");
            MinionVisualsToKeep = config.Bind("7. Visuals", "MinionVisualsToKeep", "", "Comma-separated name parts of aura objects that must stay visible even when HideMinionAuraVisuals is on, for example: Shield, Warbanner. Names are listed in the log when LogMinionVisuals is on.");
            LogMinionVisuals = config.Bind("7. Visuals", "LogMinionVisuals", false, "Write to the log the name of each aura object found on a minion and whether it was hidden or kept. Use it to find names for MinionVisualsToKeep, or to report an aura that is not being hidden.");
            MinionVisualScanSeconds = config.Bind("7. Visuals", "MinionVisualScanSeconds", 1f, "How often (in seconds) the mod processes newly created auras on minions. Lower hides new auras sooner, higher costs a little less. New auras are reported by the game as they are created, so this does not search the scene (only a rare safety scan does).");
            // Each of these handlers bumps EligibilityVersion first and then asks the plugin to
            // resync, so a sync started by the request sees the new version.
            InheritDios.SettingChanged += (_, _) => { EligibilityVersion++; SummonInheritancePlugin.RequestSyncAll(); };
            InheritModdedOrUnknownTiers.SettingChanged += (_, _) => { EligibilityVersion++; SummonInheritancePlugin.RequestSyncAll(); };
            BlockSummonItems.SettingChanged += (_, _) => { EligibilityVersion++; SummonInheritancePlugin.RequestSyncAll(); };
            // Runs after all Bind calls because it reads the Extra and Learned entries. It sits
            // before the SettingChanged hooks, so building the initial sets does not depend on
            // them.
            RebuildSummonSets();
            // BlacklistedItems.Value is dereferenced without a null check inside, so this must
            // follow the Bind of BlacklistedItems.
            UpdateBlacklistCache();
            // A blacklist edit only re-parses the blacklist; the summon sets are untouched.
            BlacklistedItems.SettingChanged += (_, _) => { UpdateBlacklistCache(); };
            // Any edit to a summon list rebuilds all summon sets from scratch, so removing an
            // entry takes effect without a restart.
            ExtraSummonItems.SettingChanged += (_, _) => { RebuildSummonSets(); };
            ExtraSummonEquipment.SettingChanged += (_, _) => { RebuildSummonSets(); };
            LearnedSummonItems.SettingChanged += (_, _) => { RebuildSummonSets(); };

            // Register Risk of Options settings
            if (riskOfOptionsInstalled)
            {
                // Kept in a separate method so RiskOfOptions types are only resolved when the
                // plugin is present.
                TryRegisterBaseRiskOfOptions();
            }

            // CallWhenAvailable runs the handler immediately if the catalog is already loaded,
            // otherwise later. Base tiers have already been sent to Risk of Options at this point,
            // and discovered tiers are added one by one as they are bound.
            ItemTierCatalog.availability.CallWhenAvailable(OnItemTierCatalogAvailable);
            ItemCatalog.availability.CallWhenAvailable(OnItemCatalogAvailable);
            EquipmentCatalog.availability.CallWhenAvailable(OnEquipmentCatalogAvailable);
        }

        // ------------------------------------------------------------------
        // Loop protection: summon item / equipment detection
        // ------------------------------------------------------------------

        private static void RebuildSummonSets()
        {
            // Full rebuild: both sets are cleared and refilled from every persisted source.
            // autoSummonSet is deliberately not part of this.
            summonItemSet.Clear();
            summonEquipmentSet.Clear();
            foreach (string name in BuiltinSummonItems) summonItemSet.Add(name);
            foreach (string name in BuiltinSummonEquipment) summonEquipmentSet.Add(name);
            // The null checks let this run before the entries are bound; a missing entry then
            // contributes nothing.
            AddCsv(ExtraSummonItems != null ? ExtraSummonItems.Value : null, summonItemSet);
            // learnedSet is rebuilt from the config string so it stays identical to what is saved,
            // including user edits or clearing.
            learnedSet.Clear();
            AddCsv(LearnedSummonItems != null ? LearnedSummonItems.Value : null, learnedSet);
            foreach (string name in learnedSet) summonItemSet.Add(name);
            // Bumped once after the item sets are filled; RequestSyncAll at the end follows all
            // updates.
            EligibilityVersion++;
            AddCsv(ExtraSummonEquipment != null ? ExtraSummonEquipment.Value : null, summonEquipmentSet);
            // The normalized sets let users write display names or differently spelled codenames,
            // which the exact-match sets above cannot catch.
            userNormalizedSet.Clear();
            AddNormalizedCsv(ExtraSummonItems != null ? ExtraSummonItems.Value : null, userNormalizedSet);
            AddNormalizedCsv(LearnedSummonItems != null ? LearnedSummonItems.Value : null, userNormalizedSet);
            userNormalizedEquipment.Clear();
            AddNormalizedCsv(ExtraSummonEquipment != null ? ExtraSummonEquipment.Value : null, userNormalizedEquipment);
            SummonInheritancePlugin.RequestSyncAll();
        }

        /// <summary>
        /// Splits on commas, normalizes each piece and drops pieces that normalize to nothing. For
        /// example, "Smouldering Comet, ITEM_BLUELEMURIAN" yields SMOULDERINGCOMET and
        /// BLUELEMURIAN.
        /// </summary>
        private static void AddNormalizedCsv(string csv, HashSet<string> target)
        {
            if (string.IsNullOrWhiteSpace(csv)) return;
            foreach (string raw in csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string n = Normalize(raw);
                if (n.Length > 0) target.Add(n);
            }
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased with the invariant culture, then drops a
        /// leading ITEM when more follows. "ITEM_BLUELEMURIAN" becomes ITEMBLUELEMURIAN, then
        /// BLUELEMURIAN. "Item" alone stays ITEM. Null or empty input gives "". Both sides of every
        /// comparison pass through here, so the prefix rule applies equally to both.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // The result can never be longer than the input, so a buffer of the input's length is
            // always large enough.
            char[] chars = new char[value.Length];
            int len = 0;
            foreach (char c in value) if (char.IsLetterOrDigit(c)) chars[len++] = char.ToUpperInvariant(c);
            string s = new string(chars, 0, len);
            if (s.StartsWith("ITEM") && s.Length > 4) s = s.Substring(4);
            return s;
        }

        /// <summary>
        /// Cached result of a one-time reflection lookup of a static Language.GetString(string,
        /// string) overload. It stays null if no such public overload exists.
        /// </summary>
        private static System.Reflection.MethodInfo getStringWithLanguage;
        /// <summary>
        /// Set before the lookup so a failed lookup is never retried.
        /// </summary>
        private static bool getStringLookedUp;

        /// <summary>English string for a language token, or null.</summary>
        private static string GetEnglishString(string token)
        {
            // Any exception from lookup or invocation is swallowed and the method returns null, so
            // name matching falls back to codename and current-language checks.
            try
            {
                if (!getStringLookedUp)
                {
                    getStringLookedUp = true;
                    getStringWithLanguage = typeof(Language).GetMethod("GetString", new[] { typeof(string), typeof(string) });
                }
                if (getStringWithLanguage != null)
                {
                    // Invoked with a null target as a static method, asking for the token's text
                    // in the "en" language.
                    return getStringWithLanguage.Invoke(null, new object[] { token, "en" }) as string;
                }
            }
            catch { }
            return null;
        }

        // Matches a catalog entry against the user's list: codename, localized name, or the English name.
        private static bool MatchesUserList(string codename, string nameToken, HashSet<string> normalizedEntries)
        {
            // An empty list returns early, before any Normalize or language lookups.
            if (normalizedEntries.Count == 0) return false;
            // Codename check first. The cheapest match needs no language lookup.
            if (normalizedEntries.Contains(Normalize(codename))) return true;
            if (string.IsNullOrEmpty(nameToken)) return false;
            // The != nameToken test skips a result that just echoes the token, so an untranslated
            // token is not compared as if it were a name.
            string localized = Language.GetString(nameToken);
            if (!string.IsNullOrEmpty(localized) && localized != nameToken && normalizedEntries.Contains(Normalize(localized))) return true;
            // English is tried last so a user list written in English still matches while the game
            // runs in another language.
            string english = GetEnglishString(nameToken);
            return !string.IsNullOrEmpty(english) && english != nameToken && normalizedEntries.Contains(Normalize(english));
        }

        /// <summary>
        /// Unlike AddNormalizedCsv, entries are only trimmed, not normalized, so they suit the
        /// exact, case-insensitive sets. Duplicates collapse in the HashSet.
        /// </summary>
        private static void AddCsv(string csv, HashSet<string> target)
        {
            if (string.IsNullOrWhiteSpace(csv)) return;
            foreach (string raw in csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string item = raw.Trim();
                if (item.Length > 0) target.Add(item);
            }
        }

        /// <summary>True when the item whose name is this ItemDef.name (codename or localized name) spawns allies.</summary>
        public static bool IsSummonItemName(string name)
        {
            // Unlike IsSummonItem, this ignores BlockSummonItems and does no language lookup; user
            // entries are matched only against the normalized form of the given name. For example,
            // "Vengeful Spirit" listed by the user matches a name passed as "vengeful-spirit".
            return summonItemSet.Contains(name) || autoSummonSet.Contains(name) || (userNormalizedSet.Count > 0 && userNormalizedSet.Contains(Normalize(name)));
        }

        /// <summary>Adds an item learned by behaviour detection.</summary>
        public static void AddAutoSummonItem(string name)
        {
            // Null or empty names are ignored. No sync is requested here, only the version bump.
            if (!string.IsNullOrEmpty(name))
            {
                autoSummonSet.Add(name);
                EligibilityVersion++;
            }
        }

        /// <summary>Learned at runtime and saved to LearnedSummonItems.</summary>
        public static void LearnSummonItem(string name)
        {
            // Names already in summonItemSet (built-in, Extra or already learned) return early, so
            // nothing is duplicated in the saved list.
            if (string.IsNullOrEmpty(name) || summonItemSet.Contains(name)) return;
            summonItemSet.Add(name);
            learnedSet.Add(name);
            EligibilityVersion++;
            // Setting Value raises SettingChanged, which runs RebuildSummonSets and so refreshes
            // the normalized set and requests a sync. HashSet order is unspecified, so the saved
            // order may vary.
            LearnedSummonItems.Value = string.Join(", ", learnedSet);
        }

        /// <summary>Returns true when the given item definition is recognised as something that spawns allies.</summary>
        public static bool IsSummonItem(ItemDef itemDef)
        {
            // The null check covers calls made before Init. With blocking off, no item counts as a
            // summon item, including learned ones.
            if (itemDef == null || BlockSummonItems == null || !BlockSummonItems.Value) return false;
            // Exact sets are checked first; MatchesUserList may perform language lookups, so it
            // runs last.
            return summonItemSet.Contains(itemDef.name) || autoSummonSet.Contains(itemDef.name)
                || MatchesUserList(itemDef.name, itemDef.nameToken, userNormalizedSet);
        }

        /// <summary>Returns true when the given equipment index is recognised as something that spawns allies.</summary>
        public static bool IsSummonEquipment(EquipmentIndex index)
        {
            // EquipmentIndex.None and disabled blocking both return false before any catalog
            // access.
            if (index == EquipmentIndex.None || BlockSummonEquipment == null || !BlockSummonEquipment.Value) return false;
            // An index with no definition yields false.
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(index);
            return def != null && (summonEquipmentSet.Contains(def.name) || MatchesUserList(def.name, def.nameToken, userNormalizedEquipment));
        }

        /// <summary>
        /// Logs which summon-item names the catalog cannot resolve by codename. An Extra entry
        /// written as an in-game name can appear here, because only the normalized matching handles
        /// such names. It also optionally dumps all codenames and starts the behaviour scan.
        /// </summary>
        private static void OnItemCatalogAvailable()
        {
            try
            {
                var missing = new List<string>();
                foreach (string name in summonItemSet)
                {
                    // Logs a name rather than dropping it, so an unresolved entry still blocks an
                    // item of that name if one is added later.
                    if (ItemCatalog.FindItemIndex(name) == ItemIndex.None) missing.Add(name);
                }
                if (missing.Count > 0)
                    SummonInheritancePlugin.Log.LogInfo("Loop protection: these summon-item names were not found in the item catalog (harmless, may be renamed or from a mod that is not installed): " + string.Join(", ", missing));
                else
                    SummonInheritancePlugin.Log.LogInfo("Loop protection: all " + summonItemSet.Count + " summon-item names resolved.");
                // Dumps each ItemDef.name, the spelling the exact-match sets and the blacklist
                // expect.
                if (DumpItemCodenames.Value)
                {
                    var all = new List<string>();
                    foreach (ItemIndex ii in ItemCatalog.allItems)
                    {
                        ItemDef d = ItemCatalog.GetItemDef(ii);
                        if (d != null) all.Add(d.name);
                    }
                    SummonInheritancePlugin.Log.LogInfo("ITEM CODENAMES: " + string.Join(", ", all));
                }
                // The scanner runs here because it needs the item catalog. Any exception it throws
                // is caught below and logged as a warning, so it cannot break catalog loading.
                if (ProactiveBehaviorScan.Value) ItemBehaviorScanner.Run();
            }
            catch (Exception e)
            {
                SummonInheritancePlugin.Log.LogWarning("Item catalog check failed: " + e);
            }
        }

        /// <summary>
        /// Same checks and dump as the item version, for equipment.
        /// </summary>
        private static void OnEquipmentCatalogAvailable()
        {
            try
            {
                var missing = new List<string>();
                foreach (string name in summonEquipmentSet)
                {
                    if (EquipmentCatalog.FindEquipmentIndex(name) == EquipmentIndex.None) missing.Add(name);
                }
                if (missing.Count > 0)
                    SummonInheritancePlugin.Log.LogInfo("Loop protection: these summon-equipment names were not found in the equipment catalog: " + string.Join(", ", missing));
                else
                    SummonInheritancePlugin.Log.LogInfo("Loop protection: all " + summonEquipmentSet.Count + " summon-equipment names resolved.");
                if (DumpItemCodenames.Value)
                {
                    var all = new List<string>();
                    // Walks every index from 0 to equipmentCount − 1 and skips indices without a
                    // definition.
                    for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
                    {
                        EquipmentDef d = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                        if (d != null) all.Add(d.name);
                    }
                    SummonInheritancePlugin.Log.LogInfo("EQUIPMENT CODENAMES: " + string.Join(", ", all));
                }
            }
            catch (Exception e)
            {
                SummonInheritancePlugin.Log.LogWarning("Equipment catalog check failed: " + e);
            }
        }

        /// <summary>
        /// Binds a default-true toggle and stores it under both the enum value and its own key. The
        /// vanilla tier-def name is aliased to it later by OnItemTierCatalogAvailable.
        /// </summary>
        private static void BindBaseTier(ConfigFile config, ItemTier tier, string key, string name)
        {
            var cfg = config.Bind("2. Item Tiers", key, true, "Inherit " + name + " items.");
            TierConfigs[tier] = cfg;
            TierDefNameConfigs[key] = cfg; // Also bound under its key
            cfg.SettingChanged += (_, _) => { EligibilityVersion++; SummonInheritancePlugin.RequestSyncAll(); };
        }

        /// <summary>
        /// Binds a toggle for each tier def not yet mapped and aliases known ones by def name.
        /// Example: def "Tier1Def" gives cleanName "Tier1" and key "InheritTier_Tier1", which
        /// BindBaseTier already stored, so "Tier1Def" becomes an alias of the Tier1 entry. A new
        /// def "FooTierDef" gets a fresh entry under "InheritTier_FooTier".
        /// </summary>
        private static void OnItemTierCatalogAvailable()
        {
            // A null configFile means Init has not run, so there is nowhere to bind.
            if (configFile == null) return;
            try
            {
                foreach (ItemTierDef tierDef in ItemTierCatalog.allItemTierDefs)
                {
                    // Null defs and defs with no name are skipped, because both keys are derived
                    // from the name.
                    if (tierDef == null) continue;
                    string defName = tierDef.name;
                    if (string.IsNullOrEmpty(defName)) continue;

                    // Replace removes every occurrence of "Def", not just a suffix, before the
                    // InheritTier_ prefix is added.
                    string cleanName = defName.Replace("Def", "").Trim();
                    string key = "InheritTier_" + cleanName;

                    // Check if we already mapped it (e.g. the base tiers by name)
                    // DO NOT register a second card under the same settings element in Risk of Options
                    if (!TierDefNameConfigs.ContainsKey(defName) && !TierDefNameConfigs.ContainsKey(key))
                    {
                        // Brand-new unmapped tier declaration (e.g. custom modded tiers)
                        var cfg = configFile.Bind("2. Item Tiers", key, true, "Dynamically discovered tier: Inherit " + cleanName + " items.");
                        
                        // Overwrites any earlier entry for this enum value, so the enum lookup in
                        // IsTierAllowed then uses this new toggle.
                        TierConfigs[tierDef.tier] = cfg;
                        TierDefNameConfigs[defName] = cfg;
                        TierDefNameConfigs[key] = cfg;
                        cfg.SettingChanged += (_, _) => { EligibilityVersion++; SummonInheritancePlugin.RequestSyncAll(); };

                        // Only new entries are sent to Risk of Options; base tiers were already
                        // registered in TryRegisterBaseRiskOfOptions, so adding them again would
                        // show a second control.
                        if (riskOfOptionsInstalled)
                        {
                            TryRegisterOption(cfg);
                        }

                        Debug.Log($"[SummonInheritance] Dynamically registered tier: {cleanName} ({tierDef.tier})");
                    }
                    else
                    {
                        // Already mapped in base registry, just alias this specific def name
                        if (TierConfigs.TryGetValue(tierDef.tier, out var existingCfg))
                        {
                            // Alias only when the enum value is mapped; otherwise this def name
                            // stays unmapped and IsTierAllowed falls back to the enum and then to
                            // the modded/unknown toggle.
                            TierDefNameConfigs[defName] = existingCfg;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure stops the scan for the remaining defs, but tiers already bound keep
                // working.
                Debug.LogWarning($"[SummonInheritance] Error scanning ItemTierCatalog: {e}");
            }
        }

        /// <summary>
        /// Determines whether the given ItemDef's tier is permitted to be inherited by summons.
        /// </summary>
        public static bool IsTierAllowed(ItemDef itemDef)
        {
            // Resolves a tier in three steps: tier-def name, then enum value, then
            // InheritModdedOrUnknownTiers. With defaults, a Tier1 item resolves to "Tier1Def",
            // aliased to InheritTier_Tier1, and returns true. An item whose tier is in neither map
            // returns the fallback setting.
            if (itemDef == null) return false;
            // Items without a tier are always excluded
            if (itemDef.tier == ItemTier.NoTier) return false;

            // 1. Check by ItemTierDef name (ultra robust against dynamically added duplicates or enum conflicts)
            try
            {
                // An exception here is swallowed and the lookup continues with the enum value.
                ItemTierDef tierDef = ItemTierCatalog.GetItemTierDef(itemDef.tier);
                if (tierDef != null && !string.IsNullOrEmpty(tierDef.name))
                {
                    if (TierDefNameConfigs.TryGetValue(tierDef.name, out var cfg))
                    {
                        // A name match wins even when the enum map holds a different entry for the
                        // same value.
                        return cfg.Value;
                    }
                }
            }
            catch { }

            // 2. Check by ItemTier enum index
            if (TierConfigs.TryGetValue(itemDef.tier, out var boundCfg))
            {
                // Reached when the def is missing, unnamed or not aliased.
                return boundCfg.Value;
            }

            // 3. Modded or unmapped tier fallback
            return InheritModdedOrUnknownTiers.Value;
        }

        /// <summary>
        /// Rebuilds the parsed blacklist, bumps EligibilityVersion and requests a sync. An empty or
        /// whitespace setting leaves the blacklist empty, so nothing is blacklisted.
        /// </summary>
        private static void UpdateBlacklistCache()
        {
            parsedBlacklist.Clear();
            EligibilityVersion++;
            if (!string.IsNullOrWhiteSpace(BlacklistedItems.Value))
            {
                foreach (string item in BlacklistedItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    parsedBlacklist.Add(item.Trim());
                }
            }
            SummonInheritancePlugin.RequestSyncAll();
        }

        /// <summary>
        /// Checks if an item name matches one of the blacklisted codenames.
        /// </summary>
        public static bool IsItemBlacklisted(string itemName)
        {
            // Exact, case-insensitive codename match only; display names do not match.
            return parsedBlacklist.Contains(itemName);
        }

        /// <summary>
        /// Internal method to register options with Risk of Options API.
        /// Uses MethodImpl(NoInlining | NoOptimization) to prevent JIT type-loading
        /// exceptions when Risk of Options is absent in the runtime environment.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void TryRegisterBaseRiskOfOptions()
        {
            // One outer try covers all registration, so an exception stops the remaining AddOption
            // calls without affecting the config entries themselves.
            try {
                RiskOfOptions.ModSettingsManager.SetModDescription(
                    "Allows all summoned minions, drones, turrets, and allied creatures in your team to inherit your items and equipment.",
                    SummonInheritancePlugin.PluginGUID,
                    SummonInheritancePlugin.PluginName);
                try {
                    // The resource name is the assembly's default namespace followed by the file
                    // name; a null stream just means no icon is set.
                    using (var stream = typeof(ModConfig).Assembly.GetManifestResourceStream("SummonInheritanceFix.icon.png")) {
                        if (stream != null) {
                            byte[] bytes = new byte[stream.Length];
                            stream.Read(bytes, 0, bytes.Length);
                            // The starting size does not matter: Unity's LoadImage resizes the
                            // texture to the decoded image.
                            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                            if (ImageConversion.LoadImage(tex, bytes)) {
                                // The sprite covers the whole decoded texture with a centred
                                // pivot.
                                var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                                RiskOfOptions.ModSettingsManager.SetModIcon(sprite, SummonInheritancePlugin.PluginGUID, SummonInheritancePlugin.PluginName);
                            }
                        }
                    }
                } catch (Exception iconEx) {
                    Debug.LogWarning($"[SummonInheritance] Failed to load embedded icon: {iconEx}");
                }
                // Options appear in the order they are added here.
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(ModEnabled));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(LiveSync));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritEquipment));
                // The slider lets users pick only 0.1–2.0, but the bound entry keeps whatever the
                // config file holds.
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(ItemStackMultiplier, new RiskOfOptions.OptionConfigs.StepSliderConfig { min = 0.1f, max = 2.0f, increment = 0.1f }));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(ItemCountCap, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 0, max = 50 }));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritModdedOrUnknownTiers));
                // At this point TierConfigs holds only the nine base tiers, since Init calls this
                // before the tier catalog callback is registered. Discovered tiers are added later
                // through TryRegisterOption.
                foreach (var cfg in TierConfigs) RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(cfg.Value));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritDronesAndTurrets));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritBeetleGuards));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritAurelionite));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritSolusProbes));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritSquidTurrets));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritGhosts));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritBackupDrones));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritDevoted));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritOtherMinions));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritDios));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(BlockSummonItems));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(BlockSummonEquipment));
                // 0 is kept in range because it is the value the description treats as unlimited.
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(MaxInheritingMinionsPerOwner, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 0, max = 100 }));
                // Starts at 1, so the slider cannot select zero minions per frame.
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(MaxMinionSyncsPerFrame, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 1, max = 20 }));
                // Also starts at 1; the description calls lower values smoother.
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(MaxItemChangesPerFrame, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 1, max = 200 }));

                // Some settings have no control here, for example the Extra lists, learned items
                // and visual name lists; they are edited in the config file.
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritHiddenItems));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(HideMinionAuraVisuals));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(VerboseLogging));
            } catch (Exception e) {
                // Registration errors are logged, not rethrown, so the mod keeps loading without
                // its options page.
                Debug.LogWarning($"[SummonInheritance] Failed to register base RiskOfOptions: {e}");
            }
        }

        /// <summary>
        /// Internal method to register dynamic options with Risk of Options API.
        /// Uses MethodImpl(NoInlining | NoOptimization) to prevent JIT verifier exceptions. The
        /// option is built here, so OnItemTierCatalogAvailable holds no RiskOfOptions type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void TryRegisterOption(ConfigEntry<bool> entry)
        {
            // Each discovered tier is registered separately; a failure affects only that one
            // option.
            try {
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(entry));
            } catch (Exception e) {
                Debug.LogWarning($"[SummonInheritance] Failed to register dynamic option: {e}");
            }
        }

    }
}
