// Replacement for the AdventureBackpacks mod: backpack items that carry an inventory of their own,
// the equipped backpack, crafting from it, and the API that other mods call. A backpack is an item
// with a BackpackComponent kept for it; Save stores the bag's contents on the item.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AdventureBackpacks.Components;
using BepInEx;
using BepInEx.Configuration;
using Vapok.Common.Managers;

namespace AdventureBackpacks
{
    [BepInPlugin("vapok.mods.adventurebackpacks", "AdventureBackpacks", "2.2.9")]
    public sealed class AdventureBackpacksPlugin : BaseUnityPlugin
    {
        void Awake() { Features.CraftFromBackpack.Enabled = Config.Bind("Crafting", "Craft from backpack", true, "Use the equipped backpack's contents when crafting and building."); }
    }
}

namespace AdventureBackpacks.Components
{
    public class BackpackComponent
    {
        Inventory inventory;
        public bool IsLoadingInventory, IsEmptyingBackpack;
        /// <summary>Makes item a backpack holding inventory.</summary>
        public BackpackComponent(ItemDrop.ItemData item, Inventory inventory) { Item = item; this.inventory = inventory; item.Data().Add("", this); }
        public ItemDrop.ItemData Item { get; }
        public string CustomDataKey => "AdventureBackpacks.Inventory";
        /// <summary>The last saved contents, as the inventory's base64 package.</summary>
        public string Value { get; private set; }
        public bool IsAlive => Item != null && Item.Data().Get<BackpackComponent>("") == this;
        public Inventory GetInventory() { return inventory; }
        /// <summary>Makes inventory the bag's contents and stores them in Value and on the item.</summary>
        public void Save(Inventory inventory)
        {
            var package = new ZPackage();
            inventory.Save(package);
            this.inventory = inventory;
            Value = package.GetBase64();
            Item.m_customData[CustomDataKey] = Value;
        }
    }
}

namespace Vapok.Common.Managers
{
    /// <summary>The components kept for one item, by type and key.</summary>
    public sealed class ItemInfo
    {
        readonly Dictionary<(System.Type, string), object> components = new Dictionary<(System.Type, string), object>();
        internal void Add<T>(string key, T component) { components[(typeof(T), key)] = component; }
        public T Get<T>(string key) where T : class { components.TryGetValue((typeof(T), key), out var component); return component as T; }
    }

    public static class ItemExtensions
    {
        static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> infos = new ConditionalWeakTable<ItemDrop.ItemData, ItemInfo>();
        public static ItemInfo Data(this ItemDrop.ItemData item) { return infos.GetOrCreateValue(item); }
    }
}

namespace AdventureBackpacks.Extensions
{
    public static class PlayerExtensions
    {
        /// <summary>The backpack of the first equipped backpack item in the player's inventory.</summary>
        public static BackpackComponent GetEquippedBackpack(this Player player)
        {
            return player.GetInventory().GetAllItems().Where(player.IsItemEquiped).Select(API.ABAPI.Backpack).FirstOrDefault(bag => bag != null);
        }
    }
}

namespace AdventureBackpacks.API
{
    public static class ABAPI
    {
        static readonly HashSet<string> suppressors = new HashSet<string>();
        internal static BackpackComponent Backpack(ItemDrop.ItemData item) { return item?.Data().Get<BackpackComponent>(""); }
        public static bool IsBackpack(ItemDrop.ItemData item) { return Backpack(item) != null; }
        public static Inventory GetBackpackInventory(ItemDrop.ItemData item) { return Backpack(item)?.GetInventory(); }
        public static Inventory GetEquippedBackpackInventory(Player player) { return Extensions.PlayerExtensions.GetEquippedBackpack(player)?.GetInventory(); }
        public static bool IsCraftFromBackpackEnabled() { return Features.CraftFromBackpack.Enabled != null && Features.CraftFromBackpack.Enabled.Value; }
        /// <summary>While any mod suppresses it, the mod's own crafting from the backpack (its game
        /// patches, which the stand-in has none of) stays out of the game's crafting.</summary>
        public static void SuppressNativeCrafting(string modId) { suppressors.Add(modId); }
        public static void UnsuppressNativeCrafting(string modId) { suppressors.Remove(modId); }
    }
}

namespace AdventureBackpacks.Features
{
    public static class CraftFromBackpack
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>True with the equipped bag's inventory when the player wears a backpack.</summary>
        public static bool CanCraftFromBackpack(Player player, ref Inventory inventory)
        {
            var bag = Extensions.PlayerExtensions.GetEquippedBackpack(player);
            if (bag == null) return false;
            inventory = bag.GetInventory();
            return true;
        }
    }
}

namespace AdventureBackpacks.Patches
{
    public static class InventoryGuiPatches
    {
        /// <summary>True while the backpack's window is open.</summary>
        public static bool BackpackIsOpen;

        public static class InventoryGuiSetupRequirementPatch
        {
            /// <summary>Runs after the game's SetupRequirement: the bag's count joins the row. The stand-in game has no panel.</summary>
            public static void Postfix(Piece.Requirement req, Player player, bool craft) { }
        }
    }
}
