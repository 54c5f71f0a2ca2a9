/*
 * Defines the JSON shapes exchanged with the game server and the checks that turn them into core
 * game objects. Reply is the response envelope. Its CheckedMatch validates the room fields, then
 * RemoteState.ToMatch and RemoteBoard.ToBoard convert the nested state, throwing FormatException
 * on a missing or unknown part. Protocol holds the endpoint, the hex check used for tokens, room
 * IDs and invites, parsing of invitation input, move-point encoding, and the mapping of HTTP
 * status and server codes to error keys.
 */
using System;
using System.Text.RegularExpressions;
using SimpleBackgammon.Core;
using Match = SimpleBackgammon.Core.Match;

namespace SimpleBackgammon.Online {
/// <summary>
/// ToBoard copies w into the White fields and b into the Black fields.
/// </summary>
[Serializable] public sealed class Pair { public int w; public int b; }

[Serializable]
public sealed class RemoteBoard {
    public int[] points;
    public int[] dice;
    public int[] roll;
    public Pair bar;
    public Pair off;
    public int turn;
    public int winner;
    public bool rolled;

    /// <summary>
    /// The arrays are assigned by reference, not copied, so the Board shares them with this object;
    /// only the two counter pairs are checked for null.
    /// </summary>
    public Board ToBoard() {
        if (bar == null || off == null) throw new FormatException("Missing board counters.");
        return new Board {
            Points = points, Dice = dice, Roll = roll,
            WhiteBar = bar.w, BlackBar = bar.b,
            WhiteOff = off.w, BlackOff = off.b,
            Turn = turn, Winner = winner, Rolled = rolled
        };
    }
}

[Serializable]
public sealed class RemoteOffer {
    public string kind;
    public int from;
    public int level;
    public int chain;
}

[Serializable]
public sealed class Clock {
    public Pair strikes;
    public int actor;
    public long since;
}

[Serializable]
public sealed class RemoteState {
    public RemoteBoard board;
    public Pair scores;
    public int target;
    public int round;
    public int cube;
    public int owner;
    public int winner;
    public bool crawford;
    public bool crawfordUsed;
    public RemoteOffer offer;
    public Clock discipline;
    public long roundEnded;
    public bool jacoby;
    public bool holland;
    public bool beavers;
    public bool hollandActive;
    public Pair rolls;

    public Match ToMatch() {
        if (board == null || scores == null) throw new FormatException("Missing server state.");
        Offer checkedOffer = null;
        // An offer whose from is 0 counts as no offer. Only the kinds "cube" and "resign" are
        // accepted, mapped to Double and Resignation.
        if (offer != null && offer.from != 0) {
            if (offer.kind != "cube" && offer.kind != "resign") throw new FormatException("Unknown offer.");
            var kind = offer.kind == "cube" ? OfferKind.Double : OfferKind.Resignation;
            checkedOffer = new Offer(kind, offer.from, offer.level, offer.chain);
        }
        // A missing rolls pair is read as zero rolls for both sides.
        return Match.FromOnline(board.ToBoard(), target, scores.w, scores.b, round,
            cube, owner, winner, crawford, crawfordUsed, checkedOffer, jacoby, holland, beavers,
            rolls?.w ?? 0, rolls?.b ?? 0, hollandActive);
    }
}

[Serializable]
public sealed class Profile {
    public string id;
    public string code;
    public string name;
    public string avatar;
    public string language;
    public string watchRoom;
    public string country;
    public string status;
    public long bannedUntil;
    public int reliabilityGames;
    public bool playing;
    public bool idShared;
    public bool idVisible;
    public float elo;
    public float reliability;
    public float pr;
    public int prDecisions;
    public bool tournamentsEnabled = true;
}

[Serializable]
public sealed class Room {
    public string id;
    public bool @private;
    public bool own;
    public bool invited;
    public bool waiting;
    public long createdAt;
    public Profile[] players;
    public int target;
    public int spectators;
    public Pair scores;
    public bool jacoby;
    public bool holland;
    public bool beavers;
}

[Serializable]
public sealed class Closed {
    public string player;
    public long ended;
}

[Serializable]
public sealed class EloSide {
    public float before;
    public float after;
}

[Serializable]
public sealed class EloChange {
    public EloSide white;
    public EloSide black;
}

[Serializable]
public sealed class PrSide {
    public float pr;
    public int decisions;
}

[Serializable]
public sealed class PrChange {
    public PrSide white;
    public PrSide black;
}

[Serializable]
public sealed class Reply {
    public string error;
    public string code;
    public string token;
    public string roomId;
    public string invite;
    public string whiteId;
    public string blackId;
    public string opponentStatus;
    public string creatorName;
    public int version;
    public int player;
    public int target;
    public bool waiting;
    public bool canUndo;
    public bool spectating;
    public bool @private;
    public bool ended;
    public bool left;
    public bool cancelled;
    public bool jacoby;
    public bool holland;
    public bool beavers;
    public long serverTime;
    public long bannedUntil;
    public Profile profile;
    public Profile[] profiles;
    public Profile[] players;
    public Room[] rooms;
    public Closed closed;
    public bool eloChanged;
    public EloChange eloChange;
    public bool prChanged;
    public PrChange prChange;
    public RemoteState state;

    /// <summary>
    /// A closed marker without a player name is treated as not closed.
    /// </summary>
    public bool IsClosed => closed != null && !String.IsNullOrEmpty(closed.player);

    public Match CheckedMatch() {
        // Requires a 32-character hex room ID, a version of at least 1, a player of -1, 0 or 1,
        // and a state before converting; a spectator must also report player 0.
        if (!Protocol.Hex(roomId, 32) || version < 1 || player < -1 || player > 1 || state == null)
            throw new FormatException("Invalid room envelope.");
        if (spectating && player != 0) throw new FormatException("Invalid spectator identity.");
        return state.ToMatch();
    }
}

public static class Protocol {
    public const string Endpoint = "https://callaza.example/bg/server/api.php";

    /// <summary>
    /// True only for exactly length characters from 0-9 and a-f. Uppercase fails, and \A and \z
    /// anchor the whole string, so a trailing newline is rejected too.
    /// </summary>
    public static bool Hex(string value, int length) =>
        value != null && value.Length == length && Regex.IsMatch(value, @"\A[a-f0-9]+\z");

    /// <summary>
    /// Accepts a bare 48-character hex code, or an https link on one of the two allowed hosts that
    /// carries an invite or join parameter. For example, a link ending in ?join= followed by 48 hex
    /// characters returns those characters. Anything else returns null.
    /// </summary>
    public static string Invitation(string input) {
        input = (input ?? "").Trim();
        if (Hex(input, 48)) return input;
        Uri uri;
        if (!Uri.TryCreate(input, UriKind.Absolute, out uri) ||
            uri.Scheme != "https" ||
            (uri.Host != "callaza.example" && uri.Host != "www.callaza.example")) return null;
        // Query and fragment are joined with & so that both are scanned in one pass; a part with
        // more than one '=' splits into more than two pieces and is skipped.
        var parts = (uri.Query.TrimStart('?') + "&" + uri.Fragment.TrimStart('#')).Split('&');
        foreach (var part in parts) {
            var pair = part.Split('=');
            if (pair.Length == 2 && (pair[0] == "invite" || pair[0] == "join") && Hex(pair[1], 48))
                return pair[1];
        }
        return null;
    }

    /// <summary>
    /// Encodes a move end for the server: the bar sentinel only as a source, the off sentinel only
    /// as a destination, and any other value as the plain number.
    /// </summary>
    public static object Point(int value, bool from) {
        if (from && value == Move.Bar) return "bar";
        if (!from && value == Move.Off) return "off";
        return value;
    }

    /// <summary>
    /// Order matters. 401, 409 and 429 win over any code, the profile limit code wins over 5xx, and
    /// server errors are checked before 404 and 403; status 500 with code PROFILE_IP_LIMIT gives
    /// profileLimit. Anything unmatched maps to invalid.
    /// </summary>
    public static string ErrorKey(long status, string code, string error) {
        if (status == 401) return "accountNeeded";
        if (status == 409) return "conflict";
        if (status == 429) return "rate";
        if (code == "PROFILE_IP_LIMIT") return "profileLimit";
        if (status >= 500 || code == "SERVER_ERROR") return "requestFailed";
        if (status == 404) return "notFound";
        if (status == 403) return "denied";
        return "invalid";
    }
}
}
