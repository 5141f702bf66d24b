// The example host: does what BepInEx and Unity do to run the plugin, and no more. It starts the
// installed stand-in plugins, then the plugin (Awake), sends Update a few times and destroys it
// (OnDestroy). The stand-ins are not the reviewed binaries, so the plugin logs INACTIVE.
using System;
using System.Linq;
using AdventureBackpackCompatibility;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    /// <summary>The stand-in plugins installed beside this one.</summary>
    public static readonly Type[] StandIns = { typeof(AdventureBackpacks.AdventureBackpacksPlugin), typeof(RunicCrafting.RunicCraftingPlugin),
        typeof(ServersideQoL.ServersideQoLPlugin), typeof(ServersideQoL.PortalProgression.PortalProgressionPlugin) };

    /// <summary>Loads the installed plugins in order, the plugin last, each on its own game object.</summary>
    public static Plugin Start(params Type[] installed)
    {
        Chainloader.PluginInfos.Clear();
        foreach (var type in installed.Concat(new[] { typeof(Plugin) }))
        {
            var id = ((BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false)[0]).GUID;
            Chainloader.PluginInfos[id] = new PluginInfo { Instance = (BaseUnityPlugin)new GameObject(id).AddComponent(type) };
        }
        return (Plugin)Chainloader.PluginInfos[Plugin.Id].Instance;
    }

    static void Main()
    {
        var plugin = Start(StandIns);
        for (int frame = 0; frame < 3; frame++) plugin.gameObject.SendMessage("Update");
        UnityEngine.Object.Destroy(plugin.gameObject);
    }
}
