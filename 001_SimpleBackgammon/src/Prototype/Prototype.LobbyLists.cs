/*
 * Builds the online lobby's tab strip and the list under the active tab from the latest lobby
 * snapshot in onlineLobby. RenderLobbyLists sets the message line and the tab counts, then clears
 * lobbyLists and fills it for one tab: the player directory, bots (through RenderBotsList),
 * waiting rooms, running rooms, a help page or a tournaments placeholder. Row buttons either send
 * requests through SendOnline, with payloads built by Fields, or open a room to play or watch. The
 * rest of the file holds small helpers: O prefixes translation keys with "online.", and a few
 * properties work out mirroring and whether the local player may act in an online match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimpleBackgammon.Core;
using SimpleBackgammon.Online;
using SimpleBackgammon.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace SimpleBackgammon.Prototype
{
    public sealed partial class Prototype : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the lobby content from scratch on every call, and does nothing while the lobby
        /// is hidden or its list container does not exist yet.
        /// </summary>
        private void RenderLobbyLists()
        {
            if (!onlineLobbyVisible || lobbyLists == null)
            {
                return;
            }

            // A pending notice takes precedence over the searching text, and the line is empty
            // when there is neither; an active ban below replaces both.
            lobbyMessage.text = onlineNotice ?? (onlineSearching ? O("searching") : "");
            // One count per tab, in tab order: players, bots, waiting rooms, running rooms, help
            // and tournaments. A negative value means the tab shows no number. For example, five
            // rooms of which three are waiting give "(3)" on tab 2 and "(2)" on tab 3.
            var counts = new[]
            {
                onlineLobby?.players?.Length ?? 0,
                VisibleBotChoices().Count,
                onlineLobby?.rooms?.Count(r => r.waiting) ?? 0,
                onlineLobby?.rooms?.Count(r => !r.waiting) ?? 0,
                -1,
                0
            };
            // Current Unix time in seconds, used for the ban checks and as the fallback clock for
            // room ages.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (lobbyTabLabels != null)
            {
                // The loop is bounded by both lengths, so fewer labels than counts, or the
                // reverse, never indexes past either array.
                for (int index = 0; index < lobbyTabLabels.Length && index < counts.Length; index++)
                {
                    // The help tab's -1 gives a bare label, while zero still shows "(0)".
                    lobbyTabLabels[index].text = counts[index] < 0
                        ? O(LobbyTabKeys[index])
                        : O(LobbyTabKeys[index]) + " (" + counts[index] + ")";
                }
            }

            // An active ban overrides the message set above, and shows its end in local time using
            // the short "g" date and time pattern.
            if (onlineBan > now)
            {
                lobbyMessage.text = O("lobby.25") + " " +
                    DateTimeOffset.FromUnixTimeSeconds(onlineBan).ToLocalTime().ToString("g") + " · " + O("ban.2");
            }

            // Every tab starts from an empty container, including the tabs below that return
            // early.
            lobbyLists.Clear();
            if (lobbyTab == 5)
            {
                lobbyLists.Add(OnlineLabel(O("tournamentsSoon")));
                return;
            }
            if (lobbyTab == 1)
            {
                RenderBotsList();
                return;
            }
            if (lobbyTab == 4)
            {
                // What each lobby element, icon and coloured dot actually does — in the
                // reading order a player meets it.
                var helpBox = new VisualElement();
                // Bases the top margin on helpBox.childCount, so the first heading sits flush and
                // each later section is separated by 14 pixels.
                void HelpHeading(string text)
                {
                    var heading = OnlineLabel(text);
                    heading.style.unityFontStyleAndWeight = FontStyle.Bold;
                    heading.style.marginTop = helpBox.childCount == 0 ? 0 : 14;
                    helpBox.Add(heading);
                }
                // A null icon gives a text-only row, which the column explanations use. The icon
                // is fixed at 18×18 and cannot shrink, so wrapping text never squeezes it.
                void HelpRow(string icon, string text)
                {
                    var row = new VisualElement();
                    row.style.flexDirection = FlexDirection.Row;
                    row.style.alignItems = Align.FlexStart;
                    row.style.marginTop = 4;
                    helpBox.Add(row);
                    if (icon != null)
                    {
                        var picture = LobbyIcon(icon);
                        picture.style.width = 18;
                        picture.style.height = 18;
                        picture.style.marginRight = 8;
                        picture.style.flexShrink = 0;
                        row.Add(picture);
                    }
                    var explanation = OnlineLabel(text);
                    // Normal white space lets long explanations wrap inside the row instead of
                    // overflowing it.
                    explanation.style.whiteSpace = WhiteSpace.Normal;
                    row.Add(explanation);
                }
                // A 10×10 box with a radius of 5 on every corner renders as a filled circle in the
                // colour being explained.
                void HelpDot(Color color, string text)
                {
                    var row = new VisualElement();
                    row.style.flexDirection = FlexDirection.Row;
                    row.style.alignItems = Align.Center;
                    row.style.marginTop = 4;
                    helpBox.Add(row);
                    var dot = new VisualElement();
                    dot.style.width = 10;
                    dot.style.height = 10;
                    dot.style.borderTopLeftRadius = 5;
                    dot.style.borderTopRightRadius = 5;
                    dot.style.borderBottomLeftRadius = 5;
                    dot.style.borderBottomRightRadius = 5;
                    dot.style.backgroundColor = color;
                    dot.style.marginRight = 8;
                    dot.style.flexShrink = 0;
                    row.Add(dot);
                    var explanation = OnlineLabel(text);
                    explanation.style.whiteSpace = WhiteSpace.Normal;
                    row.Add(explanation);
                }
                // The box is attached before it is filled, and the rows added afterwards by the
                // local functions still appear inside it.
                lobbyLists.Add(helpBox);
                HelpHeading(T("Lobby-Reiter"));
                HelpRow("players", O("lobby.2") + ": " + T(
                    "alle gerade angemeldeten Mitspieler. Grüner Punkt = frei für eine Herausforderung."));
                HelpRow("bots", O("bots") + ": " + T(
                    "Computergegner in verschiedenen Spielstärken, jederzeit zum Spielen bereit."));
                HelpRow("hourglass", O("lobby.0") + ": " + T(
                    "offene Verbindungsanfragen, denen noch ein Mitspieler fehlt. Über Einladungslink oder Spielercode beitreten."));
                HelpRow("gamepad", O("lobby.1") + ": " + T(
                    "Partien, die gerade gespielt werden. Bei öffentlichen Partien kannst du zuschauen."));
                HelpRow("trophy", O("tournaments") + ": " + T("folgen in einer späteren Version."));
                HelpHeading(T("Status-Punkte in der Spielerliste"));
                HelpDot(new Color(0.25f, 0.8f, 0.45f), O("statusAvailable") + " – " +
                    T("frei für eine Herausforderung."));
                HelpDot(new Color(0.98f, 0.83f, 0.22f), O("statusInvited") + " – " +
                    T("wartet auf die Antwort zu einer Einladung."));
                HelpDot(new Color(1f, 0.53f, 0.16f), O("statusPublic") + " – " +
                    T("du kannst zuschauen."));
                HelpDot(new Color(0.96f, 0.27f, 0.29f), O("statusPrivate") + " – " +
                    T("keine Zuschauer möglich."));
                HelpHeading(T("Spalten der Spielerliste"));
                HelpRow(null, O("country") + ": " + T("die Länderflagge des Spielers."));
                HelpRow(null, O("elo") + ": " + T(
                    "die Spielstärke-Wertung. Sie steigt nach einem Sieg und sinkt nach einer Niederlage – je höher, desto stärker der Spieler."));
                HelpRow(null, O("pr") + " (Performance Rating): " + T(
                    "misst die Qualität einzelner Entscheidungen, unabhängig vom Spielausgang – wie bei eXtremeGammon gilt: je kleiner, desto besser. Erscheint erst ab 5 gewerteten Entscheidungen, davor „–“."));
                HelpRow(null, O("lobby.32") + " (" + O("lobby.30") + "): " + T(
                    "der Anteil der Partien, die ein Spieler regulär zu Ende gespielt hat statt sie abzubrechen. Erscheint erst ab 3 gewerteten Partien, davor „–“."));
                HelpHeading(T("Schaltflächen"));
                HelpRow("open-link", O("lobby.21") + " / " + O("lobby.22") + " / " + O("challenge") + ": " + T(
                    "eine eigene wartende Partie öffnen, einer wartenden Partie beitreten oder einen Spieler herausfordern."));
                HelpRow("eye", O("lobby.23") + ": " + T("bei einer laufenden öffentlichen Partie zuschauen."));
                HelpRow("cancel", T("Abbrechen") + ": " + T("eine eigene wartende Verbindungsanfrage löschen."));
                HelpHeading(T("Einstellungen-Reiter"));
                HelpRow("players", T("Profil") + ": " + T("Name, Avatar und Konto."));
                HelpRow("gamepad", T("Spiel") + ": " + T("Partie-Einstellungen, Regeln, Training und eigene BOT-Profile."));
                HelpRow("gear", T("Darstellung") + ": " + T("Sprache, Anzeigegröße und Layout."));
                HelpRow("info", T("Info") + ": " + T("Versionsnummer."));
                return;
            }

            // Iterating over true and false with the tab check lets one block render waiting rooms
            // on tab 2 and running rooms on tab 3. At most one pass gets past the check.
            foreach (var waiting in new[] { true, false })
            {
                if (lobbyTab != (waiting ? 2 : 3))
                {
                    continue;
                }
                var box = new VisualElement();
                lobbyLists.Add(box);
                // A missing room list is treated as empty.
                var rooms = (onlineLobby?.rooms ?? Array.Empty<Room>()).Where(r => r.waiting == waiting).ToArray();
                // With no matching rooms the tab shows only the empty-list text, without a column
                // heading.
                if (rooms.Length == 0)
                {
                    box.Add(OnlineLabel(O("lobby.24")));
                    continue;
                }
                var heading = new VisualElement();
                heading.AddToClassList("sgb-player-row");
                heading.AddToClassList("sgb-player-heading");
                box.Add(heading);
                PlayerCell(heading, O("playerName"), "sgb-room-players");
                PlayerCell(heading, O("lobby.26"), "sgb-room-score");
                PlayerCell(heading, O("lobby.4"), "sgb-room-target");
                PlayerCell(heading, "", "sgb-room-visibility");
                PlayerCell(heading, T("Regeln"), "sgb-room-rules");
                // The age column exists only for waiting rooms, and the row code below repeats
                // this condition so the cells line up with the heading.
                if (waiting)
                {
                    PlayerCell(heading, O("lobby.27"), "sgb-room-age");
                }
                PlayerCell(heading, "", "sgb-room-action");
                foreach (var room in rooms)
                {
                    var row = new VisualElement();
                    row.AddToClassList("sgb-player-row");
                    // Rooms the player owns or was invited to are highlighted.
                    if (room.invited || room.own)
                    {
                        row.AddToClassList("sgb-list-row-own");
                    }
                    box.Add(row);
                    var seats = new VisualElement();
                    seats.AddToClassList("sgb-room-players");
                    seats.style.flexDirection = FlexDirection.Row;
                    seats.style.flexWrap = Wrap.Wrap;
                    seats.style.alignItems = Align.Center;
                    row.Add(seats);
                    // A room with no players array gets an empty seats cell.
                    foreach (var player in room.players ?? Array.Empty<Profile>())
                    {
                        var seat = new VisualElement();
                        seat.style.flexDirection = FlexDirection.Row;
                        seat.style.alignItems = Align.Center;
                        seat.style.marginRight = 8;
                        seats.Add(seat);
                        AddDirectoryAvatar(seat, player);
                        seat.Add(OnlineLabel(player.name));
                    }
                    // A room without scores shows "0:0".
                    PlayerCell(row, (room.scores?.w ?? 0) + ":" + (room.scores?.b ?? 0), "sgb-room-score");
                    PlayerCell(row, room.target.ToString(), "sgb-room-target");
                    PlayerCell(row, O(room.@private ? "lobby.18" : "lobby.19"), "sgb-room-visibility");
                    var ruleBadges = new VisualElement();
                    ruleBadges.AddToClassList("sgb-room-rules");
                    ruleBadges.style.flexDirection = FlexDirection.Row;
                    ruleBadges.style.flexWrap = Wrap.Wrap;
                    row.Add(ruleBadges);
                    RoomRuleBadges(ruleBadges, room.jacoby, room.holland, room.beavers);
                    if (waiting)
                    {
                        // Age is the lobby's serverTime minus createdAt, falling back to the local
                        // clock, and is clamped at zero. For example, serverTime 1000 and
                        // createdAt 100 give 900 seconds, shown as "00:15:00". A room without a
                        // creation time gets an empty cell.
                        PlayerCell(row, room.createdAt > 0
                            ? TimeSpan.FromSeconds(Math.Max(0, (onlineLobby?.serverTime ?? now) - room.createdAt)).ToString(@"hh\:mm\:ss")
                            : "", "sgb-room-age");
                    }
                    var action = new VisualElement();
                    action.AddToClassList("sgb-room-action");
                    row.Add(action);
                    // The action is chosen in order: own waiting room → cancel, other waiting room
                    // → join, own running room → open, public running room → watch. A private
                    // running room that belongs to someone else gets no button.
                    if (room.waiting && room.own)
                    {
                        // After the cancel request returns, the room is forgotten if it was the
                        // current one, and nextOnlinePoll is zeroed.
                        IconButton(action, LobbyIcon("cancel"), T("Abbrechen"), () => SendOnline("cancelRoom",
                            Fields("roomId", room.id), _ =>
                            {
                                if (onlineRoom == room.id)
                                {
                                    ForgetOnlineRoom();
                                }
                                nextOnlinePoll = 0;
                            }));
                    }
                    else if (room.waiting)
                    {
                        IconButton(action, LobbyIcon("open-link"), O("lobby.22"), () =>
                        {
                            // Wrapping the join in an Action lets it run directly, or as the
                            // confirm step of ShowJoinRules when any optional rule is on. Invited
                            // rooms use joinPrivate and others use joinPublic, and the roomId in
                            // the reply is opened as a player, since watching passes true.
                            Action join = () => SendOnline(room.invited ? "joinPrivate" : "joinPublic",
                                Fields("roomId", room.id), r => OpenOnlineRoom(r.roomId, false));
                            if (room.jacoby || room.holland || room.beavers)
                            {
                                ShowJoinRules(room.target, room.jacoby, room.holland, room.beavers, null, join);
                            }
                            else
                            {
                                join();
                            }
                        }).SetEnabled(onlineRoom == null);
                    }
                    else if (room.own)
                    {
                        // Re-enters the player's own running room as a player.
                        Button(action, O("lobby.21"), () => OpenOnlineRoom(room.id, false));
                    }
                    else if (!room.@private)
                    {
                        // Watching is disabled while the player already occupies a room, like
                        // joining.
                        IconButton(action, WatchIcon(), O("lobby.23"), () => OpenOnlineRoom(room.id, true)).SetEnabled(onlineRoom == null);
                    }
                }
            }
            // Player directory tab.
            if (lobbyTab == 0)
            {
                // A player who left the directory must not keep an ageing avatar.
                PruneDirectoryAvatars();
                var box = new VisualElement();
                lobbyLists.Add(box);
                // Unlike the room tabs, an empty directory still gets the column heading below the
                // empty-list text.
                if ((onlineLobby?.players?.Length ?? 0) == 0)
                {
                    box.Add(OnlineLabel(O("lobby.24")));
                }
                var heading = new VisualElement();
                heading.AddToClassList("sgb-player-row");
                heading.AddToClassList("sgb-player-heading");
                box.Add(heading);
                PlayerCell(heading, "", "sgb-player-status");
                PlayerCell(heading, "", "sgb-player-avatar");
                PlayerCell(heading, O("playerName"), "sgb-player-name");
                PlayerCell(heading, O("country"), "sgb-player-country");
                PlayerCell(heading, O("elo"), "sgb-player-elo");
                PlayerCell(heading, O("pr"), "sgb-player-pr");
                PlayerCell(heading, O("lobby.32"), "sgb-player-strikes");
                PlayerCell(heading, O("challenge"), "sgb-player-action");
                foreach (var player in onlineLobby?.players ?? Array.Empty<Profile>())
                {
                    var row = new VisualElement();
                    row.AddToClassList("sgb-player-row");
                    box.Add(row);
                    PlayerStatus(row, player);
                    AddDirectoryAvatar(row, player);
                    var nameCell = new VisualElement();
                    nameCell.AddToClassList("sgb-player-name");
                    row.Add(nameCell);
                    var nameLabel = OnlineLabel(player.name);
                    nameCell.Add(nameLabel);
                    // The player code appears only when the player allows it and a code exists.
                    // The negative top margin tucks it under the name.
                    if (player.idVisible && !string.IsNullOrEmpty(player.code))
                    {
                        var idLabel = OnlineLabel(player.code);
                        idLabel.style.fontSize = 10;
                        idLabel.style.color = new Color(0.4156863f, 0.6705883f, 0.9764706f, 1f);
                        idLabel.style.marginTop = -10;
                        nameCell.Add(idLabel);
                    }
                    if (player.playing)
                    {
                        AttachTooltip(nameLabel, T("Spielt gerade"));
                    }
                    // A ban that is still running colours the name and adds a tooltip with the
                    // remaining time in hh:mm:ss, counted from now.
                    if (player.bannedUntil > now)
                    {
                        nameLabel.style.color = new Color(1f, 0.4f, 0.35f);
                        AttachTooltip(nameLabel, O("ban.0") + " " +
                            TimeSpan.FromSeconds(player.bannedUntil - now).ToString(@"hh\:mm\:ss"));
                    }
                    var countryCell = new VisualElement();
                    countryCell.AddToClassList("sgb-player-country");
                    row.Add(countryCell);
                    // An unknown or missing country code shows a dash. The flag sprites are
                    // ensured before countrySprites is indexed by country.Index.
                    LoadCountries();
                    var country = countries.FirstOrDefault(c => c.Code == player.country);
                    if (country == null)
                    {
                        countryCell.Add(OnlineLabel("—"));
                    }
                    else
                    {
                        EnsureCountryFlags();
                        var image = new Image() { sprite = countrySprites[country.Index], scaleMode = ScaleMode.ScaleToFit, tooltip = country.Code };
                        image.style.width = 25;
                        image.style.height = 19;
                        countryCell.Add(image);
                    }
                    // The Elo rating is rounded to a whole number for display.
                    PlayerCell(row, Mathf.RoundToInt(player.elo).ToString(), "sgb-player-elo");
                    PlayerCell(row, PrText(player.pr, player.prDecisions), "sgb-player-pr");
                    PlayerCell(row, ReliabilityText(player.reliability, player.reliabilityGames), "sgb-player-strikes");
                    var action = new VisualElement();
                    action.AddToClassList("sgb-player-action");
                    row.Add(action);
                    // The row that matches the signed-in profile gets no buttons.
                    if (player.id != onlineProfile?.id)
                    {
                        // The tooltip explains why the challenge button is disabled, checking
                        // first whether the player is playing, then whether we are in a room, then
                        // whether we are searching. Otherwise it is the plain challenge label. The
                        // enabled condition below covers the same cases plus onlineBusy.
                        string reason = player.playing ? T("Spielt gerade")
                            : onlineRoom != null ? O("leaveFirst")
                            : onlineSearching ? O("lobby.29")
                            : O("challenge");
                        IconButton(action, LobbyIcon("open-link"), reason, () => ShowPlayerChallenge(player)).SetEnabled(
                            onlineRoom == null && !onlineSearching && !player.playing && !onlineBusy);
                        // A watch button is added next to the challenge only when the player's
                        // watchRoom passes the Protocol.Hex check with 32.
                        if (Protocol.Hex(player.watchRoom, 32))
                        {
                            IconButton(action, WatchIcon(), O("lobby.23"), () => OpenOnlineRoom(player.watchRoom, true))
                                .SetEnabled(onlineRoom == null);
                        }
                    }
                }
            }
            // Runs through the panel scheduler, so the direction pass reaches the elements built
            // above after this method returns.
            lobbyLists.schedule.Execute(() => UiDirection.Apply(lobbyLists, UiText.RightToLeft));
        }

        /// <summary>
        /// Picks 0–5 are always listed, and picks 6–8 are added for each configured custom slot.
        /// For example, with only custom slot 1 configured the result is 0,1,2,3,4,5,7.
        /// </summary>
        private List<int> VisibleBotChoices()
        {
            return Enumerable.Range(0, 6)
                .Concat(Enumerable.Range(0, 3).Where(i => customBotConfigured[i]).Select(i => i + 6))
                .ToList();
        }


        /// <summary>
        /// Only pick 0 has an info text.
        /// </summary>
        private static string BotInfoText(int pick)
        {
            return pick == 0 ? T("online.botLocalInfo") : "";
        }

        /// <summary>
        /// The standard tables hold entries for picks 1–5 at index pick−1. Pick 0 and the custom
        /// picks get an empty cell.
        /// </summary>
        private static string BotPrText(int pick)
        {
            return pick < 1 || pick > 5 ? "" : StandardBotPr[pick - 1];
        }

        private static string BotEloText(int pick)
        {
            return pick < 1 || pick > 5 ? "" : StandardBotElo[pick - 1];
        }

        /// <summary>
        /// Appends straight to lobbyLists without a wrapping box, and relies on the caller having
        /// cleared it.
        /// </summary>
        private void RenderBotsList()
        {
            var names = BotNames();
            var heading = new VisualElement();
            heading.AddToClassList("sgb-player-row");
            heading.AddToClassList("sgb-player-heading");
            lobbyLists.Add(heading);
            PlayerCell(heading, O("playerName"), "sgb-bot-name");
            PlayerCell(heading, O("info"), "sgb-bot-info");
            PlayerCell(heading, O("pr"), "sgb-bot-pr");
            PlayerCell(heading, O("elo"), "sgb-bot-elo");
            PlayerCell(heading, "", "sgb-bot-action");
            foreach (int pick in VisibleBotChoices())
            {
                // Holds this row's pick, so the gear and play handlers act on that bot.
                var botPick = new BotPickScope { pick = pick, owner = this };
                var row = new VisualElement();
                row.AddToClassList("sgb-player-row");
                // The currently selected bot is highlighted like the player's own rows.
                if (pick == selectedBot)
                {
                    row.AddToClassList("sgb-list-row-own");
                }
                lobbyLists.Add(row);
                // Pick 5 uses a fixed label and picks 0–4 use names[pick]. Custom picks are
                // numbered from 1, so pick 7 shows "Custom BOT 2" with the name of customBots[1].
                PlayerCell(row, pick == 5 ? T("Betrüger") : pick < 6 ? names[pick] : "Custom BOT " + (pick - 5) + " · " + customBots[pick - 6].Name, "sgb-bot-name");
                PlayerCell(row, BotInfoText(pick), "sgb-bot-info");
                PlayerCell(row, BotPrText(pick), "sgb-bot-pr");
                PlayerCell(row, BotEloText(pick), "sgb-bot-elo");
                var action = new VisualElement();
                action.AddToClassList("sgb-bot-action");
                row.Add(action);
                // Pick 0 has no settings button. The tooltips index names[pick] for every visible
                // pick, including 6–8, so BotNames must cover those indices.
                if (pick > 0)
                {
                    IconButton(action, LobbyIcon("gear"), T("BOT-Einstellungen ansehen") + ": " + names[pick], botPick.OpenBotSettings);
                }
                // Starting a bot game is disabled while the player occupies an online room.
                IconButton(action, LobbyIcon("open-link"), T("Spiel starten") + ": " + names[pick], botPick.Play).SetEnabled(onlineRoom == null);
            }
            lobbyLists.schedule.Execute(() => UiDirection.Apply(lobbyLists, UiText.RightToLeft));
        }

        private bool OnlineMode => onlineMode;
        /// <summary>
        /// The board mirrors automatically when the online state's player is −1.
        /// </summary>
        private bool AutoMirror => onlineState?.player == -1;
        /// <summary>
        /// Inequality of two bools acts as XOR: the manual swap flips the automatic choice, so true
        /// and true give no mirroring.
        /// </summary>
        private bool EffectiveMirror => AutoMirror != manualDirectionSwap;

        /// <summary>
        /// Flips the manual swap, saves it under "sgb.directionSwap" as 1 or 0 so it persists, and
        /// redraws.
        /// </summary>
        private void ToggleDirection()
        {
            manualDirectionSwap = !manualDirectionSwap;
            PlayerPrefs.SetInt("sgb.directionSwap", manualDirectionSwap ? 1 : 0);
            PlayerPrefs.Save();
            Refresh();
        }

        /// <summary>
        /// True while an online match is in progress: a state exists, it is neither waiting nor
        /// closed, and the match has no winner yet.
        /// </summary>
        private bool OnlineActive => OnlineMode && onlineState != null && !onlineState.waiting && !onlineState.IsClosed && match.Winner == 0;
        /// <summary>
        /// Also requires not watching, a healthy connection, no pending request, a state received
        /// less than 10 seconds ago on the unscaled clock, and that the state's player is the side
        /// to move on the board.
        /// </summary>
        private bool OnlineCanPlay => OnlineMode && onlineState != null && !onlineState.waiting && !onlineState.IsClosed &&
            !onlineWatching && onlineHealthy && !onlineBusy && Time.unscaledTime - onlineStateAt < 10 && onlineState.player == board.Turn;


        /// <summary>
        /// Every lobby text key lives under the "online." prefix of T, so O("lobby.24") looks up
        /// "online.lobby.24".
        /// </summary>
        private static string O(string key)
        {
            return T("online." + key);
        }

        /// <summary>
        /// Arguments alternate key and value, and each key must be a string. With duplicate keys
        /// the last value wins, and an odd count throws when the final key has no value. For
        /// example, Fields("roomId", id) gives one entry.
        /// </summary>
        private static Dictionary<string, object> Fields(params object[] pairs)
        {
            var fields = new Dictionary<string, object>();
            for (int index = 0; index < pairs.Length; index += 2)
            {
                fields[(string)pairs[index]] = pairs[index + 1];
            }
            return fields;
        }

    }
}
