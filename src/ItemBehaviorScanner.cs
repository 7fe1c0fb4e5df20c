/*
 * Scans loaded assemblies for concrete subclasses of the game's nested `ItemBehavior` type and
 * decides from their IL whether they spawn allies. Items whose behaviours do spawn allies are
 * registered in `ModConfig` as automatically detected summon items. `Run` drives the whole pass:
 * it filters assemblies, classifies each behaviour through `ClassifyBehavior` (a call scan, then a
 * field-evidence scan when the calls are undecided), finds the item with `ResolveItemDef`, and
 * logs three result groups. Two static stores are shared. `callCache` memoizes token
 * classifications per module and is emptied after every `Run`. `normalizedItems` is built from
 * `ItemCatalog` on first use and never rebuilt, so name matching only ever sees the items present
 * at that moment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SummonInheritanceFix
{
    /// <summary>
    /// Finds every item behaviour class that spawns an ally (through <c>MasterSummon</c>, a
    /// <c>CharacterSpawnCard</c> or a director spawn that is not only an interactable) and adds
    /// the matching items to the automatically detected summon items.
    ///
    /// Detection is static: the IL of each behaviour class, its constructors and nested types
    /// is scanned for spawn calls, and field references decide ambiguous director spawns.
    /// </summary>
    public static class ItemBehaviorScanner
    {
        /// <summary>
        /// Cached result of the nested-type lookup; it stays null when the game has no such type.
        /// </summary>
        private static Type itemBehaviorType;
        /// <summary>
        /// Kept apart from `itemBehaviorType` so that a null lookup result is also remembered and
        /// the reflection lookup is not repeated.
        /// </summary>
        private static bool itemBehaviorLookedUp;
        /// <summary>
        /// Maps a normalized item name to the first `ItemDef` that produced it; stays null until
        /// `EnsureNormalizedItems` fills it.
        /// </summary>
        private static Dictionary<string, ItemDef> normalizedItems;

        /// <summary>
        /// Nested behaviour base type. Resolved lazily and runtime-safe: if a game update
        /// removes <c>CharacterBody.ItemBehavior</c> this resolves to null and the static scan
        /// is skipped.
        /// </summary>
        public static Type ItemBehaviorType
        {
            get
            {
                if (!itemBehaviorLookedUp)
                {
                    // Set before the lookup so that a lookup that throws is not retried on later
                    // reads.
                    itemBehaviorLookedUp = true;
                    try
                    {
                        itemBehaviorType = typeof(CharacterBody).GetNestedType(
                            "ItemBehavior", BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    catch
                    {
                        itemBehaviorType = null;
                    }
                }
                return itemBehaviorType;
            }
        }

        /// <summary>
        /// Entry point for one full detection pass. Any exception stops the pass and is logged as a
        /// warning. Items already added through `ModConfig.AddAutoSummonItem` before the failure
        /// stay added.
        /// </summary>
        public static void Run()
        {
            try
            {
                Type baseBehavior = ItemBehaviorType;
                if (baseBehavior == null)
                {
                    SummonInheritancePlugin.Log.LogInfo(
                        "ItemBehaviorScanner: CharacterBody.ItemBehavior not found in this game version, " +
                        "static scan skipped.");
                    return;
                }

                Assembly gameAsm = typeof(CharacterBody).Assembly;
                string gameAsmName = gameAsm.GetName().Name;
                // The name index is built here so that every `ResolveItemDef` call inside the loop
                // reuses it.
                EnsureNormalizedItems();

                int scanned = 0, added = 0;
                List<string> addedDescriptions = new List<string>();
                List<string> undetectableAlly = new List<string>();
                List<string> otherObjectsBehaviors = new List<string>();

                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The game's own behaviours are only scanned when enabled in the config.
                    if (asm == gameAsm && !ModConfig.ScanGameItems.Value)
                    {
                        continue;
                    }
                    // Our own assembly and dynamic assemblies are skipped outright.
                    if (asm == typeof(ItemBehaviorScanner).Assembly || asm.IsDynamic)
                    {
                        continue;
                    }
                    // A type can only derive from `CharacterBody.ItemBehavior` if its assembly
                    // references the game assembly, so assemblies without that reference are
                    // skipped before the more expensive `GetTypes` call.
                    if (asm != gameAsm && !ReferencesAssembly(asm, gameAsmName))
                    {
                        continue;
                    }

                    foreach (Type type in SafeGetTypes(asm))
                    {
                        // `SafeGetTypes` can yield null entries for types that failed to load. The
                        // base type itself and abstract classes are never classified, since only
                        // concrete behaviours can be attached to a body.
                        if (type == null || type == baseBehavior || type.IsAbstract)
                        {
                            continue;
                        }
                        // `IsAssignableFrom` also accepts indirect subclasses, so a behaviour
                        // deriving from another behaviour is still scanned.
                        if (!baseBehavior.IsAssignableFrom(type))
                        {
                            continue;
                        }
                        scanned++;

                        SpawnVerdict verdict = ClassifyBehavior(type);
                        if (verdict == SpawnVerdict.NoSpawn)
                        {
                            continue;
                        }
                        if (verdict == SpawnVerdict.OtherObjects)
                        {
                            otherObjectsBehaviors.Add(type.FullName);
                            continue;
                        }

                        // Only ally spawners reach this point; behaviours with no spawn at all or
                        // with only interactable spawns were dropped just above.
                        ItemDef def = ResolveItemDef(type);
                        if (def != null)
                        {
                            // An item already known as a summon item, by any route, is neither
                            // added again nor counted in `added`.
                            if (!ModConfig.IsSummonItemName(def.name))
                            {
                                ModConfig.AddAutoSummonItem(def.name);
                                added++;
                                addedDescriptions.Add(def.name + " (" + type.FullName + ")");
                            }
                        }
                        else
                        {
                            // An ally spawner whose item cannot be resolved is only reported in
                            // the log; nothing is registered for it.
                            undetectableAlly.Add(type.FullName);
                        }
                    }
                }

                SummonInheritancePlugin.Log.LogInfo(
                    "ItemBehaviorScanner: scanned " + scanned + " mod item-behaviour classes.");
                if (added > 0)
                {
                    SummonInheritancePlugin.Log.LogInfo(
                        "ItemBehaviorScanner: items detected as summoners (will not be inherited): " +
                        string.Join(", ", addedDescriptions));
                }
                if (otherObjectsBehaviors.Count > 0)
                {
                    SummonInheritancePlugin.Log.LogInfo(
                        "ItemBehaviorScanner: these behaviour classes spawn objects but not allies " +
                        "(ignored, items stay inheritable): " + string.Join(", ", otherObjectsBehaviors));
                }
                if (undetectableAlly.Count > 0)
                {
                    SummonInheritancePlugin.Log.LogInfo(
                        "ItemBehaviorScanner: these behaviour classes spawn allies but their item could " +
                        "not be resolved (add the item to ExtraSummonItems if needed): " +
                        string.Join(", ", undetectableAlly));
                }
            }
            catch (Exception e)
            {
                SummonInheritancePlugin.Log.LogWarning("ItemBehaviorScanner failed: " + e);
            }
            finally
            {
                // Emptied whether the pass succeeds or fails, so a later `Run` resolves every
                // token again and the memo does not outlive the pass.
                callCache.Clear();
            }
        }

        /// <summary>
        /// Compares simple assembly names only, ignoring version and key. Any exception while
        /// reading the references counts as "no reference", so that assembly is skipped.
        /// </summary>
        private static bool ReferencesAssembly(Assembly asm, string name)
        {
            try
            {
                foreach (AssemblyName refAsm in asm.GetReferencedAssemblies())
                {
                    if (refAsm.Name == name)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// On a partial load failure this returns the types that did load. The returned array may
        /// hold null entries for the failed ones, which the caller filters out. Any other exception
        /// yields an empty list, so one broken assembly never aborts the scan.
        /// </summary>
        private static IEnumerable<Type> SafeGetTypes(Assembly asm)
        {
            try
            {
                return asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types;
            }
            catch
            {
                return new Type[0];
            }
        }

        // ------------------------------------------------------------------
        // Static spawn detection (opcode-aware IL scan)
        // ------------------------------------------------------------------

        private enum SpawnKind
        {
            /// <summary>
            /// Result for a call that is not a spawn at all.
            /// </summary>
            None,
            Unknown, // spawn call whose result cannot be decided from the call alone
            Summon
        }

        /// <summary>What a behaviour class does: spawns an ally, spawns only other objects
        /// (interactables) or spawns nothing at all.</summary>
        private enum SpawnVerdict
        {
            /// <summary>
            /// Verdict for a class in which no spawn call was found in any declared method,
            /// constructor or nested type.
            /// </summary>
            NoSpawn,
            Ally,
            OtherObjects
        }

        /// <summary>
        /// Accumulates results over all methods of one behaviour class. `Summon` is final and stops
        /// the scan. `Unknown` only marks that some undecided spawn call was seen.
        /// </summary>
        private sealed class SpawnFlags
        {
            public bool Unknown;
            public bool Summon;
        }

        /// <summary>Per-module memo of the classification of each method/constructor token:
        /// behaviour descendants share the same base constructor chains and helpers, so
        /// resolving a token once per module removes nearly all reflection cost.</summary>
        private static readonly Dictionary<Module, Dictionary<int, SpawnKind>> callCache =
            new Dictionary<Module, Dictionary<int, SpawnKind>>();

        /// <summary>
        /// Example: a class whose only spawn call is `DirectorCore.TrySpawnObject` and which holds
        /// an `InteractableSpawnCard` field gets `Unknown` = true and `Summon` = false. Its
        /// evidence is then `Interactable` = true and `Character` = false, so the result is
        /// `OtherObjects`. If the class referenced neither card type, `Interactable` would be false
        /// and it would count as `Ally`.
        /// </summary>
        private static SpawnVerdict ClassifyBehavior(Type type)
        {
            // 1) Spawn calls: a summon call is an ally right away, no spawn call at all means
            //    nothing is spawned.
            SpawnFlags flags = new SpawnFlags();
            CollectSpawnCalls(type, flags);
            if (flags.Summon)
            {
                return SpawnVerdict.Ally;
            }
            if (!flags.Unknown)
            {
                return SpawnVerdict.NoSpawn;
            }

            // 2) Field evidence decides undecided spawn calls: only interactable cards and no
            //    character evidence means the spawned objects are not allies.
            Evidence evidence = new Evidence();
            CollectEvidence(type, evidence);
            // Undecided spawns default to ally: only positive interactable evidence, together with
            // no character evidence at all, turns them into `OtherObjects`.
            if (!evidence.Interactable || evidence.Character)
            {
                return SpawnVerdict.Ally;
            }
            return SpawnVerdict.OtherObjects;
        }

        /// <summary>Scans every method and constructor declared in the class and, recursively,
        /// in its nested classes.</summary>
        private static void CollectSpawnCalls(Type type, SpawnFlags flags)
        {
            try
            {
                foreach (MethodInfo method in type.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    ScanCalls(method, flags);
                    if (flags.Summon)
                    {
                        return;
                    }
                }
                foreach (ConstructorInfo ctor in type.GetConstructors(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    ScanCalls(ctor, flags);
                    if (flags.Summon)
                    {
                        return;
                    }
                }
                foreach (Type nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    CollectSpawnCalls(nested, flags);
                    if (flags.Summon)
                    {
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>Walks the IL bytes of a method body and reports every spawn call found:
        /// the operands of call/callvirt/newobj are metadata tokens, which are resolved
        /// against the method's module and classified by their target.</summary>
        private static void ScanCalls(MethodBase method, SpawnFlags flags)
        {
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
                Module module = method.Module;
                // The generic arguments of the declaring type and of the method are passed along
                // so that tokens referring to generic parameters can be resolved.
                Type[] typeArgs = method.DeclaringType != null && method.DeclaringType.IsGenericType
                    ? method.DeclaringType.GetGenericArguments() : null;
                Type[] methodArgs = method.IsGenericMethod
                    ? method.GetGenericArguments() : null;

                // The bound `il.Length - 4` leaves four bytes after `i` for the token. For a
                // 10-byte body the last tested offset is 5, whose token occupies bytes 6 to 9.
                for (int i = 0; i < il.Length - 4; i++)
                {
                    byte op = il[i];
                    // call, callvirt, newobj
                    if (op != 0x28 && op != 0x6F && op != 0x73)
                    {
                        continue;
                    }
                    int token = BitConverter.ToInt32(il, i + 1);
                    // Only MethodDef (0x06), MemberRef (0x0A) or MethodSpec (0x2B) tokens
                    // are accepted as call targets.
                    int tableId = token >> 24;
                    if (tableId != 0x06 && tableId != 0x0A && tableId != 0x2B)
                    {
                        continue;
                    }
                    SpawnKind kind = CallKind(module, token, typeArgs, methodArgs);
                    if (kind == SpawnKind.Summon)
                    {
                        flags.Summon = true;
                        // A summon settles the whole class, so scanning stops. An `Unknown` call
                        // keeps the scan going because a later summon call would outrank it.
                        return;
                    }
                    if (kind == SpawnKind.Unknown)
                    {
                        flags.Unknown = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>Resolves the target of a call token and classifies it. Results are
        /// memoized per module when no generic arguments are involved.</summary>
        private static SpawnKind CallKind(Module module, int token, Type[] typeArgs, Type[] methodArgs)
        {
            // Caching happens only without a generic context, because the same token can resolve
            // to different methods under different generic arguments. Within a module a token
            // always names the same member, so module plus token is a sufficient key.
            bool canCache = typeArgs == null && methodArgs == null;
            Dictionary<int, SpawnKind> perModule = null;
            if (canCache)
            {
                if (!callCache.TryGetValue(module, out perModule))
                {
                    perModule = new Dictionary<int, SpawnKind>();
                    callCache[module] = perModule;
                }
                if (perModule.TryGetValue(token, out SpawnKind cached))
                {
                    return cached;
                }
            }
            SpawnKind kind = SpawnKind.None;
            try
            {
                MethodBase resolved = module.ResolveMethod(token, typeArgs, methodArgs);
                if (resolved != null)
                {
                    kind = ClassifyCall(resolved);
                }
            }
            catch { }
            if (canCache)
            {
                perModule[token] = kind;
            }
            return kind;
        }

        /// <summary>Classifies a call by its target:
        /// <list type="bullet">
        /// <item><description><c>DirectorCore.TrySpawnObject</c> is undecided (Unknown).</description></item>
        /// <item><description>Any <c>MasterSummon</c> member is a summon.</description></item>
        /// <item><description><c>*SpawnCard.Spawn/DoSpawn</c>: a summon on <c>CharacterSpawnCard</c>,
        /// nothing on <c>InteractableSpawnCard</c>, undecided on any other card.</description></item>
        /// </list>
        /// </summary>
        private static SpawnKind ClassifyCall(MethodBase target)
        {
            // Types are matched by simple name only, without namespace, so any type named
            // `MasterSummon` or `DirectorCore` is treated the same way. The `DirectorCore` check
            // comes first and returns, so none of its other members can reach the card checks.
            Type declaring = target.DeclaringType;
            if (declaring == null)
            {
                return SpawnKind.None;
            }
            string declName = declaring.Name;
            string memberName = target.Name;
            if (declName == "DirectorCore")
            {
                return memberName == "TrySpawnObject" ? SpawnKind.Unknown : SpawnKind.None;
            }
            if (declName == "MasterSummon")
            {
                return SpawnKind.Summon;
            }
            // Example: `CharacterSpawnCard.DoSpawn` gives `Summon`, and
            // `InteractableSpawnCard.Spawn` gives `None`. A `Spawn` on a class named, say,
            // `CustomSpawnCard` gives `Unknown`. Any other member of a card class gives `None`.
            if (declName.EndsWith("SpawnCard"))
            {
                if (memberName == "DoSpawn" || memberName == "Spawn")
                {
                    if (declName == "CharacterSpawnCard")
                    {
                        return SpawnKind.Summon;
                    }
                    if (declName == "InteractableSpawnCard")
                    {
                        return SpawnKind.None;
                    }
                    return SpawnKind.Unknown;
                }
            }
            return SpawnKind.None;
        }

        /// <summary>Card types referenced by a behaviour class: character cards or a summoner
        /// body reference point to allies, interactable cards to other objects.</summary>
        private sealed class Evidence
        {
            /// <summary>
            /// Set by a `CharacterSpawnCard` reference or by access to a field named
            /// `summonerBodyObject`; once set, scanning stops.
            /// </summary>
            public bool Character;
            /// <summary>
            /// Only matters while `Character` stays false.
            /// </summary>
            public bool Interactable;
        }

        /// <summary>Scans the declaring type's methods, constructors and nested types for
        /// evidence.</summary>
        private static void CollectEvidence(Type type, Evidence evidence)
        {
            try
            {
                foreach (MethodInfo method in type.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    ScanEvidence(method, evidence);
                    if (evidence.Character)
                    {
                        return;
                    }
                }
                foreach (ConstructorInfo ctor in type.GetConstructors(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    ScanEvidence(ctor, evidence);
                    if (evidence.Character)
                    {
                        return;
                    }
                }
                foreach (Type nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    CollectEvidence(nested, evidence);
                    if (evidence.Character)
                    {
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Local variable types are checked before the IL, so a method that only keeps a card in a
        /// local still counts. In the IL, every byte offset from 0x7B to 0x80 is treated as a field
        /// access, and its token is resolved like the call tokens in `ScanCalls`.
        /// </summary>
        private static void ScanEvidence(MethodBase method, Evidence evidence)
        {
            try
            {
                MethodBody body = method.GetMethodBody();
                if (body == null)
                {
                    return;
                }
                foreach (LocalVariableInfo local in body.LocalVariables)
                {
                    NoteType(local.LocalType, evidence);
                }
                byte[] il = body.GetILAsByteArray();
                if (il == null)
                {
                    return;
                }
                Module module = method.Module;
                Type[] typeArgs = method.DeclaringType != null && method.DeclaringType.IsGenericType
                    ? method.DeclaringType.GetGenericArguments() : null;
                Type[] methodArgs = method.IsGenericMethod
                    ? method.GetGenericArguments() : null;
                for (int i = 0; i < il.Length - 4; i++)
                {
                    byte op = il[i];
                    // ldfld, ldflda, stfld, ldsfld, ldsflda, stsfld
                    if (op < 0x7B || op > 0x80)
                    {
                        continue;
                    }
                    int token = BitConverter.ToInt32(il, i + 1);
                    // Only Field (0x04) and MemberRef (0x0A) tokens are accepted.
                    int tableId = token >> 24;
                    if (tableId != 0x04 && tableId != 0x0A)
                    {
                        continue;
                    }
                    // The inner try makes one unresolvable field token skip only that token
                    // instead of ending the scan of the method.
                    try
                    {
                        FieldInfo field = module.ResolveField(token, typeArgs, methodArgs);
                        if (field == null)
                        {
                            continue;
                        }
                        // Access to a field named `summonerBodyObject` counts as character
                        // evidence on its own, whatever its type and declaring class.
                        if (field.Name == "summonerBodyObject")
                        {
                            evidence.Character = true;
                            return;
                        }
                        NoteType(field.FieldType, evidence);
                        if (evidence.Character)
                        {
                            return;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>Buckets a referenced type: <c>CharacterSpawnCard</c> is character evidence,
        /// <c>InteractableSpawnCard</c> interactable evidence.</summary>
        private static void NoteType(Type type, Evidence evidence)
        {
            if (type == null)
            {
                return;
            }
            string name = type.Name;
            if (name == "CharacterSpawnCard")
            {
                evidence.Character = true;
                return;
            }
            if (name == "InteractableSpawnCard")
            {
                evidence.Interactable = true;
            }
        }

        // ------------------------------------------------------------------
        // Normalized item-name matching (last resort per type / singleton member)
        // ------------------------------------------------------------------

        /// <summary>Tries, in order: static parameterless ItemDef methods marked with an
        /// ItemDefAssociation attribute, ItemDef members of a singleton instance, then
        /// normalized ItemDef name matching against the type and its enclosing class names.</summary>
        public static ItemDef ResolveItemDef(Type behaviorType)
        {
            try
            {
                // 1) static ItemDef getters marked with an ItemDefAssociation attribute on the
                //    class or its enclosing classes.
                for (Type current = behaviorType; current != null; current = current.DeclaringType)
                {
                    foreach (MethodInfo m in current.GetMethods(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        if (m.GetParameters().Length != 0 || !typeof(ItemDef).IsAssignableFrom(m.ReturnType))
                        {
                            continue;
                        }
                        bool hasAttr = false;
                        foreach (object attr in m.GetCustomAttributes(false))
                        {
                            if (attr.GetType().Name.StartsWith("ItemDefAssociation"))
                            {
                                hasAttr = true;
                                break;
                            }
                        }
                        if (!hasAttr)
                        {
                            continue;
                        }
                        ItemDef def = m.Invoke(null, null) as ItemDef;
                        if (def != null)
                        {
                            return def;
                        }
                    }
                }

                // 2) ItemDef members on a singleton instance of the class or its enclosing classes
                for (Type current = behaviorType; current != null; current = current.DeclaringType)
                {
                    // A class without a static "instance" property or field, or one that still
                    // holds null, is skipped.
                    object instance = GetSingleton(current);
                    if (instance == null)
                    {
                        continue;
                    }
                    ItemDef def = FindItemDefMember(instance);
                    if (def != null)
                    {
                        return def;
                    }
                }

                // 3) normalized name match against the type names (behaviour + owners)
                EnsureNormalizedItems();
                for (Type current = behaviorType; current != null; current = current.DeclaringType)
                {
                    string key = NormalizeTypeName(current.Name);
                    // Keys shorter than four characters are skipped; they would match item names
                    // too loosely.
                    if (key.Length < 4)
                    {
                        continue;
                    }
                    if (normalizedItems.TryGetValue(key, out ItemDef def))
                    {
                        return def;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Looks for a static property or field named "instance" in any letter case, on the type
        /// and then on each base type up to but not including `object`. On each level properties
        /// are tried before fields, and property getters are invoked. The first non-null value
        /// wins, and an exception on one level only skips that level.
        /// </summary>
        private static object GetSingleton(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                try
                {
                    foreach (PropertyInfo p in t.GetProperties(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        if (string.Equals(p.Name, "instance", StringComparison.OrdinalIgnoreCase)
                            && p.GetIndexParameters().Length == 0 && p.CanRead)
                        {
                            object value = p.GetValue(null, null);
                            if (value != null)
                            {
                                return value;
                            }
                        }
                    }
                    foreach (FieldInfo f in t.GetFields(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        if (string.Equals(f.Name, "instance", StringComparison.OrdinalIgnoreCase))
                        {
                            object value = f.GetValue(null);
                            if (value != null)
                            {
                                return value;
                            }
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns the first non-null `ItemDef` instance field, then the first such property, in
        /// the order reflection lists them; nothing defines which member wins when several exist.
        /// `ItemDef` is a Unity object, so `d != null` also rejects destroyed objects. Any
        /// exception returns null.
        /// </summary>
        private static ItemDef FindItemDefMember(object instance)
        {
            Type t = instance.GetType();
            try
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (typeof(ItemDef).IsAssignableFrom(f.FieldType))
                    {
                        object v = f.GetValue(instance);
                        if (v is ItemDef d && d != null)
                        {
                            return d;
                        }
                    }
                }
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (p.CanRead && p.GetIndexParameters().Length == 0 && typeof(ItemDef).IsAssignableFrom(p.PropertyType))
                    {
                        object v = p.GetValue(instance, null);
                        if (v is ItemDef d && d != null)
                        {
                            return d;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds the index once. When two items normalize to the same key, the first one in
        /// `ItemCatalog.allItems` keeps it. Names that normalize to an empty string are left out.
        /// </summary>
        private static void EnsureNormalizedItems()
        {
            if (normalizedItems != null)
            {
                return;
            }
            normalizedItems = new Dictionary<string, ItemDef>();
            foreach (ItemIndex index in ItemCatalog.allItems)
            {
                ItemDef def = ItemCatalog.GetItemDef(index);
                if (def == null || string.IsNullOrEmpty(def.name))
                {
                    continue;
                }
                string key = NormalizeItemName(def.name);
                if (key.Length > 0 && !normalizedItems.ContainsKey(key))
                {
                    normalizedItems[key] = def;
                }
            }
        }

        /// <summary>
        /// Example: "ItemHealingDrone" becomes "ITEMHEALINGDRONE" and then "HEALINGDRONE". A name
        /// that is only "Item" stays "ITEM", because the prefix is removed only when something is
        /// left after it.
        /// </summary>
        private static string NormalizeItemName(string name)
        {
            string n = Letters(name);
            if (n.StartsWith("ITEM") && n.Length > 4)
            {
                n = n.Substring(4);
            }
            return n;
        }

        /// <summary>
        /// Only the first matching suffix is removed, and longer suffixes are listed before the
        /// shorter ones they contain. "FooBodyBehavior" therefore becomes "FOO", not "FOOBODY",
        /// while "FooItemBehavior" becomes "FOOITEM". A name equal to a suffix keeps it, since the
        /// remainder would be empty.
        /// </summary>
        private static string NormalizeTypeName(string name)
        {
            string n = Letters(name);
            string[] suffixes = { "BODYBEHAVIOR", "BODYBEHAVIOUR", "BEHAVIOURSERVER", "BEHAVIORSERVER", "BEHAVIOUR", "BEHAVIOR", "SERVER", "ITEM" };
            foreach (string s in suffixes)
            {
                if (n.EndsWith(s) && n.Length > s.Length)
                {
                    n = n.Substring(0, n.Length - s.Length);
                    break;
                }
            }
            return n;
        }

        /// <summary>
        /// Keeps only letters and digits, uppercased with the invariant culture, so "Item_2-b"
        /// becomes "ITEM2B". The buffer is sized to the input length, which the result can never
        /// exceed.
        /// </summary>
        private static string Letters(string value)
        {
            char[] chars = new char[value.Length];
            int count = 0;
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                {
                    chars[count++] = char.ToUpperInvariant(c);
                }
            }
            return new string(chars, 0, count);
        }
    }
}
