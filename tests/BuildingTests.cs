/*
 * Exercises building from the equipped backpack for a local player with id 7 whose bag holds 10
 * Wood while the player carries 4 more. xUnit makes a new instance for each test, so each test
 * gets a freshly started server-side plugin marked ready and a new player. The constructor
 * installs the building adapter and keeps its removal delegate. Query resolves Wood sources for a
 * given purpose, and the tests check which sources come back, whether takes from the bag are
 * persisted, and how a failed persist is undone.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AdventureBackpackCompatibility;
using AdventureBackpacks.Components;
using AdventureBackpacks.Patches;
using RunicCrafting.Domain;
using RunicCrafting.Integration;
using UnityEngine;
using Xunit;

public sealed class BuildingTests : IDisposable
{
    readonly Plugin plugin = Game.Start(server: true);
    /// <summary>
    /// Sets Player.m_localPlayer as a side effect; field initializers run before the constructor
    /// body, so the constructor and Query can rely on that player.
    /// </summary>
    readonly BackpackComponent bag = Game.PlayerWithBackpack();
    readonly Action remove;

    public BuildingTests()
    {
        // The bag gets 10 Wood in slot 0 and the player 4 in slot 1, because slot 0 of the
        // player's inventory already holds the backpack item; the 14 in the availability test is
        // this sum.
        Game.Put(bag.GetInventory(), Game.Item("Wood", 10), 0);
        Game.Put(Player.m_localPlayer.GetInventory(), Game.Item("Wood", 4), 1);
        // The delegate Install returns is stored both in the plugin's private removeBuilding field
        // and in remove, so a test can take the adapter out again.
        World.Set(plugin, "removeBuilding", remove = BuildingAdapter.Install(typeof(RunicCrafting.RunicCraftingPlugin).Assembly));
    }
    public void Dispose() { InventoryGuiPatches.BackpackIsOpen = false; World.Stop(); }

    static int Wood(Inventory inventory) { return ValheimReflection.CountRequirementItems(inventory, "Wood"); }
    /// <summary>
    /// Serializes the inventory as a base64 ZPackage, so equality with the bag's m_customData shows
    /// the bag's contents were written back.
    /// </summary>
    static string Serialized(Inventory inventory) { var package = new ZPackage(); inventory.Save(package); return package.GetBase64(); }
    static IMutableMaterialSource[] Query(string purpose, bool writable)
    {
        // Asks only for Wood, drops the out value, and copies the result to an array so tests can
        // index sources.
        return ContainerQueryRuntime.ResolveSources(Player.m_localPlayer, new[] { new MaterialRequirement("Wood") }, purpose, writable, true, true, 20f, 1, 8, out _).ToArray();
    }

    [Fact]
    public void WritableBuildQueryTakesFromTheBagAndPersistsIt()
    {
        var sources = Query("runic.crafting.build", writable: true);
        // Source ids end in the player id 7, and the player's own inventory comes before the bag.
        Assert.Equal(new[] { "valheim.player:7", "solrerix.backpack:7" }, sources.Select(s => s.SourceId));

        // Taking 3 of the bag's 10 Wood leaves 7, and the custom data must already match the new
        // contents.
        Assert.True(sources[1].TryTake("Wood", 3, out var token));
        Assert.Equal(7, Wood(bag.GetInventory()));
        Assert.Equal(Serialized(bag.GetInventory()), bag.Item.m_customData[bag.CustomDataKey]);
        // Clearing the stored data first shows that Restore writes it again instead of leaving the
        // earlier value.
        bag.Item.m_customData.Clear();
        Assert.True(token.Restore());
        Assert.Equal(10, Wood(bag.GetInventory()));
        Assert.Equal(Serialized(bag.GetInventory()), bag.Item.m_customData[bag.CustomDataKey]);
    }

    [Fact]
    public void OnlyKnownPurposesWithTheBagClosedGetTheBag()
    {
        // A read-only preview still lists the bag last and reports all 10 Wood through its
        // snapshot.
        var preview = Query("runic.crafting.build-preview", writable: false).Last();
        Assert.Equal("solrerix.backpack:7", preview.SourceId);
        Assert.Equal(10, preview.Snapshot().Quantities["Wood"]);
        // The read-only source refuses the take, so the bag keeps all 10.
        Assert.False(preview.TryTake("Wood", 3, out _));
        Assert.Equal(10, Wood(bag.GetInventory()));

        // An unknown purpose, an open backpack and a removed adapter each yield a single source
        // instead of two.
        Assert.Single(Query("runic.crafting.unknown", writable: true));
        InventoryGuiPatches.BackpackIsOpen = true;
        Assert.Single(Query("runic.crafting.build", writable: true));
        InventoryGuiPatches.BackpackIsOpen = false;
        remove();
        Assert.Single(Query("runic.crafting.build", writable: true));
    }

    [Fact]
    public void AvailabilityCountsWhatThePlayerCarriesAndTheBagHolds()
    {
        var wood = new Piece.Requirement { m_resItem = new GameObject("Wood").AddComponent<ItemDrop>() };
        // Counts 4 carried plus 10 in the bag, giving 14.
        Assert.True(CraftingRuntime.TryGetAvailabilityBreakdown(Player.m_localPlayer, wood, out int carried, new NearbyCraftingFeatureState(true)));
        Assert.Equal(14, carried);
    }

    [Fact]
    public void FailedPersistRollsTheTakeBackAndStopsBuilding()
    {
        var inventory = bag.GetInventory();
        Func<bool> guard = () => true;
        // Builds the non-public ValheimMaterialSource through reflection over the bag inventory,
        // with all three guard delegates returning true.
        var raw = (IMutableMaterialSource)Activator.CreateInstance(typeof(ValheimMaterialSource), BindingFlags.Instance | BindingFlags.NonPublic, null,
            new object[] { "test", inventory, MaterialSourceKind.Personal, 0f, new[] { "Wood" }, guard, guard, guard }, null);
        int persisted = 0;
        // The persist callback throws only on its first call, so any later call during the
        // rollback succeeds; Plugin.BuildingFailed is passed as the failure hook.
        var source = new PersistedMaterialSource(raw, () => { if (persisted++ == 0) throw new IOException("disk full"); }, Plugin.BuildingFailed);
        Assert.True(Plugin.BuildingEnabled);

        // The take must throw, report a verified rollback, leave 10 Wood and switch building off.
        var error = Assert.Throws<InvalidOperationException>(() => source.TryTake("Wood", 3, out _));
        Assert.Contains("rollback verified", error.Message);
        Assert.Equal(10, Wood(inventory));
        Assert.False(Plugin.BuildingEnabled);
    }
}
