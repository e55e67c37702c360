/*
 * Loads baked models from embedded resources and runs a blindness perk. TryLoad merges every
 * sub-mesh of a DOP1/DOP4 resource into one mesh and gives each sub-mesh a material from whichever
 * built-in shader exists. Each frame, BlindnessController.Update sets the static Active flag and
 * shows or hides a full-screen black overlay. Two Harmony patches read that flag. One darkens and
 * rescales FXManager's fog only for the length of each FXRender call, restoring it through
 * __state. The other scales the amount passed to the hand sprite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ObbeVio
{
    // Baked models stored as embedded resources of the plugin assembly. Each one is
    // read into a single mesh with one sub-mesh per material.
    internal static class BakedModel
    {
        // Reads a DOP1/DOP4 resource into a single mesh with one sub-mesh per material,
        // and the materials themselves. Returns false if the resource is missing.
        internal static bool TryLoad(string resourceName, out Mesh mesh, out Material[] materials)
        {
            // Both outputs are cleared first and only set just before the success return, so every
            // false return leaves them null.
            mesh = null;
            materials = null;
            try
            {
                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return false;
                    using (System.IO.BinaryReader br = new System.IO.BinaryReader(stream))
                    {
                        // Header is four characters of magic followed by an int32 sub-mesh count.
                        // DOP4 also carries a texture name per sub-mesh and a UV per vertex; a
                        // negative or zero count yields an empty mesh.
                        string magic = new string(br.ReadChars(4));
                        if (magic != "DOP1" && magic != "DOP4") return false;
                        bool hasUV = magic == "DOP4";
                        int subCount = br.ReadInt32();

                        // Vertices of all sub-meshes go into these shared lists, and each sub-mesh
                        // keeps only its own index array.
                        var verts = new List<Vector3>();
                        var normals = new List<Vector3>();
                        var uvs = new List<Vector2>();
                        var colors = new List<Color32>();
                        var subTris = new List<int[]>();
                        var mats = new List<Material>();

                        for (int s = 0; s < subCount; s++)
                        {
                            // Each sub-mesh record holds vertex count, index count, RGBA colour as
                            // four floats, and an int cull flag. DOP4 then adds a length-prefixed
                            // texture name. After that come the vertices (position, normal,
                            // optional UV) and the 16-bit indices.
                            int vc = br.ReadInt32();
                            int ic = br.ReadInt32();
                            Color col = new Color(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                            // Any non-zero value turns culling off, making the faces two-sided.
                            bool cullOff = br.ReadInt32() != 0;

                            string texFile = null;
                            if (hasUV)
                            {
                                // A length of zero or less means the sub-mesh has no texture.
                                int n = br.ReadInt32();
                                if (n > 0) texFile = new string(br.ReadChars(n));
                            }

                            // A textured sub-mesh goes through its own material; the merged mesh
                            // already carries the UVs. Its vertex colour is white so the texture
                            // is shown as painted; without such a material the texture's average
                            // colour is used instead.
                            Texture2D tex = texFile != null ? LoadTexture(texFile) : null;
                            Material m = tex != null ? MakeTexturedMaterial(tex, cullOff) : null;
                            Color flatColor = col;
                            if (tex != null)
                                flatColor = m != null ? Color.white : AverageColor(tex);
                            // MakeMaterial can itself return null when no shader is found, so the
                            // materials array may hold null entries.
                            if (m == null)
                                m = MakeMaterial(flatColor, cullOff);
                            // Indices in the file are local to their sub-mesh. For example, if the
                            // first sub-mesh has 24 vertices, index 0 of the second sub-mesh
                            // becomes 24.
                            int vertexOffset = verts.Count;
                            // Converting to Color32 clamps each component into 0..255.
                            Color32 c32 = flatColor;

                            for (int v = 0; v < vc; v++)
                            {
                                verts.Add(new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()));
                                normals.Add(new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()));
                                // UVs are added only for DOP4, so when present their count matches
                                // the vertex count.
                                if (hasUV) uvs.Add(new Vector2(br.ReadSingle(), br.ReadSingle()));
                                colors.Add(c32);
                            }

                            var tris = new int[ic];
                            for (int t = 0; t < ic; t++)
                                tris[t] = vertexOffset + br.ReadUInt16();
                            subTris.Add(tris);
                            mats.Add(m);
                        }

                        Mesh baked = new Mesh { name = resourceName };
                        // UInt32 indices allow the merged mesh to exceed 65535 vertices.
                        baked.indexFormat = IndexFormat.UInt32;
                        baked.SetVertices(verts);
                        baked.SetNormals(normals);
                        if (hasUV) baked.SetUVs(0, uvs);
                        baked.SetColors(colors);
                        // The sub-mesh count must be set before SetTriangles can address each
                        // sub-mesh index.
                        baked.subMeshCount = subTris.Count;
                        for (int s = 0; s < subTris.Count; s++)
                            baked.SetTriangles(subTris[s], s);
                        baked.RecalculateBounds();
                        // Keeps the mesh from being freed by an unused-asset unload while it is
                        // still referenced from code.
                        baked.hideFlags |= HideFlags.DontUnloadUnusedAsset;

                        mesh = baked;
                        materials = mats.ToArray();
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A truncated or malformed stream also ends here, and the outputs are still null.
                AwfulBindingsPlugin.Log.LogError("Could not load baked model " + resourceName + ": " + ex.Message);
                return false;
            }
        }

        // Decodes an embedded image using Unity's own decoder.
        private static Texture2D LoadTexture(string resourceName)
        {
            try
            {
                // Texture names are looked up among this assembly's manifest resources, the same
                // as the model itself.
                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    byte[] bytes;
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    { stream.CopyTo(ms); bytes = ms.ToArray(); }
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                    // image.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!UnityEngine.ImageConversion.LoadImage(tex, bytes)) return null;
                    // Point filtering keeps texels sharp, and Repeat tiles UVs that fall outside
                    // 0..1.
                    tex.filterMode = FilterMode.Point;
                    tex.wrapMode = TextureWrapMode.Repeat;
                    tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                    return tex;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Averages RGB over all pixels with alpha forced to 1. For example, one red and one blue
        /// pixel give (0.5, 0, 0.5). Long sums avoid overflow, Max(1, …) guards an empty array, and
        /// an unreadable texture gives gray.
        /// </summary>
        private static Color AverageColor(Texture2D tex)
        {
            try
            {
                Color32[] px = tex.GetPixels32();
                long r = 0, g = 0, b = 0;
                foreach (Color32 p in px) { r += p.r; g += p.g; b += p.b; }
                int n = Math.Max(1, px.Length);
                return new Color(r / (255f * n), g / (255f * n), b / (255f * n), 1f);
            }
            catch { return Color.gray; }
        }

        /// <summary>
        /// Tries shaders in order: Unlit/Texture, the mobile unlit shader, Standard set up as
        /// emission-only, then Sprites/Default. It returns null only when none is found, and the
        /// caller then falls back to the average colour.
        /// </summary>
        private static Material MakeTexturedMaterial(Texture2D tex, bool cullOff)
        {
            Material m = null;
            string which;
            Shader s = Shader.Find("Unlit/Texture");
            if (s == null) s = Shader.Find("Mobile/Unlit (Supports Lightmap)");
            if (s != null) { m = new Material(s); which = s.name; }
            else
            {
                s = Shader.Find("Standard");
                if (s != null)
                {
                    // An unlit look built on the Standard shader: black base colour,
                    // no specular or reflections, so only the emission shows.
                    m = new Material(s);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.black);
                    if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", Color.black);
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
                    if (m.HasProperty("_SpecularHighlights")) m.SetFloat("_SpecularHighlights", 0f);
                    if (m.HasProperty("_GlossyReflections")) m.SetFloat("_GlossyReflections", 0f);
                    m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                    m.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                    // Emission is the texture itself.
                    m.EnableKeyword("_EMISSION");
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white);
                    if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tex);
                    which = "Standard (emission)";
                }
                else
                {
                    s = Shader.Find("Sprites/Default");
                    if (s != null) { m = new Material(s); which = "Sprites/Default"; }
                    else
                    {
                        // Nothing can draw a textured mesh, the caller falls back to
                        // the average colour of the texture.
                        if (!_loggedTexShader)
                        {
                            _loggedTexShader = true;
                            AwfulBindingsPlugin.Log.LogWarning("Ammo crate: no shader found that can draw its texture, using the average colour instead.");
                        }
                        return null;
                    }
                }
            }
            // The flag is shared with the warning above, so only the first textured material of
            // the session logs anything.
            if (!_loggedTexShader)
            {
                _loggedTexShader = true;
                AwfulBindingsPlugin.Log.LogInfo("Ammo crate texture shader: " + which);
            }
            m.mainTexture = tex;
            // In Unity's CullMode, 0 is Off and 2 is Back.
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", cullOff ? 0 : 2);
            m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        /// <summary>
        /// One static flag for all calls and all models.
        /// </summary>
        private static bool _loggedTexShader;

        /// <summary>
        /// Walks a fallback chain of shaders. For the shaders marked colorLess, _Color is set to
        /// white so the mesh's vertex colours show unchanged. The other shaders receive the colour
        /// itself.
        /// </summary>
        internal static Material MakeMaterial(Color color, bool cullOff)
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            bool colorLess = true;
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
                colorLess = false;
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
                colorLess = true;
            }
            if (shader == null)
            {
                shader = Shader.Find("Standard");
                colorLess = false;
            }
            // A null result reaches TryLoad, which then stores a null material for that sub-mesh.
            if (shader == null) return null;

            Material m = new Material(shader);
            if (m.HasProperty("_Color")) m.SetColor("_Color", colorLess ? Color.white : color);
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", cullOff ? 0 : 2);
            // Depth writing on with One/Zero blending, so the surface draws opaque and replaces
            // what is behind it.
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 1);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", 1);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", 0);
            m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return m;
        }
    }
    // Blindness tunables. Read live every frame.
    internal static class BlindnessConfig
    {
        internal static ConfigEntry<float> OverlayAlpha;
        internal static ConfigEntry<float> FogMultiplier;
        internal static ConfigEntry<float> FogMin;
        internal static ConfigEntry<float> FogDarken;
        internal static ConfigEntry<float> HandColorScale;

        internal static void Init(ConfigFile c)
        {
            // Values are not checked at bind time; each use site clamps or floors them.
            OverlayAlpha = c.Bind("Blindness", "OverlayAlpha", 0.55f, "Opacity of the full-screen dark overlay (0..1). Capped at 0.55 so the HUD and pickups stay visible.");
            FogMultiplier = c.Bind("Blindness", "FogMultiplier", 2.5f, "Multiplier applied to the scene's own FXManager fog distance while blind. The fog is owned by FXManager, so it is tightened right before FXRender, never per camera. Lower = thicker fog. Vanilla density is low (about 0.24), so 2.5 still shortens vanilla fog to roughly a fifth start/end distance; if the environment is too dark in your level, raise this or lower FogMin.");
            FogMin = c.Bind("Blindness", "FogMin", 0.03f, "Floor for the fog density scale, regardless of how low the map's own density is. Raise it if the environment is too dark to navigate or aim in (0.03 is a slightly strong fog on top of the blindness; raise to 0.05 for a lighter touch).");
            FogDarken = c.Bind("Blindness", "FogDarken", 0.85f, "How much the fog colour itself is pulled toward black while blind, on top of the distance reduction (0 = only the distance changes, 1 = fully black). Distance alone does not hide much in an already-dark level.");
            HandColorScale = c.Bind("Blindness", "HandColorScale", 0.1f, "Multiplier on the retiarius weapon-hand preview colour while blind (clamped 0..1). Lower = dimmer; minimum effect is still visible.");
        }
    }

    // Full-screen dark overlay shown while the player has the blindness perk.
    internal sealed class BlindnessController : MonoBehaviour
    {
        /// <summary>
        /// Compared against Perk.id of each entry in the player's perk list.
        /// </summary>
        internal const string PerkId = "brokenshoes_blindness";
        /// <summary>
        /// Written by Update and read by the fog and hand patches, so it is only as current as the
        /// last Update of this component.
        /// </summary>
        internal static bool Active;

        private GameObject _root;
        private Image _black;

        private void Update()
        {
            ENT_Player player = null;
            // A failing lookup counts as no player, which makes the perk inactive.
            try { player = ENT_Player.GetPlayer(); }
            catch { }

            Active = player != null && !player.dead && HasPerk(player);
            // The overlay is hidden but kept, so the next blind frame reuses it instead of
            // building a new one.
            if (!Active)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }

            // The UI is built lazily on the first blind frame. If setup fails, _root stays null
            // and the next frame tries again.
            if (!EnsureUi()) return;

            Color bc = Color.black;
            // Read each frame so config edits apply at once. The alpha is clamped into 0..1.
            bc.a = Mathf.Clamp01(BlindnessConfig.OverlayAlpha.Value);
            _black.color = bc;

            if (!_root.activeSelf) _root.SetActive(true);
        }

        private void OnDestroy()
        {
            // Clearing the flag stops the patches from changing fog or the hand once this
            // controller is gone.
            Active = false;
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }

        private bool EnsureUi()
        {
            if (_root != null) return true;
            try
            {
                _root = new GameObject("BlindnessHud");
                // The overlay survives scene loads and is removed only in OnDestroy.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                Canvas canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Sorting order 200 draws it above overlay canvases with a lower order.
                canvas.sortingOrder = 200;

                GameObject black = new GameObject("Black", typeof(RectTransform), typeof(Image));
                black.transform.SetParent(_root.transform, false);
                RectTransform prt = black.GetComponent<RectTransform>();
                // Full-stretch anchors with zero offsets make the image cover the whole screen at
                // any resolution.
                prt.anchorMin = Vector2.zero;
                prt.anchorMax = Vector2.one;
                prt.offsetMin = Vector2.zero;
                prt.offsetMax = Vector2.zero;
                _black = black.GetComponent<Image>();
                _black.color = new Color(0f, 0f, 0f, 0f);
                // Clicks and hovers pass through to UI underneath.
                _black.raycastTarget = false;

                // Starts hidden; Update activates it after setting the colour.
                _root.SetActive(false);
                AwfulBindingsPlugin.Log.LogInfo("Blindness ready");
                return true;
            }
            catch (Exception ex)
            {
                // A half-built canvas is torn down so the next attempt starts clean.
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null;
                _black = null;
                AwfulBindingsPlugin.Log.LogError("Blindness could not set up its overlay: " + ex);
                return false;
            }
        }

        /// <summary>
        /// The perk list is walked untyped, and entries that are not Perk are skipped. The first
        /// match ends the scan.
        /// </summary>
        private static bool HasPerk(ENT_Player p)
        {
            IEnumerable perks = p.perks;
            if (perks == null) return false;
            foreach (object o in perks)
            {
                Perk pk = o as Perk;
                if (pk != null && pk.id == PerkId) return true;
            }
            return false;
        }
    }

    // FXManager's fog values saved for one FXRender call, handed from the Prefix
    // to the matching Postfix through __state so vanilla can be restored.
    internal sealed class BlindnessFogState
    {
        /// <summary>
        /// The exact FXData instance that was edited, so Postfix restores that object even if
        /// FXManager.fxData is replaced during the render.
        /// </summary>
        public FXManager.FXData Data;
        public Color Fog;
        public Color FogTop;
        public float Mult;
    }

    [HarmonyPatch(typeof(FXManager), "FXRender")]
    internal static class BlindnessFogPatch
    {
        private static void Prefix(out BlindnessFogState __state)
        {
            // A null state tells Postfix there is nothing to undo.
            __state = null;
            if (!BlindnessController.Active) return;
            FXManager.FXData fx = FXManager.fxData;
            if (fx == null) return;

            __state = new BlindnessFogState
            {
                Data = fx,
                Fog = fx.fog,
                FogTop = fx.fogTop,
                Mult = fx.fogMultiplier
            };

            // Tint first so the vanilla top/bottom gradient still works.
            float darken = Mathf.Clamp01(BlindnessConfig.FogDarken.Value);
            // For example, with darken at 0.85 a fog of (0.4, 0.4, 0.4) becomes (0.06, 0.06,
            // 0.06).
            fx.fog = Color.Lerp(fx.fog, Color.black, darken);
            fx.fogTop = Color.Lerp(fx.fogTop, Color.black, darken);

            float m = Mathf.Max(0f, BlindnessConfig.FogMultiplier.Value);
            float min = Mathf.Max(0f, BlindnessConfig.FogMin.Value);
            // Negative settings are treated as 0. Example: 0.24 × 2.5 = 0.6 is kept, while 0.01 ×
            // 2.5 = 0.025 is raised to the FogMin of 0.03.
            fx.fogMultiplier = Mathf.Max(fx.fogMultiplier * m, min);
        }

        private static void Postfix(BlindnessFogState __state)
        {
            // Restores the saved values, so the blind fog exists only while FXRender runs and the
            // next Prefix starts from the vanilla values again.
            if (__state == null || __state.Data == null) return;
            __state.Data.fog = __state.Fog;
            __state.Data.fogTop = __state.FogTop;
            __state.Data.fogMultiplier = __state.Mult;
        }
    }

    // While blind, scales the amount handed to the hand sprite so the hand is dimmed.
    [HarmonyPatch(typeof(Hand_SpriteController), "SetStaminaInfo")]
    internal static class BlindnessHandPatch
    {
        private static void Prefix(ref float amount)
        {
            if (!BlindnessController.Active) return;
            // The clamp means the scale can only dim, never brighten; for example, amount 1.0 with
            // the default 0.1 becomes 0.1.
            amount = amount * Mathf.Clamp01(BlindnessConfig.HandColorScale.Value);
        }
    }
}
