/*
 * Lets items inside the local player's equipped or carried backpack pass portal checks when server
 * rules allow them, and adds the equipped backpack to storage quick-stacking. It only does this
 * after each dependency assembly's SHA-256 digest matches a fixed value. Awake binds the shared
 * settings, verifies the assemblies, then installs a transpiler on Inventory.IsTeleportable plus
 * prefix and postfix hooks on the storage quick-stack method; any failure unpatches everything and
 * leaves ready false. On the server, Update rebuilds the set of eligible prefabs once per second
 * and publishes it as a synced string, which every peer decodes into allowed for the rewritten
 * teleport check.
 */
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using UnityEngine;

namespace AdventureBackpackCompatibility
{
    /// <summary>
    /// Hard dependencies must load first; the portal and crafting plugins are soft and are probed
    /// at runtime through the Chainloader.
    /// </summary>
    [BepInPlugin(Id, "Adventure Backpack Compatibility", Version), BepInDependency("vapok.mods.adventurebackpacks", "2.2.9"), BepInDependency("chazman.RunicStorage", "2.3.0"), BepInDependency("_shudnal.ConditionalConfigSync", "1.0.10"), BepInDependency(PortalId, BepInDependency.DependencyFlags.SoftDependency), BepInDependency("chazman.RunicCrafting", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "solrerix.AdventureBackpackCompatibility", Version = "0.1.12";
        internal const string PortalId = "ArgusMagnus.ServersideQoL.PortalProgression";
        /// <summary>
        /// SHA-256 digests, written as uppercase hex without separators, that Verify requires of
        /// the backpack, storage and portal assemblies before anything touches them.
        /// </summary>
        internal const string BackpackHash = "DA744EE6988C89B87B9D30382FDFB83A9B236E8E4FBAAE43205C73B752BE82CA", StorageHash = "8B0A90D19BE92A56AC515A658333213FEB680700E7521B6A799C5D33DFF335D5", PortalHash = "751CF513FCEA4593C7F363F5A401E1E9A22F93582FD72F567DC08AC52E9601CF";
        static Plugin instance;
        Harmony harmony;
        /// <summary>
        /// Server-published list of eligible prefabs in the format Rules.Encode produces; every
        /// change is decoded into allowed.
        /// </summary>
        ConfigSync sync; CustomSyncedValue<string> portalItems;
        ConfigEntry<bool> portals, quickStack, building;
        Action removeBuilding;
        bool buildingFault;
        RunicAdapter storage;
        /// <summary>
        /// storageFault and buildingFault switch their features off for the rest of the session,
        /// busy blocks re-entry into the quick-stack postfix, and the warning and waiting flags
        /// keep each message to one log line.
        /// </summary>
        bool ready, storageFault, busy, policyWarning, portalWarning, policyWaiting;
        string loggedPolicy;
        float nextPolicy; Assembly portalAssembly; Type portalConfigType;
        /// <summary>
        /// Starts empty, so no backpack item is portal-eligible until a decoded policy arrives; the
        /// handler replaces the whole set rather than editing it.
        /// </summary>
        HashSet<string> allowed = new HashSet<string>(StringComparer.Ordinal);
        void Awake()
        {
            instance = this;
            portals = Config.Bind("General", "Backpack portal progression", true, "Use the server's enabled PortalProgression item rules and world boss keys for carried AdventureBackpacks. Unknown and locked items stay restricted.");
            quickStack = Config.Bind("General", "Quick stack equipped backpack", true, "After RunicStorage Quick Stack, also route matching items from the equipped AdventureBackpack. Uses RunicStorage range, rules and ownership checks. Backpack must be closed.");
            building = Config.Bind("General", "Build from equipped backpack", true, "Include the equipped, closed AdventureBackpack in reviewed RunicCrafting crafting, upgrading and hammer-building checks and exact consumption. The legacy setting name is retained for configuration compatibility.");
            // MinimumRequiredVersion equals CurrentVersion and ModRequired is set, so peers must
            // run this same version to sync.
            sync = new ConfigSync(Id) { DisplayName = "Adventure Backpack Compatibility", CurrentVersion = Version, MinimumRequiredVersion = Version, ModRequired = true };
            sync.AddLockingConfigEntry(Config.Bind("General", "Lock server settings", true, "Only server administrators may change shared settings."));
            sync.AddConfigEntry(portals); sync.AddConfigEntry(quickStack); sync.AddConfigEntry(building);
            portalItems = new CustomSyncedValue<string>(sync, "Eligible backpack portal items", "");
            // Decode returns an empty set for any malformed payload, which restricts every
            // backpack item again.
            portalItems.ValueChanged += () => allowed = Rules.Decode(portalItems.Value);
            try
            {
                // Verify throws on a digest mismatch, which jumps to the catch before any Harmony
                // patch is made.
                Verify(BepInEx.Bootstrap.Chainloader.PluginInfos["vapok.mods.adventurebackpacks"].Instance.GetType().Assembly, BackpackHash);
                var storageAssembly = BepInEx.Bootstrap.Chainloader.PluginInfos["chazman.RunicStorage"].Instance.GetType().Assembly;
                Verify(storageAssembly, StorageHash);
                storage = new RunicAdapter(storageAssembly);
                harmony = new Harmony(Id);
                // Targets the IsTeleportable overload that takes one bool.
                harmony.Patch(AccessTools.Method(typeof(Inventory), "IsTeleportable", new[] { typeof(bool) }), transpiler: new HarmonyMethod(typeof(Plugin), nameof(TeleportTranspiler)));
                // The prefix runs first to record whether the call is a whole-inventory
                // quick-stack; the postfix runs last, after the storage mod's own stacking and any
                // other postfixes.
                harmony.Patch(storage.QuickStackMethod, new HarmonyMethod(typeof(Plugin), nameof(BeforeQuickStack)) { priority = Priority.First }, new HarmonyMethod(typeof(Plugin), nameof(AfterQuickStack)) { priority = Priority.Last });
                ready = true;
                Logger.LogInfo("ACTIVE: reviewed AdventureBackpacks 2.2.9 / RunicStorage 2.3.0 native adapters. Portal eligibility waits for server policy.");
            }
            catch (Exception error) { harmony?.UnpatchAll(harmony.Id); Logger.LogError("INACTIVE: compatibility contracts failed; original mod behavior retained. " + error); }
            // Crafting integration is attempted only when the core patches succeeded, and its
            // failure is only a warning that leaves the portal and stacking patches in place.
            if (ready && BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("chazman.RunicCrafting", out var rc))
            {
                try
                {
                    Verify(rc.Instance.GetType().Assembly, "AC9F182BFE30212E21E168CC9BF0AE5D11771BFDBAD8F3FBC9135A45D50E49D2");
                    var adapter = typeof(Plugin).Assembly.GetType("AdventureBackpackCompatibility.BuildingAdapter", true);
                    // Install receives the verified crafting assembly and returns the Action that
                    // OnDestroy calls to remove the integration.
                    removeBuilding = (Action)adapter.GetMethod("Install", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { rc.Instance.GetType().Assembly });
                    Logger.LogInfo("ACTIVE: RunicCrafting 2.3.0 equipped-backpack crafting/building integration; exact material consumption and rollback enabled.");
                }
                catch (Exception error) { Logger.LogWarning("Backpack crafting/building integration not applied; existing portal and stacking adapters remain active. " + error); }
            }
        }
        /// <summary>
        /// True only when the plugin is ready, settings are synced, the option is on and no
        /// material error has set buildingFault.
        /// </summary>
        internal static bool BuildingEnabled => instance && instance.ready && instance.Synced && instance.building.Value && !instance.buildingFault;
        /// <summary>
        /// Only the first error is logged; later calls, and calls with no instance, return at once.
        /// </summary>
        internal static void BuildingFailed(Exception error) { if (!instance || instance.buildingFault) return; instance.buildingFault = true; instance.Logger.LogError("Backpack crafting/building stopped for this session after a material error. " + error); }
        /// <summary>
        /// Hashes the assembly's file on disk, formats the digest as hex with the dashes removed,
        /// and compares it ordinally to the expected value; a mismatch throws NotSupportedException
        /// naming the assembly.
        /// </summary>
        internal static void Verify(Assembly assembly, string hash) { using (var stream = File.OpenRead(assembly.Location)) using (var digest = SHA256.Create()) { if (BitConverter.ToString(digest.ComputeHash(stream)).Replace("-", "") != hash) throw new NotSupportedException("Unreviewed dependency binary: " + assembly.GetName().Name); } }
        /// <summary>
        /// The server always counts as synced; a client counts only once its initial sync is done
        /// and it is not the source of truth.
        /// </summary>
        bool Synced => ZNet.instance && (ZNet.instance.IsServer() || (sync.InitialSyncDone && !sync.IsSourceOfTruth));
        /// <summary>
        /// Backs the public policy API; returns false until the plugin is ready, synced and has the
        /// portal option on.
        /// </summary>
        internal static bool ServerPortalAllowsPrefab(string prefabName) { var c = instance; return c != null && c.ready && c.portals != null && Rules.ServerAllowsPrefab(c.ready, c.Synced, c.portals.Value, prefabName, c.allowed); }
        void Update()
        {
            // Throttles the policy rebuild to once per real-time second; the timestamp advances
            // even on clients, which return on the next line.
            if (!ready || Time.realtimeSinceStartup < nextPolicy) return; nextPolicy = Time.realtimeSinceStartup + 1;
            // Only the server computes the policy; clients receive it through portalItems.
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            try
            {
                List<string> permitted = new List<string>();
                if (portals.Value && ZoneSystem.instance && ObjectDB.instance && BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PortalId, out var plugin))
                {
                    Assembly assembly = plugin.Instance.GetType().Assembly;
                    // Verification and type lookup are cached per loaded assembly object; a
                    // mismatch throws into the general catch, which publishes an empty policy.
                    if (portalAssembly != assembly) { Verify(assembly, PortalHash); portalConfigType = assembly.GetType("ServersideQoL.PortalProgression.Config", true); portalAssembly = assembly; }
                    var config = AccessTools.Property(portalConfigType, "Instance").GetValue(null, null);
                    // Rules apply only when both the portal config's own Enabled entry and the
                    // parent plugin's General/Enabled entry are true.
                    bool enabled = config != null && ((ConfigEntry<bool>)AccessTools.Property(portalConfigType, "Enabled").GetValue(config, null)).Value &&
                        BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("ArgusMagnus.ServersideQoL", out var master) && master.Instance.Config.TryGetEntry<bool>(new ConfigDefinition("General", "Enabled"), out var masterEnabled) && masterEnabled.Value;
                    if (enabled)
                    {
                        System.Collections.IEnumerable entries = (System.Collections.IEnumerable)AccessTools.Property(portalConfigType, "Entries").GetValue(config, null); int rules = 0;
                        foreach (object entry in entries)
                        {
                            // Counting before processing caps the loop at MaximumRules entries,
                            // the same cap Decode applies; entry 513 throws.
                            if (++rules > Rules.MaximumRules) throw new NotSupportedException("Portal rule bound exceeded.");
                            Type type = entry.GetType();
                            var item = (ItemDrop)AccessTools.Property(type, "ItemDrop").GetValue(entry, null);
                            string key = ((ConfigEntry<string>)AccessTools.Property(type, "Config").GetValue(entry, null)).Value;
                            // An item is permitted when its rule key is non-empty, not "--", and
                            // set as a world global key; the clone suffix is stripped so names
                            // match drop prefabs.
                            if (item && Rules.Unlocked(enabled, key, ZoneSystem.instance.GetGlobalKey)) permitted.Add(Rules.Prefab(item.gameObject.name));
                        }
                    }
                }
                // Encode sorts and removes duplicates, so an unchanged permitted set gives an
                // identical string and nothing is resent; an empty list encodes as the bare
                // header, which decodes to an empty set.
                string encoded = Rules.Encode(permitted); portalItems.AssignLocalValueIfChanged(encoded);
                // Logs only when the encoded policy differs from the last one logged.
                if (encoded != loggedPolicy) { loggedPolicy = encoded; Logger.LogInfo("SERVER POLICY READY: " + permitted.Count + " backpack item prefabs permitted by the current server world-boss rules."); }
                // Clearing the flag lets a later initialization wait log its message again.
                policyWaiting = false;
            }
            catch (System.Reflection.TargetInvocationException error) when (error.InnerException is InvalidOperationException && error.InnerException.Message == "Config has not been initialized yet")
            {
                // The portal config's reflected getter throws until that plugin has initialized,
                // so the policy is cleared and no backpack item is eligible meanwhile.
                portalItems.AssignLocalValueIfChanged("");
                if (!policyWaiting) { policyWaiting = true; Logger.LogInfo("Waiting for ServersideQoL portal configuration to initialize; bag restrictions remain in force."); }
            }
            catch (Exception error)
            { portalItems.AssignLocalValueIfChanged(""); if (!policyWarning) { policyWarning = true; Logger.LogWarning("Portal policy unavailable: bag restrictions retained. " + error); } }
        }
        /// <summary>
        /// The patched instance method's first argument is the inventory itself, so Ldarg_0
        /// supplies it to ItemTeleportable.
        /// </summary>
        internal static IEnumerable<CodeInstruction> TeleportTranspiler(IEnumerable<CodeInstruction> source) { return RewriteTeleportFlag(source, OpCodes.Ldarg_0); }
        static IEnumerable<CodeInstruction> RewriteTeleportFlag(IEnumerable<CodeInstruction> source, OpCode loadInventory)
        {
            var code = source.ToList(); var shared = typeof(ItemDrop.ItemData).GetField("m_shared"); var flag = typeof(ItemDrop.ItemData.SharedData).GetField("m_teleportable");
            // Finds each spot where an item's m_shared load is immediately followed by an
            // m_teleportable load; Math.Max covers an empty instruction list.
            int[] sites = Enumerable.Range(0, Math.Max(0, code.Count - 1)).Where(i => code[i].opcode == OpCodes.Ldfld && Equals(code[i].operand, shared) && code[i + 1].opcode == OpCodes.Ldfld && Equals(code[i + 1].operand, flag)).ToArray();
            // Exactly one site is required; zero or several throws, which Awake's catch turns into
            // an inactive plugin.
            if (sites.Length != 1) throw new NotSupportedException("Expected one item teleportability field pair.");
            // With the item already on the stack, the m_shared load becomes a load of the
            // inventory and the m_teleportable load becomes the call, so ItemTeleportable(item,
            // inventory) leaves a bool where the field value was.
            int start = sites[0]; code[start].opcode = loadInventory; code[start].operand = null; code[start + 1].opcode = OpCodes.Call; code[start + 1].operand = typeof(Plugin).GetMethod(nameof(ItemTeleportable), BindingFlags.Static | BindingFlags.NonPublic); return code;
        }
        /// <summary>
        /// Never narrows the game's flag: teleportable items stay allowed. A restricted item is
        /// allowed only when its drop prefab name, e.g. "Sword(Clone)" to "Sword", passes the
        /// public policy API and the inventory is the local player's backpack. Any exception logs
        /// one warning and falls back to the game's flag.
        /// </summary>
        static bool ItemTeleportable(ItemDrop.ItemData item, Inventory inventory) { bool original = item?.m_shared?.m_teleportable == true; if (original || item?.m_shared == null || instance == null || !item.m_dropPrefab) return original; try { string prefab = Rules.Prefab(item.m_dropPrefab.name); if (!PortalPolicyApi.IsPrefabAllowedV1(prefab)) return original; return Rules.AllowItem(original, true, IsCarriedBackpack(inventory), prefab, instance.allowed); } catch (Exception error) { if (!instance.portalWarning) { instance.portalWarning = true; instance.Logger.LogWarning("Backpack identity unavailable; original teleport restriction retained. " + error); } return original; } }
        static bool IsCarriedBackpack(Inventory inventory)
        {
            // Nothing counts as a backpack without a local player that owns itself, and the
            // player's main inventory never counts.
            var player = Player.m_localPlayer; if (!player || !player.IsOwner() || inventory == null || inventory == player.GetInventory()) return false;
            // The equipped backpack is checked first, without scanning items.
            if (AdventureBackpacks.API.ABAPI.GetEquippedBackpackInventory(player) == inventory) return true;
            // Above MaximumStacks items the scan is skipped and false is returned, keeping the
            // item restricted.
            var items = player.GetInventory().GetAllItems(); if (items.Count > Rules.MaximumStacks) return false;
            // Also matches unequipped bags in the main inventory, comparing each bag's inventory
            // by reference.
            foreach (var item in items) if (AdventureBackpacks.API.ABAPI.IsBackpack(item) && AdventureBackpacks.API.ABAPI.GetBackpackInventory(item) == inventory) return true;
            return false;
        }
        /// <summary>
        /// Records before the storage method runs whether this is a whole-inventory quick-stack;
        /// Harmony hands the same __state to AfterQuickStack.
        /// </summary>
        static void BeforeQuickStack(object __instance, out bool __state) { __state = instance && instance.ready && instance.storage.IsWholeInventoryQuickStack(__instance); }
        static void AfterQuickStack(object __instance, bool __state)
        {
            if (!__state) return; var c = instance;
            // Each guard silently skips the bag: feature off, not synced, stopped by an earlier
            // fault, or already inside a stack.
            if (!c || !c.ready || !c.Synced || !c.quickStack.Value || c.storageFault || c.busy) return;
            // busy blocks re-entry if Stack leads back into the patched quick-stack; finally
            // always clears it.
            c.busy = true;
            try
            {
                // Stack returns how many items were moved out of the bag.
                int moved = c.storage.Stack(__instance);
                if (moved > 0)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Backpack: stashed " + moved + " item(s).", 0, null);
                    c.Logger.LogInfo("Backpack quick-stack committed: moved=" + moved + "; bag persistence verified.");
                }
            }
            catch (Exception error)
            {
                // The fault flag is set first, so a failure while writing recovery data still
                // stops further attempts.
                c.storageFault = true;
                try
                {
                    // A null record writes nothing; otherwise it goes to a new file named by UTC
                    // time to seven fractional digits under the config directory.
                    string record = c.storage.RecoveryRecord();
                    if (record != null) { string dir = Path.Combine(BepInEx.Paths.ConfigPath, "AdventureBackpackCompatibility-recovery"); Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".txt"), record); }
                }
                catch (Exception recoveryError) { c.Logger.LogError("Could not write recovery evidence: " + recoveryError); }
                c.Logger.LogError("Backpack quick-stack stopped for this session after a transfer error; no automatic retry. " + error);
                if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Backpack stacking stopped. Check the log before trying again.", 0, null);
            }
            finally { c.busy = false; }
        }
        void OnDestroy()
        {
            // Clearing ready first makes the static entry points fall back to the game's flag or
            // false while patches are removed.
            ready = false;
            // Removes the crafting integration, if Install returned one, before the remaining
            // Harmony patches.
            removeBuilding?.Invoke();
            // The static instance is cleared only if it still refers to this object.
            harmony?.UnpatchAll(harmony.Id); if (instance == this) instance = null;
        }
    }
    /// <summary>
    /// Entry point for other plugins; any exception becomes false, so callers only ever get an
    /// allow or deny answer.
    /// </summary>
    public static class PortalPolicyApi
    {
        public static bool IsPrefabAllowedV1(string prefabName)
        { try { return Plugin.ServerPortalAllowsPrefab(prefabName); } catch { return false; } }
    }
    internal static class Rules
    {
        /// <summary>
        /// Caps on inventory items scanned for bags and on portal rules read or decoded.
        /// </summary>
        internal const int MaximumStacks = 128, MaximumRules = 512;
        /// <summary>
        /// Strips a trailing seven-character "(Clone)"; null becomes the empty string.
        /// </summary>
        internal static string Prefab(string value) { return value != null && value.EndsWith("(Clone)", StringComparison.Ordinal) ? value.Substring(0, value.Length - 7) : (value ?? ""); }
        /// <summary>
        /// Empty keys and "--" never unlock; enabled is checked first, so worldKey is not called
        /// when rules are off.
        /// </summary>
        internal static bool Unlocked(bool enabled, string key, Func<string, bool> worldKey) { return enabled && !string.IsNullOrEmpty(key) && key != "--" && worldKey(key); }
        internal static string Encode(IEnumerable<string> names) { return "v1\n" + string.Join("\n", names.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)); }
        /// <summary>
        /// Rejects the whole payload, giving an empty set, when it is null, longer than 65536
        /// characters, missing the header, over MaximumRules lines, or has any name over 256
        /// characters or containing a control character. Empty lines are skipped.
        /// </summary>
        internal static HashSet<string> Decode(string value) { var set = new HashSet<string>(StringComparer.Ordinal); if (value == null || value.Length > 65536 || !value.StartsWith("v1\n", StringComparison.Ordinal)) return set; string[] names = value.Substring(3).Split('\n'); if (names.Length > MaximumRules) return set; foreach (string name in names) if (name.Length != 0) { if (name.Length > 256 || name.Any(char.IsControl)) return new HashSet<string>(StringComparer.Ordinal); set.Add(name); } return set; }
        /// <summary>
        /// The game's own teleportable flag wins; otherwise readiness, a carried bag and set
        /// membership are all required.
        /// </summary>
        internal static bool AllowItem(bool original, bool ready, bool carriedBag, string prefab, HashSet<string> allowed) { return original || (ready && carriedBag && allowed.Contains(prefab)); }
        /// <summary>
        /// Applies Decode's length and control-character limits to the queried name after stripping
        /// the clone suffix.
        /// </summary>
        internal static bool ServerAllowsPrefab(bool ready, bool synced, bool enabled, string name, HashSet<string> allowed) { if (!ready || !synced || !enabled || allowed == null) return false; string prefab = Prefab(name); return prefab.Length > 0 && prefab.Length <= 256 && !prefab.Any(char.IsControl) && allowed.Contains(prefab); }
        /// <summary>
        /// Keeps equipped, quest and backpack items, and any protection value other than 0 or 1, so
        /// 2 or -1 keep the item.
        /// </summary>
        internal static bool KeepItem(bool equipped, bool quest, bool backpack, int protection) { return equipped || quest || backpack || (protection != 0 && protection != 1); }
    }
}
