/*
 * Covers the added bush crops and the config that controls them, coexistence with PlantEasily, and
 * Korean texts. A raspberry seedling placed with the cultivator ripens within 3700 s, is picked,
 * and ripens again within 3610 s without being replanted. The config read at load decides which
 * new crops exist and what they cost. With PlantEasily installed only crop info and the field
 * panel remain, and texts turn Korean by following the game or by setting.
 */
using Xunit;

namespace FarmHand.Tests;

public class NewCropsTests
{
    [Fact]
    public void TheCultivatorPlantsABushThatGrowsIsPickedAndRegrows()
    {
        string output = Host.Run("""
            give Cultivator
            give Raspberry 10
            cultivate 0 0 3
            equip Cultivator
            build FH_sapling_Raspberry
            aim 0 0
            place
            wait 0.1
            look
            wait 3700
            objects
            pick
            inv
            objects
            wait 3610
            objects
            """);
        // Placing costs one durability, giving 199/200. It also costs the default RaspberryCost of
        // 10, which the settings test saves as 11 after + 1, so 10 - 10 + 3 picked = 3.
        Host.InOrder(output, "> look\nRaspberries bush seedling\nGrowth 0%", "FH_RaspberryBush(Clone) (0.0, 0.0) ripe",
            "items: Cultivator (199/200), Raspberry x3\n", "FH_RaspberryBush(Clone) (0.0, 0.0) picked", "> wait 3610",
            "FH_RaspberryBush(Clone) (0.0, 0.0) ripe");
        // Nothing after the pick may be a raspberry sapling, since the bush regrows by itself.
        Assert.DoesNotContain("sapling_Raspberry(Clone)", output.Split("> pick\n")[1]);
    }

    [Fact]
    public void NewCropsFollowTheConfigAtLoad()
    {
        // Raspberry = false removes only that piece from the cultivator, while BlueberryCost = 7
        // leaves the blueberry piece available.
        string one = Host.Run("give Cultivator\nequip Cultivator\nbuild FH_sapling_Raspberry\nbuild FH_sapling_Blueberry\n",
            "[NewCrops]\nRaspberry = false\nBlueberryCost = 7\n");
        Assert.Contains("New crops: 9 plantable", one);
        Assert.Contains("build: no piece FH_sapling_Raspberry on Cultivator", one);
        Assert.DoesNotContain("build: no piece FH_sapling_Blueberry", one);
        // NewCrops Enabled = false registers no new crops at all and logs no count.
        string none = Host.Run("give Cultivator\nequip Cultivator\nbuild FH_sapling_Blueberry\n", "[NewCrops]\nEnabled = false\n");
        Assert.DoesNotContain("New crops:", none);
        Assert.Contains("build: no piece FH_sapling_Blueberry", none);
        // Blueberries grow in the Black Forest only.
        Assert.Contains("Can't grow in this biome (grows in: BlackForest)",
            Host.Run("give Cultivator\ngive Blueberries 10\ncultivate 0 0 3\nequip Cultivator\nbuild FH_sapling_Blueberry\naim 0 0\nplace\nwait 12\nlook\n"));
    }

    [Fact]
    public void WithPlantEasilyOnlyCropInfoAndTheFieldPanelWork()
    {
        string output = Host.Run("""
            give Cultivator
            give CarrotSeeds 20
            cultivate 0 0 12
            spawn Pickable_Carrot 3 0
            spawn Pickable_Carrot 4 0
            spawn sapling_carrot 6 0
            press F6
            build sapling_carrot
            aim 0 0
            wait 1.5
            objects
            screen
            aim 3 0
            look
            pick
            wait 2
            aim 6 0
            look
            """, plantEasily: true);
        // With PlantEasily present there are no ghosts, no grid, no mass harvest and no replant.
        // The field panel and hover text still work, showing "Growing well" at the sapling at (6,
        // 0).
        Host.InOrder(output, "[Warning:  FarmHand] PlantEasily found", "[Center] Farm mode ON\nPlantEasily is installed - FarmHand shows crop info only",
            "Fields nearby (20 m)\nReady 2", "> look", "> pick", "Growing well");
        Assert.DoesNotContain("_FarmHandGhost", output);
        Assert.DoesNotContain("Farm mode: picks", output);
        Assert.DoesNotContain("Harvested", output);
        Assert.DoesNotContain("Replanted", output);
    }

    [Fact]
    public void TextsTurnKoreanWithTheGameOrTheSetting()
    {
        const string script = "give Cultivator\npress F6\nwait 1\nscreen\n";
        // "language Korean" switches the game language, and the 1.1 s wait comes before the script
        // so that Auto takes the change.
        string followsGame = Host.Run("language Korean\nwait 1.1\n" + script);
        string setting = Host.Run(script, "[UI]\nLanguage = Korean\n");
        foreach (string output in new[] { followsGame, setting })
            Host.InOrder(output, "[Center] 농사 모드 켜짐", "> screen\n<b>농사</b> <b>모드</b>\n", "<b>근처</b> <b>밭</b> <b>현황</b> (20m)\n<b>근처에</b> <b>작물이</b> <b>없어요</b>");
    }
}
