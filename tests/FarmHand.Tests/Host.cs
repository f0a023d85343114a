using System.Diagnostics;
using BepInEx;
using Xunit;

namespace FarmHand.Tests;

// Runs the start (stubs/GameHost) as its own process on a new game folder, as a player would: the
// commands typed into it, and everything it printed.
internal static class Host
{
    public static string Run(string commands, string cfg = null, bool plantEasily = false) => Run(commands, out _, cfg, plantEasily);

    /// cfg, when given, is typed into the .cfg file before the game starts.
    public static string Run(string commands, out string root, string cfg = null, bool plantEasily = false)
    {
        root = Directory.CreateTempSubdirectory("farmhand").FullName;
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Cfg(root, false)));
            File.WriteAllText(Cfg(root, false), cfg);
        }
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "GameHost.dll"), "--root", root })
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        if (plantEasily) start.ArgumentList.Add("--planteasily");
        using Process game = Process.Start(start);
        game.StandardInput.Write(commands.Replace("\r", ""));
        game.StandardInput.Close();
        string output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        return output;
    }

    public static string Cfg(string root, bool read = true)
    {
        string path = Path.Combine(root, "BepInEx", "config", "brileza.valheim.farmhand.cfg");
        return read ? File.ReadAllText(path) : path;
    }

    /// Each part is printed, after the one before it.
    public static void InOrder(string output, params string[] parts)
    {
        int at = 0;
        foreach (string part in parts)
        {
            int found = output.IndexOf(part, at, StringComparison.Ordinal);
            Assert.True(found >= 0, $"\"{part}\" not printed after position {at} in:\n{output}");
            at = found + part.Length;
        }
    }

    public static int Count(string output, string part) => output.Split(part).Length - 1;
}

// The start's own loading code run in the test process, once, for what typed commands can't reach.
[CollectionDefinition("in process")]
public class InProcess
{
    private static readonly Lazy<GameHost.Game> Loaded =
        new(() => new GameHost.Game(Directory.CreateTempSubdirectory("farmhand").FullName, false));

    public static GameHost.Game Game => Loaded.Value;

    internal static void Language(UiLanguage language)
    {
        _ = Game;
        Plugin.Language.Value = language;
        // Lang reads the setting again after a second.
        Game.Run("wait 1.1");
    }
}
