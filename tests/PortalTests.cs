/*
 * Tests portal progression. The server turns ServersideQoL's per-item world-key settings into a
 * synced list of prefabs, and the client answers from its synced copy. A Harmony transpiler on
 * Inventory.IsTeleportable lets listed items through only inside the equipped backpack. Poll
 * zeroes the plugin's private nextPolicy timer and sends Update, which forces one policy pass per
 * call. Logged counts the exact occurrences of a line in the captured log, so the tests can check
 * that messages are not repeated on every pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using AdventureBackpackCompatibility;
using BepInEx.Bootstrap;
using ConditionalConfigSync;
using HarmonyLib;
using ServersideQoL.PortalProgression;
using UnityEngine;
using Xunit;

public sealed class PortalTests : IDisposable
{
    /// <summary>
    /// Key under which the list arrives in ConfigSync's initial sync.
    /// </summary>
    const string Synced = "Eligible backpack portal items";
    public void Dispose() { World.Stop(); }

    static int Logged(string line) { return Regex.Matches(World.Log.ToString(), Regex.Escape(line)).Count; }
    static void Poll(Plugin plugin) { World.Set(plugin, "nextPolicy", 0f); plugin.gameObject.SendMessage("Update"); }

    [Fact]
    public void ServerPublishesItemsWhoseWorldKeyIsSet()
    {
        var plugin = Game.Start(server: true);
        World.Set(plugin, "portalAssembly", typeof(Config).Assembly);
        World.Set(plugin, "portalConfigType", typeof(Config));
        // Only bonemass's key is set, so Iron should qualify and Silver not.
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>().m_globalKeys.Add("defeated_bonemass");
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        var published = World.Get<CustomSyncedValue<string>>(plugin, "portalItems");
        // Clears Config's private static instance, so the first polls find no configuration.
        typeof(Config).GetField("instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);

        // Two passes without configuration publish an empty value and log the waiting line once,
        // not once per pass.
        Poll(plugin); Poll(plugin);
        Assert.Equal("", published.Value);
        Assert.Equal(1, Logged("Waiting for ServersideQoL portal configuration to initialize"));

        // The "--" and empty rules publish nothing, so only Iron remains after the v1 header.
        var rules = new Dictionary<string, string> { ["Iron"] = "defeated_bonemass", ["Silver"] = "defeated_dragon", ["Stone"] = "--", ["Flint"] = "" };
        Config.Initialize(Chainloader.PluginInfos[Plugin.PortalId].Instance.Config, rules.Keys.Select(name => new GameObject(name).AddComponent<ItemDrop>()));
        foreach (var entry in Config.Instance.Entries) entry.Config.Value = rules[entry.ItemDrop.gameObject.name];
        Poll(plugin); Poll(plugin);
        Assert.Equal("v1\nIron", published.Value);
        Assert.True(PortalPolicyApi.IsPrefabAllowedV1("Iron"));
        Assert.False(PortalPolicyApi.IsPrefabAllowedV1("Silver"));
        Assert.Equal(1, Logged("SERVER POLICY READY: 1 backpack item prefabs"));

        // Switching ServersideQoL's General/Enabled off empties the list down to its header on the
        // next pass, and Iron is refused.
        Chainloader.PluginInfos["ArgusMagnus.ServersideQoL"].Instance.Config.Bind("General", "Enabled", true, "").Value = false;
        Poll(plugin);
        Assert.Equal("v1\n", published.Value);
        Assert.False(PortalPolicyApi.IsPrefabAllowedV1("Iron"));
    }

    [Fact]
    public void ClientAnswersFromTheServersValueOnceSynced()
    {
        var plugin = Game.Start(server: false);
        // Writing the synced value directly is not enough; the answer stays false until ConfigSync
        // delivers an initial sync.
        World.Get<CustomSyncedValue<string>>(plugin, "portalItems").Value = "v1\nIron\nSilver";
        Assert.False(PortalPolicyApi.IsPrefabAllowedV1("Iron"));

        // The synced value, holding only Iron, wins over the locally written Iron and Silver.
        World.Get<ConfigSync>(plugin, "sync").ReceiveInitialSync(new Dictionary<string, object> { [Synced] = "v1\nIron" });
        Assert.True(PortalPolicyApi.IsPrefabAllowedV1("Iron"));
        Assert.False(PortalPolicyApi.IsPrefabAllowedV1("Silver"));
    }

    [Fact]
    public void AllowedItemsPassPortalsOnlyInTheCarriedBackpack()
    {
        var plugin = Game.Start(server: false);
        World.Get<ConfigSync>(plugin, "sync").ReceiveInitialSync(new Dictionary<string, object> { [Synced] = "v1\nIron" });
        // The Harmony instance uses the plugin's id and is stored in the plugin, so World.Stop's
        // teardown unpatches it, as the last assert checks.
        var harmony = new Harmony(Plugin.Id);
        World.Set(plugin, "harmony", harmony);
        var method = AccessTools.Method(typeof(Inventory), "IsTeleportable");
        harmony.Patch(method, transpiler: new HarmonyMethod(typeof(Plugin), nameof(Plugin.TeleportTranspiler)));
        var bag = Game.PlayerWithBackpack().GetInventory();
        var carried = Player.m_localPlayer.GetInventory();

        // Both inventories hold non-teleportable Iron; only the bag's copy passes because it sits
        // inside the backpack.
        Game.Put(bag, Game.Item("Iron", 5, teleportable: false), 0);
        Game.Put(carried, Game.Item("Iron", 5, teleportable: false), 1);
        Assert.True(bag.IsTeleportable(true));
        Assert.False(carried.IsTeleportable(true));
        // Silver is not listed, so a single Silver item makes the whole bag non-teleportable.
        Game.Put(bag, Game.Item("Silver", 5, teleportable: false), 1);
        Assert.False(bag.IsTeleportable(true));

        World.Stop();
        Assert.False(World.Patched(method));
    }

    [Fact]
    public void TranspilerRefusesAMethodWithoutExactlyOneFlagRead()
    {
        // One flag read is an ldfld of m_shared followed by an ldfld of m_teleportable; the input
        // repeats it with clones, so the transpiler sees two reads and must throw.
        var read = new[] { new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(ItemDrop.ItemData), "m_shared")), new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_teleportable")) };
        Assert.Throws<NotSupportedException>(() => Plugin.TeleportTranspiler(read.Concat(read.Select(i => i.Clone()))));
    }
}
