// Test helpers: the host's start with the plugin's log captured, private members, and teardown.
using System;
using System.IO;
using System.Reflection;
using AdventureBackpackCompatibility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class World
{
    internal static StringWriter Log;
    internal static Plugin Start(params Type[] installed)
    {
        Console.SetOut(Log = new StringWriter());
        return Host.Start(installed);
    }
    internal static void Set(object target, string field, object value) { target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value); }
    internal static T Get<T>(object target, string field) { return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target); }
    internal static bool Patched(System.Reflection.MethodBase method) { return HarmonyLib.Harmony.GetPatchInfo(method)?.Owners.Count > 0; }
    /// <summary>Destroys every plugin and the game's objects that a test made.</summary>
    internal static void Stop()
    {
        foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values) UnityEngine.Object.Destroy(info.Instance.gameObject);
        UnityEngine.Object.Destroy(ZNet.instance); UnityEngine.Object.Destroy(ZoneSystem.instance); UnityEngine.Object.Destroy(ObjectDB.instance); UnityEngine.Object.Destroy(Player.m_localPlayer);
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
    }
}

/// <summary>A game world behind the review: the plugin started and reviewed, the network, a local player with an equipped backpack.</summary>
static class Game
{
    internal static ItemDrop.ItemData Item(string prefab, int stack, bool teleportable = true)
    {
        return new ItemDrop.ItemData { m_dropPrefab = new UnityEngine.GameObject(prefab), m_stack = stack, m_shared = { m_teleportable = teleportable } };
    }
    internal static ItemDrop.ItemData Put(Inventory inventory, ItemDrop.ItemData item, int x)
    {
        item.m_gridPos = new Vector2i(x, 0);
        inventory.GetAllItems().Add(item);
        return item;
    }
    /// <summary>Starts the plugin with the stand-ins, then marks it reviewed, as Awake does when the review passes.</summary>
    internal static Plugin Start(bool server)
    {
        var plugin = World.Start(Host.StandIns);
        World.Set(plugin, "ready", true);
        new UnityEngine.GameObject("ZNet").AddComponent<ZNet>().m_isServer = server;
        return plugin;
    }
    internal static AdventureBackpacks.Components.BackpackComponent PlayerWithBackpack()
    {
        var player = new UnityEngine.GameObject("Player").AddComponent<Player>();
        player.m_playerID = 7;
        Player.m_localPlayer = player;
        var item = Put(player.GetInventory(), Item("BackpackMeadows", 1), 0);
        item.m_equipped = true;
        return new AdventureBackpacks.Components.BackpackComponent(item, new Inventory("Backpack", 4, 2));
    }
}
