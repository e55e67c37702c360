/*
 * Each frame, checks whether the living player carries the blindness perk and publishes the answer
 * in the static Active flag for the fog and hand patches. The black full-screen overlay is then
 * shown or hidden to match. EnsureUi builds the overlay on first need, and the overlay survives
 * scene loads. Its alpha is reapplied from config on every active frame, so config changes take
 * effect while playing.
 */
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace ObbeVio;

// A full-screen black panel that follows the Brokenshoes blindness perk.
internal sealed class BlindnessController : MonoBehaviour
{
    internal const string PerkId = "brokenshoes_blindness";

    // The fog and hand patches read this rather than looking the player up themselves.
    internal static bool Active;

    GameObject _root;
    Image _black;

    void Update()
    {
        ENT_Player p = null;
        // a failing player lookup counts as no player, which turns blindness off.
        try { p = ENT_Player.GetPlayer(); } catch { }

        Active = p != null && !p.dead && HasPerk(p);

        if (!Active)
        {
            // hide the overlay while the perk isn't active.
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            return;
        }

        // If building fails, Active is still true, so the fog and hand effects apply without the
        // overlay, and the build is retried next frame.
        if (!EnsureUi()) return;

        Color c = Color.black;
        c.a = Mathf.Clamp01(BlindnessConfig.OverlayAlpha.Value);
        _black.color = c;

        if (!_root.activeSelf) _root.SetActive(true);
    }

    void OnDestroy()
    {
        // clears the flag so the fog and hand patches stop once this component is gone.
        Active = false;
        if (_root != null) Destroy(_root);
    }

    // Built on first use; returns false if the overlay could not be made.
    bool EnsureUi()
    {
        if (_root != null) return true;
        try
        {
            _root = new GameObject("BlindnessHud");
            // the root outlives scene changes, so OnDestroy must destroy it explicitly.
            DontDestroyOnLoad(_root);

            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // draws above screen-space canvases with a lower sorting order.
            canvas.sortingOrder = 200;

            GameObject go = new GameObject("Black", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_root.transform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            // zero offsets between anchors (0,0) and (1,1) stretch the panel over the whole
            // screen.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            _black = go.GetComponent<Image>();
            _black.color = new Color(0f, 0f, 0f, 0f);
            // the panel ignores raycasts, so clicks pass through to the UI beneath it.
            _black.raycastTarget = false;

            // Starts hidden so the very first frame doesn't flash before Update runs.
            _root.SetActive(false);
            AwfulBindingsPlugin.Log.LogInfo("Blindness ready");
            return true;
        }
        catch (System.Exception ex)
        {
            // a partly built overlay is discarded so the next attempt starts clean.
            if (_root != null) Destroy(_root);
            _root = null;
            _black = null;
            AwfulBindingsPlugin.Log.LogError("Blindness could not set up its overlay: " + ex);
            return false;
        }
    }

    static bool HasPerk(ENT_Player p)
    {
        System.Collections.IEnumerable perks = p.perks;
        if (perks == null) return false;
        foreach (object o in perks)
        {
            Perk perk = o as Perk;
            // perks are matched by their id string; entries that aren't Perk are skipped.
            if (perk != null && perk.id == PerkId) return true;
        }
        return false;
    }
}
