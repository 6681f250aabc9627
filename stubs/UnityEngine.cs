// Stands in for Unity's UnityEngine: live objects, transforms and cameras with real vector math, no rendering.
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();

        /// <summary>
        /// Removal is immediate and covers only the object and its components, while Unity destroys
        /// at the end of the current frame and also destroys child objects.
        /// </summary>
        public static void Destroy(Object obj) => Live.RemoveAll(o => o == obj || o is Component c && c.gameObject == obj);
    }

    public class GameObject : Object
    {
        public string name;
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Live.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = new Quaternion(N.Quaternion.Identity);
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) => (this.position, this.rotation) = (position, rotation);
    }

    public enum StereoTargetEyeMask
    {
        None,
        Both
    }

    public class RenderTexture
    {
    }

    public class Camera : Component
    {
        /// <summary>
        /// This is set directly, while Unity's Camera.main finds an enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main;
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;
        public RenderTexture targetTexture;
        public float nearClipPlane = 0.3f;
        public float depth;
        public bool enabled = true;
        public bool stereoEnabled => stereoTargetEye != StereoTargetEyeMask.None;

        public void CopyFrom(Camera other)
        {
            stereoTargetEye = other.stereoTargetEye;
            targetTexture = other.targetTexture;
            nearClipPlane = other.nearClipPlane;
            depth = other.depth;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public static Color cyan => new Color { g = 1f, b = 1f, a = 1f };
        public static Color green => new Color { g = 1f, a = 1f };
        public static Color yellow => new Color { r = 1f, g = 0.92f, b = 0.016f, a = 1f };
    }

    public static class Mathf
    {
        public static float Exp(float power) => MathF.Exp(power);
    }

    public static class Time
    {
        public static float unscaledTime;
        public static float unscaledDeltaTime;
    }

    // Unity's axes: left-handed, Y up, Z forward, X right.
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => ((N.Vector3)this).LengthSquared();
        /// <summary>
        /// Only an exact zero length gives zero here, while Unity also returns zero for lengths at
        /// or below 1e-5.
        /// </summary>
        public Vector3 normalized => sqrMagnitude > 0f ? N.Vector3.Normalize(this) : default;

        public void Normalize() => this = normalized;
        public static Vector3 Cross(Vector3 a, Vector3 b) => N.Vector3.Cross(a, b);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => N.Vector3.Lerp(a, b, Math.Clamp(t, 0f, 1f));
        /// <summary>
        /// A zero normal gives NaN components here, while Unity returns the vector unchanged.
        /// </summary>
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) =>
            vector - planeNormal * (N.Vector3.Dot(vector, planeNormal) / planeNormal.sqrMagnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => (N.Vector3)a + (N.Vector3)b;
        public static Vector3 operator -(Vector3 a, Vector3 b) => (N.Vector3)a - (N.Vector3)b;
        public static Vector3 operator *(Vector3 a, float d) => (N.Vector3)a * d;
        public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        private readonly N.Quaternion _value;

        internal Quaternion(N.Quaternion value) => _value = value;

        // Turns +Z to forward, +Y as near to upwards as it can.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 z = forward.normalized;
            Vector3 x = Vector3.Cross(upwards, z).normalized;
            Vector3 y = Vector3.Cross(z, x);
            return new Quaternion(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(
                x.x, x.y, x.z, 0f, y.x, y.y, y.z, 0f, z.x, z.y, z.z, 0f, 0f, 0f, 0f, 1f)));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) =>
            new Quaternion(N.Quaternion.Slerp(a._value, b._value, Math.Clamp(t, 0f, 1f)));

        public static Vector3 operator *(Quaternion rotation, Vector3 point) => N.Vector3.Transform(point, rotation._value);
    }
}
