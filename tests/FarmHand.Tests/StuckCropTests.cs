/*
 * Checks that a seedling the game's periodic check skips still grows. It ripens into a pickable
 * through the game's own grow method once its time passes, and for a minute after its time is up
 * its hover text says it is ready any moment. StuckSeedling spawns such a seedling and returns its
 * Plant.
 */
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace FarmHand.Tests;

// In the stand-in a seedling that the game's periodic check passes over is one whose Plant is disabled.
[Collection("in process")]
public class StuckCropTests
{
    private static Plant StuckSeedling(float x)
    {
        InProcess.Language(UiLanguage.English);
        InProcess.Game.Run($"spawn sapling_carrot {x} 0");
        // Single expects exactly one plant at x, so each test spawns at its own x (30, 40) in the
        // shared game.
        Plant plant = Object.FindObjectsOfType<Plant>().Single(p => p.transform.position.x == x);
        plant.enabled = false;
        return plant;
    }

    [Fact]
    public void AStuckSeedlingIsGrownThroughTheGamesOwnMethod()
    {
        Plant plant = StuckSeedling(30f);
        InProcess.Game.Run("wait 3700");
        // Unity's == treats a destroyed object as null, which shows the seedling was replaced by
        // the pickable checked next.
        Assert.True(plant == null);
        Assert.Contains(Object.FindObjectsOfType<Pickable>(), p => p.transform.position.x == 30f);
    }

    [Fact]
    public void ASeedlingWhoseTimeIsUpIsReadyAnyMomentForAMinute()
    {
        Plant plant = StuckSeedling(40f);
        // Waiting 20 s past the grow time stays within that minute, so the seedling still exists.
        InProcess.Game.Run($"wait {(int)plant.GetGrowTime() + 20}");
        Assert.Contains("ready any moment", plant.GetHoverText());
        Assert.True(plant != null);
    }
}
