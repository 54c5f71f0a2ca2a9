/*
 * Checks the rules engine on small hand-built boards. SetRoll puts dice on a board, Legal lists
 * the allowed moves, Commit plays one and uses up its die, and EndTurn passes the turn. The tests
 * cover entering from the bar, bearing off, playing most dice and the higher die, doubles, and the
 * errors raised for illegal play.
 */
using System.Linq;
using SimpleBackgammon.Core;
using Xunit;

namespace SimpleBackgammon.Tests.Core;

public class RulesTests
{
    // Builds a board from (point index, count) pairs; white counts positive, black negative.
    internal static Board Position(int turn, params (int Point, int Count)[] checkers)
    {
        var b = new Board { Turn = turn };
        foreach (var (p, n) in checkers) b.Points[p] += n;
        // Checkers not placed on the board count as borne off. For example, 13 white checkers on
        // point 10 leave WhiteOff at 2.
        b.WhiteOff = 15 - b.Points.Where(n => n > 0).Sum();
        // Black counts are negative, so adding them subtracts: (23, -15) gives BlackOff 0.
        b.BlackOff = 15 + b.Points.Where(n => n < 0).Sum();
        return b;
    }

    [Fact]
    public void CheckerOnTheBarMustEnterFirstAndMayHitABlot()
    {
        var b = Position(1, (10, 13), (20, -1), (0, -14));
        // Position counted the two missing white checkers as off; putting them on the bar forces
        // every legal move to enter first.
        b.WhiteOff = 0; b.WhiteBar = 2;
        b = Rules.SetRoll(b, 4, 6);
        var legal = Rules.Legal(b);
        Assert.All(legal, m => Assert.Equal(Move.Bar, m.From));
        // White enters at 24 minus the die, so the 4 lands on 20, where a single black checker
        // stands.
        Assert.Contains(new Move(Move.Bar, 20, 4), legal);
        var after = Rules.Commit(b, new Move(Move.Bar, 20, 4));
        // The hit sends that black checker to the bar, and only the 6 is left to play.
        Assert.Equal(1, after.Points[20]);
        Assert.Equal(1, after.BlackBar);
        Assert.Equal(new[] { 6 }, after.Dice);
        // A point held by two opposing checkers blocks the entry.
        b.Points[18] = -2; b.Points[0] = -13;
        Assert.DoesNotContain(Rules.Legal(b), m => m.Die == 6);
    }

    [Fact]
    public void BearingOffWithALargerDieNeedsNoCheckerFartherBack()
    {
        // White's last two checkers stand on points 2 and 4, and both dice are 6.
        var b = Rules.SetRoll(Position(1, (2, 1), (4, 1), (23, -15)), 6, 6);
        var legal = Rules.Legal(b);
        // The 6 may bear off from 4 because no white checker stands farther back, but not from 2
        // while 4 is occupied.
        Assert.Contains(new Move(4, Move.Off, 6), legal);
        Assert.DoesNotContain(new Move(2, Move.Off, 6), legal);
        // Bearing off both checkers gives white all 15 off, and Winner becomes 1.
        var end = Rules.Commit(Rules.Commit(b, new Move(4, Move.Off, 6)), new Move(2, Move.Off, 6));
        Assert.Equal(1, end.Winner);
        // A loser with 14 checkers off scores 1.
        Assert.Equal(1, Rules.RoundValue(Position(1, (23, -1)), 1));
        // A loser with none off scores 2.
        Assert.Equal(2, Rules.RoundValue(Position(1, (10, -15)), 1));
        // A loser with none off and checkers still on point 3, inside white's home, scores 3.
        Assert.Equal(3, Rules.RoundValue(Position(1, (3, -15)), 1));
    }

    [Fact]
    public void MostDiceAndThenTheHigherDieMustBePlayed()
    {
        // 6-1: moving 14 to 8 with the 6 leaves the 1 blocked, so that move is not legal.
        var both = Rules.Legal(Rules.SetRoll(Position(1, (13, 1), (7, 1), (1, 13), (6, -2), (0, -2), (23, -11)), 6, 1));
        Assert.Contains(new Move(7, 1, 6), both);
        Assert.Contains(new Move(13, 12, 1), both);
        Assert.DoesNotContain(new Move(13, 7, 6), both);
        // Only one die can be used: the higher one wins.
        var one = Rules.SetRoll(Position(1, (10, 1), (0, 14), (2, -2), (23, -13)), 3, 5);
        // Either order runs the second die onto black's point 2 (10−5−3 or 10−3−5). The 14
        // checkers on point 0 cannot bear off while one stands on 10, so Legal offers the 5 alone.
        Assert.Equal(new[] { new Move(10, 5, 5) }, Rules.Legal(one));
    }

    [Fact]
    public void DoublesGiveFourDiceAndIllegalPlayIsRefused()
    {
        // A double is expanded into four dice.
        var b = Rules.SetRoll(Board.Initial(), 3, 3);
        Assert.Equal(new[] { 3, 3, 3, 3 }, b.Dice);
        // Each Commit uses one die, so four moves empty the dice.
        for (int i = 0; i < 4; i++) b = Rules.Commit(b, Rules.Legal(b)[0]);
        Assert.Empty(b.Dice);
        // EndTurn passes the turn from white (1) to black (-1).
        Assert.Equal(-1, Rules.EndTurn(b).Turn);
        // 23 to 20 needs a 3, which was not rolled.
        Assert.Throws<System.InvalidOperationException>(() => Rules.Commit(Rules.SetRoll(Board.Initial(), 6, 5), new Move(23, 20, 3)));
        Assert.Throws<System.InvalidOperationException>(() => Rules.EndTurn(Rules.SetRoll(Board.Initial(), 6, 5)));
        // SetRoll refuses a roll that has a die of 0.
        Assert.Throws<System.InvalidOperationException>(() => Rules.SetRoll(b, 0, 3));
    }
}
