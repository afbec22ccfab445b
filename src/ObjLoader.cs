/*
 * Reads a Wavefront OBJ file line by line into a Unity mesh, or returns null when no vertex or
 * triangle was built. Positions, texture coordinates and normals are collected first, and each
 * face corner is then resolved through Vertex into one shared output vertex per distinct index
 * triple. Faces are fanned into triangles. Before the mesh is built, the vertices are moved so the
 * mesh's horizontal centre and lowest point sit at the origin. The final bounds are left in
 * LastBounds.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace CowMod;

/// <summary>Minimal Wavefront OBJ importer - enough for a textured prop pack. Converts right-handed
/// OBJ space into Unity's left-handed space, splits faces into triangles (fan), rebuilds vertices so
/// position/uv/normal agree, and centres the mesh on its horizontal centre and lowest point so it
/// stands on the floor by its origin.</summary>
internal static class ObjLoader
{
    /// <summary>
    /// Overwritten by each Load that builds a mesh, and left untouched when Load returns null.
    /// </summary>
    internal static Bounds LastBounds;

    internal static Mesh Load(string path)
    {
        List<Vector3> positions = new List<Vector3>();
        List<Vector2> texCoords = new List<Vector2>();
        List<Vector3> normalsIn = new List<Vector3>();
        List<Vector3> verts = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<Vector3> norms = new List<Vector3>();
        List<int> tris = new List<int>();
        Dictionary<long, int> map = new Dictionary<long, int>();
        bool hasNormals = true;

        foreach (string raw in File.ReadLines(path))
        {
            // Lines shorter than two characters are skipped before trimming, since no usable
            // record fits in them.
            if (raw.Length < 2) continue;
            string line = raw.Trim();
            if (line.StartsWith("v "))
            {
                string[] p = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Negating x mirrors OBJ space into Unity's, so the OBJ point (1, 2, 3) becomes
                // (-1, 2, 3).
                positions.Add(new Vector3(-ParseFloat(p[1]), ParseFloat(p[2]), ParseFloat(p[3])));
            }
            else if (line.StartsWith("vt "))
            {
                string[] p = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Only u and v are read; a third texture coordinate, if present, is ignored.
                texCoords.Add(new Vector2(ParseFloat(p[1]), ParseFloat(p[2])));
            }
            else if (line.StartsWith("vn "))
            {
                string[] p = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Normals are mirrored on x the same way as positions so they still face outward.
                normalsIn.Add(new Vector3(-ParseFloat(p[1]), ParseFloat(p[2]), ParseFloat(p[3])));
            }
            else if (line.StartsWith("f "))
            {
                string[] p = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                int n = p.Length - 1;
                // A face needs at least three corners; shorter f lines are dropped.
                if (n < 3) continue;
                int[] ids = new int[n];
                for (int i = 0; i < n; i++) ids[i] = Vertex(p[i + 1], positions, texCoords, normalsIn, verts, uvs, norms, map, ref hasNormals);
                for (int i = 1; i < n - 1; i++)   // fan out the polygon, flipping it into Unity's winding
                {
                    // For a quad whose corners resolve to a, b, c, d this emits (a, c, b) and (a,
                    // d, c); the reversed order makes up for the mirrored x axis.
                    tris.Add(ids[0]);
                    tris.Add(ids[i + 1]);
                    tris.Add(ids[i]);
                }
            }
        }

        if (verts.Count == 0 || tris.Count == 0) return null;

        Vector3 lo = verts[0], hi = verts[0];
        foreach (Vector3 v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
        // If x spans -2 to 4, z spans -1 to 1 and the lowest y is -0.5, the shift is (-1, 0.5, 0),
        // so the lowest vertex lands on y = 0.
        Vector3 shift = new Vector3(-(lo.x + hi.x) * 0.5f, -lo.y, -(lo.z + hi.z) * 0.5f);
        for (int i = 0; i < verts.Count; i++) verts[i] += shift;

        Mesh mesh = new Mesh { name = "CowMesh" };
        // Above 65000 vertices, 32-bit indices are switched on, because the default 16-bit index
        // format tops out at 65535.
        if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(verts);
        // Vertex adds exactly one uv and one normal per vertex, so these lists always match verts
        // in length.
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        // A single corner without a normal makes hasNormals false. All normals are then recomputed,
        // discarding the up placeholders.
        if (hasNormals) mesh.SetNormals(norms);
        else mesh.RecalculateNormals();
        // Bounds are rebuilt after the shift, so LastBounds reports the moved mesh.
        mesh.RecalculateBounds();
        LastBounds = mesh.bounds;
        return mesh;
    }

    /// <summary>
    /// Turns one face token of the form p, p/t, p//n or p/t/n into an output vertex index. A corner
    /// whose index triple was already seen reuses its vertex, so corners shared between faces stay
    /// shared.
    /// </summary>
    private static int Vertex(string token, List<Vector3> positions, List<Vector2> texCoords,
        List<Vector3> normalsIn, List<Vector3> verts, List<Vector2> uvs, List<Vector3> norms,
        Dictionary<long, int> map, ref bool hasNormals)
    {
        string[] idx = token.Split('/');
        int pi = Index(idx[0], positions.Count);
        int ti = idx.Length > 1 && idx[1].Length > 0 ? Index(idx[1], texCoords.Count) : -1;
        int ni = idx.Length > 2 && idx[2].Length > 0 ? Index(idx[2], normalsIn.Count) : -1;

        // Each index is stored plus one in its own 21-bit field, so a missing one packs as 0;
        // position 0, no uv and normal 2 give (1 << 42) | 0 | 3.
        long key = ((long)(pi + 1) << 42) | ((long)(ti + 1) << 21) | (ni + 1L);
        if (map.TryGetValue(key, out int existing)) return existing;

        int id = verts.Count;
        verts.Add(positions[pi]);
        uvs.Add(ti >= 0 ? texCoords[ti] : Vector2.zero);
        if (ni >= 0) norms.Add(normalsIn[ni]);
        else { norms.Add(Vector3.up); hasNormals = false; }
        map[key] = id;
        return id;
    }

    private static int Index(string text, int count)
    {
        int i = int.Parse(text, CultureInfo.InvariantCulture);
        // Positive OBJ indices are 1-based; negative ones count back from the end of the list read
        // so far, so -1 with 10 positions gives 9.
        return i > 0 ? i - 1 : count + i;
    }

    private static float ParseFloat(string text)
    {
        // The invariant culture makes "1.5" parse the same on every system locale, and
        // NumberStyles.Float also accepts exponents such as 1e-3.
        return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
