using System;
using System.IO;
using UnityEngine;

namespace WilsonMod;

/// <summary>
/// Wilson's 3D model, built in code: a UV sphere of the given radius whose surface is pulled
/// in slightly (up to 1.5% of the radius) along the volleyball's panel seams, which are found
/// by projecting each vertex direction onto a cube.
/// </summary>
internal static class WilsonMesh
{
    private static Mesh _cachedMesh;
    private static Material _cachedMaterial;

    internal static Mesh GetMesh(float radius)
    {
        // The radius counts only on the first call. Every later call returns this mesh unchanged.
        if (_cachedMesh != null) return _cachedMesh;

        int latSegments = 36;
        int lonSegments = 56;
        // 37 × 57 = 2109 vertices. The u = 0 and u = 1 columns share positions but not UVs, so the
        // texture wraps without a smeared strip.
        int vertCount = (latSegments + 1) * (lonSegments + 1);

        Vector3[] verts = new Vector3[vertCount];
        Vector2[] uvs = new Vector2[vertCount];

        int vi = 0;
        for (int lat = 0; lat <= latSegments; lat++)
        {
            float v = lat / (float)latSegments;
            float latAngle = v * Mathf.PI;
            // At v = 0 the ring radius is 0 and the height is 1 (top pole); at v = 1 it is the
            // bottom pole.
            float ringRadius = Mathf.Sin(latAngle);
            float ringHeight = Mathf.Cos(latAngle);

            for (int lon = 0; lon <= lonSegments; lon++)
            {
                float u = lon / (float)lonSegments;
                // Longitude runs from -π to π, so u = 0.5 faces +Z.
                float lonAngle = (u - 0.5f) * 2f * Mathf.PI;

                float cx = -ringRadius * Mathf.Sin(lonAngle);
                float cy = ringHeight;
                float cz = ringRadius * Mathf.Cos(lonAngle);

                // Full radius on the panels, indented by 1.5% on the seams.
                float rawPanel = PanelHeight(cx, cy, cz);
                // The radius ranges from 0.985r on a seam to r on a panel, e.g. 0.394 to 0.4 for r
                // = 0.4.
                float scaled = radius * (1f - 0.015f * (1f - rawPanel));
                verts[vi] = new Vector3(cx * scaled, cy * scaled, cz * scaled);
                uvs[vi] = new Vector2(u, 1f - v);
                vi++;
            }
        }

        // 36 × 56 × 6 = 12096 slots. The pole rows write only 3 indices per quad, so 11760 are
        // used (3920 triangles) and the resize below always happens.
        int[] tris = new int[latSegments * lonSegments * 6];

        // the first and last ring collapse to a pole, so their degenerate triangles are skipped
        int ti = 0;
        for (int latR = 0; latR < latSegments; latR++)
        {
            for (int lon = 0; lon < lonSegments; lon++)
            {
                int curRow = latR * (lonSegments + 1);
                int nextRow = (latR + 1) * (lonSegments + 1);

                int a = curRow + lon;
                int b = curRow + lon + 1;
                int c = nextRow + lon;
                int d = nextRow + lon + 1;

                bool top = latR == 0;
                bool bottom = latR == latSegments - 1;

                // The index order sets the winding, so front faces point outward.
                if (!top) { tris[ti++] = a; tris[ti++] = b; tris[ti++] = c; }
                if (!bottom) { tris[ti++] = b; tris[ti++] = d; tris[ti++] = c; }
            }
        }
        // trim to actual count in case some indices went unused
        if (ti < tris.Length)
        {
            Array.Resize(ref tris, ti);
        }

        Mesh mesh = new Mesh { name = "WilsonVolleyballMesh" };
        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.triangles = tris;
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        mesh.hideFlags = HideFlags.HideAndDontSave;

        _cachedMesh = mesh;
        WilsonPlugin.Log.LogInfo($"Built 3D Wilson volleyball mesh ({vertCount} verts, {ti / 3} tris, radius={radius:F3}m).");
        return _cachedMesh;
    }

    /// <summary>
    /// Panel relief for a unit direction: 0 on a seam, rising smoothly to 1 a short distance
    /// away from it. The direction is projected onto the face of the cube its largest component
    /// points at; seams are that face's edges plus two horizontal lines at a third of its height.
    /// </summary>
    private static float PanelHeight(float nx, float ny, float nz)
    {
        float ax = Mathf.Abs(nx), ay = Mathf.Abs(ny), az = Mathf.Abs(nz);
        float cubeU, cubeV;

        if (az >= ax && az >= ay)
        {
            // This keeps Atan2 away from a zero second argument.
            float m = Mathf.Max(az, 1e-5f);
            // Atan2(n, m) reaches π/4 where the component equals the dominant one, so ×4/π maps
            // the face to -1..1 with the edges at ±1.
            cubeU = Mathf.Atan2(nx, m) * (4f / Mathf.PI);
            cubeV = Mathf.Atan2(ny, m) * (4f / Mathf.PI);
        }
        else if (ax >= ay)
        {
            float m = Mathf.Max(ax, 1e-5f);
            cubeU = Mathf.Atan2(ny, m) * (4f / Mathf.PI);
            cubeV = Mathf.Atan2(nz, m) * (4f / Mathf.PI);
        }
        else
        {
            float m = Mathf.Max(ay, 1e-5f);
            cubeU = Mathf.Atan2(nz, m) * (4f / Mathf.PI);
            cubeV = Mathf.Atan2(nx, m) * (4f / Mathf.PI);
        }

        // distance to the face's edges and to the two inner seams at v = ±1/3
        float dEdge = Mathf.Min(1f - Mathf.Abs(cubeU), 1f - Mathf.Abs(cubeV));
        float dRing = Mathf.Min(Mathf.Abs(cubeV - 1f / 3f), Mathf.Abs(cubeV + 1f / 3f));
        // ×π/4 converts face units back to an angle in radians.
        float d = Mathf.Min(dEdge, dRing) * (Mathf.PI / 4f);

        // smoothstep from the seam over a narrow band
        float t = Mathf.Clamp01(d / 0.022f);
        return t * t * (3f - 2f * t);
    }

    internal static Material GetMaterial()
    {
        if (_cachedMaterial != null) return _cachedMaterial;

        // The albedo is loaded as sRGB and the normal map as linear, because normal data must not
        // be gamma-corrected.
        Texture2D albedo = LoadTexture("wilson_albedo.png", linear: false);
        Texture2D normal = LoadTexture("wilson_normal.png", linear: true);

        Shader shader = null;
        string shaderUsed = "none";
        // The first supported shader in this order wins; shaderUsed stays "none" if none matches.
        foreach (string candidate in new[] { "Standard", "Legacy Shaders/Bumped Diffuse", "Legacy Shaders/Diffuse", "Unlit/Texture" })
        {
            shader = Shader.Find(candidate);
            if (shader != null && shader.isSupported) { shaderUsed = candidate; break; }
        }

        Material m = new Material(shader) { name = "WilsonVolleyballMaterial", hideFlags = HideFlags.HideAndDontSave };
        if (albedo != null) m.mainTexture = albedo;
        if (normal != null && m.HasProperty("_BumpMap"))
        {
            m.SetTexture("_BumpMap", normal);
            if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 0.9f);
            // The Standard shader samples _BumpMap only with this keyword enabled.
            m.EnableKeyword("_NORMALMAP");
        }
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.28f);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);

        WilsonPlugin.Log.LogInfo($"Created Wilson material using shader '{shaderUsed}' (albedo={(albedo != null ? $"{albedo.width}x{albedo.height}" : "null")}, normal={(normal != null ? "ok" : "null")}).");

        _cachedMaterial = m;
        return _cachedMaterial;
    }

    private static Texture2D LoadTexture(string filename, bool linear)
    {
        string path = Path.Combine(WilsonPlugin.PluginDir, filename);
        if (!File.Exists(path)) { WilsonPlugin.Log.LogError($"Missing texture file: {path}"); return null; }
        try
        {
            // The 2×2 size is a placeholder, since LoadImage resizes the texture to the PNG.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: linear);
            if (!tex.LoadImage(File.ReadAllBytes(path)))
            {
                WilsonPlugin.Log.LogError($"Failed to decode PNG: {path}");
                return null;
            }
            tex.name = Path.GetFileNameWithoutExtension(filename);
            // U repeats to wrap around the longitude; V is clamped so the poles do not sample the
            // opposite edge.
            tex.wrapModeU = TextureWrapMode.Repeat;
            tex.wrapModeV = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 8;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }
        catch (Exception ex)
        {
            WilsonPlugin.Log.LogError($"Error loading texture {filename}: {ex}");
            return null;
        }
    }
}
