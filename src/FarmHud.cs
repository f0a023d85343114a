using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace FarmHand
{
    // Farm mode's header bar (FarmMode.BarLines) and field panel (FieldScanner), built like the
    // settings window from UiKit, PanelArt and GameFont. Both show only in farm mode.
    internal class FarmHud : MonoBehaviour
    {
        const float BarW = 900f, BarH = 92f, PanelW = 340f, PanelH = 270f;

        static readonly Color Gold = new Color(1f, 0.72f, 0.33f);
        static readonly Color Text = new Color(0.92f, 0.87f, 0.78f);
        static readonly Regex Tags = new Regex("(<[^>]+>)");

        GameObject _canvasObject;
        GameObject _panel;
        TextMeshProUGUI[] _bar;
        TextMeshProUGUI _title;
        TextMeshProUGUI _field;
        float _nextScan;

        // After Update, so the bar shows this frame's grid, seeds and bad cells.
        void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            if (!FarmMode.On || !Plugin.Enabled.Value || player == null)
            {
                if (_canvasObject != null && _canvasObject.activeSelf) _canvasObject.SetActive(false);
                return;
            }
            if (_canvasObject == null && !Build()) return;
            if (!_canvasObject.activeSelf)
            {
                _canvasObject.SetActive(true);
                _nextScan = 0f;
            }

            string[] lines = FarmMode.BarLines();
            for (int i = 0; i < _bar.Length; i++) Set(_bar[i], lines[i]);

            bool panel = Plugin.ShowFieldPanel.Value;
            if (_panel.activeSelf != panel) _panel.SetActive(panel);
            if (!panel) return;
            // The scan walks every crop around, so it runs about once a second.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 1f;
                FieldScanner.Scan(player.transform.position, Plugin.FieldRadius.Value);
            }
            Set(_title, $"{Lang.T("field_title")} {Lang.T("field_radius", Mathf.RoundToInt(Plugin.FieldRadius.Value))}");
            Set(_field, FieldText(FieldScanner.Last));
        }

        static string FieldText(FieldScanner.Summary s)
        {
            if (s.Ready + s.Growing + s.Problem == 0) return Lang.T("field_none");
            var text = new StringBuilder();
            text.Append($"{Lang.T("field_ready")} {s.Ready}\n{Lang.T("field_growing")} {s.Growing}\n{Lang.T("field_problem")} {s.Problem}");
            foreach (FieldScanner.Upcoming next in s.Next)
                text.Append('\n').Append(Lang.T("field_next", next.Name, next.Count, Lang.Duration(next.Seconds)));
            foreach (FieldScanner.Shortage shortage in s.Short)
            {
                text.Append("\n<color=#FFB44A>").Append(Lang.T("seed_short", shortage.Seed, shortage.Missing)).Append("</color>");
                // With ReplantWithHarvest on, the harvest plants the seed crop when seeds run out.
                if (shortage.Source != null)
                    text.Append("\n  ").Append(Lang.T(Plugin.ReplantWithHarvest.Value ? "seed_hint_alt" : "seed_hint", shortage.Source));
            }
            return text.ToString();
        }

        // Hangul is set in bold outside the rich-text tags; the text is assigned only when it changes.
        static void Set(TMP_Text label, string text)
        {
            var bold = new StringBuilder();
            foreach (string part in Tags.Split(text))
                bold.Append(Tags.IsMatch(part) ? part : Lang.BoldHangul(part));
            string value = bold.ToString();
            if (label.text != value) label.text = value;
        }

        bool Build()
        {
            if (!GameFont.TryFind()) return false;
            // Below the settings window (1000).
            var canvas = UiKit.Canvas("FarmHandHud", transform, 900);
            _canvasObject = canvas.gameObject;

            // The bar hangs from the top centre of the screen.
            var bar = UiKit.Rect("Bar", _canvasObject.transform);
            bar.anchorMin = bar.anchorMax = bar.pivot = new Vector2(0.5f, 1f);
            bar.anchoredPosition = new Vector2(0f, -12f);
            bar.sizeDelta = new Vector2(BarW, BarH);
            UiKit.Raw("Frame", bar, 0f, 0f, BarW, BarH).texture = PanelArt.CachedFrame(BarW, BarH, canvas.scaleFactor);
            _bar = new TextMeshProUGUI[3];
            for (int i = 0; i < _bar.Length; i++)
                _bar[i] = UiKit.Text("Line" + i, bar, 16f, 10f + i * 24f, BarW - 32f, 24f, i == 0 ? 18f : 15f,
                    TextAlignmentOptions.Center, i == 0 ? Gold : Text);

            // The panel stands at the right edge, halfway down.
            var panel = UiKit.Rect("FieldPanel", _canvasObject.transform);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(1f, 0.5f);
            panel.anchoredPosition = new Vector2(-16f, 0f);
            panel.sizeDelta = new Vector2(PanelW, PanelH);
            UiKit.Raw("Frame", panel, 0f, 0f, PanelW, PanelH).texture = PanelArt.CachedFrame(PanelW, PanelH, canvas.scaleFactor);
            _title = UiKit.Text("Title", panel, 16f, 12f, PanelW - 32f, 26f, 17f, TextAlignmentOptions.Left, Gold);
            _title.fontStyle = FontStyles.Bold;
            _field = UiKit.Text("Body", panel, 16f, 42f, PanelW - 32f, PanelH - 54f, 14.5f, TextAlignmentOptions.TopLeft, Text);
            _panel = panel.gameObject;
            return true;
        }

        void OnDestroy()
        {
            if (_canvasObject != null) Destroy(_canvasObject);
        }
    }
}
