/*
 * Test harness for online play. TestServer starts the server in-process on a loopback port and
 * gives the host mapping that redirects the game's server hosts to it. Opponent is an HTTP client
 * that registers a player and posts actions to the server API, while OnlineSteps wraps common UI
 * sequences. Opponent keeps the token, current room and last state version from replies. Command
 * therefore fetches state first so that it sends the current version, and Turn and Board read only
 * the last reply that carried a version.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using SimpleBackgammon.Tests.Game;
using Xunit;

namespace SimpleBackgammon.Tests.Online;

/// <summary>The stand-in server on a free local port, and the host mapping that sends the game there.</summary>
public sealed class TestServer : IDisposable
{
    public readonly int Port = FreePort();
    readonly WebApplication app;
    public TestServer() { app = BgServer.Server.Start(Port); }
    public string Hosts => $"bgserver.example=http://127.0.0.1:{Port},www.bgserver.example=http://127.0.0.1:{Port}";
    /// <summary>
    /// Binding a listener to port 0 lets the OS choose a free port, which is read and then released
    /// for the server to bind.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    /// <summary>
    /// Blocks until the server has stopped.
    /// </summary>
    public void Dispose() => app.StopAsync().GetAwaiter().GetResult();
}

/// <summary>A second player who talks to the server directly, as the other game would.</summary>
public sealed class Opponent
{
    /// <summary>
    /// One HttpClient is shared by all opponents and reused for every request.
    /// </summary>
    static readonly HttpClient http = new();
    readonly TestServer server;
    public string Token, Id, Code, Room;
    public int Version;
    public JsonObject Last;

    public Opponent(TestServer server, string name = "Bruno")
    {
        this.server = server;
        var r = Call("register", new JsonObject { ["name"] = name, ["avatar"] = "", ["language"] = "de" });
        Token = (string)r["token"]; Id = (string)r["profile"]["id"]; Code = (string)r["profile"]["code"];
    }

    public JsonObject Call(string action, JsonObject fields = null, bool ok = true)
    {
        fields ??= new JsonObject();
        fields["action"] = action;
        // The token is sent only once registration has set it, so the register call itself goes
        // out without one.
        if (Token != null) fields["accessToken"] = Token;
        var response = http.PostAsync($"http://127.0.0.1:{server.Port}/bg/server/api.php", new StringContent(fields.ToJsonString(), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
        var reply = (JsonObject)JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        // ok set to false lets a test inspect an error reply without failing. The body is parsed
        // before the check, so a failure message includes the reply.
        if (ok) Assert.True(response.IsSuccessStatusCode, action + ": " + reply.ToJsonString());
        // Any reply naming a room updates Room, and any reply with a version becomes Last, which
        // Turn and Board read.
        if (reply["roomId"] is JsonNode room) Room = (string)room;
        if (reply["version"] is JsonNode version) { Version = (int)version; Last = reply; }
        return reply;
    }

    public JsonObject State() => Call("state", new JsonObject { ["roomId"] = Room });
    public JsonObject Command(string action, JsonObject fields = null)
    {
        // Fetching state first refreshes Version, so each command carries the version the server
        // last reported.
        State();
        fields ??= new JsonObject();
        fields["roomId"] = Room; fields["version"] = Version;
        return Call(action, fields);
    }
    public int Turn => (int)Last["state"]["board"]["turn"];

    public SimpleBackgammon.Core.Board Board
    {
        get
        {
            var b = Last["state"]["board"];
            int[] Ints(string key) => b[key].AsArray().Select(n => (int)n).ToArray();
            return new SimpleBackgammon.Core.Board { Points = Ints("points"), Dice = Ints("dice"), Roll = Ints("roll"), WhiteBar = (int)b["bar"]["w"], BlackBar = (int)b["bar"]["b"],
                WhiteOff = (int)b["off"]["w"], BlackOff = (int)b["off"]["b"], Turn = (int)b["turn"], Winner = (int)b["winner"], Rolled = (bool)b["rolled"] };
        }
    }

    /// <summary>Rolls, plays the first legal move until none is left and ends the turn.</summary>
    public void PlayTurn()
    {
        Command("roll");
        // Legal moves are recomputed from the refreshed Board after each move. A from of -1 is
        // sent as "bar" and a to of 24 as "off".
        for (var legal = SimpleBackgammon.Core.Rules.Legal(Board); legal.Count > 0; legal = SimpleBackgammon.Core.Rules.Legal(Board))
            Command("move", new JsonObject { ["from"] = legal[0].From == -1 ? "bar" : legal[0].From, ["to"] = legal[0].To == 24 ? "off" : legal[0].To, ["die"] = legal[0].Die });
        // The turn is ended only if the board still shows the opponent's side (-1) to move.
        if (Board.Turn == -1) Command("end");
    }
}

public static class OnlineSteps
{
    /// <summary>A new user's onboarding: country, display size, a new account, the lobby.</summary>
    public static GameSession NewPlayer(TestServer server, string name = "Anna")
    {
        var game = new GameSession(webHosts: server.Hosts);
        game.Click("DE");
        game.Click("Weiter");
        game.Click("Neues Konto anlegen");
        game.Set("Profilname", name);
        game.Click("Konto anlegen");
        game.WaitFor("Spieler-ID-Datei erstellt");
        game.Click("Weiter");
        game.WaitFor("Abmelden");
        return game;
    }

    /// <summary>Back offline through the bots tab, leaving the new-game dialog unchanged.</summary>
    public static void GoOffline(GameSession game)
    {
        game.Click("BOTs");
        game.WaitFor("Spiel starten: 2 lokale Spieler");
        game.Click("Spiel starten: 2 lokale Spieler");
        game.WaitFor("Neues Spiel –");
        game.Click("Abbrechen");
    }

    /// <summary>The player creates a public room in the lobby and the opponent joins it: the player is White.</summary>
    public static Opponent StartMatch(TestServer server, GameSession game, int target = 5, params string[] rules)
    {
        game.Click("Wartende Partien");
        game.WaitFor("Partie erstellen");
        // The target-score field is found by its default value "5".
        game.Set("5", target.ToString());
        foreach (var rule in rules) game.Click("[ ] " + rule);
        game.Click("Partie erstellen", 1);
        game.WaitFor("Wartende Partien (1)");
        var bruno = new Opponent(server);
        // The new opponent sees exactly one room, which it joins publicly. The roll button
        // appearing means the match screen is ready.
        var room = bruno.Call("lobby")["rooms"].AsArray().Single();
        bruno.Call("joinPublic", new JsonObject { ["roomId"] = (string)room["id"] });
        game.WaitFor("Bruno");
        game.WaitUntil(() => game.Shows("Würfeln"), "the match to start");
        return bruno;
    }
}
