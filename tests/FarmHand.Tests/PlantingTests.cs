/*
 * Tests grid planting in farm mode. The build ghost is repeated over a grid, 3 × 3 by default, and
 * placing plants every valid cell and charges seeds, stamina, durability and skill per tile. Wheel
 * with modifiers resizes the grid, bad cells are tinted and skipped, and the ghost snaps to nearby
 * crops unless Shift is held. Ready gives 20 seeds on a radius-3 patch, enters farm mode with the
 * carrot sapling and aims at (0, 0).
 */
using Xunit;

namespace FarmHand.Tests;

public class PlantingTests
{
    private const string Ready = """
        give Cultivator
        give CarrotSeeds 20
        cultivate 0 0 3
        press F6
        build sapling_carrot
        aim 0 0
        wait 0.5

        """;

    [Fact]
    public void PlacingPlantsTheWholeGridAndChargesEachTile()
    {
        string[] parts = Host.Run(Ready + "objects\nplace\nobjects\ninv\n").Split("> place\n");
        // The main ghost is the game's own, so only the 8 other cells carry the _FarmHandGhost
        // suffix.
        Assert.Equal(8, Host.Count(parts[0], "sapling_carrot_FarmHandGhost"));
        Assert.Contains("[TopLeft] Planted 9", parts[1]);
        foreach (string at in new[] { "(-1.0, -1.0)", "(0.0, -1.0)", "(1.0, -1.0)", "(-1.0, 0.0)", "(0.0, 0.0)", "(1.0, 0.0)", "(-1.0, 1.0)", "(0.0, 1.0)", "(1.0, 1.0)" })
            Assert.Contains($"sapling_carrot(Clone) {at} growing", parts[1]);
        // One seed, 5 stamina (50 % of 10), one durability and one skill point a tile.
        Assert.Contains("items: Cultivator (191/200), CarrotSeeds x11\n", parts[1]);
        // Nine tiles at 5 stamina each take 100 down to 55.
        Assert.Contains("stamina: 55/100", parts[1]);
        Assert.Contains("skills: Farming 9", parts[1]);
    }

    [Fact]
    public void WheelAndKeysChangeTheGridAndLeavingRemovesTheGhosts()
    {
        string output = Host.Run(Ready + """
            hold LeftAlt
            wheel 1
            release LeftAlt
            hold LeftControl
            wheel -1
            release LeftControl
            wait 0.5
            screen
            objects
            press G
            screen
            press G
            wheel 1
            objects
            press F6
            objects
            """);
        // Alt+wheel 1 turns 3 columns into 4 and Ctrl+wheel -1 turns 3 rows into 2, giving 4 × 2.
        // G switches to a single seed and back, and the plain wheel then turns the ghost 22.5°.
        Host.InOrder(output, "Grid 4 × 2", "> objects", "sapling_carrot (0.0, 0.0) ghost\n", "> press G", "Single seed",
            "> press G", "sapling_carrot (0.0, 0.0) ghost turned 22.5°", "> press F6");
        // 4 × 2 makes 8 cells, of which 7 are extra ghosts.
        Assert.Equal(7, Host.Count(output.Split("> press G\n")[0], "_FarmHandGhost"));
        // Index 2 is used because Ready already pressed F6 once. This slice follows the F6 that
        // leaves farm mode, and no ghost may remain.
        Assert.DoesNotContain("Ghost", output.Split("> press F6\n")[2]);
    }

    [Fact]
    public void CellsWhereTheCropCantGrowAreRedAndLeftUnplanted()
    {
        // The diagonals are not cultivated, (1, 0) is swamp, (-1, 0) is under a roof and a crop
        // stands next to (0, -1).
        string output = Host.Run("""
            give Cultivator
            give CarrotSeeds 20
            cultivate 0 0 1.2
            biome Swamp 1 0 0.3
            spawn wood_roof -2.5 0
            spawn Pickable_Carrot 0 -1.3
            press F6
            build sapling_carrot
            aim 0 0
            wait 0.5
            screen
            objects
            place
            objects
            """, "[Planting]\nSnapToCrops = false\n");
        // Of the 9 cells only (0, 0) and (0, 1) are good, so 7 cannot be planted and all 7 are
        // tinted. SnapToCrops is off so that the carrot at (0, -1.3) does not move the grid.
        Assert.Contains("7 can't be planted", output);
        string[] parts = output.Split("> place\n");
        Assert.Equal(8, Host.Count(parts[0], "_FarmHandGhost"));
        Assert.Equal(7, Host.Count(parts[0], "tinted"));
        Assert.Contains("[TopLeft] Planted 2", parts[1]);
        Assert.Equal(2, Host.Count(parts[1], "sapling_carrot(Clone)"));
        Assert.Contains("sapling_carrot(Clone) (0.0, 1.0)", parts[1]);
    }

    [Fact]
    public void ShortOfSeedsItPlantsWhatItCan()
    {
        // 5 seeds cover 5 of the 9 tiles. Durability drops by 5 and the seeds run out, so none are
        // listed.
        string output = Host.Run(Ready.Replace("CarrotSeeds 20", "CarrotSeeds 5") + "place\ninv\n");
        Assert.Contains("[TopLeft] Planted 5 - not enough Carrot seeds", output);
        Assert.Contains("items: Cultivator (195/200)\n", output);
    }

    [Fact]
    public void NearPlantedCropsTheGhostLinesUpUnlessShiftIsHeld()
    {
        // After the 3 × 3 around (0, 0) is planted, aiming at (2.4, 0.3) snaps the ghost to (2.0,
        // 0.0), the next 1 m column. Holding Shift keeps the raw aim point.
        string output = Host.Run(Ready + "place\naim 2.4 0.3\nwait 0.5\nscreen\nobjects\nhold LeftShift\nwait 0.5\nscreen\nobjects\n");
        string[] parts = output.Split("> hold LeftShift\n");
        Assert.Contains("lined up with your field", parts[0]);
        Assert.Contains("sapling_carrot (2.0, 0.0) ghost", parts[0]);
        Assert.DoesNotContain("lined up", parts[1]);
        Assert.Contains("sapling_carrot (2.4, 0.3) ghost", parts[1]);
    }

    [Fact]
    public void WithBlockBadSpotsTheGamesOwnPlacementRefusesABadMainCell()
    {
        // With a roof over the main cell, BlockBadSpots lets the game refuse the whole placement.
        // Without it, one sapling is planted at (0, 0).
        string script = Ready.Replace("press F6", "spawn wood_roof 0 0\npress F6") + "place\nobjects\n";
        string blocked = Host.Run(script);
        Assert.Contains("[Center] Invalid placement", blocked);
        Assert.DoesNotContain("sapling_carrot(Clone)", blocked);
        string allowed = Host.Run(script, "[Planting]\nBlockBadSpots = false\n");
        Assert.Contains("[TopLeft] Planted 1", allowed);
        Assert.Contains("sapling_carrot(Clone) (0.0, 0.0)", allowed);
    }

    [Fact]
    public void BuildingCostsStaminaPercentOnlyInFarmMode()
    {
        // With GridPlanting off one tile is placed, costing 20% of 10 = 2 stamina, so stamina goes
        // from 100 to 98.
        string farmMode = Host.Run(Ready + "place\ninv\n", "[Planting]\nStaminaPercent = 20\nGridPlanting = false\n");
        Assert.Contains("stamina: 98/100", farmMode);
        // Outside farm mode the game's full cost of 10 applies, leaving 90.
        string normal = Host.Run(Ready.Replace("press F6", "equip Cultivator") + "place\ninv\n", "[Planting]\nStaminaPercent = 20\n");
        Assert.Contains("stamina: 90/100", normal);
    }
}
