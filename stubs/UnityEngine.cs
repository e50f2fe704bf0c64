/*
 * Stand-in for the Unity engine (namespace UnityEngine), which cannot be had here. It holds only
 * what src/ calls: objects that test false once destroyed, GameObjects with components and a
 * transform hierarchy, MonoBehaviour messages, the engine's vector, colour and maths types, box and
 * capsule colliders that answer ray and sphere casts, and rendering members that only hold their
 * values, since nothing is drawn. Namespace TMPro, at the end, holds the text component that the
 * game's haul goal screen is. EngineLoop is the start's way in: it runs frames and clears the
 * scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// Takes effect at once: a GameObject goes with its children and components, and each
        /// behaviour that woke gets OnDisable and OnDestroy first.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            // Unity only marks the object here and destroys it after the current frame's update
            // loop, so it still tests true until then; in this stub it tests false and OnDestroyed
            // runs at this call.
            target.destroyed = true;
            target.OnDestroyed();
        }

        private protected virtual void OnDestroyed()
        {
        }

        public static implicit operator bool(Object target) => (object)target != null && !target.destroyed;

        /// <summary>
        /// As in the engine, a destroyed object equals null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = !a, bGone = !b;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object target ? this == target : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// Every living GameObject in creation order; the frame loop and the physics queries read it.
        /// </summary>
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Scene.Add(this);
            Attach(new Transform());
        }

        public int layer { get; set; }
        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component
        {
            return (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy && component is Behaviour behaviour) behaviour.Wake();
            return component;
        }

        public T GetComponent<T>() => Living<T>().FirstOrDefault();

        /// <summary>
        /// The components of type T that are not destroyed.
        /// </summary>
        internal IEnumerable<T> Living<T>() => components.Where(c => c).OfType<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Messages go to every behaviour below when the hierarchy's activity changes.
        /// </summary>
        public void SetActive(bool value)
        {
            if (value == active) return;
            bool before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy) HierarchyActivityChanged(activeInHierarchy);
        }

        internal void HierarchyActivityChanged(bool nowActive)
        {
            foreach (Behaviour behaviour in components.OfType<Behaviour>().ToList())
            {
                if (nowActive) behaviour.Wake();
                else if (behaviour.enabled) behaviour.Send("OnDisable");
            }
            foreach (Transform child in transform.children.ToList())
            {
                if (child.gameObject.active) child.gameObject.HierarchyActivityChanged(nowActive);
            }
        }

        /// <summary>
        /// A unit shape with a mesh filter, a renderer and a collider; a sphere's collider is a
        /// capsule as tall as it is wide, which is the same shape.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var shape = new GameObject(type.ToString());
            // The mesh is an empty one with a vertexCount of 0, unlike Unity's built-in primitive
            // meshes, which hold real vertices.
            shape.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            shape.AddComponent<MeshRenderer>();
            // Every primitive gets a capsule here, the cube included: a cube becomes a capsule of
            // radius 0.5 and height 2, whereas Unity gives a cube a BoxCollider and a sphere a
            // SphereCollider.
            var collider = shape.AddComponent<CapsuleCollider>();
            collider.height = type == PrimitiveType.Sphere ? 1f : 2f;
            return shape;
        }

        private protected override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToList()) Destroy(child.gameObject);
            foreach (Component component in components.Skip(1).ToList()) Destroy(component);
            transform.SetParent(null, false);
            Scene.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform at, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !at.gameObject.activeInHierarchy) return;
            found.AddRange(at.gameObject.Living<T>());
            foreach (Transform child in at.children) Collect(child, includeInactive, found);
        }

        private protected override void OnDestroyed() => gameObject.components.Remove(this);
    }

    public class Behaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool enabledSelf = true;
        private bool awoken;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (value == enabledSelf) return;
                enabledSelf = value;
                if (awoken && gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>
        /// Awake once, the first time the behaviour is in an active hierarchy, then OnEnable.
        /// </summary>
        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (enabledSelf && this) Send("OnEnable");
        }

        /// <summary>
        /// Calls the parameterless message method of that name, of any visibility, if the class has one.
        /// </summary>
        internal void Send(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type at = type; at != null && method == null; at = at.BaseType)
                {
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                // As in the engine, an exception in one message is logged and the frame goes on.
                Console.WriteLine($"[Engine] {type.Name}.{message}: {exception.InnerException}");
            }
        }

        internal bool Runs => enabledSelf && awoken && this && gameObject.activeInHierarchy;

        private protected override void OnDestroyed()
        {
            if (awoken)
            {
                if (enabledSelf && gameObject.activeInHierarchy) Send("OnDisable");
                Send("OnDestroy");
            }
            base.OnDestroyed();
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        internal Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        internal Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 scale = lossyScale, unscaled = Quaternion.Inverse(rotation) * (point - position);
            return new Vector3(unscaled.x / scale.x, unscaled.y / scale.y, unscaled.z / scale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            bool before = gameObject.activeInHierarchy;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
            if (before != gameObject.activeInHierarchy) gameObject.HierarchyActivityChanged(!before);
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }
    }

    /// <summary>
    /// The start's way in: runs frames the way the engine's player loop does, and clears the scene.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>
        /// Runs at the start of each frame, before any Update; the Photon stand-in hands on its
        /// incoming events here.
        /// </summary>
        internal static event Action FrameStarted;

        /// <summary>
        /// Advances both clocks by the step, then runs Update and LateUpdate on every active,
        /// enabled behaviour that existed when the frame began.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            FrameStarted?.Invoke();
            var behaviours = GameObject.Scene.SelectMany(o => o.components.OfType<Behaviour>()).ToList();
            // Only Update and LateUpdate run, so no behaviour gets Start before its first Update
            // and no FixedUpdate is sent, unlike Unity's player loop.
            foreach (Behaviour behaviour in behaviours) if (behaviour.Runs) behaviour.Send("Update");
            foreach (Behaviour behaviour in behaviours) if (behaviour.Runs) behaviour.Send("LateUpdate");
        }

        /// <summary>
        /// Destroys every object, as when the game quits, so a new scene starts empty.
        /// </summary>
        public static void Clear()
        {
            foreach (GameObject root in GameObject.Scene.Where(o => o.transform.parent == null).ToList()) Object.Destroy(root);
            GameObject.Scene.Clear();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float square = planeNormal.sqrMagnitude;
            return square < 1e-15f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / square);
        }

        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength) =>
            vector.sqrMagnitude > maxLength * maxLength ? vector.normalized * maxLength : vector;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        /// <summary>
        /// Approximate, as in the engine: vectors closer than 1e-5 are equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 vector && this == vector;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 from = fromDirection.normalized, to = toDirection.normalized;
            float dot = Vector3.Dot(from, to);
            if (dot < -0.999999f)
            {
                // Opposite directions: half a turn about any axis square to the first.
                Vector3 axis = Vector3.Cross(Vector3.forward, from);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, from);
                axis = axis.normalized;
                return new Quaternion(axis.x, axis.y, axis.z, 0f);
            }
            Vector3 cross = Vector3.Cross(from, to);
            return Normalize(new Quaternion(cross.x, cross.y, cross.z, 1f + dot));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float cos = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (cos < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                cos = -cos;
            }
            float wa = 1f - t, wb = t;
            if (cos < 0.9995f)
            {
                float angle = MathF.Acos(cos), sin = MathF.Sin(angle);
                wa = MathF.Sin((1f - t) * angle) / sin;
                wb = MathF.Sin(t * angle) / sin;
            }
            return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }

        private static Quaternion Normalize(Quaternion q)
        {
            float length = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);

        /// <summary>
        /// Approximate, as in the engine: colours closer than 1e-5 are equal.
        /// </summary>
        public static bool operator ==(Color a, Color b)
        {
            float dr = a.r - b.r, dg = a.g - b.g, db = a.b - b.b, da = a.a - b.a;
            return dr * dr + dg * dg + db * db + da * da < 1e-10f;
        }

        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object other) => other is Color color && this == color;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;

        public static float Exp(float power) => MathF.Exp(power);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; }
        public Vector3 direction { get; }
        internal Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider ? collider.GetComponentInParent<Rigidbody>() : null;
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        /// <summary>
        /// Grows the size by amount, so each side moves out by half of it.
        /// </summary>
        public void Expand(float amount) => extents += Vector3.one * (amount * 0.5f);

        /// <summary>
        /// Slab test; distance is where the ray enters, negative when it starts inside.
        /// </summary>
        public bool IntersectRay(Ray ray, out float distance) => Slabs(ray.origin - center, ray.direction, extents, out distance, out _);

        /// <summary>
        /// Ray against an axis-aligned box about the origin: the entry distance and the face struck.
        /// </summary>
        internal static bool Slabs(Vector3 origin, Vector3 direction, Vector3 extents, out float entry, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            normal = Vector3.zero;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z }, e = { extents.x, extents.y, extents.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-12f)
                {
                    if (Math.Abs(o[axis]) > e[axis]) { entry = 0f; return false; }
                    continue;
                }
                float t1 = (-e[axis] - o[axis]) / d[axis], t2 = (e[axis] - o[axis]) / d[axis];
                float sign = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    sign = 1f;
                }
                if (t1 > near)
                {
                    near = t1;
                    normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
                }
                far = Math.Min(far, t2);
            }
            entry = near;
            return near <= far && far >= 0f;
        }
    }

    public struct LayerMask
    {
        private int value;

        /// <summary>
        /// Only these two names are known, so any other layer name gives -1, including Unity's
        /// other built-in layers such as "Water" (4) and "UI" (5), which Unity resolves.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName == "Ignore Raycast" ? 2 : layerName == "Default" ? 0 : -1;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        public static bool Raycast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction).Any();

        /// <summary>
        /// The nearest hit, for the game stand-in's native grab.
        /// </summary>
        internal static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction).OrderBy(hit => hit.distance).FirstOrDefault();
            return hitInfo.collider;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Fills results with the colliders that the swept sphere meets, up to its length, and returns
        /// how many; colliders that the sphere overlaps where it starts are not reported.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (RaycastHit hit in Cast(new Ray(origin, direction), radius, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (count == results.Length) break;
                results[count++] = hit;
            }
            return count;
        }

        private static IEnumerable<RaycastHit> Cast(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (GameObject holder in GameObject.Scene)
            {
                if ((layerMask & (1 << holder.layer)) == 0 || !holder.activeInHierarchy) continue;
                foreach (Collider collider in holder.components.OfType<Collider>())
                {
                    if (collider.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                    if (collider.Sweep(ray, radius, maxDistance, out RaycastHit hit)) yield return hit;
                }
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Sweep(ray, 0f, maxDistance, out hitInfo);

        /// <summary>
        /// A sphere of the given radius swept along the ray (a plain ray for 0): misses when the
        /// collider is disabled, inactive, farther than maxDistance, or already overlapped at the start.
        /// </summary>
        internal bool Sweep(Ray ray, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!enabled || !this || !gameObject.activeInHierarchy || !Intersect(ray, radius, out float distance, out Vector3 normal) || distance > maxDistance)
            {
                return false;
            }
            hit = new RaycastHit { distance = distance, normal = normal, point = ray.GetPoint(distance) - normal * radius, collider = this };
            return true;
        }

        private protected virtual bool Intersect(Ray ray, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// Tested in the box's own frame; a swept sphere meets the box grown by its radius on
        /// every side.
        /// </summary>
        private protected override bool Intersect(Ray ray, float radius, out float distance, out Vector3 normal)
        {
            Quaternion rotation = transform.rotation, inverse = Quaternion.Inverse(rotation);
            Vector3 scale = transform.lossyScale, origin = inverse * (ray.origin - transform.TransformPoint(center)), direction = inverse * ray.direction;
            Vector3 extents = Vector3.Scale(size, scale) * 0.5f + Vector3.one * radius;
            bool hit = Bounds.Slabs(origin, direction, extents, out distance, out Vector3 face) && distance >= 0f;
            normal = rotation * face;
            return hit;
        }
    }

    /// <summary>
    /// Runs along its local Y axis; height counts both rounded ends.
    /// </summary>
    public sealed class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        private protected override bool Intersect(Ray ray, float sweep, out float distance, out Vector3 normal)
        {
            Vector3 scale = transform.lossyScale;
            float width = radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.z)), reach = width + sweep;
            float half = Math.Max(0f, height * Math.Abs(scale.y) * 0.5f - width);
            Vector3 axis = transform.rotation * Vector3.up, a = transform.position - axis * half, b = transform.position + axis * half;
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            if (Nearest(ray.origin, a, b, axis, half).sqrMagnitude <= reach * reach) return false;
            // The side: the ray against the infinite cylinder, kept where it lies between the ends.
            Vector3 offset = ray.origin - a, dPerp = ray.direction - axis * Vector3.Dot(ray.direction, axis), oPerp = offset - axis * Vector3.Dot(offset, axis);
            float qa = dPerp.sqrMagnitude, qb = 2f * Vector3.Dot(dPerp, oPerp), qc = oPerp.sqrMagnitude - reach * reach;
            if (qa > 1e-12f && qb * qb - 4f * qa * qc >= 0f)
            {
                float t = (-qb - MathF.Sqrt(qb * qb - 4f * qa * qc)) / (2f * qa), along = Vector3.Dot(ray.GetPoint(t) - a, axis);
                if (t >= 0f && along >= 0f && along <= 2f * half) distance = t;
            }
            foreach (Vector3 end in new[] { a, b })
            {
                Vector3 toEnd = ray.origin - end;
                float pb = Vector3.Dot(toEnd, ray.direction), pc = toEnd.sqrMagnitude - reach * reach, root = pb * pb - pc;
                if (root >= 0f && -pb - MathF.Sqrt(root) >= 0f) distance = Math.Min(distance, -pb - MathF.Sqrt(root));
            }
            if (float.IsPositiveInfinity(distance)) return false;
            normal = Nearest(ray.GetPoint(distance), a, b, axis, half).normalized;
            return true;
        }

        /// <summary>
        /// From the nearest point of the capsule's core segment to the given point.
        /// </summary>
        private static Vector3 Nearest(Vector3 point, Vector3 a, Vector3 b, Vector3 axis, float half) =>
            point - (a + axis * Mathf.Clamp(Vector3.Dot(point - a, axis), 0f, 2f * half));
    }

    /// <summary>
    /// An empty body with no mass, velocity or forces, and nothing moves it, unlike Unity, which
    /// simulates a Rigidbody each physics step; here it only marks the body that
    /// RaycastHit.rigidbody looks up through the parents.
    /// </summary>
    public sealed class Rigidbody : Component
    {
    }

    public class Material : Object
    {
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Properties = new Dictionary<string, int>();

        /// <summary>
        /// Every name gives a new Shader, unlike Unity, which returns null when no shader of that
        /// name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            if (!Properties.TryGetValue(name, out int id)) Properties[name] = id = Properties.Count + 1;
            return id;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
    }

    public sealed class Mesh : Object
    {
        public int vertexCount { get; internal set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        private MaterialPropertyBlock properties;

        /// <summary>
        /// The unit shape that the primitives have, placed and sized by the transform.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public void SetPropertyBlock(MaterialPropertyBlock block) => properties = block;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = Array.Empty<Vector3>();

        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }

        public void SetPositions(Vector3[] newPositions) => Array.Copy(newPositions, positions, Math.Min(newPositions.Length, positions.Length));

        public Bounds bounds
        {
            get
            {
                // The box comes from the raw positions alone, ignoring widthMultiplier and
                // useWorldSpace, whereas Unity's renderer bounds also take in the line's width.
                if (positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3 low = positions[0], high = positions[0];
                foreach (Vector3 p in positions)
                {
                    low = new Vector3(Math.Min(low.x, p.x), Math.Min(low.y, p.y), Math.Min(low.z, p.z));
                    high = new Vector3(Math.Max(high.x, p.x), Math.Max(high.y, p.y), Math.Max(high.z, p.z));
                }
                return new Bounds((low + high) * 0.5f, high - low);
            }
        }
    }

    public enum LightType { Spot, Directional, Point }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public static class Resources
    {
        /// <summary>
        /// The game's assets by path; the game stand-in fills in what the level needs.
        /// </summary>
        internal static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object asset) ? asset as T : null;
    }
}

namespace TMPro
{
    /// <summary>
    /// The text component that the haul goal screen is; nothing is drawn.
    /// </summary>
    public class TextMeshPro : UnityEngine.MonoBehaviour
    {
    }
}
