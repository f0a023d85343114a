/*
 * Drives the game through text scripts passed to Host.Run and checks the printed output around the
 * farm-mode toggle. Entering farm mode puts the cultivator in the right hand, and leaving it puts
 * the weapon back. Esc, logout, the settings switch and open chat each affect the toggle in their
 * own way. Output is split on echoed commands so that each slice holds only what followed one
 * command.
 */
using Xunit;

namespace FarmHand.Tests;

public class FarmModeTests
{
    [Fact]
    public void F6TakesOutTheCultivatorAndPutsTheWeaponsBack()
    {
        string output = Host.Run("""
            give Cultivator
            give AxeStone
            give ShieldWood
            equip AxeStone
            equip ShieldWood
            press F6
            inv
            press F6
            inv
            """);
        Host.InOrder(output, "FarmHand 1.0.0 loaded", "[Center] Farm mode ON", "hands: right Cultivator, left ShieldWood",
            "[Center] Farm mode OFF", "hands: right AxeStone, left ShieldWood");
        // A fresh run that gives no cultivator must still let F6 work, showing only a top-left
        // warning.
        Assert.Contains("[TopLeft] No cultivator in your inventory - harvesting and crop info still work", Host.Run("press F6"));
    }

    [Fact]
    public void EscLeavesFarmModeAndOnlyTheNextOneOpensTheMenu()
    {
        // Splitting on the echoed screen command gives three slices: [0] runs up to the first
        // screen, [1] is the screen after the first Esc, and [2] is the screen after the second
        // Esc.
        string[] screens = Host.Run("give Cultivator\npress F6\npress Escape\nscreen\npress Escape\nscreen\n").Split("> screen\n");
        Assert.Contains("[Center] Farm mode OFF", screens[0]);
        Assert.DoesNotContain("Continue", screens[1]);
        Assert.Contains("Continue", screens[2]);
    }

    [Fact]
    public void FarmModeEndsQuietlyOnLogoutAndWhenFarmHandIsTurnedOff()
    {
        // With the inventory open, Esc is the game's: the menu opens over farm mode.
        const string menu = "give Cultivator\ngive AxeStone\nequip AxeStone\npress F6\npress Tab\npress Escape\n";
        string logout = Host.Run(menu + "click Logout\nwait 0.2\nscreen\n");
        string off = Host.Run(menu + "click Farm Settings\nclick General\nclick FarmHand on\npress Escape\npress Tab\ninv\nscreen\n");
        foreach (string output in new[] { logout, off })
        {
            Assert.Contains("Farm mode ON", output);
            Assert.DoesNotContain("Farm mode OFF", output);
            // Slice [1] holds the screen after logout or after switching FarmHand off, and neither
            // the bar heading nor an OFF message may appear there.
            Assert.DoesNotContain("Farm mode\n", output.Split("> screen\n")[1]);
        }
        Assert.Contains("hands: right AxeStone", off);
    }

    [Fact]
    public void KeysDoNothingWhileChatTakesInput()
    {
        // Return opens chat, so slice [1] after the first F6 must show nothing. The second Return
        // closes chat, so the F6 in slice [2] turns farm mode on.
        string[] presses = Host.Run("give Cultivator\npress Return\npress F6\npress Return\npress F6\n").Split("> press F6\n");
        Assert.DoesNotContain("Farm mode", presses[1]);
        Assert.Contains("[Center] Farm mode ON", presses[2]);
    }
}
