/*
 * Runs a per-frame toggle for a farm mode that equips a cultivator from the inventory when
 * switched on and re-equips the previously held items when switched off. Update polls the toggle
 * key, the grid toggle key and the grid modifiers, and it ends farm mode silently when the local
 * player is gone or dead or the plugin is disabled. The static On flag is the shared state that
 * the Harmony patches read: BuildStaminaPatch scales build stamina, WheelBlockPatch blocks
 * scrolling while a grid modifier is held, and EscExitsFarmModePatch turns the first Esc press
 * into an exit. BarLines builds the header text from the same settings and GridPlanter state.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FarmHand
{
    // Hotkey-toggled farm mode: equips the cultivator and enables the grid planting helpers.
    internal class FarmMode : MonoBehaviour
    {
        /// <summary>
        /// Cultivator that EquipCultivator put in the hand. It stays null when one was already held
        /// or equipping failed, and that tells RestoreWeapons there is nothing to undo.
        /// </summary>
        private static ItemDrop.ItemData _cultivator;
        /// <summary>
        /// Right-hand and left-hand items recorded just before the cultivator is equipped, so
        /// RestoreWeapons can put them back. They are cleared after restoring.
        /// </summary>
        private static ItemDrop.ItemData _prevRight;
        private static ItemDrop.ItemData _prevLeft;
        /// <summary>
        /// Raw scroll input summed while a grid modifier is held. It is reset to zero when neither
        /// modifier is down and after each applied step.
        /// </summary>
        private float _wheel;

        /// <summary>
        /// Static so the patches and BarLines can read it. Only SetOn changes it.
        /// </summary>
        public static bool On { get; private set; }

        private void Update()
        {
            Player player = Player.m_localPlayer;

            // Farm mode ends when the player dies or logs out, or the plugin is disabled.
            if (On && (player == null || player.IsDead() || !Plugin.Enabled.Value))
            {
                // Quiet only suppresses the centre message. Ghosts are still hidden, and the
                // weapons are restored when a player exists.
                SetOn(false, quiet: true);
                return;
            }

            // This comes after the forced exit above, so farm mode still ends while a menu or text
            // box is open, but every hotkey below is ignored then.
            if (player == null || !Plugin.Enabled.Value || Typing()) return;

            // The return keeps the same key press from also reaching the grid controls in this
            // frame.
            if (Plugin.FarmModeKey.Value.IsDown())
            {
                SetOn(!On);
                return;
            }

            // Ghosts left over after leaving place mode are hidden.
            if (GridPlanter.PlacingCrop && !player.InPlaceMode()) GridPlanter.HideGhosts();

            // The grid controls work only in farm mode with Plugin.Helpers true. The ghost hiding
            // above runs regardless.
            if (!On || !Plugin.Helpers) return;

            if (GridPlanter.PlacingCrop)
            {
                if (Plugin.GridToggleKey.Value.IsDown())
                    Plugin.GridPlanting.Value = !Plugin.GridPlanting.Value;

                AdjustGridWithWheel();
            }

        }

        // Scroll wheel resizes the grid, but only while a grid modifier is
        // held — so plain scrolling still selects buildable crops like in any other mode.
        private void AdjustGridWithWheel()
        {
            bool cols = ZInput.GetKey(Plugin.ColumnModifier.Value);
            bool rows = ZInput.GetKey(Plugin.RowModifier.Value);

            // With neither modifier held, any partial scroll is discarded so it can't carry into
            // the next modifier press.
            if (!cols && !rows)
            {
                _wheel = 0f;
                return;
            }

            // ReadRaw gets past WheelBlockPatch, which would otherwise return zero here because a
            // modifier is held.
            _wheel += WheelBlockPatch.ReadRaw();
            if (Mathf.Abs(_wheel) < 0.01f) return;

            // Any value past the threshold moves exactly one step, whatever its size. For example,
            // 0.1 gives +1 and -0.3 gives -1.
            int step = _wheel > 0f ? 1 : -1;
            _wheel = 0f;

            // Resizing implies grid mode, so single planting switches to grid first.
            if (!Plugin.GridPlanting.Value) Plugin.GridPlanting.Value = true;

            // When both modifiers are held, columns win. Both sizes are clamped to 1..10, so 10
            // columns plus one step stays 10.
            if (cols) Plugin.Columns.Value = Mathf.Clamp(Plugin.Columns.Value + step, 1, 10);
            else Plugin.Rows.Value = Mathf.Clamp(Plugin.Rows.Value + step, 1, 10);
        }

        /// <summary>
        /// True while chat, the console, a text input, a menu, the inventory, a store, the large
        /// map or the settings window is showing, so hotkeys are not acted on then.
        /// </summary>
        private static bool Typing() =>
            SettingsWindow.IsOpen ||
            (Chat.instance != null && Chat.instance.HasFocus()) ||
            Console.IsVisible() || TextInput.IsVisible() ||
            Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() ||
            (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large);

        /// <summary>
        /// Used by EscExitsFarmModePatch. It is not quiet, so the off message appears.
        /// </summary>
        internal static void Exit()
        {
            SetOn(false);
        }

        private static void SetOn(bool on, bool quiet = false)
        {
            // Returns early when the state already matches, so repeated calls never equip or
            // restore twice.
            if (On == on) return;
            On = on;

            Player player = Player.m_localPlayer;

            if (on)
            {
                // With AutoEquipCultivator off, On still becomes true but nothing is equipped.
                if (player != null && Plugin.AutoEquipCultivator.Value)
                    EquipCultivator(player);

                // When PlantEasilyInstalled is set, the plant_easily text is added as a second
                // line.
                if (!quiet && player != null)
                    player.Message(MessageHud.MessageType.Center,
                        Plugin.PlantEasilyInstalled
                            ? Lang.T("mode_on") + "\n" + Lang.T("plant_easily")
                            : Lang.T("mode_on"), 0, null);
            }
            else
            {
                // Hide any leftover grid ghosts.
                GridPlanter.HideGhosts();

                // Only undoes what EquipCultivator did. If farm mode equipped no cultivator, the
                // held items are left alone.
                if (player != null) RestoreWeapons(player);

                if (!quiet && player != null)
                    player.Message(MessageHud.MessageType.Center, Lang.T("mode_off"), 0, null);
            }
        }

        private static void EquipCultivator(Player player)
        {
            // Reset first so that a skipped or failed equip leaves nothing for RestoreWeapons to
            // undo.
            _cultivator = null;

            // When a cultivator is already in hand, nothing is swapped and no previous items are
            // recorded.
            if (IsCultivator(player.RightItem)) return;

            // Takes the first cultivator in inventory order.
            ItemDrop.ItemData cultivator = player.GetInventory().GetAllItems().FirstOrDefault(IsCultivator);
            if (cultivator == null)
            {
                player.Message(MessageHud.MessageType.TopLeft, Lang.T("no_cultivator"));
                return;
            }

            // Recorded before EquipItem, which can replace what these slots hold.
            _prevRight = player.RightItem;
            _prevLeft = player.LeftItem;

            if (player.EquipItem(cultivator))
                _cultivator = cultivator;
        }

        private static void RestoreWeapons(Player player)
        {
            if (_cultivator == null) return;

            // Skipped when the cultivator is no longer equipped.
            if (player.IsItemEquiped(_cultivator))
                player.UnequipItem(_cultivator, triggerEquipEffects: true);

            Inventory inventory = player.GetInventory();
            // Each item is re-equipped only if it is still in the inventory.
            if (_prevRight != null && inventory.ContainsItem(_prevRight))
                player.EquipItem(_prevRight);
            // The left item is skipped when it is already equipped, so it is not equipped a second
            // time.
            if (_prevLeft != null && inventory.ContainsItem(_prevLeft) && !player.IsItemEquiped(_prevLeft))
                player.EquipItem(_prevLeft);

            _prevLeft = null;
            _prevRight = null;
            _cultivator = null;
        }

        /// <summary>
        /// An item counts as a cultivator when its build piece table holds at least one piece with
        /// a Plant component. A null item, missing shared data or a missing table gives false.
        /// </summary>
        internal static bool IsCultivator(ItemDrop.ItemData item)
        {
            PieceTable table = item?.m_shared?.m_buildPieces;
            return table != null && table.m_pieces != null && table.m_pieces.Any(p => p != null && p.GetComponent<Plant>() != null);
        }

        // The three lines shown in the header bar. Shared by the native and
        // self-drawn backends so the information stays identical.
        internal static string[] BarLines()
        {
            string title = Lang.T("title");
            string toggle = Lang.KeyName(Plugin.FarmModeKey.Value.MainKey);

            // With PlantEasilyInstalled, the bar shows only the title and a notice, and the third
            // line is empty.
            if (Plugin.PlantEasilyInstalled)
                return new[] { title, Lang.T("plant_easily"), "" };

            // The radius is rounded to a whole number, so 7.6 shows as 8. The hint also says
            // whether replanting is on, and it is empty when MassHarvest is off.
            string harvest = Plugin.MassHarvest.Value
                ? Lang.T("hint_harvest", Mathf.RoundToInt(Plugin.HarvestRadius.Value), Lang.T(Plugin.Replant.Value ? "hint_replant" : "hint_no_replant"))
                : "";

            // Outside crop placement, the second line asks for seeds if a cultivator is in hand
            // and otherwise shows the harvest hint. The third line shows the key that turns the
            // mode off.
            if (!GridPlanter.PlacingCrop)
            {
                Player player = Player.m_localPlayer;
                string idle = player != null && IsCultivator(player.RightItem) ? Lang.T("hold_seeds") : harvest;
                return new[] { title, idle, $"[{toggle}] {Lang.T("mode_off")}" };
            }

            string gridState = Plugin.GridPlanting.Value
                ? Lang.T("grid", Plugin.Columns.Value, Plugin.Rows.Value)
                : Lang.T("single");

            string line1 = $"{title}  ·  {gridState}  ·  {Lang.T("spacing", GridPlanter.Spacing)}";
            if (GridPlanter.Snapped) line1 += $"  ·  {Lang.T("snapped")}";

            // Warnings are appended with separators. Bad cells and the main problem are wrapped in
            // rich-text colour tags.
            string line2 = Lang.T("seeds", GridPlanter.SeedsHave, GridPlanter.SeedsNeed);
            // The stamina note appears only when the percentage is not 100, the value at which the
            // cost is unchanged.
            if (Plugin.StaminaPercent.Value != 100)
                line2 += $"  ·  {Lang.T("stamina", Plugin.StaminaPercent.Value)}";
            if (GridPlanter.BadCells > 0)
                line2 += $"  ·  <color=#FFB44A>{Lang.T("bad_cells", GridPlanter.BadCells)}</color>";
            if (!string.IsNullOrEmpty(GridPlanter.MainProblem))
                line2 += $"  ·  <color=#FF7A6A>{GridPlanter.MainProblem}</color>";

            string line3 = Lang.T("hint_plant",
                Lang.KeyName(Plugin.ColumnModifier.Value), Lang.KeyName(Plugin.RowModifier.Value),
                Lang.KeyName(Plugin.GridToggleKey.Value.MainKey), toggle);

            return new[] { line1, line2, line3 };
        }
    }

    // Scales the build stamina cost while the cultivator is used in farm mode.
    [HarmonyPatch]
    internal static class BuildStaminaPatch
    {
        /// <summary>
        /// Looked up by name so that Prepare can skip the patch when the method is absent.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), "GetBuildStamina");
        }

        /// <summary>
        /// Harmony skips this patch class when Prepare returns false.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(Player __instance, ref float __result)
        {
            // Only the local player's cost changes, and only in farm mode.
            if (!FarmMode.On || __instance != Player.m_localPlayer || !Plugin.Enabled.Value)
                return;

            PieceTable table = __instance.RightItem?.m_shared?.m_buildPieces;

            // Only while actually holding the cultivator.
            if (!FarmMode.IsCultivator(__instance.RightItem) || table == null)
                return;

            // For example, StaminaPercent 50 turns a cost of 10 into 5.
            __result *= Plugin.StaminaPercent.Value / 100f;
        }
    }

    /// <summary>
    /// Zeroes the game's scroll reading during crop placement in farm mode while a grid modifier is
    /// held, so the wheel resizes the grid instead of changing the selected crop.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class WheelBlockPatch
    {
        /// <summary>
        /// True only inside ReadRaw, so the postfix lets the real value through.
        /// </summary>
        private static bool _reading;

        // Read the real wheel value without our own hide below undoing it.
        public static float ReadRaw()
        {
            _reading = true;
            // The finally block clears the flag even if the call throws, so later reads are
            // blocked again.
            try { return ZInput.GetMouseScrollWheel(); }
            finally { _reading = false; }
        }

        private static void Postfix(ref float __result)
        {
            if (_reading || !FarmMode.On || !GridPlanter.PlacingCrop) return;
            if (ZInput.GetKey(Plugin.ColumnModifier.Value) || ZInput.GetKey(Plugin.RowModifier.Value))
                __result = 0f;
        }
    }

    // Esc first leaves farm mode; the menu opens only on the next press.
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class EscExitsFarmModePatch
    {
        /// <summary>
        /// Returning false skips Menu.Update for this frame, so the Esc press that ends farm mode
        /// does not also open the menu. Returning true lets the menu run as normal.
        /// </summary>
        private static bool Prefix()
        {
            if (!FarmMode.On || SettingsWindow.BlocksInput) return true;
            // Only on an Esc key or gamepad menu press.
            if (!ZInput.GetKeyDown(KeyCode.Escape) && !ZInput.GetButtonDown("JoyMenu")) return true;
            // Let vanilla handle Esc while some other panel/overlay is on screen.
            if (Menu.IsVisible() || InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible() ||
                StoreGui.IsVisible() || Console.IsVisible() || TextInput.IsVisible() ||
                (Chat.instance != null && Chat.instance.HasFocus()) ||
                (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large))
                return true;

            FarmMode.Exit();
            return false;
        }
    }
}
