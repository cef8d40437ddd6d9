// Stand-in for the Unity engine: the transform hierarchy (no Unity code).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;

        public virtual Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }
        public Transform parent => parentValue;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue;
            set => localRotationValue = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = localScaleValue;
                for (var p = parentValue; p != null; p = p.parentValue)
                    s = new Vector3(s.x * p.localScaleValue.x, s.y * p.localScaleValue.y, s.z * p.localScaleValue.z);
                return s;
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var s = localScaleValue;
            var v = localPosition + localRotationValue * new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
            return parentValue == null ? v : parentValue.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentValue != null) p = parentValue.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotationValue) * (p - localPosition);
            var s = localScaleValue;
            return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
        }

        /// <summary>
        /// When worldPositionStays is true only position and rotation are kept and localScale stays
        /// as it was, while Unity also changes the local scale to keep the world scale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 pos = worldPositionStays ? position : default;
            Quaternion rot = worldPositionStays ? rotation : default;
            bool wasActive = gameObject.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            gameObject.ActiveChanged(wasActive);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform hit = null;
                foreach (var c in t.children) if (c.gameObject.name == part) { hit = c; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetSiblingIndex(int index)
        {
            if (parentValue == null) return;
            var list = parentValue.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void DetachChildren()
        {
            var list = children.ToArray();
            var was = System.Array.ConvertAll(list, c => c.gameObject.activeInHierarchy);
            children.Clear();
            for (int i = 0; i < list.Length; i++) { list[i].parentValue = null; list[i].gameObject.ActiveChanged(was[i]); }
        }
    }
}
