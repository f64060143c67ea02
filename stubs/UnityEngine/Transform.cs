// Stand-in for Unity's Transform and RectTransform: a hierarchy with real 2-D geometry. A rect
// transform's rect and position follow from its anchors, pivot, sizeDelta and anchoredPosition in
// its parent's rect, and points are carried through each level's position, z-rotation and scale.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private List<Transform> _children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;

        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public virtual Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            _parent?._children.Remove(this);
            _parent = newParent;
            _parent?._children.Add(this);
            // Only position is kept when worldPositionStays is true. Rotation and scale remain
            // local values, so their world values change with the new parent, unlike Unity, which
            // keeps all three.
            if (worldPositionStays)
                position = world;
        }

        /// <summary>
        /// Finds a descendant by a path of child names separated by '/'.
        /// </summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current._children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }

                if (next == null)
                    return null;
                current = next;
            }

            return current;
        }

        /// <summary>
        /// True for the transform itself and for any of its descendants, as in Unity.
        /// </summary>
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform current = this; current != null; current = current._parent)
            {
                if (current == ancestor)
                    return true;
            }

            return false;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 rotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(rotated.x / localScale.x, rotated.y / localScale.y, rotated.z / localScale.z);
        }

        internal override Component CloneFor(GameObject owner)
        {
            Transform copy = (Transform)base.CloneFor(owner);
            copy._children = new List<Transform>();
            copy._parent = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        private Rect ParentRect => parent is RectTransform parentRect ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>
        /// The rect in local space, around the pivot: the anchors' span of the parent rect plus
        /// sizeDelta.
        /// </summary>
        public Rect rect
        {
            get
            {
                Rect parentRect = ParentRect;
                float width = parentRect.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = parentRect.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        /// <summary>
        /// The point in the parent's rect that anchoredPosition is measured from.
        /// </summary>
        private Vector2 AnchorReference
        {
            get
            {
                Rect parentRect = ParentRect;
                return new Vector2(
                    parentRect.xMin + parentRect.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    parentRect.yMin + parentRect.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 reference = AnchorReference;
                return new Vector3(reference.x + anchoredPosition.x, reference.y + anchoredPosition.y, base.localPosition.z);
            }
            set
            {
                anchoredPosition = new Vector2(value.x, value.y) - AnchorReference;
                base.localPosition = new Vector3(0f, 0f, value.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect parentRect = ParentRect;
            Vector2 delta = sizeDelta;
            if (axis == Axis.Horizontal)
                delta.x = size - parentRect.width * (anchorMax.x - anchorMin.x);
            else
                delta.y = size - parentRect.height * (anchorMax.y - anchorMin.y);
            sizeDelta = delta;
        }

        /// <summary>
        /// Bottom-left, top-left, top-right, bottom-right, in world space.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect local = rect;
            // An array of fewer than four entries makes this throw. Unity logs an error and
            // returns instead.
            corners[0] = TransformPoint(new Vector3(local.xMin, local.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(local.xMin, local.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(local.xMax, local.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(local.xMax, local.yMin, 0f));
        }

        /// <summary>
        /// Geometry is worked out on every read here, so there is nothing to bring up to date.
        /// </summary>
        public void ForceUpdateRectTransforms()
        {
        }
    }
}
