/*
 * On a first start the game asks for the country; cancelling leads to the offline board, showing a
 * 0 of 5 score, the opponent choice, the mode line and the roll hint.
 */
using Xunit;

namespace SimpleBackgammon.Tests.Game;

public class StartTests
{
    [Fact]
    public void FirstStartAsksForTheCountryAndCancelLeadsToTheOfflineBoard()
    {
        using var game = new GameSession();
        Assert.True(game.Shows("FR"), game.Screen);
        game.Click("Abbrechen");
        var board = game.Screen;
        Assert.DoesNotContain("FR", board);
        Assert.Contains("Neues Spiel", board);
        Assert.Contains("0|5", board);
        Assert.Contains("{2 lokale Spieler | Anfänger", board);
        // The mode and the turn hint.
        Assert.StartsWith("Du · Fortgeschritten\n", board);
        Assert.Contains("\nWürfeln / Verdopplung anbieten\n", board);
        Assert.Empty(UnityEngine.Player.Errors);
    }
}
