using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace BetterBeginnings
{
    /// <summary>
    /// Equipping or unequipping through ToggleEquipped, which using a weapon goes through, runs
    /// without the equip effects.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ToggleEquipped))]
    internal static class WeaponSwitchAnimationPatch
    {
        private static ManualLogSource _logger;

        internal static void Initialize(ManualLogSource logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Flips a literal true, pushed right before an EquipItem or UnequipItem call, to false.
        /// That literal is the triggerEquipEffects argument. Example: EquipItem(item, true) pushes
        /// ldc.i4.1 before the call and becomes EquipItem(item, false). Zero matches does not
        /// fail; the counts are only logged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo equip = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem), new[] { typeof(ItemDrop.ItemData), typeof(bool) });
            MethodInfo unequip = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipItem), new[] { typeof(ItemDrop.ItemData), typeof(bool) });
            int equipMatches = 0;
            int unequipMatches = 0;
            _logger?.LogInfo(
                $"武器切换补丁解析: EquipItem={(equip != null ? "已找到" : "未找到")}, UnequipItem={(unequip != null ? "已找到" : "未找到")}");

            for (int i = 0; i < code.Count; i++)
            {
                // A lookup that returned null never compares equal, so that call is never matched.
                if (!(code[i].operand is MethodInfo method))
                {
                    continue;
                }

                bool isEquip = method == equip;
                bool isUnequip = method == unequip;
                if (!isEquip && !isUnequip)
                {
                    continue;
                }

                if (i <= 0 || code[i - 1].opcode != OpCodes.Ldc_I4_1)
                {
                    continue;
                }

                CodeInstruction argument = code[i - 1];
                argument.opcode = OpCodes.Ldc_I4_0;
                argument.operand = null;
                if (isEquip)
                {
                    equipMatches++;
                }
                else
                {
                    unequipMatches++;
                }
            }

            _logger?.LogInfo(
                $"武器切换补丁应用: EquipItem={equipMatches}, UnequipItem={unequipMatches}");

            return code;
        }
    }
}
