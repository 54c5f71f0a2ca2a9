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
        Assert.Empty(UnityEngine.Player.Errors);
    }
}
