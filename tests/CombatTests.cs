using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BetterBeginnings.Tests
{
    public class CombatTests
    {
        private static Character Monster => TestWorld.Monster.GetComponent<Character>();

        private static HitData Blow(float damage = 10f) => new HitData { m_damage = damage, m_attacker = Monster };

        /// <summary>
        /// Picks the item up and uses it as the hotbar does (weapons go to the hands, trinkets to
        /// an accessory slot).
        /// </summary>
        private static void Wield(Player player, string name)
        {
            player.UseItem(player.GetInventory(), TestWorld.Give(player, name), false);
        }

        /// <summary>
        /// The plug-in's log lines written while the action runs.
        /// </summary>
        private static string Log(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }

            return log.ToString();
        }

        /// <summary>
        /// Stamina spent by a move started now and the frames of the given seconds.
        /// </summary>
        private static float Cost(Player player, Action move, float seconds = 0.6f)
        {
            float before = player.GetStamina();
            move();
            FrameLoop.RunFor(seconds);
            player.m_run = false;
            player.m_moveDir = Vector3.zero;
            return before - player.GetStamina();
        }

        private static float[] MoveCosts(Player player)
        {
            return new[]
            {
                Cost(player, () => { player.m_moveDir = new Vector3(0f, 0f, 1f); player.m_run = true; }),
                Cost(player, () => player.Jump()),
                Cost(player, player.Dodge)
            };
        }

        private static void AssertAllCost(Player player) => Assert.All(MoveCosts(player), cost => Assert.True(cost > 0f));

        private static void AssertFree(Player player) => Assert.Equal(new[] { 0f, 0f, 0f }, MoveCosts(player));

        /// <summary>
        /// J2: one hit with each weapon class, melee and (two-handed) area, adds the attack's
        /// base adrenaline times the class multiplier and logs it.
        /// </summary>
        [Fact]
        public void WeaponHitGainsAdrenalineByClass()
        {
            Player player = TestWorld.FreshPlayer();
            Wield(player, "TrinketGreater");
            foreach ((string name, float multiplier) in new[] { ("Knife", 2f), ("Sword", 2.5f), ("Club", 3f), ("Atgeir", 3.5f), ("Battleaxe", 4f), ("Pickaxe", 1f) })
            {
                Wield(player, name);
                float before = player.GetAdrenaline();
                string log = Log(() => Assert.True(player.StartAttack()));
                Assert.Contains($"血怒攻击事件: weapon={player.m_rightItem.m_shared.m_name}", log);
                Assert.Contains($"multiplier={multiplier:F2}", log);
                Assert.Equal(before + player.m_rightItem.m_shared.m_attack.m_attackAdrenaline * multiplier, player.GetAdrenaline(), 3);
            }
        }

        /// <summary>
        /// J3: a block with the shield worn gives twice the block's base; with the shield off, a
        /// parry with the sword gives the parry's base once.
        /// </summary>
        [Fact]
        public void ShieldBlockAndWeaponParryGainAdrenaline()
        {
            Player player = TestWorld.FreshPlayer();
            Wield(player, "TrinketGreater");
            Wield(player, "Sword");
            ItemDrop.ItemData shield = TestWorld.Give(player, "Shield");
            player.UseItem(player.GetInventory(), shield, false);
            player.SetBlocking(true);
            FrameLoop.RunFor(0.5f);
            Assert.Contains("血怒格挡事件: blocker=$item_shield, base=1.000, multiplier=2.00", Log(() => player.Damage(Blow())));
            Assert.Equal(2f, player.GetAdrenaline());

            player.UseItem(player.GetInventory(), shield, false);
            player.SetBlocking(true);
            Assert.Contains("血怒格挡事件: blocker=$item_sword, base=2.000, multiplier=1.00", Log(() => player.Damage(Blow())));
            Assert.Equal(4f, player.GetAdrenaline());
        }

        /// <summary>
        /// J2, J3, J5 are the local player's: another player's hit is not scaled, its block keeps
        /// multiplier 1, and its attack keeps the cost check.
        /// </summary>
        [Fact]
        public void OtherPlayersKeepTheGameRules()
        {
            TestWorld.FreshPlayer();
            Player peer = Game.SpawnPlayer(new Vector3(2f, 0f, 0f), false);
            try
            {
                Wield(peer, "Knife");
                Wield(peer, "Shield");
                Assert.DoesNotContain("血怒攻击事件", Log(() => Assert.True(peer.StartAttack())));
                peer.SetBlocking(true);
                Assert.Contains("blocker=$item_shield, base=2.000, multiplier=1.00", Log(() => peer.Damage(Blow())));
                peer.UseStamina(peer.GetStamina() - 1f);
                Assert.False(peer.StartAttack());
            }
            finally
            {
                UnityEngine.Object.Destroy(peer.gameObject);
            }
        }

        /// <summary>
        /// J4: each write logs its entry and result; the state line comes once after a change and
        /// not again while nothing changes.
        /// </summary>
        [Fact]
        public void AdrenalineWritesAndChangedStateAreLogged()
        {
            Player player = TestWorld.FreshPlayer();
            Wield(player, "TrinketGreater");
            Wield(player, "Knife");
            // The HUD may follow the new maximum a frame after the plug-in samples it.
            FrameLoop.RunFor(2f);
            string log = Log(() =>
            {
                player.StartAttack();
                FrameLoop.RunFor(2.5f);
            });
            Assert.Contains("血怒写入入口命中: amount=2.000, before=0.000, max=50.000", log);
            Assert.Contains("血怒写入结果: amount=2.000, before=0.000, after=2.000, max=50.000", log);
            Assert.Contains("血怒诊断: 当前=2.00, 最大=50.00", Assert.Single(log.Split('\n'), line => line.Contains("血怒诊断")));
            Assert.DoesNotContain("血怒诊断", Log(() => FrameLoop.RunFor(2f)));
        }

        /// <summary>
        /// J5: with stamina below the club's cost an attack still starts; at zero it does not.
        /// </summary>
        [Fact]
        public void AttackStartsWithAnyStaminaAboveZero()
        {
            Player player = TestWorld.FreshPlayer();
            Wield(player, "Club");
            float cost = player.m_rightItem.m_shared.m_attack.m_attackStamina;
            while (player.GetStamina() >= cost)
                Assert.True(player.StartAttack());

            Assert.True(player.GetStamina() > 0f);
            Assert.True(player.StartAttack());
            Assert.Equal(0f, player.GetStamina());
            Assert.False(player.StartAttack());
        }

        /// <summary>
        /// J6: running, jumping and dodging are free out of combat; the hook jump keeps its own
        /// check; each of the four marks makes them cost until the window ends; a blow without an
        /// attacker or a target without alert marks nothing; swimming or above 40% of the carry
        /// weight they cost.
        /// </summary>
        [Fact]
        public void MovementIsFreeOnlyOutOfCombatAndLightlyLoaded()
        {
            Player player = TestWorld.FreshPlayer();
            AssertFree(player);
            player.UseStamina(95f);
            player.Jump(true);
            Assert.True(player.IsOnGround());
            player.Jump();
            Assert.False(player.IsOnGround());
            Assert.Equal(5f, player.GetStamina());
            FrameLoop.RunFrame(20f);

            Wield(player, "Knife");
            player.Damage(new HitData { m_damage = 1f });
            player.RPC_OnTargeted(0L, true, false);
            AssertFree(player);
            foreach (Action mark in new Action[]
            {
                () => player.RPC_OnTargeted(0L, true, true),
                () => player.Damage(Blow(1f)),
                () => player.StartAttack(),
                () => TestWorld.Monster.SetTarget(player)
            })
            {
                mark();
                AssertAllCost(player);
                FrameLoop.RunFrame(11f);
                AssertFree(player);
            }

            player.DropItem(player.GetInventory(), player.m_rightItem, 1);
            player.m_swimming = true;
            AssertAllCost(player);
            player.m_swimming = false;
            FrameLoop.RunFrame(11f);
            TestWorld.Give(player, "Stone", 50);
            TestWorld.Give(player, "Stone", 10);
            AssertFree(player);
            TestWorld.Give(player, "Stone");
            AssertAllCost(player);
        }

        /// <summary>
        /// Combat ends 10 s after the last mark: a monster's target, held for a moment after its
        /// alert, moves the window of an earlier blow past its alert's own 10 s.
        /// </summary>
        [Fact]
        public void CombatWindowEndsTenSecondsAfterTheLastMark()
        {
            Player player = TestWorld.FreshPlayer();
            player.Damage(Blow(1f));
            FrameLoop.RunFor(5f);
            TestWorld.Monster.SetTarget(player);
            FrameLoop.RunFor(10.3f);
            Assert.True(Cost(player, player.Dodge, FrameLoop.FrameTime) > 0f);
            FrameLoop.RunFor(0.3f);
            Assert.Equal(0f, Cost(player, player.Dodge, FrameLoop.FrameTime));
        }

        /// <summary>
        /// J7: over the maximum carry weight, standing still regenerates stamina and walking does
        /// not.
        /// </summary>
        [Fact]
        public void EncumberedRegenerationStopsOnlyWhileMoving()
        {
            Player player = TestWorld.FreshPlayer();
            for (int stack = 0; stack < 4; stack++)
                TestWorld.Give(player, "Stone", 50);
            player.UseStamina(50f);
            FrameLoop.RunFor(2f);
            float standing = player.GetStamina();
            Assert.True(standing > 50f);
            player.m_moveDir = new Vector3(0f, 0f, 1f);
            FrameLoop.RunFor(2f);
            Assert.Equal(standing, player.GetStamina());
        }

        /// <summary>
        /// J8: the hide-hands key hides sword and shield, and shows them again, with no animation.
        /// </summary>
        [Fact]
        public void HolsterAndUnholsterTriggerNoAnimation()
        {
            Player player = TestWorld.FreshPlayer();
            Wield(player, "Sword");
            Wield(player, "Shield");
            ItemDrop.ItemData sword = player.m_rightItem;
            ItemDrop.ItemData shield = player.m_leftItem;
            int triggers = player.m_zanim.m_triggers.Count;
            ZInput.PressButton("Hide");
            FrameLoop.RunFrame();
            Assert.Null(player.m_rightItem);
            Assert.Null(player.m_leftItem);
            ZInput.PressButton("Hide");
            FrameLoop.RunFrame();
            Assert.Same(sword, player.m_rightItem);
            Assert.Same(shield, player.m_leftItem);
            Assert.Equal(triggers, player.m_zanim.m_triggers.Count);
        }
    }
}
