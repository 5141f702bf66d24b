// Stand-in for the game (assembly_valheim): items, inventories, characters and the game's singletons
// with the members that the plugin and the other stand-ins call. One process is the whole world:
// there is no network, so the local process owns every character, and no combat or teleporting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public bool m_teleportable = true;
            public bool m_questItem;
            public int m_maxStackSize = 50;
        }
        public SharedData m_shared = new SharedData();
        /// <summary>The prefab that the item drops as; its name is the item's prefab name.</summary>
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public int m_stack = 1;
        public bool m_equipped;
        public int m_quality = 1;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    }
}

public sealed class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;
    public ZPackage() { writer = new BinaryWriter(stream); }
    public void Write(int value) { writer.Write(value); }
    public void Write(string value) { writer.Write(value); }
    public string GetBase64() { writer.Flush(); return Convert.ToBase64String(stream.ToArray()); }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    readonly int m_width, m_height;
    public Inventory(string name, int w, int h) { m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.FirstOrDefault(item => item.m_gridPos.x == x && item.m_gridPos.y == y); }
    /// <summary>Room for amount more: in stacks of the same prefab and quality, then in free cells.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int amount)
    {
        int room = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (var stack in m_inventory)
            if (stack.m_dropPrefab == item.m_dropPrefab && stack.m_quality == item.m_quality) room += Math.Max(0, stack.m_shared.m_maxStackSize - stack.m_stack);
        return room >= amount;
    }
    /// <summary>Writes each item (prefab name, stack, quality, grid cell), so equal contents give equal packages.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }
    /// <summary>False when any item may not pass through a portal.</summary>
    public bool IsTeleportable(bool includeEquipped)
    {
        foreach (var item in m_inventory)
            if ((includeEquipped || !item.m_equipped) && !item.m_shared.m_teleportable) return false;
        return true;
    }
}

public class Character : MonoBehaviour
{
    public bool IsOwner() { return true; }
    public bool IsDead() { return false; }
    /// <summary>The game shows this on the HUD; the stand-in prints it.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { Console.WriteLine("[" + type + "] " + msg); }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() { return m_inventory; }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && item.m_equipped && m_inventory.GetAllItems().Contains(item); }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public long GetPlayerID() { return m_playerID; }
    public bool IsTeleporting() { return false; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    void Awake() { instance = this; }
    public bool IsServer() { return m_isServer; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    /// <summary>The world keys that are set, such as "defeated_bonemass".</summary>
    public HashSet<string> m_globalKeys = new HashSet<string>();
    void Awake() { instance = this; }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    void Awake() { instance = this; }
}

public class Container : MonoBehaviour
{
    readonly Inventory m_inventory = new Inventory("Container", 5, 2);
    public Inventory GetInventory() { return m_inventory; }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
    }
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>Builds one requirement row of the crafting panel; the stand-in has no panel to fill.</summary>
    public static bool SetupRequirement(Piece.Requirement req, Player player, bool craft, int quality)
    {
        return req != null && req.m_resItem;
    }
}
