/*
 * Checks mass harvesting in farm mode, where picking one ripe crop takes every ripe crop within
 * the harvest radius. Replanting is paid from bag seeds first and, once those run out, from the
 * harvest itself, which plants the seed variant. Field lays four carrots in a cultivated patch of
 * radius 12, puts one far off at (10, 10) and aims at (0, 0).
 */
using Xunit;

namespace FarmHand.Tests;

public class HarvestTests
{
    /// <summary>
    /// The carrot at (10, 10) is about 14 m from the aim point, beyond the default 6 m
    /// HarvestRadius, so it must stay ripe.
    /// </summary>
    private const string Field = """
        give Cultivator
        cultivate 0 0 12
        spawn Pickable_Carrot 0 0
        spawn Pickable_Carrot 1 0
        spawn Pickable_Carrot 2 0
        spawn Pickable_Carrot 0 1
        spawn Pickable_Carrot 10 10
        aim 0 0

        """;

    [Fact]
    public void PickingOneRipeCropHarvestsAndReplantsTheFieldAround()
    {
        // With 2 bag seeds for 4 emptied plots, two plots get carrot saplings. The other two get
        // seed carrots paid from the harvest, and Carrot x2 remains.
        string output = Host.Run("give CarrotSeeds 2\n" + Field + "press F6\npick\nwait 2\nobjects\ninv\n");
        Host.InOrder(output, "> pick", "[TopLeft] Harvested 4 crops", "> wait 2", "[TopLeft] Replanted 2",
            "[TopLeft] Out of seeds: planted 2 seed crops with your harvest", "> objects");
        Assert.Equal(2, Host.Count(output, "sapling_carrot(Clone)"));
        Assert.Equal(2, Host.Count(output, "sapling_seedcarrot(Clone)"));
        Assert.Contains("Pickable_Carrot(Clone) (10.0, 10.0) ripe", output);
        Assert.Contains("items: Cultivator (200/200), Carrot x2\n", output);
    }

    [Fact]
    public void WithMassHarvestOffOrOutOfFarmModeOnlyTheCropPickedGoes()
    {
        string off = Host.Run("give CarrotSeeds 2\n" + Field + "press F6\npick\nwait 2\nobjects\n", "[Harvest]\nMassHarvest = false\n");
        Assert.DoesNotContain("Harvested", off);
        Assert.Contains("[TopLeft] Replanted 1", off);
        // Only the picked carrot goes, and the other four Pickable_Carrot objects remain.
        Assert.Equal(4, Host.Count(off, "Pickable_Carrot(Clone)"));
        string outOfMode = Host.Run(Field + "pick\nwait 2\nobjects\n");
        // Outside farm mode nothing at all is announced in the top-left corner.
        Assert.DoesNotContain("[TopLeft]", outOfMode);
        Assert.Equal(4, Host.Count(outOfMode, "Pickable_Carrot(Clone)"));
    }

    [Fact]
    public void WhatCantBePaidForIn4SecondsIsCountedShort()
    {
        // With no seeds and ReplantWithHarvest off, two 3-second waits pass the 4-second window.
        // All 4 plots are then reported short and no sapling appears.
        string output = Host.Run(Field + "press F6\npick\nwait 3\nwait 3\nobjects\n", "[Harvest]\nReplantWithHarvest = false\n");
        Host.InOrder(output, "Harvested 4 crops", "> wait 3", "> wait 3", "[TopLeft] Not enough seeds to replant 4", "> objects");
        Assert.DoesNotContain("sapling", output);
    }

    [Fact]
    public void ACropThatRegrowsIsNeverReplanted()
    {
        // 20 raspberries plus 3 from the pick make 23. The bush stays in place as picked, waiting
        // to regrow, instead of being replaced.
        string output = Host.Run("give Cultivator\ngive Raspberry 20\ncultivate 0 0 5\nspawn FH_RaspberryBush 0 0\naim 0 0\npress F6\npick\nwait 2\nobjects\ninv\n");
        Assert.DoesNotContain("Replanted", output);
        Assert.Contains("FH_RaspberryBush(Clone) (0.0, 0.0) picked", output);
        Assert.Contains("Raspberry x23", output);
    }
}
