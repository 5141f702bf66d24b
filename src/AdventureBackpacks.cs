/*
 * Lets Runic crafting and building use the equipped AdventureBackpacks bag as a material source.
 * BackpackAccess first requires the backpack assembly's SHA-256 digest to equal a fixed value,
 * then reaches its members by reflection to take snapshots of the local player's bag and write
 * contents back with read-after-write checks. BuildingAdapter patches Runic entry points with
 * Harmony: it adds the bag to resolved source lists, adds bag counts to availability rows, and
 * holds the backpack mod's native crafting suppressed through a shared NativeCraftingScope.
 * CheckedTransfer runs a planned inventory change step by step, matching each snapshot to a
 * checkpoint and restoring the first checkpoint on failure. Install must run before any patch
 * fires, because the patches read the static handles it fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using AdventureBackpacks.Components;
using AdventureBackpacks.Extensions;
using AdventureBackpacks.API;
using AdventureBackpacks.Features;
using HarmonyLib;
using BepInEx.Bootstrap;
using Vapok.Common.Managers;
using RunicCrafting.Domain;
using UnityEngine;

namespace AdventureBackpackCompatibility
{
    /// <summary>
    /// Resolves every backpack member once, in the constructor. If the constructor returns, every
    /// handle is non-null; if any lookup fails, it throws and no instance exists.
    /// </summary>
    sealed class BackpackAccess
    {
        internal const string Id = "vapok.mods.adventurebackpacks";
        /// <summary>
        /// Compared at construction with the file digest, written as uppercase hex without
        /// separators.
        /// </summary>
        internal const string Hash = "DA744EE6988C89B87B9D30382FDFB83A9B236E8E4FBAAE43205C73B752BE82CA";
        /// <summary>
        /// Covers both instance and static members of any visibility, so private members on the
        /// named type are found.
        /// </summary>
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        readonly MethodInfo canCraft, equipped, getInventory, save, itemData, getComponent;
        readonly FieldInfo open, loading, emptying;
        readonly PropertyInfo alive, item, key, value;
        /// <summary>
        /// Needs an exact parameter-type match and gives null when none exists; the nulls are
        /// caught by the single check in the constructor.
        /// </summary>
        static MethodInfo Method(Type t, string n, Type[] args) { return t.GetMethod(n, All, null, args, null); }
        static FieldInfo Field(Type t, string n) { return t.GetField(n, All); }
        /// <summary>
        /// Searches each type's own members and then walks up the base chain, so a property
        /// declared privately on a base class is still found, and the nearest declaration wins.
        /// </summary>
        static PropertyInfo Property(Type t, string n)
        {
            while (t != null)
            {
                var p = t.GetProperty(n, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (p != null) return p;
                t = t.BaseType;
            }
            return null;
        }
        internal BackpackAccess(Assembly assembly)
        {
            using (var source = File.OpenRead(assembly.Location))
            using (var sha = SHA256.Create())
            {
                // BitConverter gives "AB-CD-..." in uppercase; removing the dashes yields the same
                // form as Hash, so an ordinal comparison is enough.
                if (BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "") != Hash)
                    throw new NotSupportedException("Unreviewed AdventureBackpacks binary.");
            }
            // Passing true makes GetType throw on a missing type, so only the member lookups need
            // the null check below.
            var craft = assembly.GetType("AdventureBackpacks.Features.CraftFromBackpack", true);
            var ext = assembly.GetType("AdventureBackpacks.Extensions.PlayerExtensions", true);
            var comp = assembly.GetType("AdventureBackpacks.Components.BackpackComponent", true);
            itemData = Method(assembly.GetType("Vapok.Common.Managers.ItemExtensions", true), "Data", new[] { typeof(ItemDrop.ItemData) });
            // Single throws unless exactly one generic Get with one type argument and one string
            // parameter exists; that method is then closed over the component type.
            getComponent = assembly.GetType("Vapok.Common.Managers.ItemInfo", true).GetMethods(All).Single(m =>
                m.Name == "Get" && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 1 &&
                m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string)).MakeGenericMethod(comp);
            // The second parameter is ref Inventory, so the lookup needs the by-ref type to match.
            canCraft = Method(craft, "CanCraftFromBackpack", new[] { typeof(Player), typeof(Inventory).MakeByRefType() });
            equipped = Method(ext, "GetEquippedBackpack", new[] { typeof(Player) });
            getInventory = Method(comp, "GetInventory", Type.EmptyTypes);
            save = Method(comp, "Save", new[] { typeof(Inventory) });
            open = Field(assembly.GetType("AdventureBackpacks.Patches.InventoryGuiPatches", true), "BackpackIsOpen");
            alive = Property(comp, "IsAlive");
            loading = Field(comp, "IsLoadingInventory");
            emptying = Field(comp, "IsEmptyingBackpack");
            item = Property(comp, "Item");
            key = Property(comp, "CustomDataKey");
            value = Property(comp, "Value");
            if (canCraft == null || equipped == null || getInventory == null || save == null || open == null || alive == null || loading == null || emptying == null || item == null || key == null || value == null || itemData == null || getComponent == null)
                throw new MissingMemberException("Backpack material endpoint contract changed.");
        }
        /// <summary>
        /// Returns null unless every guard passes: local owning player, alive, not teleporting, and
        /// the backpack window closed (a static field, read with a null target).
        /// </summary>
        internal Endpoint Current(Player player)
        {
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.IsTeleporting() || (bool)open.GetValue(null)) return null;
            var bag = equipped.Invoke(null, new object[] { player });
            var inventory = bag == null ? null : getInventory.Invoke(bag, null) as Inventory;
            // Rejects a bag that shares the player's main inventory, holds more than 1024 items,
            // or is dead, loading or emptying. Calling GetInventory a second time must return the
            // same object, so a component that builds a new inventory on each call is refused.
            if (bag == null || inventory == null || inventory == player.GetInventory() || inventory.GetAllItems().Count > 1024 ||
                !(bool)alive.GetValue(bag) || (bool)loading.GetValue(bag) || (bool)emptying.GetValue(bag) ||
                getInventory.Invoke(bag, null) != inventory) return null;
            var parent = item.GetValue(bag) as ItemDrop.ItemData;
            // The item carrying the bag must still be in the player's main inventory list.
            if (parent == null || !player.GetInventory().GetAllItems().Contains(parent)) return null;
            return new Endpoint(this, player, bag, inventory, parent, (string)key.GetValue(bag));
        }
        /// <summary>
        /// Captures the bag, its inventory, its parent item and its data key at one moment. Later
        /// calls re-check that capture rather than trusting it.
        /// </summary>
        internal sealed class Endpoint
        {
            readonly BackpackAccess access;
            readonly Player player;
            readonly object bag;
            internal readonly Inventory Inventory;
            internal readonly ItemDrop.ItemData Parent;
            internal readonly string Key;
            internal Endpoint(BackpackAccess access, Player player, object bag, Inventory inventory, ItemDrop.ItemData parent, string key)
            { this.access = access; this.player = player; this.bag = bag; Inventory = inventory; Parent = parent; Key = key; }
            internal bool Valid()
            {
                var now = access.Current(player);
                // Takes a fresh snapshot and requires the same bag, inventory and parent objects
                // and an equal key; any swap or unequip since capture gives false.
                return now != null && now.bag == bag && now.Inventory == Inventory && now.Parent == Parent && now.Key == Key;
            }
            /// <summary>
            /// The caller's expected string must match what Save leaves both in the component's
            /// Value and in the parent item's custom data under Key. A mismatch throws after Save
            /// has already run.
            /// </summary>
            internal void Persist(string expected)
            {
                if (!Valid()) throw new InvalidOperationException("Equipped backpack changed during transfer.");
                access.save.Invoke(bag, new object[] { Inventory });
                string custom;
                if ((string)access.value.GetValue(bag) != expected || !Parent.m_customData.TryGetValue(Key, out custom) || custom != expected)
                    throw new InvalidOperationException("Backpack material changes did not persist exactly.");
            }
            /// <summary>
            /// Writes contents onto the copy of the parent item found in a staged inventory at the
            /// parent's grid position. The slot must hold a different object with the same drop
            /// prefab and quality, and neither inventory may be a live one.
            /// </summary>
            internal void UpdateShadowParent(Inventory shadow, Inventory contents, string expected)
            {
                var live = shadow.GetItemAt(Parent.m_gridPos.x, Parent.m_gridPos.y);
                if (shadow == player.GetInventory() || contents == Inventory || live == null || live == Parent ||
                    live.m_dropPrefab != Parent.m_dropPrefab || live.m_quality != Parent.m_quality) throw new InvalidOperationException("Backpack parent moved in the staged inventory.");
                // The component reached through the staged item must be isolated. It must be a
                // different object from the live bag, point back to the staged item, use the same
                // key, and not hold the live bag inventory.
                var data = access.itemData.Invoke(null, new object[] { live });
                var component = access.getComponent.Invoke(data, new object[] { "" });
                if (component == null || component == bag || access.item.GetValue(component) != live || (string)access.key.GetValue(component) != Key ||
                    access.getInventory.Invoke(component, null) == Inventory) throw new InvalidOperationException("Backpack shadow component is not isolated from the live item.");
                // After the save, the component must return contents as its inventory, and Value
                // and the staged item's custom data must both equal expected.
                access.save.Invoke(component, new object[] { contents });
                string saved;
                if (access.getInventory.Invoke(component, null) != contents || (string)access.value.GetValue(component) != expected ||
                    !live.m_customData.TryGetValue(Key, out saved) || saved != expected)
                    throw new InvalidOperationException("Backpack shadow component did not retain the projected contents.");
            }
        }
    }

    /// <summary>
    /// Static handles filled by Install and read by the Harmony patch methods below. Patches that
    /// run before Install completes would dereference null.
    /// </summary>
    static class BuildingAdapter
    {
        static ConstructorInfo sourceConstructor;
        static MethodInfo watch, count, resource, eligible;
        static FieldInfo bagOpen;
        /// <summary>
        /// One scope is shared by all patched entry points, so nested Runic calls issue a single
        /// suppress and release pair under one owner id.
        /// </summary>
        static readonly NativeCraftingScope nativeScope = new NativeCraftingScope(
            () => ABAPI.SuppressNativeCrafting("solrerix.AdventureBackpackCompatibility.Runic"),
            () => ABAPI.UnsuppressNativeCrafting("solrerix.AdventureBackpackCompatibility.Runic"));
        /// <summary>
        /// Per-thread stack with one entry for each SetupRequirement call in progress. The top
        /// entry turns true once AddCarriedCount has added bag counts for that row.
        /// </summary>
        [ThreadStatic] static Stack<bool> rows;
        /// <summary>
        /// Returns an undo action. Any failure during setup removes the patches already applied and
        /// rethrows.
        /// </summary>
        internal static Action Install(Assembly runic)
        {
            var harmony = new Harmony("solrerix.AdventureBackpackCompatibility.Building");
            try
            {
                // Prefixes the Runic integration namespace and throws if the type is absent.
                Type T(string name) { return runic.GetType("RunicCrafting.Integration." + name, true); }
                var source = T("ValheimMaterialSource");
                // Expected arguments: id, inventory, source kind, a float, resource ids and three
                // Func<bool> guards, matching the call in AddBackpack.
                sourceConstructor = source.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new[] { typeof(string), typeof(Inventory), typeof(MaterialSourceKind), typeof(float), typeof(IEnumerable<string>), typeof(Func<bool>), typeof(Func<bool>), typeof(Func<bool>) }, null) ??
                    throw new MissingMethodException("Runic material source constructor changed.");
                eligible = AccessTools.PropertyGetter(source, "IsEligible") ??
                    throw new MissingMethodException("Native source eligibility missing.");
                watch = AccessTools.DeclaredMethod(T("UiPreviewCache"), "Watch", new[] { typeof(object) });
                count = AccessTools.DeclaredMethod(T("ValheimReflection"), "CountRequirementItems", new[] { typeof(Inventory), typeof(string) });
                resource = AccessTools.DeclaredMethod(T("ValheimReflection"), "ResourceId", new[] { typeof(ItemDrop) });
                bagOpen = AccessTools.Field(typeof(AdventureBackpacks.Features.CraftFromBackpack).Assembly.GetType("AdventureBackpacks.Patches.InventoryGuiPatches", true), "BackpackIsOpen");
                if (watch == null || count == null || resource == null || bagOpen == null)
                    throw new MissingMemberException("Backpack building reflection contract changed.");
                var resolver = AccessTools.DeclaredMethod(T("ContainerQueryRuntime"), "ResolveSources");
                // AddBackpack binds to these parameters by name and assigns __result, so both the
                // count and the return type are pinned.
                if (resolver == null || resolver.GetParameters().Length != 10 || resolver.ReturnType != typeof(IReadOnlyList<IMutableMaterialSource>))
                    throw new MissingMethodException("Runic source query changed.");
                // Priority.Last lets this postfix see the list after other postfixes have changed
                // it.
                harmony.Patch(resolver, postfix: new HarmonyMethod(typeof(BuildingAdapter), "AddBackpack") { priority = Priority.Last });
                harmony.Patch(AccessTools.DeclaredMethod(T("CraftingRuntime"), "TryGetAvailabilityBreakdown"),
                    postfix: new HarmonyMethod(typeof(BuildingAdapter), "AddCarriedCount") { priority = Priority.Last });
                harmony.Patch(AccessTools.DeclaredMethod(T("CraftingRuntime"), "TryGetBuildAvailabilityBreakdown"),
                    postfix: new HarmonyMethod(typeof(BuildingAdapter), "AddCarriedCount") { priority = Priority.Last });
                // BeginRow runs first and EndRow runs as a finalizer, so the row stack is popped
                // even when SetupRequirement throws.
                harmony.Patch(AccessTools.Method(typeof(InventoryGui), "SetupRequirement"),
                    prefix: new HarmonyMethod(typeof(BuildingAdapter), "BeginRow") { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(BuildingAdapter), "EndRow") { priority = Priority.Last });
                var rowPatch = typeof(AdventureBackpacks.Features.CraftFromBackpack).Assembly.GetType("AdventureBackpacks.Patches.InventoryGuiPatches+InventoryGuiSetupRequirementPatch", true);
                // Returning false skips the backpack mod's own row postfix when this adapter has
                // already counted the bag for the row, which prevents counting it twice.
                harmony.Patch(AccessTools.DeclaredMethod(rowPatch, "Postfix"), prefix: new HarmonyMethod(typeof(BuildingAdapter), "AllowNativeBagRow"));
                // Each listed Runic entry point holds native backpack crafting suppressed while it
                // runs.
                foreach (var name in new[] { "BeforeCraft", "AfterCraftCapacityCheck", "BeforePlacePiece", "BeforeHaveRecipeRequirements",
                    "AddNearbyRecipeAvailability", "AddNearbyPieceAvailability", "BeforeVanillaConsume", "TryGetAvailabilityBreakdown",
                    "TryGetBuildAvailabilityBreakdown", "FinishCraft", "FinishPlacementScope" })
                {
                    var method = AccessTools.DeclaredMethod(T("CraftingRuntime"), name) ?? throw new MissingMethodException("Runic material entry point changed: " + name);
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(BuildingAdapter), "BeginNativeScope") { priority = Priority.First },
                        finalizer: new HarmonyMethod(typeof(BuildingAdapter), "EndNativeScope") { priority = Priority.Last });
                }
                // Releases any suppression still held before the patches are removed.
                return () => { nativeScope.Reset(); harmony.UnpatchAll(harmony.Id); };
            }
            catch
            {
                nativeScope.Reset();
                harmony.UnpatchAll(harmony.Id);
                throw;
            }
        }

        /// <summary>
        /// __state records whether Enter ran, so the finalizer exits only matched entries even if
        /// BuildingEnabled changes in between.
        /// </summary>
        static void BeginNativeScope(out bool __state)
        {
            __state = false;
            if (!Plugin.BuildingEnabled) return;
            nativeScope.Enter();
            __state = true;
        }

        static void EndNativeScope(bool __state) { if (__state) nativeScope.Exit(); }

        /// <summary>
        /// Applies the same player guards as BackpackAccess.Current and also requires the API
        /// feature to be on. CanCraftFromBackpack fills inventory by ref, and the result must equal
        /// the API's equipped inventory and stay within Rules.MaximumStacks.
        /// </summary>
        static bool CurrentBag(Player player, out AdventureBackpacks.Components.BackpackComponent bag, out Inventory inventory)
        {
            bag = null; inventory = null;
            if (!Plugin.BuildingEnabled || player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.IsTeleporting() ||
                (bool)bagOpen.GetValue(null) || !ABAPI.IsCraftFromBackpackEnabled() || !CraftFromBackpack.CanCraftFromBackpack(player, ref inventory) ||
                ABAPI.GetEquippedBackpackInventory(player) != inventory) return false;
            bag = player.GetEquippedBackpack();
            return bag != null && bag.IsAlive && !bag.IsLoadingInventory && !bag.IsEmptyingBackpack && bag.GetInventory() == inventory &&
                inventory != player.GetInventory() && player.GetInventory().GetAllItems().Contains(bag.Item) && inventory.GetAllItems().Count <= Rules.MaximumStacks;
        }

        /// <summary>
        /// Read-only wrapper that forwards the id and snapshot but refuses every TryTake with a
        /// null token, so previews never consume anything.
        /// </summary>
        sealed class PreviewSource : IMutableMaterialSource
        {
            readonly IMutableMaterialSource inner;
            internal PreviewSource(IMutableMaterialSource inner) { this.inner = inner; }
            public string SourceId { get { return inner.SourceId; } }
            public MaterialSourceSnapshot Snapshot() { return inner.Snapshot(); }
            public bool TryTake(string resource, int quantity, out IMaterialRestoreToken token) { token = null; return false; }
        }
        /// <summary>
        /// Purpose ids are matched by exact string.
        /// </summary>
        static bool BuildingQuery(string purpose) { return purpose == "runic.crafting.build" || purpose == "runic.crafting.build-ui" || purpose == "runic.crafting.build-preview"; }
        static bool CraftingQuery(string purpose) { return purpose == "runic.crafting.recipe" || purpose == "runic.crafting.ui" || purpose == "runic.crafting.recipe-preview"; }
        static bool MaterialQuery(string purpose) { return BuildingQuery(purpose) || CraftingQuery(purpose); }
        static void AddBackpack(Player player, IEnumerable<MaterialRequirement> requirements, string purposeId, string reasonCode, bool requireWritable, ref IReadOnlyList<IMutableMaterialSource> __result)
        {
            // Acts only for the listed purposes, only for the two reason codes, and only when a
            // source list exists.
            if (!MaterialQuery(purposeId) || ((reasonCode != "guarded-native-ownership" && reasonCode != "read-only-preview") || __result == null)) return;
            try
            {
                AdventureBackpacks.Components.BackpackComponent bag; Inventory inventory;
                if (!CurrentBag(player, out bag, out inventory)) return;
                // One id per player. If a source with that id is already present, a repeated
                // resolve adds nothing.
                string id = "solrerix.backpack:" + player.GetPlayerID().ToString();
                if (__result.Any(s => s.SourceId == id) || __result.Count >= 128) return;
                // Taking 129 detects an excess without walking every requirement. For example, 200
                // distinct resources give 129 entries, so the method returns.
                var resources = requirements.Select(r => r.ResourceId).Distinct(StringComparer.Ordinal).Take(129).ToArray();
                if (resources.Length > 128) return;
                var nativePlayer = __result.FirstOrDefault(s => s.SourceId.StartsWith("valheim.player:", StringComparison.Ordinal));
                // Writable use requires a native player source whose type declares IsEligible,
                // because the guards below invoke it on that source.
                if (requireWritable && (nativePlayer == null || !eligible.DeclaringType.IsInstanceOfType(nativePlayer)))
                    return;
                // The three guards are identical. Each re-checks that the same bag and inventory
                // are still current and, when writable, that the native player source is still
                // eligible.
                IMutableMaterialSource raw = (IMutableMaterialSource)sourceConstructor.Invoke(new object[] { id, inventory, MaterialSourceKind.Personal, 0f, resources,
                    (Func<bool>)(() => { AdventureBackpacks.Components.BackpackComponent b; Inventory i; return CurrentBag(player, out b, out i) && b == bag && i == inventory && (!requireWritable || (bool)eligible.Invoke(nativePlayer, null)); }),
                    (Func<bool>)(() => { AdventureBackpacks.Components.BackpackComponent b; Inventory i; return CurrentBag(player, out b, out i) && b == bag && i == inventory && (!requireWritable || (bool)eligible.Invoke(nativePlayer, null)); }),
                    (Func<bool>)(() => { AdventureBackpacks.Components.BackpackComponent b; Inventory i; return CurrentBag(player, out b, out i) && b == bag && i == inventory && (!requireWritable || (bool)eligible.Invoke(nativePlayer, null)); }) });
                // The writable path wraps the source so Persist runs after takes and failures go
                // to BuildingFailed; otherwise the source is the non-taking preview.
                IMutableMaterialSource source = requireWritable ? (IMutableMaterialSource)new PersistedMaterialSource(raw, () => Persist(bag, inventory), Plugin.BuildingFailed) : new PreviewSource(raw);
                watch.Invoke(null, new object[] { inventory });
                // Builds a new array instead of changing the list other code returned.
                __result = __result.Concat(new[] { source }).ToArray();
            }
            catch (Exception error) { Plugin.BuildingFailed(error); }
        }

        /// <summary>
        /// Serializes the inventory to Base64 before Save, then requires the component's Value and
        /// the item's custom data to equal that text.
        /// </summary>
        static void Persist(AdventureBackpacks.Components.BackpackComponent bag, Inventory inventory)
        {
            if (!bag.IsAlive || bag.IsLoadingInventory || bag.IsEmptyingBackpack || bag.GetInventory() != inventory)
                throw new InvalidOperationException("Backpack changed during material transaction.");
            var package = new ZPackage();
            inventory.Save(package);
            string expected = package.GetBase64();
            bag.Save(inventory);
            string custom;
            if (bag.Value != expected || !bag.Item.m_customData.TryGetValue(bag.CustomDataKey, out custom) || custom != expected)
                throw new InvalidOperationException("Backpack crafting/building materials were not persisted correctly.");
        }

        /// <summary>
        /// Runs only after the original call succeeded and the feature state is ready.
        /// </summary>
        static void AddCarriedCount(Player player, Piece.Requirement requirement, ref int carried, NearbyCraftingFeatureState state, bool __result)
        {
            if (!__result || !state.IsReady || requirement == null || requirement.m_resItem == null) return;
            try
            {
                AdventureBackpacks.Components.BackpackComponent bag; Inventory inventory;
                if (!CurrentBag(player, out bag, out inventory)) return;
                var id = (string)resource.Invoke(null, new object[] { requirement.m_resItem });
                var add = (int)count.Invoke(null, new object[] { inventory, id });
                // Saturating add done in long arithmetic. For example, carried = int.MaxValue - 5
                // plus 10 clamps to int.MaxValue.
                carried = (int)Math.Min(int.MaxValue, (long)carried + add);
                watch.Invoke(null, new object[] { inventory });
                // Replaces the top entry, marking the innermost row as already counting the bag.
                if (rows != null && rows.Count > 0) { rows.Pop(); rows.Push(true); }
            }
            catch (Exception error) { Plugin.BuildingFailed(error); }
        }

        static void BeginRow() { if (rows == null) rows = new Stack<bool>(); rows.Push(false); }
        static void EndRow() { if (rows != null && rows.Count > 0) rows.Pop(); }
        /// <summary>
        /// Lets the native postfix run outside any row, or when the current row has not counted the
        /// bag.
        /// </summary>
        static bool AllowNativeBagRow(bool craft) { return rows == null || rows.Count == 0 || !rows.Peek(); }
    }

    internal static class CheckedTransfer
    {
        internal static void Match(string[] actual, string[] expected)
        {
            if (!actual.SequenceEqual(expected, StringComparer.Ordinal)) throw new InvalidOperationException("Inventory changed outside the planned material transfer.");
        }

        /// <summary>
        /// checkpoints[i] is the expected snapshot before step i and checkpoints[i+1] the snapshot
        /// after it. read returns the current snapshot.
        /// </summary>
        internal static void Run(IReadOnlyList<Action> steps, IReadOnlyList<string[]> checkpoints, Func<string[]> read,
            Action verify, Action<string[]> recover, Action quarantine)
        {
            // For example, 3 steps need 4 checkpoints.
            if (checkpoints.Count != steps.Count + 1) throw new ArgumentException("Incomplete transfer plan.");
            Match(read(), checkpoints[0]);
            int completed = 0;
            try
            {
                for (int i = 0; i < steps.Count; i++)
                {
                    Match(read(), checkpoints[i]);
                    // Set before the step runs, so a step that throws partway still has its
                    // checkpoint accepted during recovery.
                    completed = i + 1;
                    steps[i]();
                    Match(read(), checkpoints[i + 1]);
                }
                verify();
                Match(read(), checkpoints[checkpoints.Count - 1]);
            }
            catch (Exception primary)
            {
                var errors = new List<Exception> { primary };
                try
                {
                    var current = read();
                    // The current state must equal one of checkpoints 0 to completed; anything
                    // else is unknown, and nothing is restored.
                    if (!checkpoints.Take(completed + 1).Any(c => current.SequenceEqual(c, StringComparer.Ordinal)))
                        throw new InvalidOperationException("Recovery would overwrite an unrecognized inventory change; nothing restored.");
                    // recover runs only when not already at the start, and the result is matched
                    // again afterward.
                    if (!current.SequenceEqual(checkpoints[0], StringComparer.Ordinal)) recover(current);
                    Match(read(), checkpoints[0]);
                }
                catch (Exception recovery) { errors.Add(recovery); try { quarantine(); } catch (Exception q) { errors.Add(q); } }
                // Always throws. A single error means the start state was confirmed after the
                // failure.
                throw new AggregateException(errors.Count == 1 ? "Material transfer stopped; original inventories verified. No automatic retry." : "Material transfer stopped; recovery required. Unknown contents preserved. No automatic retry.", errors);
            }
        }
    }

    /// <summary>
    /// Reference counter: suppress runs on the step from 0 to 1 and release on the step from 1 to
    /// 0.
    /// </summary>
    internal sealed class NativeCraftingScope
    {
        readonly Action suppress;
        readonly Action release;
        int depth;
        internal NativeCraftingScope(Action suppress, Action release)
        {
            this.suppress = suppress;
            this.release = release;
        }

        internal void Enter()
        {
            if (depth == 0) suppress();
            depth++;
        }

        internal void Exit()
        {
            // Extra exits at zero are ignored, so release never runs twice.
            if (depth == 0) return;
            if (--depth == 0) release();
        }

        /// <summary>
        /// Drops all nesting with a single release and does nothing when the depth is already zero.
        /// </summary>
        internal void Reset()
        {
            if (depth == 0) return;
            depth = 0;
            release();
        }
    }
}
