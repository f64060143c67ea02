/*
 * Adds one extra row to the bottom of the local player's inventory. Its first four columns hold
 * armor and clothing and the next four hold accessories, and items in those cells are the ones
 * kept equipped. Harmony patches keep that row through height changes and steer drops, pickups,
 * use and right-click into or out of it, equipping or unequipping on the way. Accessories bypass
 * the native trinket and utility fields and live in a per-character set, which the equip checks,
 * weight, modifier, status-effect and adrenaline patches all read. Up to four demisters each get
 * their own status effect. The equipped accessories are mirrored to other clients through the
 * player's ZDO, a death loadout is put back once its items return, and the grid is redrawn so the
 * row appears as two labeled rows of four.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterBeginnings
{
    /// <summary>
    /// All state is static and keyed by character, inventory or status effect, so each patch below
    /// works on the shared dictionaries rather than on per-instance fields.
    /// </summary>
    internal static class InventoryLayout
    {
        /// <summary>
        /// Fallback width for mapping a grid element index to a cell, used only when the
        /// inventory's GetWidth cannot be found or called by reflection.
        /// </summary>
        private const int SlotsPerRow = 8;
        /// <summary>
        /// The reserved row sits just past the native rows, so its index equals the native height.
        /// With a native height of 4 the inventory is forced to height 5 and row 4 is the dedicated
        /// row.
        /// </summary>
        private const int DedicatedStorageRowCount = 1;
        /// <summary>
        /// Row that held the special items in the older layout. ReconcileSpecialSlots uses it once
        /// per inventory to move such items down into the current dedicated row.
        /// </summary>
        private const int LegacyDedicatedStorageRow = 1;
        /// <summary>
        /// Every reflected member is looked up once by simple type name. A null result makes each
        /// step that needs it skip quietly, because every use goes through a null check or the ?.
        /// operator.
        /// </summary>
        private static readonly FieldInfo InventoryField = FindField("InventoryGrid", "m_inventory");
        private static readonly FieldInfo ElementsField = FindField("InventoryGrid", "m_elements");
        private static readonly FieldInfo GridRootField = FindField("InventoryGrid", "m_gridRoot");
        private static readonly FieldInfo ElementSpaceField = FindField("InventoryGrid", "m_elementSpace");
        private static readonly FieldInfo InventoryGuiPlayerField = FindField("InventoryGui", "m_player");
        private static readonly FieldInfo InventoryGuiPlayerHeightField = FindField("InventoryGui", "m_playerHeight");
        private static readonly FieldInfo InventoryGuiGridHeightField = FindField("InventoryGui", "m_invGridHeight");
        private static readonly FieldInfo InventoryHeightField = FindField("Inventory", "m_height");
        private static readonly FieldInfo InventoryElementAmountField = FindField("InventoryElement", "m_amount");
        private static readonly FieldInfo HumanoidUtilityItemField = FindField("Humanoid", "m_utilityItem");
        private static readonly FieldInfo HumanoidTrinketItemField = FindField("Humanoid", "m_trinketItem");
        private static readonly FieldInfo PlayerEquipmentModifierValuesField = FindField("Player", "m_equipmentModifierValues");
        private static readonly FieldInfo PlayerEquipmentModifierSourceFieldsField = FindField("Player", "s_equipmentModifierSourceFields");
        private static readonly FieldInfo PlayerAdrenalineField = FindField("Player", "m_adrenaline");
        private static readonly MethodInfo HumanoidSetupEquipmentMethod = FindMethod("Humanoid", "SetupEquipment");
        private static readonly MethodInfo HumanoidTriggerEquipEffectMethod = FindMethod("Humanoid", "TriggerEquipEffect");
        private static readonly MethodInfo PlayerUpdateModifiersMethod = FindMethod("Player", "UpdateModifiers");
        private static readonly MethodInfo PlayerOnInventoryChangedMethod = FindMethod("Player", "OnInventoryChanged");
        private static readonly MethodInfo HumanoidGetVisEquipmentMethod = FindMethod("Humanoid", "GetVisEquipment");
        private static readonly MethodInfo PlayerSetupVisEquipmentMethod = FindMethod("Player", "SetupVisEquipment");
        private static readonly MethodInfo VisEquipmentUpdateVisualsMethod = FindMethod("VisEquipment", "UpdateVisuals");
        private static readonly MethodInfo InventoryGuiUpdateInventoryMethod = FindMethod("InventoryGui", "UpdateInventory");
        private static readonly FieldInfo ItemDropPrefabField = typeof(ItemDrop.ItemData).GetField("m_dropPrefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo ItemDropItemDataField = FindField("ItemDrop", "m_itemData");
        /// <summary>
        /// Native row count per inventory, recorded the first time the inventory is seen or updated
        /// by SetHeight. GetDedicatedStorageRow returns this value as the row index, or -1 for an
        /// inventory with no entry.
        /// </summary>
        private static readonly Dictionary<Inventory, int> NativeInventoryHeights = new Dictionary<Inventory, int>();
        /// <summary>
        /// Accessories each character treats as equipped while the native trinket and utility
        /// fields stay empty. IsItemEquiped, weight, modifiers, status effects and the network
        /// snapshot all read from this set.
        /// </summary>
        private static readonly Dictionary<Humanoid, HashSet<ItemDrop.ItemData>> IndependentEquippedItems =
            new Dictionary<Humanoid, HashSet<ItemDrop.ItemData>>();
        /// <summary>
        /// Demisters in the order they were equipped, per character. SelectPrimaryDemister takes
        /// the earliest one still worn to carry the coverage range.
        /// </summary>
        private static readonly Dictionary<Humanoid, List<ItemDrop.ItemData>> DemisterEquipOrder =
            new Dictionary<Humanoid, List<ItemDrop.ItemData>>();
        /// <summary>
        /// Trinkets whose full-adrenaline effect has already fired for a character. Entries are
        /// pruned in the AddAdrenaline prefix once that effect is no longer active, which lets the
        /// next trinket in the row be chosen.
        /// </summary>
        private static readonly Dictionary<Humanoid, HashSet<ItemDrop.ItemData>> ActivatedAdrenalineTrinkets =
            new Dictionary<Humanoid, HashSet<ItemDrop.ItemData>>();
        /// <summary>
        /// Items the player switched off while they sit in a special slot. EnableSpecialSlotItems
        /// skips these, so the per-frame UI pass does not turn them back on, and a death capture
        /// leaves them out.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> ManuallyDisabledSpecialItems = new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// One cloned demister status effect per accessory column, filled by the ObjectDB
        /// UpdateRegisters postfix. Index 0 is column 4 of the dedicated row.
        /// </summary>
        private static readonly StatusEffect[] DemisterStatusEffects = new StatusEffect[AccessorySlotCount];
        private static readonly FieldInfo StatusEffectNameHashField = FindField("StatusEffect", "m_nameHash");
        private static readonly FieldInfo DemisterBallVelocityField = FindField("SE_Demister", "m_ballVel");
        private static readonly FieldInfo DemisterBallInstanceField = FindField("SE_Demister", "m_ballInstance");
        /// <summary>
        /// Coverage range for the primary demister, indexed by the number of worn demisters minus
        /// one. Counts above four use the last entry.
        /// </summary>
        private static readonly float[] DemisterCoverageRanges = { 15f, 25.5f, 32.85f, 37.995f };
        /// <summary>
        /// Range each registered demister effect should have. It is kept apart from the applied
        /// value because the effect's ball instance and force fields may not exist yet when
        /// coverage is refreshed.
        /// </summary>
        private static readonly Dictionary<SE_Demister, float> DemisterDesiredRanges = new Dictionary<SE_Demister, float>();
        /// <summary>
        /// Range last written to an effect's force fields. The movement postfix compares it with
        /// the desired value and reapplies the range only when the two differ.
        /// </summary>
        private static readonly Dictionary<SE_Demister, float> DemisterAppliedRanges = new Dictionary<SE_Demister, float>();
        /// <summary>
        /// Equipped special items saved when the tombstone is created. The list stays filled until
        /// every entry has been found, moved back and equipped, so restoring can be retried several
        /// times.
        /// </summary>
        private static readonly List<DeathLoadoutEntry> PendingDeathLoadout = new List<DeathLoadoutEntry>();

        /// <summary>
        /// Identity snapshot of one equipped item. IsDeathLoadoutItemMatch compares every field
        /// here, including custom data, so that only the same item, returned from the tombstone, is
        /// matched.
        /// </summary>
        private sealed class DeathLoadoutEntry
        {
            internal Vector2i Position;
            internal string SharedName;
            internal ItemDrop.ItemData.ItemType ItemType;
            internal int Quality;
            internal int Variant;
            internal int WorldLevel;
            internal float Durability;
            internal long CrafterId;
            internal string CrafterName;
            internal int Stack;
            internal Dictionary<string, string> CustomData;
        }
        /// <summary>
        /// Armor and clothing use columns 0 to 3 of the dedicated row.
        /// </summary>
        private const int ArmorSlotCount = 4;
        /// <summary>
        /// Accessories use columns 4 to 7 of the dedicated row. A slot number in the network
        /// snapshot or the demister arrays is the column minus this value.
        /// </summary>
        private const int AccessoryFirstColumn = 4;
        private const int AccessorySlotCount = 4;
        /// <summary>
        /// When a third trinket is activated it replaces the second enabled trinket found in the
        /// row, so at most two trinkets stay in the accessory slots through those paths.
        /// </summary>
        private const int MaxEnabledTrinketCount = 2;
        /// <summary>
        /// Index into the player's equipment modifier array that the modifiers postfix and the
        /// diagnostic read as maximum adrenaline. Both check the array length before using it.
        /// </summary>
        private const int MaxAdrenalineModifierIndex = 10;
        /// <summary>
        /// Non-trinket items that still count as accessories, matched by their shared name.
        /// IsDemisterItem adds a looser substring match on top of this.
        /// </summary>
        private static readonly HashSet<string> ExtraAccessoryNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "$item_wishbone",
            "$item_beltstrength",
            "$item_demister"
        };
        private static ManualLogSource _logger;
        private static bool _diagnosticLogged;
        private static TMP_Text _armorLabel;
        private static TMP_Text _accessoryLabel;
        private static bool _languageChangeRegistered;
        /// <summary>
        /// Inventory already passed through ReconcileSpecialSlots. This makes the per-frame
        /// UpdateGui call a no-op after the first pass, until OnSpawned clears it.
        /// </summary>
        private static Inventory _reconciledInventory;
        private static ObjectDB _demisterStatusEffectDatabase;
        private static Player _pendingDeathLoadoutPlayer;
        /// <summary>
        /// Re-entry guard. Restoring moves items, which fires Inventory.Changed, whose postfix
        /// calls RestorePendingDeathLoadout again.
        /// </summary>
        private static bool _restoringDeathLoadout;
        private static float _deathLoadoutRetryTimer;
        /// <summary>
        /// ZDO key under which each owner publishes its equipped accessories as a byte array.
        /// </summary>
        private const string NetworkSpecialEquipmentKey = "MyFirstMod_SpecialEquipment";
        private const byte NetworkSpecialEquipmentVersion = 1;
        /// <summary>
        /// Shared period in seconds for both the death-loadout retry and the network publish and
        /// apply pass.
        /// </summary>
        private const float NetworkSyncInterval = 0.25f;
        private static float _networkSyncTimer;
        /// <summary>
        /// Base64 copy of the last bytes written or applied per player. Equal strings mean the
        /// snapshot has not changed, so no ZDO write happens and no item copies are rebuilt.
        /// </summary>
        private static readonly Dictionary<Player, string> PublishedNetworkStates = new Dictionary<Player, string>();
        private static readonly Dictionary<Player, string> AppliedNetworkStates = new Dictionary<Player, string>();
        /// <summary>
        /// Item copies created for a remote player from its snapshot. They are tracked apart so
        /// they can be taken out of that player's independent set again before a new snapshot is
        /// applied.
        /// </summary>
        private static readonly Dictionary<Player, HashSet<ItemDrop.ItemData>> RemoteNetworkItems = new Dictionary<Player, HashSet<ItemDrop.ItemData>>();

        /// <summary>
        /// One accessory in a snapshot: its slot (0 to 3), the drop prefab name used to look the
        /// item up again, and its variant and quality.
        /// </summary>
        private sealed class NetworkAccessoryEntry
        {
            internal int Slot;
            internal string PrefabName;
            internal int Variant;
            internal int Quality;
        }

        /// <summary>
        /// Each call replaces the logger, but the language handler is added only once, so repeated
        /// calls do not subscribe UpdateEquipmentLabels several times.
        /// </summary>
        internal static void Initialize(ManualLogSource logger)
        {
            _logger = logger;
            if (_languageChangeRegistered)
            {
                return;
            }

            Localization.OnLanguageChange += UpdateEquipmentLabels;
            _languageChangeRegistered = true;
        }

        /// <summary>
        /// Both timers accumulate unscaled time, so pausing or slowing game time does not stop the
        /// retry or the sync.
        /// </summary>
        internal static void Update()
        {
            // While a death loadout is pending, a retry runs every 0.25 seconds. This is in
            // addition to the Inventory.Changed and tombstone hooks, because the items may return
            // without either event reaching a moment when restoring can finish.
            if (PendingDeathLoadout.Count > 0)
            {
                _deathLoadoutRetryTimer += Time.unscaledDeltaTime;
                if (_deathLoadoutRetryTimer >= NetworkSyncInterval)
                {
                    _deathLoadoutRetryTimer = 0f;
                    RestorePendingDeathLoadout();
                }
            }

            // The network pass runs at most once every 0.25 seconds. The timer resets to zero
            // instead of subtracting the interval, so a long frame does not cause a burst of
            // catch-up calls.
            _networkSyncTimer += Time.unscaledDeltaTime;
            if (_networkSyncTimer < NetworkSyncInterval)
            {
                return;
            }

            _networkSyncTimer = 0f;
            UpdateNetworkEquipmentState();
        }

        /// <summary>
        /// Runs on language change and rewrites labels that already exist. Labels are first created
        /// in EnsureLabels.
        /// </summary>
        private static void UpdateEquipmentLabels()
        {
            if (_armorLabel != null)
            {
                _armorLabel.text = GetEquipmentLabel("Armor & Clothing", "护甲服饰");
            }

            if (_accessoryLabel != null)
            {
                _accessoryLabel.text = GetEquipmentLabel("Accessories", "饰品护符");
            }
        }

        /// <summary>
        /// Picks the Chinese text only when the selected language name is "Chinese", ignoring case.
        /// Any other language, or no Localization instance, gives the English text.
        /// </summary>
        private static string GetEquipmentLabel(string englishText, string chineseText)
        {
            Localization localization = Localization.instance;
            string language = localization?.GetSelectedLanguage();
            return string.Equals(language, "Chinese", StringComparison.OrdinalIgnoreCase) ? chineseText : englishText;
        }

        /// <summary>
        /// Publishes the local player's snapshot, then applies every other player's snapshot that
        /// has changed. Players without a ZNetView, ZDO or published array are skipped.
        /// </summary>
        private static void UpdateNetworkEquipmentState()
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null)
            {
                PublishNetworkEquipmentState(localPlayer);
            }

            List<Player> players = Player.GetAllPlayers();
            if (players == null)
            {
                return;
            }

            foreach (Player player in players)
            {
                if (player == null || player == localPlayer)
                {
                    continue;
                }

                ZDO zdo = player.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null)
                {
                    continue;
                }

                byte[] state = zdo.GetByteArray(NetworkSpecialEquipmentKey);
                if (state == null)
                {
                    continue;
                }

                // The raw bytes are turned into a Base64 string so they can be compared with the
                // cached value by ordinal string equality.
                string stateKey = Convert.ToBase64String(state);
                if (AppliedNetworkStates.TryGetValue(player, out string appliedKey) &&
                    string.Equals(appliedKey, stateKey, StringComparison.Ordinal))
                {
                    continue;
                }

                // A snapshot that fails to parse is skipped without touching the cache, so it is
                // tried again on every pass until it parses.
                if (!TryReadNetworkEquipmentState(state, out List<NetworkAccessoryEntry> entries))
                {
                    continue;
                }

                // The cache is updated only after a successful apply. A failed apply, for example
                // when ObjectDB does not yet know a prefab, is retried on the next pass.
                if (ApplyRemoteNetworkEquipment(player, entries))
                {
                    AppliedNetworkStates[player] = stateKey;
                }
            }
        }

        /// <summary>
        /// Only the owning client writes to the ZDO. IsPlayerInventory also limits this to the
        /// local player's own inventory, so other players' objects never publish from here.
        /// </summary>
        private static void PublishNetworkEquipmentState(Player player)
        {
            if (!IsPlayerInventory(player?.GetInventory()))
            {
                return;
            }

            ZNetView netView = player.GetComponent<ZNetView>();
            ZDO zdo = netView?.GetZDO();
            if (zdo == null || !netView.IsOwner())
            {
                return;
            }

            // The snapshot is built on every pass, but the ZDO is written only when its bytes
            // differ from the last ones published for this player.
            byte[] state = BuildNetworkEquipmentState(player);
            string stateKey = Convert.ToBase64String(state);
            if (PublishedNetworkStates.TryGetValue(player, out string published) &&
                string.Equals(published, stateKey, StringComparison.Ordinal))
            {
                return;
            }

            zdo.Set(NetworkSpecialEquipmentKey, state);
            PublishedNetworkStates[player] = stateKey;
        }

        /// <summary>
        /// Layout: a version byte, a count byte, then per entry a slot byte, a prefab name string
        /// and two ints for variant and quality. Only independently equipped accessories that sit
        /// in an accessory slot and have a drop prefab are included.
        /// </summary>
        private static byte[] BuildNetworkEquipmentState(Player player)
        {
            List<NetworkAccessoryEntry> entries = new List<NetworkAccessoryEntry>();
            Inventory inventory = player?.GetInventory();
            HashSet<ItemDrop.ItemData> equippedItems = GetIndependentEquippedItems(player, false);
            if (inventory != null && equippedItems != null)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null || !IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y) ||
                        !IsAccessoryItem(item) || !equippedItems.Contains(item))
                    {
                        continue;
                    }

                    // The prefab's name is what CreateRemoteNetworkItem passes to
                    // ObjectDB.GetItemPrefab on the receiving side, so an item without a drop
                    // prefab cannot be rebuilt and is left out.
                    GameObject dropPrefab = ItemDropPrefabField?.GetValue(item) as GameObject;
                    if (dropPrefab == null)
                    {
                        continue;
                    }

                    // The slot is stored relative to the accessory block. An item at column 6 is
                    // written as slot 2.
                    entries.Add(new NetworkAccessoryEntry
                    {
                        Slot = item.m_gridPos.x - AccessoryFirstColumn,
                        PrefabName = dropPrefab.name,
                        Variant = item.m_variant,
                        Quality = item.m_quality
                    });
                }
            }

            // Sorting by slot makes the bytes for the same loadout identical each time, whatever
            // order the inventory lists items in, so the change check does not fire without a real
            // change.
            entries = entries.OrderBy(entry => entry.Slot).ToList();
            ZPackage package = new ZPackage();
            package.Write(NetworkSpecialEquipmentVersion);
            package.Write((byte)Math.Min(entries.Count, AccessorySlotCount));
            foreach (NetworkAccessoryEntry entry in entries.Take(AccessorySlotCount))
            {
                package.Write((byte)entry.Slot);
                package.Write(entry.PrefabName ?? string.Empty);
                package.Write(entry.Variant);
                package.Write(entry.Quality);
            }

            return package.GetArray();
        }

        /// <summary>
        /// Returns false on a wrong version, a count above four, a repeated slot, a slot outside 0
        /// to 3, an empty prefab name or any read exception. The out list may be partly filled on
        /// failure, but callers use it only on success.
        /// </summary>
        private static bool TryReadNetworkEquipmentState(byte[] state, out List<NetworkAccessoryEntry> entries)
        {
            entries = new List<NetworkAccessoryEntry>();
            if (state == null || state.Length == 0)
            {
                return false;
            }

            try
            {
                ZPackage package = new ZPackage(state);
                if (package.ReadByte() != NetworkSpecialEquipmentVersion)
                {
                    return false;
                }

                // ReadByte yields 0 to 255, so only the upper bound can actually reject a count
                // here.
                int count = package.ReadByte();
                if (count < 0 || count > AccessorySlotCount)
                {
                    return false;
                }

                HashSet<int> slots = new HashSet<int>();
                for (int index = 0; index < count; index++)
                {
                    int slot = package.ReadByte();
                    string prefabName = package.ReadString();
                    int variant = package.ReadInt();
                    int quality = package.ReadInt();
                    // slots.Add returns false for a slot already seen, so a snapshot naming the
                    // same slot twice is rejected as a whole.
                    if (slot < 0 || slot >= AccessorySlotCount || !slots.Add(slot) || string.IsNullOrEmpty(prefabName))
                    {
                        return false;
                    }

                    entries.Add(new NetworkAccessoryEntry
                    {
                        Slot = slot,
                        PrefabName = prefabName,
                        Variant = variant,
                        Quality = quality
                    });
                }

                return true;
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged, at warning level.
                _logger?.LogWarning($"独立饰品网络快照解析失败: {exception.GetType().Name}");
                return false;
            }
        }

        /// <summary>
        /// Drops the previous copies and refreshes equipment first, then adds one new copy per
        /// entry to the player's independent set and demister order. If any prefab cannot be
        /// resolved, every copy added so far is removed and false is returned, so the player never
        /// keeps half a loadout.
        /// </summary>
        private static bool ApplyRemoteNetworkEquipment(Player player, List<NetworkAccessoryEntry> entries)
        {
            RemoveRemoteNetworkEquipment(player, true);
            HashSet<ItemDrop.ItemData> independent = GetIndependentEquippedItems(player, true);
            HashSet<ItemDrop.ItemData> remoteItems = new HashSet<ItemDrop.ItemData>();
            RemoteNetworkItems[player] = remoteItems;

            foreach (NetworkAccessoryEntry entry in entries)
            {
                ItemDrop.ItemData item = CreateRemoteNetworkItem(entry);
                if (item == null)
                {
                    // No refresh here, because SetupEquipment already ran in the removal at the
                    // start of this method.
                    RemoveRemoteNetworkEquipment(player, false);
                    return false;
                }

                independent.Add(item);
                remoteItems.Add(item);
                RecordDemisterEquip(player, item);
            }

            // SetupEquipment is invoked through reflection so the remote character's equipment is
            // rebuilt with the new set of items.
            HumanoidSetupEquipmentMethod?.Invoke(player, null);
            return true;
        }

        /// <summary>
        /// Clones the prefab's item data and places the copy at the matching accessory cell in row
        /// 0 with the snapshot's variant and quality. The copy is not added to any inventory. It
        /// only exists in the remote player's independent set.
        /// </summary>
        private static ItemDrop.ItemData CreateRemoteNetworkItem(NetworkAccessoryEntry entry)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(entry.PrefabName);
            ItemDrop drop = prefab?.GetComponent<ItemDrop>();
            ItemDrop.ItemData template = ItemDropItemDataField?.GetValue(drop) as ItemDrop.ItemData;
            ItemDrop.ItemData item = template?.Clone();
            if (item?.m_shared == null)
            {
                return null;
            }

            // Column 4 plus the slot keeps the demister slot arithmetic (column minus 4) valid for
            // these copies in the status-effect postfix.
            item.m_gridPos = new Vector2i(AccessoryFirstColumn + entry.Slot, 0);
            item.m_variant = entry.Variant;
            item.m_quality = entry.Quality;
            // The equipped flag is set directly, so the copy counts as worn without going through
            // EquipItem.
            item.m_equipped = true;
            return item;
        }

        /// <summary>
        /// Does nothing if the player has no remote copies. Otherwise each copy leaves the
        /// independent set, the demister order and the activated-trinket set, and its equip status
        /// effect is removed.
        /// </summary>
        private static void RemoveRemoteNetworkEquipment(Player player, bool refreshEquipment)
        {
            if (!RemoteNetworkItems.TryGetValue(player, out HashSet<ItemDrop.ItemData> remote))
            {
                return;
            }

            // Fetched without creating a set, so a player with no independent entry is not given
            // an empty one.
            HashSet<ItemDrop.ItemData> independent = GetIndependentEquippedItems(player, false);
            foreach (ItemDrop.ItemData item in remote)
            {
                independent?.Remove(item);
                ForgetDemisterEquip(player, item);
                GetActivatedAdrenalineTrinkets(player, false)?.Remove(item);
                // As on the local path, the equip effect goes with the item, because the
                // status-effect patch only adds effects for items still in the set.
                if (item.m_shared?.m_equipStatusEffect != null)
                {
                    player.GetSEMan().RemoveStatusEffect(item.m_shared.m_equipStatusEffect, true);
                }
            }

            // An emptied independent set is removed as well, so the dictionary does not keep empty
            // entries for remote players.
            RemoteNetworkItems.Remove(player);
            if (independent != null && independent.Count == 0)
            {
                IndependentEquippedItems.Remove(player);
            }

            // ApplyRemoteNetworkEquipment passes false on its failure path. It has just refreshed
            // once and must not rebuild the demister coverage in the middle of an apply.
            if (!refreshEquipment)
            {
                return;
            }

            HumanoidSetupEquipmentMethod?.Invoke(player, null);
            // An empty slot map makes every registered demister effect on this player want range 0
            // and clears the player's demister order.
            RefreshDemisterCoverage(player, new Dictionary<int, ItemDrop.ItemData>());
        }

        /// <summary>
        /// Runs when the Player object is destroyed, dropping every per-player entry so the
        /// dictionaries do not keep destroyed players as keys.
        /// </summary>
        private static void ClearNetworkEquipmentState(Player player)
        {
            if (player == null)
            {
                return;
            }

            RemoteNetworkItems.Remove(player);
            PublishedNetworkStates.Remove(player);
            AppliedNetworkStates.Remove(player);
            IndependentEquippedItems.Remove(player);
            DemisterEquipOrder.Remove(player);
            ActivatedAdrenalineTrinkets.Remove(player);
        }

        /// <summary>
        /// Searches both instance and static members, so it also finds static fields such as the
        /// player's modifier source list.
        /// </summary>
        private static FieldInfo FindField(string typeName, string fieldName)
        {
            Type type = FindType(typeName);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            return type?.GetField(fieldName, flags);
        }

        /// <summary>
        /// Instance methods only. Every method looked up this way is invoked on an object.
        /// </summary>
        private static MethodInfo FindMethod(string typeName, string methodName)
        {
            Type type = FindType(typeName);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return type?.GetMethod(methodName, flags);
        }

        /// <summary>
        /// Looks the type up by its plain name in each loaded assembly and returns the first match,
        /// or null. This works only for types in the global namespace.
        /// </summary>
        private static Type FindType(string typeName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(typeName);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// True only for a grid whose inventory field refers to the local player's inventory. The
        /// UI patches use this to leave chest and other grids alone.
        /// </summary>
        private static bool IsPlayerGrid(Component grid)
        {
            if (grid == null || InventoryField == null || Player.m_localPlayer == null)
            {
                return false;
            }

            object inventory = InventoryField.GetValue(grid);
            return inventory != null && ReferenceEquals(inventory, Player.m_localPlayer.GetInventory());
        }

        /// <summary>
        /// Besides answering the question, this reasserts the extra row on every call. Most patches
        /// call it first, so the row is restored soon after anything resets the height.
        /// </summary>
        private static bool IsPlayerInventory(Inventory inventory)
        {
            bool enabled = IsCurrentPlayerInventory(inventory);
            if (enabled)
            {
                EnsureDedicatedStorageRow(inventory);
            }

            return enabled;
        }

        /// <summary>
        /// Check without side effects, for places such as the SetHeight patch that manage the
        /// height themselves.
        /// </summary>
        private static bool IsCurrentPlayerInventory(Inventory inventory)
        {
            return inventory != null && Player.m_localPlayer != null &&
                ReferenceEquals(inventory, Player.m_localPlayer.GetInventory());
        }

        /// <summary>
        /// Records the current height as native the first time an inventory is seen, then forces
        /// the height to native plus one. The first call must happen before anything else adds the
        /// row, or the extra row would be recorded as native.
        /// </summary>
        private static void EnsureDedicatedStorageRow(Inventory inventory)
        {
            if (inventory == null || InventoryHeightField == null)
            {
                return;
            }

            if (!NativeInventoryHeights.TryGetValue(inventory, out int nativeHeight))
            {
                nativeHeight = inventory.GetHeight();
                NativeInventoryHeights[inventory] = nativeHeight;
            }

            int expectedHeight = nativeHeight + DedicatedStorageRowCount;
            if (inventory.GetHeight() != expectedHeight)
            {
                InventoryHeightField.SetValue(inventory, expectedHeight);
            }
        }

        /// <summary>
        /// Runs after SetHeight has applied the new native height. It restores the extra row and
        /// moves armor and accessories from the old dedicated row to the new one so equipped items
        /// follow the row.
        /// </summary>
        private static void UpdateNativeInventoryHeight(Inventory inventory, int nativeHeight)
        {
            if (inventory == null || InventoryHeightField == null)
            {
                return;
            }

            // With no record yet, the current height minus one is taken as the old native height,
            // clamped at zero.
            int previousNativeHeight = NativeInventoryHeights.TryGetValue(inventory, out int oldHeight)
                ? oldHeight
                : Math.Max(0, inventory.GetHeight() - DedicatedStorageRowCount);
            int previousDedicatedRow = previousNativeHeight;
            int dedicatedRow = nativeHeight;
            // Vanilla SetHeight has just set the native height, so the extra row is added back
            // here.
            InventoryHeightField.SetValue(inventory, nativeHeight + DedicatedStorageRowCount);
            // Example: a native height changing from 4 to 5 moves the dedicated row from 4 to 5.
            // An item at (2,4) that is armor is moved to (2,5). Items of the wrong category stay
            // where they are.
            if (previousDedicatedRow != dedicatedRow)
            {
                for (int column = 0; column < inventory.GetWidth(); column++)
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(column, previousDedicatedRow);
                    if ((column < ArmorSlotCount && IsArmorClothing(item)) ||
                        (column >= AccessoryFirstColumn && IsAccessoryItem(item)))
                    {
                        item.m_gridPos = new Vector2i(column, dedicatedRow);
                    }
                }
            }

            // The map is updated last, because the comparison above needs the old value.
            NativeInventoryHeights[inventory] = nativeHeight;
        }

        /// <summary>
        /// Returns the row index, which is the recorded native height, or -1 for a null or
        /// unrecorded inventory. For the local player's inventory the row is made sure of first, so
        /// the record always exists.
        /// </summary>
        private static int GetDedicatedStorageRow(Inventory inventory)
        {
            if (inventory == null)
            {
                return -1;
            }

            if (IsCurrentPlayerInventory(inventory))
            {
                EnsureDedicatedStorageRow(inventory);
            }

            return NativeInventoryHeights.TryGetValue(inventory, out int nativeHeight)
                ? nativeHeight
                : -1;
        }

        /// <summary>
        /// Used by the pickup patch. True when some ordinary cell is empty, or an ordinary-slot
        /// stack of the same type still has room. Items already in special slots are ignored, so a
        /// free special cell never allows a pickup.
        /// </summary>
        private static bool HasOrdinaryInventorySpace(Inventory inventory, ItemDrop.ItemData item)
        {
            if (!IsPlayerInventory(inventory) || item?.m_shared == null)
            {
                return false;
            }

            if (TryFindOrdinaryEmptySlot(inventory, true, out _))
            {
                return true;
            }

            // Example: with every ordinary cell full, a stack of 40 with a max stack of 50 and the
            // same type as the item counts as space.
            foreach (ItemDrop.ItemData existing in inventory.GetAllItems())
            {
                if (existing == null || IsArmorSlot(existing.m_gridPos.x, existing.m_gridPos.y) ||
                    IsAccessorySlot(existing.m_gridPos.x, existing.m_gridPos.y) || existing.m_shared == null)
                {
                    continue;
                }

                if (existing.m_stack < existing.m_shared.m_maxStackSize && existing.IsSameType(item))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Helmet, chest, legs and shoulder are the only types allowed in columns 0 to 3.
        /// </summary>
        private static bool IsArmorClothing(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }

            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet ||
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ||
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs ||
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
        }

        /// <summary>
        /// Used to find an armor slot already holding the same piece type, so activating a new
        /// helmet replaces the worn helmet instead of taking an empty slot.
        /// </summary>
        private static bool IsSameArmorType(ItemDrop.ItemData left, ItemDrop.ItemData right)
        {
            return IsArmorClothing(left) && IsArmorClothing(right) &&
                left.m_shared.m_itemType == right.m_shared.m_itemType;
        }

        /// <summary>
        /// Coordinates are always judged against the local player's inventory row, so callers check
        /// separately that the inventory in hand is that one. Returns false when there is no local
        /// player.
        /// </summary>
        private static bool IsArmorSlot(int x, int y)
        {
            Inventory inventory = Player.m_localPlayer?.GetInventory();
            int row = inventory != null ? GetDedicatedStorageRow(inventory) : -1;
            return inventory != null && y == row && x >= 0 && x < ArmorSlotCount;
        }

        /// <summary>
        /// True for columns 4 to 7 of the local player's dedicated row.
        /// </summary>
        private static bool IsAccessorySlot(int x, int y)
        {
            Inventory inventory = Player.m_localPlayer?.GetInventory();
            int row = inventory != null ? GetDedicatedStorageRow(inventory) : -1;
            return inventory != null && y == row && x >= AccessoryFirstColumn && x < AccessoryFirstColumn + AccessorySlotCount;
        }

        /// <summary>
        /// Any trinket, any of the extra names, or anything IsDemisterItem accepts.
        /// </summary>
        private static bool IsAccessoryItem(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }

            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket ||
                ExtraAccessoryNames.Contains(item.m_shared.m_name) ||
                IsDemisterItem(item);
        }

        /// <summary>
        /// Matches "demister" anywhere in the shared name or in the drop prefab's name, ignoring
        /// case.
        /// </summary>
        private static bool IsDemisterItem(ItemDrop.ItemData item)
        {
            string name = item?.m_shared?.m_name;
            if (!string.IsNullOrEmpty(name) &&
                name.IndexOf("demister", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            string prefabName = (ItemDropPrefabField?.GetValue(item) as UnityEngine.Object)?.name;
            return !string.IsNullOrEmpty(prefabName) &&
                prefabName.IndexOf("demister", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsTrinketItem(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
        }

        /// <summary>
        /// All accessories are handled by the independent set, so this is the same test as
        /// IsAccessoryItem. It names the routing decision at each call site.
        /// </summary>
        private static bool IsIndependentAccessoryItem(ItemDrop.ItemData item)
        {
            return IsAccessoryItem(item);
        }

        /// <summary>
        /// With create false a character without an entry gets null, which read-only callers rely
        /// on so they do not add empty entries. With create true an empty set is stored and
        /// returned.
        /// </summary>
        private static HashSet<ItemDrop.ItemData> GetIndependentEquippedItems(Humanoid humanoid, bool create)
        {
            if (humanoid == null)
            {
                return null;
            }

            if (IndependentEquippedItems.TryGetValue(humanoid, out HashSet<ItemDrop.ItemData> items))
            {
                return items;
            }

            if (!create)
            {
                return null;
            }

            items = new HashSet<ItemDrop.ItemData>();
            IndependentEquippedItems[humanoid] = items;
            return items;
        }

        /// <summary>
        /// Same lookup rules as GetIndependentEquippedItems, for the demister order list.
        /// </summary>
        private static List<ItemDrop.ItemData> GetDemisterEquipOrder(Humanoid humanoid, bool create)
        {
            if (humanoid == null)
            {
                return null;
            }

            if (DemisterEquipOrder.TryGetValue(humanoid, out List<ItemDrop.ItemData> order))
            {
                return order;
            }

            if (!create)
            {
                return null;
            }

            order = new List<ItemDrop.ItemData>();
            DemisterEquipOrder[humanoid] = order;
            return order;
        }

        /// <summary>
        /// Appends a demister once, compared by reference. Non-demister items are ignored, so
        /// callers may pass any accessory.
        /// </summary>
        private static void RecordDemisterEquip(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (!IsDemisterItem(item))
            {
                return;
            }

            List<ItemDrop.ItemData> order = GetDemisterEquipOrder(humanoid, true);
            if (!order.Any(existing => ReferenceEquals(existing, item)))
            {
                order.Add(item);
            }
        }

        /// <summary>
        /// Removes every reference to this item from the order. A character without a list is left
        /// without one.
        /// </summary>
        private static void ForgetDemisterEquip(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (!IsDemisterItem(item))
            {
                return;
            }

            GetDemisterEquipOrder(humanoid, false)?.RemoveAll(existing => ReferenceEquals(existing, item));
        }

        /// <summary>
        /// Prunes the order to demisters currently in a slot, appends the rest by ascending slot,
        /// and returns the first one. Example: order [A] with A in slot 2, and B newly in slot 0,
        /// gives [A, B], so A stays primary even though B has the lower slot.
        /// </summary>
        private static ItemDrop.ItemData SelectPrimaryDemister(Humanoid humanoid,
            Dictionary<int, ItemDrop.ItemData> demisterItemsBySlot)
        {
            List<ItemDrop.ItemData> order = GetDemisterEquipOrder(humanoid, true);
            HashSet<ItemDrop.ItemData> activeItems = new HashSet<ItemDrop.ItemData>(
                demisterItemsBySlot.Values.Where(item => item != null));
            // Dropping removed items first keeps the list from growing, and lets the next
            // remaining demister become primary.
            order.RemoveAll(item => !activeItems.Contains(item));

            foreach (KeyValuePair<int, ItemDrop.ItemData> entry in demisterItemsBySlot.OrderBy(
                candidate => candidate.Key))
            {
                if (!order.Any(item => ReferenceEquals(item, entry.Value)))
                {
                    order.Add(entry.Value);
                }
            }

            // Every item left in the list is active after the pruning and the appends, so this
            // returns the first entry, or null when none is worn.
            return order.FirstOrDefault(item => activeItems.Contains(item));
        }

        /// <summary>
        /// Reads the slot back from the effect's name. Names end in a 1-based number, so a suffix
        /// of 3 gives slot 2. Names without the prefix, or numbers outside 1 to 4, return false.
        /// </summary>
        private static bool TryGetRegisteredDemisterSlot(StatusEffect effect, out int slot)
        {
            slot = -1;
            if (effect == null || string.IsNullOrEmpty(effect.name))
            {
                return false;
            }

            const string prefix = "MyFirstMod_SE_Demister_Slot";
            if (!effect.name.StartsWith(prefix, StringComparison.Ordinal) ||
                !int.TryParse(effect.name.Substring(prefix.Length), out int oneBasedSlot))
            {
                return false;
            }

            slot = oneBasedSlot - 1;
            return slot >= 0 && slot < DemisterStatusEffects.Length;
        }

        /// <summary>
        /// Writes the range to every particle force field under the effect's ball instance,
        /// including inactive children. The range is recorded as applied only if the instance and
        /// at least one force field existed. Otherwise the movement postfix tries again later.
        /// </summary>
        private static void ApplyDemisterForceFieldRange(SE_Demister effect, float range)
        {
            if (effect == null || DemisterBallInstanceField == null)
            {
                return;
            }

            GameObject instance = DemisterBallInstanceField.GetValue(effect) as GameObject;
            if (instance == null)
            {
                return;
            }

            ParticleSystemForceField[] forceFields = instance.GetComponentsInChildren<ParticleSystemForceField>(true);
            if (forceFields == null || forceFields.Length == 0)
            {
                return;
            }

            foreach (ParticleSystemForceField forceField in forceFields)
            {
                forceField.endRange = range;
            }

            // Keyed by the effect object, so each registered clone on each character has its own
            // entry.
            DemisterAppliedRanges[effect] = range;
        }

        /// <summary>
        /// Gives the primary demister the range for the current count and every other registered
        /// demister effect on this character range 0. Then it drops map entries for effects that no
        /// longer run on any player.
        /// </summary>
        private static void RefreshDemisterCoverage(Humanoid humanoid,
            Dictionary<int, ItemDrop.ItemData> demisterItemsBySlot)
        {
            if (humanoid == null || demisterItemsBySlot == null)
            {
                return;
            }

            ItemDrop.ItemData primaryDemister = SelectPrimaryDemister(humanoid, demisterItemsBySlot);
            int count = demisterItemsBySlot.Count;
            // Example: demisters in slots 0 and 2 give a count of 2, so the primary gets 25.5 and
            // the other gets 0. A count of zero gives 0 without indexing the array.
            float primaryRange = count > 0 ? DemisterCoverageRanges[Math.Min(count, DemisterCoverageRanges.Length) - 1] : 0f;
            HashSet<SE_Demister> activeEffects = new HashSet<SE_Demister>();
            foreach (StatusEffect effect in humanoid.GetSEMan().GetStatusEffects())
            {
                if (!(effect is SE_Demister demister) || !TryGetRegisteredDemisterSlot(effect, out int slot))
                {
                    continue;
                }

                activeEffects.Add(demister);
                // An effect whose slot holds the primary demister gets the range. Effects for
                // other slots, and effects whose slot is empty, want 0.
                float desiredRange = demisterItemsBySlot.TryGetValue(slot, out ItemDrop.ItemData activeItem) &&
                    ReferenceEquals(activeItem, primaryDemister)
                    ? primaryRange
                    : 0f;
                DemisterDesiredRanges[demister] = desiredRange;
                // The range is pushed now only when it changed. If the ball does not exist yet,
                // the desired value stays in the map for the movement postfix to apply.
                if (!DemisterAppliedRanges.TryGetValue(demister, out float appliedRange) ||
                    !Mathf.Approximately(appliedRange, desiredRange))
                {
                    ApplyDemisterForceFieldRange(demister, desiredRange);
                }
            }

            // Effects no longer running on any player are removed from both maps, so the maps do
            // not keep removed effects and keep other players' entries.
            HashSet<StatusEffect> runningEffects = new HashSet<StatusEffect>(Player.GetAllPlayers()
                .SelectMany(player => player.GetSEMan().GetStatusEffects()));
            // The keys are copied to a list because entries are removed during the loop.
            foreach (SE_Demister staleEffect in DemisterDesiredRanges.Keys.ToList())
            {
                if (!activeEffects.Contains(staleEffect) && !runningEffects.Contains(staleEffect))
                {
                    DemisterDesiredRanges.Remove(staleEffect);
                    DemisterAppliedRanges.Remove(staleEffect);
                }
            }
        }

        /// <summary>
        /// Same lookup rules as GetIndependentEquippedItems, for the set of trinkets whose
        /// full-adrenaline effect has fired.
        /// </summary>
        private static HashSet<ItemDrop.ItemData> GetActivatedAdrenalineTrinkets(Humanoid humanoid, bool create)
        {
            if (humanoid == null)
            {
                return null;
            }

            if (ActivatedAdrenalineTrinkets.TryGetValue(humanoid, out HashSet<ItemDrop.ItemData> items))
            {
                return items;
            }

            if (!create)
            {
                return null;
            }

            items = new HashSet<ItemDrop.ItemData>();
            ActivatedAdrenalineTrinkets[humanoid] = items;
            return items;
        }

        /// <summary>
        /// Builds a single line describing every trinket, demister, wishbone or belt in the
        /// inventory, the max-adrenaline modifier and the native trinket and utility fields. It
        /// only reads state, with create false for every lookup.
        /// </summary>
        internal static string GetAdrenalineEquipmentDiagnostic(Player player)
        {
            if (player == null)
            {
                return "player=missing";
            }

            HashSet<ItemDrop.ItemData> equippedItems = GetIndependentEquippedItems(player, false);
            float[] modifiers = PlayerEquipmentModifierValuesField?.GetValue(player) as float[];
            // The modifier is printed only when the array has an element at index 10. Otherwise
            // the text reports it as missing.
            string adrenalineModifier = modifiers != null && modifiers.Length > MaxAdrenalineModifierIndex
                ? $"maxAdrenalineModifier[index={MaxAdrenalineModifierIndex},value={modifiers[MaxAdrenalineModifierIndex]:F2}]"
                : "maxAdrenalineModifier=missing";
            ItemDrop.ItemData nativeTrinket = HumanoidTrinketItemField?.GetValue(player) as ItemDrop.ItemData;
            ItemDrop.ItemData nativeUtility = HumanoidUtilityItemField?.GetValue(player) as ItemDrop.ItemData;
            string accessories = string.Join(";", player.GetInventory().GetAllItems()
                .Where(item => item?.m_shared != null &&
                    (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket ||
                    IsDemisterItem(item) ||
                    item.m_shared.m_name.IndexOf("wishbone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    item.m_shared.m_name.IndexOf("beltstrength", StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(item =>
                {
                    StatusEffect equipEffect = item.m_shared.m_equipStatusEffect;
                    StatusEffect adrenalineEffect = item.m_shared.m_fullAdrenalineSE;
                    string effectName = equipEffect == null ? "null" : equipEffect.name;
                    string adrenalineName = adrenalineEffect == null ? "null" : adrenalineEffect.name;
                    bool statusActive = equipEffect != null && player.GetSEMan().HaveStatusEffect(equipEffect);
                    float maximum = item.m_shared.m_maxAdrenaline;
                    bool independent = equippedItems?.Contains(item) == true;
                    bool triggered = GetActivatedAdrenalineTrinkets(player, false)?.Contains(item) == true;
                    return $"{item.m_shared.m_name}@{item.m_gridPos.x},{item.m_gridPos.y}:" +
                        $"equipped={item.m_equipped},independent={independent},maxAdrenaline={maximum:F2}," +
                        $"equipSE={effectName},statusActive={statusActive},fullAdrenalineSE={adrenalineName}," +
                        $"triggered={triggered}";
                }));
            return $"accessories=[{accessories}], {adrenalineModifier}, " +
                $"nativeTrinket={nativeTrinket?.m_shared?.m_name ?? "null"}, " +
                $"nativeUtility={nativeUtility?.m_shared?.m_name ?? "null"}";
        }

        /// <summary>
        /// Reruns SetupEquipment, and for players UpdateModifiers, so stats and status effects
        /// follow the independent set after it changes. Both calls reach patched methods in this
        /// file.
        /// </summary>
        private static void RefreshEquipmentState(Humanoid humanoid)
        {
            if (humanoid == null)
            {
                return;
            }

            HumanoidSetupEquipmentMethod?.Invoke(humanoid, null);
            if (humanoid is Player player)
            {
                PlayerUpdateModifiersMethod?.Invoke(player, null);
            }
        }

        /// <summary>
        /// Reruns the player's visual equipment setup with its second argument false, then forces
        /// the VisEquipment component to update its visuals. Nothing happens if the component
        /// cannot be obtained.
        /// </summary>
        private static void RefreshPlayerVisualEquipment(Player player)
        {
            if (player == null)
            {
                return;
            }

            object visEquipment = HumanoidGetVisEquipmentMethod?.Invoke(player, null);
            if (visEquipment == null)
            {
                return;
            }

            PlayerSetupVisEquipmentMethod?.Invoke(player, new[] { visEquipment, false });
            VisEquipmentUpdateVisualsMethod?.Invoke(visEquipment, null);
        }

        /// <summary>
        /// Trinkets go through the native trinket field and other accessories through the utility
        /// field. Whatever the field held is handled first, then the item joins the independent set
        /// and the field is cleared, so the native slot stays empty.
        /// </summary>
        private static void EquipIndependentAccessory(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (!IsIndependentAccessoryItem(item))
            {
                return;
            }

            // The item is never written into this field. It is read only to find what the native
            // slot held and then cleared below.
            FieldInfo accessoryField = IsTrinketItem(item) ? HumanoidTrinketItemField : HumanoidUtilityItemField;

            ItemDrop.ItemData replacedAccessory = accessoryField?.GetValue(humanoid) as ItemDrop.ItemData;
            // A non-accessory in the native slot is unequipped the normal way, because it cannot
            // live in the independent set.
            if (replacedAccessory != null && !ReferenceEquals(replacedAccessory, item) &&
                !IsIndependentAccessoryItem(replacedAccessory))
            {
                humanoid.UnequipItem(replacedAccessory, false);
            }

            // An accessory already sitting in the native slot is moved into the independent set
            // instead of being dropped, so clearing the field below does not unequip it.
            if (replacedAccessory != null && IsIndependentAccessoryItem(replacedAccessory))
            {
                HashSet<ItemDrop.ItemData> replacedItems = GetIndependentEquippedItems(humanoid, true);
                bool replacedWasAlreadyEquipped = replacedItems.Contains(replacedAccessory);
                replacedItems.Add(replacedAccessory);
                if (!replacedWasAlreadyEquipped)
                {
                    RecordDemisterEquip(humanoid, replacedAccessory);
                }

                replacedAccessory.m_equipped = true;
            }

            HashSet<ItemDrop.ItemData> independentItems = GetIndependentEquippedItems(humanoid, true);
            bool itemWasAlreadyEquipped = independentItems.Contains(item);
            independentItems.Add(item);
            if (!itemWasAlreadyEquipped)
            {
                RecordDemisterEquip(humanoid, item);
            }

            item.m_equipped = true;
            // Clearing the field keeps the native trinket and utility logic from acting on
            // accessories, so their effects come only from the independent-set patches.
            accessoryField?.SetValue(humanoid, null);
            RefreshEquipmentState(humanoid);
            if (humanoid is Player player)
            {
                RefreshPlayerVisualEquipment(player);
            }
        }

        /// <summary>
        /// Removes the item from the independent set, the demister order and the activated-trinket
        /// set, clears its flag and its equip effect, and clears the native field if it still
        /// points at this item. Then equipment and visuals are rebuilt.
        /// </summary>
        private static void UnequipIndependentAccessory(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (!IsIndependentAccessoryItem(item))
            {
                return;
            }

            GetIndependentEquippedItems(humanoid, false)?.Remove(item);
            ForgetDemisterEquip(humanoid, item);
            GetActivatedAdrenalineTrinkets(humanoid, false)?.Remove(item);
            item.m_equipped = false;
            // The effect is removed directly because the status-effect postfix only adds effects
            // for items still in the set and never takes them away.
            if (item.m_shared?.m_equipStatusEffect != null)
            {
                humanoid.GetSEMan().RemoveStatusEffect(item.m_shared.m_equipStatusEffect, true);
            }

            FieldInfo accessoryField = IsTrinketItem(item) ? HumanoidTrinketItemField : HumanoidUtilityItemField;
            if (accessoryField != null && ReferenceEquals(accessoryField.GetValue(humanoid), item))
            {
                accessoryField.SetValue(humanoid, null);
            }

            RefreshEquipmentState(humanoid);
            if (humanoid is Player player)
            {
                RefreshPlayerVisualEquipment(player);
            }
        }

        /// <summary>
        /// Unequips an item only while it sits in a special cell of the local player's inventory.
        /// Items elsewhere are left alone. A manual-disable mark is dropped so the item starts
        /// fresh if it is put back.
        /// </summary>
        private static void UnequipItemFromSpecialSlot(Inventory inventory, ItemDrop.ItemData item)
        {
            if (!IsPlayerInventory(inventory) || item == null ||
                (!IsArmorSlot(item.m_gridPos.x, item.m_gridPos.y) &&
                 !IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y)))
            {
                return;
            }

            ManuallyDisabledSpecialItems.Remove(item);
            if (IsIndependentAccessoryItem(item))
            {
                UnequipIndependentAccessory(Player.m_localPlayer, item);
            }
            else if (Player.m_localPlayer.IsItemEquiped(item))
            {
                Player.m_localPlayer.UnequipItem(item, false);
                RefreshEquipmentState(Player.m_localPlayer);
                RefreshPlayerVisualEquipment(Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Unequips an item wherever it currently is. An item the character does not report as
        /// equipped still has its flag cleared, which covers items whose flag is set without being
        /// worn.
        /// </summary>
        private static void UnequipSpecialItem(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (humanoid == null || item == null)
            {
                return;
            }

            ManuallyDisabledSpecialItems.Remove(item);

            if (IsIndependentAccessoryItem(item))
            {
                UnequipIndependentAccessory(humanoid, item);
                return;
            }

            if (humanoid.IsItemEquiped(item))
            {
                humanoid.UnequipItem(item, false);
                RefreshEquipmentState(humanoid);
            }
            else
            {
                // Clears a stale flag without calling UnequipItem.
                item.m_equipped = false;
            }

            if (humanoid is Player player)
            {
                RefreshPlayerVisualEquipment(player);
            }
        }

        /// <summary>
        /// The custom data is copied into a new dictionary, so later changes to the item do not
        /// change the snapshot. A null dictionary becomes an empty one.
        /// </summary>
        private static DeathLoadoutEntry CreateDeathLoadoutEntry(ItemDrop.ItemData item)
        {
            return new DeathLoadoutEntry
            {
                Position = item.m_gridPos,
                SharedName = item.m_shared.m_name,
                ItemType = item.m_shared.m_itemType,
                Quality = item.m_quality,
                Variant = item.m_variant,
                WorldLevel = item.m_worldLevel,
                Durability = item.m_durability,
                CrafterId = item.m_crafterID,
                CrafterName = item.m_crafterName,
                Stack = item.m_stack,
                CustomData = item.m_customData == null
                    ? new Dictionary<string, string>(StringComparer.Ordinal)
                    : new Dictionary<string, string>(item.m_customData, StringComparer.Ordinal)
            };
        }

        /// <summary>
        /// Requires equal name, type, quality, variant, world level, crafter, stack and custom
        /// data, with durability equal within float tolerance. Any difference means a different
        /// item.
        /// </summary>
        private static bool IsDeathLoadoutItemMatch(DeathLoadoutEntry entry, ItemDrop.ItemData item)
        {
            if (entry == null || item?.m_shared == null ||
                !string.Equals(entry.SharedName, item.m_shared.m_name, StringComparison.Ordinal) ||
                entry.ItemType != item.m_shared.m_itemType || entry.Quality != item.m_quality ||
                entry.Variant != item.m_variant || entry.WorldLevel != item.m_worldLevel ||
                !Mathf.Approximately(entry.Durability, item.m_durability) ||
                entry.CrafterId != item.m_crafterID ||
                !string.Equals(entry.CrafterName, item.m_crafterName, StringComparison.Ordinal) ||
                entry.Stack != item.m_stack)
            {
                return false;
            }

            Dictionary<string, string> itemData = item.m_customData;
            // A null dictionary on the item counts as size 0, matching the empty copy made for a
            // null dictionary at capture.
            if (entry.CustomData.Count != (itemData?.Count ?? 0))
            {
                return false;
            }

            foreach (KeyValuePair<string, string> saved in entry.CustomData)
            {
                if (itemData == null || !itemData.TryGetValue(saved.Key, out string current) ||
                    !string.Equals(saved.Value, current, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks the saved cell first, then scans all items. Items already claimed by an earlier
        /// entry in the same pass are skipped, so two identical saved items are matched to two
        /// distinct items.
        /// </summary>
        private static ItemDrop.ItemData FindDeathLoadoutItem(Inventory inventory, DeathLoadoutEntry entry,
            HashSet<ItemDrop.ItemData> matchedItems)
        {
            if (inventory == null || entry == null)
            {
                return null;
            }

            ItemDrop.ItemData saved = inventory.GetItemAt(entry.Position.x, entry.Position.y);
            if (IsDeathLoadoutItemMatch(entry, saved) && !matchedItems.Contains(saved))
            {
                return saved;
            }

            foreach (ItemDrop.ItemData candidate in inventory.GetAllItems())
            {
                if (!matchedItems.Contains(candidate) && IsDeathLoadoutItemMatch(entry, candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Starts by discarding any earlier pending loadout, so only the latest death is restored.
        /// Only items equipped in a matching special slot and not manually disabled are kept.
        /// Accessories must also be in the independent set.
        /// </summary>
        private static void CaptureDeathLoadout(Player player)
        {
            PendingDeathLoadout.Clear();
            _pendingDeathLoadoutPlayer = null;
            _deathLoadoutRetryTimer = 0f;
            if (player == null || !IsPlayerInventory(player.GetInventory()))
            {
                return;
            }

            List<DeathLoadoutEntry> capturedItems = new List<DeathLoadoutEntry>();
            HashSet<ItemDrop.ItemData> independentItems = GetIndependentEquippedItems(player, false);
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                // Items the player switched off are not restored as worn.
                if (item == null || ManuallyDisabledSpecialItems.Contains(item))
                {
                    continue;
                }

                bool armorSlot = IsArmorSlot(item.m_gridPos.x, item.m_gridPos.y) && IsArmorClothing(item);
                bool accessorySlot = IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y) && IsAccessoryItem(item);
                // An armor piece or accessory outside its block, or not currently worn, is left
                // out.
                if (!(armorSlot || accessorySlot) || !player.IsItemEquiped(item))
                {
                    continue;
                }

                // An accessory counts only through the independent set, since its native fields
                // are kept empty.
                if (accessorySlot && independentItems?.Contains(item) != true)
                {
                    continue;
                }

                capturedItems.Add(CreateDeathLoadoutEntry(item));
            }

            if (capturedItems.Count > 0)
            {
                PendingDeathLoadout.AddRange(capturedItems);
                _pendingDeathLoadoutPlayer = player;
            }
        }

        /// <summary>
        /// Runs after the native unequip-all, which does not know about the independent set. The
        /// set is copied to a list because UnequipIndependentAccessory removes items from it while
        /// the loop runs.
        /// </summary>
        private static void UnequipIndependentItemsForDeath(Player player)
        {
            if (player == null || !IsPlayerInventory(player.GetInventory()))
            {
                return;
            }

            HashSet<ItemDrop.ItemData> equippedItems = GetIndependentEquippedItems(player, false);
            if (equippedItems == null || equippedItems.Count == 0)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in equippedItems.ToList())
            {
                UnequipIndependentAccessory(player, item);
            }
        }

        /// <summary>
        /// Runs from the frame timer, from Inventory.Changed and after a tombstone take-all. It
        /// does nothing while the player is dead, while already restoring, or when nothing is
        /// pending.
        /// </summary>
        private static void RestorePendingDeathLoadout()
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player?.GetInventory();
            if (_restoringDeathLoadout || player == null || player.IsDead() || !IsPlayerInventory(inventory) ||
                PendingDeathLoadout.Count == 0)
            {
                return;
            }

            // The pending loadout follows whatever local player exists now, which after a respawn
            // is a new Player object.
            _pendingDeathLoadoutPlayer = player;
            _restoringDeathLoadout = true;
            try
            {
                bool complete = true;
                HashSet<ItemDrop.ItemData> matchedItems = new HashSet<ItemDrop.ItemData>();
                foreach (DeathLoadoutEntry entry in PendingDeathLoadout)
                {
                    // Any entry whose item has not come back yet marks the pass incomplete, and
                    // the rest of the entries are still processed.
                    ItemDrop.ItemData item = FindDeathLoadoutItem(inventory, entry, matchedItems);
                    if (item == null)
                    {
                        complete = false;
                        continue;
                    }

                    matchedItems.Add(item);
                    // An item found elsewhere is moved back to its saved cell, and whatever
                    // occupies that cell is stored in an ordinary slot or dropped first.
                    if (!ReferenceEquals(inventory.GetItemAt(entry.Position.x, entry.Position.y), item))
                    {
                        if (!MoveItemToSpecialSlot(inventory, item, entry.Position))
                        {
                            complete = false;
                            continue;
                        }
                    }

                    // Equipping is checked afterwards against the cell and the equipped state,
                    // since the equip patches can refuse without throwing.
                    EquipSpecialItem(inventory, item);
                    if (!ReferenceEquals(inventory.GetItemAt(entry.Position.x, entry.Position.y), item) ||
                        !player.IsItemEquiped(item))
                    {
                        complete = false;
                    }
                }

                // Equipment, visuals, the inventory-changed handler and the open inventory UI are
                // refreshed once per pass, and only if at least one item was matched.
                if (matchedItems.Count > 0)
                {
                    RefreshEquipmentState(player);
                    RefreshPlayerVisualEquipment(player);
                    PlayerOnInventoryChangedMethod?.Invoke(player, null);
                    if (InventoryGui.instance != null)
                    {
                        InventoryGuiUpdateInventoryMethod?.Invoke(InventoryGui.instance, new object[] { player });
                    }
                }

                // The pending list is cleared only when every entry is back in place and worn.
                // Otherwise it stays for the next retry.
                if (complete)
                {
                    PendingDeathLoadout.Clear();
                    _pendingDeathLoadoutPlayer = null;
                }
            }
            finally
            {
                _restoringDeathLoadout = false;
            }
        }

        /// <summary>
        /// Counts trinkets currently in columns 4 to 7 of the dedicated row, whether or not they
        /// are switched on, stopping at the inventory width.
        /// </summary>
        private static int CountEnabledTrinkets(Inventory inventory)
        {
            if (inventory == null)
            {
                return 0;
            }

            int row = GetDedicatedStorageRow(inventory);
            int enabledTrinkets = 0;
            for (int column = AccessoryFirstColumn; column < AccessoryFirstColumn + AccessorySlotCount &&
                column < inventory.GetWidth(); column++)
            {
                ItemDrop.ItemData slotItem = inventory.GetItemAt(column, row);
                if (IsTrinketItem(slotItem))
                {
                    enabledTrinkets++;
                }
            }

            return enabledTrinkets;
        }

        /// <summary>
        /// Returns the cell of the second trinket in the accessory block, scanning left to right.
        /// Example: trinkets at columns 4 and 6 give (6, row). With fewer than two trinkets it
        /// returns false and (-1,-1).
        /// </summary>
        private static bool TryFindSecondTrinketSlot(Inventory inventory, out Vector2i position)
        {
            int row = GetDedicatedStorageRow(inventory);
            int enabledTrinkets = 0;
            for (int column = AccessoryFirstColumn; column < AccessoryFirstColumn + AccessorySlotCount &&
                column < inventory.GetWidth(); column++)
            {
                if (!IsTrinketItem(inventory.GetItemAt(column, row)))
                {
                    continue;
                }

                enabledTrinkets++;
                if (enabledTrinkets == MaxEnabledTrinketCount)
                {
                    position = new Vector2i(column, row);
                    return true;
                }
            }

            position = new Vector2i(-1, -1);
            return false;
        }

        /// <summary>
        /// Returns the first empty cell in the given columns of the dedicated row. It fails when
        /// the row is unknown or lies outside the current height.
        /// </summary>
        private static bool TryFindSpecialEmptySlot(Inventory inventory, int firstColumn, int slotCount,
            out Vector2i position)
        {
            int row = GetDedicatedStorageRow(inventory);
            if (row < 0 || inventory.GetHeight() <= row)
            {
                position = new Vector2i(-1, -1);
                return false;
            }

            for (int column = firstColumn; column < firstColumn + slotCount && column < inventory.GetWidth(); column++)
            {
                if (inventory.GetItemAt(column, row) == null)
                {
                    position = new Vector2i(column, row);
                    return true;
                }
            }

            position = new Vector2i(-1, -1);
            return false;
        }

        /// <summary>
        /// A slot holding the same armor type is preferred, so that piece is replaced. Otherwise
        /// the first empty armor cell is used. False means all four cells hold other types.
        /// </summary>
        private static bool TryFindArmorActivationSlot(Inventory inventory, ItemDrop.ItemData item, out Vector2i position)
        {
            int specialRow = GetDedicatedStorageRow(inventory);
            for (int column = 0; column < ArmorSlotCount && column < inventory.GetWidth(); column++)
            {
                if (IsSameArmorType(inventory.GetItemAt(column, specialRow), item))
                {
                    position = new Vector2i(column, specialRow);
                    return true;
                }
            }

            if (TryFindSpecialEmptySlot(inventory, 0, ArmorSlotCount, out position))
            {
                return true;
            }

            position = new Vector2i(-1, -1);
            return false;
        }

        /// <summary>
        /// A trinket with two already in the block replaces the second one. Otherwise the first
        /// empty accessory cell is used. When none is empty, column 7 is returned for replacement,
        /// as long as the inventory is at least 8 wide.
        /// </summary>
        private static bool TryFindAccessoryActivationSlot(Inventory inventory, ItemDrop.ItemData item, out Vector2i position)
        {
            if (IsTrinketItem(item) && CountEnabledTrinkets(inventory) >= MaxEnabledTrinketCount &&
                TryFindSecondTrinketSlot(inventory, out position))
            {
                return true;
            }

            if (TryFindSpecialEmptySlot(inventory, AccessoryFirstColumn, AccessorySlotCount, out position))
            {
                return true;
            }

            // Fallback target: the last accessory column (4 + 4 - 1 = 7) of the dedicated row.
            position = new Vector2i(AccessoryFirstColumn + AccessorySlotCount - 1, GetDedicatedStorageRow(inventory));
            return position.x < inventory.GetWidth();
        }

        /// <summary>
        /// Clears a cell for another item. The occupant is unequipped, moved to the first ordinary
        /// empty cell, or dropped from the local player if none is free. A null occupant counts as
        /// success.
        /// </summary>
        private static bool StoreOrDropReplacedItem(Inventory inventory, ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return true;
            }

            // Unequipping first keeps the item from staying worn after it leaves the special cell.
            UnequipItemFromSpecialSlot(inventory, item);
            if (TryFindOrdinaryEmptySlot(inventory, true, out Vector2i ordinaryPosition) &&
                inventory.MoveItemToThis(inventory, item, item.m_stack, ordinaryPosition.x, ordinaryPosition.y))
            {
                return true;
            }

            return Player.m_localPlayer != null &&
                Player.m_localPlayer.DropItem(inventory, item, item.m_stack);
        }

        /// <summary>
        /// Fails without moving the item if the occupant can neither be stored nor dropped.
        /// </summary>
        private static bool MoveItemToSpecialSlot(Inventory inventory, ItemDrop.ItemData item, Vector2i target)
        {
            ItemDrop.ItemData replaced = inventory.GetItemAt(target.x, target.y);
            if (!StoreOrDropReplacedItem(inventory, replaced))
            {
                return false;
            }

            return inventory.MoveItemToThis(inventory, item, item.m_stack, target.x, target.y);
        }

        /// <summary>
        /// Equips an armor piece or accessory sitting in the local player's inventory, and clears
        /// its manual-disable mark. Accessories go through the patched EquipItem, which accepts
        /// them only in an accessory cell.
        /// </summary>
        private static void EquipSpecialItem(Inventory inventory, ItemDrop.ItemData item)
        {
            if (!IsPlayerInventory(inventory) || item == null ||
                (!IsArmorClothing(item) && !IsAccessoryItem(item)))
            {
                return;
            }

            ManuallyDisabledSpecialItems.Remove(item);
            if (IsIndependentAccessoryItem(item))
            {
                // An accessory already in the set is left as is, so the per-frame enable pass
                // causes no repeated refresh.
                if (GetIndependentEquippedItems(Player.m_localPlayer, false)?.Contains(item) != true)
                {
                    Player.m_localPlayer.EquipItem(item, false);
                    // Visuals are refreshed only when the patched EquipItem actually added the
                    // item, which it refuses outside the accessory block.
                    if (GetIndependentEquippedItems(Player.m_localPlayer, false)?.Contains(item) == true)
                    {
                        RefreshPlayerVisualEquipment(Player.m_localPlayer);
                    }
                }

                return;
            }

            // Armor already worn needs no change, so the native equip and the refreshes are
            // skipped.
            if (Player.m_localPlayer.IsItemEquiped(item))
            {
                return;
            }

            Player.m_localPlayer.EquipItem(item, false);
            RefreshEquipmentState(Player.m_localPlayer);
            RefreshPlayerVisualEquipment(Player.m_localPlayer);
        }

        /// <summary>
        /// Scans rows top-down or bottom-up and columns left to right, skipping the eight special
        /// cells. Returns (-1,-1) when every ordinary cell is full.
        /// </summary>
        private static bool TryFindOrdinaryEmptySlot(Inventory inventory, bool topFirst, out Vector2i position)
        {
            int width = inventory.GetWidth();
            int height = inventory.GetHeight();
            int start = topFirst ? 0 : height - 1;
            int end = topFirst ? height : -1;
            int step = topFirst ? 1 : -1;

            for (int y = start; y != end; y += step)
            {
                for (int x = 0; x < width; x++)
                {
                    // The dedicated row's cells from column 8 on are neither armor nor accessory
                    // cells, so they count as ordinary here.
                    if (!IsArmorSlot(x, y) && !IsAccessorySlot(x, y) && inventory.GetItemAt(x, y) == null)
                    {
                        position = new Vector2i(x, y);
                        return true;
                    }
                }
            }

            position = new Vector2i(-1, -1);
            return false;
        }

        /// <summary>
        /// This runs once per inventory instance until OnSpawned resets it. It moves items stored
        /// in row 1 by the older layout into the current dedicated row, then fixes items whose
        /// category does not match their slot. An inventory whose dedicated row already holds an
        /// item of its slot's category uses the current layout, and its row 1 stays ordinary.
        /// </summary>
        private static void ReconcileSpecialSlots(Inventory inventory)
        {
            // Only the first call for each inventory does any work. UpdateGui calls this every
            // frame, and OnSpawned clears the marker to force a new pass.
            if (!IsPlayerInventory(inventory) || ReferenceEquals(_reconciledInventory, inventory))
            {
                return;
            }

            _reconciledInventory = inventory;
            int dedicatedRow = GetDedicatedStorageRow(inventory);
            // An item of the right category already in a special cell of the current row shows the
            // current layout is in use, so the legacy move is skipped.
            bool currentLayout = inventory.GetAllItems().Any(item => item != null &&
                ((IsArmorSlot(item.m_gridPos.x, item.m_gridPos.y) && IsArmorClothing(item)) ||
                (IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y) && IsAccessoryItem(item))));
            // The legacy move runs only when the dedicated row is below row 1. An inventory whose
            // native height is 1 or less has its dedicated row at or above row 1, so there is
            // nothing to move.
            if (dedicatedRow > LegacyDedicatedStorageRow && !currentLayout)
            {
                for (int column = 0; column < inventory.GetWidth(); column++)
                {
                    ItemDrop.ItemData legacyItem = inventory.GetItemAt(column, LegacyDedicatedStorageRow);
                    if ((column < ArmorSlotCount && IsArmorClothing(legacyItem)) ||
                        (column >= AccessoryFirstColumn && IsAccessoryItem(legacyItem)))
                    {
                        // The legacy item and the item in the dedicated cell swap places by
                        // changing positions directly, so neither is lost. Only legacy items of
                        // the correct category for their column are moved.
                        ItemDrop.ItemData visibleItem = inventory.GetItemAt(column, dedicatedRow);
                        legacyItem.m_gridPos = new Vector2i(column, dedicatedRow);
                        if (visibleItem != null)
                        {
                            visibleItem.m_gridPos = new Vector2i(column, LegacyDedicatedStorageRow);
                        }
                    }
                }
            }

            // A copy is iterated because moving, dropping and equipping can change the inventory's
            // item list.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                bool armorSlot = item != null && IsArmorSlot(item.m_gridPos.x, item.m_gridPos.y);
                bool accessorySlot = item != null && IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y);
                if (item == null || !(armorSlot || accessorySlot))
                {
                    continue;
                }

                if ((armorSlot && IsArmorClothing(item)) || (accessorySlot && IsAccessoryItem(item)))
                {
                    continue;
                }

                // An accessory in an armor cell moves to an empty accessory cell and an armor
                // piece in an accessory cell moves to an empty armor cell. Anything else in the
                // wrong cell goes to the lowest ordinary empty cell.
                Vector2i specialTarget = new Vector2i(-1, -1);
                bool foundSpecialSlot = false;
                if (armorSlot && IsAccessoryItem(item))
                {
                    foundSpecialSlot = TryFindSpecialEmptySlot(inventory, AccessoryFirstColumn, AccessorySlotCount,
                        out specialTarget);
                }
                else if (accessorySlot && IsArmorClothing(item))
                {
                    foundSpecialSlot = TryFindSpecialEmptySlot(inventory, 0, ArmorSlotCount, out specialTarget);
                }

                if (foundSpecialSlot)
                {
                    if (inventory.MoveItemToThis(inventory, item, item.m_stack, specialTarget.x, specialTarget.y))
                    {
                        EquipSpecialItem(inventory, item);
                    }
                }
                else if (TryFindOrdinaryEmptySlot(inventory, false, out Vector2i target))
                {
                    // The item is unequipped before it leaves the special cell, because an item in
                    // an ordinary cell must not stay worn.
                    UnequipItemFromSpecialSlot(inventory, item);
                    inventory.MoveItemToThis(inventory, item, item.m_stack, target.x, target.y);
                }
                else
                {
                    // With no ordinary space, the misplaced item is dropped. A warning is logged
                    // only when the drop fails too.
                    UnequipItemFromSpecialSlot(inventory, item);
                    if (Player.m_localPlayer == null ||
                        !Player.m_localPlayer.DropItem(inventory, item, item.m_stack))
                    {
                        _logger?.LogWarning($"无法迁移物品 {item.m_shared?.m_name ?? "未知物品"}，普通槽位已满且掉落失败。");
                    }
                }
            }
        }

        /// <summary>
        /// Equips every correctly placed item in a special cell unless the player switched it off.
        /// UpdateGui runs this every frame, and EquipSpecialItem returns early for items already
        /// worn.
        /// </summary>
        private static void EnableSpecialSlotItems(Inventory inventory)
        {
            if (!IsPlayerInventory(inventory))
            {
                return;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null)
                {
                    continue;
                }

                bool armorSlot = IsArmorSlot(item.m_gridPos.x, item.m_gridPos.y);
                bool accessorySlot = IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y);
                if ((armorSlot && IsArmorClothing(item)) || (accessorySlot && IsAccessoryItem(item)))
                {
                    if (!ManuallyDisabledSpecialItems.Contains(item))
                    {
                        EquipSpecialItem(inventory, item);
                    }
                }
            }
        }

        /// <summary>
        /// Takes armor, trinkets and accessories out of equipped state when they sit in ordinary
        /// cells, so only the dedicated row provides worn items.
        /// </summary>
        private static void DisableOrdinarySpecialItems(Inventory inventory)
        {
            if (!IsPlayerInventory(inventory))
            {
                return;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || IsArmorSlot(item.m_gridPos.x, item.m_gridPos.y) ||
                    IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y))
                {
                    continue;
                }

                // An accessory not in the set only has its flag cleared. The patched UnequipItem
                // would otherwise run the full unequip path.
                if (IsIndependentAccessoryItem(item))
                {
                    if (GetIndependentEquippedItems(Player.m_localPlayer, false)?.Contains(item) == true)
                    {
                        UnequipIndependentAccessory(Player.m_localPlayer, item);
                    }
                    else
                    {
                        item.m_equipped = false;
                    }
                }
                else if (IsArmorClothing(item) || IsTrinketItem(item))
                {
                    // Other armor and trinkets go through the native unequip, followed by a stats
                    // refresh.
                    if (Player.m_localPlayer.IsItemEquiped(item))
                    {
                        Player.m_localPlayer.UnequipItem(item, false);
                        RefreshEquipmentState(Player.m_localPlayer);
                    }
                    else
                    {
                        item.m_equipped = false;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a grid element index to a drawn cell. Row 0 stays on top, the dedicated row's first
        /// eight cells become two drawn rows of four at rows 1 and 2, and native rows from 1 on
        /// move down two. Example, width 8 and native height 4: index 10 is drawn at (2,3), and
        /// index 37 at (1,2).
        /// </summary>
        private static Vector2i GetLayoutPosition(int index, Inventory inventory)
        {
            int width = inventory.GetWidth();
            int nativeRowCount = GetDedicatedStorageRow(inventory);
            int nativeSlotCount = width * nativeRowCount;

            // The first native row stays at the top.
            if (index < width)
            {
                return new Vector2i(index, 0);
            }

            // Dedicated cells wrap every four, so cells 0 to 3 fill drawn row 1 and cells 4 to 7
            // fill drawn row 2. Cells past 7 in a wider inventory go on to row 3 and below.
            if (index >= nativeSlotCount)
            {
                int dedicatedIndex = index - nativeSlotCount;
                return new Vector2i(dedicatedIndex % ArmorSlotCount, 1 + dedicatedIndex / ArmorSlotCount);
            }

            // Native rows 1 and below shift down by two drawn rows to make room for the two
            // dedicated rows.
            return new Vector2i(index % width, (index / width) + DedicatedStorageRowCount + 1);
        }

        /// <summary>
        /// Drawn rows: the native rows plus the two rows of four. Native height 4 gives 6. A null
        /// inventory gives 0.
        /// </summary>
        private static int GetLayoutHeight(Inventory inventory)
        {
            return inventory != null ? GetDedicatedStorageRow(inventory) + 2 : 0;
        }

        /// <summary>
        /// Width read by reflection from the grid's inventory, with 8 as the fallback.
        /// </summary>
        private static int GetOriginalInventoryWidth(Component grid)
        {
            object inventory = InventoryField?.GetValue(grid);
            Type inventoryType = inventory?.GetType();
            MethodInfo getWidth = inventoryType?.GetMethod("GetWidth", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return getWidth != null ? Convert.ToInt32(getWidth.Invoke(inventory, null)) : SlotsPerRow;
        }

        /// <summary>
        /// Position of the element's GameObject in the grid's element list, or -1. This index
        /// matches inventory order even though the element is drawn elsewhere.
        /// </summary>
        private static int FindElementIndex(Component grid, GameObject go)
        {
            if (go == null || !(ElementsField?.GetValue(grid) is IList elements))
            {
                return -1;
            }

            for (int index = 0; index < elements.Count; index++)
            {
                Component element = elements[index] as Component;
                if (element != null && element.gameObject == go)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Keeps the dedicated row across SetHeight calls on the local player's inventory. The
        /// prefix makes sure the native height is recorded first, and the postfix saves the new
        /// native height and moves the row's items.
        /// </summary>
        [HarmonyPatch]
        private static class InventorySetHeightPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Inventory).GetMethod("SetHeight", flags, null, new[] { typeof(int) }, null);
            }

            private static void Prefix(Inventory __instance)
            {
                if (InventoryLayout.IsCurrentPlayerInventory(__instance))
                {
                    InventoryLayout.EnsureDedicatedStorageRow(__instance);
                }
            }

            /// <summary>
            /// The height argument is the new native height, because vanilla has just applied it
            /// without the extra row.
            /// </summary>
            private static void Postfix(Inventory __instance, int height)
            {
                if (InventoryLayout.IsCurrentPlayerInventory(__instance))
                {
                    InventoryLayout.UpdateNativeInventoryHeight(__instance, height);
                }
            }
        }

        /// <summary>
        /// Grid clicks are mapped from the element's list index, not its drawn position, so a click
        /// on a moved element still hits the right inventory cell.
        /// </summary>
        [HarmonyPatch]
        private static class GetButtonPosPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindType("InventoryGrid");
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return type?.GetMethod("GetButtonPos", flags);
            }

            private static void Postfix(Component __instance, GameObject go, ref Vector2i __result)
            {
                if (!IsPlayerGrid(__instance))
                {
                    return;
                }

                int elementIndex = FindElementIndex(__instance, go);
                if (elementIndex < 0)
                {
                    return;
                }

                int originalWidth = GetOriginalInventoryWidth(__instance);
                // Example: width 8, element 35 gives (3, 4), the fourth armor cell when the native
                // height is 4.
                __result = new Vector2i(elementIndex % originalWidth, elementIndex / originalWidth);
            }
        }

        /// <summary>
        /// Same index-to-cell mapping as the button patch, for code that asks where an element's
        /// item lives.
        /// </summary>
        [HarmonyPatch]
        private static class GetElementPosPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindType("InventoryGrid");
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return type?.GetMethod("GetElementPos", flags);
            }

            private static void Postfix(Component __instance, InventoryElement element, ref Vector2i __result)
            {
                if (!IsPlayerGrid(__instance) || element == null)
                {
                    return;
                }

                int elementIndex = FindElementIndex(__instance, element.gameObject);
                if (elementIndex < 0)
                {
                    return;
                }

                int originalWidth = GetOriginalInventoryWidth(__instance);
                __result = new Vector2i(elementIndex % originalWidth, elementIndex / originalWidth);
            }
        }

        /// <summary>
        /// Enforces slot categories on drag-and-drop in the local player's grids and keeps equipped
        /// state in step with the move. The prefix may reject, redirect or unequip before the
        /// vanilla drop, and the postfix re-equips or unequips once the result is known.
        /// </summary>
        [HarmonyPatch]
        private static class InventoryGridDropItemPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(InventoryGrid).GetMethod("DropItem", flags, null,
                    new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(Vector2i) }, null);
            }

            /// <summary>
            /// Carries over from prefix to postfix the source cell, the displaced occupant, and
            /// whether the source or the target cell was special.
            /// </summary>
            private sealed class DropState
            {
                internal Vector2i SourcePosition;
                internal ItemDrop.ItemData TargetItem;
                internal bool SourceWasSpecial;
                internal bool TargetWasSpecial;
            }

            /// <summary>
            /// Returning false skips the vanilla drop with the result set here. Returning true lets
            /// the vanilla drop run, with pos possibly redirected.
            /// </summary>
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
                ref Vector2i pos, ref bool __result, ref DropState __state)
            {
                Inventory targetInventory = __instance.GetInventory();
                // Wrong-category items are refused outright for special target cells, whatever
                // inventory they come from.
                if (IsPlayerInventory(targetInventory) && IsArmorSlot(pos.x, pos.y) && !IsArmorClothing(item))
                {
                    __result = false;
                    return false;
                }

                if (IsPlayerInventory(targetInventory) && IsAccessorySlot(pos.x, pos.y) && !IsAccessoryItem(item))
                {
                    __result = false;
                    return false;
                }

                bool fromPlayer = IsPlayerInventory(fromInventory);
                ItemDrop.ItemData targetItem = targetInventory?.GetItemAt(pos.x, pos.y);
                // Dropping a third trinket from an ordinary cell onto a non-trinket accessory cell
                // while two trinkets are in the block is redirected to replace the second trinket.
                // This keeps the trinket count at two.
                if (fromPlayer && IsPlayerInventory(targetInventory) && IsAccessorySlot(pos.x, pos.y) &&
                    IsTrinketItem(item) && !IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y) &&
                    CountEnabledTrinkets(targetInventory) >= MaxEnabledTrinketCount && !IsTrinketItem(targetItem))
                {
                    if (TryFindSecondTrinketSlot(targetInventory, out Vector2i enabledTrinketSlot))
                    {
                        // Example: trinkets at columns 4 and 6 and a drop onto column 7 holding a
                        // belt sends the drop to column 6.
                        pos = enabledTrinketSlot;
                        targetItem = targetInventory.GetItemAt(pos.x, pos.y);
                    }
                    else
                    {
                        __result = false;
                        return false;
                    }
                }

                // When an outside item or an item from an ordinary cell lands on an occupied
                // special cell, the occupant is unequipped before vanilla swaps it out. The
                // postfix equips it again if the drop fails.
                if (IsPlayerInventory(targetInventory) &&
                    (IsArmorSlot(pos.x, pos.y) || IsAccessorySlot(pos.x, pos.y)) && targetItem != null &&
                    (!fromPlayer ||
                        (!IsArmorSlot(item.m_gridPos.x, item.m_gridPos.y) &&
                         !IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y))))
                {
                    __state = new DropState
                    {
                        TargetItem = targetItem,
                        TargetWasSpecial = true
                    };
                    UnequipItemFromSpecialSlot(targetInventory, targetItem);
                }

                bool sourceArmorSlot = fromPlayer && IsArmorSlot(item.m_gridPos.x, item.m_gridPos.y);
                bool sourceAccessorySlot = fromPlayer && IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y);
                // This applies to any armor or accessory leaving or staying outside the special
                // cells, including ones already in an ordinary cell.
                if (fromPlayer && !IsArmorSlot(pos.x, pos.y) && !IsAccessorySlot(pos.x, pos.y) &&
                    (IsArmorClothing(item) || IsAccessoryItem(item)))
                {
                    // Unequip before EquipInBagSlot can swap source and target item data.
                    UnequipSpecialItem(Player.m_localPlayer, item);
                }

                // Drops that do not start in a special cell need no more handling and run the
                // vanilla drop.
                if (!fromPlayer || (!sourceArmorSlot && !sourceAccessorySlot))
                {
                    return true;
                }

                // The source cell is recorded so the postfix can tell whether a swap moved the
                // target item into it.
                __state = new DropState
                {
                    SourcePosition = item.m_gridPos,
                    TargetItem = targetItem,
                    SourceWasSpecial = true
                };

                // InventoryGrid performs automatic swaps without applying this target-slot category rule.
                if (targetItem != null && !(sourceArmorSlot && IsArmorClothing(targetItem)) &&
                    !(sourceAccessorySlot && IsAccessoryItem(targetItem)))
                {
                    // The drop is refused because a swap would put an item of the wrong category
                    // into the special cell being left.
                    __result = false;
                    return false;
                }

                // Leaving for an ordinary cell, or moving between the armor and accessory blocks,
                // unequips the item first.
                if ((sourceArmorSlot && !IsArmorSlot(pos.x, pos.y)) ||
                    (sourceAccessorySlot && !IsAccessorySlot(pos.x, pos.y)))
                {
                    // Unequip before EquipInBagSlot can swap the source item into the ordinary slot.
                    UnequipSpecialItem(Player.m_localPlayer, item);
                }

                return true;
            }

            /// <summary>
            /// Equips whatever now sits in a special target cell, unequips an item that left a
            /// special cell, and equips an item swapped into the cell it left. Drops into other
            /// inventories are ignored.
            /// </summary>
            private static void Postfix(InventoryGrid __instance, ItemDrop.ItemData item,
                Vector2i pos, bool __result, DropState __state)
            {
                Inventory targetInventory = __instance.GetInventory();
                if (item == null || !IsPlayerInventory(targetInventory))
                {
                    return;
                }

                // On a failed drop only the earlier unequip of the target occupant is undone.
                if (!__result)
                {
                    if (__state?.TargetWasSpecial == true)
                    {
                        EquipSpecialItem(targetInventory, __state.TargetItem);
                    }

                    return;
                }

                // The moved item has landed in a special cell, so it is equipped and no other case
                // applies.
                if (IsArmorSlot(pos.x, pos.y) || IsAccessorySlot(pos.x, pos.y))
                {
                    EquipSpecialItem(targetInventory, item);
                    return;
                }

                if (__state?.SourceWasSpecial == true)
                {
                    UnequipSpecialItem(Player.m_localPlayer, item);
                }

                // The object taken from the source cell is compared by reference with the recorded
                // occupant, so only a real swap is treated as one.
                if (__state?.SourceWasSpecial == true && __state.TargetItem != null &&
                    targetInventory.GetItemAt(__state.SourcePosition.x, __state.SourcePosition.y) ==
                    __state.TargetItem)
                {
                    // A special item swapped into its slot and the occupant moved to an ordinary slot.
                    EquipSpecialItem(targetInventory, __state.TargetItem);
                }
            }
        }

        /// <summary>
        /// Makes using armor or accessories go through the special cells. Using one in its cell
        /// toggles it, and using one elsewhere moves it into a cell and equips it. The vanilla use
        /// is skipped for those items, and every other item uses the vanilla path.
        /// </summary>
        [HarmonyPatch]
        private static class PlayerUseItemPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Player).GetMethod("UseItem", flags, null,
                    new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) }, null);
            }

            /// <summary>
            /// Only the local player's own inventory is handled, and other calls run unchanged.
            /// </summary>
            private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                if (__instance == null || !IsPlayerInventory(inventory) || item == null)
                {
                    return true;
                }

                if (IsArmorClothing(item))
                {
                    // Armor already in an armor cell is switched off and marked disabled, or
                    // switched on again, and it stays in its cell.
                    if (IsArmorSlot(item.m_gridPos.x, item.m_gridPos.y))
                    {
                        if (__instance.IsItemEquiped(item))
                        {
                            ManuallyDisabledSpecialItems.Add(item);
                            __instance.UnequipItem(item);
                            RefreshEquipmentState(__instance);
                            RefreshPlayerVisualEquipment(__instance);
                        }
                        else
                        {
                            EquipSpecialItem(inventory, item);
                        }

                        return false;
                    }

                    // If no armor cell can be found or cleared, the use does nothing.
                    if (!TryFindArmorActivationSlot(inventory, item, out Vector2i target) ||
                        !MoveItemToSpecialSlot(inventory, item, target))
                    {
                        return false;
                    }

                    EquipSpecialItem(inventory, item);
                    return false;
                }

                if (!IsAccessoryItem(item))
                {
                    return true;
                }

                if (IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y))
                {
                    // Using a worn accessory in its cell marks it disabled and moves it out to an
                    // ordinary cell, or drops it. This differs from right-click, which leaves it
                    // in place.
                    if (GetIndependentEquippedItems(__instance, false)?.Contains(item) == true || item.m_equipped)
                    {
                        ManuallyDisabledSpecialItems.Add(item);
                        StoreOrDropReplacedItem(inventory, item);
                    }
                    else
                    {
                        EquipSpecialItem(inventory, item);
                    }

                    return false;
                }

                // If no accessory cell can be found or cleared, the use does nothing.
                if (!TryFindAccessoryActivationSlot(inventory, item, out Vector2i accessoryTarget) ||
                    !MoveItemToSpecialSlot(inventory, item, accessoryTarget))
                {
                    return false;
                }

                EquipSpecialItem(inventory, item);
                return false;
            }
        }

        /// <summary>
        /// Right-click on a special cell of the local player's grid toggles the item in place.
        /// Switching off marks it disabled so the per-frame enable pass leaves it off. Other
        /// right-clicks run the vanilla handler.
        /// </summary>
        [HarmonyPatch]
        private static class InventoryGuiRightClickItemPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(InventoryGui).GetMethod("OnRightClickItem", flags, null,
                    new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i) }, null);
            }

            private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
            {
                if (!IsPlayerGrid(grid) || item == null)
                {
                    return true;
                }

                Inventory inventory = Player.m_localPlayer?.GetInventory();
                if (inventory == null)
                {
                    return true;
                }

                if (IsArmorSlot(pos.x, pos.y) && IsArmorClothing(item))
                {
                    if (Player.m_localPlayer.IsItemEquiped(item))
                    {
                        ManuallyDisabledSpecialItems.Add(item);
                        Player.m_localPlayer.UnequipItem(item);
                        RefreshEquipmentState(Player.m_localPlayer);
                        RefreshPlayerVisualEquipment(Player.m_localPlayer);
                    }
                    else
                    {
                        EquipSpecialItem(inventory, item);
                    }

                    return false;
                }

                if (IsAccessorySlot(pos.x, pos.y) && IsAccessoryItem(item))
                {
                    // An accessory counts as on if it is in the set or only has its flag set.
                    // Either way it is switched off.
                    if (GetIndependentEquippedItems(Player.m_localPlayer, false)?.Contains(item) == true ||
                        item.m_equipped)
                    {
                        ManuallyDisabledSpecialItems.Add(item);
                        UnequipIndependentAccessory(Player.m_localPlayer, item);
                    }
                    else
                    {
                        EquipSpecialItem(inventory, item);
                    }

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Handles moves that go through item selection instead of the drop patch. An item picked
        /// up from a special cell and placed in an ordinary one is unequipped afterwards.
        /// </summary>
        [HarmonyPatch]
        private static class InventoryGuiOnSelectedItemPatch
        {
            private static MethodBase TargetMethod()
            {
                Type modifier = typeof(InventoryGrid).GetNestedType("Modifier",
                    BindingFlags.Public | BindingFlags.NonPublic);
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(InventoryGui).GetMethod("OnSelectedItem", flags, null,
                    new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), modifier }, null);
            }

            private sealed class SelectState
            {
                internal ItemDrop.ItemData Item;
                internal bool SourceWasSpecial;
            }

            /// <summary>
            /// State is recorded only for the local player's grid, and otherwise it stays null and
            /// the postfix does nothing.
            /// </summary>
            private static void Prefix(InventoryGrid grid, ItemDrop.ItemData item, ref SelectState __state)
            {
                if (!IsPlayerInventory(grid?.GetInventory()) || item == null)
                {
                    return;
                }

                __state = new SelectState
                {
                    Item = item,
                    SourceWasSpecial = IsArmorSlot(item.m_gridPos.x, item.m_gridPos.y) ||
                        IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y)
                };
            }

            /// <summary>
            /// Items moved from one special cell to another are left for the AddItem and drop
            /// patches to handle.
            /// </summary>
            private static void Postfix(Vector2i pos, SelectState __state)
            {
                if (__state?.SourceWasSpecial != true || __state.Item == null ||
                    IsArmorSlot(pos.x, pos.y) || IsAccessorySlot(pos.x, pos.y))
                {
                    return;
                }

                UnequipSpecialItem(Player.m_localPlayer, __state.Item);
            }
        }

        /// <summary>
        /// Replaces the native equip for accessories in the local player's inventory. They are
        /// accepted only in an accessory cell and go into the independent set instead of the
        /// trinket or utility field.
        /// </summary>
        [HarmonyPatch]
        private static class HumanoidEquipItemPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Humanoid).GetMethod("EquipItem", flags, null,
                    new[] { typeof(ItemDrop.ItemData), typeof(bool) }, null);
            }

            /// <summary>
            /// For non-players, other inventories and non-accessory items the vanilla equip runs
            /// unchanged.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects,
                ref bool __result)
            {
                if (!(__instance is Player) || !IsPlayerInventory(__instance.GetInventory()) ||
                    !IsIndependentAccessoryItem(item))
                {
                    return true;
                }

                // Outside the accessory block the equip fails and the flag is cleared, so an
                // accessory is never worn from an ordinary cell.
                if (!IsAccessorySlot(item.m_gridPos.x, item.m_gridPos.y))
                {
                    item.m_equipped = false;
                    __result = false;
                    return false;
                }

                // Equipping an item already in the set reports false and changes nothing.
                if (GetIndependentEquippedItems(__instance, false)?.Contains(item) == true)
                {
                    __result = false;
                    return false;
                }

                // Equip effects are triggered by reflection only when the caller asked for them,
                // as the native equip would do.
                EquipIndependentAccessory(__instance, item);
                if (triggerEquipEffects)
                {
                    HumanoidTriggerEquipEffectMethod?.Invoke(__instance, new object[] { item });
                }

                __result = true;
                return false;
            }
        }

        /// <summary>
        /// Sends every unequip of an accessory in the local player's inventory through the
        /// independent path, since the native fields never hold it.
        /// </summary>
        [HarmonyPatch]
        private static class HumanoidUnequipItemPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Humanoid).GetMethod("UnequipItem", flags, null,
                    new[] { typeof(ItemDrop.ItemData), typeof(bool) }, null);
            }

            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (!(__instance is Player) || !IsPlayerInventory(__instance.GetInventory()) ||
                    !IsIndependentAccessoryItem(item))
                {
                    return true;
                }

                UnequipIndependentAccessory(__instance, item);
                return false;
            }
        }

        /// <summary>
        /// Captures the worn special items just before the tombstone is made, while they are still
        /// in their cells and worn.
        /// </summary>
        [HarmonyPatch]
        private static class PlayerCreateTombStonePatch
        {
            private static MethodBase TargetMethod()
            {
                return FindMethod("Player", "CreateTombStone");
            }

            private static void Prefix(Player __instance)
            {
                CaptureDeathLoadout(__instance);
            }
        }

        /// <summary>
        /// After the native unequip-all, the independent accessories are taken off too, since the
        /// native code does not see them.
        /// </summary>
        [HarmonyPatch]
        private static class HumanoidUnequipAllItemsPatch
        {
            private static MethodBase TargetMethod()
            {
                return FindMethod("Humanoid", "UnequipAllItems");
            }

            private static void Postfix(Humanoid __instance)
            {
                if (__instance is Player player)
                {
                    UnequipIndependentItemsForDeath(player);
                }
            }
        }

        /// <summary>
        /// Any change to the local player's inventory, such as items arriving from a tombstone,
        /// triggers a restore attempt of a pending death loadout.
        /// </summary>
        [HarmonyPatch]
        private static class InventoryChangedPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Inventory).GetMethod("Changed", flags, null, new[] { typeof(bool), typeof(bool) }, null);
            }

            private static void Postfix(Inventory __instance)
            {
                if (IsPlayerInventory(__instance))
                {
                    RestorePendingDeathLoadout();
                }
            }
        }

        /// <summary>
        /// A tombstone take-all triggers a restore attempt directly. Restoring does nothing when no
        /// loadout is pending.
        /// </summary>
        [HarmonyPatch]
        private static class TombStoneTakeAllSuccessPatch
        {
            private static MethodBase TargetMethod()
            {
                return FindMethod("TombStone", "OnTakeAllSuccess");
            }

            private static void Postfix()
            {
                RestorePendingDeathLoadout();
            }
        }

        /// <summary>
        /// Makes IsItemEquiped report true for accessories in the independent set. Everything else
        /// uses the native answer.
        /// </summary>
        [HarmonyPatch]
        private static class HumanoidIsItemEquipedPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Humanoid).GetMethod("IsItemEquiped", flags, null,
                    new[] { typeof(ItemDrop.ItemData) }, null);
            }

            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (IsIndependentAccessoryItem(item) &&
                    GetIndependentEquippedItems(__instance, false)?.Contains(item) == true)
                {
                    __result = true;
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Reports an item type as equipped when any independent accessory has the same shared
        /// name. When no name matches, the native check still runs.
        /// </summary>
        [HarmonyPatch]
        private static class HumanoidIsItemTypeEquipedPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Humanoid).GetMethod("IsItemTypeEquiped", flags, null,
                    new[] { typeof(ItemDrop.ItemData) }, null);
            }

            /// <summary>
            /// An accessory is compared by shared name only, so two copies of the same accessory
            /// count as the same type.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!IsIndependentAccessoryItem(item))
                {
                    return true;
                }

                HashSet<ItemDrop.ItemData> equippedItems = GetIndependentEquippedItems(__instance, false);
                if (equippedItems == null)
                {
                    return true;
                }

                foreach (ItemDrop.ItemData equippedItem in equippedItems)
                {
                    if (equippedItem?.m_shared != null && equippedItem.m_shared.m_name == item.m_shared.m_name)
                    {
                        __result = true;
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// After the native status-effect update, every independent accessory's equip effect is
        /// added. Demisters are handled apart so each slot runs its own cloned effect and one
        /// shared native effect does not collapse them.
        /// </summary>
        [HarmonyPatch]
        private static class HumanoidUpdateEquipmentStatusEffectsPatch
        {
            private static MethodBase TargetMethod()
            {
                return FindMethod("Humanoid", "UpdateEquipmentStatusEffects");
            }

            /// <summary>
            /// Characters with no independent set keep the native result.
            /// </summary>
            private static void Postfix(Humanoid __instance)
            {
                HashSet<ItemDrop.ItemData> equippedItems = GetIndependentEquippedItems(__instance, false);
                if (equippedItems == null)
                {
                    return;
                }

                HashSet<int> activeDemisterSlots = new HashSet<int>();
                Dictionary<int, ItemDrop.ItemData> demisterItemsBySlot = new Dictionary<int, ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData item in equippedItems)
                {
                    StatusEffect status = item?.m_shared?.m_equipStatusEffect;
                    if (status == null)
                    {
                        continue;
                    }

                    // Only a demister whose equip effect is exactly SE_Demister is routed to a
                    // per-slot clone. Its slot is its column minus 4, so the remote copies placed
                    // at column 4 plus slot map back the same way.
                    if (IsDemisterItem(item) && status.GetType() == typeof(SE_Demister))
                    {
                        int slot = item.m_gridPos.x - AccessoryFirstColumn;
                        if (slot >= 0 && slot < DemisterStatusEffects.Length)
                        {
                            activeDemisterSlots.Add(slot);
                            demisterItemsBySlot[slot] = item;
                        }

                        continue;
                    }

                    // Equip effects are added only when missing. Removal happens on unequip.
                    if (!__instance.GetSEMan().HaveStatusEffect(status))
                    {
                        __instance.GetSEMan().AddStatusEffect(status, true);
                    }
                }

                // Once any per-slot demister is active, the native demister effect found in
                // ObjectDB is removed, so it does not run next to the clones.
                if (activeDemisterSlots.Count > 0 && ObjectDB.instance?.m_StatusEffects
                    .FirstOrDefault(effect => effect?.GetType() == typeof(SE_Demister)) is StatusEffect nativeDemister)
                {
                    __instance.GetSEMan().RemoveStatusEffect(nativeDemister, true);
                }

                // Clones for worn slots are added and clones for empty slots are removed. Slots
                // whose clone was never registered are skipped.
                for (int slot = 0; slot < DemisterStatusEffects.Length; slot++)
                {
                    StatusEffect custom = DemisterStatusEffects[slot];
                    if (custom == null)
                    {
                        continue;
                    }

                    if (activeDemisterSlots.Contains(slot))
                    {
                        if (!__instance.GetSEMan().HaveStatusEffect(custom))
                        {
                            __instance.GetSEMan().AddStatusEffect(custom, true);
                        }
                    }
                    else if (__instance.GetSEMan().HaveStatusEffect(custom))
                    {
                        __instance.GetSEMan().RemoveStatusEffect(custom, true);
                    }
                }

                // Coverage is recomputed after the effects change, so the range follows the
                // current set of demisters.
                RefreshDemisterCoverage(__instance, demisterItemsBySlot);
            }
        }

        /// <summary>
        /// Registers four cloned demister effects in ObjectDB, one per accessory slot, after its
        /// registers are rebuilt. An ObjectDB that already holds all four is left alone.
        /// </summary>
        [HarmonyPatch]
        private static class ObjectDBRegisterDemisterEffectsPatch
        {
            private static MethodBase TargetMethod()
            {
                return FindMethod("ObjectDB", "UpdateRegisters");
            }

            private static void Postfix(ObjectDB __instance)
            {
                // This check skips the work when the same database already contains every stored
                // clone.
                if (ReferenceEquals(_demisterStatusEffectDatabase, __instance) &&
                    DemisterStatusEffects.All(effect => effect != null && __instance.m_StatusEffects.Contains(effect)))
                {
                    return;
                }

                if (StatusEffectNameHashField == null)
                {
                    _logger?.LogError("未找到 StatusEffect.m_nameHash，无法注册多冥火效果。");
                    return;
                }

                // The first effect whose exact type is SE_Demister is the template. Without it, no
                // clones are made and a warning is logged.
                StatusEffect template = __instance.m_StatusEffects
                    .FirstOrDefault(effect => effect?.GetType() == typeof(SE_Demister));
                if (template == null)
                {
                    _logger?.LogWarning("未找到原版 SE_Demister，无法注册多冥火效果。");
                    return;
                }

                for (int slot = 0; slot < DemisterStatusEffects.Length; slot++)
                {
                    string effectName = $"MyFirstMod_SE_Demister_Slot{slot + 1}";
                    StatusEffect effect = __instance.m_StatusEffects
                        .FirstOrDefault(candidate => candidate != null && candidate.name == effectName);
                    // A clone already in the list under the slot's name is reused, so repeated
                    // calls do not add duplicates.
                    if (effect == null)
                    {
                        effect = UnityEngine.Object.Instantiate(template);
                        effect.name = effectName;
                        // The name hash is reset to zero after cloning, so the clone does not keep
                        // the template's stored value.
                        StatusEffectNameHashField.SetValue(effect, 0);
                        SE_Demister demister = (SE_Demister)effect;
                        // Each slot gets its own noise speed and hover offset. Example: slot 3
                        // gets noise speed 0.75 + 3 × 0.17 = 1.26 and offset (0.65, 2.36, 0.55).
                        // Even slots sit left and slots 0 and 1 sit at the negative z side.
                        demister.m_noiseSpeed = 0.75f + slot * 0.17f;
                        demister.m_offset = new Vector3(slot % 2 == 0 ? -0.65f : 0.65f,
                            2.0f + slot * 0.12f, slot < 2 ? -0.55f : 0.55f);
                        demister.m_offsetInterior = new Vector3(slot % 2 == 0 ? -0.65f : 0.65f,
                            1.8f + slot * 0.12f, slot < 2 ? -0.55f : 0.55f);
                        __instance.m_StatusEffects.Add(effect);
                    }

                    // The array is refilled from this database each time, so it points at the
                    // effects registered there.
                    DemisterStatusEffects[slot] = effect;
                }

                _demisterStatusEffectDatabase = __instance;
                _logger?.LogInfo("已注册 4 个冥火之光专用状态效果。");
            }
        }

        /// <summary>
        /// For the cloned demister effects only: applies any pending coverage range, then adds a
        /// slot-specific wobble to the ball's velocity so the four balls drift apart instead of
        /// moving together.
        /// </summary>
        [HarmonyPatch]
        private static class DemisterMovementPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(SE_Demister).GetMethod("UpdateStatusEffect", flags, null,
                    new[] { typeof(float) }, null);
            }

            private static bool TryGetDemisterSlot(SE_Demister effect, out int slot)
            {
                slot = -1;
                if (effect == null || string.IsNullOrEmpty(effect.name))
                {
                    return false;
                }

                const string prefix = "MyFirstMod_SE_Demister_Slot";
                if (!effect.name.StartsWith(prefix, StringComparison.Ordinal) ||
                    !int.TryParse(effect.name.Substring(prefix.Length), out int oneBasedSlot))
                {
                    return false;
                }

                slot = oneBasedSlot - 1;
                return slot >= 0 && slot < DemisterStatusEffects.Length;
            }

            /// <summary>
            /// The native update has already run. Effects without a slot name, such as the native
            /// demister, are left alone.
            /// </summary>
            private static void Postfix(SE_Demister __instance, float dt)
            {
                if (!TryGetDemisterSlot(__instance, out int slot))
                {
                    return;
                }

                // This is where a range decided before the ball existed gets applied, once the
                // force fields can be found.
                if (DemisterDesiredRanges.TryGetValue(__instance, out float desiredRange))
                {
                    if (!DemisterAppliedRanges.TryGetValue(__instance, out float appliedRange) ||
                        !Mathf.Approximately(appliedRange, desiredRange))
                    {
                        ApplyDemisterForceFieldRange(__instance, desiredRange);
                    }
                }

                // A zero or negative frame step would add nothing, so the velocity is left as it
                // is.
                if (dt <= 0f || DemisterBallVelocityField == null)
                {
                    return;
                }

                if (!(DemisterBallVelocityField.GetValue(__instance) is Vector3 velocity))
                {
                    return;
                }

                float time = Time.time;
                Vector3 impulse;
                // Each slot mixes sines and cosines of game time at its own rates, phases and
                // scales, so the impulses are not in step with each other.
                switch (slot)
                {
                    case 0:
                        impulse = new Vector3(Mathf.Sin(time * 0.71f) * 0.72f, Mathf.Cos(time * 1.17f) * 0.48f,
                            Mathf.Sin(time * 1.53f) * 0.68f);
                        break;
                    case 1:
                        impulse = new Vector3(Mathf.Cos(time * 1.31f + 1.4f) * 0.58f,
                            Mathf.Sin(time * 0.83f + 0.7f) * 0.72f, Mathf.Cos(time * 1.67f + 2.1f) * 0.44f);
                        break;
                    case 2:
                        impulse = new Vector3(Mathf.Sin(time * 1.47f + 2.8f) * 0.64f,
                            Mathf.Cos(time * 0.63f + 1.9f) * 0.55f, Mathf.Sin(time * 1.09f + 0.4f) * 0.76f);
                        break;
                    default:
                        impulse = new Vector3(Mathf.Cos(time * 0.59f + 4.2f) * 0.76f,
                            Mathf.Sin(time * 1.41f + 3.3f) * 0.46f, Mathf.Cos(time * 1.83f + 5.1f) * 0.62f);
                        break;
                }

                // The impulse is scaled by the frame time, and the result is clamped to the
                // effect's maximum ball speed.
                velocity += impulse * dt;
                DemisterBallVelocityField.SetValue(__instance,
                    Vector3.ClampMagnitude(velocity, __instance.m_ballMaxSpeed));
            }
        }

        /// <summary>
        /// Adds the weight of each independent accessory to the native equipment weight, which no
        /// longer sees them through the native fields.
        /// </summary>
        [HarmonyPatch]
        private static class HumanoidGetEquipmentWeightPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Humanoid).GetMethod("GetEquipmentWeight", flags, null, Type.EmptyTypes, null);
            }

            private static void Postfix(Humanoid __instance, ref float __result)
            {
                HashSet<ItemDrop.ItemData> equippedItems = GetIndependentEquippedItems(__instance, false);
                if (equippedItems == null)
                {
                    return;
                }

                foreach (ItemDrop.ItemData item in equippedItems)
                {
                    if (item?.m_shared != null)
                    {
                        __result += item.m_shared.m_weight;
                    }
                }
            }
        }

        /// <summary>
        /// After the native modifier pass, adds every modifier field of each independent
        /// accessory's shared data into the player's modifier array, then adds the largest
        /// max-adrenaline value among the independent trinkets.
        /// </summary>
        [HarmonyPatch]
        private static class PlayerUpdateModifiersPatch
        {
            private static MethodBase TargetMethod()
            {
                return FindMethod("Player", "UpdateModifiers");
            }

            private static void Postfix(Player __instance)
            {
                HashSet<ItemDrop.ItemData> equippedItems = GetIndependentEquippedItems(__instance, false);
                float[] modifiers = PlayerEquipmentModifierValuesField?.GetValue(__instance) as float[];
                FieldInfo[] sourceFields = PlayerEquipmentModifierSourceFieldsField?.GetValue(null) as FieldInfo[];
                if (equippedItems == null || modifiers == null)
                {
                    return;
                }

                // Only indices present in both the array and the static source field list are
                // summed. Without the source list only the adrenaline bonus is added.
                int sourceCount = sourceFields == null ? 0 : Math.Min(modifiers.Length, sourceFields.Length);
                float activatedAdrenalineBonus = 0f;
                foreach (ItemDrop.ItemData item in equippedItems)
                {
                    if (item?.m_shared == null)
                    {
                        continue;
                    }

                    if (IsTrinketItem(item))
                    {
                        // Vanilla stores this from the unconditional equipped trinket, so make it independent too.
                        activatedAdrenalineBonus = Math.Max(activatedAdrenalineBonus, item.m_shared.m_maxAdrenaline);
                    }

                    // Non-float values are skipped, so only numeric modifiers are added.
                    for (int index = 0; index < sourceCount; index++)
                    {
                        object value = sourceFields[index]?.GetValue(item.m_shared);
                        if (value is float numericValue)
                        {
                            modifiers[index] += numericValue;
                        }
                    }
                }

                // Vanilla resets maximum adrenaline every frame, so add the qualifying trinket afterward.
                if (modifiers.Length > MaxAdrenalineModifierIndex)
                {
                    // Example: independent trinkets with 30 and 50 max adrenaline add 50, not 80.
                    modifiers[MaxAdrenalineModifierIndex] += activatedAdrenalineBonus;
                }
            }
        }

        /// <summary>
        /// Lets several worn trinkets with full-adrenaline effects fire one at a time. Only one
        /// trinket is exposed to the native trigger per AddAdrenaline call, and trinkets that have
        /// fired are remembered until their effect ends.
        /// </summary>
        [HarmonyPatch]
        private static class PlayerAdrenalineTrinketActivationPatch
        {
            /// <summary>
            /// Prefix-to-postfix state: the adrenaline and maximum before the call, the chosen
            /// trinket, whether the meter must be kept full, and the trinkets hidden from the
            /// native code.
            /// </summary>
            private sealed class ActivationState
            {
                internal float AdrenalineBefore;
                internal float MaxAdrenaline;
                internal bool PreserveFullAdrenaline;
                internal ItemDrop.ItemData SelectedTrinket;
                internal bool ForceActivation;
                internal readonly List<ItemDrop.ItemData> SuppressedTrinkets = new List<ItemDrop.ItemData>();
            }

            private static MethodBase TargetMethod()
            {
                return FindMethod("Player", "AddAdrenaline");
            }

            /// <summary>
            /// __0 is the amount of adrenaline being added. Only trinkets in the accessory block
            /// that are in the set, flagged worn and have a full-adrenaline effect take part.
            /// </summary>
            private static void Prefix(Player __instance, float __0, out ActivationState __state)
            {
                __state = new ActivationState
                {
                    AdrenalineBefore = __instance.GetAdrenaline(),
                    MaxAdrenaline = __instance.GetMaxAdrenaline()
                };
                Inventory inventory = __instance.GetInventory();
                HashSet<ItemDrop.ItemData> independentItems = GetIndependentEquippedItems(__instance, false);
                if (inventory == null || independentItems == null)
                {
                    return;
                }

                int accessoryRow = GetDedicatedStorageRow(inventory);
                HashSet<ItemDrop.ItemData> activatedItems = GetActivatedAdrenalineTrinkets(__instance, false);
                // A trinket leaves the fired set once its full-adrenaline effect is no longer
                // active on the player, which makes it selectable again.
                activatedItems?.RemoveWhere(item => item?.m_shared?.m_fullAdrenalineSE == null ||
                    !__instance.GetSEMan().HaveStatusEffect(item.m_shared.m_fullAdrenalineSE));
                ItemDrop.ItemData selectedTrinket = null;
                bool hasFullAdrenalineTrinket = false;
                // The first eligible trinket, scanning columns 4 to 7, that has not fired yet
                // becomes the selected one.
                for (int column = AccessoryFirstColumn;
                    column < AccessoryFirstColumn + AccessorySlotCount && column < inventory.GetWidth(); column++)
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(column, accessoryRow);
                    if (!IsTrinketItem(item) || !independentItems.Contains(item) || !item.m_equipped ||
                        item.m_shared.m_fullAdrenalineSE == null)
                    {
                        continue;
                    }

                    hasFullAdrenalineTrinket = true;
                    if (selectedTrinket == null && activatedItems?.Contains(item) != true)
                    {
                        selectedTrinket = item;
                    }
                }

                // When every eligible trinket has fired, the meter is to be kept full instead of
                // being emptied again.
                __state.PreserveFullAdrenaline = hasFullAdrenalineTrinket && selectedTrinket == null;
                if (selectedTrinket != null)
                {
                    __state.SelectedTrinket = selectedTrinket;
                }

                // When this grant reaches the selected trinket's own maximum, the meter is pre-set
                // so the native add ends exactly at the player's maximum. Example: maximum 40,
                // amount 15 gives a pre-set of 25, and 25 + 15 reaches 40.
                if (selectedTrinket != null && __0 > 0f)
                {
                    float trinketMaximum = selectedTrinket.m_shared.m_maxAdrenaline;
                    __state.ForceActivation = __state.AdrenalineBefore + __0 >= trinketMaximum;
                    if (__state.ForceActivation && PlayerAdrenalineField != null)
                    {
                        // Clamped at zero for a grant larger than the maximum.
                        float pregrantAdrenaline = Math.Max(0f, __state.MaxAdrenaline - __0);
                        PlayerAdrenalineField.SetValue(__instance, pregrantAdrenaline);
                    }
                }

                // The other eligible trinkets have their worn flag cleared for the duration of the
                // call, so the native trigger sees only the selected one.
                for (int column = AccessoryFirstColumn;
                    column < AccessoryFirstColumn + AccessorySlotCount && column < inventory.GetWidth(); column++)
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(column, accessoryRow);
                    if (IsTrinketItem(item) && independentItems.Contains(item) && item.m_equipped &&
                        item.m_shared.m_fullAdrenalineSE != null && !ReferenceEquals(item, selectedTrinket))
                    {
                        // Vanilla assigns every active trinket activation to the same trigger list.
                        item.m_equipped = false;
                        __state.SuppressedTrinkets.Add(item);
                    }
                }
            }

            /// <summary>
            /// The hidden trinkets are restored first. A zero meter after a positive grant is taken
            /// as the trigger having fired and reset the meter.
            /// </summary>
            private static void Postfix(Player __instance, float __0, ActivationState __state)
            {
                RestoreSuppressedTrinkets(__state);
                if (__0 <= 0f || __instance.GetAdrenaline() != 0f)
                {
                    return;
                }

                // When every trinket has already fired, the meter is set back to the recorded
                // maximum instead of staying empty.
                if (__state.PreserveFullAdrenaline)
                {
                    PlayerAdrenalineField?.SetValue(__instance, __state.MaxAdrenaline);
                }
                else if (__state.SelectedTrinket != null)
                {
                    // Otherwise the selected trinket is recorded as fired, so the next full meter
                    // goes to the next trinket.
                    GetActivatedAdrenalineTrinkets(__instance, true).Add(__state.SelectedTrinket);
                }
            }

            /// <summary>
            /// Restoring is safe to repeat, because the list is cleared after its first use.
            /// </summary>
            private static Exception Finalizer(Exception __exception, ActivationState __state)
            {
                // Restore suppressed trinkets if the vanilla method fails.
                RestoreSuppressedTrinkets(__state);
                return __exception;
            }

            /// <summary>
            /// Sets the worn flag back on each hidden trinket and empties the list.
            /// </summary>
            private static void RestoreSuppressedTrinkets(ActivationState state)
            {
                if (state == null)
                {
                    return;
                }

                foreach (ItemDrop.ItemData item in state.SuppressedTrinkets)
                {
                    item.m_equipped = true;
                }

                state.SuppressedTrinkets.Clear();
            }
        }

        /// <summary>
        /// After the native equip of inventory items, the special cells are reconciled, stray worn
        /// items in ordinary cells are unequipped and special cells are equipped, in that order, so
        /// the final worn state comes from the dedicated row.
        /// </summary>
        [HarmonyPatch]
        private static class PlayerEquipInventoryItemsPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Player).GetMethod("EquipInventoryItems", flags, null, Type.EmptyTypes, null);
            }

            private static void Postfix(Player __instance)
            {
                Inventory inventory = __instance?.GetInventory();
                if (!IsPlayerInventory(inventory))
                {
                    return;
                }

                ReconcileSpecialSlots(inventory);
                DisableOrdinarySpecialItems(inventory);
                EnableSpecialSlotItems(inventory);
                RefreshEquipmentState(__instance);
                RefreshPlayerVisualEquipment(__instance);
            }
        }

        /// <summary>
        /// On spawn, the once-only reconciliation is reset and the full equip pass runs again. The
        /// cached snapshot is dropped so the new state is written to the ZDO straight away.
        /// </summary>
        [HarmonyPatch]
        private static class PlayerOnSpawnedPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Player).GetMethod("OnSpawned", flags, null, new[] { typeof(bool) }, null);
            }

            private static void Postfix(Player __instance)
            {
                Inventory inventory = __instance?.GetInventory();
                if (!IsPlayerInventory(inventory))
                {
                    return;
                }

                // Clearing the marker lets ReconcileSpecialSlots run once more for this spawn.
                _reconciledInventory = null;
                EnsureDedicatedStorageRow(inventory);
                ReconcileSpecialSlots(inventory);
                DisableOrdinarySpecialItems(inventory);
                EnableSpecialSlotItems(inventory);
                RefreshEquipmentState(__instance);
                RefreshPlayerVisualEquipment(__instance);
                // Removing the cache entry makes the next publish write even if the bytes match
                // the earlier ones.
                PublishedNetworkStates.Remove(__instance);
                PublishNetworkEquipmentState(__instance);
            }
        }

        /// <summary>
        /// Clears every per-player entry when a Player is destroyed, for local and remote players
        /// alike.
        /// </summary>
        [HarmonyPatch]
        private static class PlayerOnDestroyNetworkStatePatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Player).GetMethod("OnDestroy", flags, null, Type.EmptyTypes, null);
            }

            private static void Postfix(Player __instance)
            {
                ClearNetworkEquipmentState(__instance);
            }
        }

        /// <summary>
        /// Replaces empty-slot search for the local player's inventory with one that never returns
        /// a special cell. When no ordinary cell is free it reports (-1,-1) instead of running the
        /// native search.
        /// </summary>
        [HarmonyPatch]
        private static class InventoryFindEmptySlotPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Inventory).GetMethod("FindEmptySlot", flags, null, new[] { typeof(bool) }, null);
            }

            private static bool Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
            {
                if (!IsPlayerInventory(__instance))
                {
                    return true;
                }

                if (TryFindOrdinaryEmptySlot(__instance, topFirst, out Vector2i emptySlot))
                {
                    __result = emptySlot;
                    return false;
                }

                __result = new Vector2i(-1, -1);
                return false;
            }
        }

        /// <summary>
        /// Reasserts the dedicated row right before the grid redraws, so the grid builds one
        /// element per cell including the extra row.
        /// </summary>
        [HarmonyPatch]
        private static class InventoryGridUpdateInventoryPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(InventoryGrid).GetMethod("UpdateInventory", flags, null,
                    new[] { typeof(Inventory), typeof(Player), typeof(ItemDrop.ItemData) }, null);
            }

            private static void Prefix(Inventory inventory)
            {
                if (IsPlayerInventory(inventory))
                {
                    EnsureDedicatedStorageRow(inventory);
                }
            }
        }

        /// <summary>
        /// Refuses pickups into the local player's inventory when only special cells could take the
        /// item. Other cases use the native check.
        /// </summary>
        [HarmonyPatch]
        private static class ItemDropCanPickupPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(ItemDrop).GetMethod("CanPickup", flags, null, new[] { typeof(bool) }, null);
            }

            private static bool Prefix(ItemDrop __instance, ref bool __result)
            {
                Inventory playerInventory = Player.m_localPlayer?.GetInventory();
                ItemDrop.ItemData item = ItemDropItemDataField?.GetValue(__instance) as ItemDrop.ItemData;
                // No local inventory, unreadable item data or available ordinary space lets the
                // native check decide.
                if (playerInventory == null || item == null ||
                    HasOrdinaryInventorySpace(playerInventory, item))
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Validates categories when an item is placed at a specific cell in the local player's
        /// inventory, then equips items placed in special cells. Callers that skip position checks
        /// are let through unchanged.
        /// </summary>
        [HarmonyPatch]
        private static class InventoryAddItemAtPositionPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return typeof(Inventory).GetMethod("AddItem", flags, null,
                    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }, null);
            }

            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y,
                bool skipValidPositionCheck, ref bool __result)
            {
                if (skipValidPositionCheck || !IsPlayerInventory(__instance))
                {
                    return true;
                }

                if (IsArmorSlot(x, y) && !IsArmorClothing(item))
                {
                    __result = false;
                    return false;
                }

                if (IsAccessorySlot(x, y) && !IsAccessoryItem(item))
                {
                    __result = false;
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Runs only after a successful add into a special cell.
            /// </summary>
            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int x, int y, bool __result)
            {
                if (!__result || !IsPlayerInventory(__instance) ||
                    (!IsArmorSlot(x, y) && !IsAccessorySlot(x, y)))
                {
                    return;
                }

                EquipSpecialItem(__instance, item);
            }
        }

        /// <summary>
        /// After each redraw of the local player's grid, moves its elements into the drawn layout,
        /// grows the grid and the inventory panel to the layout height and keeps the two row labels
        /// in place.
        /// </summary>
        [HarmonyPatch]
        private static class UpdateGuiPatch
        {
            private static MethodBase TargetMethod()
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                Type type = FindType("InventoryGrid");
                return type?.GetMethod("UpdateGui", flags);
            }

            private static void Postfix(Component __instance)
            {
                if (!IsPlayerGrid(__instance))
                {
                    return;
                }

                // The info message is written once per session.
                if (!_diagnosticLogged && _logger != null)
                {
                    _logger.LogInfo("物品栏布局补丁已命中玩家 InventoryGrid.UpdateGui。将插入两行专用槽，并保留原版普通槽位行数。");
                    _diagnosticLogged = true;
                }
                Inventory playerInventory = InventoryField?.GetValue(__instance) as Inventory;
                bool isPlayerInventory = IsPlayerInventory(playerInventory);
                // Layout height is native rows plus two, for example 6 for a native height of 4.
                int heightToUse = GetLayoutHeight(playerInventory);

                // Reconciliation runs at most once per inventory, but the enable pass runs on
                // every redraw.
                ReconcileSpecialSlots(playerInventory);
                EnableSpecialSlotItems(playerInventory);

                RectTransform gridRoot = GridRootField?.GetValue(__instance) as RectTransform;
                object rawElementSpace = ElementSpaceField?.GetValue(__instance);
                // Without a positive element spacing nothing is moved or labeled, but the panel is
                // still resized.
                float elementSpace = rawElementSpace is float space ? space : 0f;

                if (gridRoot != null && elementSpace > 0f)
                {
                    RepositionElements(__instance, elementSpace);
                    // The grid root's height is set to drawn rows times element spacing.
                    gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, heightToUse * elementSpace);
                    EnsureLabels(__instance, gridRoot, elementSpace);
                }

                ResizeInventoryPanel(heightToUse);
            }

            /// <summary>
            /// Sets the panel height to its fixed part plus one slot height per drawn row beyond
            /// four. Example: 6 drawn rows add two slot heights.
            /// </summary>
            private static void ResizeInventoryPanel(int height)
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null)
                {
                    return;
                }

                RectTransform playerRoot = InventoryGuiPlayerField?.GetValue(gui) as RectTransform;
                if (playerRoot == null)
                {
                    return;
                }

                if (!(InventoryGuiPlayerHeightField?.GetValue(gui) is float fixedHeight) ||
                    !(InventoryGuiGridHeightField?.GetValue(gui) is float slotSpace))
                {
                    return;
                }

                Vector2 size = playerRoot.sizeDelta;
                size.y = fixedHeight + ((height - 4) * slotSpace);
                playerRoot.sizeDelta = size;
            }

            /// <summary>
            /// Labels are cloned from the first element's amount text and placed to the right of
            /// the two dedicated rows. Nothing is done without elements or a template.
            /// </summary>
            private static void EnsureLabels(Component grid, RectTransform gridRoot, float elementSpace)
            {
                if (!(ElementsField?.GetValue(grid) is IList elements) || elements.Count == 0)
                {
                    return;
                }

                InventoryElement firstElement = elements[0] as InventoryElement;
                if (firstElement == null)
                {
                    return;
                }

                TMP_Text template = InventoryElementAmountField?.GetValue(firstElement) as TMP_Text;
                RectTransform templateRect = firstElement?.GetElementRectTransform();
                if (template == null || templateRect == null)
                {
                    return;
                }

                // The first element's position is the origin, matching the origin
                // RepositionElements uses.
                Vector2 origin = templateRect.anchoredPosition;
                _armorLabel = EnsureLabel(_armorLabel,
                    GetEquipmentLabel("Armor & Clothing", "护甲服饰"), gridRoot, template);
                _accessoryLabel = EnsureLabel(_accessoryLabel,
                    GetEquipmentLabel("Accessories", "饰品护符"), gridRoot, template);
                PositionLabel(_armorLabel, templateRect, origin, elementSpace, 1);
                PositionLabel(_accessoryLabel, templateRect, origin, elementSpace, 2);
            }

            /// <summary>
            /// Reuses the label if it is still under this grid root. Otherwise a new copy of the
            /// template is made and styled.
            /// </summary>
            private static TMP_Text EnsureLabel(TMP_Text label, string text, RectTransform gridRoot, TMP_Text template)
            {
                // A label under a different root, such as one left from a rebuilt grid, is
                // destroyed and made again.
                if (label != null && label.transform.parent != gridRoot)
                {
                    UnityEngine.Object.Destroy(label.gameObject);
                    label = null;
                }

                if (label == null)
                {
                    GameObject labelObject = UnityEngine.Object.Instantiate(template.gameObject, gridRoot, false);
                    labelObject.name = "MyFirstMod_" + text;
                    label = labelObject.GetComponent<TMP_Text>();
                }

                if (label != null)
                {
                    label.gameObject.SetActive(true);
                    label.enabled = true;
                    label.text = text;
                    label.raycastTarget = false;
                    label.alignment = TextAlignmentOptions.MidlineLeft;
                    label.textWrappingMode = TextWrappingModes.NoWrap;
                    Color color = label.color;
                    // Alpha is forced to 1, so the label shows fully even if the cloned amount
                    // text was faded.
                    label.color = new Color(color.r, color.g, color.b, 1f);
                }

                return label;
            }

            /// <summary>
            /// The label takes the template's anchors and pivot, spans four slots, and starts at
            /// column 4 of the given drawn row.
            /// </summary>
            private static void PositionLabel(TMP_Text label, RectTransform templateRect, Vector2 origin,
                float elementSpace, int row)
            {
                if (label == null || templateRect == null)
                {
                    return;
                }

                RectTransform rect = label.rectTransform;
                rect.anchorMin = templateRect.anchorMin;
                rect.anchorMax = templateRect.anchorMax;
                rect.pivot = templateRect.pivot;
                rect.localScale = Vector3.one;
                rect.localRotation = Quaternion.identity;
                rect.sizeDelta = new Vector2(elementSpace * ArmorSlotCount, elementSpace);
                // Example: drawn row 1 places the label four slots right of and one slot below the
                // first element.
                rect.anchoredPosition = origin + new Vector2(elementSpace * ArmorSlotCount, -elementSpace * row);
            }

            /// <summary>
            /// Places each element at origin plus its drawn cell times the element spacing, with
            /// rows going downward.
            /// </summary>
            private static void RepositionElements(Component grid, float elementSpace)
            {
                if (!(ElementsField?.GetValue(grid) is IList elements) || elements.Count == 0)
                {
                    return;
                }

                Inventory inventory = InventoryField?.GetValue(grid) as Inventory;
                if (inventory == null)
                {
                    return;
                }

                InventoryElement firstElement = elements[0] as InventoryElement;
                RectTransform firstRect = firstElement?.GetElementRectTransform();
                if (firstRect == null)
                {
                    return;
                }

                Vector2 origin = firstRect.anchoredPosition;
                for (int index = 0; index < elements.Count; index++)
                {
                    InventoryElement element = elements[index] as InventoryElement;
                    RectTransform rect = element?.GetElementRectTransform();
                    if (rect == null)
                    {
                        continue;
                    }

                    // The drawn cell comes from the element's list index, which matches the
                    // inventory cell order the click patches rely on.
                    Vector2i storedPosition = GetLayoutPosition(index, inventory);
                    rect.anchoredPosition = origin +
                        new Vector2(storedPosition.x * elementSpace, -storedPosition.y * elementSpace);
                }
            }
        }
    }
}
