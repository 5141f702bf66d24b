// Replacement for the ServersideQoL mod: its master switch (General/Enabled) and the rules of its
// PortalProgression module, each rule an item and the world key that lets it through portals.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;

namespace ServersideQoL
{
    [BepInPlugin("ArgusMagnus.ServersideQoL", "ServersideQoL", "1.0.0")]
    public sealed class ServersideQoLPlugin : BaseUnityPlugin
    {
        void Awake() { Config.Bind("General", "Enabled", true, "Turns every feature of the mod on or off."); }
    }
}

namespace ServersideQoL.PortalProgression
{
    [BepInPlugin("ArgusMagnus.ServersideQoL.PortalProgression", "ServersideQoL.PortalProgression", "1.0.0")]
    public sealed class PortalProgressionPlugin : BaseUnityPlugin { }

    public sealed class Config
    {
        static Config instance;
        /// <summary>Throws until Initialize has run, which the module does once the game's items are known.</summary>
        public static Config Instance => instance ?? throw new InvalidOperationException("Config has not been initialized yet");
        public ConfigEntry<bool> Enabled { get; }
        public IReadOnlyList<Entry> Entries { get; }
        Config(ConfigFile file, IEnumerable<ItemDrop> items)
        {
            Enabled = file.Bind("PortalProgression", "Enabled", true, "Items that may not pass portals do so once their world key is set.");
            Entries = items.Select(item => new Entry(item, file.Bind("PortalProgression", item.gameObject.name, "--", "World key that lets this item through portals; empty or -- never does."))).ToList();
        }
        /// <summary>One rule for each item, bound in file.</summary>
        public static void Initialize(ConfigFile file, IEnumerable<ItemDrop> items) { instance = new Config(file, items); }

        public sealed class Entry
        {
            public ItemDrop ItemDrop { get; }
            public ConfigEntry<string> Config { get; }
            internal Entry(ItemDrop itemDrop, ConfigEntry<string> config) { ItemDrop = itemDrop; Config = config; }
        }
    }
}
