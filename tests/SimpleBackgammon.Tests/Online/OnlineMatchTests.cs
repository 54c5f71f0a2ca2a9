/*
 * Plays online matches from the game's side against an Opponent driven through the server API. The
 * tests cover rolling, moving, undoing and quick moves until the turn passes. They cover doubling
 * with beaver and raccoon, resigning and a declined double, and sharing the player code and aborts
 * from either side. They also cover the match end with its rating change, and a training recording
 * that is then replayed offline. OnlineSteps.StartMatch sets up each match with the player as
 * White, and every opponent command first refreshes the state version.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using SimpleBackgammon.Core;
using SimpleBackgammon.Tests.Game;
using UnityEngine;
using Xunit;

namespace SimpleBackgammon.Tests.Online;

public class OnlineMatchTests
{
    [Fact]
    public void RollMoveUndoQuickMoveAndTheTurnPassesToTheOpponent()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        var bruno = OnlineSteps.StartMatch(server, game);
        game.Tap(500, 500);
        game.WaitUntil(() => game.Match.Board.Rolled, "the roll");
        var move = Rules.Legal(game.Match.Board).First();
        game.TapChecker(move.From);
        game.TapPoint(move.To);
        // One move lowers White's pip count from the starting 167 by the die used; for example, a
        // 4 makes the pip text start with "163 ". Undo must then restore "167 167".
        game.WaitUntil(() => TwoPlayerTests.Pips(game).StartsWith((167 - move.Die) + " "), "the move");
        game.Click("↩");
        game.WaitUntil(() => TwoPlayerTests.Pips(game) == "167 167", "the undo");
        while (game.Match.Board.Turn == 1)
        {
            // If no legal move remains, the turn should pass to the opponent (-1) by itself.
            // Otherwise each quick move is awaited until a die is used up or the turn changes.
            if (Rules.Legal(game.Match.Board).Count == 0) { game.WaitUntil(() => game.Match.Board.Turn == -1, "the turn to end"); break; }
            var dice = game.Match.Board.Dice.Length;
            game.QuickMove(Rules.Legal(game.Match.Board)[0].From);
            game.WaitUntil(() => game.Match.Board.Turn == -1 || game.Match.Board.Dice.Length < dice, "the quick move");
        }
        // The server's board must agree that the opponent is now to move.
        Assert.Equal(-1, bruno.State()["state"]["board"]["turn"].GetValue<int>());
        Assert.StartsWith("Spieler · Weiß\n", game.Screen);
        Assert.Contains("\nDein Gegner ist am Zug.\n", game.Screen);
        bruno.PlayTurn();
        game.WaitUntil(() => game.Match.Board.Turn == 1 && TwoPlayerTests.Pips(game).Split(' ')[1] != "167", "the opponent's turn");
        Assert.Empty(Player.Errors);
    }

    [Fact]
    public void DoubleWithBeaverAndRaccoonThenDeclineResignAndTheNextRound()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        // The match is set to 15 points with the beaver/raccoon rule ticked in the create form.
        var bruno = OnlineSteps.StartMatch(server, game, 15, "Beaver / Raccoon");
        game.Click("× 1");
        game.Click("Doppel anbieten");
        game.WaitUntil(() => game.Match.Pending != null, "the offer");
        // The opponent beavers the offer, and the player answers with a raccoon. The test then
        // follows the cube to 4, and to × 8 after the opponent accepts.
        bruno.Command("beaver");
        game.WaitFor("Raccoon");
        game.Click("Raccoon");
        game.WaitUntil(() => game.Match.Cube == 4, "the raccoon");
        bruno.Command("answer", new JsonObject { ["accept"] = true });
        game.WaitFor("× 8");
        // A normal resignation at cube 8 is accepted, and the next round must start with the score
        // line showing 8|15.
        game.Click("X");
        game.Click("Normal · 8");
        bruno.Command("answer", new JsonObject { ["accept"] = true });
        game.WaitFor("0|15");
        game.WaitUntil(() => game.Shows("8|15") && game.Match.Round == 2, "the next round", seconds: 30, step: .2);
        game.Click("× 1");
        game.Click("Doppel anbieten");
        game.WaitUntil(() => game.Match.Pending != null, "the offer");
        // A declined double ends that round, and the score line then shows 1|15.
        bruno.Command("answer", new JsonObject { ["accept"] = false });
        game.WaitFor("1|15", step: .2);
    }

    [Fact]
    public void ShareTheIdAndAnAbortTellsTheOtherPlayer()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        var bruno = OnlineSteps.StartMatch(server, game);
        game.Click("ID");
        game.Click("Spieler-Code teilen");
        // The shared code is confirmed through the opponent's state, where a profile now has
        // idShared set.
        game.WaitUntil(() => bruno.State()["profiles"].AsArray().Any(p => (bool)p["idShared"]), "the shared code");
        bruno.Command("abort");
        game.WaitFor("Dein Mitspieler hat die Partie abgebrochen.");
        game.Click("OK");
        game.WaitFor("Abmelden");

        var carl = new Opponent(server, "Carl");
        carl.Call("create", new JsonObject { ["target"] = 5 });
        game.Click("Wartende Partien");
        game.WaitFor("Carl");
        game.Click("Beitreten");
        // A second room is joined from the list and then ended by the player. The opponent's state
        // must name this player as the one who closed it.
        game.WaitUntil(() => game.Shows("Carl") && !game.Shows("Abmelden"), "the match");
        game.Click("⏹");
        game.Click("Partie beenden");
        game.WaitFor("Abmelden");
        Assert.Equal("Anna", (string)carl.State()["closed"]["player"]);
    }

    [Fact]
    public void MatchEndShowsTheEloChangeAndSavesTheTrainingRecording()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        var bruno = OnlineSteps.StartMatch(server, game, 1);
        game.Click("X");
        game.Click("Normal · 1");
        bruno.Command("answer", new JsonObject { ["accept"] = true });
        // Resigning a one-point match ends it, and the end dialog shows the rating starting from
        // 1500.0 with a change of -16.0.
        game.WaitFor("1500.0 → ");
        Assert.Contains("(-16.0)", game.Screen);
        game.Click("OK");
        game.WaitFor("Diese Partie zu Trainingszwecken speichern?");
        // The opponent leaves the finished room: the prompt stays and the end is not shown again.
        bruno.Call("abort", new JsonObject { ["roomId"] = bruno.Room });
        // Three seconds of unscaled time lets the game refresh from the server after the opponent
        // leaves. The end dialog must not come back during that time.
        var polled = Time.unscaledTime + 3;
        game.WaitUntil(() => Time.unscaledTime > polled, "two polls", step: .1);
        Assert.DoesNotContain("1500.0 → ", game.Screen);
        game.Click("Speichern");
        game.WaitFor("Abmelden");
        // Saving writes exactly one recording under Recordings, and that file is then opened in
        // offline replay.
        var file = Assert.Single(Directory.GetFiles(Path.Combine(game.DataPath, "Recordings")));
        OnlineSteps.GoOffline(game);
        game.Click("⇅");
        game.Set("Dateipfad (.sgb.json)", file);
        game.Click("Datei laden – Wiedergabe öffnen");
        // The recording starts with the online match, not the earlier offline one (to 5).
        Assert.Contains("\nWiedergabe · 1/3 · Runde 1 · Punkte 0:0 / 1\n", game.Screen);
        game.Click("⏭");
        Assert.True(game.Shows("1|1"), string.Join("\n", Player.Errors));
    }
}
