/*
 * Checks interface behaviour through GameSession. Choosing a language or dialect rebuilds every
 * label and sets the root's text direction. Escape closes dialogs from the innermost outwards but
 * leaves a pending offer open, and quitting asks first. A small-screen layout is also played
 * through.
 */
using SimpleBackgammon.Core;
using SimpleBackgammon.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SimpleBackgammon.Tests.Game;

public class LanguageTests
{
    [Fact]
    public void AnotherLanguageADialectAndRightToLeftRebuildTheInterface()
    {
        using var game = new GameSession().Offline();
        game.Click("Einstellungen");
        // The language choice is found by the start of its line as show lists it.
        game.Set("{Deutsch | English", "English");
        Assert.Contains("New game", game.Screen);
        Assert.Contains("Settings", game.Screen);
        game.Set("{Deutsch | English", "Deutsch");
        // A dialect choice appears once German is selected; Boarisch switches the language code to
        // "bar".
        game.Set("{Deutsch | Boarisch", "Boarisch");
        Assert.Equal("bar", UiText.Language);
        Assert.Contains("Neues Spiel", game.Screen);
        // No untranslated key beginning with "online." is left on screen.
        Assert.DoesNotContain("online.", game.Screen);
        Assert.Equal(LanguageDirection.LTR, game.Root.languageDirection);
        // Arabic turns the root right-to-left and is saved under "sgb.language" as "ar".
        game.Set("{Deutsch | English", "العربية");
        Assert.Equal(LanguageDirection.RTL, game.Root.languageDirection);
        Assert.DoesNotContain("online.", game.Screen);
        Assert.Equal("ar", PlayerPrefs.GetString("sgb.language"));
        Assert.Empty(Player.Errors);
    }
}

public class BackKeyTests
{
    [Fact]
    public void EscapeClosesTheNestedDialogThenTheDialogButNotAnOffer()
    {
        using var game = new GameSession().Offline();
        game.Click("Neues Spiel");
        // Clicking the rule label opens a nested dialog inside the new game dialog.
        game.Click("Jacoby-Regel");
        var nested = game.Screen;
        // The first escape closes only the nested dialog.
        game.Escape();
        Assert.NotEqual(nested, game.Screen);
        Assert.Contains("Spiel starten", game.Screen);
        game.Escape();
        Assert.DoesNotContain("Spiel starten", game.Screen);
        game.Click("× 1");
        game.Click("Doppel anbieten");
        // Escape does not withdraw the double; the offer still waits for an answer.
        game.Escape();
        Assert.Contains("Annehmen", game.Screen);
    }

    [Fact]
    public void QuitAsksFirst()
    {
        using var game = new GameSession().Offline();
        game.Click("Beenden");
        game.Click("Abbrechen");
        Assert.False(Player.Quit);
        game.Click("Beenden");
        // With skip 1 the click hits the second "Beenden", the one inside the confirmation dialog.
        game.Click("Beenden", 1);
        Assert.True(Player.Quit);
    }
}

public class CompactLayoutTests
{
    [Fact]
    public void SmallScreenBuildsTheCompactPanelAndPlayStillWorks()
    {
        // A 1280×720 screen at 160 dpi selects the compact panel, which has no archive button.
        using var game = new GameSession(screen: "1280x720@160").Offline();
        Assert.DoesNotContain("⇅", game.Screen);
        game.Tap(500, 500);
        game.QuickMove(Rules.Legal(game.Match.Board)[0].From);
        Assert.NotEqual("167 167", TwoPlayerTests.Pips(game));
        // Undo restores both pip counts to 167.
        game.Click("↩");
        Assert.Equal("167 167", TwoPlayerTests.Pips(game));
        game.Click("X");
        game.Click("Normal · 1");
        game.Click("Annehmen");
        Assert.Contains("1|5", game.Screen);
        game.Click("Neues Spiel");
        game.Click("Spiel starten");
        // A new game clears the 1|5 score.
        Assert.DoesNotContain("1|5", game.Screen);
        Assert.Empty(Player.Errors);
    }
}
