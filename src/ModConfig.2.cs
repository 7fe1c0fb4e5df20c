/*
 * Holds the mod's BepInEx configuration and the lookup caches built from it: which item tiers
 * summons may inherit, which item names are blacklisted, and which items or equipment count as
 * ally-spawning so they are never copied onto summons. Init must run before anything else here: it
 * binds every entry, builds the summon-name and blacklist sets from their text values, and hooks
 * SettingChanged so later edits rebuild those sets. When RiskOfOptions is loaded it also adds menu
 * options. It defers catalog-dependent work to RoR2 availability callbacks: tier discovery binds
 * toggles for unseen tiers, and the item and equipment callbacks log unresolved summon names,
 * optionally dump every codename and start the behaviour scanner. Callers query the static sets
 * through the Is* methods and feed detections back through AddAutoSummonItem and LearnSummonItem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using RoR2;

namespace SummonInheritanceFix
{
    /// <summary>
    /// Every ConfigEntry field starts as null! and is only assigned in Init. Members that touch an
    /// entry's Value, apart from the null-guarded IsSummonItem and IsSummonEquipment, therefore
    /// depend on Init having run first.
    /// </summary>
    public static class ModConfig
    {
        // -------------------------------------------------
        // Loop-protection / summon-item lists
        //
        // WHY THIS EXISTS: "give everything to everything" creates infinite loops for
        // any item/equipment whose *effect itself spawns an ally*. Example: giving
        // Queen's Gland to a summon makes the summon spawn a Beetle Guard, which then
        // also has Queen's Gland, which spawns another one, ... runaway.
        // -------------------------------------------------

        /// <summary>Built-in item names that spawn an ally/minion/drone. Never inherited.</summary>
        private static readonly string[] BuiltinSummonItems = new string[]
        {
            "BeetleGland",            // Queen's Gland (spawns Beetle Guard)
            "RoboBallBuddy",
            "TitanGoldDuringTP",      // Halcyon Seed (spawns Aurelionite titan)
            "Squid",                  // Squid Polyp (spawns squid turret)
            "GhostOnKill",            // Happiest Mask (spawns ghosts on kill)
            "Ghost",                  // Happiest Mask item (fallback name)
            "MinorConstructOnKill",
            "VoidMegaCrabItem",
            "GummyClone",
            "MinionLeash",
        };

        /// <summary>Built-in equipment names that spawn an ally/drone. Never inherited.</summary>
        private static readonly string[] BuiltinSummonEquipment = new string[]
        {
            "DroneBackup",            // The Back-up (spawns a strike drone)
        };

        // Cached HashSets for fast summon item/equipment lookup (rebuilt on config change).
        private static readonly HashSet<string> summonItemSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Equipment counterpart of summonItemSet: it holds the built-in equipment names plus
        /// ExtraSummonEquipment, and lookups ignore case. Nothing learned or auto-detected is ever
        /// added to it.
        /// </summary>
        private static readonly HashSet<string> summonEquipmentSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gates only IsSummonItem; IsSummonItemName answers from the sets whatever this toggle is
        /// set to.
        /// </summary>
        public static ConfigEntry<bool> BlockSummonItems = null!;
        /// <summary>
        /// Gates IsSummonEquipment in the same way, read live on each call.
        /// </summary>
        public static ConfigEntry<bool> BlockSummonEquipment = null!;
        public static ConfigEntry<string> ExtraSummonItems = null!;
        public static ConfigEntry<string> ExtraSummonEquipment = null!;
        public static ConfigEntry<int> MaxInheritingMinionsPerOwner = null!;
        public static ConfigEntry<bool> AutoDetectSummoners = null!;
        public static ConfigEntry<bool> ProactiveBehaviorScan = null!;
        /// <summary>
        /// Runtime detections added through AddAutoSummonItem. RebuildSummonSets never clears it
        /// and this class never writes it to config, so it lasts until the process ends.
        /// </summary>
        private static readonly HashSet<string> autoSummonSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Text mirror of learnedSet. LearnSummonItem writes it, and any change to it, whether from
        /// code or from the user, rebuilds the sets through SettingChanged.
        /// </summary>
        public static ConfigEntry<string> LearnedSummonItems = null!;
        /// <summary>
        /// Parsed copy of LearnedSummonItems. It is kept apart from summonItemSet so that
        /// LearnSummonItem writes back only learned names, never the built-in or extra ones.
        /// </summary>
        private static readonly HashSet<string> learnedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static ConfigEntry<bool> VerboseLogging = null!;
        public static ConfigEntry<bool> DumpItemCodenames = null!;

        // Rebuild the cached lookup sets from all config sources.
        private static void RebuildSummonSets()
        {
            // Both sets are cleared and refilled from scratch, so a name removed from a text entry
            // drops out on the next rebuild. The built-in names are re-added every time, so config
            // can't remove them.
            summonItemSet.Clear();
            summonEquipmentSet.Clear();
            foreach (var n in BuiltinSummonItems) summonItemSet.Add(n);
            foreach (var n in BuiltinSummonEquipment) summonEquipmentSet.Add(n);
            // The ?. treats an entry that is still unbound like an empty list instead of throwing.
            AddCsv(ExtraSummonItems?.Value, summonItemSet);
            // learnedSet is reparsed before being merged, so it always matches the current
            // LearnedSummonItems text, including right after LearnSummonItem has set that text.
            learnedSet.Clear();
            AddCsv(LearnedSummonItems?.Value, learnedSet);
            foreach (var n in learnedSet) summonItemSet.Add(n);
            AddCsv(ExtraSummonEquipment?.Value, summonEquipmentSet);
        }

        /// <summary>
        /// Adds each comma-separated, trimmed name to target without clearing it. Null, empty or
        /// whitespace-only text adds nothing, and duplicates or case variants collapse through the
        /// target's case-insensitive comparer.
        /// </summary>
        private static void AddCsv(string? csv, HashSet<string> target)
        {
            if (string.IsNullOrWhiteSpace(csv)) return;
            // RemoveEmptyEntries drops pieces between adjacent commas, but whitespace-only pieces
            // survive the split and are caught by the length check after Trim. Example: "A, ,B,,C"
            // splits into A, " ", B and C, and only A, B and C are added.
            foreach (var part in csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var n = part.Trim();
                if (n.Length > 0) target.Add(n);
            }
        }

        /// <summary>Checks whether an item NAME (codename) is a known/detected summon item. Uses cached HashSet.</summary>
        public static bool IsSummonItemName(string name)
        {
            // Unlike IsSummonItem, this takes a raw name and doesn't consult BlockSummonItems. It
            // returns true for any listed or runtime-detected name even when blocking is turned
            // off.
            return summonItemSet.Contains(name) || autoSummonSet.Contains(name);
        }

        /// <summary>Registers a PROVABLY ally-spawning item at RUNTIME (detected via behaviour patch).
        ///  Not persisted to the config. Used by auto-detection.</summary>
        public static void AddAutoSummonItem(string? name)
        {
            // Null or empty names are ignored, and adding a name that is already present changes
            // nothing.
            if (!string.IsNullOrEmpty(name)) autoSummonSet.Add(name!);
        }

        /// <summary>Teaches the mod that this item spawns allies AND saves it to the list so it also applies next startup.</summary>
        public static void LearnSummonItem(string? name)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Names already known from the built-ins, ExtraSummonItems or the learned list are
            // skipped. This keeps them out of the learned text and avoids a config write and
            // rebuild for repeats.
            if (summonItemSet.Contains(name!)) return;
            // The name is added here directly as well, so it counts at once, before the rebuild
            // that the assignment below triggers.
            summonItemSet.Add(name!);
            learnedSet.Add(name!);
            // Assigning Value raises SettingChanged, which runs RebuildSummonSets. That clears
            // learnedSet and reparses it from this joined text, ending with the same contents.
            // Example: with A already learned, learning B stores A and B joined by ", ".
            LearnedSummonItems.Value = string.Join(", ", learnedSet); // persisted to disk
        }

        /// <summary>Returns true if this ItemDef must never be given to a summon (fallback for the scanner).</summary>
        public static bool IsSummonItem(ItemDef itemDef)
        {
            // A null def, an unbound toggle or blocking turned off all return false, letting the
            // item through this check. The blacklist is consulted separately through
            // IsItemBlacklisted.
            if (itemDef == null || BlockSummonItems == null || !BlockSummonItems.Value) return false;
            return summonItemSet.Contains(itemDef.name) || autoSummonSet.Contains(itemDef.name);
        }

        /// <summary>Returns true if this EquipmentIndex must never be given to a summon.</summary>
        public static bool IsSummonEquipment(EquipmentIndex index)
        {
            // None is rejected before the catalog lookup. Only summonEquipmentSet is consulted;
            // there is no runtime-detected equipment set.
            if (index == EquipmentIndex.None || BlockSummonEquipment == null || !BlockSummonEquipment.Value) return false;
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(index);
            // An index with no def in the catalog counts as not a summon.
            return def != null && summonEquipmentSet.Contains(def.name);
        }

        /// <summary>
        /// Runs once the item catalog is ready. All of its work is wrapped, so any failure,
        /// including one thrown by the scanner, is logged as a warning instead of escaping the
        /// callback.
        /// </summary>
        private static void OnItemCatalogAvailable()
        {
            try
            {
                var missing = new List<string>();
                // Checks the current summonItemSet, meaning built-in, extra and learned names;
                // names in autoSummonSet are not checked. An unresolved name stays in the set and
                // simply never matches any item.
                foreach (var n in summonItemSet)
                {
                    // FindItemIndex returns None for a name that differs from every codename in
                    // the catalog.
                    if (ItemCatalog.FindItemIndex(n) == ItemIndex.None) missing.Add(n);
                }
                if (missing.Count > 0)
                    SummonInheritancePlugin.Log.LogInfo("Loop protection: these summon-item names were not found in the item catalog (harmless, may be renamed or from a mod that is not installed): " + string.Join(", ", missing));
                else
                    SummonInheritancePlugin.Log.LogInfo($"Loop protection: all {summonItemSet.Count} summon-item names resolved.");

                // Dump ALL codenames so the user can pick exactly which ones to add.
                if (DumpItemCodenames.Value)
                {
                    var names = new List<string>();
                    // allItems enumerates item indices, and any index whose def comes back null is
                    // skipped.
                    foreach (ItemIndex idx in ItemCatalog.allItems)
                    {
                        var def = ItemCatalog.GetItemDef(idx);
                        if (def != null) names.Add(def.name);
                    }
                    SummonInheritancePlugin.Log.LogInfo("ITEM CODENAMES: " + string.Join(", ", names));
                }

                // The scanner starts only from this callback, so it runs after the item catalog
                // exists and after the name check and the optional dump.
                if (ProactiveBehaviorScan.Value)
                    ItemBehaviorScanner.Run();
            }
            catch (Exception ex)
            {
                SummonInheritancePlugin.Log.LogWarning("Item catalog check failed: " + ex);
            }
        }

        /// <summary>
        /// Equipment twin of OnItemCatalogAvailable, with the same missing-name log and optional
        /// dump but no scanner step.
        /// </summary>
        private static void OnEquipmentCatalogAvailable()
        {
            try
            {
                var missing = new List<string>();
                foreach (var n in summonEquipmentSet)
                {
                    if (EquipmentCatalog.FindEquipmentIndex(n) == EquipmentIndex.None) missing.Add(n);
                }
                if (missing.Count > 0)
                    SummonInheritancePlugin.Log.LogInfo("Loop protection: these summon-equipment names were not found in the equipment catalog: " + string.Join(", ", missing));
                else
                    SummonInheritancePlugin.Log.LogInfo($"Loop protection: all {summonEquipmentSet.Count} summon-equipment names resolved.");

                if (DumpItemCodenames.Value)
                {
                    var names = new List<string>();
                    // Indices are walked numerically from 0 to equipmentCount - 1 and cast to
                    // EquipmentIndex, and null defs are skipped.
                    for (var i = 0; i < EquipmentCatalog.equipmentCount; i++)
                    {
                        var def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                        if (def != null) names.Add(def.name);
                    }
                    SummonInheritancePlugin.Log.LogInfo("EQUIPMENT CODENAMES: " + string.Join(", ", names));
                }
            }
            catch (Exception ex)
            {
                SummonInheritancePlugin.Log.LogWarning("Equipment catalog check failed: " + ex);
            }
        }

        // Config entries for specific ItemTiers
        public static ConfigEntry<bool> ModEnabled = null!;
        public static ConfigEntry<bool> LiveSync = null!;
        public static ConfigEntry<bool> InheritEquipment = null!;
        public static ConfigEntry<float> ItemStackMultiplier = null!;
        public static ConfigEntry<int> ItemCountCap = null!;
        public static ConfigEntry<bool> InheritModdedOrUnknownTiers = null!;
        /// <summary>
        /// Maps a tier enum value to its toggle. Base tiers are filled in Init and discovered tiers
        /// are added later by the tier-catalog callback.
        /// </summary>
        public static readonly Dictionary<ItemTier, ConfigEntry<bool>> TierConfigs = new Dictionary<ItemTier, ConfigEntry<bool>>();
        /// <summary>
        /// Maps config keys and ItemTierDef names, ignoring case, to the same toggle objects, so
        /// one entry can be found under several names.
        /// </summary>
        public static readonly Dictionary<string, ConfigEntry<bool>> TierDefNameConfigs = new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);

        public static ConfigEntry<bool> InheritDronesAndTurrets = null!;
        public static ConfigEntry<bool> InheritBeetleGuards = null!;
        public static ConfigEntry<bool> InheritAurelionite = null!;
        public static ConfigEntry<bool> InheritSolusProbes = null!;
        public static ConfigEntry<bool> InheritSquidTurrets = null!;
        public static ConfigEntry<bool> InheritGhosts = null!;
        public static ConfigEntry<bool> InheritBackupDrones = null!;
        public static ConfigEntry<bool> InheritDevoted = null!;
        public static ConfigEntry<bool> InheritOtherMinions = null!;

        public static ConfigEntry<bool> InheritDios = null!;
        public static ConfigEntry<string> BlacklistedItems = null!;
        /// <summary>
        /// Parsed, case-insensitive copy of BlacklistedItems, rebuilt on every change to that
        /// entry.
        /// </summary>
        private static readonly HashSet<string> parsedBlacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Kept so the tier-catalog callback, which runs after Init returns, can bind new entries.
        /// That callback does nothing while this is still null.
        /// </summary>
        private static ConfigFile configFile = null!;
        private static bool riskOfOptionsInstalled;

        public static void Init(ConfigFile config)
        {
            configFile = config;
            // The plugin is detected by its GUID in the loaded-plugin table. This happens first
            // because later steps in Init branch on it.
            riskOfOptionsInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");

            ModEnabled = config.Bind("1. General", "ModEnabled", true, "Enable or disable the SummonInheritance mod.");
            LiveSync = config.Bind("1. General", "LiveSync", true, "Dynamically update living summons' inventories whenever you pick up new items during a stage.");
            InheritEquipment = config.Bind("1. General", "InheritEquipment", true, "Whether summons also inherit the player's active equipment.");
            ItemStackMultiplier = config.Bind("1. General", "ItemStackMultiplier", 1.0f, "Fraction of player's item count given to summons (1.0 = 100%, 0.5 = 50%).");
            ItemCountCap = config.Bind("1. General", "ItemCountCap", 0, "Maximum stacks of any single item granted to a summon (0 = uncapped).");
            InheritModdedOrUnknownTiers = config.Bind("2. Item Tiers", "InheritModdedOrUnknownTiers", true, "Automatically inherit items belonging to custom modded or uncataloged tiers (e.g. Starstorm 2 Relics, DLC tiers).");
            BindBaseTier(config, ItemTier.Tier1, "InheritTier_Tier1", "Common (White)");
            BindBaseTier(config, ItemTier.Tier2, "InheritTier_Tier2", "Uncommon (Green)");
            BindBaseTier(config, ItemTier.Tier3, "InheritTier_Tier3", "Legendary (Red)");
            BindBaseTier(config, ItemTier.Boss, "InheritTier_Boss", "Boss (Yellow)");
            BindBaseTier(config, ItemTier.Lunar, "InheritTier_Lunar", "Lunar (Blue)");
            BindBaseTier(config, ItemTier.VoidTier1, "InheritTier_VoidTier1", "Void Common");
            BindBaseTier(config, ItemTier.VoidTier2, "InheritTier_VoidTier2", "Void Uncommon");
            BindBaseTier(config, ItemTier.VoidTier3, "InheritTier_VoidTier3", "Void Legendary");
            BindBaseTier(config, ItemTier.VoidBoss, "InheritTier_VoidBoss", "Void Boss");
            InheritDronesAndTurrets = config.Bind("3. Summon Types", "InheritDronesAndTurrets", true, "Inherit items on purchaseable drones and gunner turrets.");
            InheritBeetleGuards = config.Bind("3. Summon Types", "InheritBeetleGuards", true, "Inherit items on Queen's Gland Beetle Guards.");
            InheritAurelionite = config.Bind("3. Summon Types", "InheritAurelionite", true, "Inherit items on Halcyon Seed Golden Titan (Aurelionite).");
            InheritSolusProbes = config.Bind("3. Summon Types", "InheritSolusProbes", true, "Inherit items on Empathy Cores Solus Probes.");
            InheritSquidTurrets = config.Bind("3. Summon Types", "InheritSquidTurrets", true, "Inherit items on Squid Polyp turrets.");
            InheritGhosts = config.Bind("3. Summon Types", "InheritGhosts", true, "Inherit items on Happiest Mask ghosts.");
            InheritBackupDrones = config.Bind("3. Summon Types", "InheritBackupDrones", true, "Inherit items on The Back-up equipment strike drones.");
            InheritDevoted = config.Bind("3. Summon Types", "InheritDevoted", true, "Inherit items on Devoted Lemurians and Seekers of the Storm allies.");
            InheritOtherMinions = config.Bind("3. Summon Types", "InheritOtherMinions", true, "Inherit items on any other minion/creature belonging to your team (including modded summons).");
            InheritDios = config.Bind("4. Safety & Blacklist", "InheritDios", false, "Allow summons to inherit ExtraLife (Dio's Best Friend). Disabled by default to prevent drone revival bugs.");
            // The default overlaps the built-in summon list: these names
            // stay blocked even when BlockSummonItems is turned off, because the blacklist is
            // checked independently.
            BlacklistedItems = config.Bind("4. Safety & Blacklist", "BlacklistedItems", "LunarPrimaryReplacement, LunarSecondaryReplacement, LunarUtilityReplacement, LunarSpecialReplacement, TitanGoldDuringTP, RoboBallBuddy, BeetleGland, MinionLeash, Ghost", "Comma-separated item codenames to blacklist from being given to summons.");

            // --- Loop protection / behaviour-based detection ---
            BlockSummonItems = config.Bind(
                "5. Loop Protection", "BlockSummonItems", true,
                "Never copy items that spawn extra drones/allies (Queen's Gland, Defiant Gouge, Zoea, Squid Polyp, Happiest Mask, ...) onto summons. Prevents infinite summon loops. Strongly recommended.");
            BlockSummonEquipment = config.Bind(
                "5. Loop Protection", "BlockSummonEquipment", true,
                "Never copy equipment that spawns allies (The Back-up) onto summons. Prevents infinite summon loops. Strongly recommended.");
            ExtraSummonItems = config.Bind(
                "5. Loop Protection", "ExtraSummonItems", "",
                "Comma-separated extra item codenames that spawn allies (use this for modded items). Added on top of the built-in list.");
            ExtraSummonEquipment = config.Bind(
                "5. Loop Protection", "ExtraSummonEquipment", "",
                "Comma-separated extra equipment codenames that spawn allies (use this for modded equipment). Added on top of the built-in list.");
            MaxInheritingMinionsPerOwner = config.Bind(
                "5. Loop Protection", "MaxInheritingMinionsPerOwner", 40,
                "Safety net: maximum number of minions per player that may receive inherited items at the same time (0 = unlimited). Stops runaway spawn loops caused by unknown modded summon items.");
            AutoDetectSummoners = config.Bind(
                "5. Loop Protection", "AutoDetectSummoners", true,
                "Behaviour-based detection: if an inheriting minion summons an ally, the new ally is blocked from inheriting and the responsible item is learned automatically (works for modded items, no names needed).");
            ProactiveBehaviorScan = config.Bind(
                "5. Loop Protection", "ProactiveBehaviorScan", true,
                "At startup, scan the item-behaviour classes of installed mods; items whose code spawns allies (DirectorCore.TrySpawnObject / MasterSummon) are never inherited, before anything spawns. Detected items are listed in the log.");
            LearnedSummonItems = config.Bind(
                "5. Loop Protection", "LearnedSummonItems", "",
                "Filled in automatically by AutoDetectSummoners. Comma-separated item codenames learned to spawn allies. You can edit or clear it.");
            VerboseLogging = config.Bind(
                "5. Loop Protection", "VerboseLogging", false,
                "Log every item/equipment that gets blocked from inheritance. Useful for testing.");
            DumpItemCodenames = config.Bind(
                "5. Loop Protection", "DumpItemCodenames", false,
                "On game load, print the codename of every item and equipment to the BepInEx log so you can find names for the Extra* lists.");

            // These run only after every entry is bound, because both builders read the Values of
            // the text entries.
            RebuildSummonSets();
            UpdateBlacklistCache();

            // Rebuild caches when the user edits config values.
            BlacklistedItems.SettingChanged += (_, _) => UpdateBlacklistCache();
            // Any edit to one of these three text lists reruns the full rebuild. The Block*
            // toggles need no hook because they are read live on each query.
            ExtraSummonItems.SettingChanged += (_, _) => RebuildSummonSets();
            ExtraSummonEquipment.SettingChanged += (_, _) => RebuildSummonSets();
            LearnedSummonItems.SettingChanged += (_, _) => RebuildSummonSets();

            // Register base configurations to RiskOfOptions
            if (riskOfOptionsInstalled)
            {
                // Called only when the plugin is present, so the RiskOfOptions types referenced
                // inside that method are not touched otherwise.
                TryRegisterBaseRiskOfOptions();
            }

            // Register catalog availability callbacks for dynamic discovery
            ItemTierCatalog.availability.CallWhenAvailable(OnItemTierCatalogAvailable);

            // --- Loop-protection sanity check -------------------------------
            // Once item catalogs are ready, look up every known summon item/equipment
            // and log the names that do not resolve.
            ItemCatalog.availability.CallWhenAvailable(OnItemCatalogAvailable);
            // These callbacks are registered last, after the sets exist, because the item callback
            // checks summonItemSet and reads DumpItemCodenames and ProactiveBehaviorScan.
            EquipmentCatalog.availability.CallWhenAvailable(OnEquipmentCatalogAvailable);
        }

        /// <summary>
        /// Binds a base tier toggle with default true and stores it under both the enum value and
        /// its config key. The key entry is what later lets tier discovery recognise the tier as
        /// already handled.
        /// </summary>
        private static void BindBaseTier(ConfigFile config, ItemTier tier, string key, string name)
        {
            var entry = config.Bind("2. Item Tiers", key, true, $"Inherit {name} items.");
            TierConfigs[tier] = entry;
            TierDefNameConfigs[key] = entry;
        }

        /// <summary>
        /// For each tier def in the catalog, it either binds a new toggle for an unseen tier or
        /// links the def's name to the existing toggle for its enum value, so IsTierAllowed can
        /// resolve a tier by def name.
        /// </summary>
        private static void OnItemTierCatalogAvailable()
        {
            if (configFile == null) return;

            try
            {
                foreach (var tierDef in ItemTierCatalog.allItemTierDefs)
                {
                    // Null defs and unnamed defs are skipped, since both the lookup and the config
                    // key are built from the name.
                    if (tierDef == null) continue;

                    string defName = tierDef.name;
                    if (string.IsNullOrEmpty(defName)) continue;

                    // Create a clean name based on tierDef.name
                    string cleanName = defName.Replace("Def", "").Trim();
                    // Replace strips every occurrence of "Def", not only a suffix. Example: a def
                    // named "Tier1Def" gives the key "InheritTier_Tier1", which matches the key
                    // from BindBaseTier, so no new entry is bound and the else branch links
                    // "Tier1Def" to TierConfigs[Tier1].
                    string configKey = "InheritTier_" + cleanName;

                    // Check if we already have a config entry for this tier (by def name or config key)
                    if (!TierDefNameConfigs.ContainsKey(defName) && !TierDefNameConfigs.ContainsKey(configKey))
                    {
                        // It's a modded or unhandled custom tier!
                        // Create a new custom toggle entry in TOML and RiskOfOptions
                        var newEntry = configFile.Bind("2. Item Tiers", configKey, true, $"Dynamically discovered tier: Inherit {cleanName} items.");
                        // A new tier is stored under its enum value, its def name and its key, so
                        // a repeated scan finds it and doesn't bind it again.
                        TierConfigs[tierDef.tier] = newEntry;
                        TierDefNameConfigs[defName] = newEntry;
                        TierDefNameConfigs[configKey] = newEntry;

                        // Dynamically register to RiskOfOptions if installed
                        if (riskOfOptionsInstalled)
                        {
                            // Registered one by one here, because the base menu registration only
                            // walked the tiers present in TierConfigs during Init.
                            TryRegisterOption(newEntry);
                        }

                        UnityEngine.Debug.Log($"[SummonInheritance] Dynamically registered tier: {cleanName} ({tierDef.tier})");
                    }
                    else if (TierConfigs.TryGetValue(tierDef.tier, out var existingEntry))
                    {
                        // Link the def name to the existing config entry for faster future lookup
                        TierDefNameConfigs[defName] = existingEntry;
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[SummonInheritance] Error scanning ItemTierCatalog: {ex}");
            }
        }

        /// <summary>
        /// Checks in order: no tier, then the def-name map, then the enum map, then
        /// InheritModdedOrUnknownTiers. Discovered tiers get their own toggle with default true, so
        /// the final fallback only decides tiers absent from both maps, for example when discovery
        /// hasn't run or has failed.
        /// </summary>
        public static bool IsTierAllowed(ItemDef itemDef)
        {
            // A null def is treated as not allowed.
            if (itemDef == null) return false;
            // Always exclude items without a tier
            if (itemDef.tier == ItemTier.NoTier) return false;

            // 1. Try dynamic name lookup first (for modded and unhandled tiers)
            try
            {
                // Any exception from this catalog lookup is swallowed by the empty catch below,
                // and the method falls through to the enum lookup.
                var tierDef = ItemTierCatalog.GetItemTierDef(itemDef.tier);
                if (tierDef != null && !string.IsNullOrEmpty(tierDef.name))
                {
                    if (TierDefNameConfigs.TryGetValue(tierDef.name, out var dynamicEntry))
                    {
                        return dynamicEntry.Value;
                    }
                }
            }
            catch { }

            // 2. Fall back to standard enum dictionary lookup for built-in tiers
            if (TierConfigs.TryGetValue(itemDef.tier, out var baseEntry))
            {
                return baseEntry.Value;
            }

            // 3. Catch-all fallback for absolutely unknown tiers
            return InheritModdedOrUnknownTiers.Value;
        }

        /// <summary>
        /// Clears the set first, so names removed from the text stop matching, then adds each
        /// comma-separated piece after trimming it.
        /// </summary>
        private static void UpdateBlacklistCache()
        {
            parsedBlacklist.Clear();
            if (!string.IsNullOrWhiteSpace(BlacklistedItems.Value))
            {
                string[] items = BlacklistedItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in items)
                {
                    parsedBlacklist.Add(item.Trim());
                }
            }
        }

        /// <summary>
        /// Exact name match ignoring case. The argument itself is not trimmed, so callers must pass
        /// the codename as stored.
        /// </summary>
        public static bool IsItemBlacklisted(string itemName)
        {
            return parsedBlacklist.Contains(itemName);
        }

        /// <summary>
        /// NoInlining keeps the RiskOfOptions types out of the caller's compiled body, so the JIT
        /// only resolves them when this method runs. Init lets that happen only when
        /// riskOfOptionsInstalled is true.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private static void TryRegisterBaseRiskOfOptions()
        {
            try
            {
                // ===== ICON & MOD DESCRIPTION =====
                RiskOfOptions.ModSettingsManager.SetModDescription(
                    "Allows all summoned minions, drones, turrets, and allied creatures in your team to inherit your items and equipment.",
                    SummonInheritancePlugin.PluginGUID,
                    SummonInheritancePlugin.PluginName);

                // Logo embedded directly in the DLL as an EmbeddedResource.
                try
                {
                    // A null stream means no resource exists under that name, and the icon is
                    // skipped without error.
                    using (var stream = typeof(ModConfig).Assembly.GetManifestResourceStream("SummonInheritanceFix.icon.png"))
                    {
                        if (stream != null)
                        {
                            byte[] buffer = new byte[stream.Length];
                            stream.Read(buffer, 0, buffer.Length);
                            // 256x256 is only a starting size. LoadImage resizes the texture to
                            // the decoded image, and the sprite rect below reads width and height
                            // afterwards, so it covers the whole image with a centred pivot.
                            var texture = new UnityEngine.Texture2D(256, 256, UnityEngine.TextureFormat.RGBA32, false);
                            if (UnityEngine.ImageConversion.LoadImage(texture, buffer))
                            {
                                var sprite = UnityEngine.Sprite.Create(texture, new UnityEngine.Rect(0, 0, texture.width, texture.height), new UnityEngine.Vector2(0.5f, 0.5f));
                                RiskOfOptions.ModSettingsManager.SetModIcon(sprite, SummonInheritancePlugin.PluginGUID, SummonInheritancePlugin.PluginName);
                            }
                        }
                    }
                }
                catch (Exception iconEx)
                {
                    // Icon failures are caught in their own try, so the options below are still
                    // registered.
                    UnityEngine.Debug.LogWarning($"[SummonInheritance] Failed to load embedded icon: {iconEx}");
                }

                // ===== BASIC CONFIGURATION OPTIONS =====
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(ModEnabled));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(LiveSync));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritEquipment));
                // The menu sliders limit the multiplier to 0.1–2.0 in steps of 0.1 and the cap to
                // 0–50, where 0 means uncapped per that entry's description.
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(ItemStackMultiplier, new RiskOfOptions.OptionConfigs.StepSliderConfig { min = 0.1f, max = 2.0f, increment = 0.1f }));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(ItemCountCap, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 0, max = 50 }));

                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritModdedOrUnknownTiers));
                // At this point this loop covers the nine base tiers bound earlier in Init; tiers
                // discovered later are added through TryRegisterOption.
                foreach (var kvp in TierConfigs)
                {
                    RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(kvp.Value));
                }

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

                // Loop-protection / behaviour-based detection
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(BlockSummonItems));
                // Only these loop-protection entries get menu controls. The text lists,
                // BlacklistedItems, AutoDetectSummoners, ProactiveBehaviorScan and
                // DumpItemCodenames are set in the config file only.
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(BlockSummonEquipment));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(MaxInheritingMinionsPerOwner, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 0, max = 100 }));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(VerboseLogging));
            }
            catch (Exception ex)
            {
                // A failure stops menu registration at that point but leaves the config entries
                // and their caches working.
                UnityEngine.Debug.LogWarning($"[SummonInheritance] Failed to register base RiskOfOptions: {ex}");
            }
        }

        /// <summary>
        /// Same NoInlining guard as TryRegisterBaseRiskOfOptions, used for tiers found after Init.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private static void TryRegisterOption(ConfigEntry<bool> entry)
        {
            try
            {
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(entry));
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[SummonInheritance] Failed to register dynamic option: {ex}");
            }
        }
    }
}
