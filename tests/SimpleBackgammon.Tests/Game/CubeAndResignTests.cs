/*
 * Drives the doubling cube and resignations in two-player offline matches. NewMatch opens the new
 * game dialog, sets the target, ticks rules by their unticked-box labels and starts the match.
 * Resign picks a resignation level with X and answers it, and NextRound waits out the pause after
 * a round. Scores are read from the "points|target" text on screen.
 */
using SimpleBackgammon.Core;
using Xunit;

namespace SimpleBackgammon.Tests.Game;

public class CubeAndResignTests
{
    /// <summary>
    /// The rule labels are clicked with the "[ ] " prefix, so each rule must still be unticked when
    /// it is clicked.
    /// </summary>
    static GameSession NewMatch(int target, params string[] rules)
    {
        var game = new GameSession().Offline();
        game.Click("Neues Spiel");
        game.Set("Bis wieviel?", target.ToString());
        foreach (var rule in rules) game.Click("[ ] " + rule);
        game.Click("Spiel starten");
        return game;
    }

    static void Resign(GameSession game, string level, bool accept)
    {
        game.Click("X");
        game.Click(level);
        game.Click(accept ? "Annehmen" : "Ablehnen");
    }

    /// <summary>
    /// Moving the clock half a second per frame gets through the pause between rounds quickly.
    /// </summary>
    static void NextRound(GameSession game) => game.WaitUntil(() => !game.Match.RoundEnded, "the next round", step: .5);

    [Fact]
    public void DoubleAcceptedDeclinedAndTheBeaverChain()
    {
        using var plain = NewMatch(5);
        plain.Click("× 1");
        plain.Click("Doppel anbieten");
        // Without the Beaver / Raccoon rule, no Beaver answer is offered.
        Assert.DoesNotContain("Beaver", plain.Screen);
        plain.Click("Ablehnen");
        // A declined double gives the doubler the cube's current value, 1 point.
        Assert.Contains("1|5", plain.Screen);

        using var beavers = NewMatch(9, "Beaver / Raccoon");
        beavers.Click("× 1");
        beavers.Click("Doppel anbieten");
        beavers.Click("Beaver");
        // The beaver doubles to 2 at once and leaves black (-1) holding the cube.
        Assert.Equal((2, -1), (beavers.Match.Cube, beavers.Match.CubeOwner));
        beavers.Click("Raccoon");
        // The raccoon doubles again to 4 and gives the cube to white (1).
        Assert.Equal((4, 1), (beavers.Match.Cube, beavers.Match.CubeOwner));
        Assert.DoesNotContain("Beaver", beavers.Screen);
        beavers.Click("Annehmen");
        // Accepting after the raccoon shows a cube of 8.
        Assert.Contains("× 8", beavers.Screen);
    }

    [Fact]
    public void CrawfordRoundAllowsNoDoubleAndHollandWaitsForTwoRollsEach()
    {
        // With a target of 3, the gammon resignation puts one side at 2 and makes the next round
        // the Crawford round.
        using var game = NewMatch(3, "Holland-Regel");
        Resign(game, "Gammon · 2", true);
        NextRound(game);
        // In the Crawford round the cube cannot be used.
        Assert.Contains("× 1 (disabled)", game.Screen);
        game.Tap(500, 500);
        while (game.Match.Board.Turn == 1) game.QuickMove(Rules.Legal(game.Match.Board)[0].From);
        // White plays its turn, then a normal resignation ends the Crawford round.
        Resign(game, "Normal · 1", true);
        NextRound(game);
        // The round after Crawford is not Crawford, but the Holland rule still keeps the cube
        // disabled.
        Assert.False(game.Match.Crawford);
        Assert.Contains("× 1 (disabled)", game.Screen);
        // Four turns give each side two rolls, after which the cube becomes usable.
        for (int turn = 0; turn < 4; turn++)
        {
            game.Tap(500, 500);
            while (game.Match.Board.Rolled && Rules.Legal(game.Match.Board).Count > 0) game.QuickMove(Rules.Legal(game.Match.Board)[0].From);
            // Waits for the dice of the finished turn to be cleared before rolling again.
            game.WaitUntil(() => !game.Match.Board.Rolled);
        }
        Assert.DoesNotContain("× 1 (disabled)", game.Screen);
    }

    [Fact]
    public void JacobyCountsAGammonAsSingleWhileTheCubeIsCentred()
    {
        // Under the Jacoby rule, a backgammon resignation with the cube centred is worth only 1
        // point.
        using var game = NewMatch(5, "Jacoby-Regel");
        game.Click("X");
        game.Click("Backgammon · 1 Punkte");
        // The answer button states the points the resignation will actually give.
        Assert.Contains("Annehmen: 1 Punkte", game.Screen);
        game.Click("Annehmen");
        Assert.Contains("1|5", game.Screen);
    }

    [Fact]
    public void ResignationAtEachLevelAcceptedOrDeclined()
    {
        using var game = NewMatch(9);
        // A declined resignation leaves the round running.
        Resign(game, "Normal · 1 Punkte", false);
        Assert.False(game.Match.RoundEnded);
        Resign(game, "Normal · 1 Punkte", true);
        // Accepted resignations add 1, 2 and 3, giving the totals 1, 3 and 6.
        Assert.Contains("1|9", game.Screen);
        NextRound(game);
        Resign(game, "Gammon · 2 Punkte", true);
        Assert.Contains("3|9", game.Screen);
        NextRound(game);
        Resign(game, "Backgammon · 3 Punkte", true);
        Assert.Contains("6|9", game.Screen);
    }
}
