using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace LostCity.Game
{
    /// <summary>
    /// The drowning bar, a copy of the game's stamina bar placed just above it. While the local head is
    /// under an active DrownWater surface the level fills over Plugin.BreathSeconds, otherwise it drains
    /// over Plugin.RecoverSeconds. On a full bar the configured water status is added to the local player
    /// at DrownDamage per second. The copy is taken from the live GUIManager bar with its animation
    /// behaviours stripped; only the fill follows the level.
    /// </summary>
    public sealed class Drowning : MonoBehaviour
    {
        /// <summary>Fill level 0..1.</summary>
        public static float Level { get; private set; }
        /// <summary>The local head is under a surface right now.</summary>
        public static bool Under { get; private set; }

        readonly Color _blue = new Color(0.22f, 0.60f, 1.00f);
        RectTransform _root, _fill, _full, _src;
        CanvasGroup _group;
        Image _fillImage;
        float _phase;

        void Update()
        {
            Character local = Character.localCharacter;
            bool on = Plugin.Drowning.Value && local != null;

            bool under = false;
            if (on && !local.data.dead)
            {
                Vector3 head = local.Head;
                foreach (var w in DrownWater.Active)
                    if (w != null && w.Covers(head)) { under = true; break; }
            }
            Under = under;

            float dt = Time.deltaTime;
            if (!on || local.data.dead) Level = 0f;
            else Level = Mathf.Clamp01(Level + (under
                ? dt / Mathf.Max(0.5f, Plugin.BreathSeconds.Value)
                : -dt / Mathf.Max(0.2f, Plugin.RecoverSeconds.Value)));

            if (on && under && Level >= 1f && !local.data.dead)
                local.refs.afflictions.AddStatus(Plugin.WaterStatus.Value, Plugin.DrownDamage.Value * dt);

            UpdateBar(local);
        }

        void UpdateBar(Character c)
        {
            if (_root == null && !BuildBar()) return;

            bool shown = Level > 0.001f && c != null &&
                         (Character.observedCharacter == null || Character.observedCharacter == c);
            _group.alpha = Mathf.MoveTowards(_group.alpha, shown ? 1f : 0f, Time.deltaTime * (shown ? 5f : 1.2f));
            if (_group.alpha <= 0f) return;

            // Stay above the stamina bar.
            if (_src != null) _root.anchoredPosition = _src.anchoredPosition + new Vector2(0f, _src.rect.height + 12f);

            float fullW = _full != null ? _full.sizeDelta.x : 300f;
            _fill.sizeDelta = new Vector2(Level * fullW, _fill.sizeDelta.y);
            _fill.gameObject.SetActive(Level > 0.015f);

            Color col = _blue;
            float boost = 1f;
            if (Under && Level > 0.7f)
            {
                float t = Mathf.InverseLerp(0.7f, 1f, Level);
                _phase += Time.deltaTime * Mathf.Lerp(5f, 14f, t);
                float osc = 0.5f + 0.5f * Mathf.Sin(_phase);
                col = Color.Lerp(_blue, Color.white, Mathf.Lerp(0.15f, 0.55f, t) * osc);
                if (Level >= 1f) boost = 1f + 0.035f * osc;
            }
            if (_fillImage != null) _fillImage.color = col;
            _root.localScale = new Vector3(boost, boost, 1f);
        }

        /// <summary>
        /// Copy the stamina bar next to itself, keep its fill, and strip every animation component so
        /// nothing fights the anchored placement.
        /// </summary>
        bool BuildBar()
        {
            var gui = GUIManager.instance;
            if (gui == null || gui.bar == null || gui.bar.fullBar == null || gui.bar.staminaBar == null) return false;

            var bar = gui.bar;
            Transform src = bar.transform;
            GameObject go = Object.Instantiate(src.gameObject, src.parent, false);

            // Index-free mapping: the clone has the same hierarchy as the source.
            Transform Map(Component comp)
            {
                if (comp == null) return null;
                string rel = RelPath(src, comp.transform);
                return rel == null ? null : (rel.Length == 0 ? go.transform : go.transform.Find(rel));
            }

            void Kill(Transform t)
            {
                if (t == null || t == go.transform) return;
                if (_fill.IsChildOf(t) || (_full != null && _full.IsChildOf(t))) return;   // would cut our graphics out
                Object.DestroyImmediate(t.gameObject);
            }

            go.name = "LostCity_DrownBar";
            _root = (RectTransform)go.transform;
            _full = Map(bar.fullBar) as RectTransform;
            _fill = Map(bar.staminaBar) as RectTransform;
            if (_fill == null) { Object.Destroy(go); _root = null; return false; }

            // Affliction segments and the stamina extras go entirely; the rest keep the bar's style.
            foreach (var ba in go.GetComponentsInChildren<BarAffliction>(true)) Kill(ba.transform);
            Kill(Map(bar.extraBar));
            Kill(Map(bar.staminaGlow));
            Kill(Map(bar.extraStaminaGlow));
            Kill(Map(bar.rainbowStamina));
            Kill(Map(bar.moraleBoostText));
            Kill(Map(bar.staminaBarOutlineOverflowBar));
            Kill(Map(bar.maxStaminaBar));

            // Strip animation and tweening components; keep Transforms, canvas renderers, graphics, masks and layout.
            foreach (var comp in go.GetComponentsInChildren<Component>(true))
            {
                if (comp == null || comp is Transform || comp is CanvasRenderer || comp is Graphic
                    || comp is Mask || comp is RectMask2D || comp is BaseMeshEffect || comp is LayoutGroup
                    || comp is LayoutElement || comp is ContentSizeFitter || comp is Canvas) continue;
                string n = comp.GetType().Name;
                if (n.Contains("Modifier") || n.Contains("Procedural")) continue;
                if (comp is Behaviour || comp is Animator) Object.DestroyImmediate(comp);
            }
            // Keep the parent's layout from placing the copy.
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.ignoreLayout = true;

            _group = go.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.interactable = false;
            _group.blocksRaycasts = false;

            // Tint the image that is actually drawn (the fill itself or a child carrying the colour).
            _fillImage = _fill.GetComponent<Image>();
            if (_fillImage == null) _fillImage = _fill.GetComponentInChildren<Image>(true);
            if (_fillImage != null) _fillImage.color = _blue;

            // Sit directly above the stamina bar.
            _src = (RectTransform)src;
            _root.anchoredPosition = _src.anchoredPosition + new Vector2(0f, _src.rect.height + 12f);

            Plugin.Log.LogInfo($"Drown bar: copy of '{src.name}' under '{src.parent.name}', bar height {_src.rect.height:F1}, " +
                               $"fill '{_fill.name}' (colour on '{(_fillImage != null ? _fillImage.name : "none")}').");
            return true;
        }

        static string RelPath(Transform root, Transform t)
        {
            if (t == root) return "";
            if (!t.IsChildOf(root)) return null;
            string rel = t.name;
            for (Transform p = t.parent; p != root; p = p.parent) rel = p.name + "/" + rel;
            return rel;
        }

        /// <summary>Dump the HUD hierarchy around the stamina bar.</summary>
        public static string DescribeHud()
        {
            var sb = new StringBuilder();
            void Walk(Transform t, int depth)
            {
                if (depth > 6) return;
                RectTransform r = t as RectTransform;
                sb.Append(new string(' ', depth * 2)).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)");
                if (r != null) sb.Append($"  anchors {r.anchorMin}-{r.anchorMax} pivot {r.pivot} pos {r.anchoredPosition} size {r.sizeDelta}");
                foreach (var comp in t.GetComponents<Component>())
                {
                    if (comp == null || comp is Transform || comp is CanvasRenderer) continue;
                    sb.Append(" [").Append(comp.GetType().Name);
                    if (comp is Graphic g) sb.Append($" {g.color}");
                    if (comp is Image im && im.sprite != null) sb.Append(" sprite " + im.sprite.name);
                    sb.Append(']');
                }
                sb.AppendLine();
                foreach (Transform child in t) Walk(child, depth + 1);
            }
            var gui = GUIManager.instance;
            if (gui == null || gui.bar == null) return "no GUIManager / stamina bar";
            Walk(gui.bar.transform.parent, 0);
            return sb.ToString();
        }
    }
}
