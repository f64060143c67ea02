using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

namespace BetterBeginnings.Tests
{
    /// <summary>
    /// J12-J14: the dedicated row of four armour and four accessory slots, driven through the
    /// inventory window's grid clicks, item use and the inventory's own calls. Storage row 4 is
    /// the dedicated row of the 8x4 inventory.
    /// </summary>
    public class InventoryTests
    {
        private static InventoryGrid Grid => InventoryGui.instance.m_playerGrid;

        private static InventoryElement Element(int x, int y) => Grid.GetElements()[y * 8 + x];

        private static void Drag(int x, int y, int toX, int toY)
        {
            Grid.OnLeftClick(Element(x, y));
            Grid.OnLeftClick(Element(toX, toY));
            FrameLoop.RunFrame();
        }

        private static void Click(int x, int y)
        {
            Grid.OnRightClick(Element(x, y));
            FrameLoop.RunFrame();
        }

        private static void Use(Player player, ItemDrop.ItemData item)
        {
            player.UseItem(player.GetInventory(), item, false);
            FrameLoop.RunFrame();
        }

        /// <summary>
        /// The slot where element INDEX is drawn, in slot spaces from the first element.
        /// </summary>
        private static Vector2i Drawn(int index)
        {
            Vector2 position = Grid.GetElements()[index].GetElementRectTransform().anchoredPosition;
            return new Vector2i((int)Math.Round(position.x / Grid.m_elementSpace), (int)Math.Round(-position.y / Grid.m_elementSpace));
        }

        private static ItemDrop.ItemData Fresh(string prefabName) =>
            ObjectDB.instance.GetItemPrefab(prefabName).GetComponent<ItemDrop>().m_itemData.Clone();

        private static Vector2i FindEmptySlot(Inventory inventory, bool topFirst) =>
            (Vector2i)typeof(Inventory).GetMethod("FindEmptySlot", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(inventory, new object[] { topFirst });

        private static string[] Effects(Player player) => player.GetSEMan().GetStatusEffects().Select(effect => effect.name).ToArray();

        private static string[] Texts() => Grid.m_gridRoot.GetComponentsInChildren<TMP_Text>().Select(text => text.text).ToArray();

        /// <summary>
        /// J12: one extra storage row, drawn as two rows of four under the first row, the panel two
        /// slot spaces taller, labels that follow the language, and clicks mapped back to storage.
        /// </summary>
        [Fact]
        public void DedicatedRowIsDrawnUnderTheFirstRowWithLabelsAndClicksMapBack()
        {
            Player player = TestWorld.FreshPlayer();
            Assert.Equal(5, player.GetInventory().GetHeight());
            Assert.Equal(new Vector2i(0, 3), Drawn(8));
            Assert.Equal(new Vector2i(0, 1), Drawn(32));
            Assert.Equal(new Vector2i(0, 2), Drawn(36));
            Assert.Equal(new Vector2i(7, 5), Drawn(31));
            InventoryGui gui = InventoryGui.instance;
            Assert.Equal(gui.m_playerHeight + 2 * gui.m_invGridHeight, gui.m_player.sizeDelta.y);
            Assert.Equal(new Vector2i(1, 4), Grid.GetButtonPos(Grid.GetElements()[33].gameObject));

            Assert.Contains("Armor & Clothing", Texts());
            Assert.Contains("Accessories", Texts());
            try
            {
                Localization.instance.SetLanguage("Chinese");
                Assert.Contains("护甲服饰", Texts());
                Assert.Contains("饰品护符", Texts());
            }
            finally
            {
                Localization.instance.SetLanguage("English");
            }

            Assert.Contains("Armor & Clothing", Texts());
        }

        /// <summary>
        /// J12: only the local player's inventory gets the extra row; SetHeight on it keeps one
        /// extra row and moves worn items to the new dedicated row.
        /// </summary>
        [Fact]
        public void OtherInventoriesKeepTheirShapeAndSetHeightMovesTheDedicatedRow()
        {
            Player player = TestWorld.FreshPlayer();
            Inventory chest = new Inventory("Chest", null, 8, 5);
            Assert.True(chest.AddItem(Fresh("Sword"), 1, 1, 4, false));
            Assert.Equal(new Vector2i(0, 4), FindEmptySlot(chest, false));
            Assert.Equal(5, chest.GetHeight());

            ItemDrop.ItemData helmet = TestWorld.Give(player, "Helmet");
            ItemDrop.ItemData wishbone = TestWorld.Give(player, "Wishbone");
            Use(player, helmet);
            Use(player, wishbone);
            player.GetInventory().SetHeight(5);
            FrameLoop.RunFrame();
            Assert.Equal(6, player.GetInventory().GetHeight());
            Assert.Equal(new Vector2i(0, 5), helmet.m_gridPos);
            Assert.Equal(new Vector2i(4, 5), wishbone.m_gridPos);
            Assert.True(player.IsItemEquiped(helmet));
            Assert.True(player.IsItemEquiped(wishbone));
            Assert.Equal(new Vector2i(0, 1), Drawn(40));
            Assert.Equal(new Vector2i(0, 6), Drawn(32));
        }

        /// <summary>
        /// J13: armour slots take only armour and clothing, accessory slots only accessories, by
        /// drag and drop and by AddItem at a position; an accepted AddItem is worn at once.
        /// </summary>
        [Fact]
        public void WrongCategoriesAreRefusedOnDropAndAdd()
        {
            Player player = TestWorld.FreshPlayer();
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData sword = TestWorld.Give(player, "Sword");
            ItemDrop.ItemData helmet = TestWorld.Give(player, "Helmet");
            Drag(0, 0, 1, 4);
            Drag(1, 0, 5, 4);
            Assert.Equal(new Vector2i(0, 0), sword.m_gridPos);
            Assert.Equal(new Vector2i(1, 0), helmet.m_gridPos);
            Assert.False(player.IsItemEquiped(helmet));

            Assert.False(inventory.AddItem(Fresh("Sword"), 1, 1, 4, false));
            Assert.False(inventory.AddItem(Fresh("Helmet"), 1, 5, 4, false));
            Assert.Equal(2, inventory.NrOfItems());
            ItemDrop.ItemData added = Fresh("Helmet");
            Assert.True(inventory.AddItem(added, 1, 2, 4, false));
            Assert.Same(added, inventory.GetItemAt(2, 4));
            Assert.True(player.IsItemEquiped(added));
        }

        /// <summary>
        /// J13: with two trinkets in accessory slots, a third dropped on a free accessory slot
        /// takes the second one's slot and the second goes back to the bag, taken off.
        /// </summary>
        [Fact]
        public void AThirdTrinketReplacesTheSecond()
        {
            Player player = TestWorld.FreshPlayer();
            ItemDrop.ItemData first = TestWorld.Give(player, "TrinketLesser");
            ItemDrop.ItemData second = TestWorld.Give(player, "TrinketGreater");
            ItemDrop.ItemData third = TestWorld.Give(player, "TrinketLesser");
            Use(player, first);
            Use(player, second);
            Assert.Equal(new Vector2i(5, 4), second.m_gridPos);

            Drag(2, 0, 7, 4);
            Assert.Equal(new Vector2i(4, 4), first.m_gridPos);
            Assert.Equal(new Vector2i(5, 4), third.m_gridPos);
            Assert.Equal(new Vector2i(2, 0), second.m_gridPos);
            Assert.Null(player.GetInventory().GetItemAt(7, 4));
            Assert.True(player.IsItemEquiped(third));
            Assert.False(player.IsItemEquiped(second));
        }

        /// <summary>
        /// J13: special slots are never offered as empty slots, so with every ordinary slot full
        /// the next pickup is refused though the special slots are free.
        /// </summary>
        [Fact]
        public void FullOrdinarySlotsRefuseNewItemsThoughSpecialSlotsAreFree()
        {
            Player player = TestWorld.FreshPlayer();
            Inventory inventory = player.GetInventory();
            for (int slot = 0; slot < 32; slot++)
                TestWorld.Give(player, "Stone", 50);

            Assert.Equal(new Vector2i(-1, -1), FindEmptySlot(inventory, true));
            Assert.Equal(new Vector2i(-1, -1), FindEmptySlot(inventory, false));
            ItemDrop drop = ItemDrop.DropItem(Fresh("Helmet"), 1, player.transform.position);
            Assert.False(drop.CanPickup(false));
            Assert.False(player.Pickup(drop.gameObject));
            Assert.Equal(32, inventory.NrOfItems());
            Assert.True(Enumerable.Range(0, 8).All(x => inventory.GetItemAt(x, 4) == null));
        }

        /// <summary>
        /// J14: a helmet dropped into an armour slot is worn; dragged out to the bag it is taken off.
        /// </summary>
        [Fact]
        public void ArmourDroppedInASlotIsWornAndTakenOffWhenDraggedOut()
        {
            Player player = TestWorld.FreshPlayer();
            ItemDrop.ItemData helmet = TestWorld.Give(player, "Helmet");
            Drag(0, 0, 2, 4);
            Assert.Equal(new Vector2i(2, 4), helmet.m_gridPos);
            Assert.Same(helmet, player.m_helmetItem);

            Drag(2, 4, 3, 1);
            Assert.Equal(new Vector2i(3, 1), helmet.m_gridPos);
            Assert.Null(player.m_helmetItem);
            Assert.False(helmet.m_equipped);
        }

        /// <summary>
        /// J14: a right click on an armour or accessory slot takes the item off in place or puts
        /// it on; an item turned off stays off over the next redraws.
        /// </summary>
        [Fact]
        public void RightClickTogglesInPlaceAndTheChoiceSurvivesRedraws()
        {
            Player player = TestWorld.FreshPlayer();
            ItemDrop.ItemData helmet = TestWorld.Give(player, "Helmet");
            ItemDrop.ItemData belt = TestWorld.Give(player, "Belt");
            Use(player, helmet);
            Use(player, belt);
            Assert.True(player.IsItemEquiped(helmet));
            Assert.True(player.IsItemEquiped(belt));

            Click(0, 4);
            Click(4, 4);
            FrameLoop.RunFor(0.5f);
            Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
            Assert.Equal(new Vector2i(4, 4), belt.m_gridPos);
            Assert.False(player.IsItemEquiped(helmet));
            Assert.False(player.IsItemEquiped(belt));
            Assert.DoesNotContain(belt.m_shared.m_equipStatusEffect.name, Effects(player));

            Click(0, 4);
            Click(4, 4);
            Assert.True(player.IsItemEquiped(helmet));
            Assert.True(player.IsItemEquiped(belt));
        }

        /// <summary>
        /// J14: using armour from the bag puts it in the slot of its kind, or else the first free
        /// armour slot, and wears it; the piece it replaces goes to an ordinary slot, taken off.
        /// </summary>
        [Fact]
        public void UseMovesArmourIntoItsSlotAndStoresTheReplacedPiece()
        {
            Player player = TestWorld.FreshPlayer();
            ItemDrop.ItemData helmet = TestWorld.Give(player, "Helmet");
            ItemDrop.ItemData oldChest = TestWorld.Give(player, "Chest");
            ItemDrop.ItemData newChest = TestWorld.Give(player, "Chest");
            Use(player, helmet);
            Use(player, oldChest);
            Assert.Equal(new Vector2i(1, 4), oldChest.m_gridPos);
            Assert.Same(oldChest, player.m_chestItem);

            Use(player, newChest);
            Assert.Equal(new Vector2i(1, 4), newChest.m_gridPos);
            Assert.Same(newChest, player.m_chestItem);
            Assert.True(oldChest.m_gridPos.y < 4);
            Assert.False(oldChest.m_equipped);
            Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
        }

        /// <summary>
        /// J14: using an accessory from the bag moves it into an accessory slot and wears it;
        /// using it there moves it back to the bag, taken off.
        /// </summary>
        [Fact]
        public void UseMovesAccessoriesIntoAndOutOfTheirSlots()
        {
            Player player = TestWorld.FreshPlayer();
            ItemDrop.ItemData belt = TestWorld.Give(player, "Belt");
            Use(player, belt);
            Assert.Equal(new Vector2i(4, 4), belt.m_gridPos);
            Assert.True(player.IsItemEquiped(belt));
            Assert.Contains(belt.m_shared.m_equipStatusEffect.name, Effects(player));

            Use(player, belt);
            Assert.True(belt.m_gridPos.y < 4);
            Assert.False(player.IsItemEquiped(belt));
            Assert.DoesNotContain(belt.m_shared.m_equipStatusEffect.name, Effects(player));
        }

        /// <summary>
        /// J14: on spawn, armour and accessories left in the old row 1 move to the dedicated row
        /// and are worn, and an item that does not belong in a special slot goes to the bag. Once
        /// the dedicated row is in use, a spare helmet kept in row 1 stays there on a later spawn.
        /// </summary>
        [Fact]
        public void SpawnMovesTheOldRowAndMisplacedItems()
        {
            Player player = TestWorld.FreshPlayer();
            ItemDrop.ItemData helmet = TestWorld.Give(player, "Helmet");
            ItemDrop.ItemData wishbone = TestWorld.Give(player, "Wishbone");
            Drag(0, 0, 0, 1);
            Drag(1, 0, 5, 1);
            ItemDrop.ItemData sword = Fresh("Sword");
            Assert.True(player.GetInventory().AddItem(sword, 1, 2, 4, true));
            Assert.False(player.IsItemEquiped(helmet));

            player.OnSpawned(false);
            FrameLoop.RunFrame();
            Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
            Assert.Equal(new Vector2i(5, 4), wishbone.m_gridPos);
            Assert.True(player.IsItemEquiped(helmet));
            Assert.True(player.IsItemEquiped(wishbone));
            Assert.True(sword.m_gridPos.y < 4);

            ItemDrop.ItemData spare = TestWorld.Give(player, "Helmet");
            Drag(spare.m_gridPos.x, spare.m_gridPos.y, 0, 1);
            player.OnSpawned(false);
            FrameLoop.RunFrame();
            Assert.Equal(new Vector2i(0, 1), spare.m_gridPos);
            Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
            Assert.True(player.IsItemEquiped(helmet));
        }
    }
}
