using UnityEngine;

namespace BetterBeginnings
{
    /// <summary>
    /// Keeps the local player's virtual health pool: a share of each health loss, given back as
    /// real health while out of combat.
    /// </summary>
    internal static class VirtualHealthTracker
    {
        private static float _virtualHealth;
        private static float _lastHealth;
        private static bool _hasLastHealth;

        /// <summary>
        /// Runs every frame with the local player. Example: max 100, health 100 -> 70 with share
        /// 0.5 gives a pool of 30 x 0.5 = 15. Once out of combat at 5 per second, 3 seconds later
        /// health is 85 and the pool is 0.
        /// </summary>
        internal static void Update(Player player)
        {
            // No player or a dead one starts over: the pool is emptied and the next player's
            // health is read fresh rather than compared with this one's.
            if (player == null || player.IsDead())
            {
                _virtualHealth = 0f;
                _hasLastHealth = false;
                return;
            }

            float health = player.GetHealth();
            if (_hasLastHealth && health < _lastHealth)
            {
                _virtualHealth += (_lastHealth - health) * VirtualHealthConfig.DamageToVirtualHealthRatio.Value;
            }

            // The pool only covers missing health: at max 100 and health 90 it holds at most 10.
            _virtualHealth = Mathf.Min(_virtualHealth, Mathf.Max(0f, player.GetMaxHealth() - health));

            if (!CombatStateTracker.IsInCombat() && _virtualHealth > 0f)
            {
                // At 5 per second and a 0.02 s frame, 0.1 is healed, but never more than the pool.
                float amount = Mathf.Min(_virtualHealth, VirtualHealthConfig.RestorePerSecond.Value * Time.deltaTime);
                player.Heal(amount, false);
                _virtualHealth -= amount;
                // Read after healing, so next frame does not take the heal as a change in health.
                health = player.GetHealth();
            }

            _lastHealth = health;
            _hasLastHealth = true;
        }

        internal static float GetVirtualHealth()
        {
            return _virtualHealth;
        }
    }
}
