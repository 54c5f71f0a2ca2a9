/*
 * Records a game as a list of frames (the journal), plays those frames back and loads or saves
 * them as JSON files; it also handles UI settings, fonts and the score panel. Playback works by
 * restoring a whole frame: RestoreFrame rebuilds the match and all bot state from a snapshot, and
 * StepTo, auto-play and the toolbar buttons only move replayCursor and call it. EnterReplay parks
 * the live game, its journal, creation time and language in the paused fields. ReturnLive puts
 * them back. ConfirmContinue instead cuts the journal at the cursor and resumes play from there.
 * Outside playback, the toolbar only shows the step count.
 */
using SimpleBackgammon.Core;
using SimpleBackgammon.Online;
using SimpleBackgammon.Presentation;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;
using UnityEngine.Networking;

namespace SimpleBackgammon.Prototype
{
    public sealed partial class Prototype : MonoBehaviour
    {
        // ---------- Recorded game, playback and archive ----------
        void BuildRecordingControls(VisualElement toolbar)
        {
            gameToolbar = toolbar;
            archiveButton = GlyphButton(toolbar, "⇅", T("Speichern / Laden"), Archive);
            replayControls = new VisualElement { style = { flexGrow = 1, flexDirection = FlexDirection.Row, flexWrap=Wrap.Wrap } };
            toolbar.Add(replayControls);
            firstStep=Button(replayControls, "⏮", () => ManualStepTo(0)); firstStep.tooltip=T("Zum Anfang");
            // The order of these six calls fixes their indexes 0 to 5 in autoPlayButtons, and
            // RefreshRecordingControls relies on that order to highlight the active button, so
            // both places must change together.
            AutoPlayButton(replayControls, "◁◁◁", T("Sehr schnell rückwärts"), -1, 4f);
            AutoPlayButton(replayControls, "◁◁", T("Schnell rückwärts"), -1, 2f);
            previousStep=Button(replayControls, "◀", () => ManualStepTo(replayCursor - 1)); previousStep.tooltip=T("Ein Schritt zurück");
            AutoPlayButton(replayControls, "◁", T("Rückwärts laufen lassen"), -1, 1f);
            AutoPlayButton(replayControls, "▷", T("Vorwärts laufen lassen"), 1, 1f);
            nextStep=Button(replayControls, "▶", () => ManualStepTo(replayCursor + 1)); nextStep.tooltip=T("Ein Schritt vorwärts");
            AutoPlayButton(replayControls, "▷▷", T("Schnell vorwärts"), 1, 2f);
            AutoPlayButton(replayControls, "▷▷▷", T("Sehr schnell vorwärts"), 1, 4f);
            lastStep=Button(replayControls, "⏭", () => ManualStepTo(journal.Count-1)); lastStep.tooltip=T("Zum Ende");
            // Jumps to the frame stored as Cursor in the loaded file, which is where that
            // recording was saved from.
            Button(replayControls, "Gespeicherter Stand", () => ManualStepTo(savedCursor));
            var spacer = new VisualElement { style = { flexGrow = 1 } }; replayControls.Add(spacer);
            resumeButton=Button(replayControls, "Ab hier weiterspielen", ConfirmContinue);
            returnButton=Button(replayControls, "Zurück zum Spiel", ReturnLive);
            replayLabel = new Label { enableRichText=false }; replayLabel.style.whiteSpace=WhiteSpace.Normal; toolbar.Add(replayLabel);
            // Seeding an empty journal with a first frame means index 0 always exists, so playback
            // can always start at frame 0.
            if(journal.Count==0) { recordingLanguage=UiText.Language; RecordState(null); }
        }
        Button AutoPlayButton(VisualElement parent, string glyph, string tooltip, int direction, float speed)
        {
            var b = GlyphButton(parent, glyph, tooltip, () => SetAutoPlay(direction, speed));
            autoPlayButtons.Add(b); return b;
        }
        void SetAutoPlay(int direction, float speed)
        {
            if(!replaying) return;
            // Pressing the button that is already running toggles auto-play off.
            // Mathf.Approximately is used because the speeds are floats.
            if(autoPlaying && autoPlayDirection==direction && Mathf.Approximately(autoPlaySpeed,speed)) { StopAutoPlay(); return; }
            // Setting nextAutoStep to zero makes the next tick step at once instead of waiting one
            // interval.
            autoPlayDirection=direction; autoPlaySpeed=speed; autoPlaying=true; nextAutoStep=0f; RefreshRecordingControls();
        }
        void StopAutoPlay()
        {
            if(!autoPlaying) return;
            autoPlaying=false; RefreshRecordingControls();
        }
        void TickReplayAutoPlay()
        {
            // Unscaled time keeps playback running even if the game's time scale is changed.
            if(!autoPlaying||Time.unscaledTime<nextAutoStep) return;
            int next=replayCursor+autoPlayDirection;
            // Auto-play stops at either end of the journal rather than wrapping around.
            if(next<0||next>=journal.Count) { StopAutoPlay(); return; }
            // The interval is 0.9 seconds divided by the speed: 0.9 s at speed 1, 0.45 s at speed
            // 2 and 0.225 s at speed 4.
            nextAutoStep=Time.unscaledTime+0.9f/autoPlaySpeed; StepTo(next);
        }
        void ManualStepTo(int step) { StopAutoPlay(); StepTo(step); }
        void RefreshRecordingControls()
        {
            // In online mode the recording controls are left exactly as they are.
            if(replayControls==null||OnlineMode) return;
            archiveButton.style.display=SmallScreen()?DisplayStyle.None:DisplayStyle.Flex;
            replayControls.style.display=replaying?DisplayStyle.Flex:DisplayStyle.None;
            newGameButton.SetEnabled(!replaying);
            if(botSelect!=null) botSelect.SetEnabled(!replaying && match.Pending==null);
            // The cursor is shown counting from 1, so frame 0 of 12 reads "1/12".
            replayLabel.text=replaying?$"{T("Wiedergabe")} · {replayCursor+1}/{journal.Count} · {ReplayEvent()}":$"{T("Aufzeichnung")} · {journal.Count} {T("Schritte")}";
            if(replaying)
            {
                Enable(firstStep,replayCursor>0); Enable(previousStep,replayCursor>0);
                Enable(nextStep,replayCursor<journal.Count-1);Enable(lastStep,replayCursor<journal.Count-1); Enable(returnButton,pausedLive!=null);
                foreach(var button in autoPlayButtons) button.EnableInClassList("sgb-tab-active",false);
                if(autoPlaying)
                {
                    // This maps direction and speed back to the creation order. Backward speeds 4,
                    // 2 and 1 give 0, 1 and 2; forward speeds 1, 2 and 4 give 3, 4 and 5. For
                    // example, forward at speed 2 lights index 4 ("▷▷").
                    int active=autoPlayDirection<0?
                        (Mathf.Approximately(autoPlaySpeed,4f)?0:Mathf.Approximately(autoPlaySpeed,2f)?1:2):
                        (Mathf.Approximately(autoPlaySpeed,1f)?3:Mathf.Approximately(autoPlaySpeed,2f)?4:5);
                    autoPlayButtons[active].EnableInClassList("sgb-tab-active",true);
                }
                hint.text=T("Wiedergabe")+" · "+T("Gespeicherter Stand");
            }
            else autoPlaying=false;
        }
        string ReplayEvent()
        {
            // Describes the current frame by comparing it with the frame before it. Frame 0 has no
            // predecessor, so it shows round and score instead.
            var f=journal[replayCursor];
            if(replayCursor==0) return T("Runde")+" "+f.Match.Round+" · "+T("Punkte")+" "+f.Match.WhiteScore+":"+f.Match.BlackScore+" / "+f.Match.Target;
            var before=journal[replayCursor-1];
            // Selection 0 means two local players, 1 to 5 are standard profiles (index
            // selection-1), and higher values index the custom profiles at selection-6. For
            // example, selection 7 shows Profiles[1].
            if(before.Bot.Selection!=f.Bot.Selection) return T("Gegner")+": "+(f.Bot.Selection==0?T("2 lokale Spieler"):f.Bot.Selection<=5?T(BotProfile.Standard(f.Bot.Selection-1).Name):f.Bot.Profiles[f.Bot.Selection-6].Name);
            // These checks compare against the exact event texts stored in frames, so the recorded
            // texts and these literals must stay identical.
            if(f.Event=="Unfairer BOT: Wurf gezielt ausgewählt.") return T("Unfairer Spieler: Wurf gezielt gewählt · ")+string.Join(" / ",f.Match.Board.Roll);
            if(f.Event=="BOT-Einstellungen geändert") return T("BOT-Einstellungen");
            // Matches the prefix that ConfirmContinue records when play resumes from a replayed
            // step.
            if(f.Event!=null&&f.Event.StartsWith("Fortsetzung ab aufgezeichnetem Schritt ",StringComparison.Ordinal)) return T("Weiterspielen")+" · "+(replayCursor+1);
            return Describe(before.Match,f.Match);
        }
        static void FileError(Label label, Exception error)
        {
            // The full exception goes only to the log. The user sees a generic message.
            Debug.LogWarning(error.ToString());
            label.text=T("Datei konnte nicht verarbeitet werden. Details stehen im Protokoll.");
        }
        void RestoreFrame(RecordingFrame f)
        {
            // The bot is cancelled first, so no bot action still in flight lands on the restored
            // position.
            CancelBot();
            match=Match.Restore(f.Match);
            var state=f.Bot;
            selectedBot=state.Selection;
            // Select and ToArray build a new array from Copy results, so the live array is not the
            // one held by the frame.
            customBots=state.Profiles.Select(p=>p.Copy()).ToArray();
            botRound=state.Round;botRolls=state.Rolls;botSeed=state.Seed;
            preRollChecked=state.PreRollChecked;resignOffered=state.ResignOffered;unfairDoubleUsed=state.UnfairDoubleUsed;
            selected=f.SelectedSource;die=f.SelectedDie;advanceAt=0f;noticeUntil=0f;
            // The flag stays true only while the choices are swapped. The finally block clears it
            // even if an assignment throws.
            updatingBotChoices=true;
            try
            {
                // If selectedBot is not among the visible choices, IndexOf returns -1, and
                // Math.Max falls back to the first entry.
                botSelect.choices=VisibleBotNames();
                // The list holds the visible choices only, as the change handler maps them back.
                botSelect.SetValueWithoutNotify(botSelect.choices[Math.Max(0,VisibleBotChoices().IndexOf(selectedBot))]);
            }finally { updatingBotChoices=false; }
        }
        void StepTo(int step)
        {
            // Stepping is ignored outside playback and while a dialog is open.
            if(!replaying||modal!=null) return;
            // The step is clamped into the journal. With 10 frames, a step of 12 becomes 9 and -1
            // becomes 0.
            replayCursor=Mathf.Clamp(step,0,journal.Count-1);
            RestoreFrame(journal[replayCursor]);
            Refresh();
        }
        void EnterReplay(GameRecording file)
        {
            // Validate runs before any state changes, so a file that fails it leaves the live game
            // untouched.
            file.Validate();
            // The live game is saved only on the first entry. Opening another file while already
            // replaying keeps the original paused game instead of overwriting it with a replay
            // frame.
            if(!replaying)
            {
                pausedLive=Capture("Pausierter Spielstand");
                pausedJournal=journal; pausedCreated=recordingCreated; pausedLanguage=recordingLanguage;
            }
            CancelBot();
            replaying=true;autoPlaying=false;journal=file.Frames.ToList();recordingCreated=file.CreatedUtc;recordingLanguage=file.Language;
            // Playback always opens at frame 0. The file's saved cursor is only kept for the
            // "saved state" button.
            savedCursor=file.Cursor;replayCursor=0;Close();
            RestoreFrame(journal[0]);Refresh();
        }
        void ReturnLive()
        {
            // Returning only works while a paused live game exists.
            if(modal!=null||pausedLive==null) return;
            var live=pausedLive;journal=pausedJournal;recordingCreated=pausedCreated;recordingLanguage=pausedLanguage;
            pausedLive=null;pausedJournal=null;RestoreFrame(live);replaying=false;autoPlaying=false;Refresh();
            // If the restored match is waiting on a pending action, the reply prompt is shown
            // again.
            if(match.Pending!=null) OfferReply();
        }
        void ConfirmContinue()
        {
            if(modal!=null||!replaying) return;
            var dialog=Dialog("Ab dieser Stellung weiterspielen? Der spätere Verlauf wird in dieser Sitzung verworfen. Die Originaldatei bleibt unverändert. Die zuvor pausierte Partie wird ersetzt.");
            Button(dialog,"Hier weiterspielen",()=>
            {
                // Frames after the cursor are dropped: with the cursor at 4, frames 0 to 4 remain
                // and the last of them is restored.
                Close();journal=journal.Take(replayCursor+1).ToList();RestoreFrame(journal.Last());
                // The paused live game is discarded, and a continuation frame is appended whose
                // step number ReplayEvent later recognises.
                replaying=false;autoPlaying=false;pausedLive=null;pausedJournal=null;RecordState("Fortsetzung ab aufgezeichnetem Schritt "+(replayCursor+1));Refresh();
                if(match.Pending!=null) OfferReply();
            });
            Button(dialog,"Abbrechen",Close);
        }
        GameRecording ExportRecording()
        {
            // In live play, the current state is appended as a new frame first, so every export
            // (including each call from the archive dialog) adds one more frame.
            if(!replaying) RecordState("Aktueller Stand");
            return new GameRecording
            {
                Language=recordingLanguage??UiText.Language,CreatedUtc=recordingCreated,
                Cursor=replaying?replayCursor:journal.Count-1,Frames=journal.ToArray()
            };
        }
        string SaveRecording(string name,GameRecording recording)
        {
            // The name is trimmed and given the .sgb.json extension. File.WriteAllText replaces
            // any file of that name already in the folder.
            Directory.CreateDirectory(ArchiveFolder);var file=Path.Combine(ArchiveFolder,name.Trim()+".sgb.json");
            File.WriteAllText(file,JsonUtility.ToJson(recording,true),System.Text.Encoding.UTF8);return file;
        }
        void Archive()
        {
            // Online, the dialog only explains that archiving is a bot-mode feature.
            if(OnlineMode)
            {
                if(modal!=null) return;
                var dialog=Dialog("Training, lokale Spielstände und Wiederholung stehen im BOT-Modus zur Verfügung. Online werden alle Spielzüge vom Server geprüft.");
                Button(dialog,"Schließen",Close);
                return;
            }
            if(modal!=null) return;
            var d=Dialog("Spielaufzeichnungen speichern und laden");
            var saved=new VisualElement();
            var name=new TextField(T("Name")) {value="Backgammon",maxLength=60};
            var path=new TextField(T("Dateipfad") + " (.sgb.json)");path.Q("unity-text-input")?.AddToClassList("sgb-literal-ltr");
            d.Add(name);
            var status=new Label{enableRichText=false};status.style.whiteSpace=WhiteSpace.Normal;d.Add(status);
            var files=new FileScope{owner=this,name=name,statusText=status,loadPath=path,saved=saved};
            Button(d,"Aufzeichnung speichern",()=>
            {
                try
                {
                    var recording=ExportRecording();
                    var file=SaveRecording(name.value,recording);
                    status.text="✓ "+T("Gespeichert")+": "+Path.GetFileName(file);
                }catch(Exception error){FileError(status,error);}
                // The saved-file list is refreshed whether or not the save succeeded.
                files.ListSaved();
            });
            d.Add(path);
            Button(d,"Datei laden – Wiedergabe öffnen",()=>
            {
                var file=path.value?.Trim();
                // A path that contains "/" but does not exist is retried by file name in the
                // archive folder. For example, "/old/dir/game.sgb.json" becomes
                // ArchiveFolder/game.sgb.json if that file exists.
                if(!string.IsNullOrEmpty(file)&&!File.Exists(file)&&file.Contains("/"))
                {
                    var candidate=Path.Combine(ArchiveFolder,Path.GetFileName(file));
                    if(File.Exists(candidate)) file=candidate;
                }
                if(string.IsNullOrEmpty(file)||!File.Exists(file)) { status.text=T("Keine Datei unter diesem Pfad gefunden."); return; }
                // The same file is validated again inside EnterReplay.
                try{var loaded=RecordingFile.FromJson(File.ReadAllText(file));loaded.Validate();EnterReplay(loaded);status.text="✓ "+T("Datei geladen, öffnet im Wiedergabemodus.");}
                catch(Exception error){FileError(status,error);}
            });
            Button(d,T("Speicherordner")+" · "+T("Öffnen"),()=>{try{files.OpenFolder();status.text=T("Öffnen");}catch(Exception error){FileError(status,error);}});
            Button(d,T("Dateipfad")+" · "+T("Kopieren"),()=>
            {
                var file=path.value?.Trim();
                // An empty path also enters the fallback here, but GetFileName("") is empty, so
                // the candidate is the folder itself. File.Exists is false for a folder, which
                // leads to the not-found message.
                if(string.IsNullOrEmpty(file)||!File.Exists(file)&&file.Contains("/"))
                {
                    var candidate=Path.Combine(ArchiveFolder,Path.GetFileName(file??""));
                    if(File.Exists(candidate)) file=candidate;
                }
                if(string.IsNullOrEmpty(file)||!File.Exists(file)) { status.text=T("Keine Datei unter diesem Pfad gefunden."); return; }
                // Unity's TextEditor copies its selected text to the system clipboard.
                TextEditor editor=new TextEditor();editor.text=file;editor.SelectAll();editor.Copy();status.text=T("Dateipfad")+" · "+T("Kopieren");
            });
            Button(d,"Aktuelle Aufzeichnung ansehen",()=>{
                // While replaying, this button returns to the live game instead of exporting.
                if(replaying){Close();ReturnLive();return;}
                EnterReplay(ExportRecording());
            });
            d.Add(saved);files.ListSaved();
            var folderLabel=new Label(T("Speicherordner")+": "+ArchiveFolder);folderLabel.enableRichText=false;
            folderLabel.style.whiteSpace=WhiteSpace.Normal;d.Add(folderLabel);
            Button(d,"Schließen",Close);
        }
        static string T(string text) { return UiText.T(text); }
        Label L(string text)
        {
            var label=new Label(T(text));label.enableRichText=false;return label;
        }
        /// <summary>
        /// Custom profiles (selection above 5) keep their user-given names. Standard names go
        /// through translation.
        /// </summary>
        string ProfileName { get { return selectedBot>5?ActiveProfile.Name:T(ActiveProfile.Name); } }
        void LoadSettings()
        {
            UiText.Select(PlayerPrefs.GetString("sgb.language","de"));
            // A stored theme index outside themeKeys is clamped into range.
            theme=Mathf.Clamp(PlayerPrefs.GetInt("sgb.theme",0),0,themeKeys.Length-1);
            showPip=PlayerPrefs.GetInt("sgb.showPip",1)!=0;
            showChance=PlayerPrefs.GetInt("sgb.showChance",0)!=0;
            manualDirectionSwap=PlayerPrefs.GetInt("sgb.directionSwap",0)!=0;
        }
        float UserUiScale
        {
            // The user scale defaults to 1 and is held between 0.7 and 1.8 on both read and write.
            get {return Mathf.Clamp(PlayerPrefs.GetFloat("sgb.ui.userScale",1f),0.7f,1.8f);}
            set {PlayerPrefs.SetFloat("sgb.ui.userScale",Mathf.Clamp(value,0.7f,1.8f));PlayerPrefs.Save();ApplyUiScale();}
        }
        void ApplyUiScale()
        {
            if(settings==null) return;
            // On mobile with a known DPI, the device factor is dpi/240 held between 1 and 2. For
            // example, 320 dpi gives 1.33, and with a user scale of 1.5 the panel scale is 2.0.
            float device=Application.isMobilePlatform&&Screen.dpi>0?Mathf.Clamp(Screen.dpi/240f,1f,2f):1f;
            settings.scale=device*UserUiScale;
        }
        void PrepareFonts()
        {
            // Android devices do not necessarily provide complete emoji and
            // Arabic/Hebrew/CJK fallbacks, merely the Latin default. Load the
            // bundled Noto files directly so Android, Windows Editor and builds
            // do not depend on device-specific system fallbacks.
            sourceFonts=new[]{"NotoSans-Regular","NotoSansArabic-Regular","NotoSansHebrew-Regular",
                "NotoSansCJKsc-Regular","NotoSansSymbols2-Regular"}
                .Select(n=>Resources.Load<Font>("Fonts/"+n)).ToArray();
            if(sourceFonts.Any(f=>f==null))
                throw new InvalidOperationException("A bundled Noto font is missing. Import Runtime/Resources/Fonts before entering Play mode.");
            // Dynamic atlases with multiple textures let glyphs be added at runtime as new text
            // appears, rather than being fixed at creation.
            uiFonts=sourceFonts.Select(f=>FontAsset.CreateFontAsset(f)).ToArray();
            foreach (var font in uiFonts)
            {
                font.atlasPopulationMode=AtlasPopulationMode.Dynamic;
                font.isMultiAtlasTexturesEnabled=true;
            }
            panelText=ScriptableObject.CreateInstance<PanelTextSettings>();
            // At first every bundled font is a fallback. ApplyUiFont later removes the primary one
            // from this list.
            panelText.fallbackFontAssets=uiFonts.ToList();
            settings.textSettings=panelText;
        }
        void ApplyUiFont()
        {
            // Every non-Latin script has one explicit font selected by the app
            // UI language.
            int preferred=UiText.Language=="ar"?1:UiText.Language=="he"?2
                :UiText.Language=="zh-Hans"?3:0;
            panelText.fallbackFontAssets=uiFonts.Where(f=>f!=uiFonts[preferred]).ToList();
            root.style.unityFontDefinition=FontDefinition.FromSDFFont(uiFonts[preferred]);
            root.style.unityTextGenerator=TextGeneratorType.Advanced;
            root.languageDirection=UiText.RightToLeft?LanguageDirection.RTL:LanguageDirection.LTR;
            root.EnableInClassList("sgb-rtl",UiText.RightToLeft);
            // Explicit alignment is required in heterogeneous text rows; an
            // inherited Auto value can let a left-to-right UI starting with a
            // name, rating or code switch the whole row direction.
            root.style.unityTextAlign=UiText.RightToLeft?TextAnchor.UpperRight:TextAnchor.UpperLeft;
        }
        void SaveSettings()
        {
            PlayerPrefs.SetString("sgb.language",UiText.Language);
            PlayerPrefs.SetInt("sgb.theme",theme);
            PlayerPrefs.SetInt("sgb.showPip",showPip?1:0);
            PlayerPrefs.SetInt("sgb.showChance",showChance?1:0);
            PlayerPrefs.Save();
        }

        void UpdateStats(int side, int player)
        {
            // Player 1 is white, and every other value reads black's score.
            int score=player==1?match.WhiteScore:match.BlackScore;
            statName[side].text=Name(player);
            // The shared code row is shown only online, when OnlineSharedCode returns a value.
            var publicCode=OnlineMode?OnlineSharedCode(player):null;
            statCode[side].text=publicCode??"";
            statCode[side].style.display=publicCode!=null?DisplayStyle.Flex:DisplayStyle.None;
            statPoints[side].text=UiText.Ltr(score+"|"+match.Target);
            statChance[side].parent.style.display=showChance?DisplayStyle.Flex:DisplayStyle.None;
            if(showChance)
            {
                // WinChance is taken for white, and black gets the complement. For example, 0.634
                // shows white as ≈63% and black as ≈37%.
                double white=Bot.WinChance(board,1);
                statChance[side].text=UiText.Ltr("≈"+Math.Round(100*(player==1?white:1-white))+"%");
            }
            statPip[side].parent.style.display=showPip?DisplayStyle.Flex:DisplayStyle.None;
            if(showPip) statPip[side].text=UiText.Ltr(board.Pip(player).ToString());
            // Shows borne-off and bar checkers as "off|bar".
            statOffBar[side].text=UiText.Ltr(board.Off(player)+"|"+board.Bar(player));
        }
        void ReleaseFonts()
        {
            if(panelText!=null) ReleaseObject(panelText);
            if(uiFonts==null) return;
            // FontAsset does not own assigned .atlasTextures. Destroy those
            // dynamic pages; otherwise repaired/reloaded fonts leak textures.
            foreach(var font in uiFonts)
            {
                if(font==null) continue;
                if(font.atlasTextures!=null) foreach(var texture in font.atlasTextures) if(texture!=null) ReleaseObject(texture);
                if(font.material!=null) ReleaseObject(font.material);
                ReleaseObject(font);
            }
            // Clearing the array makes a second call skip the font loop.
            uiFonts=null;
        }
    }
}
