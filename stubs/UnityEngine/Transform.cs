// Stand-in for UnityEngine.Transform, RectTransform and RectTransformUtility: hierarchy, sibling order,
// positions with translation and scale (rotation is only copied), and UI rect data.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// Equal to localRotation, because parent rotations are not composed; in Unity this is the
        /// world rotation.
        /// </summary>
        public Quaternion rotation
        {
            get { return localRotation; }
            set { localRotation = value; }
        }

        public Transform parent
        {
            get { return _parent; }
        }

        public int childCount
        {
            get { return _children.Count; }
        }

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        /// <summary>
        /// World position uses only the parents' translation and scale, not their rotation, unlike
        /// Unity.
        /// </summary>
        public Vector3 position
        {
            get { return _parent != null ? _parent.TransformPoint(localPosition) : localPosition; }
            set { localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value; }
        }

        public Vector3 lossyScale
        {
            get { return _parent != null ? Vector3.Scale(_parent.lossyScale, localScale) : localScale; }
        }

        private Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = Vector3.Scale(localScale, point) + localPosition;

            return _parent != null ? _parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent != null ? _parent.InverseTransformPoint(point) : point;
            Vector3 offset = inParent - localPosition;

            return new Vector3(Divide(offset.x, localScale.x), Divide(offset.y, localScale.y), Divide(offset.z, localScale.z));
        }

        private static float Divide(float value, float scale)
        {
            return scale == 0f ? 0f : value / scale;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;

            if (_parent != null)
            {
                _parent._children.Remove(this);
            }

            _parent = parent;

            if (_parent != null)
            {
                _parent._children.Add(this);
            }

            if (worldPositionStays)
            {
                position = worldPosition;
                Vector3 parentScale = _parent != null ? _parent.lossyScale : Vector3.one;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }

            PlayerHost.RefreshActiveState(gameObject, wasActive);
        }

        public void SetAsLastSibling()
        {
            if (_parent != null)
            {
                _parent._children.Remove(this);
                _parent._children.Add(this);
            }
            else
            {
                PlayerHost.MoveToLast(gameObject);
            }
        }

        /// <summary>
        /// Matches direct children by exact name only; Unity also accepts slash-separated paths to
        /// deeper descendants.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (Transform child in _children)
            {
                if (child.name == n)
                {
                    return child;
                }
            }

            return null;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform current = this; current != null; current = current._parent)
            {
                if (current == parent)
                {
                    return true;
                }
            }

            return false;
        }

        internal void Detach()
        {
            if (_parent != null)
            {
                _parent._children.Remove(this);
                _parent = null;
            }
        }

        internal void CopyFrom(Transform other)
        {
            localPosition = other.localPosition;
            localScale = other.localScale;
            localRotation = other.localRotation;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>
        /// Reads and writes localPosition directly, ignoring anchors and pivot; Unity measures it
        /// from the anchor reference point.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;

            if (rect == null)
            {
                return false;
            }

            Vector3 worldPoint = cam != null ? cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f)) : (Vector3)screenPoint;
            Vector3 local = rect.InverseTransformPoint(worldPoint);
            localPoint = new Vector2(local.x, local.y);

            return true;
        }
    }
}
