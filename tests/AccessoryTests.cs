using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace BetterBeginnings.Tests
{
    /// <summary>
    /// J15-J19: accessories worn side by side, demister lights, trinket activation, the death
    /// loadout and the accessories shared through the player's ZDO.
    /// </summary>
    public class AccessoryTests
    {
        private const string Key = "MyFirstMod_SpecialEquipment";

        private static ItemDrop.ItemData Wear(Player player, string prefab)
        {
            ItemDrop.ItemData item = TestWorld.Give(player, prefab);
            player.UseItem(player.GetInventory(), item, false);
            return item;
        }

        private static string[] Effects(Character character) => character.GetSEMan().GetStatusEffects().Select(effect => effect.name).ToArray();

        private static SE_Demister Clone(Character character, int slot) => character.GetSEMan().GetStatusEffects()
            .OfType<SE_Demister>().Single(effect => effect.name == "MyFirstMod_SE_Demister_Slot" + slot);

        private static float Range(SE_Demister demister) => demister.GetBall().GetComponentInChildren<ParticleSystemForceField>().endRange;

        private static void RightClick(int x, int y)
        {
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            grid.OnRightClick(grid.GetElements()[y * 8 + x]);
        }

        private static void Drag(ItemDrop.ItemData item, int x, int y)
        {
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            grid.OnLeftClick(grid.GetElements()[item.m_gridPos.y * 8 + item.m_gridPos.x]);
            grid.OnLeftClick(grid.GetElements()[y * 8 + x]);
        }

        private static byte[] State(params (int Slot, string Prefab)[] entries)
        {
            ZPackage package = new ZPackage();
            package.Write((byte)1);
            package.Write((byte)entries.Length);
            foreach ((int slot, string prefab) in entries)
            {
                package.Write((byte)slot);
                package.Write(prefab);
                package.Write(0);
                package.Write(1);
            }

            return package.GetArray();
        }

        /// <summary>
        /// J15: a wishbone, a belt and a demister are worn together with their effects, weights and
        /// modifiers, outside the native utility field; two trinkets give the larger maximum.
        /// </summary>
        [Fact]
        public void SeveralAccessoriesAreWornTogether()
        {
            Player player = TestWorld.FreshPlayer();
            ItemDrop.ItemData[] items = { Wear(player, "Wishbone"), Wear(player, "Belt"), Wear(player, "Demister") };
            FrameLoop.RunFrame();

            Assert.Contains("SE_Wishbone", Effects(player));
            Assert.Contains("SE_BeltStrength", Effects(player));
            Assert.Contains("MyFirstMod_SE_Demister_Slot3", Effects(player));
            Assert.Equal(1.8f, player.GetEquipmentWeight(), 3);
            float[] modifiers = (float[])typeof(Player).GetField("m_equipmentModifierValues", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player);
            Assert.Equal(new[] { -0.1f, -0.1f, -0.1f }, new[] { modifiers[2], modifiers[6], modifiers[7] });
            Assert.All(items, item => Assert.True(player.IsItemEquiped(item) && player.IsItemTypeEquiped(item)));
            Assert.Null(player.m_utilityItem);

            player = TestWorld.FreshPlayer();
            Wear(player, "TrinketGreater");
            Wear(player, "TrinketLesser");
            FrameLoop.RunFrame();
            Assert.Equal(50f, player.GetMaxAdrenaline());
            Assert.Null(player.m_trinketItem);
        }

        /// <summary>
        /// J16: the four slot clones are registered once, have their own name hashes, and
        /// replace the native demister effect; the first worn demister is primary, the others dark,
        /// and the balls drift apart within the maximum speed.
        /// </summary>
        [Fact]
        public void DemistersGetSlotClonesWithOnePrimary()
        {
            StatusEffect native = ObjectDB.instance.m_StatusEffects.Single(effect => effect.name == "SE_Demister");
            native.NameHash();
            ObjectDB.instance.m_StatusEffects.RemoveAll(effect => effect.name.StartsWith("MyFirstMod_SE_Demister_Slot"));
            ObjectDB.instance.UpdateRegisters();
            ObjectDB.instance.UpdateRegisters();
            var clones = ObjectDB.instance.m_StatusEffects.Where(effect => effect.name.StartsWith("MyFirstMod_SE_Demister_Slot")).ToList();
            Assert.Equal(4, clones.Count);
            Assert.Equal(5, clones.Append(native).Select(effect => effect.NameHash()).Distinct().Count());

            Player player = TestWorld.FreshPlayer();
            ItemDrop.ItemData first = TestWorld.Give(player, "Demister");
            ItemDrop.ItemData second = TestWorld.Give(player, "Demister");
            Drag(first, 5, 4);
            Drag(second, 4, 4);
            FrameLoop.RunFrame();
            Assert.Equal(new[] { "MyFirstMod_SE_Demister_Slot1", "MyFirstMod_SE_Demister_Slot2" }, Effects(player).OrderBy(name => name));
            SE_Demister primary = Clone(player, 2), other = Clone(player, 1);
            Assert.Equal(25.5f, Range(primary));
            Assert.Equal(0f, Range(other));

            Vector3 start = primary.GetBall().transform.position;
            for (int frame = 0; frame < 150; frame++)
            {
                FrameLoop.RunFrame();
                Assert.True(primary.GetBallVelocity().magnitude <= primary.m_ballMaxSpeed + 1e-4f);
                Assert.True(other.GetBallVelocity().magnitude <= other.m_ballMaxSpeed + 1e-4f);
            }

            Assert.NotEqual(start, primary.GetBall().transform.position);
            Assert.NotEqual(primary.GetBallVelocity(), other.GetBallVelocity());
            Assert.NotEqual(primary.GetBall().transform.position, other.GetBall().transform.position);

            RightClick(5, 4);
            FrameLoop.RunFrame();
            Assert.Equal(new[] { "MyFirstMod_SE_Demister_Slot1" }, Effects(player));
            Assert.Equal(15f, Range(Clone(player, 1)));
        }

        /// <summary>
        /// J17: one trinket fires per fill, the first at its own threshold below the maximum, the
        /// second on the next fill; a fill while both run keeps the bar full.
        /// </summary>
        [Fact]
        public void OneTrinketFiresPerFill()
        {
            Player player = TestWorld.FreshPlayer();
            ItemDrop.ItemData[] trinkets = { Wear(player, "TrinketLesser"), Wear(player, "TrinketGreater") };
            FrameLoop.RunFrame();

            player.AddAdrenaline(20f);
            Assert.Empty(Effects(player));
            player.AddAdrenaline(15f);
            Assert.Equal(new[] { "SE_TrinketLesser" }, Effects(player));
            Assert.Equal(0f, player.GetAdrenaline());

            player.AddAdrenaline(50f);
            Assert.Equal(new[] { "SE_TrinketLesser", "SE_TrinketGreater" }, Effects(player));
            Assert.Equal(0f, player.GetAdrenaline());

            player.AddAdrenaline(50f);
            Assert.Equal(50f, player.GetAdrenaline());
            Assert.All(trinkets, trinket => Assert.True(trinket.m_equipped));
        }

        /// <summary>
        /// J18: the worn helmet and accessory come back to their slots and are worn after death,
        /// respawn and take-all, the one turned off does not; an entry whose item is not there
        /// yet is placed on the next inventory change.
        /// </summary>
        [Fact]
        public void DeathLoadoutReturnsAfterTakeAll()
        {
            Player player = TestWorld.FreshPlayer();
            Wear(player, "Helmet");
            Wear(player, "Wishbone");
            Wear(player, "Demister");
            RightClick(5, 4);
            player.Damage(new HitData { m_damage = player.GetHealth() });
            Player respawned = Player.m_localPlayer;
            Assert.NotSame(player, respawned);
            Assert.Empty(respawned.GetInventory().GetAllItems());

            ItemDrop.ItemData helmet = TestWorld.Give(respawned, "Helmet");
            Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
            Assert.True(respawned.IsItemEquiped(helmet));

            Assert.True(UnityEngine.Object.FindFirstObjectByType<TombStone>().TakeAll(respawned));
            Inventory inventory = respawned.GetInventory();
            ItemDrop.ItemData wishbone = inventory.GetItemAt(4, 4);
            Assert.Equal("$item_wishbone", wishbone?.m_shared.m_name);
            Assert.True(respawned.IsItemEquiped(wishbone));
            ItemDrop.ItemData demister = inventory.GetAllItems().Single(item => item.m_shared.m_name == "$item_demister");
            Assert.False(respawned.IsItemEquiped(demister));
            Assert.Same(helmet, inventory.GetItemAt(0, 4));
            FrameLoop.RunFrame();
            Assert.Equal(new[] { "SE_Wishbone" }, Effects(respawned));
        }

        /// <summary>
        /// J19: the worn accessories are written to the ZDO once; a remote player holding those
        /// bytes wears them as independent items with their effects; its state goes with it.
        /// </summary>
        [Fact]
        public void AccessoriesArePublishedAndAppliedToRemotePlayers()
        {
            Player player = TestWorld.FreshPlayer();
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
            uint revision = zdo.DataRevision;
            Wear(player, "Demister");
            ItemDrop.ItemData wishbone = Wear(player, "Wishbone");
            FrameLoop.RunFor(0.6f);
            Assert.Equal(revision + 1, zdo.DataRevision);
            Assert.Equal(State((0, "Demister"), (1, "Wishbone")), zdo.GetByteArray(Key));

            Player peer = Game.SpawnPlayer(new Vector3(2f, 0f, 0f), false);
            peer.GetComponent<ZNetView>().GetZDO().Set(Key, zdo.GetByteArray(Key));
            FrameLoop.RunFor(0.3f);
            Assert.Equal(new[] { "MyFirstMod_SE_Demister_Slot1", "SE_Wishbone" }, Effects(peer).OrderBy(name => name));
            Assert.True(peer.IsItemTypeEquiped(wishbone));
            Assert.Null(peer.m_utilityItem);
            Assert.Equal(0.8f, peer.GetEquipmentWeight(), 3);
            peer.GetComponent<ZNetView>().GetZDO().Set(Key, State((0, "Demister")));
            FrameLoop.RunFor(0.3f);
            Assert.Equal(new[] { "MyFirstMod_SE_Demister_Slot1" }, Effects(peer));

            Func<bool> tracked = () => typeof(InventoryLayout).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Select(field => field.GetValue(null)).OfType<IDictionary>()
                .Any(map => map.Keys.Cast<object>().Any(key => ReferenceEquals(key, peer)));
            Assert.True(tracked());
            UnityEngine.Object.Destroy(peer.gameObject);
            Assert.False(tracked());
        }

        /// <summary>
        /// J19: bytes with a wrong version, more than four entries, a repeated slot or an early end
        /// are refused, and read again on the next tick; good bytes then apply.
        /// </summary>
        [Fact]
        public void BadNetworkStateIsRefusedAndRetried()
        {
            TestWorld.FreshPlayer();
            Player peer = Game.SpawnPlayer(new Vector3(2f, 0f, 0f), false);
            ZDO zdo = peer.GetComponent<ZNetView>().GetZDO();
            byte[] good = State((0, "Wishbone"));
            byte[] version = (byte[])good.Clone();
            version[0] = 2;
            byte[] cut = good[..^1];
            foreach (byte[] bad in new[] { version, State((0, "Belt"), (1, "Belt"), (2, "Belt"), (3, "Belt"), (3, "Belt")), State((0, "Belt"), (0, "Wishbone")), cut })
            {
                zdo.Set(Key, bad);
                FrameLoop.RunFor(0.3f);
                Assert.Empty(Effects(peer));
            }

            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                FrameLoop.RunFor(0.6f);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.True(log.ToString().Split("EndOfStreamException").Length > 2);
            zdo.Set(Key, good);
            FrameLoop.RunFor(0.3f);
            Assert.Equal(new[] { "SE_Wishbone" }, Effects(peer));
            UnityEngine.Object.Destroy(peer.gameObject);
        }
    }
}
