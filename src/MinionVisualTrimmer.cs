using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SummonInheritanceFix
{
    /// <summary>
    /// Hides the visuals of body attachments and temporary visual effects that sit on a minion
    /// owned by a player.
    ///
    /// Creations of <c>NetworkedBodyAttachment</c> and <c>TemporaryVisualEffect</c> are caught by
    /// Harmony postfixes on their creation methods where possible; a periodic scan covers any type
    /// that could not be hooked and acts as a safety net for the rest. Objects whose name matches
    /// the configured keep list are left alone; on all others every renderer and light is disabled.
    /// </summary>
    public static class MinionVisualTrimmer
    {
        private static readonly string[] CreationMethods = { "Awake", "Start", "OnEnable" };

        /// The type and whether the game signals its creation.
        private sealed class Watched
        {
            public Type Type;
            public bool Hooked;
            /// <summary>
            /// Ids seen in the last scan of this type; the scan skips them.
            /// </summary>
            public HashSet<int> Handled = new HashSet<int>();
            /// <summary>
            /// Scratch set, swapped with Handled after each scan.
            /// </summary>
            public HashSet<int> Next = new HashSet<int>();
        }

        private static readonly Watched attachments = new Watched();
        private static readonly Watched effects = new Watched();

        // The interval the worker sleeps is read on every loop; a new WaitForSeconds only needs to
        // be created when the setting changed, not on every pass.
        private static float waitSeconds = -1f;

        // Hooked creations are queued instead of being evaluated at once: when a creation method
        // fires, the owner, team or master may not be known yet, so an instance is retried on
        // later passes until it can be decided or runs out of tries.
        private struct Pending
        {
            public Component Target;
            public int Tries;
        }

        private enum Verdict
        {
            Done,
            Retry
        }

        /// <summary>
        /// Evaluations per instance before it is given up.
        /// </summary>
        private const int MaxTries = 6;

        private static List<Pending> pending = new List<Pending>(64);
        private static List<Pending> spare = new List<Pending>(64);

        private static MonoBehaviour host;
        private static Coroutine worker;
        private static bool active;
        private static bool hooksInstalled;
        private static bool warnedAboutFailure;
        private static float nextSafetyScan;

        private static string[] keepList = new string[0];

        // Keys already logged, so the keep/hide trace does not repeat every cycle.
        private static readonly HashSet<string> loggedNames = new HashSet<string>();

        // The scan is a backstop for creations the hooks cannot signal; for hooked types the
        // creations themselves come off the Harmony hooks. A type without a hook is scanned on
        // every cycle, a hooked one only once per safety interval.
        private const float SafetyScanSeconds = 20f;

        // The worker's interval, taken from config and clamped to 0.25s..10s.
        private static WaitForSeconds wait;

        // Member lookups by name, cached per type, since the types store their owner differently.
        private sealed class Accessors
        {
            public MemberInfo AttachedBody;
            public MemberInfo AttachedBodyObject;
            public MemberInfo ParentTransform;
            public MemberInfo HealthComponent;
        }

        private static readonly Dictionary<Type, Accessors> accessorCache = new Dictionary<Type, Accessors>();
        private static readonly List<Renderer> rendererBuffer = new List<Renderer>();
        private static readonly List<Light> lightBuffer = new List<Light>();

        public static void Init(MonoBehaviour owner)
        {
            host = owner;

            ModConfig.HideMinionAuraVisuals.SettingChanged += (_, _) => Apply();
            ModConfig.MinionVisualsToKeep.SettingChanged += (_, _) => RebuildKeepList();

            RebuildKeepList();
            // The keep list is built before Apply so the first evaluations already see it.
            Apply();
        }

        public static void Shutdown()
        {
            // Runs before host is cleared, since stopping the coroutine needs the host.
            StopWorker();
            Reset();
            active = false;
            host = null;
        }

        public static void Reset()
        {
            pending.Clear();
            spare.Clear();
            attachments.Handled.Clear();
            attachments.Next.Clear();
            effects.Handled.Clear();
            effects.Next.Clear();
            loggedNames.Clear();
            nextSafetyScan = 0f;
        }

        private static void Apply()
        {
            active = host != null && ModConfig.HideMinionAuraVisuals.Value;

            if (active)
            {
                EnsureHooks();

                if (worker == null)
                    worker = host.StartCoroutine(Work());
            }
            else
            {
                StopWorker();
                // Clearing Handled means re-enabling rescans every existing object from scratch.
                Reset();
            }
        }

        private static void StopWorker()
        {
            if (worker != null && host != null)
                host.StopCoroutine(worker);
            worker = null;
        }

        private static WaitForSeconds GetWait()
        {
            float seconds = Mathf.Clamp(ModConfig.MinionVisualScanSeconds.Value, 0.25f, 10f);
            // Compared after clamping, so any setting above 10 maps to the same cached wait.
            if (wait == null || seconds != waitSeconds)
            {
                waitSeconds = seconds;
                wait = new WaitForSeconds(seconds);
            }

            return wait;
        }

        private static IEnumerator Work()
        {
            while (active)
            {
                yield return GetWait();

                // The setting can change while the worker sleeps; re-check before touching
                // anything.
                if (!active)
                    break;

                // Nothing to do outside a run.
                if (Run.instance == null)
                {
                    // Queued components belong to the scene just left; none are kept outside a
                    // run.
                    pending.Clear();
                    continue;
                }

                try
                {
                    float now = Time.unscaledTime;
                    // nextSafetyScan starts at 0 and Reset puts it back there, so the first pass
                    // after start, re-enable or reset scans both types in full. Unscaled time
                    // keeps the interval running through pause or slow motion.
                    bool safetyScan = now >= nextSafetyScan;
                    if (safetyScan)
                        nextSafetyScan = now + SafetyScanSeconds;

                    if (!attachments.Hooked || safetyScan)
                        ScanType(attachments);

                    if (!effects.Hooked || safetyScan)
                        ScanType(effects);

                    Drain();
                }
                catch (Exception e)
                {
                    // A scanner is not somewhere an exception may end the mod; keep going and
                    // report once.
                    if (!warnedAboutFailure)
                    {
                        // Never reset, so only the first failure in the process is reported.
                        warnedAboutFailure = true;
                        SummonInheritancePlugin.Log.LogWarning(
                            "MinionVisualTrimmer failed (it will keep trying quietly): " + e);
                    }
                }
            }

            // Lets Apply start a fresh worker once this one has left its loop.
            worker = null;
        }

        private static void EnsureHooks()
        {
            if (hooksInstalled)
                return;
            // Set before trying, so a failed install is never retried. Patches stay in place when
            // the feature is turned off; CreatedPostfix relies on active instead.
            hooksInstalled = true;

            // Both types are looked up by name in the game assembly rather than referenced.
            Assembly gameAssembly = typeof(CharacterBody).Assembly;
            attachments.Type = gameAssembly.GetType("RoR2.NetworkedBodyAttachment");
            effects.Type = gameAssembly.GetType("RoR2.TemporaryVisualEffect");

            try
            {
                Harmony harmony = new Harmony("com.SummonInheritanceFix.Fork.visuals");
                HarmonyMethod postfix = new HarmonyMethod(typeof(MinionVisualTrimmer), nameof(CreatedPostfix));
                attachments.Hooked = TryHook(harmony, attachments.Type, postfix);
                effects.Hooked = TryHook(harmony, effects.Type, postfix);
            }
            catch (Exception e)
            {
                SummonInheritancePlugin.Log.LogWarning(
                    "MinionVisualTrimmer: could not install creation hooks, falling back to scanning: " + e);
            }

            SummonInheritancePlugin.Log.LogInfo(
                "MinionVisualTrimmer: NetworkedBodyAttachment " + Describe(attachments) +
                ", TemporaryVisualEffect " + Describe(effects) + ".");
        }

        private static string Describe(Watched watched)
        {
            if (watched.Type == null)
                return "NOT found";
            return watched.Hooked ? "found (event-driven)" : "found (scan fallback)";
        }

        /// Patches the first patchable, parameterless creation method of the given type.
        private static bool TryHook(Harmony harmony, Type type, HarmonyMethod postfix)
        {
            if (type == null)
                return false;

            foreach (string name in CreationMethods)
            {
                // DeclaredMethod sees only methods declared on this type itself, so an inherited
                // Awake is not patched; the order of CreationMethods decides which one is used.
                MethodInfo method = AccessTools.DeclaredMethod(type, name);
                if (method == null || method.IsAbstract || method.GetParameters().Length != 0)
                    continue;

                try
                {
                    harmony.Patch(method, postfix: postfix);
                    return true;
                }
                catch (Exception e)
                {
                    SummonInheritancePlugin.Log.LogInfo(
                        "MinionVisualTrimmer: could not hook " + type.Name + "." + name + ": " + e.Message);
                }
            }

            return false;
        }

        private static void CreatedPostfix(object __instance)
        {
            // The hooks outlive disabling, so this flag decides whether anything is queued.
            if (!active)
                return;

            Component component = __instance as Component;
            if (component == null)
                return;

            pending.Add(new Pending { Target = component, Tries = 0 });
        }

        /// The safety-net pass, which also catches anything the hooks missed.
        private static void ScanType(Watched watched)
        {
            if (watched.Type == null)
                return;

            Object[] all = Object.FindObjectsOfType(watched.Type);

            HashSet<int> next = watched.Next;
            next.Clear();

            for (int i = 0; i < all.Length; i++)
            {
                Component component = all[i] as Component;
                if (component == null)
                    continue;

                int id = component.GetInstanceID();
                next.Add(id);

                // Already known: nothing to look at again. The next pass drops the rest.
                if (watched.Handled.Contains(id))
                    continue;

                if (Evaluate(component) == Verdict.Retry)
                    pending.Add(new Pending { Target = component, Tries = 1 });
            }

            // Swapping makes this scan's ids the new Handled set, so ids of destroyed objects drop
            // out and the old set is reused as scratch. Instances that came back Retry are marked
            // handled here too; from now on only the pending queue retries them.
            watched.Next = watched.Handled;
            watched.Handled = next;
        }

        private static void Drain()
        {
            // Only the entries present now are visited; the lists are then swapped so the
            // survivors become the queue without allocating.
            int count = pending.Count;
            if (count == 0)
                return;

            spare.Clear();

            for (int i = 0; i < count; i++)
            {
                Pending item = pending[i];
                // Unity's null check also catches targets destroyed since they were queued.
                if (item.Target == null)
                    continue;

                // Tries rises only on Retry and the copy goes to spare; an item at 5 that retries
                // again reaches 6 and is dropped for good, its visuals left as they are.
                if (Evaluate(item.Target) == Verdict.Retry && ++item.Tries < MaxTries)
                    spare.Add(item);
            }

            List<Pending> swap = pending;
            pending = spare;
            spare = swap;
            spare.Clear();
        }

        /// What becomes of one created instance.
        private static Verdict Evaluate(Component component)
        {
            CharacterBody owner = ResolveOwner(component);
            if (owner == null)
                return Verdict.Retry;

            TeamComponent team = owner.teamComponent;
            // A team of None is retried rather than decided, since it may still be assigned later.
            if (team == null || team.teamIndex == TeamIndex.None)
                return Verdict.Retry;

            // Any team other than Player is final; effects on those bodies are never touched.
            if (team.teamIndex != TeamIndex.Player)
                return Verdict.Done;

            CharacterMaster master = owner.master;
            if (master == null)
                return Verdict.Retry;

            // A player's own body.
            if (master.playerCharacterMasterController != null)
                return Verdict.Done;

            MinionOwnership ownership = master.minionOwnership;
            if (ownership == null || ownership.ownerMaster == null)
                return Verdict.Retry;

            // A minion that does not belong to a player.
            if (ownership.ownerMaster.playerCharacterMasterController == null)
                return Verdict.Done;

            // Objects named in the keep list stay visible.
            string objectName = component.gameObject.name;
            string className = component.GetType().Name;
            // Case-insensitive match on part of the name: an entry "aura" keeps an object named
            // "MinionAuraEffect(Clone)".
            if (MatchesKeepList(objectName))
            {
                LogOnce(className, objectName, owner, "kept");
                return Verdict.Done;
            }

            // Only disables; nothing here turns visuals back on, so a later keep-list change
            // affects new evaluations only.
            int hidden = HideVisuals(component.gameObject);
            LogOnce(className, objectName, owner, "hidden (" + hidden + " renderers/lights)");
            return Verdict.Done;
        }

        /// The character the effect sits on, however the type stores it.
        private static CharacterBody ResolveOwner(Component component)
        {
            Accessors accessors = GetAccessors(component.GetType());

            // Tried in fixed order: body, body object, parent transform, health component, then
            // the hierarchy; the first that yields a body wins.
            CharacterBody body = Read(accessors.AttachedBody, component) as CharacterBody;
            if (body != null)
                return body;

            GameObject bodyObject = Read(accessors.AttachedBodyObject, component) as GameObject;
            if (bodyObject != null)
            {
                body = bodyObject.GetComponent<CharacterBody>();
                if (body != null)
                    return body;
            }

            Transform parent = Read(accessors.ParentTransform, component) as Transform;
            if (parent != null)
            {
                body = parent.GetComponentInParent<CharacterBody>();
                if (body != null)
                    return body;
            }

            HealthComponent health = Read(accessors.HealthComponent, component) as HealthComponent;
            if (health != null && health.body != null)
                return health.body;

            // The effect is usually parented to the body it belongs to.
            return component.GetComponentInParent<CharacterBody>();
        }

        /// Disables every renderer and light under the object.
        private static int HideVisuals(GameObject root)
        {
            int changed = 0;

            // includeInactive is true, so renderers on inactive children are disabled too and stay
            // off when those children activate.
            root.GetComponentsInChildren(true, rendererBuffer);
            for (int i = 0; i < rendererBuffer.Count; i++)
            {
                Renderer renderer = rendererBuffer[i];
                if (renderer != null && renderer.enabled)
                {
                    renderer.enabled = false;
                    changed++;
                }
            }
            // The buffers are shared between calls, so they are emptied before returning.
            rendererBuffer.Clear();

            root.GetComponentsInChildren(true, lightBuffer);
            for (int i = 0; i < lightBuffer.Count; i++)
            {
                Light light = lightBuffer[i];
                if (light != null && light.enabled)
                {
                    light.enabled = false;
                    changed++;
                }
            }
            lightBuffer.Clear();

            return changed;
        }

        private static void RebuildKeepList()
        {
            List<string> parts = new List<string>();

            string raw = ModConfig.MinionVisualsToKeep.Value;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                // "glow, ,Shield" gives two entries, "glow" and "Shield"; a blank setting gives an
                // empty list, which keeps nothing.
                string[] split = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < split.Length; i++)
                {
                    string trimmed = split[i].Trim();
                    if (trimmed.Length > 0)
                        parts.Add(trimmed);
                }
            }

            // Replaced as a whole array and read once into a local by MatchesKeepList, so a reader
            // never sees a half-built list.
            keepList = parts.ToArray();
        }

        private static bool MatchesKeepList(string objectName)
        {
            string[] list = keepList;
            for (int i = 0; i < list.Length; i++)
            {
                if (objectName.IndexOf(list[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        private static void LogOnce(string label, string objectName, CharacterBody owner, string action)
        {
            // Checked before the key is recorded, so turning logging on later still logs each name
            // once.
            if (!ModConfig.LogMinionVisuals.Value)
                return;

            // Keyed by type and object name, so the keep/hide trace stays readable.
            string key = label + "|" + objectName;
            // Per type and object name, not per instance: clones sharing a name are logged once
            // until Reset clears the set.
            if (!loggedNames.Add(key))
                return;

            SummonInheritancePlugin.Log.LogInfo(
                "MinionVisualTrimmer: " + label + " '" + objectName + "' on minion '" + owner.name + "': " + action);
        }

        private static Accessors GetAccessors(Type type)
        {
            Accessors accessors;
            // Keyed by runtime type, so each subclass gets its own lookups; members not found stay
            // null and Read yields null for them.
            if (!accessorCache.TryGetValue(type, out accessors))
            {
                // Instance members only.
                const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                accessors = new Accessors
                {
                    AttachedBody = FindMember(type, "attachedBody", Flags),
                    AttachedBodyObject = FindMember(type, "attachedBodyObject", Flags),
                    ParentTransform = FindMember(type, "parentTransform", Flags),
                    HealthComponent = FindMember(type, "healthComponent", Flags)
                };
                accessorCache[type] = accessors;
            }

            return accessors;
        }

        private static MemberInfo FindMember(Type type, string name, BindingFlags flags)
        {
            // A field wins over a property of the same name.
            MemberInfo member = type.GetField(name, flags);
            if (member == null)
                member = type.GetProperty(name, flags);
            return member;
        }

        private static object Read(MemberInfo member, object instance)
        {
            if (member == null)
                return null;

            try
            {
                FieldInfo field = member as FieldInfo;
                if (field != null)
                    return field.GetValue(instance);

                PropertyInfo property = member as PropertyInfo;
                // Indexers and write-only properties are skipped.
                if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
                    return property.GetValue(instance, null);
            }
            catch
            {
                // A member not applying to this instance is normal.
            }

            return null;
        }
    }
}
