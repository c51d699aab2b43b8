// Stand-in for UnityEngine's Transform and RectTransform: a parent/child hierarchy with local
// values; world positions ignore rotation. RectTransform follows Unity's anchor arithmetic.
namespace UnityEngine
{
    public class Transform : Component
    {
        Transform parentNode;
        List<Transform> children = new();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        /// <summary>
        /// Kept apart from localRotation, so setting one leaves the other unchanged; in Unity both
        /// read and write the same rotation.
        /// </summary>
        public Vector3 localEulerAngles;

        internal IReadOnlyList<Transform> Children => children.ToList();
        public Transform parent => parentNode;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A transform with no parent gives 0 here, while Unity gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => parentNode?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (parentNode == null) return;
            parentNode.children.Remove(this);
            parentNode.children.Insert(Math.Clamp(index, 0, parentNode.children.Count), this);
        }

        /// <summary>
        /// worldPositionStays is ignored, so local position, rotation and scale are always kept and
        /// the world position moves with the new parent. Unity by default recomputes the local
        /// values so that the world pose stays put.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            bool was = gameObject.activeInHierarchy;
            parentNode?.children.Remove(this);
            parentNode = value;
            value?.children.Add(this);
            if (was != gameObject.activeInHierarchy) ActiveChanged(!was);
        }

        public Transform Find(string path)
        {
            var node = this;
            foreach (var part in path.Split('/'))
                if ((node = node.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return node;
        }

        public bool IsChildOf(Transform other)
        {
            for (var node = this; node != null; node = node.parentNode) if (node == other) return true;
            return false;
        }

        internal IEnumerable<Transform> Descendants()
        {
            yield return this;
            foreach (var child in children.ToList()) foreach (var node in child.Descendants()) yield return node;
        }

        internal void ResetHierarchy() { parentNode = null; children = new(); }

        internal void Adopt(Transform old)
        {
            parentNode = old.parentNode;
            if (parentNode != null) parentNode.children[parentNode.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var child in children) child.parentNode = this;
            localPosition = old.localPosition; localScale = old.localScale;
            old.destroyed = true;
        }

        /// <summary>Runs OnEnable/OnDisable and first Awake for every behaviour whose active state changed.</summary>
        internal void ActiveChanged(bool nowActive)
        {
            foreach (var node in Descendants())
            {
                if (nowActive && !node.gameObject.activeInHierarchy) continue;
                foreach (var component in node.gameObject.components.ToList())
                {
                    if (nowActive) component.Awaken();
                    if (component is Behaviour { enabled: true } behaviour) behaviour.Lifecycle(nowActive ? "OnEnable" : "OnDisable");
                }
            }
        }

        public Vector3 lossyScale => parentNode == null ? localScale : Vector3.Scale(parentNode.lossyScale, localScale);
        public virtual Vector3 position
        {
            get => parentNode == null ? LocalOrigin() : parentNode.TransformPoint(LocalOrigin());
            set => localPosition = parentNode == null ? value : parentNode.InverseTransformPoint(value);
        }
        internal virtual Vector3 LocalOrigin() => localPosition;
        public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var scale = lossyScale; var offset = point - position;
            return new(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), pivot = new(.5f, .5f), sizeDelta = new(100, 100);
        Vector3 anchored;

        public Vector2 anchoredPosition { get => anchored; set => anchored = new(value.x, value.y, anchored.z); }
        public Vector3 anchoredPosition3D { get => anchored; set => anchored = value; }

        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                var size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentSize);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }

        internal override Vector3 LocalOrigin()
        {
            if (parent is not RectTransform p) return anchored;
            var parentRect = p.rect;
            var anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return new Vector3(parentRect.x + anchor.x * parentRect.width + anchored.x, parentRect.y + anchor.y * parentRect.height + anchored.y, anchored.z);
        }
    }
}
