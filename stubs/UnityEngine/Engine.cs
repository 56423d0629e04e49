// Stand-in for the Unity engine (UnityEngine.CoreModule, PhysicsModule, ImageConversionModule)
// as the game runs it: objects, components and textures keep their state, the level is a flat
// floor at y = 0, and the host sets the clock. There is no rendering and no rigid-body
// simulation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;
using StbImageWriteSharp;

#pragma warning disable CS0660, CS0661 // equality is the engine's: a destroyed object equals null

namespace UnityEngine
{
    public enum HideFlags { DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Trilinear = 2 }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { ContinuousSpeculative = 3 }
    public enum QueryTriggerInteraction { Ignore = 1 }

    public class Object
    {
        static readonly List<Object> Live = new List<Object>();
        bool _destroyed;
        public string name = "";
        public HideFlags hideFlags;

        public Object() { Live.Add(this); }

        static bool Gone(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Gone(a) && Gone(b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destroying takes effect at once here, unlike Unity, where Destroy waits until the end of
        /// the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Gone(o)) return;
            o._destroyed = true;
            Live.Remove(o);
            o.OnDestroy();
        }

        public static void DestroyImmediate(Object o) => Destroy(o);

        internal virtual void OnDestroy() { }

        /// <summary>
        /// Every live object is listed here, including assets such as meshes and materials, whereas
        /// Unity's FindObjectsOfType leaves out assets and inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
            => Components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        // A primitive comes with its mesh, a renderer and the collider of its shape.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var o = new GameObject(type.ToString());
            // The mesh has no vertices and the renderer has no material, unlike Unity's
            // primitives, which get built-in geometry and the default material.
            o.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            o.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) o.AddComponent<SphereCollider>();
            else o.AddComponent<CapsuleCollider>();
            return o;
        }

        internal override void OnDestroy()
        {
            transform.SetParent(null, false);
            foreach (var c in Components.ToArray()) Destroy(c);
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
            => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroy() => gameObject.Components.Remove(this);
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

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

        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? m : parent.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            // Only position and rotation are kept; Unity also adjusts localScale so that the world
            // scale stays the same.
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class CapsuleCollider : Collider
    {
        public int direction;
        public float radius, height;
        public Vector3 center;
    }

    public class SphereCollider : Collider
    {
        public float radius;
        public Vector3 center;
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// angularDrag and maxAngularVelocity start at 0, not at Unity's defaults of 0.05 and 7,
        /// and velocity changes only when set, since nothing simulates the body.
        /// </summary>
        public float mass = 1, angularDrag, maxAngularVelocity;
        public bool isKinematic;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 velocity, angularVelocity;
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        /// <summary>
        /// uv and triangles keep the caller's array and the vertices getter returns the stored one,
        /// while Unity copies on each set and each get.
        /// </summary>
        public Vector2[] uv;
        public int[] triangles;

        // The engine copies the array handed in, so the caller may keep writing to its own.
        public Vector3[] vertices { get => _vertices; set => _vertices = (Vector3[])value.Clone(); }

        public void MarkDynamic() { }
        // Normals, tangents and bounds only feed the renderer, which this stand-in doesn't have.
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Component
    {
        public Material sharedMaterial;
    }

    public class Shader : Object
    {
        // The game's lit shaders and the properties they expose.
        static readonly string[] Known =
        {
            "Universal Render Pipeline/Lit (PBR Workflow)", "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit",
        };
        internal static readonly string[] LitProperties = { "_BaseMap", "_BaseColor", "_BumpMap", "_BumpScale", "_Smoothness", "_Metallic" };

        public static Shader Find(string name) => Array.IndexOf(Known, name) >= 0 ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public readonly Shader shader;
        public bool enableInstancing;
        public int renderQueue;

        public Material(Shader shader) { this.shader = shader; }

        public bool HasProperty(string n) => shader != null && Array.IndexOf(Shader.LitProperties, n) >= 0;
        public void SetTexture(string n, Texture2D t) => _values[n] = t;
        public void SetColor(string n, Color c) => _values[n] = c;
        public void SetFloat(string n, float v) => _values[n] = v;
        public Texture2D GetTexture(string n) => _values.TryGetValue(n, out var t) ? t as Texture2D : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
    }

    // Pixels are kept row by row, the bottom row first, as the engine stores them.
    public class Texture2D : Object
    {
        internal Color32[] Pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;

        /// <summary>
        /// The format, mip chain and linear flags are ignored; every texture holds Color32 pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false) => Resize(width, height);

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color32[w * h];
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors) => Array.Copy(colors.Items, Pixels, Pixels.Length);

        // Uploading to the graphics card is all that Apply does in the engine.
        public void Apply(bool updateMipmaps) { }

        // Samples between the four nearest pixel centres; outside the image the edge pixels repeat.
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = (int)MathF.Floor(fx), y0 = (int)MathF.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            // Edge pixels repeat whatever the wrapMode is, whereas Unity wraps around in a
            // repeating mode.
            Color At(int x, int y) => Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
            Color Mix(Color a, Color b, float t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
            return Mix(Mix(At(x0, y0), At(x0 + 1, y0), tx), Mix(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx), ty);
        }
    }

    // PNG reading and writing, handed on to the stb_image ports; image files list the top row first.
    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored, and data that can't be decoded throws, where Unity's
        /// LoadImage returns false.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            var img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            tex.Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.Pixels[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var data = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.Pixels[(tex.height - 1 - y) * tex.width + x];
                    int i = (y * tex.width + x) * 4;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b; data[i + 3] = c.a;
                }
            using var png = new MemoryStream();
            new ImageWriter().WritePng(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
            return png.ToArray();
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Collider collider;
    }

    // The level is a flat floor at y = 0 with its own collider.
    public static class Physics
    {
        public static readonly Collider Floor = new GameObject("Floor").AddComponent<Collider>();
        static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// Only the floor is tested, and layerMask and triggers are ignored, unlike Unity's
        /// raycast, which checks every collider.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hit = default;
            var d = direction.normalized;
            // Only a ray that starts above the floor and heads down reaches it.
            if (origin.y < 0 || d.y >= 0) return false;
            var t = origin.y / -d.y;
            if (t > maxDistance) return false;
            hit = new RaycastHit { point = origin + d * t, collider = Floor };
            return true;
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore) { Ignored.Add((a, b)); Ignored.Add((b, a)); }
            else { Ignored.Remove((a, b)); Ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains((a, b));
    }

    // The clock, advanced by the host's frame loop.
    public static class Time
    {
        /// <summary>
        /// These are settable fields here, while Unity's are read-only and advanced by the engine.
        /// </summary>
        public static float time, deltaTime, unscaledTime;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    // Stand-in for the interop layer's wrapper of a managed array of structs handed to the engine.
    public class Il2CppStructArray<T> where T : struct
    {
        internal readonly T[] Items;

        public Il2CppStructArray(T[] items) { Items = items; }

        public static implicit operator Il2CppStructArray<T>(T[] items) => new Il2CppStructArray<T>(items);
    }
}
