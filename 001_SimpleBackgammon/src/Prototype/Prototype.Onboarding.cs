/*
 * Runs the online onboarding and account-switching dialogs: country selection, a display-size
 * step, then registering a new account or loading one from an ID file, a remembered account or a
 * typed access key. Each step closes the current dialog and opens a modal with a dark background
 * and no close action, and the next step is passed in as a callback, so BeginOnboarding chains
 * ShowCountries, ShowScalingStep and ShowAccountChoice. Account state lives in shared fields such
 * as accessToken, onlineProfile and onlineAuthenticated, which RestartOnboarding,
 * AddAnotherAccount and Logout reset along with online PlayerPrefs keys. Match-target and rule
 * preferences read the sgb.play keys first and fall back to sgb.online keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimpleBackgammon.Core;
using SimpleBackgammon.Online;
using SimpleBackgammon.Presentation;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.UIElements;
namespace SimpleBackgammon.Prototype
{
    public sealed partial class Prototype
    {
        /// <summary>
        /// Adds a wrapping row to panel and returns it. When a country is selected, the row shows
        /// that country's flag and code. The edit button is always added; it reopens the country
        /// list and passes returnTo on.
        /// </summary>
        private VisualElement CountryInfo(VisualElement panel, Action returnTo)
        {
            CountryEntry country = SelectedCountry();
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexWrap = Wrap.Wrap;
            panel.Add(row);
            if (country != null)
            {
                // The flag sprites must exist before countrySprites is indexed by country.Index on
                // the next line.
                EnsureCountryFlags();
                // Picking is ignored, so the flag image never receives pointer events.
                Image flag = new Image { sprite = countrySprites[country.Index], scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                flag.style.width = 25; flag.style.height = 19; flag.style.marginRight = 6;
                row.Add(flag);
                row.Add(OnlineLabel(country.Code));
            }
            IconButton(row, LobbyIcon("pencil"), O("account.9"), () => ShowCountries(returnTo, null), true);
            return row;
        }
        /// <summary>
        /// Adds a note only when a country is selected and its language is not in UiText.Codes.
        /// With no selected country, nothing is added.
        /// </summary>
        private void LanguageFallback(VisualElement panel)
        {
            CountryEntry country=SelectedCountry();
            if(country!=null&&!UiText.Codes.Contains(country.Language))
            {
                Label note=OnlineLabel("Your country's language is not available. English is used by default. You can select another language.");
                note.AddToClassList("sgb-literal-ltr");
                note.style.fontSize=12;
                panel.Add(note);
            }
        }
        /// <summary>
        /// Sets restoringOnline before closing the current dialog, shows a connecting dialog, then
        /// asks the server for the current profile with the "me" request.
        /// </summary>
        private void RestoreOnlineAccount()
        {
            restoringOnline = true;
            Close();
            Dialog("Simple Backgammon").Add(OnlineLabel(O("connecting")));
            modal.style.backgroundColor = new Color(.055f,.065f,.075f);
            modalCloseAction = null;
            SendOnline("me", null, r =>
            {
                // The reply is rejected with FormatException unless it carries a profile whose id
                // passes Protocol.Hex with length 32. Only after that check are the profile,
                // authentication flag and ban time taken over.
                if (r.profile == null || !Protocol.Hex(r.profile.id,32)) throw new FormatException("Invalid profile.");
                onlineProfile=r.profile; onlineAuthenticated=true; restoringOnline=false;
                RememberProfile(); onlineBan=r.profile.bannedUntil; ShowLobby(); nextOnlinePoll=0; SyncCountry();
            },false);
        }
        /// <summary>
        /// Rejects the current access token through OnlineAccess.Reject. IO and permission failures
        /// there are only logged, so the reset below still runs.
        /// </summary>
        private void RestartOnboarding()
        {
            try { OnlineAccess.Reject(accessToken); } catch(Exception invalid)when(invalid is IOException||invalid is UnauthorizedAccessException) { Debug.LogWarning("Rejected online access could not be archived."); }
            accessToken=null; restoringOnline=false; onlineAuthenticated=false; onlineProfile=null; onlineRoom=null; onlineState=null; onlineLobby=null; onlineSearching=false; onlineWatching=false; onlineNotice=null; onlineBan=0;
            // Only three keys are deleted here, so the remembered sgb.online.name survives a
            // restart. Logout and AddAnotherAccount also delete it.
            foreach(string key in new[]{"sgb.online.id","sgb.online.code","sgb.online.room"}) PlayerPrefs.DeleteKey(key);
            // Opens the country list with no completion action and no cancel action.
            PlayerPrefs.Save(); Close(); ShowCountries(null,null);
        }
        private void AddAnotherAccount()
        {
            // Stashes the current token and profile so that CancelAddAccount can return to this
            // account.
            previousAccountToken=accessToken; previousAccountProfile=onlineProfile;
            accessToken=null; restoringOnline=false; onlineAuthenticated=false; onlineProfile=null; onlineRoom=null; onlineState=null; onlineLobby=null; onlineSearching=false; onlineWatching=false; onlineNotice=null; onlineBan=0; avatarChoice=0; avatarChanged=false;
            foreach(string key in new[]{"sgb.online.id","sgb.online.code","sgb.online.room","sgb.online.name"}) PlayerPrefs.DeleteKey(key);
            // CancelAddAccount takes the place that DeclineOnlineOnboarding has in
            // BeginOnboarding, so leaving the country list returns to the stashed account.
            PlayerPrefs.Save(); Close(); ShowCountries(null,CancelAddAccount);
        }
        private void CancelAddAccount()
        {
            // Authentication is derived from whether a profile was stashed, and the ban time falls
            // back to 0 without one. The stash is cleared afterward so it cannot be restored a
            // second time.
            accessToken=previousAccountToken; onlineProfile=previousAccountProfile; onlineAuthenticated=onlineProfile!=null; onlineBan=onlineProfile?.bannedUntil??0; previousAccountToken=null; previousAccountProfile=null; Close(); profileTab=0; ShowOnlineProfile();
        }
        /// <summary>
        /// Shows onlineNotice in red with three exits: retry the restore, sign in through the
        /// profile screen, or continue offline. Both non-retry exits clear restoringOnline first.
        /// </summary>
        private void RestoreOnlineError()
        {
            Close(); var panel=Dialog("Simple Backgammon"); modal.style.backgroundColor=new Color(.055f,.065f,.075f); modalCloseAction=null;
            var error=OnlineLabel(onlineNotice); error.style.color=new Color(1,.4f,.35f); panel.Add(error);
            Button(panel,O("retry"),RestoreOnlineAccount); Button(panel,O("signIn"),()=>{restoringOnline=false;ShowOnlineProfile();});
            Button(panel,O("lobby.16"),()=>{restoringOnline=false;onlineRoom=null;OfflineAgain();});
        }
        private void ReleaseCountries()
        {
            // Each flag sprite is released before the list is cleared, and the atlas is released
            // and its field set to null, so no released object stays referenced.
            foreach (Sprite flag in countrySprites) ReleaseObject(flag);
            countrySprites.Clear();
            ReleaseObject(countryAtlas);
            countryAtlas=null;
        }
        private void BeginOnboarding()
        {
            // The first argument runs when a country is chosen and leads through the scaling step
            // to the account choice. The second is the decline path.
            ShowCountries(()=>ShowScalingStep(ShowAccountChoice),DeclineOnlineOnboarding);
        }
        /// <summary>
        /// Lets the user change UserUiScale in steps of 0.05 and shows it as a rounded percentage,
        /// for example 1.00 becomes 1.05 and shows "105%". The panel is stretched to full width.
        /// "Weiter" closes the dialog and then calls completed.
        /// </summary>
        private void ShowScalingStep(Action completed)
        {
            Close();
            var panel=Dialog(T("Anzeigegröße"));
            panel.style.width=Length.Percent(100);
            panel.style.maxWidth=StyleKeyword.None;
            modal.style.backgroundColor=new Color(.055f,.065f,.075f);
            modalCloseAction=null;
            panel.Add(OnlineLabel(T("Wie groß sollen Tasten, Texte und Symbole dargestellt werden? Die Einstellung wird für dieses Gerät gespeichert und beim nächsten Start automatisch verwendet.")));
            var row=new VisualElement();
            row.style.flexDirection=FlexDirection.Row; row.style.alignItems=Align.Center; row.style.justifyContent=Justify.SpaceBetween; row.style.marginTop=24;
            panel.Add(row);
            // The glyph buttons are created with no action; their click handlers are attached
            // further down, once the value label exists to update.
            var smaller=GlyphButton(row,"−",T("Kleiner"),null);
            smaller.style.minWidth=64; smaller.style.minHeight=64; smaller.style.fontSize=28;
            // Rich text is off, so the percentage text is shown literally.
            var value=new Label(Mathf.RoundToInt(UserUiScale*100f).ToString()+"%"){enableRichText=false};
            value.style.fontSize=26; value.style.unityTextAlign=TextAnchor.MiddleCenter; value.style.flexGrow=1;
            row.Add(value);
            var larger=GlyphButton(row,"+",T("Größer"),null);
            larger.style.minWidth=64; larger.style.minHeight=64; larger.style.fontSize=28;
            smaller.clicked += ()=>{UserUiScale-=.05f; value.text=Mathf.RoundToInt(UserUiScale*100f).ToString()+"%";};
            larger.clicked += ()=>{UserUiScale+=.05f; value.text=Mathf.RoundToInt(UserUiScale*100f).ToString()+"%";};
            Button(panel,T("Weiter"),()=>{Close();completed();});
        }
        /// <summary>
        /// Offers the two account paths: ShowNewAccount registers a new account, and
        /// ShowRestoreChoice loads an existing one.
        /// </summary>
        private void ShowAccountChoice()
        {
            Close(); var panel=Dialog(T("Konto")); modal.style.backgroundColor=new Color(.055f,.065f,.075f); modalCloseAction=null;
            panel.Add(OnlineLabel(T("Möchtest du ein neues Konto anlegen oder ein vorhandenes Konto laden?")));
            var row=new VisualElement(); row.style.flexDirection=FlexDirection.Row; row.style.flexWrap=Wrap.Wrap; row.style.marginTop=16; panel.Add(row);
            Button(row,T("Neues Konto anlegen"),ShowNewAccount);
            Button(row,T("Vorhandenes Konto laden"),ShowRestoreChoice);
        }
        private void ShowNewAccount()
        {
            Close(); var panel=Dialog(T("Neues Konto anlegen")); modal.style.backgroundColor=new Color(.055f,.065f,.075f); modalCloseAction=null;
            // Prefilled with the last remembered profile name and limited to 30 characters.
            var name=new TextField(T("Profilname")){value=PlayerPrefs.GetString("sgb.online.name",""),maxLength=30}; panel.Add(name);
            var languageRow=new VisualElement(); languageRow.style.flexDirection=FlexDirection.Row; languageRow.style.alignItems=Align.Center; languageRow.style.marginTop=10; panel.Add(languageRow);
            languageRow.Add(OnlineLabel(T("Sprache")));
            var (topCodes,topLabels)=UiText.TopLevelPicker();
            // A German dialect is shown as "de" in the top-level picker, with the dialect picker
            // visible and set to that dialect. For any other language the dialect picker defaults
            // to "de" and stays hidden.
            bool germanDialect=UiText.IsGermanDialect(UiText.Language);
            // Math.Max turns a missing code, where IndexOf returns -1, into the first entry.
            var language=new DropdownField(topLabels,Math.Max(0,topCodes.IndexOf(germanDialect?"de":UiText.Language))){style={width=160,marginLeft=8}}; languageRow.Add(language); FixPopupHover(language);
            var (dialectCodes,dialectLabels)=UiText.DialectPicker();
            var dialect=new DropdownField(dialectLabels,Math.Max(0,dialectCodes.IndexOf(germanDialect?UiText.Language:"de"))){style={width=160,marginLeft=8,display=germanDialect?DisplayStyle.Flex:DisplayStyle.None}}; languageRow.Add(dialect); FixPopupHover(dialect);
            // The dialect picker is visible only while "de" is selected. A negative index is
            // ignored.
            language.RegisterValueChangedCallback(v=>{if(language.index<0)return;dialect.style.display=topCodes[language.index]=="de"?DisplayStyle.Flex:DisplayStyle.None;});
            var error=OnlineLabel(""); error.style.color=new Color(1,.45f,.35f); panel.Add(error);
            VisualElement row=new VisualElement(); row.style.flexDirection=FlexDirection.Row; row.style.flexWrap=Wrap.Wrap; row.style.marginTop=14; panel.Add(row);
            Button(row,T("Konto anlegen"),()=>{
                // Clicks are ignored while onlineBusy is set. A name that is empty after trimming
                // shows an error and nothing is sent.
                if(onlineBusy)return; string entered=name.value.Trim();
                if(entered.Length==0){error.text=O("profileName");return;}
                if(language.index>=0){
                    string selectedLanguage=topCodes[language.index];
                    // With "de" chosen, the selected dialect code replaces the top-level code.
                    if(selectedLanguage=="de"&&dialect.index>=0)selectedLanguage=dialectCodes[dialect.index];
                    UiText.Select(selectedLanguage);
                }
                // The language is selected before SaveSettings and before the fields are built, so
                // both the saved setting and the "language" field carry the new choice.
                SaveSettings();
                // The chosen avatar is sent inline as a base64 PNG data URI.
                string avatar="data:image/png;base64,"+Convert.ToBase64String(Avatar(avatarChoice).EncodeToPNG());
                var parameters=Fields(new object[]{"name",entered,"avatar",avatar,"language",UiText.Language});
                // The country field is added only when a country is selected.
                if(SelectedCountry()!=null)parameters["country"]=SelectedCountry().Code;
                SendOnline("register",parameters,r=>{
                    // Both the profile id (length 32) and the token (length 64) must pass
                    // Protocol.Hex, otherwise FormatException is thrown before any state is
                    // stored.
                    if(r.profile==null||!Protocol.Hex(r.profile.id,32)||!Protocol.Hex(r.token,64))throw new FormatException("Invalid registration.");
                    // The token is saved and the profile remembered before the ID file is written.
                    SaveAccess(r.token); onlineProfile=r.profile; onlineAuthenticated=true; RememberProfile();
                    PlayerPrefs.SetString("sgb.online.name",entered); PlayerPrefs.Save();
                    // If writing the ID file fails with an IO or permission error, the failure is
                    // only logged and idFilePath stays null.
                    string idFilePath=null; try{idFilePath=OnlineAccess.SaveIdFile(r.token,r.profile.code,r.profile.name);}catch(Exception storageFailure)when(storageFailure is IOException||storageFailure is UnauthorizedAccessException){Debug.LogWarning("Player ID file could not be created.");}
                    Close();
                    // A written ID file shows its path and then goes to the lobby. Otherwise the
                    // backup screen appears if accessSaved is false, and the lobby opens directly
                    // if it is true.
                    if(idFilePath!=null)ShowIdFileCreated(idFilePath,null);
                    else if(!accessSaved)ShowAccessBackup();
                    else{ShowLobby();nextOnlinePoll=0;}
                },false);
            });
            Button(row,T("Zurück"),ShowAccountChoice);
        }
        /// <summary>
        /// Shows where the ID file was saved. Continuing runs onContinue when one is given, and
        /// opens the lobby otherwise.
        /// </summary>
        private void ShowIdFileCreated(string path,Action onContinue=null)
        {
            Close(); var panel=Dialog(T("Spieler-ID-Datei erstellt")); modal.style.backgroundColor=new Color(.055f,.065f,.075f); modalCloseAction=null;
            panel.Add(OnlineLabel(T("Deine Spieler-ID-Datei wurde hier gespeichert:")));
            // The path field is disabled so it displays the path without letting the user edit it.
            // Its inner input is marked left-to-right.
            var pathField=new TextField{value=path}; pathField.SetEnabled(false);
            pathField.Q("unity-text-input")?.AddToClassList("sgb-literal-ltr"); panel.Add(pathField);
            panel.Add(OnlineLabel(T("Kopiere diese Datei auf ein anderes Gerät (z. B. per USB-Stick oder Cloud-Ordner) und öffne dort \"Vorhandenes Konto laden\", um dich mit diesem Konto anzumelden.")));
            Button(panel,T("Weiter"),()=>{Close();if(onContinue!=null)onContinue();else{ShowLobby();nextOnlinePoll=0;}});
        }
        /// <summary>
        /// Lists three sign-in sources: ID files found in IdFolder, accounts remembered on this
        /// device, and a manual access key. The error label is created first so every load handler
        /// can write to it, but it is added near the end so it appears below the manual section.
        /// </summary>
        private void ShowRestoreChoice()
        {
            Close(); var panel=Dialog(T("Vorhandenes Konto laden")); modal.style.backgroundColor=new Color(.055f,.065f,.075f); modalCloseAction=null;
            var error=OnlineLabel(""); error.style.color=new Color(1,.45f,.35f);
            var idFiles=OnlineAccess.ListIdFiles();
            if(idFiles.Count>0)
            {
                panel.Add(OnlineLabel(T("Spieler-ID-Dateien in {0}:").Replace("{0}",OnlineAccess.IdFolder)));
                foreach(var entry in idFiles)
                {
                    var captured=entry;
                    var row=new VisualElement(); row.style.flexDirection=FlexDirection.Row; row.style.alignItems=Align.Center; row.style.marginTop=6; panel.Add(row);
                    // Shows the code alone when the file has no name, and "name (code)" otherwise.
                    row.Add(OnlineLabel(string.IsNullOrEmpty(captured.Data.name)?captured.Data.code:captured.Data.name+" ("+captured.Data.code+")"));
                    Button(row,T("Laden"),()=>SignInWithIdFile(captured,error));
                }
            }
            else panel.Add(OnlineLabel(T("Keine Spieler-ID-Datei gefunden. Lege eine .sbgid-Datei in {0} ab und öffne diese Seite erneut.").Replace("{0}",OnlineAccess.IdFolder)));
            // Remembered accounts are loaded only when OnlineAccess.Persistent is true. Otherwise
            // the empty list skips this section.
            var accounts=OnlineAccess.Persistent?OnlineAccess.LoadAccounts():new List<OnlineAccess.AccountEntry>();
            if(accounts.Count>0)
            {
                var separator=new VisualElement(); separator.style.height=1; separator.style.marginTop=14; separator.style.marginBottom=10; separator.style.backgroundColor=new Color(1,1,1,.15f); panel.Add(separator);
                panel.Add(OnlineLabel(T("Zuletzt auf diesem Gerät angemeldet:")));
                foreach(var account in accounts)
                {
                    var capturedAccount=account;
                    var row=new VisualElement(); row.style.flexDirection=FlexDirection.Row; row.style.alignItems=Align.Center; row.style.marginTop=6; panel.Add(row);
                    row.Add(OnlineLabel(string.IsNullOrEmpty(capturedAccount.name)?capturedAccount.code:capturedAccount.name));
                    Button(row,T("Laden"),()=>SignInWithAccount(capturedAccount,error));
                }
            }
            var divider=new VisualElement(); divider.style.height=1; divider.style.marginTop=14; divider.style.marginBottom=10; divider.style.backgroundColor=new Color(1,1,1,.15f); panel.Add(divider);
            var manualFoldout=new Foldout{text=T("Zugangsschlüssel manuell eingeben"),value=false}; panel.Add(manualFoldout);
            // The key field is masked and limited to 64 characters, the same length registration
            // requires of a token.
            var token=new TextField(O("secret")){isPasswordField=true,maxLength=64}; token.Q("unity-text-input")?.AddToClassList("sgb-literal-ltr"); manualFoldout.Add(token);
            Button(manualFoldout,O("signIn"),()=>SignInWithEnteredToken(token,error));
            panel.Add(error);
            Button(panel,T("Zurück"),ShowAccountChoice);
        }
        private void Logout()
        {
            Close();
            // Clearing the active account ignores IO and permission failures, so logout always
            // finishes.
            try{OnlineAccess.ClearActive();}catch(Exception clearFailure)when(clearFailure is IOException||clearFailure is UnauthorizedAccessException){}
            accessToken=null; onlineAuthenticated=false; onlineProfile=null; onlineRoom=null; onlineState=null; onlineLobby=null; onlineSearching=false; onlineWatching=false; onlineNotice=null; onlineBan=0;
            foreach(var key in new[]{"sgb.online.id","sgb.online.code","sgb.online.room","sgb.online.name"}) PlayerPrefs.DeleteKey(key);
            // After the reset, logout goes back to the account choice and skips the country and
            // scaling steps.
            PlayerPrefs.Save(); ShowAccountChoice();
        }
        private bool TournamentsEnabled
        {
            get
            {
                // Tournaments count as enabled when no profile is loaded.
                return onlineProfile?.tournamentsEnabled ?? true;
            }
        }
        /// <summary>
        /// Reads sgb.play.target first. When it is missing, it falls back to sgb.online.target,
        /// then sgb.target, then DefaultTarget, and the result is clamped to 1–99. For example, a
        /// stored 150 returns 99 and a stored 0 returns 1.
        /// </summary>
        private static int PreferredTarget()
        {
            int fallback=PlayerPrefs.GetInt("sgb.online.target",PlayerPrefs.GetInt("sgb.target",DefaultTarget));
            return Mathf.Clamp(PlayerPrefs.GetInt("sgb.play.target",fallback),1,99);
        }
        private static void SavePreferredTarget(int value)
        {
            // Clamped to the same 1–99 range as PreferredTarget and written only to the sgb.play
            // key.
            value=Mathf.Clamp(value,1,99);
            PlayerPrefs.SetInt("sgb.play.target",value);
            PlayerPrefs.Save();
        }
        /// <summary>
        /// Any nonzero stored value counts as true. With neither key set, the result is false.
        /// </summary>
        private static bool RulePreference(string id)
        {
            int fallback=PlayerPrefs.GetInt("sgb.online.rule."+id,0);
            return PlayerPrefs.GetInt("sgb.play.rule."+id,fallback)!=0;
        }
        private static void SaveRulePreference(string id,bool value)
        {
            // Only the sgb.play rule key is written. Once it exists, it takes precedence over the
            // sgb.online fallback.
            PlayerPrefs.SetInt("sgb.play.rule."+id,value?1:0);
            PlayerPrefs.Save();
        }
    }
}
