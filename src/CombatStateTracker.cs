/*
 * Keeps one shared deadline in Unity game time that marks the local player as in combat. Four
 * Harmony postfixes push this deadline ten seconds ahead whenever they see hostile activity
 * involving the player. IsInCombat compares the current time with the deadline, so repeated marks
 * extend the window rather than stacking.
 */
using UnityEngine;

namespace BetterBeginnings
{
    /// <summary>
    /// Marks the local player as being in combat with a grace period.
    /// </summary>
    internal static class CombatStateTracker
    {
        /// <summary>
        /// Starts at zero, so IsInCombat returns false until the first mark. For example, a mark at
        /// time 100 keeps it true until just before 110.
        /// </summary>
        private static float _combatUntil = 0.0f;
        private const float CombatGracePeriod = 10.0f;

        internal static void MarkCombat()
        {
            _combatUntil = Time.time + CombatGracePeriod;
        }

        internal static bool IsInCombat()
        {
            return Time.time < _combatUntil;
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), "RPC_OnTargeted")]
        private static class PlayerTargetedPatch
        {
            /// <summary>
            /// Harmony matches postfix parameters by name, so alerted, hit and __instance must keep
            /// the names used by the patched methods.
            /// </summary>
            private static void Postfix(bool alerted)
            {
                if (alerted) MarkCombat();
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), "OnDamaged")]
        private static class PlayerDamagedPatch
        {
            private static void Postfix(Player __instance, HitData hit)
            {
                Character attacker = hit?.GetAttacker();
                if (attacker != null && attacker != __instance && BaseAI.IsEnemy(__instance, attacker))
                {
                    MarkCombat();
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Character), "Damage")]
        private static class CharacterDamagePatch
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                Character attacker = hit?.GetAttacker();
                // The separate null check uses Unity's overloaded comparison, which also rejects a
                // player object that has been destroyed.
                if (attacker is Player player && player != null && player == Player.m_localPlayer && BaseAI.IsEnemy(__instance, player))
                {
                    MarkCombat();
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class MonsterTargetPatch
        {
            private static void Postfix(MonsterAI __instance)
            {
                if (__instance.GetTargetCreature() == Player.m_localPlayer) MarkCombat();
            }
        }
    }
}
