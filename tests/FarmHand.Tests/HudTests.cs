/*
 * Checks the farm-mode overlay: a hint bar that changes with what is held, and a field panel that
 * counts crops within 20 m by state and gives seed-shortage advice. Field spawns two ripe carrots
 * and three saplings in range, one of them in Mountain and so not growing. It adds one sapling at
 * (20, 20), about 28 m away and outside the panel, then waits 12 s.
 */
using Xunit;

namespace FarmHand.Tests;

public class HudTests
{
    private const string Field = """
        give Cultivator
        give CarrotSeeds 1
        cultivate 0 0 12
        spawn Pickable_Carrot 0 0
        spawn Pickable_Carrot 1 0
        spawn sapling_carrot 3 0
        spawn sapling_carrot 4 0
        spawn sapling_carrot 20 20
        spawn sapling_carrot 6 6
        biome Mountain 6 6 1
        press F6
        wait 12
        screen

        """;

    [Fact]
    public void FarmModeShowsTheBarAndTheFieldPanel()
    {
        string output = Host.Run(Field + "build sapling_carrot\naim -5 -5\nwait 1\nscreen\n");
        string[] screens = output.Split("> screen\n");
        // "1 short" comes from two ripe carrots needing two seeds while the bag holds only one.
        Host.InOrder(screens[1], "Farm mode\n", "Pick a seed with the cultivator (right click) to plant\n", "[F6] Farm mode OFF\n",
            "Fields nearby (20 m)\n", "Ready 2\nGrowing 2\nNot growing 1\nCarrot ×2 · in ",
            "<color=#FFB44A>Carrot seeds: 1 short to replant</color>\n  harvest will plant Seed carrot instead");
        // Slice [2] comes after choosing the sapling and aiming away: the 3 × 3 grid needs 9
        // seeds, and 1 is in the bag.
        Host.InOrder(screens[2], "Farm mode  ·  Grid 3 × 3  ·  spacing 1.0 m", "Seeds: 9 needed (1 in bag)  ·  stamina 50%",
            "[Wheel] turn · [Alt+Wheel] per row · [Ctrl+Wheel] rows · [Shift] free · [G] grid · [F6] exit");
    }

    [Fact]
    public void WithNoCropsAroundThePanelSaysSo()
    {
        // Without the cultivator in hand the bar shows the harvest hint.
        string output = Host.Run("press F6\nwait 1\nscreen\n", "[General]\nAutoEquipCultivator = false\n");
        Host.InOrder(output, "Farm mode\n", "Pick a ripe crop to harvest everything within 6 m and replant it\n", "[F6] Farm mode OFF\n",
            "Fields nearby (20 m)\nNo crops nearby\n");
    }

    [Fact]
    public void WithoutReplantWithHarvestTheHintNamesTheSeedCrop()
    {
        Assert.Contains("Carrot seeds: 1 short to replant</color>\n  grow Seed carrot to get more",
            Host.Run(Field, "[Harvest]\nReplantWithHarvest = false\n"));
    }

    [Fact]
    public void ThePanelCanBeTurnedOffAndLeavingFarmModeHidesBoth()
    {
        // Slice [2] follows the second F6, which leaves farm mode, so it must be empty.
        string[] screens = Host.Run(Field + "press F6\nscreen\n", "[UI]\nShowFieldPanel = false\n").Split("> screen\n");
        Assert.Contains("[F6] Farm mode OFF", screens[1]);
        Assert.DoesNotContain("Fields nearby", screens[1]);
        Assert.Equal("", screens[2]);
    }
}
