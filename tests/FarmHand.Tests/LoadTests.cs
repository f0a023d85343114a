/*
 * Checks that loading logs the version and writes every setting with its default to the config
 * file. Hand-edited values must be read back, and out-of-range ones are clamped both in use and in
 * the file.
 */
using Xunit;

namespace FarmHand.Tests;

public class LoadTests
{
    [Fact]
    public void LoadingBindsEverySettingAndWritesTheCfg()
    {
        string output = Host.Run("", out string root);
        Assert.Contains("[Info   :  FarmHand] FarmHand 1.0.0 loaded", output);
        string cfg = Host.Cfg(root);
        // Each expected line is matched with its trailing newline, so for example "Columns = 3"
        // cannot match "Columns = 30".
        foreach (string line in new[]
                 {
                     "[General]", "Enabled = true", "FarmModeKey = F6", "AutoEquipCultivator = true", "CropInfo = Always",
                     "[Planting]", "GridPlanting = true", "GridToggleKey = G", "Columns = 3", "Rows = 3", "ColumnModifier = LeftAlt",
                     "RowModifier = LeftControl", "ExtraSpacing = 0", "SnapToCrops = true", "BlockBadSpots = true", "StaminaPercent = 50",
                     "[Harvest]", "MassHarvest = true", "HarvestRadius = 6", "Replant = true", "ReplantWithHarvest = true",
                     "[UI]", "ShowFieldPanel = true", "FieldRadius = 20", "Language = Auto",
                     "[NewCrops]", "GrowDays = 2", "RegrowDays = 2", "NativeBiomeOnly = true", "Raspberry = true", "SmokePuffYield = 2",
                     "# Acceptable value range: From 1 to 10",
                 })
            Assert.Contains(line + "\n", cfg);
    }

    [Fact]
    public void ValuesTypedIntoTheCfgAreReadBackAndOutOfRangeOnesClamped()
    {
        string output = Host.Run("""
            give Cultivator
            give CarrotSeeds 50
            cultivate 0 0 10
            press F6
            build sapling_carrot
            aim 0 0
            wait 0.5
            screen
            """, out string root, "[Planting]\nColumns = 50\nRows = 2\nStaminaPercent = 80\n");
        // Columns = 50 is clamped to 10 and Rows = 2 is kept, giving Grid 10 × 2. StaminaPercent =
        // 80 is in range and is used as is.
        Assert.Contains("Grid 10 × 2", output);
        Assert.Contains("stamina 80%", output);
        Assert.Contains("Columns = 10\n", Host.Cfg(root));
    }
}
