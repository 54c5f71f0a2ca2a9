/*
 * Checks bot profiles and two server-backed features through the UI. A standard bot profile is
 * read-only but can serve as a template for slot 1, be saved under a new name and be played
 * offline. The licence text is loaded from the server. A launch URL naming an ID file offers to
 * sign in as that file's account.
 */
using System.Linq;
using SimpleBackgammon.Core;
using SimpleBackgammon.Tests.Game;
using UnityEngine;
using Xunit;

namespace SimpleBackgammon.Tests.Online;

public class BotSettingsTests
{
    [Fact]
    public void StandardProfilesAreReadOnlyACopiedAndSavedProfileIsOfferedAndPlaysOffline()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        game.Click("BOTs");
        game.Click("BOT-Einstellungen ansehen: Anfänger");
        game.WaitFor("Standardprofil – unveränderlich");
        Assert.Contains("Name: Anfänger (disabled)", game.Screen);
        game.Click("Zielprofil durch diese Vorlage ersetzen");
        game.Set("Profil: Anfänger", "1 · Anfänger");
        // A blank name must be refused with the limits message before the valid name and a risk
        // value of 80 are saved.
        game.Set("Name: Anfänger", " ");
        game.Click("Profil speichern");
        Assert.Contains("Bitte einen Namen und Werte innerhalb der angegebenen Grenzen eingeben.", game.Screen);
        game.Set("Name:", "Mein Bot");
        game.Set("Risiko: vorsichtig → offensiv", "80");
        game.Click("Profil speichern");
        Assert.Contains("Profil lokal gespeichert.", game.Screen);
        game.Click("Schließen");
        game.WaitFor("Spiel starten: 1 · Mein Bot");
        game.Click("Spiel starten: 1 · Mein Bot");
        game.Click("Spiel starten");
        Assert.True(game.Shows("[6] 1 · Mein Bot"), game.Screen);
        game.Tap(500, 500);
        while (game.Match.Board.Turn == 1 && Rules.Legal(game.Match.Board).Count > 0) game.QuickMove(Rules.Legal(game.Match.Board)[0].From);
        // Waiting until turn 1 comes back means the saved bot has taken its turn and handed the
        // board back.
        game.WaitUntil(() => game.Match.Board.Turn == 1, "the bot's turn");
        Assert.Empty(Player.Errors);
    }
}

public class LicenceAndImportTests
{
    [Fact]
    public void TheFlagLicenceIsFetchedFromTheServer()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        game.Click("Einstellungen", 1);
        game.Click("Info");
        game.Click("Lizenz anzeigen");
        game.WaitFor("placeholder licence text");
    }

    [Fact]
    public void ALaunchUrlNamingAnIdFileOffersToSignInWithIt()
    {
        using var server = new TestServer();
        var bruno = new Opponent(server);
        var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bruno-" + bruno.Code + ".sbgid");
        // Writes a minimal ID file holding the token, code and name fields that the sign-in prompt
        // shows. Its file URI is then passed to the game as the launch URL.
        System.IO.File.WriteAllText(file, $"{{\"token\":\"{bruno.Token}\",\"code\":\"{bruno.Code}\",\"name\":\"Bruno\"}}");
        using var game = new GameSession(webHosts: server.Hosts, absoluteUrl: new System.Uri(file).AbsoluteUri);
        game.WaitFor("Mit dieser Spieler-ID-Datei anmelden? Bruno (" + bruno.Code + ")");
        game.Click("Anmelden");
        game.WaitFor("Abmelden");
        Assert.Contains("Bruno", game.Screen);
        System.IO.File.Delete(file);
    }
}
