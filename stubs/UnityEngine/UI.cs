// Stand-in for Unity's UI types (UnityEngine, UnityEngine.UI, TMPro): a screen-space-overlay
// canvas whose world x, y are screen pixels, images and texts that hold their style values, an
// animator that keeps its bools and counts its triggers, and the demister's force field.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public class Camera : Behaviour
    {
    }

    public class Sprite : Object
    {
    }

    public class Material : Object
    {
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform current = transform.parent; current != null; current = current.parent)
                {
                    Canvas canvas = current.GetComponent<Canvas>();
                    if (canvas != null)
                        root = canvas;
                }

                return root;
            }
        }

        /// <summary>
        /// Layout is worked out on every read in this stand-in, so there is nothing to flush.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// With no camera (an overlay canvas) a world point is its own screen point.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        /// <summary>
        /// Unlike Unity, this stub ignores the camera and the rect's rotation. It copies the screen
        /// x and y straight onto the rect's own z and always returns true, whereas Unity projects
        /// onto the rect's plane and returns false when the screen ray misses that plane.
        /// </summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector3 worldPoint)
        {
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            return true;
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.TryGetValue(name, out bool value) && value;
    }

    public class ParticleSystemForceField : Behaviour
    {
        public float endRange { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public enum FillMethod
        {
            Horizontal,
            Vertical,
            Radial90,
            Radial180,
            Radial360
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions
    {
        TopLeft,
        Center,
        MidlineLeft,
        Right
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum FontStyles
    {
        Normal,
        Bold,
        Italic
    }

    public class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color outlineColor { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }
}
