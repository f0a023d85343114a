/*
 * Checks the text shown when looking at crops by running a command script through Host.Run and
 * splitting its output at each look command, so element n holds what the nth look printed. An
 * optional second argument supplies settings text.
 */
using Xunit;

namespace FarmHand.Tests;

public class CropInfoTests
{
    /// <summary>
    /// The carrot at 0 0 is on cultivated ground and grows through the 600 wait. The one at 5 5 is
    /// not cultivated, so the second look reports the ground. F6 comes before the last two looks.
    /// </summary>
    private const string Crops = """
        cultivate 0 0 3
        spawn sapling_carrot 0 0
        spawn Pickable_Carrot 1 1
        wait 600
        spawn sapling_carrot 5 5
        wait 12
        aim 0 0
        look
        aim 5 5
        look
        give Cultivator
        press F6
        aim 1 1
        look
        aim 0 0
        look

        """;

    [Fact]
    public void LookingAtACropTellsHowItGrows()
    {
        string[] looks = Host.Run(Crops).Split("> look\n");
        Assert.Matches(@"^Carrot\nGrowth 1\d%  ·  about \d\d min left\nGrowing well\n", looks[1]);
        Assert.StartsWith("Carrot\nGrowth 0%\n<color=#FF7A6A>The ground isn't cultivated</color>\nIt will wither away if this isn't fixed in time\n", looks[2]);
        Assert.Contains("Farm mode: picks every ripe crop within 6 m", looks[3]);
    }

    [Fact]
    public void CropInfoFollowsItsSetting()
    {
        // With FarmModeOnly the first look shows only the name, while the fourth look, taken after
        // F6, still shows growth.
        string[] looks = Host.Run(Crops, "[General]\nCropInfo = FarmModeOnly\n").Split("> look\n");
        Assert.StartsWith("Carrot\n> aim", looks[1]);
        Assert.Contains("Growth", looks[4]);
        string off = Host.Run(Crops, "[General]\nCropInfo = Off\n");
        Assert.DoesNotContain("Growth", off);
        Assert.DoesNotContain("Farm mode: picks", off);
    }

    [Fact]
    public void OutsideItsBiomeACropSaysWhereItGrows()
    {
        Assert.Contains("Can't grow in this biome (grows in: Meadows, BlackForest, Plains)",
            Host.Run("cultivate 0 0 3\nbiome Mountain 0 0 2\nspawn sapling_carrot 0 0\nwait 12\naim 0 0\nlook\n"));
    }
}
