using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ObbeVio
{
    // The ENTERTAINMENT bar at the bottom of the screen: a dark frame, a fill that follows the bar and
    // turns red as the severity grows, and the label. ViewersController owns it and feeds it each frame.
    internal sealed class ViewersHud
    {
        private GameObject _root;
        private Image _fill;

        internal void Build()
        {
            _root = new GameObject("ViewersHud");
            // the root outlives scene changes, so Destroy must remove it explicitly.
            Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 300;

            GameObject frame = new GameObject("Frame", typeof(RectTransform), typeof(Image));
            frame.transform.SetParent(_root.transform, false);
            RectTransform fr = frame.GetComponent<RectTransform>();
            // a 400 × 18 strip centred 40 px above the bottom edge.
            fr.anchorMin = fr.anchorMax = fr.pivot = new Vector2(0.5f, 0f);
            fr.sizeDelta = new Vector2(400f, 18f);
            fr.anchoredPosition = new Vector2(0f, 40f);
            Image back = frame.GetComponent<Image>();
            back.color = new Color(0f, 0f, 0f, 0.6f);
            back.raycastTarget = false;

            GameObject fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(frame.transform, false);
            RectTransform rt = fill.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(2f, 2f);
            rt.offsetMax = new Vector2(-2f, -2f);
            _fill = fill.GetComponent<Image>();
            _fill.type = Image.Type.Filled;
            _fill.fillMethod = Image.FillMethod.Horizontal;
            _fill.raycastTarget = false;

            GameObject label = new GameObject("Label", typeof(RectTransform), typeof(Text));
            label.transform.SetParent(frame.transform, false);
            Text text = label.GetComponent<Text>();
            text.text = "ENTERTAINMENT";
            text.alignment = TextAnchor.MiddleCenter;
            text.raycastTarget = false;

            // Starts hidden; the controller shows it while the binding is held.
            _root.SetActive(false);
        }

        internal void SetVisible(bool visible)
        {
            if (_root != null && _root.activeSelf != visible) _root.SetActive(visible);
        }

        /// <summary>fill is the bar as a share of its maximum; severity tints the fill from white to red.</summary>
        internal void Set(float fill, float severity)
        {
            if (_fill == null) return;
            _fill.fillAmount = Mathf.Clamp01(fill);
            float s = Mathf.Clamp01(severity);
            _fill.color = new Color(1f, 1f - s, 1f - s, 1f);
        }

        internal void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _fill = null;
        }
    }

    // Banking roaches raises the bar.
    [HarmonyPatch(typeof(CL_GameManager), "AddRoaches")]
    internal static class ViewersRoachPatch
    {
        private static void Postfix(int count)
        {
            if (ViewersController.Instance != null) ViewersController.Instance.OnRoachesAdded(count);
        }
    }

    // Damage taken by the player drains the bar.
    [HarmonyPatch(typeof(ENT_Player), "Damage")]
    internal static class ViewersDamagePatch
    {
        private static void Postfix(Damageable.DamageInfo info)
        {
            if (ViewersController.Instance != null && info != null) ViewersController.Instance.OnPlayerDamaged(info.amount);
        }
    }

    // A denizen killed raises the bar.
    [HarmonyPatch(typeof(Denizen), "Kill")]
    internal static class ViewersKillPatch
    {
        private static void Postfix()
        {
            if (ViewersController.Instance != null) ViewersController.Instance.OnKill();
        }
    }
}
