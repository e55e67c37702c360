/*
 * Reads binary model resources embedded in the mod's own assembly and builds a Unity mesh with one
 * submesh and one material per part. TryLoad reads a header, then for each part its colour, cull
 * flag, optional texture name, vertices and indices. It appends vertices to shared lists, so the
 * indices of later parts are offset. A named texture goes through LoadTexture and then
 * MakeTexturedMaterial. When no textured material results, MakeMaterial builds a plain colour one,
 * with AverageColor giving the colour of a textured part. Every created asset is flagged so that
 * unused-asset unloading skips it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace ObbeVio;

// Loads item models embedded in the DLL as resources and bakes each into a runtime
// mesh with one material per submesh.
internal static class BakedModel
{
    // the chosen texture shader (or the lack of one) is logged only once.
    private static bool _loggedTexShader;

    /// <summary>
    /// Returns false when the resource is missing or has an unknown header, and logs any read error
    /// (such as a truncated stream) and returns false. The out values are only assigned at the end,
    /// so on any failure both stay null. The returned materials array lines up index for index with
    /// the mesh's submeshes.
    /// </summary>
    internal static bool TryLoad(string resourceName, out Mesh mesh, out Material[] materials)
    {
        // out parameters must be assigned before any early return.
        mesh = null;
        materials = null;

        try
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null) return false;

            using BinaryReader r = new BinaryReader(stream);
            // DOP4 adds texture support: a UV channel per vertex and an optional texture
            // resource name per submesh. DOP1 models carry colours only and are still read.
            string magic = new string(r.ReadChars(4));
            if (magic != "DOP1" && magic != "DOP4") return false;
            bool hasUvs = magic == "DOP4";
            // Layout after the header: an Int32 part count, then for each part an Int32 vertex
            // count, an Int32 index count, four floats of RGBA colour, an Int32 cull flag, the
            // DOP4 texture name, the vertex data, then UInt16 indices.
            int nSub = r.ReadInt32();

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var colors = new List<Color32>();
            var submeshTris = new List<int[]>();
            var mats = new List<Material>();

            for (int s = 0; s < nSub; s++)
            {
                int nv = r.ReadInt32();
                int ntri = r.ReadInt32();
                Color col = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                // any non-zero value turns backface culling off for this part.
                bool cullOff = r.ReadInt32() != 0;

                string texName = null;
                if (hasUvs)
                {
                    // the length is a character count read through the reader's text decoding;
                    // zero or less means the part has no texture.
                    int nameLen = r.ReadInt32();
                    if (nameLen > 0) texName = new string(r.ReadChars(nameLen));
                }
                // one named texture per submesh.
                Texture2D tex = texName != null ? LoadTexture(texName) : null;
                Material mat = tex != null ? MakeTexturedMaterial(tex, cullOff) : null;

                // Example: a DOP1 part with colour (1, 0, 0, 1) keeps red; a DOP4 part whose
                // texture loads but finds no shader gets the texture's average colour.
                Color baseCol = col;
                if (tex != null)
                {
                    // a textured material draws the picture itself, so the vertex colour
                    // stays white; without one the texture's average colour is used.
                    if (mat != null) baseCol = Color.white;
                    else baseCol = AverageColor(tex);
                }
                // if no textured material could be made, the submesh still has to be
                // visible, so fall back to a plain colour material.
                if (mat == null) mat = MakeMaterial(baseCol, cullOff);

                // Stored indices are local to their part, so they are shifted by the vertices
                // already collected. Example: if earlier parts added 100 vertices, a stored index
                // 5 becomes 105.
                int baseV = verts.Count;
                // every vertex of a part gets the same colour; the conversion maps 1.0 to 255.
                Color32 c32 = baseCol;
                for (int i = 0; i < nv; i++)
                {
                    verts.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                    norms.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                    // UVs are only collected for DOP4, so the UV list stays as long as the vertex
                    // list.
                    if (hasUvs) uvs.Add(new Vector2(r.ReadSingle(), r.ReadSingle()));
                    colors.Add(c32);
                }
                int[] tris = new int[ntri];
                for (int i = 0; i < ntri; i++) tris[i] = baseV + r.ReadUInt16();
                submeshTris.Add(tris);
                mats.Add(mat);
            }

            Mesh m = new Mesh { name = resourceName };
            // needed when a mesh collects more than 65,535 vertices
            m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(verts);
            m.SetNormals(norms);
            if (hasUvs) m.SetUVs(0, uvs);
            m.SetColors(colors);
            // submesh s receives the triangles of part s, matching materials[s].
            m.subMeshCount = submeshTris.Count;
            for (int s = 0; s < submeshTris.Count; s++) m.SetTriangles(submeshTris[s], s);
            m.RecalculateBounds();
            // keeps the mesh from being freed by Resources.UnloadUnusedAssets while nothing
            // references it.
            m.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            mesh = m;
            materials = mats.ToArray();
            return true;
        }
        catch (Exception ex)
        {
            AwfulBindingsPlugin.Log.LogError("Could not load baked model " + resourceName + ": " + ex.Message);
            return false;
        }
    }

    // a texture embedded in the DLL as image bytes
    private static Texture2D LoadTexture(string resourceName)
    {
        try
        {
            using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (s == null) return null;
            byte[] data;
            // the resource is copied into a byte array because LoadImage takes the whole encoded
            // image at once.
            using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
            // the 2x2 size is only a placeholder; LoadImage resizes the texture to the image it
            // decodes; mipmaps are off.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage returns false for bytes it cannot decode, and the caller then treats the
            // part as untextured.
            if (!ImageConversion.LoadImage(tex, data)) return null;
            // point filtering keeps pixel art crisp instead of blurring it.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return tex;
        }
        catch { return null; }
    }

    // for the colour fallback when a texture cannot be used directly.
    private static Color AverageColor(Texture2D tex)
    {
        try
        {
            // GetPixels32 throws on a texture that can't be read, which falls through to gray.
            Color32[] px = tex.GetPixels32();
            long r = 0, g = 0, b = 0;
            foreach (Color32 p in px) { r += p.r; g += p.g; b += p.b; }
            // Math.Max guards an empty pixel array against division by zero, giving black.
            // Example: one pure red pixel and one black pixel sum r to 255, so red is 255 / (255 *
            // 2) = 0.5.
            int n = Math.Max(1, px.Length);
            // alpha is ignored and the result is always opaque.
            return new Color(r / (255f * n), g / (255f * n), b / (255f * n), 1f);
        }
        catch { return Color.gray; }
    }

    // Picks the first shader found that can draw the texture: an unlit texture shader,
    // then Standard (drawing the texture through emission), then Sprites/Default.
    // Returns null if none exist, and the caller falls back to the average colour.
    private static Material MakeTexturedMaterial(Texture2D tex, bool cullOff)
    {
        Material mat = null;
        string shaderName = null;

        Shader su = Shader.Find("Unlit/Texture");
        if (su == null) su = Shader.Find("Mobile/Unlit (Supports Lightmap)");
        if (su != null) { mat = new Material(su); shaderName = su.name; }
        else if ((su = Shader.Find("Standard")) != null)
        {
            // The Standard shader is lit, so its base colour, specular and reflections
            // are turned off and the texture is shown through the emission map instead.
            mat = new Material(su);
            // a black base colour removes the lit albedo term, leaving only the emission to show
            // the texture.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.black);
            if (mat.HasProperty("_SpecColor")) mat.SetColor("_SpecColor", Color.black);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0f);
            if (mat.HasProperty("_SpecularHighlights")) mat.SetFloat("_SpecularHighlights", 0f);
            if (mat.HasProperty("_GlossyReflections")) mat.SetFloat("_GlossyReflections", 0f);
            mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            mat.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
            mat.EnableKeyword("_EMISSION");
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.white);
            if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", tex);
            shaderName = "Standard (emission)";
        }
        else if ((su = Shader.Find("Sprites/Default")) != null)
        { mat = new Material(su); shaderName = "Sprites/Default"; }
        else {
            // this path also sets the flag, so a later success is not logged either; only the
            // first outcome is reported.
            if (!_loggedTexShader) { _loggedTexShader = true; AwfulBindingsPlugin.Log.LogWarning("Ammo crate: no shader found that can draw its texture, using the average colour instead."); }
            return null;
        }

        if (!_loggedTexShader)
        {
            _loggedTexShader = true;
            AwfulBindingsPlugin.Log.LogInfo("Ammo crate texture shader: " + shaderName);
        }

        // For the Standard path this also lands in the albedo slot, but the black base colour
        // cancels it.
        mat.mainTexture = tex;
        // 0 and 2 are CullMode.Off and CullMode.Back.
        if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", cullOff ? 0 : 2);
        mat.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return mat;
    }

    // Unlit colour material. Tries Unity's internal colour shader first, then any
    // stock fallback. cullOff disables backface culling.
    internal static Material MakeMaterial(Color color, bool cullOff)
    {
        // vcShader marks the shaders this code treats as tinting by vertex colour. Those get a
        // white _Color so the baked vertex colours show through unchanged; the others get the
        // colour itself.
        bool vcShader = true;
        Shader sh = Shader.Find("Hidden/Internal-Colored");
        if (sh == null) { sh = Shader.Find("Unlit/Color"); vcShader = false; }
        if (sh == null) { sh = Shader.Find("Sprites/Default"); vcShader = true; }
        if (sh == null) { sh = Shader.Find("Standard"); vcShader = false; }
        // returns null when none of the four shaders exist.
        if (sh == null) return null;

        Material mat = new Material(sh);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", vcShader ? Color.white : color);
        if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", cullOff ? 0 : 2);
        if (mat.HasProperty("_ZWrite")) mat.SetInt("_ZWrite", 1);
        // source One and destination Zero draw the material opaquely, replacing what is behind it.
        if (mat.HasProperty("_SrcBlend")) mat.SetInt("_SrcBlend", 1);
        if (mat.HasProperty("_DstBlend")) mat.SetInt("_DstBlend", 0);
        mat.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return mat;
    }
}
