/*
 * Drives the game UI end to end against a local server to check account handling. It covers the
 * profile page copying the player code and hex access key, toggling code visibility, and saving
 * name, avatar and country. It also covers logging out and back in, first from the saved ID file
 * and then from a typed key. A separate Opponent reads the lobby so the test can see what the
 * server now stores for this player, and Player.Errors must stay empty at the end.
 */
using System.IO;
using System.Linq;
using SimpleBackgammon.Tests.Game;
using UnityEngine;
using Xunit;

namespace SimpleBackgammon.Tests.Online;

public class AccountTests
{
    [Fact]
    public void ProfileCopiesCodeAndKeyTogglesVisibilityAndSavesNameLanguageAvatarAndCountry()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        // The player code is taken as the first trimmed screen line starting with "SB-". The copy
        // button is expected to put it on the clipboard with a trailing newline, hence the
        // comparison against code + "\n".
        var code = game.Screen.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("SB-"));
        game.Click("Einstellungen", 1);
        game.Click("Kopieren");
        Assert.Equal(code + "\n", Player.Command("clipboard"));
        game.Click("▸ Zugangsschlüssel");
        // Click with index 1 picks the key's copy button rather than the code's, and the copied
        // key must be exactly 64 lowercase hex characters.
        game.Click("Kopieren", 1);
        var key = Player.Command("clipboard").Trim();
        Assert.Matches("^[0-9a-f]{64}$", key);
        game.Click("Spieler-Code für alle sichtbar machen");
        game.WaitFor("Spieler-Code wieder verbergen");
        game.Click("Spieler-Code wieder verbergen");
        game.WaitFor("Spieler-Code für alle sichtbar machen");
        var opponent = new Opponent(server);
        // The local function re-reads the lobby on every call, so its result can be compared
        // before and after the avatar change.
        string Avatar() => (string)opponent.Call("lobby")["players"].AsArray().First(p => (string)p["code"] == code)["avatar"];
        var avatar = Avatar();
        game.Click("Profilbild wählen");
        game.Click("", 4);
        game.Set("Profilname: Anna", "Anna B");
        game.Click("Profil speichern");
        game.WaitFor("Sichere deinen Zugangsschlüssel");
        game.Click("Weiter");
        game.WaitFor("Anna B");
        game.Click("Einstellungen", 1);
        game.Click("Land ändern");
        game.Click("GB");
        // Choosing GB also switches the UI to English, which the "Settings" label shows. The
        // stored language preference is then checked to be "en".
        game.WaitFor("Settings");
        Assert.NotEqual(avatar, Avatar());
        var me = opponent.Call("lobby")["players"].AsArray().First(p => (string)p["code"] == code);
        Assert.Equal(("Anna B", "GB"), ((string)me["name"], (string)me["country"]));
        Assert.Equal("en", PlayerPrefs.GetString("sgb.language"));
        Assert.Empty(Player.Errors);
    }

    [Fact]
    public void LogOutThenSignInFromTheIdFileOrATypedKey()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        var files = Path.Combine(game.Folder, "home", "Documents", "Simple Backgammon", "Spieler-IDs");
        // The ID file is JSON, and splitting on quotes makes index 3 the value of its first field,
        // which the test later types in as the key. The file is then deleted, so saving it again
        // from the settings must produce exactly one file.
        var key = File.ReadAllText(Directory.GetFiles(files).Single()).Split('"')[3];
        File.Delete(Directory.GetFiles(files).Single());
        game.Click("Einstellungen", 1);
        game.Click("▸ Zugangsschlüssel");
        game.Click("Spieler-ID-Datei speichern");
        Assert.Single(Directory.GetFiles(files));
        game.Click("Weiter");
        game.Click("Schließen");
        game.Click("Abmelden");
        game.Click("Vorhandenes Konto laden");
        Assert.Contains("Anna (SB-", game.Screen);
        game.Click("Laden");
        game.WaitFor("Abmelden");
        game.Click("Abmelden");
        game.Click("Vorhandenes Konto laden");
        game.Click("▸ Zugangsschlüssel manuell eingeben");
        // A four-character key must be rejected with the invalid-input message before the real key
        // is accepted.
        game.Set("Zugangsschlüssel:", "1234");
        game.Click("Anmelden");
        Assert.Contains("Ungültige Eingabe.", game.Screen);
        game.Set("Zugangsschlüssel:", key);
        game.Click("Anmelden");
        game.WaitFor("Abmelden");
        Assert.Contains("Anna", game.Screen);
    }
}
