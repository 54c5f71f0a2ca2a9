/*
 * Saves, lists, loads and replays recordings through the archive dialog, comparing positions by
 * their pip counts. The first test makes one move, saves it under a name and opens it from the
 * list. It then steps through it with the buttons and the timed auto-play, returns to the game,
 * and finally continues play from the recording's first frame. The second test loads files by
 * typed path, copies that path, and checks that a missing, broken or empty file is reported while
 * the board stays as it was.
 */
using System.IO;
using System.Linq;
using SimpleBackgammon.Core;
using UnityEngine;
using Xunit;

namespace SimpleBackgammon.Tests.Game;

public class RecordingTests
{
    [Fact]
    public void SaveListLoadAndStepThroughARecordingThenReturnOrContinue()
    {
        using var game = new GameSession().Offline();
        game.Tap(500, 500);
        game.QuickMove(Rules.Legal(game.Match.Board)[0].From);
        // The counts after one move are also the recording's last position.
        var moved = TwoPlayerTests.Pips(game);
        game.Click("⇅");
        game.Set("Name: Backgammon", "Partie 1");
        game.Click("Aufzeichnung speichern");
        Assert.Contains("✓ Gespeichert: Partie 1.sgb.json", game.Screen);
        // Recordings are saved in "Recordings" under the persistent data path, with ".sgb.json"
        // added to the name.
        var file = Path.Combine(game.DataPath, "Recordings", "Partie 1.sgb.json");
        Assert.True(File.Exists(file));
        game.Click("Partie 1.sgb.json");
        Assert.Contains("Ab hier weiterspielen", game.Screen);
        // Opening a recording starts the replay at its first frame, the starting position.
        Assert.Equal("167 167", TwoPlayerTests.Pips(game));
        // ⏭ jumps to the last frame, the position after the move.
        game.Click("⏭");
        Assert.Equal(moved, TwoPlayerTests.Pips(game));
        game.Click("◀");
        game.Click("▶");
        // ⏮ returns to frame 1.
        game.Click("⏮");
        Assert.Contains("\nWiedergabe · 1/", game.Screen);
        // "Gespeicherter Stand" shows the saved position again.
        game.Click("Gespeicherter Stand");
        Assert.Equal(moved, TwoPlayerTests.Pips(game));
        game.Click("⏮");
        game.Click("▷▷▷");
        // Auto-play advances frames on the clock, so each test frame moves the clock 0.3 seconds.
        game.WaitUntil(() => TwoPlayerTests.Pips(game) == moved, "auto-play forwards", step: .3);
        game.Click("◁");
        // ◁ plays backwards until the start position returns.
        game.WaitUntil(() => TwoPlayerTests.Pips(game) == "167 167", "auto-play backwards", step: .6);
        // Leaving the replay brings back the live position after the move.
        game.Click("Zurück zum Spiel");
        Assert.DoesNotContain("Ab hier weiterspielen", game.Screen);
        Assert.Equal(moved, TwoPlayerTests.Pips(game));
        game.Click("⇅");
        game.Click("Aktuelle Aufzeichnung ansehen");
        Assert.Contains("Ab hier weiterspielen", game.Screen);
        // Pressed again during the replay, it closes the view.
        game.Click("⇅");
        game.Click("Aktuelle Aufzeichnung ansehen");
        Assert.DoesNotContain("Ab hier weiterspielen", game.Screen);
        game.Click("⇅");
        game.Click("Aktuelle Aufzeichnung ansehen");
        game.Click("Ab hier weiterspielen");
        game.Click("Hier weiterspielen");
        // Continuing from the first frame replaces the live match with the start position, with no
        // dice rolled.
        Assert.Equal("167 167", TwoPlayerTests.Pips(game));
        Assert.False(game.Match.Board.Rolled);
        // The opponent choice lists the visible choices only, as before the replay.
        Assert.DoesNotContain("Eigener BOT", game.Screen);
        Assert.Empty(Player.Errors);
    }

    [Fact]
    public void LoadByTypedPathCopyThePathAndReportMissingOrBrokenFiles()
    {
        using var game = new GameSession().Offline();
        // One white checker moves from 23 to 22, so white's pip count drops by one, 167 to 166.
        var board = Board.Initial(); board.Points[23] = 1; board.Points[22] = 1;
        var file = game.Recording(board);
        game.Click("⇅");
        game.Set("Dateipfad (.sgb.json)", file);
        game.Click("Dateipfad · Kopieren");
        // The clipboard command returns the copied path followed by a newline.
        Assert.Equal(file + "\n", Player.Command("clipboard"));
        game.Click("Datei laden – Wiedergabe öffnen");
        Assert.Equal("166 167", TwoPlayerTests.Pips(game));
        game.Click("Zurück zum Spiel");
        game.Click("⇅");
        game.Set("Dateipfad (.sgb.json)", Path.Combine(game.Folder, "missing.sgb.json"));
        game.Click("Datei laden – Wiedergabe öffnen");
        Assert.Contains("Keine Datei unter diesem Pfad gefunden.", game.Screen);
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(file, "{\"Format\":");
        game.Set("Dateipfad (.sgb.json)", file);
        game.Click("Datei laden – Wiedergabe öffnen");
        Assert.Contains("Datei konnte nicht verarbeitet werden.", game.Screen);
        // Neither failed load changed the board.
        Assert.Equal("167 167", TwoPlayerTests.Pips(game));
        // A saved file with no steps, opened from the list.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(game.DataPath, "Recordings")).FullName, "leer.sgb.json"), "{\"Frames\":[]}");
        game.Click("Schließen");
        game.Click("⇅");
        game.Click("leer.sgb.json");
        // A recording with an empty frame list is also reported as unprocessable.
        Assert.Contains("Datei konnte nicht verarbeitet werden.", game.Screen);
    }
}
