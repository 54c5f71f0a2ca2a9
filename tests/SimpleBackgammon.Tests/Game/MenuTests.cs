/*
 * Checks the new game dialog and the settings tabs. The settings are stored in PlayerPrefs and
 * read back on a new match or a restart. An out-of-range target keeps the running match as it was.
 * The game tab sets the target, the rules and automatic rolling for each side; the display tab
 * sets the pip and chance display, the theme and the size; the info tab shows the version and the
 * licence status.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace SimpleBackgammon.Tests.Game;

public class NewGameTests
{
    [Fact]
    public void TargetAndRulesStartANewMatchAndABadTargetKeepsTheRunningOne()
    {
        using var game = new GameSession().Offline();
        game.Tap(500, 500);
        game.Click("Neues Spiel");
        // A target of 0 lies outside 1–99.
        game.Set("Bis wieviel?", "0");
        game.Click("Spiel starten");
        // The start is refused and the dialog stays open with its range hint.
        Assert.Contains("\nBis wieviel? (1–99)\n", game.Screen);
        Assert.True(game.Match.Board.Rolled);
        // The dice rolled before opening the dialog are still there, so the running match was
        // kept.
        game.Set("Bis wieviel?", "7");
        game.Click("[ ] Jacoby-Regel");
        game.Click("[ ] Beaver / Raccoon");
        game.Click("Spiel starten");
        // The new match starts at 0 toward 7 with no dice rolled.
        Assert.Contains("0|7", game.Screen);
        Assert.False(game.Match.Board.Rolled);
        Assert.True(game.Match.Jacoby && game.Match.Beavers && !game.Match.Holland);
    }
}

public class SettingsTests
{
    [Fact]
    public void GameTabSetsTheTargetRulesAndAutomaticPlay()
    {
        using var game = new GameSession().Offline();
        game.Click("Einstellungen");
        game.Click("Spiel");
        game.Set("[ ] Jacoby-Regel", "true");
        // The target field is found by its current value "5" and set to 11.
        Assert.Equal("", Player.Command("set " + game.Number("5") + " 11"));
        // A ticked box no longer shows "[ ]", so the second click reaches the next unticked box;
        // the two clicks tick automatic rolling for both sides, which is why "sgb.auto.rollB" ends
        // up as 1.
        game.Click("[ ] Automatisch würfeln");
        game.Click("[ ] Automatisch würfeln");
        game.Click("Schließen");
        game.Click("Neues Spiel");
        Assert.Contains("Bis wieviel? (1–99): 11", game.Screen);
        Assert.Contains("[x] Jacoby-Regel", game.Screen);
        game.Click("Spiel starten");
        // White and Black roll by themselves once no checker can be hit, not before.
        Player.Step(10);
        Assert.False(game.Match.Board.Rolled);
        game.PlayFrom(game.Recording(Core.RulesTests.Position(1, (0, 2), (23, -2))));
        game.WaitUntil(() => game.Match.Board.Rolled, "the automatic roll");
        Assert.Equal(1, PlayerPrefs.GetInt("sgb.auto.rollB"));
    }

    [Fact]
    public void DisplayTabShowsOrHidesPipAndChanceAndSetsThemeAndSize()
    {
        using var game = new GameSession().Offline();
        game.Click("Einstellungen");
        game.Click("Darstellung");
        game.Click("[x] PIP anzeigen");
        game.Click("[ ] Chance anzeigen");
        // Only the screen text before "Einstellungen", the board part, is checked for PIP.
        Assert.DoesNotContain("PIP", game.Screen.Split("Einstellungen")[0]);
        Assert.Contains("≈50%", game.Screen);
        // Choosing "Ozean" stores theme 1.
        game.Set("{Klassisch", "Ozean");
        // Each "+" raises the size by 5%, from 100% to 105%.
        game.Click("+");
        Assert.Contains("105%", game.Screen);
        Player.Command("screenshot " + Path.Combine(game.Folder, "ocean.png"));
        game.Click("Schließen");
        // Starting again reads the stored settings, so PIP stays hidden.
        game.Start();
        Assert.DoesNotContain("PIP", game.Screen);
        Assert.Equal(1, PlayerPrefs.GetInt("sgb.theme"));
        Assert.Equal(1.05f, PlayerPrefs.GetFloat("sgb.ui.userScale"), 3);
    }

    [Fact]
    public void InfoTabShowsTheVersionAndSaysWhenTheLicenceCannotBeLoaded()
    {
        using var game = new GameSession().Offline();
        game.Click("Einstellungen");
        game.Click("Info");
        // The info tab shows the version text.
        Assert.Contains("3.23.14", game.Screen);
        game.Click("Lizenz anzeigen");
        // The licence failure message appears after an asynchronous attempt, so the test waits for
        // it.
        game.WaitFor("Lizenztext konnte nicht geladen werden");
    }
}
