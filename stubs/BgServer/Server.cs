// A stand-in for the game's server: keeps profiles and rooms in memory and answers every action
// the game sends with the Reply JSON of OnlineProtocol.cs. Rooms are played by the rules library's
// Match; every room command is checked against the room's version.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SimpleBackgammon.Core;

namespace BgServer;

sealed class Failure : Exception
{
    public readonly int Status; public readonly string Code;
    public Failure(int status, string code, string message) : base(message) { Status = status; Code = code; }
}

sealed class Player
{
    public string Id, Code, Name, Avatar, Language, Country = "", Token;
    public bool IdVisible;
    public double Elo = 1500;
    public long SeenAt;
}

sealed class Room
{
    public string Id, Invite, Creator, Recipient, White, Black;
    public bool Private, Jacoby, Holland, Beavers, WhiteShares, BlackShares, EloDone;
    public int Target, Version = 1;
    public long CreatedAt, RoundEnded, TurnSince;
    public Match Match;
    public string ClosedBy; public long ClosedAt;
    public JsonObject EloChange;
    public readonly HashSet<string> Watchers = new();
    public bool Waiting => Black == null;
    public int Seat(string id) => id == White ? 1 : id == Black ? -1 : 0;
}

sealed class Search { public int Target; public string Opponent; public bool Jacoby, Holland, Beavers; }

public sealed class Server
{
    // Each server keeps its own players and rooms.
    readonly object gate = new();
    readonly Dictionary<string, Player> players = new();
    readonly Dictionary<string, Room> rooms = new();
    readonly Dictionary<string, Search> searches = new();
    readonly Random dice = new();

    public static WebApplication Start(int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.MapGet("/bg/FLAG-ICONS-LICENSE.txt", () => "Flag icons: placeholder licence text of the stand-in server.\n");
        app.MapPost("/bg/server/api.php", new Server().Handle);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static string Hex(int length) => Convert.ToHexString(RandomNumberGenerator.GetBytes(length / 2)).ToLowerInvariant();

    async Task Handle(HttpContext context)
    {
        JsonObject reply; int status = 200;
        try
        {
            var body = JsonNode.Parse(await new System.IO.StreamReader(context.Request.Body).ReadToEndAsync()) as JsonObject ?? throw new Failure(400, "BAD_REQUEST", "Ungültige Anfrage.");
            lock (gate) reply = Answer(body);
        }
        catch (Failure f) { status = f.Status; reply = new JsonObject { ["error"] = f.Message, ["code"] = f.Code }; }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or InvalidCastException)
        { status = 400; reply = new JsonObject { ["error"] = e.Message, ["code"] = "INVALID" }; }
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(reply.ToJsonString());
    }

    static string Text(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;
    static bool Flag(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue(out bool x) && x;
    static int Number(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue(out int x) ? x : 0;

    JsonObject Answer(JsonObject b)
    {
        var action = Text(b, "action");
        if (action == "register") return Register(b);
        var me = players.Values.FirstOrDefault(p => p.Token == Text(b, "accessToken")) ?? throw new Failure(401, "AUTH", "Profilzugang ungültig.");
        me.SeenAt = Now;
        switch (action)
        {
            case "me": return new JsonObject { ["profile"] = Profile(me) };
            case "profile":
                me.Name = Name(b); me.Avatar = Text(b, "avatar") ?? me.Avatar; me.Language = Text(b, "language") ?? me.Language; me.Country = Text(b, "country") ?? me.Country;
                return new JsonObject { ["profile"] = Profile(me) };
            case "idVisibility": me.IdVisible = Flag(b, "accept"); return new JsonObject { ["profile"] = Profile(me) };
            case "country": me.Country = Text(b, "country") ?? ""; return new JsonObject { ["profile"] = Profile(me) };
            case "lobby": return Lobby(me);
            case "create": return Create(me, Number(b, "target"), Flag(b, "private"), Flag(b, "jacoby"), Flag(b, "holland"), Flag(b, "beavers"), Text(b, "recipient"));
            case "challenge":
                var opponent = players.GetValueOrDefault(Text(b, "opponentId") ?? "") ?? throw new Failure(404, "NOT_FOUND", "Spieler nicht gefunden.");
                return Create(me, Number(b, "targetScore"), Flag(b, "trainingMode"), Flag(b, "jacoby"), Flag(b, "holland"), Flag(b, "beavers"), opponent.Id);
            case "peekInvite":
                {
                    var room = ByInvite(b);
                    return new JsonObject { ["target"] = room.Target, ["jacoby"] = room.Jacoby, ["holland"] = room.Holland, ["beavers"] = room.Beavers, ["creatorName"] = players[room.Creator].Name };
                }
            case "join": return Join(me, ByInvite(b));
            case "joinPublic":
            case "joinPrivate":
                {
                    var room = Find(b);
                    if (room.Private && room.Recipient != me.Id) throw new Failure(403, "DENIED", "Kein Zugriff auf diese Partie.");
                    return Join(me, room);
                }
            case "find": return FindMatch(me, b);
            case "poll":
                {
                    var room = Playing(me.Id);
                    return room == null ? new JsonObject() : new JsonObject { ["roomId"] = room.Id };
                }
            case "cancel": searches.Remove(me.Id); return new JsonObject { ["cancelled"] = true };
            case "cancelRoom":
                {
                    var room = Find(b);
                    if (room.Creator != me.Id || !room.Waiting) throw new Failure(403, "DENIED", "Nicht erlaubt.");
                    rooms.Remove(room.Id); return new JsonObject { ["cancelled"] = true };
                }
            case "state": return State(Find(b), me, false);
            case "watch":
                {
                    var room = Find(b);
                    if (room.Private) throw new Failure(403, "DENIED", "Private Partien erlauben keine Zuschauer.");
                    room.Watchers.Add(me.Id); return State(room, me, true);
                }
            case "unwatch": Find(b).Watchers.Remove(me.Id); return new JsonObject { ["left"] = true };
            case "abort":
                {
                    var room = Find(b);
                    if (room.Seat(me.Id) == 0 && room.Creator != me.Id) throw new Failure(403, "DENIED", "Kein Zugriff auf diese Partie.");
                    if (room.Waiting) rooms.Remove(room.Id); else if (room.ClosedBy == null && room.Match.Winner == 0) { room.ClosedBy = me.Name; room.ClosedAt = Now; room.Version++; }
                    return new JsonObject { ["ended"] = true };
                }
            default: return Command(me, action, b);
        }
    }

    string Name(JsonObject b) { var name = Text(b, "name")?.Trim(); return string.IsNullOrEmpty(name) || name.Length > 30 ? throw new Failure(400, "NAME", "Bitte einen Profilnamen eingeben.") : name; }

    JsonObject Register(JsonObject b)
    {
        var me = new Player { Id = Hex(32), Code = "SB-" + Hex(6).ToUpperInvariant(), Name = Name(b), Avatar = Text(b, "avatar") ?? "", Language = Text(b, "language") ?? "de", Country = Text(b, "country") ?? "", Token = Hex(64), SeenAt = Now };
        players[me.Id] = me;
        return new JsonObject { ["profile"] = Profile(me), ["token"] = me.Token };
    }

    Room Find(JsonObject b) => rooms.GetValueOrDefault(Text(b, "roomId") ?? "") ?? throw new Failure(404, "NOT_FOUND", "Partie nicht gefunden.");
    Room ByInvite(JsonObject b) => rooms.Values.FirstOrDefault(r => r.Invite == Text(b, "invite") && r.Waiting) ?? throw new Failure(404, "NOT_FOUND", "Einladung nicht gefunden.");
    Room Playing(string id) => rooms.Values.FirstOrDefault(r => !r.Waiting && r.ClosedBy == null && r.Match.Winner == 0 && r.Seat(id) != 0);
    Room RoomOf(string id) => rooms.Values.FirstOrDefault(r => r.ClosedBy == null && (r.Waiting ? r.Creator == id : r.Match.Winner == 0 && r.Seat(id) != 0));

    JsonObject Profile(Player p, Room room = null)
    {
        var playing = Playing(p.Id);
        bool invited = rooms.Values.Any(r => r.Waiting && r.Recipient == p.Id);
        return new JsonObject
        {
            ["id"] = p.Id, ["code"] = p.Code, ["name"] = p.Name, ["avatar"] = p.Avatar, ["language"] = p.Language, ["country"] = p.Country,
            ["idVisible"] = p.IdVisible, ["idShared"] = room != null && (room.Seat(p.Id) == 1 ? room.WhiteShares : room.Seat(p.Id) == -1 && room.BlackShares),
            ["elo"] = Math.Round(p.Elo, 1), ["playing"] = playing != null, ["watchRoom"] = playing is { Private: false } ? playing.Id : null,
            ["status"] = playing != null ? (playing.Private ? "private" : "public") : invited ? "invited" : "available",
        };
    }

    JsonObject Lobby(Player me)
    {
        var list = new JsonArray();
        foreach (var r in rooms.Values.Where(r => r.ClosedBy == null && (r.Waiting || r.Match.Winner == 0) && (!r.Private || r.Creator == me.Id || r.Recipient == me.Id || r.Seat(me.Id) != 0)))
            list.Add(new JsonObject
            {
                ["id"] = r.Id, ["private"] = r.Private, ["own"] = r.Creator == me.Id || r.Seat(me.Id) != 0, ["invited"] = r.Recipient == me.Id && r.Waiting,
                ["waiting"] = r.Waiting, ["createdAt"] = r.CreatedAt, ["target"] = r.Target, ["jacoby"] = r.Jacoby, ["holland"] = r.Holland, ["beavers"] = r.Beavers,
                ["players"] = new JsonArray(new[] { r.White, r.Black }.Where(id => id != null).Select(id => (JsonNode)Profile(players[id])).ToArray()),
                ["scores"] = Pair(r.Match?.WhiteScore ?? 0, r.Match?.BlackScore ?? 0), ["spectators"] = r.Watchers.Count,
            });
        var online = players.Values.Where(p => Now - p.SeenAt < 60).Select(p => (JsonNode)Profile(p)).ToArray();
        return new JsonObject { ["players"] = new JsonArray(online), ["rooms"] = list, ["serverTime"] = Now };
    }

    JsonObject Create(Player me, int target, bool isPrivate, bool jacoby, bool holland, bool beavers, string recipient)
    {
        if (target < 1 || target > 99) throw new Failure(400, "TARGET", "Ungültige Punktzahl.");
        if (RoomOf(me.Id) != null) throw new Failure(409, "IN_ROOM", "Du bist bereits in einer Partie.");
        var room = new Room { Id = Hex(32), Invite = Hex(48), Creator = me.Id, White = me.Id, Recipient = recipient, Private = isPrivate, Target = target, Jacoby = jacoby, Holland = holland, Beavers = beavers, CreatedAt = Now };
        rooms[room.Id] = room;
        return new JsonObject { ["roomId"] = room.Id, ["invite"] = room.Invite, ["waiting"] = true };
    }

    JsonObject Join(Player me, Room room)
    {
        if (!room.Waiting || room.ClosedBy != null) throw new Failure(409, "STARTED", "Die Partie hat bereits begonnen.");
        if (room.Creator == me.Id) throw new Failure(400, "OWN", "Das ist deine eigene Partie.");
        if (RoomOf(me.Id) != null) throw new Failure(409, "IN_ROOM", "Du bist bereits in einer Partie.");
        room.Black = me.Id; room.Match = Match.Start(room.Target, room.Jacoby, room.Holland, room.Beavers); room.TurnSince = Now; room.Version++;
        searches.Remove(me.Id); searches.Remove(room.White);
        return new JsonObject { ["roomId"] = room.Id };
    }

    JsonObject FindMatch(Player me, JsonObject b)
    {
        var wanted = new Search { Target = Number(b, "target"), Opponent = Text(b, "opponent"), Jacoby = Flag(b, "jacoby"), Holland = Flag(b, "holland"), Beavers = Flag(b, "beavers") };
        if (wanted.Target < 1 || wanted.Target > 99) throw new Failure(400, "TARGET", "Ungültige Punktzahl.");
        bool Fits(Player other, Search s) => s.Opponent == null || string.Equals(s.Opponent, other.Name, StringComparison.OrdinalIgnoreCase);
        var match = searches.FirstOrDefault(s => s.Key != me.Id && s.Value.Target == wanted.Target && s.Value.Jacoby == wanted.Jacoby && s.Value.Holland == wanted.Holland && s.Value.Beavers == wanted.Beavers
            && Fits(me, s.Value) && Fits(players[s.Key], wanted));
        if (match.Key == null) { searches[me.Id] = wanted; return new JsonObject(); }
        searches.Remove(match.Key);
        var room = new Room { Id = Hex(32), Invite = Hex(48), Creator = match.Key, White = match.Key, Target = wanted.Target, Jacoby = wanted.Jacoby, Holland = wanted.Holland, Beavers = wanted.Beavers, CreatedAt = Now };
        rooms[room.Id] = room;
        return Join(me, room);
    }

    static JsonObject Pair(int w, int b) => new() { ["w"] = w, ["b"] = b };
    static JsonArray Ints(IEnumerable<int> values) => new(values.Select(v => (JsonNode)v).ToArray());

    JsonObject State(Room room, Player me, bool watching)
    {
        int seat = watching ? 0 : room.Seat(me.Id);
        if (seat == 0 && !watching && room.Creator != me.Id && room.Recipient != me.Id) throw new Failure(403, "DENIED", "Kein Zugriff auf diese Partie.");
        var reply = new JsonObject
        {
            ["roomId"] = room.Id, ["version"] = room.Version, ["player"] = room.Waiting && !watching ? 1 : seat, ["waiting"] = room.Waiting, ["private"] = room.Private,
            ["spectating"] = watching, ["whiteId"] = room.White, ["blackId"] = room.Black, ["serverTime"] = Now, ["invite"] = room.Invite, ["target"] = room.Target,
        };
        if (room.ClosedBy != null) reply["closed"] = new JsonObject { ["player"] = room.ClosedBy, ["ended"] = room.ClosedAt };
        var m = room.Match ?? Match.Start(room.Target, room.Jacoby, room.Holland, room.Beavers);
        reply["canUndo"] = seat != 0 && m.Board.Turn == seat && m.CanUndo;
        reply["profiles"] = new JsonArray(new[] { room.White, room.Black }.Where(id => id != null).Select(id => (JsonNode)Profile(players[id], room)).ToArray());
        var other = players.GetValueOrDefault((seat == 1 ? room.Black : room.White) ?? "");
        reply["opponentStatus"] = other == null ? "waiting" : Now - other.SeenAt > 30 ? "offline" : "online";
        if (room.EloChange != null) { reply["eloChanged"] = true; reply["eloChange"] = room.EloChange.DeepClone(); }
        var b = m.Board;
        reply["state"] = new JsonObject
        {
            ["board"] = new JsonObject { ["points"] = Ints(b.Points), ["dice"] = Ints(b.Dice), ["roll"] = Ints(b.Roll), ["bar"] = Pair(b.WhiteBar, b.BlackBar), ["off"] = Pair(b.WhiteOff, b.BlackOff), ["turn"] = b.Turn, ["winner"] = b.Winner, ["rolled"] = b.Rolled },
            ["scores"] = Pair(m.WhiteScore, m.BlackScore), ["target"] = m.Target, ["round"] = m.Round, ["cube"] = m.Cube, ["owner"] = m.CubeOwner, ["winner"] = m.Winner,
            ["crawford"] = m.Crawford, ["crawfordUsed"] = m.CrawfordUsed, ["roundEnded"] = room.RoundEnded, ["jacoby"] = m.Jacoby, ["holland"] = m.Holland, ["beavers"] = m.Beavers,
            ["hollandActive"] = m.HollandActive, ["rolls"] = Pair(m.WhiteRolls, m.BlackRolls),
            ["offer"] = m.Pending == null ? null : new JsonObject { ["kind"] = m.Pending.Kind == OfferKind.Double ? "cube" : "resign", ["from"] = m.Pending.From, ["level"] = m.Pending.Level, ["chain"] = m.Pending.Chain },
            ["discipline"] = new JsonObject { ["strikes"] = Pair(0, 0), ["actor"] = m.Pending?.From is int from ? -from : b.Turn, ["since"] = room.TurnSince },
        };
        return reply;
    }

    JsonObject Command(Player me, string action, JsonObject b)
    {
        var room = Find(b);
        int seat = room.Seat(me.Id);
        if (seat == 0 || room.Waiting) throw new Failure(403, "DENIED", "Kein Zugriff auf diese Partie.");
        if (room.ClosedBy != null) throw new Failure(409, "CLOSED", "Die Partie wurde beendet.");
        if (Number(b, "version") != room.Version) throw new Failure(409, "STALE", "Der Spielstand hat sich geändert.");
        var m = room.Match; int turn = m.Board.Turn;
        static int Point(JsonNode node, string word, int value) => node is JsonValue v && v.TryGetValue(out string s) ? (s == word ? value : throw new FormatException("Ungültiger Punkt.")) : node.GetValue<int>();
        m = action switch
        {
            "roll" => m.RollDice(seat, dice.Next(1, 7), dice.Next(1, 7)),
            "move" => m.Play(seat, new Move(Point(b["from"], "bar", Move.Bar), Point(b["to"], "off", Move.Off), Number(b, "die"))),
            "undo" => m.Undo(seat),
            "end" => m.EndTurn(seat),
            "double" => m.OfferDouble(seat),
            "answer" => m.Answer(seat, Flag(b, "accept")),
            "beaver" => m.Beaver(seat),
            "resign" => m.OfferResignation(seat, Number(b, "level")),
            "next" => m.NextRound(),
            "shareId" => m,
            _ => throw new Failure(400, "UNKNOWN", "Unbekannte Aktion.")
        };
        if (action == "shareId") { if (seat == 1) room.WhiteShares = Flag(b, "accept"); else room.BlackShares = Flag(b, "accept"); }
        if (m.RoundEnded && !room.Match.RoundEnded) room.RoundEnded = Now;
        if (m.Board.Turn != turn || action == "next") room.TurnSince = Now;
        room.Match = m; room.Version++;
        if (m.Winner != 0 && !room.EloDone) Rate(room);
        return State(room, me, false);
    }

    // Elo with K = 32, once per match.
    void Rate(Room room)
    {
        room.EloDone = true;
        Player white = players[room.White], black = players[room.Black];
        double expected = 1 / (1 + Math.Pow(10, (black.Elo - white.Elo) / 400)), score = room.Match.Winner == 1 ? 1 : 0;
        double w0 = white.Elo, b0 = black.Elo;
        white.Elo = w0 + 32 * (score - expected); black.Elo = b0 - 32 * (score - expected);
        JsonObject Side(double before, double after) => new() { ["before"] = Math.Round(before, 1), ["after"] = Math.Round(after, 1) };
        room.EloChange = new JsonObject { ["white"] = Side(w0, white.Elo), ["black"] = Side(b0, black.Elo) };
    }
}
