using System.IO;
using BetterBeginnings;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterBeginnings.Tests
{
    /// <summary>
    /// Harmony's patches are process-wide, so every test shares one start of the world and the
    /// plug-in, made as the example makes it. Each test then takes a fresh local player.
    /// </summary>
    internal static class TestWorld
    {
        private static Plugin _plugin;

        internal static Plugin Plugin
        {
            get
            {
                Start();
                return _plugin;
            }
        }

        internal static void Start()
        {
            if (_plugin != null)
                return;

            string config = Path.Combine("BepInEx", "config", "com.belrovia.betterbeginnings.cfg");
            if (File.Exists(config))
                File.Delete(config);
            Game.StartWorld();
            _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            FrameLoop.RunFor(0.5f);
        }

        /// <summary>
        /// The old local player is removed and a new one spawns with an empty inventory, out of
        /// combat.
        /// </summary>
        internal static Player FreshPlayer()
        {
            Start();
            Object.Destroy(Player.m_localPlayer.gameObject);
            Player player = Game.SpawnPlayer(Vector3.zero, true);
            player.OnSpawned(false);
            FrameLoop.RunFrame(11f);
            FrameLoop.RunFrame();
            return player;
        }

        /// <summary>
        /// Puts an item of the catalogue into the player's inventory as a pickup does.
        /// </summary>
        internal static ItemDrop.ItemData Give(Player player, string prefabName, int amount = 1)
        {
            ItemDrop.ItemData template = ObjectDB.instance.GetItemPrefab(prefabName).GetComponent<ItemDrop>().m_itemData;
            ItemDrop drop = ItemDrop.DropItem(template, amount, player.transform.position);
            ItemDrop.ItemData item = drop.m_itemData;
            Assert.True(player.Pickup(drop.gameObject));
            return item;
        }

        internal static MonsterAI Monster => Object.FindFirstObjectByType<MonsterAI>();
    }
}
