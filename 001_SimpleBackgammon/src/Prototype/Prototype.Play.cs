/*
 * Handles play input, screen refresh, modal dialogs, offer replies, teardown and the recording
 * journal for the backgammon prototype. Player actions check `Playing` and the board state. In
 * online mode they send a command; otherwise they call a `match` method and pass its result to
 * `Change`. `Refresh` rebuilds `legal` from the board and then checks the shared selection state
 * against it: `selected` (-2 means no source) and `die` (0 means any die). It then pushes texts,
 * enabled states and the board to the view. `Dialog` and `NestedDialog` stack overlays tracked in
 * `modal` and `nestedModal`. `RecordState` appends `Capture` snapshots to `journal`, labelled by
 * `Describe`.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using SimpleBackgammon.Core;
using SimpleBackgammon.Presentation;
namespace SimpleBackgammon.Prototype {
    public sealed partial class Prototype: MonoBehaviour {
        /// <summary>
        /// A tap plays a move if a legal move runs from the selected source to this point with the
        /// chosen die. If two dice reach the same target, the larger one is played. Otherwise the
        /// tap is read as picking a source: a point with legal moves becomes selected, tapping the
        /// selected point again clears it, and any other point clears the selection.
        /// </summary>
        void ChoosePoint(int point) {
            if(!Playing||!board.Rolled) { return; }
            var candidates=legal.Where(m=>m.From==selected&&m.To==point&&(die==0||m.Die==die)).OrderByDescending(m=>m.Die).ToList();
            if(candidates.Count>0) { if(OnlineMode)PlayOnline(candidates[0]);else Change(match.Play(board.Turn,candidates[0])); }
            else { if(legal.Any(m=>m.From==point&&(die==0||m.Die==die)))selected=selected==point?-2:point; else selected=-2; Refresh(); }
        }
        /// <summary>
        /// The turn can only be ended after rolling, and only once no legal move is left.
        /// </summary>
        void End() { if(Playing&&board.Rolled&&legal.Count==0){ if(OnlineMode)OnlineCommand("end");else Change(match.EndTurn(board.Turn)); } }
        /// <summary>
        /// The view shows this text on the dice: a roll prompt before rolling, an end-turn prompt
        /// when no moves remain, and nothing while moves are still possible.
        /// </summary>
        string DiceInstruction() {
            if(!Playing)return "";
            if(!board.Rolled)return T("Würfeln");
            return legal.Count==0?T("Zug beenden"):"";
        }
        /// <summary>
        /// Online, undo depends on the `canUndo` flag in the last received online state. Offline,
        /// it depends on the match's own history.
        /// </summary>
        void Undo() { if(Playing) { if(OnlineMode){ if(onlineState.canUndo)OnlineCommand("undo"); } else if(!match.CanUndo)return; else Change(match.Undo(board.Turn)); } }
        /// <summary>
        /// The order matters here: `legal` must be rebuilt before `die` and `selected` are checked
        /// against it, and both must be checked before `view.Show`. Online mode returns early and
        /// skips all of it.
        /// </summary>
        void Refresh() {
            UpdateFaceToFaceRotation();
            UpdateScreenWake();
            if(OnlineMode){RefreshOnline();return;}
            if(onlineEntry!=null){shareIdButton.style.display=DisplayStyle.None;onlineEntry.style.display=DisplayStyle.Flex;onlineEntry.SetEnabled(!replaying);onlineExit.style.display=DisplayStyle.None;onlineBanner.text="";onlineBanner.style.display=DisplayStyle.None;SetOnlineEntryQuitMode(NoOnlineAccount);}
            directionButton.style.display=DisplayStyle.None;
            // No moves are offered before the roll, after the round ends or while an offer waits
            // for an answer, so taps can't play moves in those states.
            legal=board.Rolled&&!match.RoundEnded&&match.Pending==null?Rules.Legal(board):new List<Move>();
            // A chosen die that no legal move uses any more falls back to 0, meaning any die.
            if(die!=0&&!legal.Any(m=>m.Die==die))die=0;
            // The selected source is dropped once it has no legal move left under the current die
            // choice.
            if(selected!=-2&&!legal.Any(m=>m.From==selected&&(die==0||m.Die==die)))selected=-2;
            newGameButton.style.display=DisplayStyle.Flex;
            modeLabel.text=UseBot?T("Du")+" · "+ProfileName:T("2 lokale Spieler");
            string roundText=match.RoundEnded?WinnerText(board.Winner)+(match.Results.Count>0?" · "+match.Results.Last().Points+" "+T("Punkte"):""):"";
            status.text=match.Winner!=0?WinnerText(match.Winner)+" · "+match.WhiteScore+" : "+match.BlackScore:match.RoundEnded?roundText:"";
            UpdateStats(0,1);UpdateStats(1,-1);
            cube.text="× "+match.Cube;
            cube.tooltip=match.Crawford?T("Crawford-Runde: keine Verdopplung"):match.CubeOwner==0?T("Doppler frei"):T("Doppler")+": "+Name(match.CubeOwner);
            // The cube sits at the start of its dock for owner 1 and at the end for owner -1. It
            // stays centred when no one owns it or the screen is small.
            cubeDock.style.justifyContent=SmallScreen()?Justify.Center:match.CubeOwner==0?Justify.Center:match.CubeOwner==1?Justify.FlexStart:Justify.FlexEnd;
            // The first matching state wins: match over, round over, pending offer, not yet
            // rolled, no moves left, then the normal move help.
            hint.text=match.Winner!=0?T("Partie beendet"):match.RoundEnded?T("Nächste Runde startet …"):match.Pending!=null?T("Ein Angebot wartet auf Antwort"):!board.Rolled?T("Würfeln")+" / "+T("Verdopplung anbieten"):legal.Count==0?T("Zug beenden")+" / "+T("Rückgängig"):T("Stein und Ziel wählen oder Stein doppelt antippen. Würfel anklicken, um ihn auszuwählen.");
            Enable(back,Playing&&match.CanUndo);
            Enable(cube,Playing&&match.CanDouble(board.Turn));
            Enable(resign,Playing);
            if(botSelect!=null)botSelect.SetEnabled(match.Pending==null);
            // These two lines can override the hint: "bot thinking" while it is the bot's turn,
            // and then the bot notice until `noticeUntil` passes.
            if(UseBot&&board.Turn==-1&&!match.RoundEnded&&match.Pending==null)hint.text=T("BOT überlegt …");
            if(Time.unscaledTime<noticeUntil)hint.text=botNotice;
            view.VictoryText=match.Winner!=0?WinnerText(match.Winner)+" · "+match.WhiteScore+" : "+match.BlackScore:roundText;
            view.Instruction=DiceInstruction();
            view.Show(board,legal,selected,die);RefreshRecordingControls();
        }
        /// <summary>
        /// Builds a full-screen dark overlay with a scrolling card, adds it to the root and returns
        /// the card for the caller to fill. It stops any pending bot action. It also sets `Close`
        /// as the back-button action, which callers may replace. On small screens the card takes
        /// the whole screen without borders or rounding. The text direction is applied on the next
        /// scheduled tick, after the overlay is in the tree.
        /// </summary>
        VisualElement Dialog(string title) {
            view?.ResetQuickTap();
            CancelBot();
            modalCloseAction=Close;
            modal=new VisualElement();
            modal.style.position=Position.Absolute;modal.style.left=0;modal.style.right=0;modal.style.top=0;modal.style.bottom=0;
            modal.style.backgroundColor=new Color(0.000f,0.000f,0.000f,0.85f);
            modal.style.justifyContent=Justify.Center;modal.style.alignItems=Align.Center;
            var card=new ScrollView();
            card.style.paddingTop=18;card.style.paddingBottom=18;card.style.paddingLeft=20;card.style.paddingRight=20;
            card.AddToClassList("sgb-dialog");
            card.style.backgroundColor=new Color(0.105f,0.125f,0.150f);
            if(SmallScreen()){
                card.style.width=Length.Percent(100);card.style.maxHeight=Length.Percent(100);
                card.style.borderTopWidth=0;card.style.borderRightWidth=0;card.style.borderBottomWidth=0;card.style.borderLeftWidth=0;
                card.style.borderTopLeftRadius=0;card.style.borderTopRightRadius=0;card.style.borderBottomLeftRadius=0;card.style.borderBottomRightRadius=0;
            }else{card.style.width=Length.Percent(90);card.style.maxWidth=680;card.style.maxHeight=Length.Percent(92);}
            var heading=L(title);heading.AddToClassList("sgb-window-title");
            heading.style.whiteSpace=WhiteSpace.Normal;heading.style.unityFontStyleAndWeight=FontStyle.Bold;
            heading.style.marginBottom=12;
            card.Add(heading);var dialog=modal;modal.Add(card);root.Add(modal);dialog.schedule.Execute(()=>UiDirection.Apply(dialog,UiText.RightToLeft));
            return card;
        }
        /// <summary>
        /// Clearing `advanceAt` here, and again in `OnDisable`, resets the stored advance time
        /// whenever a dialog closes.
        /// </summary>
        void Close() { modal?.RemoveFromHierarchy();modal=null;advanceAt=0; }
        /// <summary>
        /// The lighter overlay is added inside the open modal if there is one, so removing the
        /// modal also removes it. It is the only overlay tracked in `nestedModal`.
        /// </summary>
        VisualElement NestedDialog(string title) {
            var overlay=new VisualElement();
            overlay.style.position=Position.Absolute;overlay.style.left=0;overlay.style.right=0;overlay.style.top=0;overlay.style.bottom=0;
            overlay.style.backgroundColor=new Color(0,0,0,.55f);overlay.style.justifyContent=Justify.Center;overlay.style.alignItems=Align.Center;
            var card=new ScrollView();card.style.paddingTop=18;card.style.paddingBottom=18;card.style.paddingLeft=20;card.style.paddingRight=20;
            card.AddToClassList("sgb-dialog");
            card.style.backgroundColor=new Color(0.105f,0.125f,0.150f);card.style.width=Length.Percent(90);card.style.maxWidth=680;card.style.maxHeight=Length.Percent(92);
            var heading=L(title);heading.AddToClassList("sgb-window-title");heading.style.whiteSpace=WhiteSpace.Normal;heading.style.unityFontStyleAndWeight=FontStyle.Bold;heading.style.marginBottom=12;card.Add(heading);overlay.Add(card);(modal??root).Add(overlay);nestedModal=overlay;overlay.schedule.Execute(()=>UiDirection.Apply(overlay,UiText.RightToLeft));return card;
        }
        void CloseNested(){nestedModal?.RemoveFromHierarchy();nestedModal=null;}
        /// <summary>
        /// Back closes the nested dialog first, then runs the modal's close action. If that action
        /// is null, as for an offer reply, the dialog ignores back.
        /// </summary>
        void HandleBackButton()
        {
            if (nestedModal!=null) CloseNested();
            else if (modal!=null) modalCloseAction?.Invoke();
        }
        /// <summary>
        /// Online, this opens the end-online dialog or the lobby instead. It does nothing while a
        /// dialog is open. Starting checks the 1–99 range and saves the target. It then resets the
        /// bot round and the recording, and begins a new match with the rule toggles looked up by
        /// key.
        /// </summary>
        void NewGame() { if(OnlineMode){if(OnlineActive)EndOnlineDialog();else ShowLobby();return;}if(modal!=null)return;var card=Dialog("Neues Spiel – bis wie viel Punkte? Die laufende Partie wird beim Start ersetzt.");var target=new IntegerField(T("Bis wieviel?")+" (1–99)",1000);target.value=PreferredTarget();card.Add(target);
            var ruleToggles=new Dictionary<string,Toggle>();AddMatchRuleRow(card,ruleToggles,RulePreference,SaveRulePreference);
            var error=new Label();error.style.color=new Color(1f,.5f,.4f);error.style.whiteSpace=WhiteSpace.Normal;card.Add(error);Button(card,"Spiel starten",()=>{ if(target.value<1||target.value>99){error.text=T("Bis wieviel?")+" (1–99)";return;}SavePreferredTarget(target.value);Close();ResetBotRound();ResetRecording();Change(Match.Start(target.value,ruleToggles["jacoby"].value,ruleToggles["holland"].value,ruleToggles["beavers"].value)); });Button(card,"Abbrechen",Close); }
        void ConfirmQuit() {
            var card=Dialog(T("Simple Backgammon wirklich beenden?"));
            var row=new VisualElement();row.style.flexDirection=FlexDirection.Row;row.style.justifyContent=Justify.Center;row.style.marginTop=10;card.Add(row);
            // `Application.Quit` only takes effect in a built player.
            var quit=Button(row,"Beenden",()=>Application.Quit());quit.style.marginRight=40;
            quit.style.color=new Color(1,0.34f,0.28f);
            Button(row,"Abbrechen",Close);
        }
        void ConfirmDouble() {
            // The prompt shows the cube value after doubling, e.g. cube 2 shows ×4. Offline, the
            // reply dialog opens right after the offer is made.
            if(!Playing||!match.CanDouble(board.Turn))return;var card=Dialog(Name(board.Turn)+": "+T("Verdopplung anbieten")+" ×"+match.Cube*2+"?");
            Button(card,"Doppel anbieten",()=>{Close();if(OnlineMode)OnlineCommand("double");else {Change(match.OfferDouble(board.Turn));OfferReply();}});Button(card,"Abbrechen",Close);
        }
        void ChooseResignation() {
            if(!Playing)return;var card=Dialog(Name(board.Turn)+": "+T("Runde aufgeben?"));
            // Levels 1 to 3 are worth cube × level points, e.g. cube 4 at level 2 gives 8 points
            // to the opponent; with Jacoby and the cube centred every level scores 1.
            for(int level=1;level<=3;level++){int lv=level;Button(card,Level(lv)+" · "+ResignPoints(lv)+" "+T("Punkte")+" → "+Name(-board.Turn),()=>{Close();
            if(OnlineMode){OnlineCommand("resign",Fields("level",lv));}
            else {Change(match.OfferResignation(board.Turn,lv));OfferReply();}});}
            Button(card,"Weiterspielen",Close);
        }
        /// <summary>
        /// For example, cube 2 with `ScoredLevel(3)` returning 3 gives 6 points.
        /// </summary>
        int ResignPoints(int level)=>match.Cube*match.ScoredLevel(level);
        /// <summary>
        /// Opens the dialog that answers a pending offer, unless replaying. When the bot plays and
        /// side 1 made the offer, it schedules the bot's answer 0.7 seconds later instead. The
        /// responder is always the other side, `-o.From`.
        /// </summary>
        void OfferReply() {
            if(OnlineMode){OnlineOfferReply();return;}
            if(replaying) return;var o=match.Pending;if(o==null)return;
            if(UseBot&&o.From==1){nextBotAction=Time.unscaledTime+.7f;Refresh();return;}
            int responder=-o.From;
            // For example, side 1 doubling at cube 2 shows ×4, and declining gives 2 points to
            // side 1.
            string text=Name(o.From)+" → "+Name(responder)+"\n"+(o.Kind==OfferKind.Double
                ?T("Verdopplung anbieten")+" ×"+match.Cube*2+"\n"+T("Ablehnen")+": "+match.Cube+" "+T("Punkte")+" → "+Name(o.From)
                :T("Aufgabe anbieten")+": "+Level(o.Level)+"\n"+T("Annehmen")+": "+ResignPoints(o.Level)+" "+T("Punkte")+" → "+Name(responder));
            // Setting the close action to null keeps the back button from dismissing an offer
            // without an answer.
            var card=Dialog(text);modalCloseAction=null;
            Button(card,"Annehmen",()=>{Close();Change(match.Answer(responder,true));});
            // The label is Beaver for the first redouble in the chain and Raccoon after that.
            // `OfferReply` runs again so the other side can answer the new offer.
            if(o.Kind==OfferKind.Double&&match.CanBeaver(responder))Button(card,o.Chain==0?T("Beaver"):T("Raccoon"),()=>{Close();Change(match.Beaver(responder));OfferReply();});
            // `escalation` is worked out before `Answer` changes the match. It holds only offline
            // against the bot, when the bot (side -1) offered a resignation below level 3 and it
            // was declined.
            Button(card,o.Kind==OfferKind.Double?"Ablehnen – Runde abgeben":"Ablehnen – weiterspielen",()=>{Close();bool escalation=!OnlineMode&&UseBot&&o.Kind==OfferKind.Resignation&&o.From==-1&&o.Level<3;Change(match.Answer(responder,false));if(escalation)StartResignEscalation(o.Level);});
        }
        /// <summary>
        /// Stops pending bot and online work, frees the textures and UI settings this component
        /// created, and empties the UI root.
        /// </summary>
        void OnDisable()
        {
            CancelBot();CancelOnlineRequest();ReleaseCountries();ReleaseDirectoryAvatars();
            foreach(var value in avatarTextures)ReleaseObject(value);avatarTextures.Clear();
            modal = null; advanceAt = 0;
            if(document!=null){
                document.rootVisualElement?.Clear();
                document.panelSettings=null;
            }
            if(settings!=null)ReleaseObject(settings);
            ReleaseFonts();
        }
        /// <summary>
        /// `Destroy` runs only in play mode; in the editor, `DestroyImmediate` is needed.
        /// </summary>
        static void ReleaseObject(UnityEngine.Object value)
        {
            if(value==null)return;
            if(Application.isPlaying)Destroy(value);else DestroyImmediate(value);
        }
        string ArchiveFolder=>Path.Combine(Application.persistentDataPath,"Recordings");
        /// <summary>
        /// Each frame stores the exported match, the selection, the chosen die and the bot state,
        /// with the custom profiles copied. The timestamp uses the round-trip "O" format.
        /// </summary>
        RecordingFrame Capture(string text)=>new RecordingFrame{Event=text,Utc=DateTime.UtcNow.ToString("O"),Match=match.Export(),
            SelectedSource=selected,SelectedDie=die,Bot=new BotStateData{Selection=selectedBot,Round=botRound,Rolls=botRolls,Seed=botSeed,
            PreRollChecked=preRollChecked,ResignOffered=resignOffered,UnfairDoubleUsed=unfairDoubleUsed,
            Profiles=customBots.Select(p=>p.Copy()).ToArray()}};
        /// <summary>
        /// Starts a fresh journal and stamps its creation time and UI language.
        /// </summary>
        void ResetRecording()
        {
            replaying=false;autoPlaying=false;pausedLive=null;pausedJournal=null;journal=new List<RecordingFrame>();
            recordingCreated=DateTime.UtcNow.ToString("O");recordingLanguage=UiText.Language;
        }
        /// <summary>
        /// Nothing is recorded during replay or online play. With no text given, the first frame is
        /// labelled with the target, and later frames with the change since the last frame.
        /// </summary>
        void RecordState(string text=null)
        {
            if(replaying||OnlineMode)return;
            if(text==null)text=journal.Count==0?"Partiebeginn · Ziel "+match.Target:Describe(journal[journal.Count-1].Match,match.Export());
            journal.Add(Capture(text));
        }
        void RecordOnlineState(string text)
        {
            if(replaying)return;
            journal.Add(Capture(text));
        }
        static string Side(int p)=>T(p==1?"Weiß":"Schwarz");
        /// <summary>
        /// Labels the change between two snapshots by the first case that fits: new round, new
        /// offer, offer settled, turn change, roll, undo, then a checker move. A note is added when
        /// a round winner appears.
        /// </summary>
        static string Describe(MatchData before, MatchData after)
        {
            var alter=before.Board;var neu=after.Board;string text=T("Gespeicherter Stand");
            if(after.Round>before.Round)text=T("Runde")+" "+after.Round;
            else if(after.Pending!=null&&after.HasPending&&!before.HasPending)text=Side(after.Pending.From)+((OfferKind)after.Pending.Kind==OfferKind.Resignation?" · "+T("Aufgabe anbieten")+": "+Level(after.Pending.Level):" · "+T("Verdopplung anbieten")+" ×"+after.Cube*2);
            else if(before.HasPending&&!after.HasPending)text=after.Cube>before.Cube?T("Annehmen")+" · "+T("Doppler")+" ×"+after.Cube:neu.Winner!=0?T("Runde beendet"):T("Ablehnen");
            else if(neu.Turn!=alter.Turn)text=Side(neu.Turn)+T(" ist am Zug");
            else if(!alter.Rolled&&neu.Rolled)text=Side(neu.Turn)+" · "+T("Würfel")+" "+string.Join(" / ",neu.Roll);
            else if(after.History.Length<before.History.Length&&neu.Winner==0)text=Side(neu.Turn)+" · "+T("Rückgängig");
            else if(alter.Dice.Length>neu.Dice.Length){
                // Multiplying by the mover's sign makes a loss of the mover's checkers negative.
                // For example, side 1 moving from index 7 to 3 gives delta -1 at 7 and +1 at 3,
                // shown as "8 → 4". A hit target going from -1 to +1 gives +2, which still counts
                // as the target.
                int from=-2,to=-2,dir=alter.Turn;
                for(int i=0;i<24;i++){int delta=(neu.Points[i]-alter.Points[i])*dir;if(delta<0)from=i;if(delta>0)to=i;}
                // Bar entry and bearing off don't show up on the 24 points, so they override the
                // scan: Move.Bar marks the bar as source and Move.Off marks off the board as
                // target. The display adds one, so points read 1 to 24.
                if(neu.Bar(dir)<alter.Bar(dir))from=Move.Bar;if(neu.Off(dir)>alter.Off(dir))to=Move.Off;
                // The dice used are the old dice minus the remaining ones, taken as a multiset:
                // [5,5,5,5] before and [5,5,5] after leaves [5].
                var used=alter.Dice.ToList();foreach(int d in neu.Dice)used.Remove(d);
                text=Side(dir)+": "+(from==Move.Bar?T("Bar"):(from+1).ToString())+" → "+(to==Move.Off?T("Aus"):(to+1).ToString())+" · "+T("Würfel")+" "+string.Join(",",used);
                // A rise in the opponent's bar count means this move hit a checker.
                if(neu.Bar(-dir)>alter.Bar(-dir))text+=T(" · geschlagen");
            }
            if(alter.Winner==0&&neu.Winner!=0)text+=" · "+Side(neu.Winner)+T(" hat gewonnen")+(after.Results.Length>0?" · "+after.Results.Last().Points+" "+T("Punkte"):"");
            return text;
        }
    }
}
