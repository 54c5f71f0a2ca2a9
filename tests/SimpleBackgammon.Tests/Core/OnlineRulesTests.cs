/*
 * Checks the online protocol helpers, the interface text tables and the online id files.
 * ProtocolTests passes invitation strings, point indices, error codes and a parsed server reply to
 * static Protocol methods. UiTextTests switches the language through UiText, which is process-wide
 * state, and leaves it on German at the end. OnlineAccessTests writes id files into the separate
 * data folder of a GameSession that never starts the game.
 */
using System;
using System.IO;
using SimpleBackgammon.Online;
using SimpleBackgammon.Presentation;
using SimpleBackgammon.Tests.Game;
using Xunit;

namespace SimpleBackgammon.Tests.Core;

public class ProtocolTests
{
    /// <summary>
    /// Forty-eight characters: forty-seven 'a' followed by '1'.
    /// </summary>
    static readonly string code = new string('a', 47) + "1";

    [Fact]
    public void InvitationAcceptsABareCodeOrALinkOnTheListedHostsOnly()
    {
        // Surrounding whitespace is trimmed from a bare code, but Hex at the end refuses the same
        // code with a newline attached.
        Assert.Equal(code, Protocol.Invitation(" " + code + "\n"));
        Assert.Equal(code, Protocol.Invitation("https://www.callaza.example/bg/?x=1&join=" + code));
        Assert.Equal(code, Protocol.Invitation("https://callaza.example/bg/#invite=" + code));
        // Each of the next three lines changes one part of a good link: the scheme to http, the
        // host, and the code to upper case. Each gives null.
        Assert.Null(Protocol.Invitation("http://callaza.example/bg/#invite=" + code));
        Assert.Null(Protocol.Invitation("https://evil.example/bg/#invite=" + code));
        Assert.Null(Protocol.Invitation("https://callaza.example/bg/#invite=" + code.ToUpperInvariant()));
        Assert.False(Protocol.Hex(code + "\n", 48));
    }

    [Fact]
    public void PointsAndErrorKeysFollowTheirOrder()
    {
        // The flag decides the name: -1 with true gives "bar", 24 with false gives "off", and 24
        // with true stays the number 24.
        Assert.Equal("bar", Protocol.Point(-1, true));
        Assert.Equal("off", Protocol.Point(24, false));
        Assert.Equal(24, Protocol.Point(24, true));
        // Status 401 gives "accountNeeded" even with a known code, while the same code under 500
        // gives its own key.
        Assert.Equal("accountNeeded", Protocol.ErrorKey(401, "PROFILE_IP_LIMIT", null));
        Assert.Equal("profileLimit", Protocol.ErrorKey(500, "PROFILE_IP_LIMIT", null));
        // With any code present, 404 no longer maps to "notFound". Only the two calls without a
        // code map by status.
        Assert.Equal("requestFailed", Protocol.ErrorKey(404, "SERVER_ERROR", null));
        Assert.Equal("notFound", Protocol.ErrorKey(404, null, null));
        Assert.Equal("invalid", Protocol.ErrorKey(400, null, null));
    }

    [Fact]
    public void AStateWithAnUnknownOfferIsRefused()
    {
        // The reply holds the starting board and a pending offer of kind "gift", which
        // CheckedMatch refuses with FormatException.
        var reply = UnityEngine.JsonUtility.FromJson<Reply>("{\"roomId\":\"" + new string('b', 32) + "\",\"version\":1,\"player\":1,\"state\":{\"board\":{\"points\":[-2,0,0,0,0,5,0,3,0,0,0,-5,5,0,0,0,-3,0,-5,0,0,0,0,2],\"dice\":[],\"roll\":[],\"bar\":{\"w\":0,\"b\":0},\"off\":{\"w\":0,\"b\":0},\"turn\":1},\"scores\":{\"w\":0,\"b\":0},\"target\":5,\"round\":1,\"cube\":1,\"offer\":{\"kind\":\"gift\",\"from\":1,\"level\":1}}}");
        Assert.Throws<FormatException>(() => reply.CheckedMatch());
        // Changing only the kind to "resign" makes the same reply pass, and it comes back as a
        // Resignation offer.
        reply.state.offer.kind = "resign";
        Assert.Equal(SimpleBackgammon.Core.OfferKind.Resignation, reply.CheckedMatch().Pending.Kind);
        // With spectating set, the otherwise accepted reply is refused again.
        reply.spectating = true;
        Assert.Throws<FormatException>(() => reply.CheckedMatch());
    }
}

public class UiTextTests
{
    [Fact]
    public void UnknownLanguagesFallBackToEnglishAndRightToLeftWrapsValues()
    {
        // The session is not started; it only gives the test its own data path and HOME.
        using var game = new GameSession(start: false);
        // "fr" has no table, so the selection falls back to English.
        UiText.Select("fr");
        Assert.Equal("en", UiText.Language);
        // Keys are the German texts; a key without an entry comes back unchanged.
        Assert.Equal("New game", UiText.T("Neues Spiel"));
        Assert.Equal("kein Schlüssel", UiText.T("kein Schlüssel"));
        Assert.True(UiText.IsTranslation("Neues Spiel", "New game"));
        Assert.False(UiText.IsTranslation("Neues Spiel", "Nouveau"));
        // In a left-to-right language Ltr returns the value as it is.
        Assert.Equal("3:1", UiText.Ltr("3:1"));
        UiText.Select("he");
        Assert.True(UiText.RightToLeft);
        // In Hebrew the value is wrapped in the Unicode left-to-right isolate U+2066 and the pop
        // directional isolate U+2069.
        Assert.Equal("\u20663:1\u2069", UiText.Ltr("3:1"));
        // Puts German back, because the labels the other tests click are German.
        UiText.Select("de");
    }
}

public class OnlineAccessTests
{
    [Fact]
    public void IdFilesAreNamedByCodeAndNameAndInvalidOnesAreSkipped()
    {
        using var game = new GameSession(start: false);
        var token = new string('c', 64);
        // The file name joins the code and the name with " - ", and the '/' in the name becomes
        // '_'.
        var path = OnlineAccess.SaveIdFile(token, "SB-1", "A/B");
        Assert.Equal("SB-1 - A_B.sbgid", Path.GetFileName(path));
        // The file with broken JSON and the file with a three-character token are both skipped, so
        // only the saved file is listed.
        File.WriteAllText(Path.Combine(OnlineAccess.IdFolder, "broken.sbgid"), "{");
        File.WriteAllText(Path.Combine(OnlineAccess.IdFolder, "short.sbgid"), "{\"token\":\"abc\"}");
        var entry = Assert.Single(OnlineAccess.ListIdFiles());
        Assert.Equal((token, "A/B"), (entry.Data.token, entry.Data.name));
        // A token like "xyz" is refused before anything is written.
        Assert.Throws<ArgumentException>(() => OnlineAccess.SaveIdFile("xyz", "SB-2", ""));
        // Without Windows' DPAPI no key is kept between starts.
        Assert.False(OnlineAccess.Persistent);
        // With no persistent key, Load returns null.
        Assert.Null(OnlineAccess.Load());
    }
}
