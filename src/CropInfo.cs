using HarmonyLib;

namespace FarmHand
{
    // Crop info: a seedling's growth, time left or why it isn't growing, added to the game's own hover
    // text; a ripe crop in farm mode tells that picking it harvests everything around.
    internal static class CropInfo
    {
        // Off shows nothing; FarmModeOnly only while farm mode is on.
        internal static bool Shows => Plugin.Enabled.Value &&
            (Plugin.CropInfo.Value == InfoMode.Always || Plugin.CropInfo.Value == InfoMode.FarmModeOnly && FarmMode.On);

        internal static string Of(Plant plant)
        {
            bool timed = Crops.Growth(plant, out float progress, out double secondsLeft);
            string growth = timed ? "\n" + Lang.T("growth", (int)(progress * 100f)) : "";
            Plant.Status status = plant.GetStatus();
            if (status == Plant.Status.Healthy)
            {
                if (timed)
                    growth += "  ·  " + (secondsLeft > 0 ? Lang.T("time_left", Lang.Duration(secondsLeft)) : Lang.T("ready_soon"));
                return growth + "\n" + Lang.T("ok");
            }
            // A status without a text of its own is named as it is.
            string key = "st_" + status;
            string reason = Lang.Has(key) ? Lang.T(key, plant.m_biome) : Lang.T("st_other", status);
            return $"{growth}\n<color=#FF7A6A>{reason}</color>\n{Lang.T(plant.m_destroyIfCantGrow ? "will_wither" : "wont_grow")}";
        }
    }

    [HarmonyPatch(typeof(Plant), "GetHoverText")]
    internal static class PlantHoverPatch
    {
        private static void Postfix(Plant __instance, ref string __result)
        {
            if (CropInfo.Shows) __result += CropInfo.Of(__instance);
        }
    }

    [HarmonyPatch(typeof(Pickable), "GetHoverText")]
    internal static class PickableHoverPatch
    {
        // The hint only where picking does harvest everything: farm mode with mass harvest on.
        private static void Postfix(Pickable __instance, ref string __result)
        {
            if (CropInfo.Shows && FarmMode.On && Plugin.Helpers && Plugin.MassHarvest.Value &&
                __instance.CanBePicked() && Crops.IsCrop(__instance))
                __result += "\n" + Lang.T("ripe_hint", UnityEngine.Mathf.RoundToInt(Plugin.HarvestRadius.Value));
        }
    }
}
