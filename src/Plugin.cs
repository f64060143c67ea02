/*
 * Plugin entry point that sets up config and loggers, applies every Harmony patch in the assembly,
 * and drives per-frame work. Awake initializes config and loggers before PatchAll so transpilers
 * can log while patching, then reports the patch owners of two adrenaline methods. Update advances
 * the virtual health and inventory helpers each frame and logs an adrenaline diagnostic when it
 * changes. Every quarter second it also re-finds the HUD and applies HudLayout to it. LateUpdate
 * then keeps the applied layout in place each frame.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BetterBeginnings
{
    [BepInPlugin("com.belrovia.betterbeginnings", "Better Beginnings", "1.0.1")]
    public class Plugin : BaseUnityPlugin
    {
        private float _layoutTimer;
        private Component _hud;
        private string _lastAdrenalineDiagnostic;
        private float _adrenalineDiagnosticTimer;

        private void Awake()
        {
            AdrenalineGainConfig.Initialize(Config);
            PlayerAttackAdrenalinePatch.Initialize(Logger);
            VirtualHealthConfig.Initialize(Config);
            InventoryLayout.Initialize(Logger);
            PlayerEquipAnimationPatch.Initialize(Logger);
            WeaponSwitchAnimationPatch.Initialize(Logger);
            // An exception from a transpiler that finds an unexpected number of matches comes out
            // of this call.
            new Harmony("com.belrovia.betterbeginnings").PatchAll();
            LogAdrenalinePatchInfo("Player.AddAdrenaline", AccessTools.Method(typeof(Player), nameof(Player.AddAdrenaline), new[] { typeof(float) }));
            LogAdrenalinePatchInfo("Player.GetEquipmentMaxAdrenaline", AccessTools.Method(typeof(Player), nameof(Player.GetEquipmentMaxAdrenaline)));
            Logger.LogInfo("Better Beginnings loaded. 等待 HUD 并调整体力条布局。");
        }

        private void LogAdrenalinePatchInfo(string methodName, MethodBase method)
        {
            // GetPatchInfo gives null for an unpatched method, which is reported as owners=[none].
            var info = method == null ? null : HarmonyLib.Harmony.GetPatchInfo(method);
            string owners = info == null ? "none" : string.Join(",", info.Owners);
            Logger.LogInfo($"血怒补丁拥有者: method={methodName}, resolved={method != null}, owners=[{owners}]");
        }

        private void Update()
        {
            VirtualHealthNetwork.Update();
            VirtualHealthTracker.Update(Player.m_localPlayer);
            InventoryLayout.Update();
            UpdateAdrenalineDiagnostic();

            // Unscaled time keeps the quarter-second polling running even when Time.timeScale is
            // 0.
            _layoutTimer += Time.unscaledDeltaTime;
            if (_layoutTimer < 0.25f)
                return;
            _layoutTimer = 0f;

            // Takes the first loaded assembly that defines a type named Hud, then the first live
            // object of that type.
            Type hudType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("Hud"))
                .FirstOrDefault(type => type != null);
            Component nextHud = hudType == null ? null : UnityEngine.Object.FindFirstObjectByType(hudType) as Component;
            // Clearing _hud here also stops LateUpdate from working on a HUD that is gone.
            if (nextHud == null)
            {
                _hud = null;
                return;
            }
            // The same HUD with its layout still applied needs no work. A new HUD object, or one
            // that lost the layout, is reapplied.
            if (_hud == nextHud && HudLayout.IsAppliedFor(nextHud))
                return;

            // On failure _hud is cleared, so the next quarter-second tick tries again.
            if (!HudLayout.TryApply(nextHud, hudType, Logger))
            {
                _hud = null;
                return;
            }

            _hud = nextHud;
            Logger.LogInfo("体力条已复用血条 UI 样式，保持黄色并放置于血条右侧。");
        }

        /// <summary>
        /// Builds a one-line adrenaline status once per unscaled second and logs it only when the
        /// text differs from the last logged one, so a steady state yields one message.
        /// </summary>
        private void UpdateAdrenalineDiagnostic()
        {
            _adrenalineDiagnosticTimer += Time.unscaledDeltaTime;
            if (_adrenalineDiagnosticTimer < 1f)
                return;
            _adrenalineDiagnosticTimer = 0f;

            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // Without a HUD, animator and root stay null and show up as "missing" in the text.
            Component hud = UnityEngine.Object.FindFirstObjectByType(typeof(Hud)) as Component;
            Animator animator = hud == null
                ? null
                : HudLayout.GetFieldComponent<Animator>(hud, hud.GetType(), "m_adrenalineAnimator");
            Component root = hud == null
                ? null
                : HudLayout.GetFieldComponent<Component>(hud, hud.GetType(), "m_adrenalineBarRoot");
            string equipment = InventoryLayout.GetAdrenalineEquipmentDiagnostic(player);
            string diagnostic = $"血怒诊断: 当前={player.GetAdrenaline():F2}, 最大={player.GetMaxAdrenaline():F2}, " +
                                $"{equipment}, " +
                                $"血怒条激活={(root != null ? root.gameObject.activeSelf.ToString() : "missing")}, " +
                                $"动画可见={(animator != null ? animator.GetBool("Visible").ToString() : "missing")}";
            if (diagnostic == _lastAdrenalineDiagnostic)
                return;

            Logger.LogInfo(diagnostic);
            _lastAdrenalineDiagnostic = diagnostic;
        }

        /// <summary>
        /// Runs after every Update of the frame, and acts only once Update has stored a HUD whose
        /// layout is applied.
        /// </summary>
        private void LateUpdate()
        {
            if (_hud == null || !HudLayout.IsAppliedFor(_hud))
                return;

            HudLayout.KeepStaminaBesideHealth(_hud);
            HudLayout.UpdateVirtualHealth(_hud);
        }
    }
}
