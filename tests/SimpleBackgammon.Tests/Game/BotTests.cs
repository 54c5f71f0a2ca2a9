/*
 * Plays against the offline bots using GameSession's screen commands. Each standard bot must take
 * its own turn, answer a double and a resignation, double when far ahead, and resign when lost.
 * The positions for the last two tests are written as recordings and loaded through the archive
 * dialog, so play continues from them with black, the bot, to move.
 */
using System.Linq;
using SimpleBackgammon.Core;
using Xunit;

namespace SimpleBackgammon.Tests.Game;

public class BotOpponentTests
{
    /// <summary>
    /// Rolls, then quick-moves the first legal checker until the turn passes or nothing can move,
    /// which hands the turn to the bot.
    /// </summary>
    static void PlayWhiteTurn(GameSession game)
    {
        // Tapping the middle of the board rolls the dice.
        game.Tap(500, 500);
        while (game.Match.Board.Turn == 1 && Rules.Legal(game.Match.Board).Count > 0) game.QuickMove(Rules.Legal(game.Match.Board)[0].From);
    }

    [Theory]
    [InlineData("Anfänger")]
    [InlineData("Fortgeschritten")]
    [InlineData("Erfahren")]
    [InlineData("Experte")]
    [InlineData("Unfairer Spieler")]
    public void EachStandardBotRollsAndMovesByItself(string bot)
    {
        using var game = new GameSession().Offline(bot);
        PlayWhiteTurn(game);
        game.WaitUntil(() => game.Match.Board.Turn == 1, "the bot's turn to end");
        // Pips gives white's count, then black's; 167 is the starting count, so a change shows the
        // bot moved.
        Assert.NotEqual("167", TwoPlayerTests.Pips(game).Split(' ')[1]);
        Assert.Empty(UnityEngine.Player.Errors);
    }

    [Fact]
    public void BotAnswersADoubleAndAResignation()
    {
        using var game = new GameSession().Offline("Anfänger");
        game.Click("× 1");
        game.Click("Doppel anbieten");
        game.WaitFor("× 2");
        Assert.Contains("BOT · Annehmen", game.Screen);
        // After accepting, the bot (-1) owns the cube.
        Assert.Equal(-1, game.Match.CubeOwner);
        game.Click("X");
        game.Click("Normal · 2 Punkte");
        game.WaitUntil(() => game.Match.RoundEnded, "the bot to accept");
        // A normal resignation on a cube of 2 scores 2 toward the target of 5.
        Assert.Contains("2|5", game.Screen);
    }

    [Fact]
    public void BotDoublesWhenFarAhead()
    {
        using var game = new GameSession().Offline();
        // Black has one checker left and all 15 white checkers are on the bar, so black is far
        // ahead.
        var board = Core.RulesTests.Position(-1, (23, -1)); board.WhiteBar = 15; board.WhiteOff = 0;
        game.PlayFrom(game.Recording(board, selection: 2, rolls: 5));
        game.WaitFor("Verdopplung");
        game.Click("Annehmen");
        Assert.Equal((2, 1), (game.Match.Cube, game.Match.CubeOwner));
    }

    [Fact]
    public void BotResignsWhenLostAndComesBackHigherAfterADecline()
    {
        using var game = new GameSession().Offline();
        // The mirror case: white has one checker left and black's 15 are all on the bar.
        var board = Core.RulesTests.Position(-1, (0, 1)); board.BlackBar = 15; board.BlackOff = 0;
        game.PlayFrom(game.Recording(board, selection: 2, rolls: 5));
        game.WaitFor("Aufgabe anbieten: Normal");
        game.Click("Ablehnen");
        // After the decline the bot offers again at the Backgammon level, and the test gives it up
        // to 30 seconds to do so.
        game.WaitFor("Aufgabe anbieten: Backgammon", seconds: 30);
        game.Click("Annehmen");
        Assert.Contains("3|5", game.Screen);
    }
}
