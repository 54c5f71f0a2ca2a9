using System;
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
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    public void Dispose() => app.StopAsync().GetAwaiter().GetResult();
}

/// <summary>A second player who talks to the server directly, as the other game would.</summary>
public sealed class Opponent
{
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
        if (Token != null) fields["accessToken"] = Token;
        var response = http.PostAsync($"http://127.0.0.1:{server.Port}/bg/server/api.php", new StringContent(fields.ToJsonString(), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
        var reply = (JsonObject)JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        if (ok) Assert.True(response.IsSuccessStatusCode, action + ": " + reply.ToJsonString());
        if (reply["roomId"] is JsonNode room) Room = (string)room;
        if (reply["version"] is JsonNode version) { Version = (int)version; Last = reply; }
        return reply;
    }

    public JsonObject State() => Call("state", new JsonObject { ["roomId"] = Room });
    public JsonObject Command(string action, JsonObject fields = null)
    {
        State();
        fields ??= new JsonObject();
        fields["roomId"] = Room; fields["version"] = Version;
        return Call(action, fields);
    }
    public int Turn => (int)Last["state"]["board"]["turn"];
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
}
