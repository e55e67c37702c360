/*
 * Reads a custom binary mesh from an embedded resource once, builds one shared template Mesh and
 * material array, and gives each Create call a new GameObject with its own copy of that mesh.
 * Create calls Load lazily, and Load runs only while no template exists. Load parses every
 * submesh, builds a material per submesh through MakeMaterial, may replace submesh 1's material
 * through UseBakedTexture, and then calls BuildRig to fill the internal static per-vertex arrays
 * and HipX. A failed load is remembered in _failed, so later calls return null without retrying. A
 * failed rig only clears BaseVerts, and the model still loads.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObbeVio
{
    /// <summary>
    /// Loads the Doppleganger character from the embedded doppleganger.bin and spawns it
    /// as a plain world object. One mesh with one submesh per material; submesh 1 may take
    /// the embedded baked texture. The rig data the animator needs is built at load.
    /// </summary>
    internal static class DopplegangerModel
    {
        private const string ResourceName = "doppleganger.bin";
        private const string TextureResourceName = "BakedTexture.png";
        /// <summary>
        /// The texture is cut to at most this many rows, counted from the top of the image.
        /// </summary>
        private const int TextureCropRows = 500;

        /// <summary>
        /// Template built once by Load and cloned by Create. It stays null until a load succeeds,
        /// and Create uses that null to decide whether to load.
        /// </summary>
        private static Mesh _mesh;
        /// <summary>
        /// Shared by every instance through sharedMaterials, never copied per instance. An entry
        /// can be null when MakeMaterial found no shader.
        /// </summary>
        private static Material[] _materials;
        /// <summary>
        /// Set when Load fails and never cleared, so Create returns null for the rest of the
        /// session.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Rest positions in mesh vertex order. They are null before a successful rig and after
        /// BuildRig throws.
        /// </summary>
        internal static Vector3[] BaseVerts;
        /// <summary>
        /// Parallel to BaseVerts: -1, 0 or +1 per vertex as Classify sets it, with 0 for submesh 0
        /// and for unclassified vertices.
        /// </summary>
        internal static sbyte[] ArmSide;
        /// <summary>
        /// Arm weight per vertex in 0..1, eased by SmoothStep in Classify.
        /// </summary>
        internal static float[] ArmW;
        /// <summary>
        /// Leg side per vertex, -1, 0 or +1. BuildRig also uses it to average the hip X values.
        /// </summary>
        internal static sbyte[] LegSide;
        /// <summary>
        /// Knee weight per vertex in 0..1, rising linearly as y falls in Classify.
        /// </summary>
        internal static float[] KneeW;
        // model-space X of each leg's hip axis, recomputed from the leg vertices when the rig is built
        internal static readonly float[] HipX = { -0.062f, 0.073f };

        /// <summary>
        /// Returns null when the model cannot load. Otherwise it returns a new object that the
        /// caller owns.
        /// </summary>
        internal static GameObject Create()
        {
            if (_failed)
            {
                return null;
            }
            if (_mesh == null && !Load())
            {
                _failed = true;
                return null;
            }

            var go = new GameObject("Doppleganger");
            // Keeps the object alive across scene loads, so it is destroyed only when some code
            // destroys it explicitly.
            UnityEngine.Object.DontDestroyOnLoad(go);

            // Each instance gets its own mesh copy, so vertex changes on one instance never reach
            // the template or other instances.
            var mesh = UnityEngine.Object.Instantiate(_mesh);
            mesh.name = "Doppleganger (instance)";
            // Stops an unused-asset sweep from freeing the cloned mesh while the object still uses
            // it.
            mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            mesh.MarkDynamic();
            // Fixed bounds replace computed ones, so culling does not follow vertex changes.
            // Centre y 0.5 with size 4 gives a box from y -1.5 to 2.5, and from -4 to 4 on x and
            // z.
            mesh.bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(8f, 4f, 8f));

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterials = _materials;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.lightProbeUsage = LightProbeUsage.Off;
            rend.reflectionProbeUsage = ReflectionProbeUsage.Off;

            var anim = go.AddComponent<DopplegangerAnimator>();
            // If Init fails, only the animator is removed. The object is still returned as a
            // static mesh.
            if (!anim.Init(mesh))
            {
                UnityEngine.Object.Destroy(anim);
            }
            return go;
        }

        private static bool Load()
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        AwfulBindingsPlugin.Log.LogError("Embedded model not found: " + ResourceName);
                        return false;
                    }
                    using (var r = new BinaryReader(stream))
                    {
                        // DOP1 has one colour per submesh, DOP2 adds per-vertex colours, and DOP3
                        // also adds per-vertex UVs.
                        var header = new string(r.ReadChars(4));
                        if (header != "DOP1" && header != "DOP2" && header != "DOP3")
                        {
                            AwfulBindingsPlugin.Log.LogError("Bad Doppleganger model header");
                            return false;
                        }
                        bool hasColours = header != "DOP1";
                        bool hasUv = header == "DOP3";
                        int submeshCount = r.ReadInt32();

                        var verts = new System.Collections.Generic.List<Vector3>();
                        var normals = new System.Collections.Generic.List<Vector3>();
                        var colors = new System.Collections.Generic.List<Color>();
                        var uvs = new System.Collections.Generic.List<Vector2>();
                        var tris = new System.Collections.Generic.List<int[]>();
                        var mats = new System.Collections.Generic.List<Material>();
                        var subStart = new System.Collections.Generic.List<int>();
                        var subLen = new System.Collections.Generic.List<int>();

                        for (int sm = 0; sm < submeshCount; sm++)
                        {
                            // Each submesh record holds vertex count, index count, RGBA colour and
                            // a cull flag, then nv position and normal pairs, then nv colours for
                            // DOP2 and DOP3, then nv UVs for DOP3, then ni 16-bit indices.
                            int nv = r.ReadInt32();
                            int ni = r.ReadInt32();
                            var color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            bool cullOff = r.ReadInt32() != 0;
                            // Stored indices are local to their submesh. For example, after a
                            // 100-vertex submesh 0, stored index 5 of submesh 1 becomes 105.
                            int baseVert = verts.Count;
                            subStart.Add(baseVert);
                            subLen.Add(nv);
                            for (int v = 0; v < nv; v++)
                            {
                                verts.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                                normals.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                                // For DOP1, the submesh colour is repeated per vertex so the
                                // colour list stays as long as the vertex list.
                                if (!hasColours)
                                {
                                    colors.Add(color);
                                }
                            }
                            if (hasColours)
                            {
                                for (int v = 0; v < nv; v++)
                                {
                                    colors.Add(new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                                }
                            }
                            if (hasUv)
                            {
                                for (int v = 0; v < nv; v++)
                                {
                                    uvs.Add(new Vector2(r.ReadSingle(), r.ReadSingle()));
                                }
                            }
                            var idx = new int[ni];
                            for (int t = 0; t < ni; t++)
                            {
                                // The 16-bit read limits each submesh to 65536 local vertices.
                                // After the offset is added, the combined index can go past that.
                                idx[t] = baseVert + r.ReadUInt16();
                            }
                            tris.Add(idx);
                            // A null material is still added, so material index i keeps matching
                            // submesh i.
                            mats.Add(MakeMaterial(color, cullOff));
                        }

                        // Runs only for DOP3 files with at least two submeshes, since only DOP3
                        // has UVs and the swap replaces mats[1].
                        if (hasUv && mats.Count > 1)
                        {
                            UseBakedTexture(mats);
                        }

                        var mesh = new Mesh { name = "Doppleganger" };
                        // 32-bit indices are needed because offset indices across submeshes can
                        // exceed 65535.
                        mesh.indexFormat = IndexFormat.UInt32;
                        mesh.SetVertices(verts);
                        mesh.SetNormals(normals);
                        mesh.SetColors(colors);
                        if (hasUv)
                        {
                            mesh.SetUVs(0, uvs);
                        }
                        mesh.subMeshCount = tris.Count;
                        for (int i = 0; i < tris.Count; i++)
                        {
                            mesh.SetTriangles(tris[i], i);
                        }
                        // These bounds belong to the template only. Create overrides them on each
                        // clone.
                        mesh.RecalculateBounds();
                        mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                        _mesh = mesh;
                        _materials = mats.ToArray();
                        foreach (var m in _materials)
                        {
                            if (m != null)
                            {
                                m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                            }
                        }
                        // A rig failure must not fail the load. The mesh and materials are already
                        // stored at this point.
                        try
                        {
                            BuildRig(verts, subStart, subLen);
                        }
                        catch (Exception re)
                        {
                            // A null BaseVerts marks the rig as missing. The other arrays are
                            // assigned only at the end of BuildRig, so a throw leaves them as they
                            // were.
                            BaseVerts = null;
                            AwfulBindingsPlugin.Log.LogWarning("Could not rig the Doppleganger (it will stay in a T-pose): " + re.Message);
                        }
                        AwfulBindingsPlugin.Log.LogInfo("Doppleganger model loaded (" + verts.Count + " verts)");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                AwfulBindingsPlugin.Log.LogError("Could not load Doppleganger model: " + e);
                return false;
            }
        }

        /// <summary>
        /// Replaces the body submesh's material with one showing the embedded texture,
        /// cropped to its top rows and optionally dithered. If that fails, the body keeps
        /// its per-vertex colours.
        /// </summary>
        private static void UseBakedTexture(System.Collections.Generic.List<Material> mats)
        {
            try
            {
                var raw = LoadBakedTexture();
                if (raw == null)
                {
                    return;
                }
                // A missing config entry gives scale 1, and a set value is raised to at least
                // 0.05, so 0 becomes 0.05.
                float tile = DopplegangerConfig.TextureScale != null ? Mathf.Max(0.05f, DopplegangerConfig.TextureScale.Value) : 1f;
                var mat = MakeTexturedMaterial(raw, tile);
                if (mat == null)
                {
                    AwfulBindingsPlugin.Log.LogWarning("No textured unlit shader found, the Doppleganger's body keeps its per-vertex speckles");
                    return;
                }
                // The plain material made by Load is destroyed because only this local list holds
                // it; _materials is not set yet.
                if (mats[1] != null)
                {
                    UnityEngine.Object.Destroy(mats[1]);
                }
                mats[1] = mat;
            }
            catch (Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Could not apply " + TextureResourceName + " (the body keeps its per-vertex speckles): " + e.Message);
            }
        }

        private static Texture2D LoadBakedTexture()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(TextureResourceName))
            {
                if (stream == null)
                {
                    AwfulBindingsPlugin.Log.LogWarning("Embedded texture not found: " + TextureResourceName);
                    return null;
                }
                byte[] bytes;
                // LoadImage takes a byte array, so the whole stream is copied into memory first.
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
                // A 2x2 placeholder that LoadImage resizes to the decoded image's size.
                var raw = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!raw.LoadImage(bytes))
                {
                    UnityEngine.Object.Destroy(raw);
                    AwfulBindingsPlugin.Log.LogWarning("Could not decode " + TextureResourceName);
                    return null;
                }
                int w = raw.width;
                // For example, a 1024-row image keeps 500 rows, and a 300-row image keeps all 300.
                int h = Mathf.Min(TextureCropRows, raw.height);
                var rawPx = raw.GetPixels32();
                var px = new Color32[w * h];
                // GetPixels32 orders rows from bottom to top, so starting at row height-h copies
                // the top h rows. For 1024 rows, the copy starts at row 524.
                Array.Copy(rawPx, (raw.height - h) * w, px, 0, w * h);
                for (int i = 0; i < px.Length; i++)
                {
                    // Every pixel is forced opaque, whatever alpha the image had.
                    px[i].a = 255;
                }
                // The decoded texture is freed as soon as its pixels are copied out.
                UnityEngine.Object.Destroy(raw);
                if (DopplegangerConfig.Dither != null && DopplegangerConfig.Dither.Value)
                {
                    // Dithering edits the pixel array before upload, so the texture only ever
                    // holds the dithered result.
                    ApplyDither(px, w, h);
                }
                // smoothing off gives hard nearest-sample pixels,
                // on gives a mipmapped smooth texture
                bool smooth = DopplegangerConfig.SmoothTexture != null && DopplegangerConfig.SmoothTexture.Value;
                // Mipmaps are allocated only when smoothing is on, and Apply(smooth) fills them
                // from the top level.
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, smooth);
                tex.name = "Doppleganger BakedTexture";
                tex.SetPixels32(px);
                tex.Apply(smooth);
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = smooth ? FilterMode.Trilinear : FilterMode.Point;
                tex.anisoLevel = smooth ? 4 : 0;
                tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                return tex;
            }
        }

        // nearest block sample, per-channel conversion to linear space,
        // scaled by a Bayer 8x8 factor, quantized to the band count, and converted
        // back to gamma space before storing
        private static void ApplyDither(Color32[] px, int w, int h)
        {
            // The block size is at least 1, so the loops below always advance.
            int block = Mathf.Max(1, DopplegangerConfig.DitherPixelSize.Value);
            // Steps are the level count minus one, with a minimum of 1. For example, 4 levels
            // gives 3 steps and linear outputs 0, 1/3, 2/3 and 1, while 0 or 1 levels gives 1
            // step.
            int steps = Mathf.Max(1, DopplegangerConfig.DitherLevels.Value - 1);
            // Strength 0 makes every factor 1, so only quantising remains. Strength 1 uses the
            // table factor in full.
            float strength = Mathf.Clamp01(DopplegangerConfig.DitherIntensity.Value);
            // Samples are read from an untouched copy, because px is overwritten block by block.
            var src = (Color32[])px.Clone();
            for (int by = 0; by * block < h; by++)
            {
                for (int bx = 0; bx * block < w; bx++)
                {
                    // The sample is the block's centre, clamped to the image. With block 4 and bx
                    // 2, sx is 10, and a partial last block clamps to w-1.
                    int sx = Mathf.Min(bx * block + block / 2, w - 1);
                    int sy = Mathf.Min(by * block + block / 2, h - 1);
                    var col = src[sy * w + sx];
                    // Any byte divided by 255 plus 0.5 lies in 0.5..1.5, and Lerp pulls it toward
                    // 1. For example, entry 0 with strength 0.5 gives 0.75. The index wraps every
                    // 8 blocks on each axis.
                    float mul = Mathf.Lerp(1f, (Bayer8[(by & 7) * 8 + (bx & 7)] / 255f + 0.5f), strength);
                    var c = new Color32(
                        DitherChannel(col.r, mul, steps),
                        DitherChannel(col.g, mul, steps),
                        DitherChannel(col.b, mul, steps),
                        255);
                    // The last row and column of blocks may be narrower than block, so the fill
                    // stops at the image edge.
                    int xMax = Mathf.Min(bx * block + block, w);
                    int yMax = Mathf.Min(by * block + block, h);
                    for (int y = by * block; y < yMax; y++)
                    {
                        for (int x = bx * block; x < xMax; x++)
                        {
                            px[y * w + x] = c;
                        }
                    }
                }
            }
        }

        private static readonly byte[] Bayer8 =
        {
            252, 124, 220,  92, 244, 116, 212,  84,
             60, 188,  28, 156,  52, 180,  20, 148,
            204,  76, 236, 108, 196,  68, 228, 100,
             12, 140,  44, 172,   4, 132,  36, 164,
            240, 112, 208,  80, 248, 120, 216,  88,
             48, 176,  16, 144,  56, 184,  24, 152,
            192,  64, 224,  96, 200,  72, 232, 104,
              0, 128,  32, 160,   8, 136,  40, 168,
        };

        /// <summary>
        /// For example, v 128 with mul 1 and 3 steps gives linear about 0.216, then floor(1.148) =
        /// 1, then 1/3, then about 156 after gamma. Values above 1 are clamped, so v 255 with mul
        /// 1.5 gives 5/3, which clamps to 255.
        /// </summary>
        private static byte DitherChannel(byte v, float mul, int steps)
        {
            float lin = Mathf.GammaToLinearSpace(v / 255f);
            float q = Mathf.Floor(lin * mul * steps + 0.5f) / steps;
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(Mathf.LinearToGammaSpace(q)) * 255f);
        }

        /// <summary>
        /// A material for the baked texture: an unlit textured shader if one is found,
        /// otherwise Standard with a black base and the texture as emission.
        /// </summary>
        private static Material MakeTexturedMaterial(Texture2D tex, float scale)
        {
            Material mat = null;
            string what;
            // Shader.Find returns null for shaders not in the build, which is why each fallback is
            // tried in turn.
            var shader = Shader.Find("Unlit/Texture");
            if (shader == null)
            {
                shader = Shader.Find("Mobile/Unlit (Supports Lightmap)");
            }
            if (shader != null)
            {
                mat = new Material(shader);
                what = shader.name;
            }
            else
            {
                // no unlit shader: Standard with a black, non-reflective base and the
                // texture driving the emission, so it shows regardless of lighting
                shader = Shader.Find("Standard");
                if (shader == null)
                {
                    // Null tells UseBakedTexture to keep the per-vertex material.
                    return null;
                }
                mat = new Material(shader);
                if (mat.HasProperty("_Color"))
                {
                    mat.SetColor("_Color", Color.black);
                }
                if (mat.HasProperty("_SpecColor"))
                {
                    mat.SetColor("_SpecColor", Color.black);
                }
                if (mat.HasProperty("_Metallic"))
                {
                    mat.SetFloat("_Metallic", 0f);
                }
                if (mat.HasProperty("_Glossiness"))
                {
                    mat.SetFloat("_Glossiness", 0f);
                }
                if (mat.HasProperty("_SpecularHighlights"))
                {
                    mat.SetFloat("_SpecularHighlights", 0f);
                }
                if (mat.HasProperty("_GlossyReflections"))
                {
                    mat.SetFloat("_GlossyReflections", 0f);
                }
                // These keywords are enabled whether or not the matching properties exist.
                mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                mat.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                mat.EnableKeyword("_EMISSION");
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.SetColor("_EmissionColor", Color.white);
                }
                if (mat.HasProperty("_EmissionMap"))
                {
                    mat.SetTexture("_EmissionMap", tex);
                }
                what = "Standard (emission)";
            }
            AwfulBindingsPlugin.Log.LogInfo("Doppleganger body texture: " + what);
            // Set on both paths. With Standard, the black _Color keeps the albedo from adding to
            // the emission.
            mat.mainTexture = tex;
            // Tiling combines with the Repeat wrap mode. For example, scale 2 shows the texture
            // twice across UV 0..1.
            mat.mainTextureScale = new Vector2(scale, scale);
            mat.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return mat;
        }

        /// <summary>
        /// Classifies every vertex of submesh 1 onward into arm and leg zones with their
        /// weights, and sets each leg's hip X from the mean X of its leg vertices.
        /// </summary>
        private static void BuildRig(
            System.Collections.Generic.List<Vector3> verts,
            System.Collections.Generic.List<int> subStart,
            System.Collections.Generic.List<int> subLen)
        {
            int n = verts.Count;
            // A separate copy, so the published rest positions do not share storage with the
            // caller's list.
            var rest = verts.ToArray();

            var armSide = new sbyte[n];
            var armW = new float[n];
            var legSide = new sbyte[n];
            var kneeW = new float[n];

            // when submeshes 1 and 2 have the same vertex count, submesh 2 is treated as a
            // copy of submesh 1: it takes submesh 1's classification vertex by vertex, and
            // only submesh 1 counts towards the hip positions
            bool reweld = subLen.Count >= 3 && subLen[1] == subLen[2];
            // hipEnd limits the hip average to submesh 1 when submesh 2 is a copy, so each vertex
            // counts only once.
            int hipEnd = reweld ? 2 : subLen.Count;

            // Submesh 0 is never classified, so its vertices keep side 0 and weight 0.
            for (int si = 1; si < subLen.Count; si++)
            {
                if (reweld && si == 2)
                {
                    continue;
                }
                for (int k = 0; k < subLen[si]; k++)
                {
                    int v = subStart[si] + k;
                    Classify(rest[v], out armSide[v], out armW[v], out legSide[v], out kneeW[v]);
                    if (reweld && si == 1)
                    {
                        // Index k of submesh 2 matches index k of submesh 1, which is valid
                        // because both have the same count.
                        int mirror = subStart[2] + k;
                        armSide[mirror] = armSide[v];
                        armW[mirror] = armW[v];
                        legSide[mirror] = legSide[v];
                        kneeW[mirror] = kneeW[v];
                    }
                }
            }

            float sumL = 0f, sumR = 0f;
            int nL = 0, nR = 0;
            // For example, left leg vertices at x -0.07 and -0.05 give HipX[0] = -0.06.
            for (int si = 1; si < hipEnd && si < subLen.Count; si++)
            {
                for (int k = 0; k < subLen[si]; k++)
                {
                    int v = subStart[si] + k;
                    if (legSide[v] < 0)
                    {
                        sumL += rest[v].x;
                        nL++;
                    }
                    else if (legSide[v] > 0)
                    {
                        sumR += rest[v].x;
                        nR++;
                    }
                }
            }
            // Both sides are needed for the averages. Load catches this throw, and HipX keeps its
            // earlier values.
            if (nL == 0 || nR == 0)
            {
                throw new InvalidOperationException("no leg vertices found");
            }
            HipX[0] = sumL / nL;
            HipX[1] = sumR / nR;

            // All rig arrays are published together, and only after every check has passed.
            BaseVerts = rest;
            ArmSide = armSide;
            ArmW = armW;
            LegSide = legSide;
            KneeW = kneeW;
        }

        private static void Classify(Vector3 p, out sbyte armSide, out float armW, out sbyte legSide, out float kneeW)
        {
            armSide = 0;
            armW = 0f;
            legSide = 0;
            kneeW = 0f;
            // Inside this y band, x is shifted by 0.005, and any |x| over 0.075 counts as arm. The
            // weight eases from 0 at 0.075 to 1 at 0.15, so |x| 0.1125 gives 0.5.
            if (p.y >= 0.545f && p.y <= 0.605f)
            {
                float x = p.x - 0.005f;
                float ax = Mathf.Abs(x);
                if (ax > 0.075f)
                {
                    armSide = (sbyte)(x > 0f ? 1 : -1);
                    armW = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ax - 0.075f) / 0.075f));
                    // Returning here means an arm vertex never also gets a leg classification.
                    return;
                }
            }
            // A leg vertex must be low, near z 0, and inside one of two x ranges. Its side comes
            // from x compared with 0.005.
            if (p.y <= 0.3515f && Mathf.Abs(p.z) <= 0.0125f)
            {
                if ((p.x > -0.076f && p.x < -0.048f) || (p.x > 0.058f && p.x < 0.088f))
                {
                    legSide = (sbyte)(p.x < 0.005f ? -1 : 1);
                    // The knee weight is 0 at y 0.2 or above and 1 at y 0.15 or below. For
                    // example, y 0.175 gives 0.5.
                    kneeW = Mathf.Clamp01((0.2f - p.y) / 0.05f);
                }
            }
        }

        private static Material MakeMaterial(Color color, bool cullOff)
        {
            // Marks whether the chosen fallback is treated as showing vertex colours. Those get a
            // white _Color, and the others get the submesh colour.
            bool vertexColor = true;
            var shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
                vertexColor = false;
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
                vertexColor = true;
            }
            if (shader == null)
            {
                shader = Shader.Find("Standard");
                vertexColor = false;
            }
            if (shader == null)
            {
                AwfulBindingsPlugin.Log.LogWarning("No usable shader found for the Doppleganger");
                // Returns null so Load can still build the mesh. That submesh's material slot then
                // stays null.
                return null;
            }
            var mat = new Material(shader);
            var c = vertexColor ? Color.white : color;
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", c);
            }
            if (mat.HasProperty("_Cull"))
            {
                // The file's cull flag makes the submesh double-sided. Otherwise back faces are
                // culled.
                mat.SetInt("_Cull", cullOff ? (int)CullMode.Off : (int)CullMode.Back);
            }
            if (mat.HasProperty("_ZWrite"))
            {
                // Depth writes on and One/Zero blending make the material draw opaque, replacing
                // what lies behind it.
                mat.SetInt("_ZWrite", 1);
            }
            if (mat.HasProperty("_SrcBlend"))
            {
                mat.SetInt("_SrcBlend", (int)BlendMode.One);
            }
            if (mat.HasProperty("_DstBlend"))
            {
                mat.SetInt("_DstBlend", (int)BlendMode.Zero);
            }
            return mat;
        }
    }
}
