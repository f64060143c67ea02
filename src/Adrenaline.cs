/*
 * Scales the adrenaline the local player gains from weapon hits and from blocks or parries, and
 * logs each adrenaline write. One transpiler rewrites Attack.DoAreaAttack and Attack.DoMeleeAttack
 * so that the read of m_attackAdrenaline passes through ApplyAttackMultiplier. That method picks a
 * configured multiplier from the weapon's skill and item type. A second transpiler redirects the
 * two AddAdrenaline calls in Humanoid.BlockAttack to AddBlockAndParryAdrenaline, which also
 * receives the current blocker. A prefix and postfix pair on Player.AddAdrenaline records the
 * value before and after each addition.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

namespace BetterBeginnings
{
    [HarmonyPatch]
    internal static class PlayerAttackAdrenalinePatch
    {
        /// <summary>
        /// All three patch classes here log through this field. It stays null until Initialize
        /// runs, and every use goes through ?., so a missing logger only suppresses messages.
        /// </summary>
        internal static ManualLogSource LogSource;

        internal static void Initialize(ManualLogSource logger)
        {
            LogSource = logger;
        }

        /// <summary>
        /// Harmony runs the same Transpiler separately on each of these two methods.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), nameof(Attack.DoAreaAttack));
            yield return AccessTools.Method(typeof(Attack), nameof(Attack.DoMeleeAttack));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo originalField = AccessTools.Field(typeof(Attack), nameof(Attack.m_attackAdrenaline));
            FieldInfo characterField = AccessTools.Field(typeof(Attack), nameof(Attack.m_character));
            FieldInfo weaponField = AccessTools.Field(typeof(Attack), nameof(Attack.m_weapon));
            MethodInfo multiplierMethod = AccessTools.Method(
                typeof(PlayerAttackAdrenalinePatch),
                nameof(PlayerAttackAdrenalinePatch.ApplyAttackMultiplier)
            );
            int matches = 0;
            for (int i = 0; i < code.Count; i++)
            {
                // Only a load of m_attackAdrenaline matches. That instruction leaves the base
                // float on the stack for the inserted call to consume.
                if (code[i].opcode != OpCodes.Ldfld || !(code[i].operand is FieldInfo field) || field != originalField)
                    continue;

                // Pushes this.m_character and this.m_weapon after the base amount, so the call
                // receives (amount, character, weapon). The scaled float it returns sits where the
                // original value was, and the code that follows uses it unchanged.
                code.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                code.Insert(i + 2, new CodeInstruction(OpCodes.Ldfld, characterField));
                code.Insert(i + 3, new CodeInstruction(OpCodes.Ldarg_0));
                code.Insert(i + 4, new CodeInstruction(OpCodes.Ldfld, weaponField));
                code.Insert(i + 5, new CodeInstruction(OpCodes.Call, multiplierMethod));
                // Steps past the five inserted instructions so scanning resumes after the new
                // call.
                i += 5;
                matches++;
            }

            const int expectedMatches = 1;
            // Each target method must contain exactly one such read. Any other count throws during
            // patching, so no body is returned that scales nothing or scales twice.
            if (matches != expectedMatches)
            {
                throw new InvalidOperationException(
                    $"命中血怒字段读取数量异常: {__originalMethod.Name}={matches}"
                );
            }

            return code;
        }

        /// <summary>
        /// Only the local player's hits with a weapon that has shared data are scaled; any other
        /// character or a null weapon gets the amount back as is. Example: base 0.5 with multiplier
        /// 2 returns 1.0.
        /// </summary>
        private static float ApplyAttackMultiplier(float amount, Character character, ItemDrop.ItemData weapon)
        {
            if (character == Player.m_localPlayer && weapon != null && weapon.m_shared != null)
            {
                float multiplier = GetAttackMultiplier(weapon);
                float result = amount * multiplier;
                Player player = character as Player;
                LogSource?.LogInfo(
                    $"血怒攻击事件: weapon={weapon.m_shared.m_name}, base={amount:F3}, multiplier={multiplier:F2}, result={result:F3}, current={player?.GetAdrenaline() ?? 0f:F3}, max={character.GetMaxAdrenaline():F3}"
                );
                return result;
            }

            return amount;
        }

        /// <summary>
        /// The first matching check wins, in this order: knives, polearms, any two-handed item,
        /// swords or spears, clubs or axes, then 1 for everything else. So a two-handed weapon
        /// using the Swords skill gets the heavy two-handed multiplier, while a two-handed polearm
        /// still gets the polearm one.
        /// </summary>
        private static float GetAttackMultiplier(ItemDrop.ItemData weapon)
        {
            ItemDrop.ItemData.SharedData shared = weapon.m_shared;
            if (shared.m_skillType == Skills.SkillType.Knives)
                return AdrenalineGainConfig.DaggerAttackMultiplier.Value;

            if (shared.m_skillType == Skills.SkillType.Polearms)
                return AdrenalineGainConfig.PolearmAttackMultiplier.Value;

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                return AdrenalineGainConfig.HeavyTwoHandedAttackMultiplier.Value;

            if (shared.m_skillType == Skills.SkillType.Swords || shared.m_skillType == Skills.SkillType.Spears)
                return AdrenalineGainConfig.FastOneHandedAttackMultiplier.Value;

            if (shared.m_skillType == Skills.SkillType.Clubs || shared.m_skillType == Skills.SkillType.Axes)
                return AdrenalineGainConfig.StandardOneHandedAttackMultiplier.Value;

            return 1f;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    internal static class PlayerBlockAdrenalinePatch
    {
        /// <summary>
        /// For the local player, a shield blocker uses the shield multiplier, and any other or null
        /// blocker uses the general block multiplier. Other characters keep multiplier 1. Every
        /// character's event is logged before the adrenaline is added.
        /// </summary>
        private static void AddBlockAndParryAdrenaline(Character character, float amount, ItemDrop.ItemData blocker)
        {
            float originalAmount = amount;
            float multiplier = 1f;
            if (character == Player.m_localPlayer)
            {
                multiplier = blocker != null && blocker.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Shield
                    ? AdrenalineGainConfig.ShieldBlockAndParryMultiplier.Value
                    : AdrenalineGainConfig.BlockAndParryMultiplier.Value;
                amount *= multiplier;
            }

            Player player = character as Player;
            PlayerAttackAdrenalinePatch.LogSource?.LogInfo(
                $"血怒格挡事件: blocker={blocker?.m_shared?.m_name ?? "null"}, base={originalAmount:F3}, multiplier={multiplier:F2}, result={amount:F3}, current={player?.GetAdrenaline() ?? 0f:F3}, max={character.GetMaxAdrenaline():F3}"
            );
            character.AddAdrenaline(amount);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo original = AccessTools.Method(typeof(Character), nameof(Character.AddAdrenaline), new[] { typeof(float) });
            MethodInfo getBlocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
            MethodInfo replacement = AccessTools.Method(typeof(PlayerBlockAdrenalinePatch), nameof(PlayerBlockAdrenalinePatch.AddBlockAndParryAdrenaline));
            int matches = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (!(code[i].operand is MethodInfo method) || method != original)
                    continue;

                // Pushes this and calls GetCurrentBlocker just before the AddAdrenaline call, so
                // the stack becomes (character, amount, blocker), which matches the replacement's
                // parameters. Each insertion lands at i, and i is advanced so it keeps pointing at
                // the original call.
                code.Insert(i, new CodeInstruction(OpCodes.Ldarg_0));
                i++;
                code.Insert(i, new CodeInstruction(OpCodes.Call, getBlocker));
                i++;
                // The call is turned into a static call in place, so any labels on that
                // instruction stay attached.
                code[i].opcode = OpCodes.Call;
                code[i].operand = replacement;
                matches++;
            }

            // BlockAttack must contain exactly two AddAdrenaline calls; any other count throws.
            if (matches != 2)
                throw new InvalidOperationException($"格挡与招架血怒调用数量异常: {matches}");

            return code;
        }
    }

    [HarmonyPatch]
    internal static class PlayerAddAdrenalineDiagnosticPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), nameof(Player.AddAdrenaline), new[] { typeof(float) });
        }

        /// <summary>
        /// __0 is the first argument by position. The adrenaline before the addition is stored in
        /// __state for every player but logged only for the local player, and Harmony hands that
        /// same value to Postfix.
        /// </summary>
        private static void Prefix(Player __instance, float __0, out float __state)
        {
            __state = __instance.GetAdrenaline();
            if (__instance == Player.m_localPlayer)
            {
                PlayerAttackAdrenalinePatch.LogSource?.LogInfo(
                    $"血怒写入入口命中: amount={__0:F3}, before={__state:F3}, max={__instance.GetMaxAdrenaline():F3}"
                );
            }
        }

        private static void Postfix(Player __instance, float __0, float __state)
        {
            if (__instance != Player.m_localPlayer)
                return;

            PlayerAttackAdrenalinePatch.LogSource?.LogInfo(
                $"血怒写入结果: amount={__0:F3}, before={__state:F3}, after={__instance.GetAdrenaline():F3}, max={__instance.GetMaxAdrenaline():F3}"
            );
        }
    }
}
