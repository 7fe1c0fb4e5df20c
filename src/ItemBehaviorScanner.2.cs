/*
 * Finds mod item-behaviour classes whose code spawns allies and registers their items as summoning
 * items. Run filters loaded assemblies and types, then TypeSpawnsAllies walks each candidate's
 * methods, constructors and nested types through MethodCallsSpawn, which reads raw IL and resolves
 * call tokens for IsSpawnCall to judge by name. For each flagged type, ResolveItemDef first looks
 * for a static instance through GetSingleton and FindItemDefMember, then matches normalized type
 * names against a map of normalized catalog item names. The behaviour type and that map are both
 * cached in static fields on first use, so the map reflects ItemCatalog as it stood at the first
 * call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace SummonInheritanceFix
{
    // Scans every loaded assembly that references the game assembly (RoR2) for
    // concrete CharacterBody.ItemBehavior subclasses. A type is flagged when its
    // own declared methods, constructors or nested types call an ally spawn
    // (DirectorCore.TrySpawnObject, MasterSummon, SpawnCard.DoSpawn / Spawn).
    // Matching is by IL token resolution. The flagged class maps back to its
    // ItemDef through a static "instance" member that holds an ItemDef field or
    // property, or a class-name fallback. ModConfig.AddAutoSummonItem then
    // registers the item so it is not inherited.
    public static class ItemBehaviorScanner
    {
        /// <summary>
        /// Cached lookup result; stays null when the nested type does not exist.
        /// </summary>
        private static Type itemBehaviorType;
        /// <summary>
        /// Separates "never looked up" from "looked up and got null", so a failed lookup is not
        /// repeated on every access.
        /// </summary>
        private static bool itemBehaviorLookedUp = false;

        // "CursedLunarGrenade", "PaladinDrone", ... -> ItemDef, for item types
        // that do not keep their own instance reference.
        private static Dictionary<string, ItemDef> normalizedItems = null;

        public static Type ItemBehaviorType
        {
            get
            {
                if (!itemBehaviorLookedUp)
                {
                    itemBehaviorLookedUp = true;
                    try
                    {
                        // Nested types are found by simple name, and both public and non-public
                        // ones are searched.
                        itemBehaviorType = typeof(CharacterBody).GetNestedType("ItemBehavior", BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    catch { itemBehaviorType = null; }
                }
                return itemBehaviorType;
            }
        }

        public static void Run()
        {
            try
            {
                Type behaviorType = ItemBehaviorType;
                if (behaviorType == null)
                {
                    SummonInheritancePlugin.Log.LogInfo("ItemBehaviorScanner: CharacterBody.ItemBehavior not found in this game version, static scan skipped.");
                    return;
                }

                // Items are matched by this assembly's simple name, so only assemblies that
                // reference it are scanned.
                Assembly gameAssembly = typeof(CharacterBody).Assembly;
                string gameAssemblyName = gameAssembly.GetName().Name;
                // Building the name map before the loop lets ResolveItemDef reuse it for every
                // flagged type.
                EnsureNormalizedItems();

                int scanned = 0;
                List<string> detected = new List<string>();
                List<string> unresolved = new List<string>();

                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The game assembly and this plugin's own assembly are excluded, so only other
                    // loaded assemblies are examined.
                    if (asm == gameAssembly || asm == typeof(ItemBehaviorScanner).Assembly) continue;
                    if (asm.IsDynamic) continue;
                    if (!ReferencesAssembly(asm, gameAssemblyName)) continue;

                    foreach (Type type in SafeGetTypes(asm))
                    {
                        // The null check covers the null entries SafeGetTypes can return after a
                        // partial type load.
                        if (type == null || type == behaviorType) continue;
                        // Abstract classes cannot be instantiated, so only concrete ItemBehavior
                        // subclasses are counted and tested.
                        if (type.IsAbstract) continue;
                        if (!behaviorType.IsAssignableFrom(type)) continue;
                        // Counts every concrete behaviour class examined, whether or not it turns
                        // out to spawn allies.
                        scanned++;

                        if (!TypeSpawnsAllies(type)) continue;

                        ItemDef def = ResolveItemDef(type);
                        if (def != null)
                        {
                            // Items already known as summoners are neither re-added nor reported,
                            // so an item used by two flagged classes appears once in the detected
                            // list.
                            if (!ModConfig.IsSummonItemName(def.name))
                            {
                                ModConfig.AddAutoSummonItem(def.name);
                                detected.Add(def.name + " (" + type.FullName + ")");
                            }
                        }
                        else
                        {
                            unresolved.Add(type.FullName);
                        }
                    }
                }

                SummonInheritancePlugin.Log.LogInfo("ItemBehaviorScanner: scanned " + scanned + " mod item-behaviour classes.");
                if (detected.Count > 0)
                {
                    SummonInheritancePlugin.Log.LogInfo("ItemBehaviorScanner: items detected as summoners (will not be inherited): " + string.Join(", ", detected));
                }
                if (unresolved.Count > 0)
                {
                    SummonInheritancePlugin.Log.LogInfo("ItemBehaviorScanner: these behaviour classes spawn allies but their item could not be resolved (add the item to ExtraSummonItems if needed): " + string.Join(", ", unresolved));
                }
            }
            catch (Exception e)
            {
                // An exception stops the rest of the scan and is only logged; items registered
                // before it stay registered.
                SummonInheritancePlugin.Log.LogWarning("ItemBehaviorScanner failed: " + e);
            }
        }

        // Only assemblies that could reference RoR2 can host behaviour classes.
        private static bool ReferencesAssembly(Assembly asm, string name)
        {
            // If the reference list cannot be read, the assembly is treated as not referencing the
            // game and is skipped.
            try
            {
                foreach (AssemblyName an in asm.GetReferencedAssemblies())
                {
                    if (an.Name == name) return true;
                }
            }
            catch { }
            return false;
        }

        private static IEnumerable<Type> SafeGetTypes(Assembly asm)
        {
            try
            {
                return asm.GetTypes();
            }
            catch (ReflectionTypeLoadException rtle)
            {
                // On a partial load the exception still carries the types that did load, with null
                // in the failed slots.
                return rtle.Types;
            }
            catch
            {
                return new Type[0];
            }
        }

        private static bool TypeSpawnsAllies(Type type)
        {
            try
            {
                // DeclaredOnly keeps inherited members from being rescanned, so a spawn call that
                // exists only in a base class does not flag the subclass.
                MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                foreach (MethodInfo method in methods)
                {
                    if (MethodCallsSpawn(method)) return true;
                }
                ConstructorInfo[] ctors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                foreach (ConstructorInfo ctor in ctors)
                {
                    if (MethodCallsSpawn(ctor)) return true;
                }
                // Nested types are checked recursively with the same rules, and a spawn found
                // anywhere inside them flags the outer type.
                foreach (Type nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (TypeSpawnsAllies(nested)) return true;
                }
            }
            catch { }
            return false;
        }

        private static bool MethodCallsSpawn(MethodBase method)
        {
            try
            {
                // Abstract and extern methods have no body, so they cannot be flagged.
                MethodBody body = method.GetMethodBody();
                if (body == null) return false;
                byte[] il = body.GetILAsByteArray();
                if (il == null) return false;
                Module module = method.Module;
                // Supplies the generic context that tokens referring to generic type or method
                // parameters need in order to resolve.
                Type[] typeArgs = method.DeclaringType != null && method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
                Type[] methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;

                // The bound keeps the four operand bytes inside the array: the last position
                // tested is Length - 5, whose token occupies the final four bytes.
                for (int i = 0; i < il.Length - 4; i++)
                {
                    byte op = il[i];
                    // The scan tests every byte position rather than walking instruction
                    // boundaries, treating the four bytes after a matching opcode as a
                    // little-endian metadata token.
                    if (op != 0x28 /*call*/ && op != 0x6F /*callvirt*/ && op != 0x73 /*newobj*/) continue;
                    int token = BitConverter.ToInt32(il, i + 1);
                    // The top byte of a token names its metadata table; for example 0x0A00001F >>
                    // 24 gives 0x0A, a MemberRef.
                    int table = token >> 24;
                    if (table != 0x06 /*MethodDef*/ && table != 0x0A /*MemberRef*/ && table != 0x2B /*MethodSpec*/) continue;
                    try
                    {
                        // A resolution failure on one token is swallowed so the rest of the method
                        // body is still scanned.
                        MethodBase target = module.ResolveMethod(token, typeArgs, methodArgs);
                        if (target != null && IsSpawnCall(target)) return true;
                    }
                    catch
                    {
                        // expected for tokens unresolvable without the declaring context
                    }
                }
            }
            catch { }
            return false;
        }

        private static bool IsSpawnCall(MethodBase target)
        {
            // Matching uses simple type and member names only, so same-named types in any
            // namespace also count.
            Type t = target.DeclaringType;
            if (t == null) return false;
            string type = t.Name;
            string method = target.Name;
            if (type == "DirectorCore" && method == "TrySpawnObject") return true;
            // Any member of MasterSummon counts, including its constructor reached through newobj
            // and its property accessors.
            if (type == "MasterSummon") return true;
            // This covers SpawnCard and any type whose name ends in SpawnCard, such as
            // CharacterSpawnCard.
            if (type.EndsWith("SpawnCard"))
            {
                if (method == "DoSpawn" || method == "Spawn") return true;
            }
            return false;
        }

        // Resolves the ItemDef a behaviour class acts on.
        public static ItemDef ResolveItemDef(Type behaviorType)
        {
            try
            {
                // The search starts at the behaviour class and then moves to its declaring
                // classes, so a behaviour nested inside an item class can use the outer class's
                // instance.
                for (Type type = behaviorType; type != null; type = type.DeclaringType)
                {
                    object instance = GetSingleton(type);
                    if (instance != null)
                    {
                        ItemDef def = FindItemDefMember(instance);
                        if (def != null) return def;
                    }
                }

                // This name-based fallback runs only when no declaring class yields a non-null
                // ItemDef through an instance.
                EnsureNormalizedItems();
                for (Type type = behaviorType; type != null; type = type.DeclaringType)
                {
                    string normalized = NormalizeTypeName(type.Name);
                    // Normalized names shorter than four characters are never looked up.
                    if (normalized.Length < 4) continue;
                    ItemDef def;
                    // Only exact matches count, for example "CursedLunarGrenadeItem" gives
                    // CURSEDLUNARGRENADE, which is also the key for an item named "Cursed Lunar
                    // Grenade".
                    if (normalizedItems.TryGetValue(normalized, out def)) return def;
                }
            }
            catch { }
            return null;
        }

        private static object GetSingleton(Type type)
        {
            // The walk covers each level of the base chain up to object, reading only that level's
            // own static members and checking properties before fields; the first non-null value
            // wins.
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                try
                {
                    foreach (PropertyInfo prop in t.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!string.Equals(prop.Name, "instance", StringComparison.OrdinalIgnoreCase)) continue;
                        // Indexers and write-only properties are skipped because the getter call
                        // below passes no index.
                        if (prop.GetIndexParameters().Length != 0 || !prop.CanRead) continue;
                        object value = prop.GetValue(null, null);
                        if (value != null) return value;
                    }
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!string.Equals(field.Name, "instance", StringComparison.OrdinalIgnoreCase)) continue;
                        object value = field.GetValue(null);
                        if (value != null) return value;
                    }
                }
                catch { }
            }
            return null;
        }

        private static ItemDef FindItemDefMember(object instance)
        {
            Type type = instance.GetType();
            try
            {
                // Fields are checked before properties, and the first non-null ItemDef that
                // reflection returns is used.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (typeof(ItemDef).IsAssignableFrom(field.FieldType))
                    {
                        ItemDef def = field.GetValue(instance) as ItemDef;
                        if (def != null) return def;
                    }
                }
                foreach (PropertyInfo prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!prop.CanRead || prop.GetIndexParameters().Length != 0) continue;
                    if (typeof(ItemDef).IsAssignableFrom(prop.PropertyType))
                    {
                        ItemDef def = prop.GetValue(instance, null) as ItemDef;
                        if (def != null) return def;
                    }
                }
            }
            catch { }
            return null;
        }

        private static void EnsureNormalizedItems()
        {
            // The map is built only once, so it stays empty if the catalog held no items at the
            // first call.
            if (normalizedItems != null) return;
            normalizedItems = new Dictionary<string, ItemDef>();
            foreach (ItemIndex index in ItemCatalog.allItems)
            {
                ItemDef def = ItemCatalog.GetItemDef(index);
                if (def == null || string.IsNullOrEmpty(def.name)) continue;
                string normalized = NormalizeItemName(def.name);
                if (normalized.Length == 0) continue;
                // When two item names normalize to the same key, such as "Foo" and "ITEM_FOO", the
                // one earlier in catalog order wins.
                if (normalizedItems.ContainsKey(normalized)) continue; // keep the first
                normalizedItems[normalized] = def;
            }
        }

        // "ITEM_DRONEWEAPONS" -> "DRONEWEAPONS", "Cursed Lunar Grenade" -> "CURSEDLUNARGRENADE"
        private static string NormalizeItemName(string name)
        {
            string n = Letters(name);
            // The length check leaves a name that is exactly ITEM unchanged instead of reducing it
            // to an empty string.
            if (n.StartsWith("ITEM") && n.Length > 4) n = n.Substring(4);
            return n;
        }

        // "CursedLunarGrenadeItem" -> "CURSEDLUNARGRENADE", "PaladinAllyServer" -> "PALADINALLY"
        private static string NormalizeTypeName(string name)
        {
            string n = Letters(name);
            // Compound suffixes come before their endings, so "PaladinBodyBehavior" becomes
            // PALADIN and not PALADINBODY.
            string[] suffixes = new string[] { "BODYBEHAVIOR", "BODYBEHAVIOUR", "BEHAVIOURSERVER", "BEHAVIORSERVER", "BEHAVIOUR", "BEHAVIOR", "SERVER", "ITEM" };
            foreach (string suffix in suffixes)
            {
                if (n.EndsWith(suffix) && n.Length > suffix.Length)
                {
                    n = n.Substring(0, n.Length - suffix.Length);
                    // Only one suffix is removed, so "FooItemBehavior" becomes FOOITEM.
                    break;
                }
            }
            return n;
        }

        private static string Letters(string value)
        {
            // The output can never be longer than the input, so a buffer of the input's length is
            // always large enough.
            char[] buf = new char[value.Length];
            int count = 0;
            foreach (char ch in value)
            {
                // Letters and digits are kept and upper-cased while underscores, spaces and
                // punctuation are dropped, so "Item_2x" becomes ITEM2X.
                if (char.IsLetterOrDigit(ch)) buf[count++] = char.ToUpperInvariant(ch);
            }
            return new string(buf, 0, count);
        }
    }
}
