// Replacement for the RunicCrafting mod, its game side (RunicCrafting.Integration): material sources
// on inventories, the source query, the availability counts, and the mod's entry points into the
// game's crafting. The stand-in world has no chests, so a query resolves the player's own inventory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RunicCrafting.Domain;

namespace RunicCrafting.Integration
{
    /// <summary>The items of the listed resources in one inventory. Each guard must hold: canRead for
    /// Snapshot, canTake for TryTake, canRestore for a token's Restore. Kind and distance rank
    /// sources in the mod's own crafting, which the stand-in does not run.</summary>
    public sealed class ValheimMaterialSource : IMutableMaterialSource
    {
        readonly Inventory inventory;
        readonly string[] resources;
        readonly Func<bool> canRead, canTake, canRestore;
        internal ValheimMaterialSource(string sourceId, Inventory inventory, MaterialSourceKind kind, float distance, IEnumerable<string> resources, Func<bool> canRead, Func<bool> canTake, Func<bool> canRestore)
        {
            SourceId = sourceId; this.inventory = inventory; this.resources = resources.Distinct().ToArray();
            this.canRead = canRead; this.canTake = canTake; this.canRestore = canRestore;
        }
        public string SourceId { get; }
        internal bool IsEligible => canRead() && canTake() && canRestore();
        public MaterialSourceSnapshot Snapshot()
        {
            var quantities = new Dictionary<string, int>();
            if (canRead()) foreach (var resource in resources) quantities[resource] = ValheimReflection.CountRequirementItems(inventory, resource);
            return new MaterialSourceSnapshot(quantities);
        }
        public bool TryTake(string resourceId, int quantity, out IMaterialRestoreToken restoreToken)
        {
            restoreToken = null;
            if (quantity <= 0 || !resources.Contains(resourceId) || !canTake() || ValheimReflection.CountRequirementItems(inventory, resourceId) < quantity) return false;
            var taken = new List<KeyValuePair<ItemDrop.ItemData, int>>();
            foreach (var item in inventory.GetAllItems().Where(i => ValheimReflection.ResourceId(i) == resourceId).Reverse().ToList())
            {
                int amount = Math.Min(quantity, item.m_stack);
                item.m_stack -= amount; quantity -= amount;
                if (item.m_stack == 0) inventory.GetAllItems().Remove(item);
                taken.Add(new KeyValuePair<ItemDrop.ItemData, int>(item, amount));
                if (quantity == 0) break;
            }
            restoreToken = new RestoreToken(this, taken);
            return true;
        }

        sealed class RestoreToken : IMaterialRestoreToken
        {
            readonly ValheimMaterialSource source;
            readonly List<KeyValuePair<ItemDrop.ItemData, int>> taken;
            bool done;
            internal RestoreToken(ValheimMaterialSource source, List<KeyValuePair<ItemDrop.ItemData, int>> taken) { this.source = source; this.taken = taken; }
            /// <summary>Puts each taken amount back, a removed stack into its own cell; once only.</summary>
            public bool Restore()
            {
                if (done) return true;
                var items = source.inventory.GetAllItems();
                if (!source.canRestore() || taken.Any(t => !items.Contains(t.Key) && source.inventory.GetItemAt(t.Key.m_gridPos.x, t.Key.m_gridPos.y) != null)) return false;
                foreach (var t in taken)
                {
                    t.Key.m_stack += t.Value;
                    if (!items.Contains(t.Key)) items.Add(t.Key);
                }
                return done = true;
            }
        }
    }

    /// <summary>Inventories whose counts the crafting panel shows; it refreshes when one changes.</summary>
    public static class UiPreviewCache
    {
        static readonly HashSet<object> watched = new HashSet<object>();
        public static void Watch(object inventory) { watched.Add(inventory); }
    }

    public static class ValheimReflection
    {
        /// <summary>The prefab name.</summary>
        public static string ResourceId(ItemDrop item) { return item ? item.gameObject.name : ""; }
        internal static string ResourceId(ItemDrop.ItemData item) { return item.m_dropPrefab ? item.m_dropPrefab.name : ""; }
        public static int CountRequirementItems(Inventory inventory, string resourceId) { return inventory.GetAllItems().Where(i => ResourceId(i) == resourceId).Sum(i => i.m_stack); }
    }

    public static class ContainerQueryRuntime
    {
        /// <summary>The sources that a crafting or building purpose may use: the player's own
        /// inventory first ("valheim.player:id"), then chests in range, which the stand-in world has
        /// none of (includeContainers, range and quality choose them). A writable query is guarded by
        /// ownership, any other is a read-only preview.</summary>
        public static IReadOnlyList<IMutableMaterialSource> ResolveSources(Player player, IEnumerable<MaterialRequirement> requirements, string purposeId, bool requireWritable,
            bool includePlayer, bool includeContainers, float range, int quality, int maxSources, out string reasonCode)
        {
            reasonCode = requireWritable ? "guarded-native-ownership" : "read-only-preview";
            var sources = new List<IMutableMaterialSource>();
            Func<bool> owned = () => player && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead();
            if (includePlayer && player)
                sources.Add(new ValheimMaterialSource("valheim.player:" + player.GetPlayerID(), player.GetInventory(), MaterialSourceKind.Personal, 0f, requirements.Select(r => r.ResourceId), owned, owned, owned));
            return sources.Take(maxSources).ToArray();
        }
    }

    /// <summary>The mod's entry points into the game's crafting and building (its patches on the
    /// game), and the availability counts of its panel.</summary>
    public static class CraftingRuntime
    {
        // Other mods patch these two; NoInlining keeps a call from skipping their patches, as the
        // size of the mod's own bodies does.
        /// <summary>carried: what the player carries of the requirement's resource.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetAvailabilityBreakdown(Player player, Piece.Requirement requirement, out int carried, NearbyCraftingFeatureState state) { return Carried(player, requirement, out carried, state); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetBuildAvailabilityBreakdown(Player player, Piece.Requirement requirement, out int carried, NearbyCraftingFeatureState state) { return Carried(player, requirement, out carried, state); }
        static bool Carried(Player player, Piece.Requirement requirement, out int carried, NearbyCraftingFeatureState state)
        {
            carried = 0;
            if (!player || requirement == null || !requirement.m_resItem || state == null || !state.IsReady) return false;
            carried = ValheimReflection.CountRequirementItems(player.GetInventory(), ValheimReflection.ResourceId(requirement.m_resItem));
            return true;
        }
        // The game's crafting and building, which these hook, are not in the stand-in game.
        public static void BeforeCraft() { }
        public static void AfterCraftCapacityCheck() { }
        public static void BeforePlacePiece() { }
        public static void BeforeHaveRecipeRequirements() { }
        public static void AddNearbyRecipeAvailability() { }
        public static void AddNearbyPieceAvailability() { }
        public static void BeforeVanillaConsume() { }
        public static void FinishCraft() { }
        public static void FinishPlacementScope() { }
    }
}
