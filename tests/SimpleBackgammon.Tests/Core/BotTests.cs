/*
 * Tests the bot: it must choose a complete legal turn, fall back to a legal plan when the search
 * runs out of budget or ends as a cancelled task, and obey the dice-choosing rules in Bot.Roll.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SimpleBackgammon.Core;
using Xunit;

namespace SimpleBackgammon.Tests.Core;

public class BotTests
{
    /// <summary>
    /// Gives the turn to player -1 before setting the roll, so every opening test plays from that
    /// side.
    /// </summary>
    static Board Opening(int first, int second) { var b = Board.Initial(); b.Turn = -1; return Rules.SetRoll(b, first, second); }

    // A scattered position whose two-ply search on 1-1 needs more nodes than the budget allows.
    static Board Scattered => Rules.SetRoll(RulesTests.Position(-1, (0, -1), (2, -1), (4, -1), (6, -1), (9, -2), (12, -1), (14, -2), (16, -1), (18, -2), (20, -2), (22, -2),
        (1, 1), (3, 1), (5, 1), (7, 1), (8, 2), (11, 1), (13, 2), (15, 1), (17, 2), (19, 1), (21, 1), (23, 1)), 1, 1);

    /// <summary>
    /// Applies the plan's moves in order. If no legal move is left afterwards, the plan used the
    /// whole roll.
    /// </summary>
    static Board PlayPlan(Board b, BotPlan plan)
    {
        foreach (var m in plan.Moves) b = Rules.Commit(b, m);
        return b;
    }

    [Fact]
    public void ChooseReturnsALegalFullTurn()
    {
        var plan = Bot.Choose(Opening(6, 4), BotProfile.Standard(1), 7);
        Assert.Equal(2, plan.Moves.Length);
        Assert.Empty(Rules.Legal(PlayPlan(Opening(6, 4), plan)));
        // A profile with an empty name is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => Bot.Choose(Opening(6, 4), new BotProfile { Name = "" }, 1));
    }

    [Fact]
    public void ASearchPastItsBudgetStillReturnsALegalPlan()
    {
        var b = Scattered;
        var plan = Bot.Choose(b, BotProfile.Standard(3), 3);
        // The plan must still hold all four moves of the 1-1 double, even though the search
        // stopped early.
        Assert.True(plan.BudgetReached);
        Assert.Equal(4, plan.Moves.Length);
        Assert.Empty(Rules.Legal(PlayPlan(b, plan)));
    }

    [Fact]
    public void ACancelledSearchEndsAsACancelledTask()
    {
        using var cancel = new CancellationTokenSource();
        var token = cancel.Token;
        var task = Task.Run(() => Bot.Choose(Scattered, BotProfile.Standard(3), 3, token), token);
        // The sleep lets the search start before the token is cancelled.
        Thread.Sleep(100);
        cancel.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() => task.GetAwaiter().GetResult());
        // Task.Run was given the same token, so an OperationCanceledException on that token leaves
        // the task Canceled rather than Faulted.
        Assert.True(task.IsCanceled);
    }

    [Fact]
    public void UnfairRollKeepsTheFairDiceAtTheGate()
    {
        var b = Board.Initial(); b.Turn = -1;
        var fair = Bot.Roll(b, BotProfile.Standard(4), 3, 1, .25, false);
        // With the last flag false, the dice passed in come back unchanged and are marked as not
        // chosen.
        Assert.Equal((3, 1, false), (fair.First, fair.Second, fair.Chosen));
        var chosen = Bot.Roll(b, BotProfile.Standard(4), 2, 1, .1, true);
        Assert.True(chosen.Chosen);
        Assert.NotEqual(chosen.First, chosen.Second);
        Assert.False(Bot.Roll(b, BotProfile.Standard(3), 2, 1, .1, false).Chosen);
    }
}
