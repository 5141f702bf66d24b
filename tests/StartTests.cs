/*
 * Checks that starting with Host.StandIns leaves the plugin inactive but still binds its four
 * General switches and leaves IsTeleportable unpatched. It also checks that starting with
 * RunicCraftingPlugin alone keeps it inactive.
 */
using AdventureBackpackCompatibility;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

public sealed class StartTests : System.IDisposable
{
    public void Dispose() { World.Stop(); }

    [Fact]
    public void StandInDependenciesFailTheBinaryReview()
    {
        var plugin = World.Start(Host.StandIns);
        Assert.Contains("INACTIVE: compatibility contracts failed", World.Log.ToString());
        Assert.Contains("Unreviewed dependency binary: AdventureBackpacks", World.Log.ToString());
        foreach (var key in new[] { "Backpack portal progression", "Quick stack equipped backpack", "Build from equipped backpack", "Lock server settings" })
            Assert.True(plugin.Config.TryGetEntry(new ConfigDefinition("General", key), out ConfigEntry<bool> _), key);
        Assert.False(World.Patched(AccessTools.Method(typeof(Inventory), "IsTeleportable")));
        World.Stop();

        // This second start must also fail the contracts and never log the active message.
        World.Start(typeof(RunicCrafting.RunicCraftingPlugin));
        Assert.Contains("INACTIVE: compatibility contracts failed", World.Log.ToString());
        Assert.DoesNotContain("ACTIVE: reviewed", World.Log.ToString());
    }
}
