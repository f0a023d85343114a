/*
 * Holds the English and Korean text for every message key and decides which of the two to show.
 * The language choice is re-checked at most once per second of unscaled time. IsKorean caches
 * ReadKorean's answer in _korean, together with the moment it was read in _koreanCheckedAt.
 * Duration and KeyName turn times and key codes into the words the table's format strings expect.
 * BoldHangul can post-process any text so that Hangul runs render bold and a literal '<' can't
 * open a rich-text tag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace FarmHand
{
    // Every string FarmHand shows — HUD, menu, warnings — in English or Korean.
    internal static partial class Lang
    {
        /// <summary>
        /// Each row lists the English text first and the Korean second, with composite-format
        /// placeholders such as {0} or {0:0.0#}. The two languages may place the same placeholders
        /// in a different order, as in "seeds" or "field_next". Some keys are built at runtime from
        /// a prefix plus a suffix, for example "crop_" plus a crop key in NewCrops.
        /// </summary>
        static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            // HUD
            { "mode_on", new[] { "Farm mode ON", "농사 모드 켜짐" } },
            { "mode_off", new[] { "Farm mode OFF", "농사 모드 꺼짐" } },
            { "no_cultivator", new[] { "No cultivator in your inventory - harvesting and crop info still work", "인벤토리에 경작기가 없어요 - 수확과 작물 정보는 쓸 수 있어요" } },
            { "plant_easily", new[] { "PlantEasily is installed - FarmHand shows crop info only", "PlantEasily 가 설치돼 있어서 FarmHand 는 작물 정보만 보여줘요" } },
            { "title", new[] { "Farm mode", "농사 모드" } },
            { "grid", new[] { "Grid {0} × {1}", "격자 {0} × {1}" } },
            { "single", new[] { "Single seed", "한 개씩" } },
            { "spacing", new[] { "spacing {0:0.0#} m", "간격 {0:0.0#}m" } },
            { "snapped", new[] { "lined up with your field (hold Shift: free)", "기존 밭에 맞춤 (Shift: 자유 배치)" } },
            { "seeds", new[] { "Seeds: {1} needed ({0} in bag)", "씨앗 {1}개 필요 (보유 {0}개)" } },
            { "bad_cells", new[] { "{0} can't be planted", "{0}칸 심을 수 없음" } },
            { "stamina", new[] { "stamina {0}%", "스태미나 {0}%" } },
            { "hint_plant", new[] { "[Wheel] turn · [{0}+Wheel] per row · [{1}+Wheel] rows · [Shift] free · [{2}] grid · [{3}] exit", "[휠] 방향 · [{0}+휠] 칸 수 · [{1}+휠] 줄 수 · [Shift] 자유 배치 · [{2}] 격자 · [{3}] 나가기" } },
            { "hint_harvest", new[] { "Pick a ripe crop to harvest everything within {0} m{1}", "다 자란 작물을 수확하면 주변 {0}m 를 한꺼번에{1}" } },
            { "hint_replant", new[] { " and replant it", " 수확하고 다시 심어요" } },
            { "hint_no_replant", new[] { "", " 수확해요" } },
            { "hold_seeds", new[] { "Pick a seed with the cultivator (right click) to plant", "경작기를 들고 오른쪽 클릭으로 씨앗을 고르세요" } },
            { "planted", new[] { "Planted {0}", "{0}개 심음" } },
            { "planted_short", new[] { "Planted {0} - not enough {1}", "{0}개 심음 - {1} 부족" } },
            { "harvested", new[] { "Harvested {0} crops", "작물 {0}개 수확" } },
            { "replanted", new[] { "Replanted {0}", "{0}개 다시 심음" } },
            { "replant_alt", new[] { "Out of seeds: planted {0} seed crops with your harvest", "씨앗이 없어 수확물로 씨앗 작물 {0}개를 심었어요" } },
            { "seed_short", new[] { "{0}: {1} short to replant", "다시 심기에 {0} {1}개 부족" } },
            { "seed_hint", new[] { "grow {0} to get more", "{0}을(를) 키우면 얻어요" } },
            { "seed_hint_alt", new[] { "harvest will plant {0} instead", "모자라면 수확물로 {0}을(를) 대신 심어요" } },
            { "set_replant_harvest", new[] { "Out of seeds: plant seed crops with the harvest", "씨앗이 없으면 수확물로 씨앗 작물 심기" } },
            { "replant_short", new[] { "Not enough seeds to replant {0}", "씨앗이 부족해 {0}개는 다시 못 심었어요" } },

            // field status panel
            { "field_title", new[] { "Fields nearby", "근처 밭 현황" } },
            { "field_radius", new[] { "({0} m)", "({0}m)" } },
            { "field_ready", new[] { "Ready", "다 자람" } },
            { "field_growing", new[] { "Growing", "자라는 중" } },
            { "field_problem", new[] { "Not growing", "문제 있음" } },
            { "field_next", new[] { "{0} ×{1} · in {2}", "{0} {1}개 · {2} 뒤" } },
            { "field_none", new[] { "No crops nearby", "근처에 작물이 없어요" } },

            // crop info (pickable tooltip / aimed seedling or plant)
            { "growth", new[] { "Growth {0}%", "성장 {0}%" } },
            { "time_left", new[] { "about {0} left", "약 {0} 남음" } },
            { "ready_soon", new[] { "ready any moment", "곧 다 자라요" } },
            { "ok", new[] { "Growing well", "잘 자라는 중" } },
            // the reasons a plant won't grow
            { "st_NoSun", new[] { "No sunlight - move it out from under the roof", "햇빛이 없어요 - 지붕 밑에서는 안 자라요" } },
            { "st_NoSpace", new[] { "Too close to another crop - dig it up and replant", "옆 작물과 너무 가까워요 - 뽑고 다시 심으세요" } },
            { "st_WrongBiome", new[] { "Can't grow in this biome (grows in: {0})", "이 바이옴에서는 안 자라요 (자라는 곳: {0})" } },
            { "st_NotCultivated", new[] { "The ground isn't cultivated", "경작한 땅이 아니에요" } },
            { "st_NoAttachPiece", new[] { "Needs something to climb on", "타고 올라갈 곳이 필요해요" } },
            { "st_TooHot", new[] { "Too hot here", "여기는 너무 더워요" } },
            { "st_TooCold", new[] { "Too cold here", "여기는 너무 추워요" } },
            { "st_other", new[] { "Not growing ({0})", "자라지 않음 ({0})" } },
            { "wont_grow", new[] { "It won't grow up until this is fixed", "이 문제가 풀리기 전에는 다 자라지 않아요" } },
            { "will_wither", new[] { "It will wither away if this isn't fixed in time", "제때 해결하지 않으면 시들어 없어져요" } },
            { "ripe_hint", new[] { "Farm mode: picks every ripe crop within {0} m", "농사 모드: 주변 {0}m 다 자란 작물을 한꺼번에 수확" } },
            { "bad_biome", new[] { "Can't grow in this biome", "이 바이옴에서는 안 자라요" } },
            { "bad_roof", new[] { "No sunlight here", "여기는 햇빛이 없어요" } },
            { "bad_space", new[] { "Too close to another crop", "다른 작물과 너무 가까워요" } },
            { "bad_soil", new[] { "Needs cultivated ground", "경작한 땅이 필요해요" } },
            { "seedling", new[] { "{0} seedling", "{0} 모종" } },
            { "bush_seedling", new[] { "{0} bush seedling", "{0} 덤불 모종" } },
            { "seedling_desc", new[] { "FarmHand: plant on cultivated ground. Grows in {1} days, and gives {0} again {2} days after each harvest.",
                "FarmHand: 경작지에 심어요. {1}일 뒤 다 자라고, 수확할 때마다 {2}일 뒤 {0}이(가) 다시 열려요." } },

            // in-game menu (ESC menu button)
            { "menu_button", new[] { "Farm Settings", "농사 설정" } },
            { "settings_title", new[] { "FarmHand Settings", "FarmHand 설정" } },
            { "tab_Planting", new[] { "Planting", "심기" } },
            { "tab_Harvest", new[] { "Harvest", "수확" } },
            { "tab_NewCrops", new[] { "New crops", "새 작물" } },
            { "tab_General", new[] { "General", "일반" } },
            { "close", new[] { "Close", "닫기" } },
            { "set_grid", new[] { "Grid planting (farm mode)", "격자 심기 (농사 모드)" } },
            { "set_columns", new[] { "Seeds per row", "한 줄 칸 수" } },
            { "set_rows", new[] { "Rows", "줄 수" } },
            { "set_spacing", new[] { "Extra spacing (m)", "추가 간격 (m)" } },
            { "set_snap", new[] { "Line up with crops already planted", "이미 심은 밭에 줄 맞추기" } },
            { "set_block", new[] { "Don't plant where crops can't grow", "안 자랄 자리에는 심지 않기" } },
            { "set_stamina", new[] { "Stamina use (%)", "스태미나 소모 (%)" } },
            { "set_mass", new[] { "Harvest everything around at once", "주변 작물 한꺼번에 수확" } },
            { "set_radius", new[] { "Harvest radius (m)", "수확 범위 (m)" } },
            { "set_replant", new[] { "Replant after harvesting", "수확하고 다시 심기" } },
            { "set_panel", new[] { "Show the field panel", "밭 현황 패널 보이기" } },
            { "set_panel_radius", new[] { "Field panel radius (m)", "밭 현황 범위 (m)" } },
            { "set_restart", new[] { "Changes on this tab apply after restarting the game", "이 탭의 변경은 게임을 다시 시작하면 적용돼요" } },

            // new crops (not in the vanilla cultivator)
            { "set_newcrops", new[] { "Plant bushes, mushrooms and herbs", "덤불·버섯·약초 심기" } },
            { "set_native", new[] { "Only in their own biome", "원래 자라는 바이옴에서만" } },
            { "set_grow_days", new[] { "Days to grow", "자라는 날 (게임 일)" } },
            { "set_regrow_days", new[] { "Days to regrow", "다시 열리는 날 (게임 일)" } },
            // the crop list's column headers
            { "col_plant", new[] { "Plant", "식물" } },
            { "col_cost", new[] { "Cost", "재료" } },
            { "col_yield", new[] { "Harvest", "수확량" } },
            { "set_enabled", new[] { "FarmHand on", "FarmHand 켜기" } },
            { "set_equip", new[] { "Farm mode takes out the cultivator", "농사 모드에서 경작기 자동으로 들기" } },
            { "set_info", new[] { "Crop info", "작물 정보" } },
            { "info_Always", new[] { "Always", "항상" } },
            { "info_FarmModeOnly", new[] { "Farm mode", "농사 모드만" } },
            { "info_Off", new[] { "Off", "끄기" } },
            { "set_language", new[] { "Language", "언어" } },
            { "lang_Auto", new[] { "Auto", "자동" } },
            { "lang_English", new[] { "English", "English" } },
            { "lang_Korean", new[] { "한국어", "한국어" } },
            { "set_keys", new[] { "Keys", "단축키" } },
            { "key_mode", new[] { "Farm mode on / off", "농사 모드 켜기/끄기" } },
            { "key_grid", new[] { "Grid on / off", "격자 켜기/끄기" } },
            { "key_columns", new[] { "Seeds per row", "한 줄 칸 수" } },
            { "key_rows", new[] { "Rows", "줄 수" } },
            { "key_menu", new[] { "This window", "이 창" } },
            { "key_menu_value", new[] { "ESC menu > Farm Settings", "ESC 메뉴 > 농사 설정" } },
            { "set_keys_hint", new[] { "Keys can be changed in BepInEx/config/brileza.valheim.farmhand.cfg", "단축키는 BepInEx/config/brileza.valheim.farmhand.cfg 에서 바꿀 수 있어요" } },
            { "set_reset", new[] { "Reset to defaults", "기본값으로 되돌리기" } },
            { "crop_Raspberry", new[] { "Raspberry bush", "라즈베리 덤불" } },
            { "crop_Blueberry", new[] { "Blueberry bush", "블루베리 덤불" } },
            { "crop_Cloudberry", new[] { "Cloudberry bush", "클라우드베리 덤불" } },
            { "crop_Mushroom", new[] { "Mushroom", "버섯" } },
            { "crop_MushroomYellow", new[] { "Yellow mushroom", "노란 버섯" } },
            { "crop_MushroomBlue", new[] { "Blue mushroom", "파란 버섯" } },
            { "crop_Thistle", new[] { "Thistle", "엉겅퀴" } },
            { "crop_Dandelion", new[] { "Dandelion", "민들레" } },
            { "crop_Fiddlehead", new[] { "Fiddlehead", "고사리순" } },
            { "crop_SmokePuff", new[] { "Smoke puff", "연기버섯" } },

            { "min", new[] { "{0} min", "{0}분" } },
            { "hour", new[] { "{0} h {1} min", "{0}시간 {1}분" } },
            { "sec", new[] { "{0} s", "{0}초" } },
        };

        /// <summary>
        /// Starts well below zero, so the first IsKorean read finds more than one second has
        /// passed, even at unscaledTime 0. That read calls ReadKorean instead of returning
        /// _korean's default false.
        /// </summary>
        static float _koreanCheckedAt = -10f;

        // Wraps each run of Hangul in <b> tags; a '<' is written so it isn't read as a tag.
        public static string BoldHangul(string text)
        {
            // A null input comes back as an empty string, and an empty input comes back unchanged,
            // so callers never get null.
            if (string.IsNullOrEmpty(text))
                return text ?? "";

            // The extra 16 characters leave room for a few tags up front; the builder still grows
            // if the text needs more.
            var sb = new StringBuilder(text.Length + 16);
            var bold = false;
            foreach (var c in text)
            {
                // Hangul syllables, jamo and compatibility jamo
                var hangul = (c >= '\uAC00' && c <= '\uD7A3') || (c >= '\u1100' && c <= '\u11FF')
                             || (c >= '\u3130' && c <= '\u318F');
                // A two-state switch: <b> opens on the first Hangul character after non-Hangul
                // text, and </b> closes on the first non-Hangul character after Hangul. So "농사 모드"
                // becomes "<b>농사</b> <b>모드</b>", because the space ends each run.
                if (hangul && !bold)
                {
                    sb.Append("<b>");
                    bold = true;
                }
                else if (!hangul && bold)
                {
                    sb.Append("</b>");
                    bold = false;
                }
                // Only '<' is escaped. Wrapping it in noparse keeps the text after it from being
                // read as a rich-text tag, while the <b> tags this method writes itself stay live.
                if (c == '<')
                    sb.Append("<noparse><</noparse>");
                else
                    sb.Append(c);
            }
            // Closes a run that reaches the end of the text, so every <b> written has a matching
            // </b>.
            if (bold)
                sb.Append("</b>");
            return sb.ToString();
        }

        /// <summary>
        /// Re-reads the language at most once per second. Within that second, a changed setting or
        /// game language is not seen yet, and the cached _korean is returned.
        /// </summary>
        public static bool IsKorean
        {
            get
            {
                // Unscaled time keeps counting while the game's time scale is zero, so the cache
                // still expires during a pause. With a check at 10.0, a read at 10.6 returns the
                // cached value, while a read at 11.0 gives a difference of 1.0, which is not below
                // 1, so it re-reads.
                if (Time.unscaledTime - _koreanCheckedAt < 1f)
                    return _korean;
                // The time is stamped before reading, so every call in the next second reuses this
                // one result.
                _koreanCheckedAt = Time.unscaledTime;
                _korean = ReadKorean;
                return _korean;
            }
        }

        // the setting decides; on Auto, the game's own selected language does
        static bool ReadKorean
        {
            get
            {
                // An explicit English or Korean setting wins. Any other value of Plugin.Language
                // falls through to the game's own language.
                switch (Plugin.Language.Value)
                {
                    case UiLanguage.English:
                        return false;
                    case UiLanguage.Korean:
                        return true;
                }
                // Until the game's Localization instance exists, the text is English.
                if (Localization.instance == null)
                    return false;
                // Calls GetSelectedLanguage through Harmony's Traverse reflection and compares the
                // result with "Korean". A different name, or a result that isn't a string, gives
                // false.
                return Traverse.Create(Localization.instance).Method("GetSelectedLanguage").GetValue() as string == "Korean";
            }
        }

        /// <summary>
        /// Last value from ReadKorean; it is only current together with _koreanCheckedAt.
        /// </summary>
        static bool _korean;

        /// <summary>
        /// Lets callers test a key built at runtime before looking it up.
        /// </summary>
        public static bool Has(string key) => Table.ContainsKey(key);

        // A length of time as seconds, minutes, or hours and minutes, rounded up.
        public static string Duration(double seconds)
        {
            // Below one minute, whole seconds are rounded up, so 42.3 s shows as "43 s".
            if (seconds < 60)
                return T("sec", (int)Math.Ceiling(seconds));

            // Minutes are rounded up before the split into hours. 3540 s gives 59 and "59 min",
            // 3599 s gives 60 and "1 h 0 min", and 3601 s gives 61 and "1 h 1 min".
            var minutes = (int)Math.Ceiling(seconds / 60);
            return minutes >= 60
                ? T("hour", minutes / 60, minutes % 60)
                : T("min", minutes);
        }

        // a key's name the way the settings tab writes it: Alt, Ctrl and Shift without their left/right side
        public static string KeyName(KeyCode key)
        {
            // Both sides of Alt, Ctrl and Shift map to one word. Every other key uses its enum
            // name, for example KeyCode.G gives "G".
            switch (key)
            {
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                    return "Alt";
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                    return "Ctrl";
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                    return "Shift";
                default:
                    return key.ToString();
            }
        }
    }
}
