/*
 * Detects allies spawned by item-inheriting minions and keeps both those allies and the items
 * behind them out of inheritance. Install patches MasterSummon.Perform with a Harmony postfix.
 * After each summon, the postfix finds the summoner's master and, if it has a
 * MinionInheritanceSync, marks the new master with NoInheritMarker and removes any sync on it. It
 * then intersects the summoner's inherited item names with ItemDefs read off the current call
 * stack: static ItemDef fields loaded in caller IL, and ItemBehavior types resolved through
 * ItemBehaviorScanner. Up to four matches are stored with ModConfig.LearnSummonItem and all syncs
 * are rerun; when there are no matches or more than four, the postfix only logs.
 */
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

namespace SummonInheritanceFix
{
    // Patches MasterSummon.Perform. When a minion that inherits items summons an ally, the new
    // ally is marked NoInheritMarker and any sync on it is removed. Inherited items that can be
    // attributed to the summon from the call stack are learned as summon items and excluded
    // from inheritance from then on.
    public static class SummonWatcher
    {
        /// <summary>
        /// Set once in Install. When Install cannot find the field it skips the patch, so the
        /// postfix never runs with this unset.
        /// </summary>
        private static FieldInfo summonerBodyField;
        /// <summary>
        /// More culprits than this means the attribution is too broad to trust, so nothing is
        /// learned that time.
        /// </summary>
        private const int MaxCulpritsToLearn = 4;

        public static void Install()
        {
            try
            {
                // The method and the private summonerBodyObject field are both looked up by name.
                // If either is absent, the patch is skipped.
                MethodBase target = AccessTools.Method(typeof(MasterSummon), "Perform");
                summonerBodyField = AccessTools.Field(typeof(MasterSummon), "summonerBodyObject");
                if (target == null || summonerBodyField == null)
                {
                    SummonInheritancePlugin.Log.LogWarning("SummonWatcher: MasterSummon.Perform / summonerBodyObject not found in this game version. Auto-detection disabled (name-based protection still active).");
                    return;
                }
                // The postfix runs after Perform returns. A failure here is logged, not rethrown,
                // so the plugin's Awake still completes.
                new Harmony("com.SummonInheritanceFix.Fork.watcher").Patch(target, postfix: new HarmonyMethod(typeof(SummonWatcher), nameof(PerformPostfix)));
                SummonInheritancePlugin.Log.LogInfo("SummonWatcher: patched MasterSummon.Perform.");
            }
            catch (Exception e)
            {
                SummonInheritancePlugin.Log.LogWarning("SummonWatcher install failed: " + e);
            }
        }

        /// <summary>
        /// __instance and __result are Harmony's injected names for the patched instance and its
        /// return value. The whole body is wrapped in try/catch, so an error never propagates back
        /// through Perform to the game.
        /// </summary>
        private static void PerformPostfix(object __instance, CharacterMaster __result)
        {
            try
            {
                if (!ModConfig.ModEnabled.Value || !ModConfig.AutoDetectSummoners.Value || __result == null || __instance == null)
                {
                    return;
                }

                // summonerBodyObject holds the summoner's body object. A summon without one has no
                // summoner to check.
                GameObject summonerBody = summonerBodyField.GetValue(__instance) as GameObject;
                if (summonerBody == null)
                {
                    return;
                }
                CharacterBody body = summonerBody.GetComponent<CharacterBody>();
                CharacterMaster summoner = body != null ? body.master : null;
                if (summoner == null)
                {
                    return;
                }

                MinionInheritanceSync ownerSync = summoner.GetComponent<MinionInheritanceSync>();
                if (ownerSync == null)
                {
                    return; // summoner does not inherit: nothing can leak
                }

                // the new ally is excluded from inheritance from now on (anti-loop pin)
                if (__result.GetComponent<NoInheritMarker>() == null)
                {
                    __result.gameObject.AddComponent<NoInheritMarker>();
                }

                // The attach coroutine waits a frame before checking for the marker, so marking
                // alone blocks a later attach. A sync already attached is destroyed at the end of
                // the frame, and its OnDestroy then takes it out of the plugin's list.
                MinionInheritanceSync existingSync = __result.GetComponent<MinionInheritanceSync>();
                if (existingSync != null)
                {
                    UnityEngine.Object.Destroy(existingSync);
                }
                // Only items the summoner received by inheritance can be culprits. With none, the
                // ally stays blocked and nothing is learned.
                HashSet<string> candidateItemNames = ownerSync.GetInheritedItemNames();
                if (candidateItemNames.Count == 0)
                {
                    return;
                }

                List<string> diag = new List<string>();
                HashSet<string> refs = FindItemsReferencedByCaller(diag);
                List<string> culprits = new List<string>();
                // Names already known as summon items are skipped, so they are not learned or
                // logged again.
                foreach (string itemName in refs)
                {
                    if (candidateItemNames.Contains(itemName) && !ModConfig.IsSummonItemName(itemName))
                    {
                        culprits.Add(itemName);
                    }
                }

                if (culprits.Count == 0)
                {
                    SummonInheritancePlugin.Log.LogInfo("SummonWatcher: an inheriting minion summoned an ally, but no inherited item could be attributed. The new ally was blocked from inheriting.");
                    // The diagnostic dump is limited to once every 15 seconds of unscaled time
                    // across all summons; the one-line notice above it is not limited.
                    if (Time.unscaledTime >= nextDiagTime)
                    {
                        nextDiagTime = Time.unscaledTime + 15f;
                        SummonInheritancePlugin.Log.LogInfo("SummonWatcher DIAG: spawned master = " + __result.name + "; summoner master = " + summoner.name
                            + "; inherited items = " + candidateItemNames.Count + "; ItemDefs found in caller IL = [" + string.Join(", ", refs) + "]");
                        foreach (string frame in diag)
                        {
                            SummonInheritancePlugin.Log.LogInfo("SummonWatcher DIAG: frame " + frame);
                        }
                    }
                    return;
                }

                // Example: 5 culprits exceed the limit of 4, so none are learned; with 2 culprits,
                // both are learned.
                if (culprits.Count > MaxCulpritsToLearn)
                {
                    SummonInheritancePlugin.Log.LogInfo("SummonWatcher: summon attribution ambiguous (" + culprits.Count + " candidates), not learning. New ally was blocked from inheriting. Candidates: " + string.Join(", ", culprits));
                    return;
                }

                foreach (string itemName in culprits)
                {
                    ModConfig.LearnSummonItem(itemName);
                    SummonInheritancePlugin.Log.LogInfo("SummonWatcher: learned summon item '" + itemName + "' (it will no longer be inherited).");
                }

                // Runs every sync again next frame, so each one checks its items against the
                // updated summon-item list.
                SummonInheritancePlugin.RequestSyncAll();
            }
            catch (Exception e)
            {
                SummonInheritancePlugin.Log.LogWarning("SummonWatcher postfix error: " + e);
            }
        }

        private static float nextDiagTime;

        // Attribution: any ItemDef referenced by how the summon is being performed.
        //  (1) static ItemDef fields loaded by the nearest callers outside the runtime,
        //      Unity, Harmony and MonoMod assemblies;
        //  (2) ItemDefs resolved for ItemBehavior subclasses found on the stack.
        private static HashSet<string> FindItemsReferencedByCaller(List<string> diag)
        {
            // StackTrace(false) skips file and line data. The case-insensitive set matches the
            // candidate set's comparison, so name matching ignores case.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            StackTrace stack = new StackTrace(false);

            int scanned = 0;
            // Looks at the first 20 frames but reads IL from at most 8 of them. Unresolved,
            // filtered and MasterSummon frames do not count toward the 8.
            for (int f = 0; f < stack.FrameCount && f < 20 && scanned < 8; f++)
            {
                MethodBase m = stack.GetFrame(f).GetMethod();
                if (m == null || m.DeclaringType == null)
                {
                    diag.Add("#" + f + " <unresolved>");
                    continue;
                }
                Assembly asm = m.DeclaringType.Assembly;
                string asmName = asm.GetName().Name;
                // Skips frames from this plugin, core runtime libraries, Harmony, MonoMod, Unity,
                // and assemblies named with the DMDASM or DMD< prefixes, leaving game code and
                // other mods' code.
                if (asm == typeof(SummonInheritancePlugin).Assembly ||
                    asmName == "mscorlib" || asmName == "System" || asmName == "System.Core" ||
                    asmName == "0Harmony" || asmName == "MonoMod.Utils" || asmName == "MonoMod.RuntimeDetour" ||
                    asmName.StartsWith("UnityEngine") || asmName.StartsWith("Unity.") ||
                    asmName.StartsWith("DMDASM") || asmName.StartsWith("DMD<"))
                {
                    continue;
                }
                if (m.DeclaringType == typeof(MasterSummon))
                {
                    continue; // the summon itself
                }
                scanned++;
                int before = names.Count;
                CollectItemFields(m, names);
                diag.Add("#" + f + " " + m.DeclaringType.FullName + "." + m.Name + " [" + asmName + "] new ItemDefs: " + (names.Count - before));
            }

            // A second pass over up to 40 frames, not limited by the scan count above, so
            // ItemBehavior frames deeper in the stack are still found.
            Type itemBehaviorType = ItemBehaviorScanner.ItemBehaviorType;
            if (itemBehaviorType != null)
            {
                for (int f = 0; f < stack.FrameCount && f < 40; f++)
                {
                    MethodBase m = stack.GetFrame(f).GetMethod();
                    Type t = m != null ? m.DeclaringType : null;
                    // Walks outward through declaring types, so a method on a type nested inside
                    // an ItemBehavior subclass is traced to that subclass. The first match ends
                    // the walk for that frame, and the base ItemBehavior type itself never
                    // matches.
                    while (t != null)
                    {
                        if (t != itemBehaviorType && itemBehaviorType.IsAssignableFrom(t))
                        {
                            ItemDef resolved = ItemBehaviorScanner.ResolveItemDef(t);
                            diag.Add("#" + f + " ItemBehavior " + t.FullName + " -> " + (resolved != null ? resolved.name : "unresolved"));
                            if (resolved != null)
                            {
                                names.Add(resolved.name);
                            }
                            break;
                        }
                        t = t.DeclaringType;
                    }
                }
            }

            return names;
        }

        // ldsfld (0x7E) of an ItemDef field = item constant read/passed on this frame
        private static void CollectItemFields(MethodBase method, HashSet<string> into)
        {
            // The outer catch covers methods whose body cannot be read. The inner one skips a
            // single unresolvable token, so the scan continues.
            try
            {
                MethodBody body = method.GetMethodBody();
                if (body == null)
                {
                    return;
                }
                byte[] il = body.GetILAsByteArray();
                if (il == null)
                {
                    return;
                }
                // The generic arguments of the declaring type and of the method are passed so
                // tokens that refer to generic fields can still resolve.
                Module module = method.Module;
                Type[] typeArgs = method.DeclaringType != null && method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
                Type[] methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;
                // Stops four bytes short so the token read at i + 1 stays in range: for 10 IL
                // bytes, i runs to 5 and the last read covers bytes 6 to 9.
                for (int i = 0; i < il.Length - 4; i++)
                {
                    if (il[i] != 0x7E) // ldsfld
                    {
                        continue;
                    }
                    int token = BitConverter.ToInt32(il, i + 1);
                    // The top byte of a metadata token names its table, and 0x04 is the Field
                    // table, so method or type tokens are skipped.
                    if ((token >> 24) != 0x04) // field token only
                    {
                        continue;
                    }
                    try
                    {
                        FieldInfo fi = module.ResolveField(token, typeArgs, methodArgs);
                        // Only static fields typed as ItemDef or a subclass are read, using the
                        // value the field holds right now. Unset or nameless defs are ignored.
                        if (fi != null && fi.IsStatic && typeof(ItemDef).IsAssignableFrom(fi.FieldType))
                        {
                            ItemDef value = fi.GetValue(null) as ItemDef;
                            if (value != null && !string.IsNullOrEmpty(value.name))
                            {
                                into.Add(value.name);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
