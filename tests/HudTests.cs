using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BetterBeginnings.Tests
{
    /// <summary>
    /// J10 (the stamina bar beside the health bar), J11 (virtual health: tracked, restored, drawn,
    /// published) and J9 (weapon switch without animation).
    /// </summary>
    public class HudTests
    {
        private static Hud Hud => Object.FindFirstObjectByType<Hud>();

        private static Image Overlay => Hud.m_healthBarRoot.Find("VirtualHealth").GetComponent<Image>();

        private static float Pool => VirtualHealthTracker.GetVirtualHealth();

        private static void Hit(Player player, float damage)
        {
            player.Damage(new HitData { m_damage = damage, m_attacker = TestWorld.Monster.GetComponent<Character>() });
        }

        /// <summary>
        /// Bounds of the rect's corners in the given space, or on screen (world x, y) without one.
        /// </summary>
        private static Rect Bounds(Transform transform, Transform space = null)
        {
            Vector3[] corners = new Vector3[4];
            ((RectTransform)transform).GetWorldCorners(corners);
            Vector3[] points = corners.Select(corner => space == null ? corner : space.InverseTransformPoint(corner)).ToArray();
            return Rect.MinMaxRect(points.Min(p => p.x), points.Min(p => p.y), points.Max(p => p.x), points.Max(p => p.y));
        }

        /// <summary>
        /// The stamina root is in the health panel, of the health root's size, 8 right of it and
        /// centred on it; the guardian-power and quick-slot groups start 8 right of it on screen
        /// and keep their spacing of 16.
        /// </summary>
        private static void AssertLaidOut(Hud hud)
        {
            Transform panel = hud.m_healthBarRoot.parent;
            Assert.Same(panel, hud.m_staminaBar2Root.parent);
            Rect health = Bounds(hud.m_healthBarRoot, panel);
            Rect stamina = Bounds(hud.m_staminaBar2Root, panel);
            Assert.Equal(health.size, stamina.size);
            Assert.Equal(health.xMax + 8f, stamina.xMin, 3);
            Assert.Equal(health.center.y, stamina.center.y, 3);

            Rect gp = Bounds(hud.m_gpRoot);
            Rect slots = Bounds(hud.transform.Find("hudroot/CDEV_QuickSlots"));
            Assert.Equal(Bounds(hud.m_staminaBar2Root).xMax + 8f, Mathf.Min(gp.xMin, slots.xMin), 3);
            Assert.Equal(16f, slots.xMin - gp.xMax, 3);
        }

        /// <summary>
        /// J10: after the plug-in's frames the stamina bar is the health bar's twin beside it, with
        /// the health bar's sprite and text style, its label turned a quarter turn, its fills as
        /// wide as its background, and shown although the game hides it at full stamina. With no
        /// virtual health the overlay is hidden.
        /// </summary>
        [Fact]
        public void StaminaBarIsLaidOutAsTwinOfHealthBar()
        {
            TestWorld.FreshPlayer();
            Hud hud = Hud;
            AssertLaidOut(hud);

            Transform stamina = hud.m_staminaBar2Root.Find("Stamina");
            Assert.Same(hud.m_healthBarRoot.Find("bkg").GetComponent<Image>().sprite, stamina.Find("bkg").GetComponent<Image>().sprite);
            Assert.Equal(hud.m_healthText.fontSize, hud.m_staminaText.fontSize);
            Assert.Equal(270f, hud.m_staminaText.rectTransform.localRotation.eulerAngles.z, 3);
            float width = Bounds(stamina.Find("bkg")).width;
            Assert.Equal(180f, width, 3);
            Assert.Equal(width, Bounds(stamina.Find("stamina_slow/bar")).width, 3);
            Assert.Equal(width, Bounds(stamina.Find("stamina_fast/bar")).width, 3);
            Assert.True(hud.m_staminaAnimator.GetBool("Visible"));
            Assert.False(Overlay.enabled);
        }

        /// <summary>
        /// J10: the game's UpdateGuardianPower puts the group back at its own place when the power
        /// changes; the patch moves it beside the stamina bar again within that call. A new Hud
        /// (the old one gone) gets the layout and an overlay of its own.
        /// </summary>
        [Fact]
        public void GuardianPowerResetIsUndoneAndANewHudIsLaidOutAgain()
        {
            Player player = TestWorld.FreshPlayer();
            Hud hud = Hud;
            try
            {
                player.m_guardianPower = "GP_Eikthyr";
                typeof(Hud).GetMethod("UpdateGuardianPower", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(hud, new object[] { player });
                Assert.Equal("GP_Eikthyr", hud.m_gpName.text);
                Assert.Equal(Bounds(hud.m_staminaBar2Root).xMax + 8f, Bounds(hud.m_gpRoot).xMin, 3);
            }
            finally
            {
                // The power a fresh player has, and a new Hud, so that no later frame puts the
                // group back: the patch would then move the quick slots along with it.
                player.m_guardianPower = "";
                Object.Destroy(hud.gameObject);
                hud = new GameObject("hud", typeof(RectTransform)).AddComponent<Hud>();
                FrameLoop.RunFor(0.5f);
            }

            Assert.Same(hud, Hud);
            AssertLaidOut(hud);
            Assert.NotNull(hud.m_healthBarRoot.Find("VirtualHealth"));
        }

        /// <summary>
        /// J11: a 30 point hit by a monster leaves 15 virtual health, drawn from 0.70 to 0.85 of
        /// the health bar; 10 s after the hit combat ends and 3 s at 5 per second turn it into
        /// real health, after which the overlay hides.
        /// </summary>
        [Fact]
        public void CombatDamageBecomesVirtualHealthDrawnAndRestoredOutOfCombat()
        {
            Player player = TestWorld.FreshPlayer();
            Hit(player, 30f);
            FrameLoop.RunFrame();
            Assert.Equal(15f, Pool, 3);
            RectTransform overlay = Overlay.rectTransform;
            Assert.True(Overlay.enabled);
            Assert.Equal(0.70f, overlay.anchorMin.x, 3);
            Assert.Equal(0.85f, overlay.anchorMax.x, 3);
            Rect bar = Bounds(Hud.m_healthBarRoot);
            Assert.Equal(bar.xMin + bar.width * 0.85f, Bounds(overlay).xMax, 3);

            FrameLoop.RunFor(14f);
            Assert.Equal(85f, player.GetHealth(), 3);
            Assert.Equal(0f, Pool);
            Assert.False(Overlay.enabled);
        }

        /// <summary>
        /// While in combat nothing is restored; a heal from elsewhere shrinks the pool to the
        /// health still missing (max 100, health 90: at most 10).
        /// </summary>
        [Fact]
        public void InCombatNothingIsRestoredAndThePoolCoversOnlyMissingHealth()
        {
            Player player = TestWorld.FreshPlayer();
            Hit(player, 30f);
            FrameLoop.RunFor(5f);
            Assert.Equal(70f, player.GetHealth());
            Assert.Equal(15f, Pool, 3);

            player.Heal(20f);
            FrameLoop.RunFrame();
            Assert.Equal(90f, player.GetHealth());
            Assert.Equal(10f, Pool, 3);
        }

        /// <summary>
        /// A frame without a local player (the dead one gone) empties the pool and forgets the
        /// remembered health, so the next player's first frame counts no drop from the old one's.
        /// </summary>
        [Fact]
        public void NoPlayerClearsThePoolAndTheRememberedHealth()
        {
            Player player = TestWorld.FreshPlayer();
            Hit(player, 30f);
            FrameLoop.RunFrame();
            Assert.Equal(15f, Pool, 3);

            Object.Destroy(player.gameObject);
            FrameLoop.RunFrame();
            Assert.Equal(0f, Pool);

            Player next = Game.SpawnPlayer(Vector3.zero, true);
            next.OnSpawned(false);
            Hit(next, 40f);
            FrameLoop.RunFrame();
            Assert.Equal(0f, Pool);
        }

        /// <summary>
        /// J11: the owner's ZDO gets the pool on the 0.25 s interval, written once for a new value
        /// and not again while it stays the same.
        /// </summary>
        [Fact]
        public void ZdoIsWrittenOnlyWhenTheValueChanges()
        {
            Player player = TestWorld.FreshPlayer();
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
            uint revision = zdo.DataRevision;
            Hit(player, 30f);
            FrameLoop.RunFor(2f);
            Assert.Equal(15f, zdo.GetFloat("MyFirstMod_VirtualHealth"), 3);
            Assert.Equal(revision + 1, zdo.DataRevision);
        }

        /// <summary>
        /// J9: using a sword, then a club, then the club again switches and takes off the weapon
        /// without any equip animation.
        /// </summary>
        [Fact]
        public void WeaponSwitchThroughUseTriggersNoEquipAnimation()
        {
            Player player = TestWorld.FreshPlayer();
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData sword = TestWorld.Give(player, "Sword");
            ItemDrop.ItemData club = TestWorld.Give(player, "Club");
            player.UseItem(inventory, sword, false);
            Assert.Same(sword, player.m_rightItem);
            player.UseItem(inventory, club, false);
            Assert.Same(club, player.m_rightItem);
            player.UseItem(inventory, club, false);
            Assert.Null(player.m_rightItem);
            Assert.Empty(player.m_zanim.m_triggers);
        }
    }
}
