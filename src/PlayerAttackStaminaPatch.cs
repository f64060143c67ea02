/*
 * Lets the local player start an attack with any stamina left by replacing the single HaveStamina
 * call in Attack.Start with HaveAttackStamina; other characters keep the normal check. Example:
 * with 5 stamina and a cost of 20, the local player still passes.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace BetterBeginnings
{
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    internal static class PlayerAttackStaminaPatch
    {
        private static bool HaveAttackStamina(Character character, float amount)
        {
            if (character == Player.m_localPlayer)
                return character.GetStamina() > 0f;

            return character.HaveStamina(amount);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var original = AccessTools.Method(typeof(Character), nameof(Character.HaveStamina));
            var replacement = AccessTools.Method(typeof(PlayerAttackStaminaPatch), nameof(HaveAttackStamina));
            int matches = 0;
            foreach (var instruction in code)
            {
                if (!(instruction.operand is System.Reflection.MethodInfo method) || method != original)
                    continue;

                // HaveAttackStamina takes (Character, float), like the instance call's this plus
                // amount, so only the opcode and target change.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                matches++;
            }

            // Attack.Start must contain exactly one HaveStamina call, or patching throws.
            if (matches != 1)
                throw new InvalidOperationException($"攻击启动体力门槛数量异常: {matches}");

            return code;
        }
    }
}
