/*
 * Tests Match as an immutable value. Each action returns a new Match, and an action made by the
 * wrong player or at the wrong time throws InvalidOperationException. The tests cover rolling,
 * moving, undo, doubling, beavers, resignation, the Crawford and Holland rules, the match target,
 * and restoring from an export, including refusing a forged one.
 */
using System;
using System.IO;
using System.Linq;
using SimpleBackgammon.Core;
using Xunit;

namespace SimpleBackgammon.Tests.Core;

public class MatchTests
{
    /// <summary>
    /// Rolls for the player on turn, plays the first legal move until none remains, then ends that
    /// player's turn.
    /// </summary>
    static Match PlayWholeTurn(Match m, int first = 6, int second = 5)
    {
        int p = m.Board.Turn;
        m = m.RollDice(p, first, second);
        while (Rules.Legal(m.Board).Count > 0) m = m.Play(p, Rules.Legal(m.Board)[0]);
        return m.EndTurn(p);
    }

    [Fact]
    public void RollPlayUndoAndEndTurn()
    {
        var m = Match.Start(5).RollDice(1, 6, 5);
        // Player -1 cannot roll while it is player 1's turn.
        Assert.Throws<InvalidOperationException>(() => m.RollDice(-1, 1, 2));
        Assert.False(m.CanUndo);
        var moved = m.Play(1, Rules.Legal(m.Board)[0]);
        Assert.True(moved.CanUndo);
        Assert.Equal(m.Board.Points, moved.Undo(1).Board.Points);
        // Rolling moves no checkers, so the board still matches the initial position.
        Assert.Equal(Board.Initial().Points, m.Board.Points);
        // A turn cannot end while legal moves remain.
        Assert.Throws<InvalidOperationException>(() => moved.EndTurn(1));
        Assert.Equal(-1, PlayWholeTurn(Match.Start(5)).Board.Turn);
    }

    [Fact]
    public void DoubleAcceptedMovesTheCubeAndDeclinedEndsTheRound()
    {
        var offered = Match.Start(5).OfferDouble(1);
        Assert.Throws<InvalidOperationException>(() => offered.RollDice(1, 1, 2));
        var taken = offered.Answer(-1, true);
        // The player who takes the double owns the cube, now at 2, and so the offerer can no
        // longer double.
        Assert.Equal((2, -1), (taken.Cube, taken.CubeOwner));
        Assert.False(taken.CanDouble(1));
        var dropped = offered.Answer(-1, false);
        Assert.True(dropped.RoundEnded);
        // A dropped double scores the cube value of 1 for the offerer, player 1, as White.
        Assert.Equal(1, dropped.WhiteScore);
        Assert.True(dropped.Results.Single().DoubleDeclined);
        // Beavers are off unless the match is started with beavers: true.
        Assert.False(Match.Start(5).CanBeaver(-1));
    }

    [Fact]
    public void BeaverAndRaccoonChainEndsAfterTwo()
    {
        var m = Match.Start(9, beavers: true).OfferDouble(1);
        Assert.True(m.CanBeaver(-1));
        m = m.Beaver(-1);
        // The beaver doubles the cube to 2 and keeps it with the beaverer. The raccoon doubles
        // again to 4 for player 1, and after these two steps no further beaver is allowed.
        Assert.Equal((2, -1, 1), (m.Cube, m.CubeOwner, m.Pending.Chain));
        m = m.Beaver(1);
        Assert.Equal((4, 1, 2), (m.Cube, m.CubeOwner, m.Pending.Chain));
        Assert.False(m.CanBeaver(-1));
        // The one who made the accepted beaver or raccoon keeps the cube.
        Assert.Equal(-1, Match.Start(9, beavers: true).OfferDouble(1).Beaver(-1).Answer(1, true).CubeOwner);
        var restored = Match.Restore(m.Export());
        Assert.Equal(2, restored.Pending.Chain);
        m = restored.Answer(-1, true);
        // Accepting doubles the cube again, from 4 to 8, and player 1, who made the raccoon, keeps
        // it.
        Assert.Equal((8, 1), (m.Cube, m.CubeOwner));
        // A restored beaver offer keeps the rule and the chain, so the raccoon stays open.
        Assert.True(Match.Restore(Match.Start(9, beavers: true).OfferDouble(1).Beaver(-1).Export()).CanBeaver(1));
        // A chain of 0 contradicts a pending beaver, so Restore refuses it.
        var forged = Match.Start(9, beavers: true).OfferDouble(1).Beaver(-1).Export(); forged.Pending.Chain = 0;
        Assert.Throws<InvalidDataException>(() => Match.Restore(forged));
    }

    [Fact]
    public void ResignationScoresItsLevelTimesTheCubeUnlessJacobyApplies()
    {
        // Resigning at level 2 with the cube at 1 gives Black 2 points.
        Assert.Equal(2, Match.Start(5).OfferResignation(1, 2).Answer(-1, true).BlackScore);
        var declined = Match.Start(5).OfferResignation(1, 3).Answer(-1, false);
        Assert.False(declined.RoundEnded);
        Assert.Null(declined.Pending);
        Assert.Throws<InvalidOperationException>(() => Match.Start(5).OfferResignation(1, 4));
        // Under Jacoby, with the cube never turned, a level-3 resignation scores only 1.
        Assert.Equal(1, Match.Start(5, jacoby: true).OfferResignation(1, 3).Answer(-1, true).BlackScore);
        var owned = Match.Start(9, jacoby: true).OfferDouble(1).Answer(-1, true);
        owned = PlayWholeTurn(owned);
        // Once the cube has been turned to 2, Jacoby no longer applies: level 2 times cube 2 gives
        // White 4.
        Assert.Equal(4, owned.OfferResignation(-1, 2).Answer(1, true).WhiteScore);
    }

    [Fact]
    public void CrawfordRoundComesOnceAndHollandHoldsTheCubeAfterIt()
    {
        // Black reaches 2 of 3, one point from the target, so the next round is the Crawford
        // round, where no one may double.
        var m = Match.Start(3, holland: true).OfferResignation(1, 2).Answer(-1, true).NextRound();
        Assert.True(m.Crawford);
        Assert.False(m.CanDouble(1));
        // White's point makes the score 1 to 2. Under Holland the cube stays held after the
        // Crawford round.
        m = PlayWholeTurn(m).OfferResignation(-1, 1).Answer(1, true).NextRound();
        Assert.False(m.Crawford);
        Assert.True(m.HollandActive);
        Assert.False(m.CanDouble(1));
        // Four whole turns, two for each side, are enough for the Holland hold to lift.
        for (int i = 0; i < 4; i++) m = PlayWholeTurn(m, 2, 1);
        Assert.True(m.CanDouble(1));
        var plain = Match.Start(3).OfferResignation(1, 2).Answer(-1, true).NextRound();
        plain = PlayWholeTurn(plain).OfferResignation(-1, 1).Answer(1, true).NextRound();
        Assert.True(plain.CanDouble(1));
    }

    [Fact]
    public void MatchEndsAtTheTarget()
    {
        // A level-3 resignation gives Black 3 of a 2-point match, so Black wins and no further
        // round may start.
        var m = Match.Start(2).OfferResignation(1, 3).Answer(-1, true);
        Assert.Equal(-1, m.Winner);
        Assert.Throws<InvalidOperationException>(() => m.NextRound());
        // A target of 100 is refused.
        Assert.Throws<InvalidOperationException>(() => Match.Start(100));
    }

    [Fact]
    public void RestoreAcceptsAnExportAndRefusesAForgedOne()
    {
        // Builds the second round with one move played, so the export holds results, history and
        // an undo step.
        var m = PlayWholeTurn(Match.Start(5).OfferResignation(1, 1).Answer(-1, true).NextRound()).RollDice(-1, 3, 1);
        m = m.Play(-1, Rules.Legal(m.Board)[0]);
        var back = Match.Restore(m.Export());
        Assert.Equal((m.BlackScore, m.Round), (back.BlackScore, back.Round));
        Assert.Equal(m.Board.Points, back.Board.Points);
        Assert.True(back.CanUndo);
        // Black won only 1 point, so a stored score of 4 contradicts the results.
        var score = m.Export(); score.BlackScore = 4;
        Assert.Throws<InvalidDataException>(() => Match.Restore(score));
        // The first history board is altered by shifting one unit from point 5 to point 4.
        var history = m.Export(); history.History[0].Points[5] -= 1; history.History[0].Points[4] += 1;
        Assert.Throws<InvalidDataException>(() => Match.Restore(history));
        // Emptying point 0 changes the board's checker count.
        var checkers = m.Export(); checkers.Board.Points[0] = 0;
        Assert.Throws<InvalidDataException>(() => Match.Restore(checkers));
        // An online match carries no results: its stored scores are taken as given.
        var won = RulesTests.Position(-1, (5, 15)); won.Winner = -1;
        var online = Match.FromOnline(won, 1, 0, 1, 1, 1, 0, -1, false, true, null);
        Assert.Equal(1, Match.Restore(online.Export()).BlackScore);
    }
}
