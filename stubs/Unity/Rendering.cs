// Stand-in for Unity's rendering, physics and camera (Mesh, Material, Shader, Texture2D, renderers,
// colliders, Physics.RaycastAll, Camera, Animator). Renderers are data only: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        public IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices.Aggregate(Vector3.Min), hi = vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>Each vertex gets the normalised sum of the normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                for (int k = 0; k < 3; k++) sum[triangles[i + k]] += n;
            }
            normals = sum.Select(n => n.normalized).ToArray();
        }
    }

    public class Shader : Object
    {
        public bool isSupported = true;
        /// <summary>
        /// Every name gives a new supported Shader, unlike Unity, whose Shader.Find returns null
        /// for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Texture
    {
        public byte[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Decodes a PNG or JPG into RGBA pixels and takes its size; false on bad data.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                (width, height, pixels) = (image.Width, image.Height, image.Data);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class Material : Object
    {
        private static readonly string[] Properties = { "_Color", "_MainTex", "_Glossiness" };
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            (shader, mainTexture, color, name) = (source.shader, source.mainTexture, source.color, source.name);
            foreach (var pair in source._floats) _floats[pair.Key] = pair.Value;
        }

        /// <summary>
        /// The answer comes from a fixed list and ignores the shader, whereas Unity checks the
        /// material's actual shader for the property.
        /// </summary>
        public bool HasProperty(string name) => Properties.Contains(name);
        public void SetFloat(string name, float value) => _floats[name] = value;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        private Material _own;

        /// <summary>This renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (_own == null && sharedMaterial != null) sharedMaterial = _own = new Material(sharedMaterial);
                return _own;
            }
            set => sharedMaterial = _own = value;
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Animator : Behaviour { }
    public class PhysicMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicMaterial sharedMaterial;
    }

    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; }
    public class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1; }
    public class MeshCollider : Collider { public Mesh sharedMesh; }

    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>Hits the world boxes of the enabled, solid box colliders in the scene.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            // Only box colliders are tested and layerMask is ignored, while Unity also hits
            // sphere, capsule and mesh colliders and filters by layer. Triggers are always skipped
            // here, whatever queryTriggerInteraction asks for.
            foreach (BoxCollider box in Object.Live.OfType<BoxCollider>())
            {
                if (!box.enabled || box.isTrigger || !box.gameObject.activeInHierarchy) continue;
                // In the box's own space the ray's parameter still counts world distance.
                Vector3 o = box.transform.InverseTransformPoint(origin) - box.center;
                Vector3 d = box.transform.InverseTransformPoint(origin + direction) - box.center - o;
                float near = 0f, far = maxDistance;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    float half = box.size[i] * 0.5f;
                    if (Math.Abs(d[i]) < 1e-8f) { if (Math.Abs(o[i]) > half) near = far + 1f; continue; }
                    float t1 = (-half - o[i]) / d[i], t2 = (half - o[i]) / d[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                // A ray that starts inside a box hits it at distance 0, unlike Unity, which does
                // not report colliders containing the ray origin. The direction is not normalised
                // either, so distances and maxDistance count in multiples of its length, where
                // Unity uses world units.
                if (near <= far) hits.Add(new RaycastHit { distance = near, collider = box });
            }
            return hits.ToArray();
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, aspect = 16f / 9f;

        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera" && c.gameObject.activeInHierarchy);

        /// <summary>x and y run 0 to 1 across the view; z is the depth in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = (float)Math.Tan(fieldOfView * Math.PI / 360.0) * local.z;
            return new Vector3(0.5f + local.x / (2f * h * aspect), 0.5f + local.y / (2f * h), local.z);
        }
    }
}
