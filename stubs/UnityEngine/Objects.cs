// Stand-in for Unity's scene objects (UnityEngine.CoreModule): game objects, components, transforms,
// cameras and time, kept in one process-wide scene. No rendering: a camera only projects points.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;

        public virtual string name { get; set; }

        // Destroys at once (Unity waits for the end of the frame); a destroyed object then equals null.
        public static void Destroy(Object obj)
        {
            // Destroying a Transform does nothing here; Unity refuses it too but logs an error.
            if (obj is GameObject gameObject)
            {
                gameObject.DestroyHierarchy();
            }
            else if (obj is Component component && !(component is Transform))
            {
                component._destroyed = true;
                component.gameObject._components.Remove(component);
            }
        }

        // Enabled or not, on the live game objects.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject._scene.SelectMany(o => o._components.OfType<T>()).ToArray();

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj._destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => !IsNull(obj);
        public override bool Equals(object other) => other is Object obj ? this == obj : IsNull(this) && other == null;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> _scene = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            _components.Add(new Transform { gameObject = this });
            _scene.Add(this);
        }

        /// <summary>
        /// Any string is accepted as a tag in this stub; Unity throws when a tag is set that the
        /// project does not define.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Transform transform => (Transform)_components[0];
        /// <summary>
        /// Stays true until the object is destroyed, since this stub has no SetActive; in Unity it
        /// also turns false when the object or a parent is deactivated.
        /// </summary>
        public bool activeInHierarchy => !_destroyed;

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(Canvas).IsAssignableFrom(typeof(T)) || typeof(UI.Graphic).IsAssignableFrom(typeof(T)))
            {
                UseRectTransform();
            }

            T component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        // UI objects get a RectTransform in place of the Transform, keeping its parent, local pose and children.
        private void UseRectTransform()
        {
            Transform old = transform;
            if (old is RectTransform)
            {
                return;
            }

            RectTransform rect = new RectTransform
            {
                gameObject = this,
                localPosition = old.localPosition,
                localRotation = old.localRotation,
                localScale = old.localScale
            };
            _components[0] = rect;
            rect._parent = old._parent;
            if (old._parent != null)
            {
                old._parent._children[old._parent._children.IndexOf(old)] = rect;
            }
            foreach (Transform child in old._children)
            {
                child._parent = rect;
                rect._children.Add(child);
            }
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform._children.ToArray())
            {
                child.gameObject.DestroyHierarchy();
            }

            transform.SetParent(null, false);
            foreach (Component component in _components)
            {
                component._destroyed = true;
            }
            _destroyed = true;
            _scene.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public bool CompareTag(string tag) => gameObject.tag == tag;

        // This object's components and its children's, down the hierarchy.
        public T[] GetComponentsInChildren<T>() where T : Component =>
            Hierarchy(transform).SelectMany(o => o._components.OfType<T>()).ToArray();

        private static IEnumerable<GameObject> Hierarchy(Transform root) =>
            new[] { root.gameObject }.Concat(root._children.SelectMany(Hierarchy));
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;
        /// <summary>
        /// Position and rotation are read-only in this stub; Unity's Transform lets both be set.
        /// </summary>
        public Vector3 position => TransformPoint(Vector3.zero);
        public Quaternion rotation => _parent == null ? localRotation : _parent.rotation * localRotation;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            _parent?._children.Add(this);
            // Only position and rotation are kept; Unity also adjusts localScale so that the world
            // scale stays the same.
            if (worldPositionStays)
            {
                localPosition = parent == null ? worldPosition : parent.InverseTransformPoint(worldPosition);
                localRotation = parent == null ? worldRotation : Quaternion.Inverse(parent.rotation) * worldRotation;
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    // Point anchors only (anchorMin == anchorMax), as the mod sets them.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The pivot's offset from the anchor point in the parent's rect.
        public Vector2 anchoredPosition
        {
            get
            {
                Vector2 anchor = AnchorPoint();
                return new Vector2(localPosition.x - anchor.x, localPosition.y - anchor.y);
            }
            set
            {
                Vector2 anchor = AnchorPoint();
                localPosition = new Vector3(anchor.x + value.x, anchor.y + value.y, localPosition.z);
            }
        }

        private Vector2 AnchorPoint() => parent is RectTransform p
            ? new Vector2((anchorMin.x - p.pivot.x) * p.sizeDelta.x, (anchorMin.y - p.pivot.y) * p.sizeDelta.y)
            : new Vector2(0f, 0f);
    }

    public sealed class Camera : Behaviour
    {
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Fixed at 1920 by 1080 unless set; in Unity both are read-only and follow the screen or
        /// render target.
        /// </summary>
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;

        // The first enabled camera tagged MainCamera.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        private float FocalPixels => pixelHeight * 0.5f / MathF.Tan(fieldOfView * MathF.PI / 360f);

        // Perspective projection: pixels from the bottom left, z the depth in metres in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 view = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3(pixelWidth * 0.5f + view.x / view.z * FocalPixels,
                               pixelHeight * 0.5f + view.y / view.z * FocalPixels,
                               view.z);
        }

        internal Ray ScreenPointToRay(Vector2 screenPoint)
        {
            Vector3 view = new Vector3((screenPoint.x - pixelWidth * 0.5f) / FocalPixels,
                                       (screenPoint.y - pixelHeight * 0.5f) / FocalPixels,
                                       1f);
            return new Ray(transform.position, transform.rotation * view);
        }
    }

    // The host advances the clock.
    public static class Time
    {
        /// <summary>
        /// Settable here; Unity's Time.time is read-only and is moved on by the engine.
        /// </summary>
        public static float time { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }
}
