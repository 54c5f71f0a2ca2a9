/*
 * Plays two local players through taps on the board: roll, move, undo, a quick move with a chosen
 * die, the turn passing, and resigned rounds scoring up to the match target. Pips reads the pip
 * counts, white's then black's, from the line after each "PIP" label, and the other test classes
 * use it too.
 */
using System.Linq;
using SimpleBackgammon.Core;
using Xunit;

namespace SimpleBackgammon.Tests.Game;

public class TwoPlayerTests
{
    internal static string Pips(GameSession game)
    {
        var lines = game.Screen.Split('\n').Select(l => l.Trim()).ToList();
        // Each line equal to "PIP" contributes the line after it, so the start gives "167 167".
        return string.Join(" ", lines.Select((l, i) => (l, i)).Where(x => x.l == "PIP").Select(x => lines[x.i + 1]));
    }

    [Fact]
    public void RollMoveUndoQuickMoveAndChosenDieThenTheTurnPasses()
    {
        using var game = new GameSession().Offline();
        Assert.Contains("Würfeln", game.Screen);
        game.Tap(500, 500);
        var board = game.Match.Board;
        Assert.True(board.Rolled);
        // Takes the first legal move whose start and end points differ.
        var move = Rules.Legal(board).First(m => m.From != m.To);
        game.TapChecker(move.From);
        game.TapPoint(move.To);
        // White's count drops by the die; for example, a 4 gives "163 167".
        Assert.Equal($"{167 - move.Die} 167", Pips(game));
        game.Click("↩");
        Assert.Equal("167 167", Pips(game));
        // A chosen die makes the quick move use it rather than the larger one.
        int small = board.Dice.Min();
        // Selects the slot in Roll that holds the smaller die.
        game.TapDie(board.Roll[0] == small ? 0 : 1);
        var quick = Rules.Legal(game.Match.Board).First(m => m.Die == small);
        game.QuickMove(quick.From);
        Assert.Equal($"{167 - small} 167", Pips(game));
        while (Rules.Legal(game.Match.Board).Count > 0) game.QuickMove(Rules.Legal(game.Match.Board)[0].From);
        Assert.Equal(-1, game.Match.Board.Turn);
        Assert.Contains("Würfeln", game.Screen);
        Assert.Empty(UnityEngine.Player.Errors);
    }

    [Fact]
    public void AResignedRoundEndsTheNextStartsAfterItsPauseAndTheMatchEndsAtItsTarget()
    {
        using var game = new GameSession().Offline();
        game.Click("X");
        game.Click("Backgammon · 3 Punkte");
        game.Click("Annehmen");
        Assert.Contains("3|5", game.Screen);
        Assert.True(game.Match.RoundEnded);
        // The half-second steps pass the pause, and round 2 begins.
        game.WaitFor("Würfeln", step: .5);
        Assert.Equal(2, game.Match.Round);
        game.Click("X");
        game.Click("Gammon · 2 Punkte");
        game.Click("Annehmen");
        // The 3 and 2 points reach the target of 5, and black (-1) wins the match.
        Assert.Contains("5|5", game.Screen);
        Assert.Equal(-1, game.Match.Winner);
        // Thirty more seconds start no further round, because the match has ended.
        UnityEngine.Player.Advance(30); UnityEngine.Player.Step(3);
        Assert.Equal(2, game.Match.Round);
    }
}
