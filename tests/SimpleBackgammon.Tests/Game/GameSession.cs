using System;
using System.IO;
using System.Linq;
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
        Directory.CreateDirectory(Path.Combine(Folder, "home"));
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataPath);
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Folder, "home"));
        Environment.SetEnvironmentVariable("UNITY_SCREEN", screen);
        Environment.SetEnvironmentVariable("UNITY_WEB_HOSTS", webHosts);
        Environment.SetEnvironmentVariable("UNITY_ABSOLUTE_URL", absoluteUrl);
        if (start) Start();
    }

    public void Start()
    {
        Player.Reset();
        new GameObject("Simple Backgammon").AddComponent<SimpleBackgammon.Prototype.Prototype>();
        Player.Step(2);
    }

    public string Screen => Player.Command("show");

    public bool Shows(string text) => Screen.Contains(text);

    /// <summary>The number `show` gives the first input element whose line contains the text.</summary>
    public int Number(string text, int skip = 0)
    {
        var lines = Screen.Split('\n').Select(l => Regex.Match(l, @"^\s*\[(\d+)\] (.*)$")).Where(m => m.Success && m.Groups[2].Value.Contains(text)).ToList();
        Assert.True(lines.Count > skip, "no input element shows \"" + text + "\":\n" + Screen);
        return int.Parse(lines[skip].Groups[1].Value);
    }

    public void Click(string text, int skip = 0) { Assert.Equal("", Player.Command("click " + Number(text, skip))); Player.Step(); }
    public void Set(string text, string value) { Assert.Equal("", Player.Command("set " + Number(text) + " " + value)); Player.Step(); }
    public void Tap(float x, float y) { Assert.Equal("", Player.Command($"tap {x} {y}")); Player.Step(); }
    public void Escape() { Player.Command("key escape"); Player.Step(2); }

    /// <summary>Runs frames, moving the clock on by the given step each frame, until the screen shows the text.</summary>
    public void WaitFor(string text, double seconds = 20, double step = .05)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Shows(text))
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting for \"" + text + "\":\n" + Screen);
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
