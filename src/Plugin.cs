/*
 * Starts the plugin. Awake publishes the logger and config file through static fields, binds the
 * settings in the General, Planting, Harvest and UI sections, and lets NewCrops bind its own. It
 * then checks the loaded plugins for PlantEasily, builds one persistent GameObject that carries
 * the mod's four behaviours, and applies every Harmony patch in the assembly. Other code reads
 * settings through the static ConfigEntry fields, which stay null until Awake has run, and checks
 * Helpers to decide whether planting and harvesting features may act.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FarmHand;

[BepInPlugin(ModGuid, ModName, ModVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string ModGuid = "brileza.valheim.farmhand";
    public const string ModName = "FarmHand";
    public const string ModVersion = "1.0.0";

    /// <summary>
    /// Both are declared non-null with null! but only hold a value once Awake has run. Code that
    /// runs earlier must not touch them.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static ConfigFile Cfg = null!;

    // General
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<KeyboardShortcut> FarmModeKey = null!;
    internal static ConfigEntry<bool> AutoEquipCultivator = null!;
    internal static ConfigEntry<InfoMode> CropInfo = null!;

    // Planting
    internal static ConfigEntry<bool> GridPlanting = null!;
    internal static ConfigEntry<KeyboardShortcut> GridToggleKey = null!;
    internal static ConfigEntry<int> Columns = null!;
    internal static ConfigEntry<int> Rows = null!;
    internal static ConfigEntry<KeyCode> ColumnModifier = null!;
    internal static ConfigEntry<KeyCode> RowModifier = null!;
    internal static ConfigEntry<float> ExtraSpacing = null!;
    internal static ConfigEntry<bool> SnapToCrops = null!;
    internal static ConfigEntry<bool> BlockBadSpots = null!;
    internal static ConfigEntry<int> StaminaPercent = null!;

    // Harvest
    internal static ConfigEntry<bool> MassHarvest = null!;
    internal static ConfigEntry<float> HarvestRadius = null!;
    internal static ConfigEntry<bool> Replant = null!;
    internal static ConfigEntry<bool> ReplantWithHarvest = null!;

    // UI
    internal static ConfigEntry<bool> ShowFieldPanel = null!;
    internal static ConfigEntry<float> FieldRadius = null!;
    internal static ConfigEntry<UiLanguage> Language = null!;

    /// When PlantEasily is loaded, grid planting, mass harvest and replanting stay off, so the two
    /// plugins don't both act on the same planting and harvesting.
    internal static bool PlantEasilyInstalled;

    private void Awake()
    {
        Log = Logger;
        Cfg = Config;

        // Enabled is the master switch. Helpers reads it on every call, so turning it off at
        // runtime stops the planting and harvest features without a restart.
        Enabled = Config.Bind("General", "Enabled", true, "Master switch.");
        FarmModeKey = Config.Bind("General", "FarmModeKey", new KeyboardShortcut(KeyCode.F6),
            "Turn farm mode on / off (like build mode): grid planting, mass harvest, replanting and the field panel.");
        AutoEquipCultivator = Config.Bind("General", "AutoEquipCultivator", true,
            "Farm mode takes the cultivator out of your inventory, and puts your weapons back when you leave.");
        CropInfo = Config.Bind("General", "CropInfo", InfoMode.Always,
            "Growth %, time left and why a crop isn't growing when you look at it. Always / FarmModeOnly / Off.");

        GridPlanting = Config.Bind("Planting", "GridPlanting", true, "Farm mode: plant a whole grid of seeds at once.");
        GridToggleKey = Config.Bind("Planting", "GridToggleKey", new KeyboardShortcut(KeyCode.G), "Switch between grid and single planting.");
        // BepInEx clamps both counts to 1..10, so a grid is at most 10 x 10 = 100 seeds.
        Columns = Config.Bind("Planting", "Columns", 3, new ConfigDescription("Seeds per row.", new AcceptableValueRange<int>(1, 10)));
        Rows = Config.Bind("Planting", "Rows", 3, new ConfigDescription("Number of rows.", new AcceptableValueRange<int>(1, 10)));
        ColumnModifier = Config.Bind("Planting", "ColumnModifier", KeyCode.LeftAlt, "Hold + mouse wheel: seeds per row.");
        RowModifier = Config.Bind("Planting", "RowModifier", KeyCode.LeftControl, "Hold + mouse wheel: number of rows.");
        // This value is added to each crop's own spacing. At -0.5 a crop that needs 1 m sits 0.5 m
        // from the next one.
        ExtraSpacing = Config.Bind("Planting", "ExtraSpacing", 0f,
            new ConfigDescription("Extra gap between crops in meters. Spacing is set per crop automatically; a negative value packs them tighter (crops that end up too close won't grow).",
                new AcceptableValueRange<float>(-0.5f, 2f)));
        SnapToCrops = Config.Bind("Planting", "SnapToCrops", true, "Line the grid up with crops that are already planted nearby.");
        BlockBadSpots = Config.Bind("Planting", "BlockBadSpots", true, "Don't plant where the crop can't grow (wrong biome, under a roof, too close, not cultivated).");
        // The range is 0 to 100. For example, 0 makes planting and cultivating free in farm mode,
        // and 100 leaves the normal cost.
        StaminaPercent = Config.Bind("Planting", "StaminaPercent", 50,
            new ConfigDescription("Farm mode: stamina used for planting and cultivating, in % of normal.", new AcceptableValueRange<int>(0, 100)));

        MassHarvest = Config.Bind("Harvest", "MassHarvest", true, "Farm mode: picking a ripe crop picks every ripe crop around it.");
        HarvestRadius = Config.Bind("Harvest", "HarvestRadius", 6f, new ConfigDescription("Mass harvest radius in meters.", new AcceptableValueRange<float>(1f, 20f)));
        Replant = Config.Bind("Harvest", "Replant", true, "Farm mode: harvested crops are planted again with seeds from your inventory.");
        ReplantWithHarvest = Config.Bind("Harvest", "ReplantWithHarvest", true,
            "Out of seeds? Plant the seed crop instead, using what you just harvested (carrot -> seed carrot, turnip -> seed turnip), so you get seeds back.");

        ShowFieldPanel = Config.Bind("UI", "ShowFieldPanel", true, "Farm mode: show a summary of the crops around you.");
        FieldRadius = Config.Bind("UI", "FieldRadius", 20f, new ConfigDescription("Field panel radius in meters.", new AcceptableValueRange<float>(5f, 60f)));
        Language = Config.Bind("UI", "Language", UiLanguage.Auto, "Auto = Korean when the game language is Korean, otherwise English.");

        // This runs after the plugin's own bindings and writes into the same config file.
        NewCrops.BindConfig(Config);

        // The match is on any part of the plugin's name, ignoring case, so any plugin whose name
        // contains PlantEasily counts. Entries with no metadata or no name are skipped instead of
        // throwing.
        PlantEasilyInstalled = Chainloader.PluginInfos.Values.Any(p =>
            p?.Metadata != null && p.Metadata.Name != null
            && p.Metadata.Name.IndexOf("PlantEasily", StringComparison.OrdinalIgnoreCase) >= 0);
        if (PlantEasilyInstalled)
            Log.LogWarning("PlantEasily found: FarmHand's grid planting, mass harvest and replanting are turned off. "
                + "Crop info and the field panel still work.");

        // A single host object is named after the mod. DontDestroyOnLoad keeps it and its
        // components alive through scene loads, so the behaviours exist once for the whole
        // session.
        var go = new GameObject(ModName);
        DontDestroyOnLoad(go);
        go.AddComponent<FarmMode>();
        go.AddComponent<FarmHud>();
        go.AddComponent<Replanter>();
        go.AddComponent<SettingsWindow>();

        // Patching comes last, after every ConfigEntry is bound and the behaviours exist. Patches
        // that read settings therefore never see them null. The Harmony instance uses ModGuid as
        // its id.
        new Harmony(ModGuid).PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"{ModName} {ModVersion} loaded");
    }

    /// <summary>
    /// This is true only when the master switch is on and PlantEasily is absent. For example,
    /// Enabled = true with PlantEasily loaded gives false, while crop info and the field panel can
    /// still run on Enabled alone.
    /// </summary>
    internal static bool Helpers => Enabled.Value && !PlantEasilyInstalled;
}
