/*
 * Exercises the online lobby through the UI. It covers the tabs for players, bots, help,
 * tournaments, and waiting and running rooms, and the room flows: creating, joining by link, code
 * or list, cancelling, matchmaking search, challenges and watching. Each test starts a local
 * server with a freshly onboarded player. Opponent instances then call the server API directly to
 * create, join or challenge, and the tests wait until the UI reflects the change. Tests that need
 * a clean room list start a second server with a second player, so earlier rooms cannot interfere.
 */
using System.Linq;
using System.Text.Json.Nodes;
using SimpleBackgammon.Tests.Game;
using UnityEngine;
using Xunit;

namespace SimpleBackgammon.Tests.Online;

public class LobbyTests
{
    [Fact]
    public void TabsListPlayersBotsRoomsHelpAndTournamentsAsTheServerChanges()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        var bruno = new Opponent(server, "Bruno");
        game.WaitFor("Bruno");
        game.Click("BOTs");
        game.WaitFor("Spiel starten: Anfänger");
        game.Click("Hilfe");
        game.WaitFor("Lobby-Reiter");
        game.Click("Turniere");
        game.WaitFor("Turniere folgen in einer späteren Version.");
        game.Click("Wartende Partien");
        game.WaitFor("Keine Partien");
        // An opponent creates a public room over the API. The waiting tab's count changes only
        // after the game refreshes, hence WaitFor rather than an immediate check.
        bruno.Call("create", new JsonObject { ["target"] = 3, ["private"] = false, ["jacoby"] = true });
        game.WaitFor("Wartende Partien (1)");
        Assert.Contains("Öffentlich", game.Screen);
        // A second opponent joining the room moves it from the waiting list to the running list,
        // where a watch button is offered.
        new Opponent(server, "Carl").Call("joinPublic", new JsonObject { ["roomId"] = bruno.Room });
        game.WaitFor("Laufende Partien (1)");
        game.Click("Laufende Partien");
        game.WaitFor("Carl");
        Assert.Contains("Zuschauen", game.Screen);
    }
}

public class RoomTests
{
    /// <summary>
    /// Opens the waiting-rooms tab and waits for its create button, so that later Set and Click
    /// calls find the form.
    /// </summary>
    static void WaitingTab(GameSession game) { game.Click("Wartende Partien"); game.WaitFor("Partie erstellen"); }

    [Fact]
    public void CreateAPrivateRoomWithRulesCopyItsLinkAndTheOpponentJoinsByIt()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        WaitingTab(game);
        // The target-score field is found by its default value "5" and set to 3.
        game.Set("5", "3");
        game.Click("[ ] Privat");
        game.Click("[ ] Beaver / Raccoon");
        game.Click("Partie erstellen", 1);
        game.WaitFor("Einladungslink kopieren");
        game.Click("Einladungslink kopieren");
        var link = Player.Command("clipboard").Trim();
        // The invite link must end in a 48-character hex code, and Protocol.Invitation must
        // extract exactly that code from the full link. The opponent uses the same code to peek at
        // the rules and to join.
        Assert.Matches("^https://callaza.example/bg/#invite=[0-9a-f]{48}$", link);
        Assert.Equal(link[^48..], SimpleBackgammon.Online.Protocol.Invitation(link));
        var bruno = new Opponent(server);
        var rules = bruno.Call("peekInvite", new JsonObject { ["invite"] = link[^48..] });
        // The rules read back must match the form: target 3 and beavers on, while jacoby is off
        // because its box was left unticked.
        Assert.Equal((3, true, false), ((int)rules["target"], (bool)rules["beavers"], (bool)rules["jacoby"]));
        bruno.Call("join", new JsonObject { ["invite"] = link[^48..] });
        game.WaitFor("Bruno");
        // "0|3" appears once the match to 3 is under way.
        Assert.Contains("0|3", game.Screen);
    }

    [Fact]
    public void JoinByLinkOrBareCodeShowsTheRulesFirstAndAPublicRoomFromTheList()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        var bruno = new Opponent(server);
        var invite = (string)bruno.Call("create", new JsonObject { ["target"] = 7, ["private"] = true, ["holland"] = true })["invite"];
        WaitingTab(game);
        game.Click("▸ Mit Einladung beitreten");
        // A full link is accepted, and the room's special rules are shown for confirmation before
        // joining. Cancelling at that point returns to the lobby.
        game.Set("Einladungslink oder Code", "https://callaza.example/bg/#invite=" + invite);
        game.Click("Beitreten");
        game.WaitFor("Sonderregeln dieser Partie");
        Assert.Contains("✓ Holland-Regel", game.Screen);
        game.Click("Abbrechen");
        WaitingTab(game);
        game.Click("▸ Mit Einladung beitreten");
        // An unparseable input gives the invalid-link error, while the bare 48-character code
        // alone is accepted just like the link.
        game.Set("Einladungslink oder Code", "nonsense");
        game.Click("Beitreten");
        game.WaitFor("Ungültiger Einladungslink oder Code.");
        game.Set("Einladungslink oder Code", invite);
        game.Click("Beitreten");
        game.WaitFor("Sonderregeln dieser Partie");
        game.Click("Beitreten");
        game.WaitFor("0|7");

        // A separate server keeps the public-room check free of the private room joined above.
        using var second = new TestServer();
        using var other = OnlineSteps.NewPlayer(second, "Dora");
        var carl = new Opponent(second, "Carl");
        carl.Call("create", new JsonObject { ["target"] = 5, ["private"] = false });
        WaitingTab(other);
        other.WaitFor("Carl");
        // With one public room listed, the single join button joins it, and the stop button
        // appearing shows the match screen is open.
        other.Click("Beitreten");
        other.WaitFor("⏹");
    }

    [Fact]
    public void CancelAnOwnWaitingRoomAndAFindSearch()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        WaitingTab(game);
        // A room with default options is created and then cancelled, so the waiting count goes
        // from 1 to 0.
        game.Click("Partie erstellen", 1);
        game.WaitFor("Wartende Partien (1)");
        game.Click("Abbrechen");
        game.WaitFor("Wartende Partien (0)");
        game.Click("▸ Gegner suchen");
        game.Click("Suche starten");
        game.WaitFor("Suche nach einem Gegner");
        game.Click("▸ Gegner suchen");
        game.Click("Suche abbrechen");
        // WaitUntil is used instead of an assertion because the search line disappears only once
        // the screen updates after the cancel.
        game.WaitUntil(() => !game.Screen.Contains("Suche nach einem Gegner"), "the search to stop");
        game.Click("▸ Gegner suchen");
        game.Click("Suche starten");
        game.WaitFor("Suche nach einem Gegner");
        var bruno = new Opponent(server);
        bruno.Call("find", new JsonObject { ["target"] = 5 });
        // A find with target 5 from the opponent pairs with the player's running search. The
        // longer 30-second timeout leaves time for the match to be made.
        game.WaitFor("⏹", seconds: 30);
    }

    [Fact]
    public void ChallengeAPlayerFromTheListWhoJoinsTheInvitation()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        var bruno = new Opponent(server);
        game.Click("Spieler");
        game.WaitFor("Bruno");
        game.Click("Herausfordern");
        game.WaitFor("Herausfordern · Bruno");
        game.Click("Öffentlich");
        // The opponent sees exactly one room, flagged as an invitation to them, and joins it
        // privately by its id.
        var room = bruno.Call("lobby")["rooms"].AsArray().Single();
        Assert.True((bool)room["invited"]);
        bruno.Call("joinPrivate", new JsonObject { ["roomId"] = (string)room["id"] });
        // The match is on screen once the opponent's name is shown and the lobby's logout button
        // is gone.
        game.WaitUntil(() => game.Shows("Bruno") && !game.Shows("Abmelden"), "the match");
    }

    [Fact]
    public void AChallengedPlayerSeesTheBannerAndJoinsAndARunningRoomCanBeWatched()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        var bruno = new Opponent(server);
        // A throwaway client reads the lobby to find this player's id, which the challenge call
        // needs.
        var id = (string)new Opponent(server, "x").Call("lobby")["players"].AsArray().First(p => (string)p["name"] == "Anna")["id"];
        bruno.Call("challenge", new JsonObject { ["opponentId"] = id, ["targetScore"] = 3, ["trainingMode"] = false });
        game.WaitFor("fordert dich zu einer Partie heraus");
        game.Click("Bruno fordert dich");
        game.WaitFor("Beitreten");
        game.Click("Beitreten");
        game.WaitFor("0|3");

        using var second = new TestServer();
        using var watcher = OnlineSteps.NewPlayer(second, "Dora");
        var carl = new Opponent(second, "Carl");
        carl.Call("create", new JsonObject { ["target"] = 5, ["private"] = false });
        // Another opponent joins the public room, so it appears under running rooms for the
        // watcher.
        new Opponent(second, "Emil").Call("joinPublic", new JsonObject { ["roomId"] = carl.Room });
        watcher.Click("Laufende Partien");
        watcher.WaitFor("Zuschauen");
        watcher.Click("Zuschauen");
        // Watching shows a return-to-lobby button along with the players' names, and pressing it
        // brings the logout button back.
        watcher.WaitFor("Zur Lobby");
        watcher.WaitFor("Carl");
        watcher.Click("Zur Lobby");
        watcher.WaitFor("Abmelden");
    }
}
