/*
 * Moves a game HUD's stamina bar so it sits beside the health bar, restyles it to match the health
 * bar, shifts a set of nearby HUD groups to the right of it, and draws an extra overlay segment on
 * the health bar. TryApply performs the one-time layout, reading the HUD's private fields by
 * reflection, and records the HUD in static state. IsAppliedFor checks that state and that the
 * hierarchy is still as the layout left it. Two Harmony postfixes on the HUD's guardian-power and
 * stamina update methods reapply the positioning after each of those calls. UpdateVirtualHealth is
 * separate and lazily builds its overlay image under the health root. All state is static, so only
 * one HUD instance is tracked at a time.
 */
namespace BetterBeginnings
{
    using BepInEx.Logging;
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    internal static class HudLayout
    {
        /// <summary>
        /// These private GuiBar fields are looked up once, and any of them can be null if the field
        /// does not exist. GuiBarWidthField gates SyncStaminaBarWidths, while all four feed
        /// DescribeGuiBar through null-conditional reads.
        /// </summary>
        private static readonly FieldInfo GuiBarWidthField =
            typeof(GuiBar).GetField("m_width", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly FieldInfo GuiBarValueField =
            typeof(GuiBar).GetField("m_value", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly FieldInfo GuiBarMaxValueField =
            typeof(GuiBar).GetField("m_maxValue", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly FieldInfo GuiBarSmoothValueField =
            typeof(GuiBar).GetField("m_smoothValue", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// This flag and _appliedHud together identify the HUD instance that received the layout,
        /// and IsAppliedFor requires both to match.
        /// </summary>
        private static bool _layoutApplied;
        private static Component _appliedHud;
        /// <summary>
        /// Assigned by MoveHudGroupRightOfStamina, which recomputes it on every call rather than
        /// reusing an earlier result.
        /// </summary>
        private static RectTransform[] _adjacentHudGroupRoots;
        private static ManualLogSource _logger;
        /// <summary>
        /// Limits the runtime GuiBar diagnostic to one log per HUD instance; TryApply resets it
        /// when a different HUD is applied.
        /// </summary>
        private static bool _staminaDiagnosticLogged;
        /// <summary>
        /// The overlay is created lazily by UpdateVirtualHealth. TryApply clears this reference
        /// when the HUD instance changes, so a new overlay is built under the new health root.
        /// </summary>
        private static Image _virtualHealthImage;

        /// <summary>
        /// Returns false without changing any state if the HUD, the type or one of the four
        /// required fields is missing. The logger is stored before the layout runs so that the
        /// postfixes can log later.
        /// </summary>
        internal static bool TryApply(Component hud, Type hudType, ManualLogSource logger)
        {
            if (hud == null || hudType == null)
            {
                return false;
            }

            _logger = logger;
            Transform healthRoot = GetFieldComponent<Transform>(hud, hudType, "m_healthBarRoot");
            Transform staminaRoot = GetFieldComponent<Transform>(hud, hudType, "m_staminaBar2Root");
            TMP_Text healthText = GetFieldComponent<TMP_Text>(hud, hudType, "m_healthText");
            TMP_Text staminaText = GetFieldComponent<TMP_Text>(hud, hudType, "m_staminaText");
            if (healthRoot == null || staminaRoot == null || healthText == null || staminaText == null)
            {
                return false;
            }

            // ApplyStaminaLayout returns false only from checks made before it changes any
            // transform, so on failure the hierarchy is untouched and only the applied flag is
            // cleared.
            if (!ApplyStaminaLayout(hud, healthRoot, staminaRoot, healthText, staminaText, logger))
            {
                _layoutApplied = false;
                return false;
            }

            // A different HUD instance gets a fresh one-time diagnostic, and the overlay reference
            // is dropped because the old image belongs to the previous HUD's hierarchy.
            if (_appliedHud != hud) { _staminaDiagnosticLogged = false; _virtualHealthImage = null; }
            _appliedHud = hud;
            _layoutApplied = true;
            return true;
        }

        /// <summary>
        /// Beyond the stored flags, this re-checks the hierarchy the layout depends on. The stamina
        /// root must still share the health root's parent and still have its "Stamina" child, so a
        /// rebuilt or re-parented HUD reports false.
        /// </summary>
        internal static bool IsAppliedFor(Component hud)
        {
            if (!_layoutApplied || hud == null || _appliedHud != hud)
            {
                return false;
            }

            Type hudType = hud.GetType();
            RectTransform healthRoot = GetFieldComponent<RectTransform>(hud, hudType, "m_healthBarRoot");
            RectTransform staminaRoot = GetFieldComponent<RectTransform>(hud, hudType, "m_staminaBar2Root");
            Transform healthPanel = healthRoot?.parent;
            return healthRoot != null && staminaRoot != null && healthPanel != null &&
                staminaRoot.parent == healthPanel && staminaRoot.Find("Stamina") != null;
        }

        /// <summary>
        /// Does the full one-time layout in a fixed order. It reparents and sizes the stamina root,
        /// stretches its visual, copies the health visuals and text style, then positions the
        /// stamina bar and shifts the neighbouring HUD groups. Each later step reads sizes set by
        /// the earlier ones.
        /// </summary>
        private static bool ApplyStaminaLayout(
            Component hud,
            Transform healthRoot,
            Transform staminaRoot,
            TMP_Text healthText,
            TMP_Text staminaText,
            ManualLogSource logger)
        {
            RectTransform healthRect = healthRoot as RectTransform;
            RectTransform staminaRect = staminaRoot as RectTransform;
            if (healthRect == null || staminaRect == null)
            {
                return false;
            }

            Transform healthPanel = healthRoot.parent;
            Transform staminaVisual = staminaRoot.Find("Stamina");
            RectTransform healthPanelRect = healthPanel as RectTransform;
            RectTransform staminaVisualRect = staminaVisual as RectTransform;
            if (healthPanel == null || healthPanelRect == null || staminaVisualRect == null)
            {
                return false;
            }

            // Forces a layout pass so the rect values copied below reflect the current layout.
            Canvas.ForceUpdateCanvases();

            // With worldPositionStays false the root keeps its local values under the new parent.
            // Its anchors then come from the health panel itself, and its pivot, size, rotation,
            // scale and position come from the health root, so it starts exactly on top of the
            // health bar before PositionStaminaBesideHealth offsets it.
            staminaRoot.SetParent(healthPanel, false);
            staminaRect.anchorMin = healthPanelRect.anchorMin;
            staminaRect.anchorMax = healthPanelRect.anchorMax;
            staminaRect.pivot = healthRect.pivot;
            staminaRect.sizeDelta = healthRect.sizeDelta;
            staminaRect.localRotation = healthRoot.localRotation;
            staminaRect.localScale = healthRoot.localScale;
            staminaRect.anchoredPosition = healthRect.anchoredPosition;

            // Anchors 0..1 with a zero sizeDelta and anchoredPosition make the "Stamina" child
            // fill its root's rect exactly.
            staminaVisualRect.anchorMin = Vector2.zero;
            staminaVisualRect.anchorMax = Vector2.one;
            staminaVisualRect.pivot = new Vector2(0.5f, 0.5f);
            staminaVisualRect.anchoredPosition = Vector2.zero;
            staminaVisualRect.sizeDelta = Vector2.zero;

            // Visuals are copied before widths are synced, because SyncStaminaBarWidths reads the
            // width of the stamina "bkg" rect that CopyHealthVisual has just set.
            CopyHealthVisuals(healthPanel, healthRoot, staminaVisual);
            SyncStaminaBarWidths(hud, hud.GetType());
            CopyTextStyle(healthText, staminaText);
            // The stamina label is turned -90 degrees about Z, anchored to its parent's centre,
            // and given the health label's size.
            staminaText.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -90f);
            staminaText.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            staminaText.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            staminaText.rectTransform.anchoredPosition = Vector2.zero;
            staminaText.rectTransform.sizeDelta = healthText.rectTransform.sizeDelta;

            // A second forced pass makes the copied sizes visible to RectInParent.
            // beforeHealthRect is used only in the log line below.
            Canvas.ForceUpdateCanvases();
            Rect beforeHealthRect = RectInParent(healthRect, healthPanel);
            PositionStaminaBesideHealth(healthRect, staminaRect, healthPanel);
            Rect laidOutStaminaRect = RectInParent(staminaRect, healthPanel);
            // Runs after the stamina bar is placed, because it measures the stamina bar's new
            // screen rect.
            MoveHudGroupRightOfStamina(hud, staminaRect);
            // Logs the root rects and the background and fill rects of both bars; any child that
            // is not found is logged as "missing".
            logger.LogInfo(
                $"体力条布局诊断: 血条根={beforeHealthRect}, 体力条根={laidOutStaminaRect}; " +
                $"血条背景={DescribeRect(healthRoot.Find("bkg") as RectTransform)}, " +
                $"体力背景={DescribeRect(staminaVisual.Find("bkg") as RectTransform)}, " +
                $"血条填充={DescribeRect(healthRoot.Find("fast/bar") as RectTransform)}, " +
                $"体力填充={DescribeRect(staminaVisual.Find("stamina_fast/bar") as RectTransform)}");
            return true;
        }


        /// <summary>
        /// Projects the four world corners to screen points and returns their axis-aligned bounding
        /// box, so rotated rects are measured by their outer extent. A null camera is the
        /// convention for screen-space-overlay canvases.
        /// </summary>
        private static Rect ScreenRect(RectTransform rect, Camera uiCamera)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            var points = corners.Select(corner => RectTransformUtility.WorldToScreenPoint(uiCamera, corner)).ToArray();
            return Rect.MinMaxRect(
                points.Min(point => point.x), points.Min(point => point.y),
                points.Max(point => point.x), points.Max(point => point.y));
        }

        /// <summary>
        /// Collects candidate HUD groups to move: the m_gpRoot object, four other m_gp fields (each
        /// accepted as either a GameObject or a Component), and named quick-slot children of
        /// "hudroot". Fields that are missing, null or not RectTransforms are skipped.
        /// </summary>
        private static RectTransform[] GetAdjacentHudGroupRoots(Component hud, Type hudType)
        {
            var candidates = new List<RectTransform>();
            object gpRoot = hudType.GetField("m_gpRoot", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(hud);
            Transform gpRootTransform = gpRoot is GameObject gpRootObject ? gpRootObject.transform : (gpRoot as Component)?.transform;
            if (gpRootTransform is RectTransform gpRootRect)
            {
                candidates.Add(gpRootRect);
            }

            foreach (string fieldName in new[] { "m_gpIcon", "m_gpName", "m_gpCooldown", "m_gpTouchButton" })
            {
                object value = hudType.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(hud);
                Transform valueTransform = value is GameObject gameObject ? gameObject.transform : (value as Component)?.transform;
                if (valueTransform is RectTransform valueRect)
                {
                    candidates.Add(valueRect);
                }
            }

            Transform hudRoot = hud.transform.Find("hudroot");
            if (hudRoot != null)
            {
                for (int index = 0; index < hudRoot.childCount; index++)
                {
                    Transform child = hudRoot.GetChild(index);
                    // Only direct children of "hudroot" are examined, matched by exact name.
                    if ((child.name == "CDEV_QuickSlots" || child.name == "CDEV_QuickSlot1" || child.name == "CDEV_QuickSlot2" || child.name == "CDEV_QuickSlot3" || child.name == "CDEV_QuickSlot4" || child.name == "CDEV_QuickSlot5" || child.name == "CDEV_QuickSlot6") && child is RectTransform childRect)
                    {
                        candidates.Add(childRect);
                    }
                }
            }

            // Exclude groups that contain the health or stamina root so moving
            // the HUD group cannot move the bars themselves.
            RectTransform healthRect = GetFieldComponent<RectTransform>(hud, hudType, "m_healthBarRoot");
            RectTransform staminaRect = GetFieldComponent<RectTransform>(hud, hudType, "m_staminaBar2Root");
            // IsChildOf is also true for the transform itself, so a candidate that is the health
            // or stamina root is dropped too.
            candidates.RemoveAll(candidate =>
                (healthRect != null && healthRect.IsChildOf(candidate)) ||
                (staminaRect != null && staminaRect.IsChildOf(candidate)));

            // Keep group roots only; individual child elements move with their
            // parent group. Descendants are removed to avoid double movement.
            return candidates.Distinct()
                .Where(candidate => !candidates.Any(other => other != candidate && candidate.IsChildOf(other)))
                .ToArray();
        }

        /// <summary>
        /// Shifts every group horizontally by one shared amount, so that the left edge of their
        /// combined screen bounds lands 8 pixels right of the stamina bar's right edge while their
        /// layout relative to each other is kept. Because deltaX is measured from the current
        /// positions, repeated calls settle at zero movement instead of drifting.
        /// </summary>
        private static void MoveHudGroupRightOfStamina(Component hud, RectTransform staminaRect)
        {
            _adjacentHudGroupRoots = GetAdjacentHudGroupRoots(hud, hud.GetType());
            if (_adjacentHudGroupRoots == null || _adjacentHudGroupRoots.Length == 0)
            {
                return;
            }

            Canvas.ForceUpdateCanvases();
            // Each rect is measured with its root canvas's camera, or with null for overlay
            // canvases; the same rule is repeated for every group and for the stamina bar.
            Canvas firstCanvas = _adjacentHudGroupRoots[0].GetComponentInParent<Canvas>();
            Camera firstCamera = firstCanvas != null && firstCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? firstCanvas.rootCanvas.worldCamera
                : null;
            Rect originalBounds = ScreenRect(_adjacentHudGroupRoots[0], firstCamera);
            foreach (RectTransform group in _adjacentHudGroupRoots.Skip(1))
            {
                Canvas groupCanvas = group.GetComponentInParent<Canvas>();
                Camera camera = groupCanvas != null && groupCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? groupCanvas.rootCanvas.worldCamera
                    : null;
                originalBounds = Union(originalBounds, ScreenRect(group, camera));
            }

            Canvas staminaCanvas = staminaRect.GetComponentInParent<Canvas>();
            Camera staminaCamera = staminaCanvas != null && staminaCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? staminaCanvas.rootCanvas.worldCamera
                : null;
            Rect newStaminaRect = ScreenRect(staminaRect, staminaCamera);
            const float desiredGap = 8f;
            // Example: stamina xMax 300 and group xMin 250 give deltaX = 300 + 8 - 250 = 58 pixels
            // to the right. A group already starting at 308 gives 0, and one starting further
            // right gives a negative value and moves left.
            float deltaX = newStaminaRect.xMax + desiredGap - originalBounds.xMin;

            foreach (RectTransform group in _adjacentHudGroupRoots)
            {
                Canvas groupCanvas = group.GetComponentInParent<Canvas>();
                Camera camera = groupCanvas != null && groupCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? groupCanvas.rootCanvas.worldCamera
                    : null;
                Rect current = ScreenRect(group, camera);
                Vector2 center = current.center;
                Vector2 target = center + Vector2.right * deltaX;
                // The screen shift is turned into a world shift by projecting both the centre and
                // the shifted point onto the parent's plane and adding their difference, which
                // respects parent scale and rotation. A group whose parent is not a RectTransform,
                // or whose projection fails, is left in place.
                if (group.parent is RectTransform parent &&
                    RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, target, camera, out Vector3 newWorld) &&
                    RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, center, camera, out Vector3 oldWorld))
                {
                    group.position += newWorld - oldWorld;
                }
            }
        }

        /// <summary>
        /// Returns the smallest rect that covers both inputs.
        /// </summary>
        private static Rect Union(Rect first, Rect second)
        {
            return Rect.MinMaxRect(
                Mathf.Min(first.xMin, second.xMin),
                Mathf.Min(first.yMin, second.yMin),
                Mathf.Max(first.xMax, second.xMax),
                Mathf.Max(first.yMax, second.yMax));
        }

        /// <summary>
        /// Called from the postfixes after each patched HUD update. It re-copies the health root's
        /// anchors, pivot, size, rotation and scale to the stamina root, then repositions it and
        /// the neighbouring groups. Visuals and text style are not copied again.
        /// </summary>
        internal static void KeepStaminaBesideHealth(Component hud)
        {
            if (!IsAppliedFor(hud))
            {
                return;
            }

            Type hudType = hud.GetType();
            RectTransform healthRect = GetFieldComponent<RectTransform>(hud, hudType, "m_healthBarRoot");
            RectTransform staminaRect = GetFieldComponent<RectTransform>(hud, hudType, "m_staminaBar2Root");
            if (healthRect == null || staminaRect == null)
            {
                return;
            }

            Transform healthPanel = healthRect.parent;
            if (!(healthPanel is RectTransform healthPanelRect))
            {
                return;
            }

            staminaRect.anchorMin = healthPanelRect.anchorMin;
            staminaRect.anchorMax = healthPanelRect.anchorMax;
            staminaRect.pivot = healthRect.pivot;
            staminaRect.sizeDelta = healthRect.sizeDelta;
            staminaRect.localRotation = healthRect.localRotation;
            staminaRect.localScale = healthRect.localScale;
            PositionStaminaBesideHealth(healthRect, staminaRect, healthPanel);
            MoveHudGroupRightOfStamina(hud, staminaRect);
        }

        /// <summary>
        /// Measures both rects in the health panel's local space and adjusts anchoredPosition,
        /// which is also in that space because the stamina root is a child of the panel. This puts
        /// the stamina bar's left edge 8 units right of the health bar and lines up their vertical
        /// centres. Example: health xMax 40 and centre.y 100 with stamina xMin 0 and centre.y 90
        /// give a shift of (48, 10); a second call then shifts by (0, 0).
        /// </summary>
        private static void PositionStaminaBesideHealth(RectTransform healthRect, RectTransform staminaRect, Transform healthPanel)
        {
            const float desiredGap = 8f;

            Canvas.ForceUpdateCanvases();
            Rect beforeHealthRect = RectInParent(healthRect, healthPanel);
            Rect beforeStaminaRect = RectInParent(staminaRect, healthPanel);
            staminaRect.anchoredPosition += new Vector2(
                beforeHealthRect.xMax + desiredGap - beforeStaminaRect.xMin,
                beforeHealthRect.center.y - beforeStaminaRect.center.y);
            // Updates the rect at once, so that ScreenRect calls made in the same frame see the
            // new position.
            staminaRect.ForceUpdateRectTransforms();
        }

        /// <summary>
        /// Sets the stamina animator's "Visible" parameter to true; does nothing if the HUD has no
        /// such animator.
        /// </summary>
        internal static void KeepStaminaVisible(Component hud)
        {
            Animator staminaAnimator = GetFieldComponent<Animator>(hud, hud.GetType(), "m_staminaAnimator");
            if (staminaAnimator != null)
            {
                staminaAnimator.SetBool("Visible", true);
            }
        }

        /// <summary>
        /// Draws an orange overlay on the health bar from the current health fraction to the
        /// fraction for current plus virtual health, both clamped to 0..1. Example: max 100,
        /// current 40, virtual 30 gives anchors 0.4..0.7. Current 90 with virtual 30 gives
        /// 0.9..1.0. At current 100 both anchors are 1, so the image is disabled.
        /// </summary>
        internal static void UpdateVirtualHealth(Component hud)
        {
            Player player = Player.m_localPlayer;
            if (player == null || hud == null)
            {
                return;
            }

            Transform healthRoot = GetFieldComponent<Transform>(hud, hud.GetType(), "m_healthBarRoot");
            if (healthRoot == null)
            {
                return;
            }

            // Built once from the health fast bar's image: sprite, material and fill settings are
            // copied without the colour, then the orange tint is applied. raycastTarget is false
            // so the overlay does not receive UI pointer raycasts.
            if (_virtualHealthImage == null)
            {
                Transform fastBarTransform = healthRoot.Find("fast/bar");
                Image sourceImage = fastBarTransform == null ? null : fastBarTransform.GetComponent<Image>();
                if (sourceImage == null)
                {
                    return;
                }

                // Added as the last child of the health root, so Unity UI draws it after that
                // root's earlier children.
                GameObject virtualHealthObject = new GameObject("VirtualHealth", typeof(RectTransform), typeof(Image));
                virtualHealthObject.transform.SetParent(healthRoot, false);
                _virtualHealthImage = virtualHealthObject.GetComponent<Image>();
                CopyImage(sourceImage, _virtualHealthImage, false);
                _virtualHealthImage.color = new Color(1f, 0.55f, 0.1f, 0.9f);
                _virtualHealthImage.raycastTarget = false;
            }

            RectTransform healthPanelRect = healthRoot as RectTransform;
            RectTransform fillRect = _virtualHealthImage.rectTransform;
            float maxHealth = player.GetMaxHealth();
            float virtualHealth = VirtualHealthTracker.GetVirtualHealth();
            float currentHealth = player.GetHealth();
            // Checked after the image exists, so a missing health RectTransform, a zero maximum or
            // no virtual health hides the overlay instead of leaving a stale segment visible.
            if (healthPanelRect == null || maxHealth <= 0f || virtualHealth <= 0f)
            {
                _virtualHealthImage.enabled = false;
                return;
            }

            float actualAnchor = Mathf.Clamp01(currentHealth / maxHealth);
            float virtualAnchor = Mathf.Clamp01((currentHealth + virtualHealth) / maxHealth);
            fillRect.anchorMin = new Vector2(actualAnchor, 0f);
            fillRect.anchorMax = new Vector2(virtualAnchor, 1f);
            // Zero offsets make the rect span exactly its anchor range, which covers the full
            // height of the health root.
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
            _virtualHealthImage.enabled = virtualAnchor > actualAnchor;
        }

        /// <summary>
        /// Pairs health children with stamina children by path; any pair with a missing side is
        /// skipped inside CopyHealthVisual. The two bar fills copy placement only, keeping their
        /// own size and colour, and then only their height is matched explicitly.
        /// </summary>
        private static void CopyHealthVisuals(Transform healthPanel, Transform healthRoot, Transform staminaVisual)
        {
            CopyHealthVisual(healthPanel.Find("darken"), staminaVisual.Find("darken"));
            CopyHealthVisual(healthRoot.Find("border"), staminaVisual.Find("border"));
            CopyHealthVisual(healthRoot.Find("bkg"), staminaVisual.Find("bkg"));
            CopyHealthVisual(healthRoot.Find("slow"), staminaVisual.Find("stamina_slow"));
            CopyHealthVisual(healthRoot.Find("fast"), staminaVisual.Find("stamina_fast"));
            CopyHealthVisual(healthRoot.Find("slow/bar"), staminaVisual.Find("stamina_slow/bar"), false, false);
            CopyHealthVisual(healthRoot.Find("fast/bar"), staminaVisual.Find("stamina_fast/bar"), false, false);

            // SetSizeWithCurrentAnchors makes the stamina bar's rendered height equal the health
            // bar's rect height whatever anchors the bar has.
            if (healthRoot.Find("slow/bar") is RectTransform healthSlowBar && staminaVisual.Find("stamina_slow/bar") is RectTransform staminaSlowBar)
            {
                staminaSlowBar.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, healthSlowBar.rect.height);
            }

            if (healthRoot.Find("fast/bar") is RectTransform healthFastBar && staminaVisual.Find("stamina_fast/bar") is RectTransform staminaFastBar)
            {
                staminaFastBar.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, healthFastBar.rect.height);
            }
        }

        /// <summary>
        /// Gives both stamina GuiBars the current width of the stamina "bkg" rect through SetWidth.
        /// It returns early if the m_width lookup failed or the background is missing, and a
        /// missing bar is skipped. It also runs after every stamina update once the layout is
        /// applied.
        /// </summary>
        private static void SyncStaminaBarWidths(Component hud, Type hudType)
        {
            if (GuiBarWidthField == null)
            {
                return;
            }

            Transform staminaRoot = GetFieldComponent<Transform>(hud, hudType, "m_staminaBar2Root");
            RectTransform staminaBack = staminaRoot?.Find("Stamina/bkg") as RectTransform;
            GuiBar slowBar = GetFieldComponent<GuiBar>(hud, hudType, "m_staminaBar2Slow");
            GuiBar fastBar = GetFieldComponent<GuiBar>(hud, hudType, "m_staminaBar2Fast");
            if (staminaBack == null)
            {
                return;
            }

            float width = staminaBack.rect.width;
            if (slowBar != null)
            {
                slowBar.SetWidth(width);
            }

            if (fastBar != null)
            {
                fastBar.SetWidth(width);
            }
        }

        /// <summary>
        /// Copies anchors, pivot, position and rotation when both sides are RectTransforms, and
        /// sizeDelta only when copySize is set. It then copies the Image settings, with colour only
        /// when copyColor is set. It does nothing if either side is null.
        /// </summary>
        private static void CopyHealthVisual(Transform source, Transform target, bool copySize = true, bool copyColor = true)
        {
            if (source == null || target == null)
            {
                return;
            }

            if (source is RectTransform sourceRect && target is RectTransform targetRect)
            {
                targetRect.anchorMin = sourceRect.anchorMin;
                targetRect.anchorMax = sourceRect.anchorMax;
                targetRect.pivot = sourceRect.pivot;
                targetRect.anchoredPosition = sourceRect.anchoredPosition;
                targetRect.localRotation = sourceRect.localRotation;
                if (copySize)
                {
                    targetRect.sizeDelta = sourceRect.sizeDelta;
                }
            }

            Image sourceImage = source.GetComponent<Image>();
            Image targetImage = target.GetComponent<Image>();
            CopyImage(sourceImage, targetImage, copyColor);
        }

        /// <summary>
        /// Formats a rect for the diagnostic logs, with anchors to two decimals, or returns
        /// "missing" for null.
        /// </summary>
        private static string DescribeRect(RectTransform rect)
            => rect == null ? "missing" : $"size={rect.rect.size}, delta={rect.sizeDelta}, pos={rect.anchoredPosition}, " +
                $"anchor=({rect.anchorMin.x:F2},{rect.anchorMin.y:F2})-({rect.anchorMax.x:F2},{rect.anchorMax.y:F2})";

        /// <summary>
        /// Copies sprite, material, image type, aspect and fill settings, plus colour when asked. A
        /// null image on either side makes it a no-op.
        /// </summary>
        private static void CopyImage(Image source, Image target, bool copyColor = true)
        {
            if (source == null || target == null)
            {
                return;
            }

            target.sprite = source.sprite;
            target.material = source.material;
            target.type = source.type;
            target.preserveAspect = source.preserveAspect;
            target.fillMethod = source.fillMethod;
            target.fillOrigin = source.fillOrigin;
            target.fillClockwise = source.fillClockwise;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            if (copyColor)
            {
                target.color = source.color;
            }
        }


        /// <summary>
        /// Copies font, size, style, alignment, colour, spacing and outline only; the text content
        /// and rect are left to the caller.
        /// </summary>
        private static void CopyTextStyle(TMP_Text source, TMP_Text target)
        {
            target.font = source.font;
            target.fontSharedMaterial = source.fontSharedMaterial;
            target.fontSize = source.fontSize;
            target.fontStyle = source.fontStyle;
            target.alignment = source.alignment;
            target.color = source.color;
            target.enableAutoSizing = source.enableAutoSizing;
            target.fontSizeMin = source.fontSizeMin;
            target.fontSizeMax = source.fontSizeMax;
            target.characterSpacing = source.characterSpacing;
            target.wordSpacing = source.wordSpacing;
            target.lineSpacing = source.lineSpacing;
            target.outlineWidth = source.outlineWidth;
            target.outlineColor = source.outlineColor;
        }

        /// <summary>
        /// Maps the four world corners into the parent's local space and returns their bounding
        /// box, so sibling rects can be compared in one coordinate system.
        /// </summary>
        private static Rect RectInParent(RectTransform rect, Transform parent)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector3[] local = corners.Select(parent.InverseTransformPoint).ToArray();
            return Rect.MinMaxRect(
                local.Min(corner => corner.x),
                local.Min(corner => corner.y),
                local.Max(corner => corner.x),
                local.Max(corner => corner.y));
        }

        /// <summary>
        /// Reads a public or non-public instance field by name. The result is null if the field
        /// does not exist, holds null, or holds something that is not a T. A Transform-typed field
        /// can therefore be read as a RectTransform when its value is one.
        /// </summary>
        internal static T GetFieldComponent<T>(Component hud, Type hudType, string fieldName) where T : Component
        {
            FieldInfo field = hudType.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(hud) as T;
        }

        /// <summary>
        /// Formats a GuiBar's private value, max, smooth and width fields and its "bar" fill rect
        /// for the one-time log. A field whose lookup failed prints as empty.
        /// </summary>
        private static string DescribeGuiBar(GuiBar bar)
        {
            if (bar == null)
            {
                return "missing";
            }

            RectTransform fill = bar.transform.Find("bar") as RectTransform;
            return $"value={GuiBarValueField?.GetValue(bar)}, max={GuiBarMaxValueField?.GetValue(bar)}, " +
                $"smooth={GuiBarSmoothValueField?.GetValue(bar)}, width={GuiBarWidthField?.GetValue(bar)}, " +
                $"fill={DescribeRect(fill)}";
        }

        /// <summary>
        /// The target is found at runtime by searching every loaded assembly for a type named "Hud"
        /// and taking its UpdateGuardianPower method, public or not.
        /// </summary>
        [HarmonyPatch]
        private static class UpdateGuardianPowerPatch
        {
            private static MethodBase TargetMethod()
            {
                Type hudType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType("Hud"))
                    .FirstOrDefault(type => type != null);
                return hudType?.GetMethod("UpdateGuardianPower", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            /// <summary>
            /// Runs after UpdateGuardianPower and does nothing unless the layout was applied to
            /// this same HUD instance and the hierarchy is still intact.
            /// </summary>
            private static void Postfix(Component __instance)
            {
                if (!IsAppliedFor(__instance))
                {
                    return;
                }

                KeepStaminaBesideHealth(__instance);
                KeepStaminaVisible(__instance);
            }
        }
        /// <summary>
        /// Patches UpdateStamina, resolved the same way as above, to re-sync bar widths, log the
        /// bars once, and keep the layout and visibility in place.
        /// </summary>
        [HarmonyPatch]
        private static class UpdateStaminaPatch
        {
            private static MethodBase TargetMethod()
            {
                Type hudType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType("Hud"))
                    .FirstOrDefault(type => type != null);
                return hudType?.GetMethod("UpdateStamina", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            private static void Postfix(Component __instance)
            {
                if (!IsAppliedFor(__instance))
                {
                    return;
                }

                SyncStaminaBarWidths(__instance, __instance.GetType());
                // Logged at most once per applied HUD and only after TryApply has stored a logger.
                // The flag is set after logging so that a later update does not repeat it.
                if (!_staminaDiagnosticLogged && _logger != null)
                {
                    GuiBar slowBar = GetFieldComponent<GuiBar>(__instance, __instance.GetType(), "m_staminaBar2Slow");
                    GuiBar fastBar = GetFieldComponent<GuiBar>(__instance, __instance.GetType(), "m_staminaBar2Fast");
                    _logger.LogInfo(
                        $"体力条运行时诊断: 慢条={DescribeGuiBar(slowBar)}, " +
                        $"快条={DescribeGuiBar(fastBar)}");
                    _staminaDiagnosticLogged = true;
                }

                KeepStaminaBesideHealth(__instance);
                KeepStaminaVisible(__instance);
            }
        }
    }
}
