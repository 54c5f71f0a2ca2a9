/*
 * Checks GameRecording.Validate: a fresh one-frame recording passes, and four copies, each with a
 * single field broken, are refused with InvalidDataException.
 */
using System;
using System.IO;
using SimpleBackgammon.Core;
using Xunit;

namespace SimpleBackgammon.Tests.Core;

public class GameRecordingTests
{
    internal static GameRecording Recording() => new()
    {
        Frames = [new RecordingFrame { Event = "Start", Utc = DateTime.UtcNow.ToString("O"), Match = Match.Start(5).Export(),
            Bot = new BotStateData { Profiles = [new BotProfile(), new BotProfile(), new BotProfile()] } }]
    };

    [Fact]
    public void ValidRecordingPassesAndBrokenOnesAreRefused()
    {
        Recording().Validate();
        var schema = Recording(); schema.Schema = 2;
        var empty = Recording(); empty.Frames = [];
        var cursor = Recording(); cursor.Cursor = 1;
        var bot = Recording(); bot.Frames[0].Bot.Profiles[1].Risk = 101;
        // The broken fields are: schema 2, no frames, a cursor of 1 with only one frame, and a bot
        // risk of 101.
        foreach (var bad in new[] { schema, empty, cursor, bot })
            Assert.Throws<InvalidDataException>(bad.Validate);
    }
}
