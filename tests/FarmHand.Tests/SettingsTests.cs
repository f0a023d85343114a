/*
 * Drives the settings window opened from the game menu through tabs, toggles, a slider, a stepper,
 * the language choice and dragging. Changes stay in memory while the window is open and are saved
 * to the config in one go when it closes. Reset puts back only what it lists, and while the window
 * is open keys do not reach farm mode.
 */
using Xunit;

namespace FarmHand.Tests;

public class SettingsTests
{
    /// <summary>
    /// Changes ends with the window still open, so the file keeps old values until a later Escape
    /// closes it.
    /// </summary>
    private const string Changes = """
        press Escape
        screen
        click Farm Settings
        screen
        click Harvest
        click Harvest everything around at once
        slide 1 10
        click New crops
        click + 1
        click General
        click 한국어
        wait 1.5
        screen
        drag 40 20

        """;

    [Fact]
    public void TheMenusButtonOpensTheWindowWhoseChangesAreSavedOnceOnClose()
    {
        string output = Host.Run(Changes, out string root);
        string[] screens = output.Split("> screen\n");
        Host.InOrder(screens[1], "Continue", "Farm Settings");
        // Slice [2] is the freshly opened window on its first tab, Planting, showing the 3 × 3
        // defaults.
        Host.InOrder(screens[2], "FarmHand Settings\nPlanting\nHarvest\nNew crops\nGeneral\nGrid planting (farm mode)\nSeeds per row\n3\nRows\n3");
        Host.InOrder(screens[3], "FarmHand <b>설정</b>", "<b>기본값으로</b> <b>되돌리기</b>");
        Assert.Contains("window at (40.0, 20.0)", output);
        // While the window is open the changes stay in memory.
        Assert.Contains("MassHarvest = true\n", Host.Cfg(root));

        Host.Run(Changes + "press Escape\n", out root);
        string cfg = Host.Cfg(root);
        // The slider set HarvestRadius to 10, and + 1 took RaspberryCost from 10 to 11.
        foreach (string line in new[] { "MassHarvest = false", "HarvestRadius = 10", "RaspberryCost = 11", "Language = Korean" })
            Assert.Contains(line + "\n", cfg);
    }

    [Fact]
    public void StepperStopsAtItsBoundAndResetPutsBackOnlyWhatItLists()
    {
        // RaspberryCost 50 stays 50 after + 1 because that is the stepper's bound, and the button
        // is still found. Reset puts Columns 7 back to 3 but leaves Language and RaspberryCost as
        // they were.
        string output = Host.Run("press Escape\nclick Farm Settings\nclick New crops\nclick + 1\nclick General\nclick Reset to defaults\nclick Close\n",
            out string root, "[Planting]\nColumns = 7\n[UI]\nLanguage = English\n[NewCrops]\nRaspberryCost = 50\n");
        Assert.DoesNotContain("no button", output);
        string cfg = Host.Cfg(root);
        foreach (string line in new[] { "Columns = 3", "Language = English", "RaspberryCost = 50" })
            Assert.Contains(line + "\n", cfg);
    }

    [Fact]
    public void KeysAndEscDontReachFarmModeWhileTheWindowIsOpen()
    {
        // The inventory lets Esc open the menu in farm mode; with it closed, the window stands alone.
        string output = Host.Run("give Cultivator\npress F6\npress Tab\npress Escape\nclick Farm Settings\npress Tab\npress F6\npress Escape\nscreen\n");
        Assert.DoesNotContain("[Center] Farm mode OFF", output);
        Assert.Contains("[F6] Farm mode OFF", output.Split("> screen\n")[1]);
    }
}
