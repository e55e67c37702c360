/*
 * Builds one hidden crate template on first use and turns each interaction with a crate into a
 * burst of ammo pickups. The template lives under an inactive holder kept across scene loads. It
 * carries a mesh (a baked model if one loads, otherwise the code-built one), a box collider sized
 * to that mesh, a rigidbody, a tagger marked "Button", and this component. When a crate is
 * interacted with, it throws a configured number of ammo prefabs upward and destroys itself, and
 * the _used latch makes sure it only opens once.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ObbeVio
{
    /// <summary>
    /// The Pistol Pack's crate: an olive-drab ammunition box that spills a handful of rounds when
    /// interacted with and then destroys itself.
    /// </summary>
    internal sealed class AmmoCrate : MonoBehaviour, Clickable
    {
        private static GameObject _template;
        internal static GameObject Template
        {
            get
            {
                // A failed build returns null and nothing is cached, so the next read tries to
                // build again.
                if (_template == null) _template = BuildTemplate();
                return _template;
            }
        }

        private static GameObject BuildTemplate()
        {
            try
            {
                GameObject holder = new GameObject("PistolPackTemplates");
                // The holder is deactivated before the crate is added, so the template's
                // components stay dormant and its Awake does not run while it only serves as a
                // source for copies.
                holder.SetActive(false);
                // Keeps the cached template valid after a scene change, because the static field
                // would otherwise point at a destroyed object.
                Object.DontDestroyOnLoad(holder);

                GameObject go = new GameObject("AmmoCrate");
                go.transform.SetParent(holder.transform, false);

                GameObject pickup = PistolPackItems.Ammo;
                // The crate takes the ammo pickup's layer so it collides and is hit like a pickup.
                // With no ammo prefab it stays on the default layer.
                if (pickup != null) go.layer = pickup.layer;

                // A baked model is used when present; otherwise the crate mesh is built in code.
                Mesh mesh;
                Material[] materials;
                if (!BakedModel.TryLoad("ammocrate.bin", out mesh, out materials)) CrateMesh.Build(out mesh, out materials);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterials = materials;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;

                // Sized from the mesh bounds. For the code-built crate these span about 0.48 x
                // 0.282 x 0.32, from the lid's width and the straps' height, centred near y 0.136.
                BoxCollider col = go.AddComponent<BoxCollider>();
                col.center = mesh.bounds.center;
                col.size = mesh.bounds.size;

                Rigidbody rb = go.AddComponent<Rigidbody>();
                rb.mass = 4f;

                ObjectTagger tagger = go.AddComponent<ObjectTagger>();
                if (tagger.tags == null) tagger.tags = new List<string>();
                // The tag list is created if the component left it null, then "Button" is
                // appended.
                tagger.tags.Add("Button");

                go.AddComponent<AmmoCrate>();

                AwfulBindingsPlugin.Log.LogInfo("Pistol Pack: ammo crate template built");
                return go;
            }
            catch (System.Exception e)
            {
                // The whole build is abandoned and logged, so Template yields null and callers
                // must cope with that.
                AwfulBindingsPlugin.Log.LogError("Pistol Pack: could not build the ammo crate: " + e);
                return null;
            }
        }

        /// <summary>
        /// _canInteract is toggled from outside through SetInteractable. _used is a one-way latch
        /// set on the first Interact.
        /// </summary>
        private bool _canInteract = true;
        private bool _used;
        private ObjectTagger _tagger;
        private static Sprite _blankSprite;

        private void Awake()
        {
            _tagger = GetComponent<ObjectTagger>();
        }

        /// <summary>
        /// Open the crate (that is, spawn the ammo prefabs with a throw) and then self-destruct.
        /// </summary>
        public void Interact(Clickable.InteractionInfo info)
        {
            // Object.Destroy only takes effect later in the frame, so without this latch a second
            // Interact in the same frame would spill a second batch.
            if (_used) return;
            _used = true;

            GameObject ammo = PistolPackItems.Ammo;
            if (ammo != null)
            {
                // The spill count comes from the [Pistol Pack] crate config so players can tune
                // how bountiful the crate is.
                int min = Mathf.Max(1, PistolPackConfig.CrateMinAmmo.Value);
                // Random.Range for ints excludes its upper bound, hence max + 1. Config values of
                // 0 and 3 give min 1 and max 3, so 1 to 3 rounds. Values of 5 and 2 become 5 and
                // 5, so exactly 5.
                int max = Mathf.Max(min, PistolPackConfig.CrateMaxAmmo.Value);
                int count = Random.Range(min, max + 1);
                for (int i = 0; i < count; i++)
                {
                    // Each round appears 0.3 above the crate's origin, shifted by up to 0.15 in
                    // any direction so the rounds do not start inside one another.
                    Vector3 at = transform.position + Vector3.up * 0.3f + Random.insideUnitSphere * 0.15f;
                    GameObject spawned = Object.Instantiate(ammo, at, Random.rotation);
                    Rigidbody rb = spawned.GetComponent<Rigidbody>();
                    // VelocityChange ignores mass. The upward 1.5 plus a random vector of up to
                    // 1.5 gives each round an upward speed between 0 and 3.
                    if (rb != null) rb.AddForce(Random.insideUnitSphere * 1.5f + Vector3.up * 1.5f, ForceMode.VelocityChange);
                }
            }

            Object.Destroy(gameObject);
        }

        public void StartInteract(ENT_Player p, string s) { }
        public void StopInteract(ENT_Player p, string s) { }
        public void StopInteract(ENT_Player p, ENT_Player.Hand hand, string s) { }
        public void SetInteractable(bool b) { _canInteract = b; }
        public bool CanInteract(Clickable.InteractionInfo info) { return _canInteract && !_used; }
        /// <summary>
        /// Falls back to a lookup if Awake has not run yet, for example on the inactive template.
        /// </summary>
        public ObjectTagger GetTagger() { return _tagger != null ? _tagger : GetComponent<ObjectTagger>(); }
        public GameObject GetGameObject() { return gameObject; }

        public Sprite GetSprite()
        {
            // A single transparent 1x1 sprite is shared by all crates. It is made on first request
            // and flagged so unused-asset unloading keeps it.
            if (_blankSprite == null)
            {
                Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                tex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
                tex.Apply();
                _blankSprite = Sprite.Create(tex, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
                _blankSprite.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            }
            return _blankSprite;
        }
    }
}
