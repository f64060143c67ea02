/*
 * Changes hand item handling, movement stamina and stamina regeneration by rewriting game methods
 * with transpilers. In Player.Update, a literal true passed as the last argument of HideHandItems
 * and ShowHandItems becomes false. Stamina checks and deductions in running, jumping and dodging
 * go to helpers that waive the cost while the local player moves freely: out of water, out of
 * combat and lightly loaded. In UpdateStats, a local flag is passed through
 * ShouldBlockStaminaRegen, so it stays true only while the player is also airborne or moving.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace BetterBeginnings
{
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class PlayerEquipAnimationPatch
    {
        /// <summary>
        /// The Transpiler runs during Harmony's PatchAll and logs through this field, so Initialize
        /// must come first for those messages to appear.
        /// </summary>
        private static ManualLogSource _logger;

        internal static void Initialize(ManualLogSource logger)
        {
            _logger = logger;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            // Both lookups name the (bool, bool) overloads. If either comes back null, that is
            // logged and the lookup simply never matches a call.
            MethodInfo hide = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.HideHandItems), new[] { typeof(bool), typeof(bool) });
            MethodInfo show = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.ShowHandItems), new[] { typeof(bool), typeof(bool) });
            int hideMatches = 0;
            int showMatches = 0;
            _logger?.LogInfo(
                $"收放武器补丁解析: HideHandItems={(hide != null ? "已找到" : "未找到")}, ShowHandItems={(show != null ? "已找到" : "未找到")}");

            for (int i = 0; i < code.Count; i++)
            {
                if (!(code[i].operand is MethodInfo method))
                    continue;

                bool isHide = method == hide;
                bool isShow = method == show;
                if (!isHide && !isShow)
                    continue;

                // A call changes only if the instruction right before it is ldc.i4.1, meaning its
                // last bool argument was pushed as a literal true. Calls whose argument comes from
                // a variable or an expression are left alone.
                if (i <= 0 || code[i - 1].opcode != OpCodes.Ldc_I4_1)
                    continue;

                // The instruction is edited in place rather than replaced, so labels attached to
                // it stay valid.
                CodeInstruction argument = code[i - 1];
                argument.opcode = OpCodes.Ldc_I4_0;
                argument.operand = null;
                if (isHide)
                    hideMatches++;
                else
                    showMatches++;
            }

            // Zero matches do not throw here; the counts are only logged.
            _logger?.LogInfo(
                $"收放武器补丁应用: HideHandItems={hideMatches}, ShowHandItems={showMatches}");

            return code;
        }
    }

    internal static class PlayerMovementStaminaPatch
    {
        /// <summary>
        /// True only for a local player who is not swimming, not in combat according to
        /// CombatStateTracker, and carrying at most 40% of max carry weight. Example: with a max
        /// carry weight of 300, up to 120 counts as free movement.
        /// </summary>
        private static bool IsFreeMovement(Player player)
        {
            return player != null
                   && player == Player.m_localPlayer
                   && !player.IsSwimming()
                   && !CombatStateTracker.IsInCombat()
                   && player.GetInventory().GetTotalWeight() <= player.GetMaxCarryWeight() * 0.4f;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads (local free-moving player) ||
        /// HaveStamina(amount). Free movement passes without looking at stamina; everything else
        /// uses the normal check.
        /// </summary>
        private static bool HaveMovementStamina(Character character, float amount)
        {
            return character is Player player && IsFreeMovement(player) || character.HaveStamina(amount);
        }

        /// <summary>
        /// Skips the deduction entirely during free movement; otherwise forwards the same amount to
        /// UseStamina.
        /// </summary>
        private static void UseMovementStamina(Character character, float amount)
        {
            if (!(character is Player player) || !IsFreeMovement(player))
                character.UseStamina(amount);
        }

        /// <summary>
        /// The helpers take (Character, float), matching the instance methods' this plus a float
        /// argument. Switching to a static call therefore leaves the stack unchanged. Every
        /// matching call is replaced, and finding none throws.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceCalls(
            IEnumerable<CodeInstruction> instructions,
            MethodInfo original,
            MethodInfo replacement)
        {
            List<CodeInstruction> code = instructions.ToList();
            int matches = 0;
            foreach (CodeInstruction instruction in code)
            {
                if (!(instruction.operand is MethodInfo method) || method != original)
                    continue;

                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                matches++;
            }

            if (matches == 0)
                throw new InvalidOperationException("未找到需要替换的调用: " + original.DeclaringType?.Name + "." + original.Name);

            return code;
        }

        /// <summary>
        /// Requires exactly two HaveStamina calls and replaces only the first, so the second keeps
        /// the normal stamina check.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceFirstCall(
            IEnumerable<CodeInstruction> instructions,
            MethodInfo original,
            MethodInfo replacement)
        {
            List<CodeInstruction> code = instructions.ToList();
            List<CodeInstruction> matches = code
                .Where(instruction => instruction.operand is MethodInfo method && method == original)
                .ToList();
            if (matches.Count != 2)
                throw new InvalidOperationException($"普通跳跃和钩索体力检查数量异常: {matches.Count}");

            matches[0].opcode = OpCodes.Call;
            matches[0].operand = replacement;
            return code;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.CheckRun), new[] { typeof(Vector3), typeof(float) })]
        private static class CheckRunPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo haveStamina = AccessTools.Method(typeof(Character), nameof(Character.HaveStamina));
                MethodInfo useStamina = AccessTools.Method(typeof(Character), nameof(Character.UseStamina));
                MethodInfo haveMovement = AccessTools.Method(typeof(PlayerMovementStaminaPatch), nameof(HaveMovementStamina));
                MethodInfo useMovement = AccessTools.Method(typeof(PlayerMovementStaminaPatch), nameof(UseMovementStamina));
                // The inner pass replaces HaveStamina and the outer pass UseStamina; each pass
                // throws if its method is never called.
                return ReplaceCalls(ReplaceCalls(instructions, haveStamina, haveMovement), useStamina, useMovement);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Jump), new[] { typeof(bool) })]
        private static class JumpPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo haveStamina = AccessTools.Method(typeof(Character), nameof(Character.HaveStamina));
                MethodInfo haveMovement = AccessTools.Method(typeof(PlayerMovementStaminaPatch), nameof(HaveMovementStamina));
                return ReplaceFirstCall(instructions, haveStamina, haveMovement);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnJump))]
        private static class OnJumpPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo useStamina = AccessTools.Method(typeof(Character), nameof(Character.UseStamina));
                MethodInfo useMovement = AccessTools.Method(typeof(PlayerMovementStaminaPatch), nameof(UseMovementStamina));
                return ReplaceCalls(instructions, useStamina, useMovement);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateDodge), new[] { typeof(float) })]
        private static class DodgePatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo haveStamina = AccessTools.Method(typeof(Character), nameof(Character.HaveStamina));
                MethodInfo useStamina = AccessTools.Method(typeof(Character), nameof(Character.UseStamina));
                MethodInfo haveMovement = AccessTools.Method(typeof(PlayerMovementStaminaPatch), nameof(HaveMovementStamina));
                MethodInfo useMovement = AccessTools.Method(typeof(PlayerMovementStaminaPatch), nameof(UseMovementStamina));
                return ReplaceCalls(ReplaceCalls(instructions, haveStamina, haveMovement), useStamina, useMovement);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), new[] { typeof(float) })]
    internal static class PlayerStaminaRegenPatch
    {
        private static bool ShouldBlockStaminaRegen(bool isEncumbered, Player player)
        {
            // Example: with the flag set, standing on the ground with a move direction of length
            // 0.05 returns false, while moving at length 1 or being airborne returns true. With
            // the flag clear it always returns false.
            return isEncumbered && (!player.IsOnGround() || player.GetMoveDir().magnitude > 0.1f);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo shouldBlockStaminaRegen = AccessTools.Method(
                typeof(PlayerStaminaRegenPatch),
                nameof(ShouldBlockStaminaRegen)
            );

            int matches = 0;
            // Starts at 1 and stops one early so that i - 1 and i + 1 are always valid indexes.
            for (int i = 1; i < code.Count - 1; i++)
            {
                bool isRegenOrOperation = code[i - 1].opcode == OpCodes.Ldc_I4_1
                                          && code[i].opcode == OpCodes.Ldloc_0
                                          && code[i + 1].opcode == OpCodes.Or;

                if (!isRegenOrOperation)
                    continue;

                // Inserted right after ldloc.0, this pushes this and calls
                // ShouldBlockStaminaRegen. The call consumes local 0's value and the player, and
                // leaves its bool result as the operand of or.
                code.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                code.Insert(i + 2, new CodeInstruction(OpCodes.Call, shouldBlockStaminaRegen));
                matches++;
                i += 2;
            }

            // Exactly one ldc.i4.1, ldloc.0, or sequence must match; otherwise patching throws.
            if (matches != 1)
            {
                throw new InvalidOperationException(
                    $"无法安全修改 Player.UpdateStats(float) 的体力恢复判定，匹配数量为 {matches}。"
                );
            }

            return code;
        }
    }
}
