using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SimpleBackgammon.Core;
using Match = SimpleBackgammon.Core.Match;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The stand-in's player loop is global state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleBackgammon.Tests.Game;

/// <summary>
/// Starts the game as Program.cs does, in its own persistentDataPath and HOME, and drives it
/// through the stand-in's console commands as a person would.
/// </summary>
public sealed class GameSession : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "sbg-test-" + Guid.NewGuid().ToString("N"));
    public string DataPath => Path.Combine(Folder, "data");

    public GameSession(string screen = null, string webHosts = null, string absoluteUrl = null, bool start = true)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "home", "Documents"));
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataPath);
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Folder, "home"));
        Environment.SetEnvironmentVariable("UNITY_SCREEN", screen);
        Environment.SetEnvironmentVariable("UNITY_WEB_HOSTS", webHosts);
        Environment.SetEnvironmentVariable("UNITY_ABSOLUTE_URL", absoluteUrl);
        if (start) Start();
    }

    SimpleBackgammon.Prototype.Prototype game;

    public void Start()
    {
        Player.Reset();
        game = new GameObject("Simple Backgammon").AddComponent<SimpleBackgammon.Prototype.Prototype>();
        Player.Step(2);
    }

    /// <summary>Declines the online onboarding and picks the opponent, as a new offline player does.</summary>
    public GameSession Offline(string opponent = "2 lokale Spieler")
    {
        Click("Abbrechen");
        Set("{2 lokale Spieler", opponent);
        return this;
    }

    /// <summary>The game's match, read only to choose legal input; results are checked on the screen.</summary>
    public Match Match => (Match)typeof(SimpleBackgammon.Prototype.Prototype).GetField("match", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);

    // Board space positions as BoardView draws them (offline, not mirrored).
    static float PointX(int i) { int p = i < 12 ? 11 - i : i - 12; return 30 + p * 68 + (p >= 6 ? 40 : 0) + 34; }
    public void TapChecker(int point)
    {
        if (point == Move.Bar) { Tap(458, Match.Board.Turn == 1 ? 218 : 434); return; }
        int count = Math.Abs(Match.Board.Points[point]);
        float spacing = count <= 1 ? 0 : Math.Min(42, 170f / (count - 1));
        Tap(PointX(point), point < 12 ? 96 + (count - 1) * spacing : 572 - (count - 1) * spacing);
    }
    public void TapPoint(int point) { if (point == Move.Off) Tap(936, 300); else Tap(PointX(point), point < 12 ? 178 : 490); }
    public void TapDie(int slot) => Tap((Match.Board.Turn == 1 ? 234 : 682) - 62 + slot * 62 + 26, 328);
    public void QuickMove(int point) { TapChecker(point); TapChecker(point); }

    /// <summary>Writes a recording of one position and opens it from the archive dialog by its path.</summary>
    public string Recording(Board board, int selection = 0, int rolls = 0, int target = 5, string name = "position")
    {
        var data = SimpleBackgammon.Core.Match.Start(target).Export();
        data.Board = board;
        var recording = new GameRecording
        {
            Frames = [new RecordingFrame { Event = "Test", Utc = DateTime.UtcNow.ToString("O"), Match = data,
                Bot = new BotStateData { Selection = selection, Round = 1, Rolls = rolls, Profiles = [new BotProfile(), new BotProfile(), new BotProfile()] } }]
        };
        var file = Path.Combine(Folder, name + ".sgb.json");
        File.WriteAllText(file, JsonUtility.ToJson(recording));
        return file;
    }

    /// <summary>Loads a recording by its typed path and continues play from it.</summary>
    public void PlayFrom(string file)
    {
        Click("⇅");
        Set("Dateipfad (.sgb.json)", file);
        Click("Datei laden");
        Click("Ab hier weiterspielen");
        Click("Hier weiterspielen");
    }

    public string Screen => Player.Command("show");

    public UnityEngine.UIElements.VisualElement Root => game.GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement;

    public bool Shows(string text) => Screen.Contains(text);

    /// <summary>The number `show` gives the first input element whose line contains the text.</summary>
    public int Number(string text, int skip = 0)
    {
        var inputs = Screen.Split('\n').Select(l => Regex.Match(l, @"^\s*\[(\d+)\] (.*)$")).Where(m => m.Success).ToList();
        // A line that is exactly the text wins over lines that contain it.
        var lines = inputs.Where(m => m.Groups[2].Value == text).ToList();
        if (lines.Count <= skip) lines = inputs.Where(m => m.Groups[2].Value.Contains(text)).ToList();
        Assert.True(lines.Count > skip, "no input element shows \"" + text + "\":\n" + Screen);
        return int.Parse(lines[skip].Groups[1].Value);
    }

    // Online requests run one at a time; a click while one is in flight is dropped by the game, so
    // the tests wait for the reply first, as a person would.
    bool Busy => game != null && (bool)typeof(SimpleBackgammon.Prototype.Prototype).GetField("onlineBusy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
    void Idle() { var end = DateTime.UtcNow.AddSeconds(10); while (Busy && DateTime.UtcNow < end) { Player.Step(); System.Threading.Thread.Sleep(5); } }

    public void Click(string text, int skip = 0)
    {
        Idle();
        var answer = Player.Command("click " + Number(text, skip));
        // Lists that follow the server are rebuilt on each poll: show again and retry.
        for (int i = 0; i < 20 && answer.StartsWith("the screen changed"); i++) { Idle(); answer = Player.Command("click " + Number(text, skip)); }
        Assert.Equal("", answer);
        Player.Step();
        Idle();
    }
    public void Set(string text, string value) { Idle(); Assert.Equal("", Player.Command("set " + Number(text) + " " + value)); Player.Step(); }
    public void Tap(float x, float y) { Idle(); Assert.Equal("", Player.Command($"tap {x} {y}")); Player.Step(); }
    public void Escape() { Player.Command("key escape"); Player.Step(2); }

    /// <summary>Runs frames, moving the clock on by the given step each frame, until the screen shows the text.</summary>
    public void WaitFor(string text, double seconds = 20, double step = .05) => WaitUntil(() => Shows(text), "\"" + text + "\"", seconds, step);

    public void WaitUntil(Func<bool> done, string what = "the game", double seconds = 20, double step = .05)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what + ":\n" + Screen);
            Player.Advance(step); Player.Step(); System.Threading.Thread.Sleep(5);
        }
    }

    public void Dispose()
    {
        Player.Command("quit");
        Player.Reset();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
