using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FarmHand
{
    /// <summary>
    /// A single instance registers itself in Awake. The static Open and Close act on that instance
    /// and do nothing until it exists.
    /// </summary>
    internal class SettingsWindow : MonoBehaviour
    {
        const float Width = 600f, Height = 720f, Pad = 18f;
        const float RowH = 30f, RowGap = 6f, LabelW = 230f;
        /// <summary>
        /// BodyW is the width minus padding on both sides: 600 - 2 * 18 = 564.
        /// </summary>
        const float ContentTop = 118f, BodyW = Width - 2f * Pad;

        static readonly Color Gold = new Color(1f, 0.72f, 0.33f);
        static readonly Color GoldDim = new Color(0.8f, 0.6f, 0.34f);
        static readonly Color Text = new Color(0.92f, 0.87f, 0.78f);
        static readonly Color TextDim = new Color(0.64f, 0.58f, 0.5f);
        static readonly Color Warn = new Color(1f, 0.7f, 0.3f);

        enum Tab { Planting, Harvest, NewCrops, General }

        static SettingsWindow _instance;
        /// <summary>
        /// This starts well below zero, so frameCount is never at or below _closedFrame + 1 (-9).
        /// BlocksInput then stays false until the first close.
        /// </summary>
        static int _closedFrame = -10;  // just-closed guard frame

        readonly Dictionary<Tab, RectTransform> _pages = new Dictionary<Tab, RectTransform>();
        readonly List<Action> _sync = new List<Action>();

        GameObject _canvasObject;
        Canvas _canvas;
        RectTransform _panel;
        Tab _tab;

        internal static bool IsOpen { get; private set; }

        // So shortcuts/ESC do not fire while the window is open or in the frame after it closed.
        internal static bool BlocksInput { get { return IsOpen || Time.frameCount <= _closedFrame + 1; } }

        /// <summary>
        /// Before the canvas exists, art is sized at a scale of 1.
        /// </summary>
        float Unit { get { return _canvas != null ? _canvas.scaleFactor : 1f; } }

        void Awake() { _instance = this; }

        void Update()
        {
            // Close along with the local player, e.g. when leaving the world.
            if (IsOpen && Player.m_localPlayer == null)
                Close();
        }

        void LateUpdate()
        {
            if (!IsOpen) return;
            // Each closure refreshes its widget from the live config every frame, so changes made
            // outside the window show while it is open.
            foreach (var sync in _sync) sync();
        }

        void OnGUI()
        {
            if (!IsOpen) return;
            if (Event.current.type != EventType.KeyDown || Event.current.keyCode != KeyCode.Escape)
                return;
            // Consuming the event stops later OnGUI code from also acting on this ESC press.
            Event.current.Use();
            Close();
        }

        internal static void Open()
        {
            if (_instance == null || Player.m_localPlayer == null || IsOpen) return;
            // The window is built once, on first open. If the font is not found, Build creates
            // nothing and returns false, and a later Open tries again.
            if (_instance._canvasObject == null && !_instance.Build()) return;
            IsOpen = true;
            // The panel is recentred on every open, which undoes any earlier drag.
            _instance._panel.anchoredPosition = Vector2.zero;
            _instance._canvasObject.SetActive(true);
            // All pages are created active, so this hides every page except the last selected tab.
            _instance.SelectTab(_instance._tab);
            // While the window is open, each change stays in memory instead of writing the config
            // file on every slider step. Close turns auto-save back on and saves once.
            Plugin.Cfg.SaveOnConfigSet = false;
        }

        static void Close()
        {
            IsOpen = false;
            // Recording the frame keeps BlocksInput true for this frame and the next. This stops
            // the ESC that closed the window from also reaching other handlers.
            _closedFrame = Time.frameCount;
            if (_instance != null && _instance._canvasObject != null)
                _instance._canvasObject.SetActive(false);
            // Auto-save is turned back on before the explicit save, so later changes save as usual
            // even if this save throws. A failed save is only logged, and the window stays closed.
            Plugin.Cfg.SaveOnConfigSet = true;
            try { Plugin.Cfg.Save(); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not save settings: " + e.Message); }
        }

        void OnDestroy()
        {
            if (_canvasObject != null) Destroy(_canvasObject);
        }

        // ------------------------------------------------------------ build

        bool Build()
        {
            if (!GameFont.TryFind()) return false;
            try
            {
                // A high sorting order draws this overlay above overlay canvases that use a lower
                // order. At 1440 pixels high the scale factor is 1440 / 1080 = 1.33, and the 720-unit
                // window stays two thirds of the screen height.
                _canvas = UiKit.Canvas("FarmHandSettings", transform, 1000);
                _canvasObject = _canvas.gameObject;

                _panel = UiKit.Rect("Window", _canvasObject.transform);
                _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0.5f, 0.5f);
                _panel.sizeDelta = new Vector2(Width, Height);
                var frame = UiKit.Raw("Frame", _panel, 0f, 0f, Width, Height, true);
                _sync.Add(delegate { frame.texture = PanelArt.CachedFrame(Width, Height, Unit); });

                // The drag strip covers the top 52 units, the title band. A clear colour keeps it
                // invisible.
                var drag = UiKit.Raw("DragArea", _panel, 0f, 0f, Width, 52f, true);
                drag.color = Color.clear;
                var dragHandle = drag.gameObject.AddComponent<DragHandle>();
                dragHandle.Target = _panel;
                dragHandle.Canvas = _canvas;

                var title = Label(_panel, 0f, 12f, Width, 34f, () => Lang.T("settings_title"),
                    26f, Gold, TextAlignmentOptions.Center);
                title.overflowMode = TextOverflowModes.Overflow;

                Tab[] tabs = { Tab.Planting, Tab.Harvest, Tab.NewCrops, Tab.General };
                // The four tabs share the body width with 6-unit gaps: (564 - 18) / 4 = 136.5
                // each.
                float w = (BodyW - 6f * (tabs.Length - 1)) / tabs.Length;
                for (int i = 0; i < tabs.Length; i++)
                {
                    // The loop index is copied because the lambdas run later, when clicked. A
                    // captured i would then hold tabs.Length and point past the array.
                    Tab t = tabs[i];
                    MakeButton(_panel, Pad + i * (w + 6f), 58f, w, 34f, () => Lang.T("tab_" + t),
                        delegate { SelectTab(t); }, () => _tab == t, 16f);
                }
                UiKit.Raw("Rule", _panel, Pad, 102f, BodyW, 1f)
                    .texture = PanelArt.FadeLine(horizontal: true);
                for (int i = 0; i < tabs.Length; i++)
                {
                    Tab tab = tabs[i];
                    RectTransform page = UiKit.Rect("Page" + tab, _panel);
                    // Pages are 720 - 118 - 64 = 538 high, which leaves the bottom band for the
                    // close button at 670.
                    UiKit.Place(page, Pad, ContentTop, BodyW, Height - ContentTop - 64f);
                    _pages[tab] = page;
                }

                BuildPlantingPage(_pages[Tab.Planting]);
                BuildHarvestPage(_pages[Tab.Harvest]);
                BuildNewCropsPage(_pages[Tab.NewCrops]);
                BuildGeneralPage(_pages[Tab.General]);

                MakeButton(_panel, 452f, 670f, 130f, 34f,
                    () => Lang.T("close"), Close, () => true, 16f);

                // The window is built hidden. Open shows it.
                _canvasObject.SetActive(false);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not build the settings window: " + e);
                // On failure, the partial canvas is dropped and _sync is emptied, so no closure
                // refers to destroyed objects. Leaving _canvasObject null lets the next Open try
                // to build again.
                if (_canvasObject != null) Destroy(_canvasObject);
                _canvasObject = null;
                _sync.Clear();
                return false;
            }
        }

        void SelectTab(Tab tab)
        {
            _tab = tab;
            foreach (var kv in _pages)
                kv.Value.gameObject.SetActive(kv.Key == tab);
        }

        // ---------------------------------------------------------- pages

        void BuildPlantingPage(RectTransform page)
        {
            float y = 0f;
            Toggle(page, ref y, Plugin.GridPlanting, "set_grid");
            IntSlider(page, ref y, Plugin.Columns, 1, 10, "set_columns");
            IntSlider(page, ref y, Plugin.Rows, 1, 10, "set_rows");
            FloatSlider(page, ref y, Plugin.ExtraSpacing, -0.5f, 2f, "set_spacing", "0.0");
            y += 6f;
            Toggle(page, ref y, Plugin.SnapToCrops, "set_snap");
            Toggle(page, ref y, Plugin.BlockBadSpots, "set_block");
            y += 6f;
            IntSlider(page, ref y, Plugin.StaminaPercent, 0, 100, "set_stamina");
        }

        void BuildHarvestPage(RectTransform page)
        {
            float y = 0f;
            Toggle(page, ref y, Plugin.MassHarvest, "set_mass");
            FloatSlider(page, ref y, Plugin.HarvestRadius, 1f, 20f, "set_radius", "0");
            Toggle(page, ref y, Plugin.Replant, "set_replant");
            Toggle(page, ref y, Plugin.ReplantWithHarvest, "set_replant_harvest");
            y += 12f;
            Divider(page, ref y);
            Toggle(page, ref y, Plugin.ShowFieldPanel, "set_panel");
            FloatSlider(page, ref y, Plugin.FieldRadius, 5f, 60f, "set_panel_radius", "0");
        }

        void BuildNewCropsPage(RectTransform page)
        {
            float y = 0f;
            Label(page, 0f, y - 4f, BodyW, 22f, () => Lang.T("set_restart"), 13.5f, Warn);
            y += 22f;

            Toggle(page, ref y, NewCrops.Enabled, "set_newcrops");
            Toggle(page, ref y, NewCrops.NativeBiomeOnly, "set_native");
            FloatSlider(page, ref y, NewCrops.GrowDays, 0.1f, 20f, "set_grow_days", "0.0");
            FloatSlider(page, ref y, NewCrops.RegrowDays, 0.1f, 20f, "set_regrow_days", "0.0");
            Divider(page, ref y);

            // The header x positions, 330 and 450, match the Stepper columns in each row below.
            var header = Label(page, 34f, y, 260f, 22f, () => Lang.T("col_plant"),
                13.5f, GoldDim, TextAlignmentOptions.Left);
            header.fontStyle = FontStyles.Bold;
            var costHeader = Label(page, 330f, y, 104f, 22f, () => Lang.T("col_cost"),
                13.5f, GoldDim, TextAlignmentOptions.Center);
            costHeader.fontStyle = FontStyles.Bold;
            var yieldHeader = Label(page, 450f, y, 104f, 22f, () => Lang.T("col_yield"),
                13.5f, GoldDim, TextAlignmentOptions.Center);
            yieldHeader.fontStyle = FontStyles.Bold;
            y += 24f;

            foreach (var entry in NewCrops.Entries)
            {
                var e = entry;
                CheckRow(page, 0f, y, 320f, () => e.On.Value, () => e.On.Value = !e.On.Value, () => e.Name, 14.5f);
                Stepper(page, 330f, y, e.Cost, 1, 50);
                Stepper(page, 450f, y, e.Yield, 1, 20);
                y += RowH + 2f;
            }
        }

        void BuildGeneralPage(RectTransform page)
        {
            float y = 0f;
            Toggle(page, ref y, Plugin.Enabled, "set_enabled");
            Toggle(page, ref y, Plugin.AutoEquipCultivator, "set_equip");
            y += 4f;
            Choice(page, ref y, "set_info", new[] { InfoMode.Always, InfoMode.FarmModeOnly, InfoMode.Off },
                m => "info_" + m, () => Plugin.CropInfo.Value, v => Plugin.CropInfo.Value = v);
            Choice(page, ref y, "set_language", new[] { UiLanguage.Auto, UiLanguage.English, UiLanguage.Korean },
                l => "lang_" + l, () => Plugin.Language.Value, v => Plugin.Language.Value = v);
            Divider(page, ref y);

            var header = Label(page, 0f, y, BodyW, 24f, () => Lang.T("set_keys"), 15f, GoldDim);
            header.fontStyle = FontStyles.Bold;
            y += 28f;
            KeyLine(page, ref y, "key_mode", () => Plugin.FarmModeKey.Value.ToString());
            KeyLine(page, ref y, "key_grid", () => Plugin.GridToggleKey.Value.ToString());
            KeyLine(page, ref y, "key_columns", () => Lang.KeyName(Plugin.ColumnModifier.Value) + " + Wheel");
            KeyLine(page, ref y, "key_rows", () => Lang.KeyName(Plugin.RowModifier.Value) + " + Wheel");
            KeyLine(page, ref y, "key_menu", () => Lang.T("key_menu_value"));
            Label(page, 0f, y, BodyW, 20f, () => Lang.T("set_keys_hint"), 12.5f, TextDim);
            y += 34f;
            MakeButton(page, 0f, y, 240f, 34f, () => Lang.T("set_reset"), ResetToDefaults, null, 15f);
        }

        static void ResetToDefaults()
        {
            var all = new ConfigEntryBase[]
            {
                Plugin.AutoEquipCultivator, Plugin.CropInfo,
                Plugin.GridPlanting, Plugin.Columns, Plugin.Rows, Plugin.ExtraSpacing,
                Plugin.SnapToCrops, Plugin.BlockBadSpots, Plugin.StaminaPercent,
                Plugin.MassHarvest, Plugin.HarvestRadius, Plugin.Replant,
                Plugin.ReplantWithHarvest, Plugin.ShowFieldPanel, Plugin.FieldRadius,
            };
            // Only the entries listed here are reset. Enabled, Language, the keys and the new-crop
            // settings keep their values.
            foreach (var entry in all) entry.BoxedValue = entry.DefaultValue;
        }

        // ---------------------------------------------------------- widgets

        TextMeshProUGUI Label(Transform parent, float x, float y, float w, float h,
            Func<string> text, float size, Color color,
            TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            var t = UiKit.Text("Label", parent, x, y, w, h, size, align, color);
            // Text is assigned only when it changes, so TextMeshPro does not rebuild the label
            // every frame.
            string last = null;
            _sync.Add(delegate
            {
                string v = Lang.BoldHangul(text());
                if (v != last) t.text = last = v;
            });
            return t;
        }

        Button MakeButton(Transform parent, float x, float y, float w, float h,
            Func<string> text, Action onClick, Func<bool> isOn, float size)
        {
            var bg = UiKit.Raw("Button", parent, x, y, w, h);
            var button = UiKit.Clickable(bg, onClick, new Color(0.9f, 0.9f, 0.9f), Color.white);
            var label = Label(bg.transform, 0f, 0f, w, h, text, size, Text, TextAlignmentOptions.Center);
            _sync.Add(delegate
            {
                // A button with no isOn is never shown as selected.
                bool on = isOn != null && isOn();
                bg.texture = PanelArt.Button(w, h, Unit, on);
                label.color = on ? Gold : Text;
                label.fontStyle = on ? FontStyles.Bold : FontStyles.Normal;
            });
            return button;
        }

        void CheckRow(Transform parent, float x, float y, float w, Func<bool> get,
            Action toggle, Func<string> text, float size = 15f)
        {
            var row = UiKit.Raw("CheckRow", parent, x, y, w, RowH);
            row.color = Gold;
            UiKit.Clickable(row, toggle, new Color(1f, 1f, 1f, 0f), new Color(1f, 1f, 1f, 0.1f));

            var box = UiKit.Raw("Box", row.transform, 6f, 6f, RowH - 12f, RowH - 12f);
            var dot = UiKit.Raw("Dot", row.transform, 10f, 10f, 10f, 10f);
            Label(row.transform, 34f, 0f, w - 34f, RowH, text, size, Text, TextAlignmentOptions.Left);
            _sync.Add(delegate
            {
                bool on = get();
                float boxSize = RowH - 12f;
                box.texture = PanelArt.Box(boxSize, Unit, on);
                dot.texture = PanelArt.Circle(10f, Unit, on: true);
                dot.gameObject.SetActive(on);
            });
        }

        void Toggle(Transform page, ref float y, ConfigEntry<bool> entry, string key)
        {
            CheckRow(page, 0f, y, BodyW, () => entry.Value, () => entry.Value = !entry.Value,
                () => Lang.T(key));
            y += RowH + RowGap;
        }

        void Divider(Transform page, ref float y)
        {
            var line = UiKit.Raw("Rule", page, 0f, y + 2f, BodyW, 1f);
            line.texture = PanelArt.FadeLine(horizontal: true);
            y += 12f;
        }

        void Choice<T>(Transform page, ref float y, string key, T[] values,
            Func<T, string> labelKey, Func<T> get, Action<T> set)
        {
            Label(page, 0f, y, LabelW, RowH, () => Lang.T(key), 15f, Text, TextAlignmentOptions.Left);
            // With three choices, each slot is (564 - 230) / 3 = 111.3 wide. Buttons are drawn 4
            // narrower, which leaves the gaps between them.
            float buttonW = (BodyW - LabelW) / values.Length;
            for (int i = 0; i < values.Length; i++)
            {
                T v = values[i];
                MakeButton(page, LabelW + i * buttonW, y, buttonW - 4f, 28f,
                    () => Lang.T(labelKey(v)), () => set(v), () => EqualityComparer<T>.Default.Equals(get(), v), 13f);
            }
            y += RowH + RowGap + 4f;
        }

        void KeyLine(Transform page, ref float y, string key, Func<string> value)
        {
            Label(page, 0f, y, LabelW + 40f, 24f, () => Lang.T(key), 15f, Text, TextAlignmentOptions.Left);
            var v = Label(page, LabelW + 40f, y, BodyW - LabelW - 40f, 24f, value, 15f, Gold,
                TextAlignmentOptions.Right);
            v.fontStyle = FontStyles.Bold;
            y += 26f;
        }

        void Stepper(Transform page, float x, float y, ConfigEntry<int> entry, int min, int max)
        {
            // This centres the 26-high buttons in the 30-high row, 2 units down.
            float h = y + (RowH - 26f) / 2f;
            MakeButton(page, x, h, 26f, 26f, () => "-",
                () => entry.Value = Mathf.Clamp(entry.Value - 1, min, max), null, 16f);
            var value = Label(page, x + 28f, y, 48f, RowH, () => entry.Value.ToString(),
                15f, Gold, TextAlignmentOptions.Center);
            value.fontStyle = FontStyles.Bold;
            MakeButton(page, x + 78f, h, 26f, 26f, () => "+",
                () => entry.Value = Mathf.Clamp(entry.Value + 1, min, max), null, 16f);
        }

        void FloatSlider(Transform page, ref float y, ConfigEntry<float> entry,
            float min, float max, string key, string format)
        {
            // Only "0" counts as whole numbers. Any other format rounds to one decimal, for
            // example 1.27 becomes 1.3, to match "0.0".
            bool whole = format == "0";
            SliderRow(page, y, min, max, whole, key, () => entry.Value,
                v => entry.Value = whole ? Mathf.Round(v) : Mathf.Round(v * 10f) / 10f,
                () => entry.Value.ToString(format));
            y += RowH + RowGap;
        }

        void IntSlider(Transform page, ref float y, ConfigEntry<int> entry, int min, int max, string key)
        {
            SliderRow(page, y, min, max, true, key, () => entry.Value,
                v => entry.Value = Mathf.RoundToInt(v), () => entry.Value.ToString());
            y += RowH + RowGap;
        }

        void SliderRow(Transform page, float y, float min, float max, bool whole, string key,
            Func<float> get, Action<float> set, Func<string> valueText)
        {
            Label(page, 0f, y, LabelW, RowH, () => Lang.T(key), 15f, Text, TextAlignmentOptions.Left);

            // The track gets what the label and value column leave: 564 - 230 - 84 = 250. The
            // value label then ends exactly at 564 (230 + 250 + 8 + 76).
            float trackW = BodyW - LabelW - 84f;
            var area = UiKit.Rect("Slider", page);
            UiKit.Place(area, LabelW, y + 6f, trackW, RowH - 12f);

            // This centres the 10-high track in the 18-high slider area: (18 - 10) / 2 = 4.
            var track = UiKit.Raw("Track", area, 0f, (RowH - 12f - 10f) / 2f, trackW, 10f);
            track.raycastTarget = true;

            var handleArea = UiKit.Rect("HandleArea", area);
            handleArea.anchorMin = new Vector2(0f, 0f);
            handleArea.anchorMax = new Vector2(1f, 1f);
            // The handle area is inset by half the handle width (9) on each side. At min and max,
            // the handle circle then sits at the ends of the track instead of past them.
            handleArea.offsetMin = new Vector2((RowH - 12f) / 2f, 0f);
            handleArea.offsetMax = new Vector2(-(RowH - 12f) / 2f, 0f);

            var handle = UiKit.Rect("Handle", handleArea);
            handle.anchorMin = new Vector2(0f, 0f);
            handle.anchorMax = new Vector2(0f, 1f);
            handle.pivot = new Vector2(0.5f, 0.5f);
            handle.sizeDelta = new Vector2(RowH - 12f, 0f);
            var handleImage = handle.gameObject.AddComponent<RawImage>();

            var slider = area.gameObject.AddComponent<Slider>();
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = whole;
            slider.handleRect = handle;
            slider.targetGraphic = handleImage;
            // With no navigation, arrow keys and gamepad input cannot move or focus the slider
            // while the game has the keyboard.
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            // The slider is set before the listener is added, so loading the current value does
            // not write it back to the config.
            slider.SetValueWithoutNotify(get());
            slider.onValueChanged.AddListener(delegate(float v) { set(v); });

            var value = Label(page, LabelW + trackW + 8f, y, 76f, RowH, valueText, 15f,
                Gold, TextAlignmentOptions.Right);
            value.fontStyle = FontStyles.Bold;

            _sync.Add(delegate
            {
                track.texture = PanelArt.Track(trackW, 10f, Unit);
                handleImage.texture = PanelArt.Circle(RowH - 12f, Unit, on: false);
                // This pulls in changes made elsewhere, such as a reset or a key and wheel
                // shortcut, without firing onValueChanged. Otherwise the new value would be
                // written straight back.
                if (!Mathf.Approximately(slider.value, get()))
                    slider.SetValueWithoutNotify(get());
            });
        }
    }

    // The ESC menu's "Farm Settings" button, which puts the settings window in the menu's place. It is
    // added to the menu's dialog the first time the menu shows, and its label follows the language.
    [HarmonyLib.HarmonyPatch(typeof(Menu), "Show")]
    internal static class MenuButtonPatch
    {
        private static TextMeshProUGUI _label;

        private static void Postfix(Menu __instance)
        {
            if (_label == null && GameFont.TryFind())
            {
                var bg = UiKit.Raw("FarmSettings", __instance.m_menuDialog, 0f, 0f, 240f, 40f);
                bg.texture = PanelArt.Button(240f, 40f, 1f, false);
                UiKit.Clickable(bg, delegate { __instance.Hide(); SettingsWindow.Open(); }, new Color(0.9f, 0.9f, 0.9f), Color.white);
                _label = UiKit.Text("Label", bg.transform, 0f, 0f, 240f, 40f, 18f, TextAlignmentOptions.Center,
                    new Color(0.92f, 0.87f, 0.78f));
            }
            if (_label != null) _label.text = Lang.BoldHangul(Lang.T("menu_button"));
        }
    }
}
