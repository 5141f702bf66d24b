// Replacement for the RunicCrafting mod: its plugin and the material source contracts
// (RunicCrafting.Domain) that crafting and building take from. Integration.cs holds the rest.
using System.Collections.Generic;
using BepInEx;

namespace RunicCrafting
{
    [BepInPlugin("chazman.RunicCrafting", "RunicCrafting", "2.3.0")]
    public sealed class RunicCraftingPlugin : BaseUnityPlugin { }
}

namespace RunicCrafting.Domain
{
    public interface IMutableMaterialSource
    {
        string SourceId { get; }
        MaterialSourceSnapshot Snapshot();
        /// <summary>Takes quantity of the resource, all or nothing; the token puts it back.</summary>
        bool TryTake(string resourceId, int quantity, out IMaterialRestoreToken restoreToken);
    }

    public interface IMaterialRestoreToken
    {
        bool Restore();
    }

    public enum MaterialSourceKind { Personal }

    /// <summary>What a source holds, by resource.</summary>
    public sealed class MaterialSourceSnapshot
    {
        public IReadOnlyDictionary<string, int> Quantities { get; }
        public MaterialSourceSnapshot(IReadOnlyDictionary<string, int> quantities) { Quantities = quantities; }
    }

    public sealed class MaterialRequirement
    {
        public string ResourceId { get; }
        public MaterialRequirement(string resourceId) { ResourceId = resourceId; }
    }

    public sealed class NearbyCraftingFeatureState
    {
        public bool IsReady { get; }
        public NearbyCraftingFeatureState(bool isReady) { IsReady = isReady; }
    }
}
