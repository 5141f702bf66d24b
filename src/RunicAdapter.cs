/*
 * Connects a backpack mod to a storage mod's quick-stack so that items in the equipped backpack go
 * into nearby chests. The constructor binds the storage assembly's runtime methods once by
 * reflection. Stack opens a mutation lease, filters the bag items and ranks the chests, then hands
 * each candidate to Move. Move rechecks ownership and rank before calling SafeStackMove.
 * SafeStackMove first runs the transfer on shadows of the bag, chest and carried inventories, then
 * commits it through CheckedTransfer with validation, rollback and quarantine callbacks. A
 * quarantine leaves a text record that RecoveryRecord returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AdventureBackpacks.API;
using AdventureBackpacks.Components;
using AdventureBackpacks.Extensions;
using UnityEngine;
using Vapok.Common.Managers;

namespace AdventureBackpackCompatibility
{
    internal sealed class RunicAdapter
    {
        /// <summary>
        /// The storage mod's parameterless NativeQuickStack, bound here and exposed to code outside
        /// this class.
        /// </summary>
        internal readonly MethodInfo QuickStackMethod;
        private readonly FieldInfo singleStackInventory;
        private readonly FieldInfo backpackOpen;
        /// <summary>
        /// Reflected storage-mod members, all resolved in the constructor so a missing one fails at
        /// construction rather than mid-transfer.
        /// </summary>
        private readonly MethodInfo begin, nearby, acquire, eligible, learn, readRules, score, facts, resource, contains, protection, stateAt, isBlocked;
        private readonly MethodInfo move, restore, save, canDiscover, shadow, block, captureAuthority;
        private readonly ConstructorInfo snapshot;
        private readonly BackpackAccess bagAccess;
        /// <summary>
        /// Set by the quarantine step of SafeStackMove; it stays null until a transfer has been
        /// quarantined.
        /// </summary>
        private Func<string> recoveryRecord;

        /// <summary>
        /// Single throws when no method, or more than one, has this name and parameter count, so an
        /// ambiguous overload is rejected too.
        /// </summary>
        private static MethodInfo Method(Type type, string name, int arguments)
        {
            return type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(x => x.Name == name && x.GetParameters().Length == arguments);
        }
        /// <summary>
        /// Out and ref results come back through the args array, which is why callers build an
        /// object[] and read its slots after the call.
        /// </summary>
        private static object Call(MethodInfo method, object target, params object[] args)
        {
            return method.Invoke(target, args);
        }

        internal RunicAdapter(Assembly assembly)
        {
            bagAccess = new BackpackAccess(typeof(BackpackComponent).Assembly);
            // A static field on the backpack mod's GUI patch class; OwnedBag refuses to act while
            // it reports the backpack UI as open.
            backpackOpen = typeof(ABAPI).Assembly.GetType("AdventureBackpacks.Patches.InventoryGuiPatches", true)
                .GetField("BackpackIsOpen", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) ?? throw new MissingFieldException("Backpack UI state unavailable.");
            Type type(string name)
            {
                // throwOnError is true, so a missing type throws here instead of yielding null.
                return assembly.GetType(name, true);
            }
            Type actions = type("RunicStorage.Runtime.StorageActions");
            Type service = type("RunicStorage.Runtime.ValheimContainerService");
            Type rules = type("RunicStorage.Runtime.ChestRuleStore");
            QuickStackMethod = Method(actions, "NativeQuickStack", 0);
            singleStackInventory = actions.GetField("_singleStackInventory", BindingFlags.Instance | BindingFlags.NonPublic);
            // The field is read by IsWholeInventoryQuickStack, so its absence or a different type
            // aborts construction.
            if (singleStackInventory == null || singleStackInventory.FieldType != typeof(Inventory)) throw new MissingFieldException(actions.FullName, "_singleStackInventory");
            begin = Method(actions, "TryBeginMutation", 4);
            nearby = Method(actions, "Nearby", 4);
            acquire = Method(type("RunicStorage.Runtime.StorageContainerAuthority"), "TryGetSynchronizedServerInventory", 2);
            eligible = Method(rules, "Eligible", 1);
            learn = Method(rules, "Learn", 2);
            readRules = Method(rules, "Read", 2);
            score = Method(type("RunicStorage.Engine.ChestRules"), "RoutingScore", 2);
            facts = Method(type("RunicStorage.Runtime.ChestGroupRuntime"), "Facts", 1);
            resource = Method(type("RunicStorage.Runtime.ValheimContainerIdentity"), "ResourceId", 1);
            contains = Method(actions, "ContainsResource", 2);
            // TryCapture is generic; it is closed over the game's item type so it can take the
            // bag's item list.
            protection = Method(type("RunicStorage.Engine.StorageItemProtection"), "TryCapture", 4).MakeGenericMethod(typeof(ItemDrop.ItemData));
            stateAt = Method(type("RunicStorage.Engine.StorageProtectionSnapshot"), "StateAt", 1);
            move = Method(service, "MoveUpTo", 9);
            restore = Method(service, "RestoreInventory", 4);
            isBlocked = Method(assembly.GetType("RunicAutomation.MutationGate", true), "IsBlocked", 1);
            block = Method(assembly.GetType("RunicAutomation.MutationGate", true), "Block", 1);
            captureAuthority = Method(type("RunicStorage.Runtime.StorageContainerAuthority"), "CaptureAuthority", 1);
            save = Method(service, "SaveInventory", 1);
            canDiscover = Method(service, "CanDiscover", 4);
            Type snapshotType = type("RunicStorage.Runtime.StorageInventorySnapshot");
            snapshot = snapshotType
                .GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Inventory) }, null)
                ?? throw new MissingMethodException("Storage snapshot constructor unavailable.");
            shadow = Method(snapshotType, "CreateShadow", 0);
        }

        internal bool IsWholeInventoryQuickStack(object actions)
        {
            // A null single-stack inventory on the actions instance is read as a quick-stack of
            // the whole inventory.
            return singleStackInventory.GetValue(actions) == null;
        }

        private string Serialized(Inventory inventory) { return ((ZPackage)Call(save, null, inventory)).GetBase64(); }
        private bool Accessible(Container chest, Player player, bool writable = true) { return (bool)Call(canDiscover, null, chest, player.GetPlayerID(), writable, false); }
        /// <summary>
        /// The acquire call writes the inventory into values[1]; success needs both a true result
        /// and a non-null inventory.
        /// </summary>
        private bool TryAcquire(Container chest, out Inventory inventory) { var values = new object[] { chest, null }; bool ok = (bool)Call(acquire, null, values); inventory = values[1] as Inventory; return ok && inventory != null; }

        private bool OwnedBag(Player player, BackpackComponent bag, Inventory inventory)
        {
            // True only for the local, living, non-teleporting owner whose equipped, loaded bag
            // still has this exact inventory by both access routes, whose bag item is still
            // carried, and whose backpack UI is closed.
            return player && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() && !player.IsTeleporting()
                   && bag != null && inventory != null && bag.IsAlive && !bag.IsLoadingInventory && !bag.IsEmptyingBackpack
                   && player.GetEquippedBackpack() == bag && bag.GetInventory() == inventory && ABAPI.GetEquippedBackpackInventory(player) == inventory
                   && player.GetInventory().GetAllItems().Contains(bag.Item) && !(bool)backpackOpen.GetValue(null);
        }

        private void Persist(BackpackComponent bag, Inventory inventory)
        {
            // Saves the bag and checks that the serialized inventory matches both the bag's Value
            // and the item's custom data entry; any mismatch throws.
            if (!bag.IsAlive || bag.GetInventory() != inventory) throw new InvalidOperationException("Backpack endpoint changed before persistence.");
            string value = Serialized(inventory);
            bag.Save(inventory);
            if (!string.Equals(bag.Value, value, StringComparison.Ordinal) || !bag.Item.m_customData.TryGetValue(bag.CustomDataKey, out string item) || item != value)
                throw new InvalidOperationException("Backpack item custom data did not match its inventory.");
        }
        private void VerifyDestination(Destination target, string expected)
        {
            // Re-acquires the chest's synchronized inventory and requires the same instance and
            // the expected serialized contents, otherwise it throws.
            if (!TryAcquire(target.Chest, out Inventory current) || current != target.Inventory || Serialized(current) != expected)
                throw new InvalidOperationException("Destination persistence or ownership could not be verified.");
        }
        private int Move(Player player, object lease, BackpackComponent bag, Inventory source, Destination target, ItemDrop.ItemData item, int rank)
        {
            // Accessibility is checked read-only here; SafeStackMove later checks it as writable.
            if (!OwnedBag(player, bag, source) || !Accessible(target.Chest, player, writable: false) || !target.Inventory.CanAddItem(item, 1) || !TryAcquire(target.Chest, out Inventory current)) return 0;
            // The acquired inventory replaces the one stored in the shared Destination, so later
            // passes in Stack see it too.
            target.Inventory = current;
            if (current == source || current == player.GetInventory() || !current.CanAddItem(item, 1)) return 0;
            // Rules are learned and read again because they may have changed since Stack built the
            // destination list; a failed read skips the chest.
            if ((bool)Call(eligible, null, target.Chest)) { Call(learn, null, target.Chest, true); var values = new object[] { target.Chest, null }; if (!(bool)Call(readRules, null, values)) return 0; target.Rules = values[1]; }
            string id = (string)Call(resource, null, item);
            bool has = (bool)Call(contains, null, current, id);
            // The score is recomputed against the acquired inventory and must still equal the
            // current rank. Example: an unruled chest that already holds the resource scores 9 and
            // is tried only in the last pass, while one without it scores int.MaxValue, which
            // never matches.
            if ((target.Rules == null ? (has ? 9 : int.MaxValue) : (int)Call(score, target.Rules, Call(facts, null, item), has)) != rank) return 0;
            return SafeStackMove(player, lease, bag, source, target, item);
        }

        internal int Stack(object actions)
        {
            // Slots 1 and 2 receive the player and the lease; the lease is disposed when the using
            // block ends.
            var values = new object[] { "Backpack Quick Stack", null, null, true };
            if (!(bool)Call(begin, null, values)) return 0;
            Player player = (Player)values[1];
            using (var lease = (IDisposable)values[2])
            {
                BackpackComponent bag = player.GetEquippedBackpack();
                Inventory source = ABAPI.GetEquippedBackpackInventory(player);
                if (!OwnedBag(player, bag, source) || source == player.GetInventory()) return 0;
                // Items are visited row by row, then by column, and that order also indexes the
                // protection snapshot.
                List<ItemDrop.ItemData> items = source.GetAllItems().OrderBy(x => x.m_gridPos.y).ThenBy(x => x.m_gridPos.x).ToList();
                // An empty bag or one over Rules.MaximumStacks is left untouched.
                if (items.Count == 0 || items.Count > Rules.MaximumStacks) return 0;
                object[] captureValues = new object[] { items, null, null, true };
                // A failed capture throws with the reason returned in slot 2.
                if (!(bool)Call(protection, null, captureValues))
                    throw new InvalidOperationException("Backpack item protection unavailable: " + captureValues[2]);
                object startCaptures = captureValues[1];
                var chests = (IReadOnlyList<Container>)Call(nearby, actions, player, false, "quick-stack", false);
                // More than 256 nearby chests aborts the whole quick-stack.
                if (chests.Count > 256) throw new NotSupportedException("Destination bound exceeded.");
                var destinations = new List<Destination>();
                foreach (Container chest in chests)
                {
                    Inventory inventory = chest.GetInventory();
                    // The bag's and the player's own inventories are never destinations.
                    if (inventory == null || inventory == source || inventory == player.GetInventory()) continue;
                    object rules = null;
                    if ((bool)Call(eligible, null, chest))
                    {
                        var rulesValues = new object[] { chest, null };
                        // An eligible chest whose rules cannot be read is dropped, while a chest
                        // that is not eligible stays in with null rules.
                        if (!(bool)Call(readRules, null, rulesValues)) continue;
                        rules = rulesValues[1];
                    }
                    destinations.Add(new Destination { Chest = chest, Inventory = inventory, Rules = rules });
                }
                int amount = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    // The protection state for index i belongs to items[i] because the capture was
                    // taken over this same ordered list.
                    int protectionState = Convert.ToInt32(Call(stateAt, startCaptures, i));
                    // Equipped, quest and backpack items, and whatever Rules.KeepItem keeps for
                    // this protection state, stay in the bag.
                    if (item?.m_shared == null || Rules.KeepItem(item.m_equipped || player.IsItemEquiped(item), item.m_shared.m_questItem, ABAPI.IsBackpack(item), protectionState)) continue;
                    string id = (string)Call(resource, null, item);
                    // An item with an empty resource id is skipped because scoring and the
                    // contains check depend on it.
                    if (id.Length == 0) continue;
                    object itemFacts = Call(facts, null, item);
                    // Ranks go from 0 to 9, so lower scores are filled first; the loop stops once
                    // the stack is empty or the item has left the bag.
                    for (int rank = 0; rank <= 9 && item.m_stack > 0 && source.GetAllItems().Contains(item); rank++)
                        foreach (Destination target in destinations)
                        {
                            if (item.m_stack <= 0) break;
                            if (!source.GetAllItems().Contains(item)) break;
                            bool has = (bool)Call(contains, null, target.Inventory, id);
                            int actual = target.Rules == null ? (has ? 9 : int.MaxValue) : (int)Call(score, target.Rules, itemFacts, has);
                            // checked makes an overflowing total throw instead of wrapping.
                            if (actual == rank) amount = checked(amount + Move(player, lease, bag, source, target, item, rank));
                        }
                }
                return amount;
            }
        }

        private object Restore(Inventory inventory, object backup, Player player, object lease)
        {
            // An inventory already marked for recovery is never rolled back automatically; this
            // throws instead.
            if ((bool)Call(isBlocked, null, inventory)) throw new InvalidOperationException("Runic marked this inventory for recovery; automatic rollback is blocked.");
            return Call(restore, null, inventory, backup, player, lease);
        }

        /// <summary>
        /// Returns the last quarantine record, or null if no transfer has been quarantined.
        /// </summary>
        internal string RecoveryRecord() { return recoveryRecord == null ? null : recoveryRecord(); }
        private int SafeStackMove(Player player, object lease, BackpackComponent bag, Inventory source, Destination target, ItemDrop.ItemData item)
        {
            BackpackAccess.Endpoint bagEndpoint = bagAccess.Current(player);
            // The bag endpoint must still wrap this source inventory under this bag item,
            // otherwise nothing moves.
            if (bagEndpoint == null || bagEndpoint.Inventory != source || bagEndpoint.Parent != bag.Item) return 0;
            var carried = player.GetInventory();
            // Index order is fixed as bag, destination, carried; the checkpoint arrays and the
            // quarantine labels use the same order.
            var inventories = new[] { source, target.Inventory, carried };
            Func<Inventory, object> snap = i => snapshot.Invoke(new object[] { i });
            var before = inventories.Select(snap).ToArray();
            Inventory[] shadows = before.Select(s => (Inventory)Call(shadow, s)).ToArray();
            Func<string[]> serializeShadows = () => shadows.Select(Serialized).ToArray();
            string[] checkpoint0 = serializeShadows();
            // Captured once before any change; the validator re-invokes it to confirm the chest's
            // authority still holds.
            Func<bool> authority = (Func<bool>)Call(captureAuthority, null, target.Chest);
            Func<string[]> validateCurrentState = () => {
                // Throws when authority, ownership, the endpoint, the carried inventory or
                // writable access has changed, or when any of the three inventories is blocked;
                // otherwise it returns their live serializations.
                if (!authority() || !OwnedBag(player, bag, source) || !bagEndpoint.Valid() || player.GetInventory() != carried || !Accessible(target.Chest, player)
                    || inventories.Any(i => (bool)Call(isBlocked, null, i))) throw new InvalidOperationException("Backpack transfer endpoint changed or requires recovery.");
                return inventories.Select(Serialized).ToArray();
            };
            Vector2i position = item.m_gridPos;
            // The dry run looks the item up by grid position in the bag shadow instead of passing
            // the live item.
            ItemDrop.ItemData shadowItem = shadows[0].GetItemAt(position.x, position.y);
            // This dry run passes the shadows and a null player slot; the commit later uses the
            // live inventories and the player.
            var dryRun = new object[] { shadows[0], shadows[1], shadowItem, item.m_stack, null, null, lease, null, target.Chest };
            int amount = (int)Call(move, null, dryRun);
            // When nothing can move, the shadows must still match checkpoint0 before returning 0.
            if (amount == 0) { CheckedTransfer.Match(serializeShadows(), checkpoint0); return 0; }
            // The bag shadow's new contents are pushed into the carried shadow before checkpoint1
            // is taken, so the expected post-transfer state includes the bag item.
            bagEndpoint.UpdateShadowParent(shadows[2], shadows[0], Serialized(shadows[0]));
            string[] checkpoint1 = serializeShadows();
            Action quarantine = () => {
                // The record holds each inventory's checkpoint0 state next to its current live
                // state, labelled in index order.
                string record = string.Join("\n", inventories.Select((inv, n) => new[] {"bag","destination","player"}[n] + "\nbefore\n" + checkpoint0[n] + "\ncurrent\n" + Serialized(inv)));
                recoveryRecord = () => record;
                foreach (Inventory inv in inventories) Call(block, null, inv);
            };
            // Restores bag, then destination, then carried inventory. Each step revalidates the
            // live state, swaps one shadow back to its before snapshot, and restores the live
            // inventory only when that changes the expected state, which then becomes the new
            // expectation.
            Action<string[]> rollback = current => {
                CheckedTransfer.Match(validateCurrentState(), current);
                shadows = inventories.Select(i => (Inventory)Call(shadow, snap(i))).ToArray();
                foreach (int n in new[] { 0, 1, 2 })
                {
                    CheckedTransfer.Match(validateCurrentState(), current);
                    shadows[n] = (Inventory)Call(shadow, before[n]);
                    if (n == 0) bagEndpoint.UpdateShadowParent(shadows[2], shadows[0], Serialized(shadows[0]));
                    string[] now = serializeShadows();
                    if (!current.SequenceEqual(now, StringComparer.Ordinal))
                    {
                        Restore(inventories[n], before[n], player, lease);
                        // Restoring the bag is persisted at once so the bag item's stored data
                        // matches its inventory.
                        if (n == 0) bagEndpoint.Persist(Serialized(source));
                        CheckedTransfer.Match(validateCurrentState(), now);
                        current = now;
                    }
                }
                // A finished rollback must leave the chest exactly as it was at checkpoint0.
                VerifyDestination(target, checkpoint0[1]);
            };
            Action commit = () => {
                var apply = new object[] { source, target.Inventory, item, amount, null, player, lease, null, target.Chest };
                // The live move must move exactly the dry-run amount; any difference throws.
                if ((int)Call(move, null, apply) != amount) throw new InvalidOperationException("Backpack stack transfer was incomplete.");
                bagEndpoint.Persist(Serialized(source));
            };
            Action verify = () => VerifyDestination(target, checkpoint1[1]);
            // The one commit step and both checkpoints are passed to CheckedTransfer together with
            // the validator, the destination check against checkpoint1, rollback and quarantine.
            CheckedTransfer.Run(new[] { commit }, new[] { checkpoint0, checkpoint1 }, validateCurrentState, verify, rollback, quarantine);
            return amount;
        }

        /// <summary>
        /// Mutable on purpose: Move replaces Inventory and Rules on the instance held in Stack's
        /// destination list.
        /// </summary>
        private sealed class Destination { internal Container Chest; internal Inventory Inventory; internal object Rules; }
    }
}
