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
    /// <summary>Destroys every plugin and the game's objects that a test made.</summary>
    internal static void Stop()
    {
        foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values) UnityEngine.Object.Destroy(info.Instance.gameObject);
        UnityEngine.Object.Destroy(ZNet.instance); UnityEngine.Object.Destroy(ZoneSystem.instance); UnityEngine.Object.Destroy(ObjectDB.instance); UnityEngine.Object.Destroy(Player.m_localPlayer);
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
    }
}
