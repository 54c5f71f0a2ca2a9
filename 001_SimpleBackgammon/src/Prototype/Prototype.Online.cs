/*
 * Runs the online mode of the backgammon prototype. It builds the online buttons and two top
 * banners, and switches between offline and online play: the offline game is paused on entry and
 * restored on exit. TickOnline polls the server on a timer and sends one request at a time, for
 * the lobby, room state or search. Room replies go through AcceptOnlineState, which replaces the
 * local match only when the server version changes and then drives the refresh, offer and
 * match-end dialogs. Player commands send the room id and last accepted version. The shared fields
 * onlineRoom, onlineState, onlineBusy and onlineHealthy gate every step.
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
    public sealed partial class Prototype
    {
        private void BuildOnlineControls(VisualElement parent)
        {
            onlineEntryIcon = null; // die Haupttaste kann über Neustarts den kleinen Löschen-Glyph geerbt haben
            // The entry button routes through OnlineEntryOrQuit, so its action depends on account
            // and mode at click time rather than at build time.
            onlineEntry = Button(parent, O("profile.4"), OnlineEntryOrQuit);
            // This label is only initial; RefreshOnline replaces it with a stop glyph or a lobby
            // label.
            onlineExit = Button(parent, "Partie beenden", EndOnlineDialog);
            // The notice banner goes on root rather than parent, so it overlays the whole screen
            // at the top; RefreshOnlineClock shows it whenever onlineNotice is set.
            onlineBanner = L("");
            onlineBanner.style.whiteSpace = WhiteSpace.Normal;
            onlineBanner.style.color = new Color(1f, 0.4f, 0.32f);
            onlineBanner.style.position = Position.Absolute;
            onlineBanner.style.top = 4;
            onlineBanner.style.left = 8;
            onlineBanner.style.right = 8;
            onlineBanner.style.backgroundColor = new Color(0.16f, 0.03f, 0.03f, 0.98f);
            onlineBanner.style.paddingLeft = 8; onlineBanner.style.paddingRight = 8;
            onlineBanner.style.display = DisplayStyle.None;
            root.Add(onlineBanner);
            // The challenge banner sits at top 32, below the notice banner at top 4, so both can
            // be visible at once.
            challengeBanner = L("");
            challengeBanner.style.whiteSpace = WhiteSpace.Normal;
            challengeBanner.style.color = new Color(1f, 0.86f, 0.5f);
            challengeBanner.style.position = Position.Absolute;
            challengeBanner.style.top = 32;
            challengeBanner.style.left = 8;
            challengeBanner.style.right = 8;
            challengeBanner.style.backgroundColor = new Color(0.18f, 0.13f, 0.02f, 0.98f);
            challengeBanner.style.paddingLeft = 8;
            challengeBanner.style.paddingRight = 8;
            challengeBanner.style.paddingTop = 4; challengeBanner.style.paddingBottom = 4;
            challengeBanner.style.display = DisplayStyle.None;
            // Die Herausforderung bleibt als Banner stehen; Antippen öffnet die Lobby.
            challengeBanner.pickingMode = PickingMode.Position;
            // Tapping clears the pending challenge, hides the banner, closes any open modal and
            // opens the lobby on tab index 2; the next lobby poll shows it again if the invitation
            // is still waiting.
            challengeBanner.RegisterCallback<ClickEvent>(_ =>
            {
                pendingChallengeRoom = null;
                challengeBanner.style.display = DisplayStyle.None;
                Close();
                lobbyTab = 2;
                ShowLobby();
            });
            root.Add(challengeBanner);
        }

        // Herausforderungen an mich: ein Raum, in den ich eingeladen bin und der
        // noch wartet, wird als Banner mit dem Namen des Einladenden gemeldet.
        private void UpdateChallengeBanner()
        {
            // A challenge is looked for only while no room is open; the first lobby room that is
            // both invited and waiting is used.
            if (challengeBanner == null) return;
            Room room = onlineRoom == null ? onlineLobby?.rooms?.FirstOrDefault(r => r.invited && r.waiting) : null;
            if (room != null)
            {
                pendingChallengeRoom = room.id;
                // The challenger is the first player whose id differs from the own profile;
                // without one the name shows as "?".
                Profile other = room.players?.FirstOrDefault(p => p.id != onlineProfile?.id);
                challengeBanner.text = (other?.name ?? "?") + " " + T("fordert dich zu einer Partie heraus. Antippen, um zur Lobby zu gehen.");
                challengeBanner.style.display = DisplayStyle.Flex;
                challengeBanner.BringToFront();
            }
            else if (pendingChallengeRoom != null)
            {
                pendingChallengeRoom = null;
                challengeBanner.style.display = DisplayStyle.None;
            }
        }

        // Wer das Onboarding abgelehnt hat und kein gültiges Token besitzt,
        // hat kein Online-Konto.
        private bool NoOnlineAccount =>
            PlayerPrefs.GetInt("sgb.online.skip", 0) == 1
            && !(Protocol.Hex(accessToken ?? OnlineAccess.Load(), 64));

        // Eine Taste, drei Wege: ohne Konto beenden, offline in Online wechseln,
        // online die Lobby zeigen.
        private void OnlineEntryOrQuit()
        { if (NoOnlineAccount) ConfirmQuit(); else if (!OnlineMode) EnterOnline(); else ShowLobby(); }

        // Im Beenden-Modus zeigt der Eintrag ein Abbrechen-Symbol statt des Textes.
        private void SetOnlineEntryQuitMode(bool quit)
        {
            // The cancel icon is created once per built button and re-added only if it was
            // detached, so repeated calls add no duplicate children.
            if (quit)
            {
                if (onlineEntryIcon == null) { onlineEntryIcon = LobbyIcon("cancel"); onlineEntryIcon.tintColor = new Color(1f, 0.34f, 0.28f); }
                if (onlineEntryIcon.parent == null) onlineEntry.Add(onlineEntryIcon);
                onlineEntry.text = ""; onlineEntry.tooltip = T("Beenden"); onlineEntry.AddToClassList("sgb-icon-button");
            }
            else { onlineEntryIcon?.RemoveFromHierarchy(); onlineEntry.RemoveFromClassList("sgb-icon-button"); onlineEntry.text = O("profile.4"); onlineEntry.tooltip = onlineEntry.text; }
        }

        // Der Offline-Stand wird gesichert; ohne gültiges Token beginnt das Onboarding.
        private void EnterOnline()
        {
            // Switching is refused while a dialog is open or a replay runs, because the offline
            // frame captured next would be incomplete.
            if (modal != null || replaying) return;
            // The offline game is captured here so OfflineAgain can restore it later; the bot is
            // cancelled so it cannot move while online.
            offlineReturn = Capture("Offline pause");
            CancelBot();
            onlineAuthenticated = false; restoringOnline = false; onlineMode = true; onlineState = null; onlineHealthy = false; onlineNotice = null; shownOffer = null;
            accessToken = accessToken ?? OnlineAccess.Load();
            // A stored room is kept only if it passes the 32-character hex check, otherwise
            // resuming starts from the lobby.
            onlineRoom = PlayerPrefs.GetString("sgb.online.room", ""); if (!Protocol.Hex(onlineRoom, 32)) onlineRoom = null;
            // Without a valid 64-character token any stored room is dropped, because it cannot be
            // resumed without an account.
            if (!Protocol.Hex(accessToken, 64)) { onlineRoom = null; BeginOnboarding(); return; }
            RestoreOnlineAccount();
        }

        private void OfflineAgain()
        {
            // Leaving online mode is refused while a game is active or a room is open; the room
            // must be left first.
            if (OnlineActive || onlineRoom != null) return;
            CancelOnlineRequest(); Close(); onlineMode = false; onlineLobbyVisible = false; onlineSearching = false; onlineState = null; shownOffer = null;
            // Bot profiles saved while online are kept; the paused game brings back everything else.
            if (offlineReturn != null) { var bots = customBots; RestoreFrame(offlineReturn); customBots = bots; offlineReturn = null; }
            // The interface is rebuilt after restoring, so offline controls hidden by
            // RefreshOnline come back.
            BuildInterface();
        }
        /// <summary>
        /// Persisting the skip flag makes NoOnlineAccount true while no valid token exists, so the
        /// entry button then acts as quit.
        /// </summary>
        private void DeclineOnlineOnboarding() { PlayerPrefs.SetInt("sgb.online.skip", 1); PlayerPrefs.Save(); OfflineAgain(); }
        /// <summary>
        /// Player 1 is white and any other value is black; without a matching profile the colour
        /// name is shown.
        /// </summary>
        private string OnlineName(int player)
        { string id = player == 1 ? onlineState?.whiteId : onlineState?.blackId; return onlineState?.profiles?.FirstOrDefault(p => p.id == id)?.name ?? T(player == 1 ? "Weiß" : "Schwarz"); }

        // Der Code eines Spielers wird nur geliefert, wenn er ihn teilt oder sichtbar macht.
        private string OnlineSharedCode(int player)
        { string id = player == 1 ? onlineState?.whiteId : onlineState?.blackId; Profile profile = onlineState?.profiles?.FirstOrDefault(x => x.id == id); return profile != null && (profile.idShared || profile.idVisible) && !string.IsNullOrEmpty(profile.code) ? profile.code : null; }

        /// <summary>
        /// The error text appears in the hint, the profile message and the lobby lists all at once.
        /// </summary>
        private void OnlineError(string key)
        {
            onlineNotice = O(key); Refresh();
            if (profileMessage != null) profileMessage.text = onlineNotice;
            if (onlineLobbyVisible) RenderLobbyLists();
            // Before authentication an error either goes to the restore error path or reopens the
            // profile screen so the user can sign in again.
            if (!onlineAuthenticated)
            {
                if (restoringOnline) RestoreOnlineError();
                else { Close(); ShowOnlineProfile(); }
            }
        }

        // Online pollt alle 1,5 s (0,8 s, wenn der Gegner am Zug ist – das Netz ist
        // hier der Spielstand, also der Takt, der der Sache gerecht wird):
        // klein, still und ohne Erschuetterung des Bretts.
        private void TickOnline()
        {
            // Clock and end-turn handling run on every tick, even while a request is pending.
            RefreshOnlineClock(); TickEndTurn();
            // Only one poll is in flight at a time, and none before authentication or before the
            // scheduled time.
            if (onlineBusy || !onlineAuthenticated || Time.unscaledTime < nextOnlinePoll) return;
            // Example: in an open room, as a player, with the game running and the board turn not
            // the own colour, the next poll comes 0.8 s later; in every other case it comes after
            // 1.5 s.
            nextOnlinePoll = Time.unscaledTime + (onlineRoom != null && !onlineWatching && onlineState != null && !onlineState.waiting && !onlineState.IsClosed && match.Winner == 0 && board.Turn != onlineState.player ? .8f : 1.5f);
            if (onlineRoom != null)
            {
                // The counter only increments while the room is waiting, so polls 1 and 2 fetch
                // room state and poll 3 fetches the lobby instead, which is how an accepted
                // invitation is noticed.
                if ((onlineState?.waiting ?? false) && ++onlinePollCount % 3 == 0) { PollLobby(); return; }
                SendOnline(onlineWatching ? "watch" : "state", Fields("roomId", onlineRoom), AcceptOnlineState, true);
            }
            else if (onlineSearching)
                SendOnline("poll", null, r => { if (Protocol.Hex(r.roomId, 32)) OpenOnlineRoom(r.roomId, false); else PollLobbyLater(); }, true);
            else { PollLobby(); }
        }

        /// <summary>
        /// This overrides the interval set in TickOnline because the callback runs after it.
        /// </summary>
        private void PollLobbyLater() { nextOnlinePoll = Time.unscaledTime + 2f; if (onlineLobbyVisible) RenderLobbyLists(); }
        /// <summary>
        /// A room marked as own that no longer waits and is not the current room is opened at once;
        /// otherwise the challenge banner and lobby lists are updated from the same reply.
        /// </summary>
        private void PollLobby() { SendOnline("lobby", null, r => { onlineLobby = r; onlineBan = r.bannedUntil; Room mine = r.rooms?.FirstOrDefault(x => x.own && !x.waiting); if (mine != null && onlineRoom != mine.id) { OpenOnlineRoom(mine.id, false); return; } UpdateChallengeBanner(); if (onlineLobbyVisible) RenderLobbyLists(); }, true); }

        private void OpenOnlineRoom(string id, bool watch)
        {
            // Invalid ids are ignored before any state is touched.
            if (!Protocol.Hex(id, 32)) return;
            // All per-room state is reset, including the dedupe keys for offers, Elo and match
            // end, so nothing from a previous room leaks in.
            onlineRoom = id; onlineWatching = watch; onlineSearching = false; onlineState = null; shownOffer = null; eloShownFor = null; matchEndShownFor = null; onlineHealthy = false; ResetRecording();
            // Only played rooms are stored for resuming; watched rooms are not.
            if (!watch) { PlayerPrefs.SetString("sgb.online.room", id); PlayerPrefs.Save(); }
            // Setting the next poll time to zero makes the next tick fetch the room state right
            // away.
            Close(); onlineLobbyVisible = false; nextOnlinePoll = 0f; Refresh();
        }

        private void AcceptOnlineState(Reply reply)
        {
            // Late replies for a room that was left are dropped.
            if (reply.roomId != onlineRoom) return;
            // A change is detected only by version; becameActive is true on the first state or
            // when the previous state was still waiting.
            Match fresh = reply.CheckedMatch(); bool changed = onlineState == null || reply.version != onlineState.version; bool becameActive = onlineState == null || onlineState.waiting; onlineState = reply; onlineStateAt = Time.unscaledTime; onlineBan = reply.bannedUntil;
            if (changed) match = fresh;
            // On a new version the selection and chosen die are cleared, and a journal entry is
            // recorded: a start entry if the journal is empty, otherwise a description from the
            // last journal match to the new one.
            if (changed) { selected = -2; die = 0; view.ResetQuickTap(); if (!reply.waiting) RecordOnlineState(journal.Count == 0 ? "Partiebeginn · Ziel " + match.Target : Describe(journal[journal.Count - 1].Match, match.Export())); }
            // While waiting for the invited player the lobby is shown and nothing else runs.
            if (reply.waiting) { if (!onlineLobbyVisible) { Close(); ShowLobby(); } return; }
            if (becameActive || onlineLobbyVisible) { Close(); onlineLobbyVisible = false; BuildInterface(); }
            // A finished or closed game is removed from resume storage, and an open offer dialog
            // is dismissed.
            if (reply.IsClosed || match.Winner != 0) { PlayerPrefs.DeleteKey("sgb.online.room"); PlayerPrefs.Save(); if (shownOffer != null) { Close(); shownOffer = null; } }
            // Refresh runs first so legal moves and labels match the new state before the offer
            // and end dialogs read them.
            Refresh(); OnlineOfferReply(); HandleMatchEnd(reply); HandleMatchClosed(reply);
            // Players start the next round themselves once 3 server seconds have passed since the
            // round ended; for example, serverTime 105 and roundEnded 102 sends "next".
            if (match.RoundEnded && match.Winner == 0 && !reply.IsClosed && !onlineWatching && reply.serverTime - reply.state.roundEnded >= 3) OnlineCommand("next", null);
        }

        private void OnlineCommand(string action, Dictionary<string, object> fields = null)
        {
            // Commands are silently dropped unless a healthy, non-watching player has a state and
            // no request is pending.
            if (!OnlineMode || onlineRoom == null || onlineState == null || onlineBusy || onlineWatching || !onlineHealthy) return;
            // Each command carries the room id and the version of the last accepted state.
            fields = fields ?? new Dictionary<string, object>(); fields["roomId"] = onlineRoom; fields["version"] = onlineState.version;
            SendOnline(action, fields, AcceptOnlineState, false);
        }

        private void PlayOnline(Move move) => OnlineCommand("move", Fields("from", Protocol.Point(move.From, true), "to", Protocol.Point(move.To, false), "die", move.Die));

        private void RefreshOnline()
        {
            if (onlineEntry == null) return;
            RefreshIdSharing();
            // Bot choice has no meaning online, so the selector is disabled and hidden.
            botSelect.SetEnabled(false); botSelect.style.display = DisplayStyle.None;
            onlineEntry.SetEnabled(!onlineBusy); onlineExit.SetEnabled(!onlineBusy); onlineEntry.style.display = OnlineActive ? DisplayStyle.None : DisplayStyle.Flex; onlineExit.style.display = onlineRoom != null ? DisplayStyle.Flex : DisplayStyle.None;
            // When watching, closed or won, the exit button leads back to the lobby; otherwise it
            // shows a stop glyph that ends the game.
            bool left = onlineWatching || (onlineState?.IsClosed ?? false) || match.Winner != 0; onlineExit.text = left ? T("Zur Lobby") : "⏹"; onlineExit.tooltip = left ? T("Zur Lobby") : T("Partie beenden");
            // The game toolbar works only in a running game as a player; offline-only buttons for
            // new game, archive and replay stay hidden.
            gameToolbar.SetEnabled(onlineState != null && !onlineState.waiting && !onlineState.IsClosed && !onlineWatching); newGameButton.style.display = DisplayStyle.None; archiveButton.style.display = DisplayStyle.None; replayControls.style.display = DisplayStyle.None; replayLabel.style.display = DisplayStyle.None;
            // Before the first state arrives, moves are cleared and all actions are disabled while
            // the notice or a reconnecting text is shown.
            if (onlineState == null)
            { legal.Clear(); modeLabel.text = O("profile.4"); hint.text = onlineNotice ?? O("reconnecting"); view.Instruction = ""; Enable(back, false); Enable(cube, false); Enable(resign, false); RefreshOnlineClock(); return; }
            // Legal moves are computed only after a roll with no pending offer and no round end;
            // otherwise the list is empty.
            legal = onlineState.waiting || onlineState.IsClosed || !board.Rolled || match.RoundEnded || match.Pending != null ? new List<Move>() : Rules.Legal(board);
            // A chosen die that no legal move uses is cleared.
            if (die != 0 && !legal.Any(m => m.Die == die)) die = 0;
            modeLabel.text = (onlineWatching ? T("Zuschauer · ") : T("Spieler") + " · " + T(onlineState.player == 1 ? "Weiß" : "Schwarz"));
            status.text = onlineState.IsClosed ? T("Diese Partie wurde beendet.") : match.Winner != 0 ? OnlineName(match.Winner) + T(" hat gewonnen") : match.RoundEnded ? T("Runde beendet") : "";
            // The cube sits in the middle when nobody owns it, at the start for white and at the
            // end for black.
            UpdateStats(0, 1); UpdateStats(1, -1); cube.text = "× " + match.Cube; cube.tooltip = match.CubeOwner == 0 ? T("Doppler frei") : T("Doppler") + ": " + OnlineName(match.CubeOwner); cubeDock.style.justifyContent = match.CubeOwner == 0 ? Justify.Center : match.CubeOwner == 1 ? Justify.FlexStart : Justify.FlexEnd;
            // The hint follows a fixed priority: notice, waiting, watching, pending offer,
            // opponent left or offline, connection, turn, roll, end turn, then move instructions.
            hint.text = onlineNotice ?? (onlineState.waiting ? T("Warte auf den eingeladenen Spieler") : onlineWatching ? T("Du schaust zu. Spielaktionen sind gesperrt.") : match.Pending != null ? T("Ein Angebot wartet auf Antwort") : onlineState.opponentStatus == "left" ? T("Dein Mitspieler hat die Partie verlassen. Du kannst warten oder die Partie beenden.") : onlineState.opponentStatus == "offline" ? T("Dein Mitspieler ist nicht erreichbar. Du kannst warten oder die Partie beenden.") : !onlineHealthy ? O("reconnecting") : board.Turn != onlineState.player ? O("otherTurn") : !board.Rolled ? T("Würfeln") : legal.Count == 0 ? T("Zug beenden") : T("Stein und Ziel wählen oder Stein doppelt antippen. Würfel anklicken, um ihn auszuwählen."));
            // With no notice, the end states override the hint chosen above.
            if (onlineNotice == null)
            { if (onlineState.IsClosed) hint.text = T("Diese Partie wurde beendet."); else if (match.Winner != 0) hint.text = T("Partie beendet"); else if (match.RoundEnded) hint.text = T("Nächste Runde startet …"); }
            Enable(back, Playing && onlineState.canUndo); Enable(cube, Playing && match.CanDouble(board.Turn)); Enable(resign, Playing);
            // Am Rundenende zeigt das Brett Sieger und Spielstand.
            view.VictoryText = board.Winner != 0 ? OnlineName(board.Winner) + T(" hat gewonnen") + " · " + UiText.Ltr(match.WhiteScore + ":" + match.BlackScore) : null;
            view.Instruction = DiceInstruction(); view.Mirror = EffectiveMirror; directionButton.style.display = DisplayStyle.Flex; view.Show(board, legal, selected, die); RefreshOnlineClock();
        }

        // Die Meldung erscheint als Banner oben; die Zugzeit läuft nur,
        // wenn ich selbst am Zug bin.
        private void RefreshOnlineClock()
        {
            if (onlineBanner == null) return;
            onlineBanner.text = onlineNotice ?? "";
            onlineBanner.style.display = string.IsNullOrEmpty(onlineNotice) ? DisplayStyle.None : DisplayStyle.Flex;
            if (!string.IsNullOrEmpty(onlineNotice)) onlineBanner.BringToFront();
            Clock clock = onlineState?.state?.discipline;
            // The move timer shows only in an active, non-private game, for a player whose colour
            // the clock is running for.
            if (!OnlineActive || onlineState.@private || onlineWatching || clock == null || clock.actor != onlineState.player) { view?.HideTimer(); return; }
            // Age is the server time at the reply plus whole local seconds elapsed since then,
            // minus the clock start; for example 1000 + 2 − 950 gives 52 seconds.
            long age = onlineState.serverTime + (long)(Time.unscaledTime - onlineStateAt) - clock.since;
            // The bar empties over TimerSeconds; from 60 s on the warning flag is set.
            view?.SetTimer(1f - Mathf.Clamp01(age / TimerSeconds), age >= 60f);
        }

        private void OnlineOfferReply()
        {
            // Without a pending offer the shown key is cleared so a later offer can be shown.
            Offer offer = match.Pending; if (offer == null)
            { shownOffer = null; return; }
            // Only the side that must answer sees the dialog, and not while a request or another
            // modal is open.
            if (onlineWatching || onlineState == null || offer.From == onlineState.player || onlineBusy || modal != null) return;
            string key = onlineRoom + "/" + onlineState.version; shownOffer = key;
            // A double shows the new cube value, for example ×4 on a cube of 2; a resignation
            // shows its level and the points it scores, for example 2 × 3 = 6 (1 with Jacoby and
            // the cube centred).
            VisualElement dialog = Dialog(OnlineName(offer.From) + " · " + T(offer.Kind == OfferKind.Double ? "Verdopplung anbieten" : "Aufgabe anbieten") + " · " + (offer.Kind == OfferKind.Double ? "×" + (match.Cube * 2) : Level(offer.Level) + " · " + ResignPoints(offer.Level) + " " + T("Punkte")));
            // Each answer closes the dialog, clears the shown key and sends its command, so the
            // next state reply decides what appears next.
            modalCloseAction = null; Button(dialog, "Annehmen", () => { Close(); shownOffer = null; OnlineCommand("answer", Fields("accept", true)); });
            // Beaver is offered only on a double the own side may beaver; with an earlier beaver
            // in the chain the label reads Raccoon.
            if (offer.Kind == OfferKind.Double && match.CanBeaver(onlineState.player))
                Button(dialog, offer.Chain == 0 ? T("Beaver") : T("Raccoon"), () => { Close(); shownOffer = null; OnlineCommand("beaver"); });
            Button(dialog, "Ablehnen", () => { Close(); shownOffer = null; OnlineCommand("answer", Fields("accept", false)); });
            Button(dialog, "Partie beenden", () => { Close(); shownOffer = null; EndOnlineDialog(); });
        }

        private void ShowMatchEndDialog(EloChange elo, PrChange pr, Action onClose = null)
        {
            // Without both Elo sides no dialog appears, but the follow-up still runs.
            if (elo?.white == null || elo.black == null) { onClose?.Invoke(); return; }
            // Dismissing the dialog in any way also runs the follow-up, so the training prompt is
            // not skipped.
            if (modal != null) Close(); VisualElement dialog = Dialog(O("elo")); modalCloseAction = () => { Close(); onClose?.Invoke(); };
            // Example: 1500.0 before and 1512.5 after gives "1500.0 → 1512.5 (+12.5)"; a negative
            // change already carries its minus sign.
            string Line(string name, EloSide side) { float diff = side.after - side.before; return name + ": " + side.before.ToString("0.0") + " → " + side.after.ToString("0.0") + " (" + (diff >= 0 ? "+" : "") + diff.ToString("0.0") + ")"; }
            string PrLine(string name, PrSide side) { return name + ": " + O("pr") + " " + PrText(side.pr, side.decisions); }
            dialog.Add(OnlineLabel(Line(OnlineName(1), elo.white))); dialog.Add(OnlineLabel(Line(OnlineName(-1), elo.black)));
            if (pr != null) { dialog.Add(OnlineLabel(PrLine(OnlineName(1), pr.white))); dialog.Add(OnlineLabel(PrLine(OnlineName(-1), pr.black))); }
            Button(dialog, "OK", () => { Close(); onClose?.Invoke(); });
        }

        private void HandleMatchEnd(Reply reply)
        {
            // Spectators and unfinished matches get no end dialog.
            if (onlineWatching || match.Winner == 0) return;
            // Because every poll passes through here, the room/version key makes the dialog appear
            // only once per finished state.
            string key = onlineRoom + "/" + reply.version; if (matchEndShownFor == key) return; matchEndShownFor = key;
            // With a rating change, the Elo dialog is shown first and the training save prompt
            // follows when it closes.
            if (reply.eloChanged && reply.eloChange != null) { eloShownFor = key; ShowMatchEndDialog(reply.eloChange, reply.prChanged ? reply.prChange : null, ShowTrainingSavePrompt); return; }
            ShowTrainingSavePrompt();
        }
    }
}
