using Galtarex.Contracts;
using GolgedarEngine;
using SFML.System;
using SFML.Window;

namespace Galtarex.Game.Tests;

public class MasterInputTests
{
    [Fact]
    public void KeyOneFiresTheFirstCreatorSlotAtTheCursor()
    {
        var rooms = new MatchRooms(ScenarioLoader.LoadNamed("tutorial"), seedOverride: 7);
        var engine = new Engine(new EngineSettings { RealTime = false });
        var budgetBefore = -1;

        engine.Run(rooms, MatchRooms.Match, until: () =>
        {
            if (engine.Frame == 3)
            {
                // The tutorial's slot 1 sends a recruit (cost 2 of 4 live points) to the cursor,
                // held over the middle of the window, where the camera shows the arena's centre.
                budgetBefore = rooms.Director!.LiveBudget;
                engine.MousePosition = new Vector2f(engine.Settings.Width / 2f, engine.Settings.Height / 2f);
                engine.SetKey(Keyboard.Key.Num1, true);
            }

            return engine.Frame == 4;
        });
        var (budgetAfter, rejection) = (rooms.Director!.LiveBudget, rooms.Director.LastRejection);
        rooms.Director.Shutdown();

        Assert.Equal(4, budgetBefore);
        Assert.Equal(2, budgetAfter);
        Assert.Null(rejection);
    }
}
