/*
 * Holds the small handler objects behind the prototype's interface. Each scope class keeps the
 * controls and back-reference one dialog needs, and its methods are wired up as callbacks for
 * buttons, field changes and online replies. A handler reads control values, updates the owning
 * Prototype's state, stores preferences through PlayerPrefs or the owner's save calls, and then
 * usually redraws with Close followed by a Show method. Online actions go through owner.SendOnline
 * with a message name, a field set from Fields and a reply handler, and several of them are
 * skipped while owner.onlineBusy is set. A few serializable classes describe JSON shapes for saved
 * bots, countries and recordings.
 */
using SimpleBackgammon.Core;
using SimpleBackgammon.Online;
using SimpleBackgammon.Presentation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UI = UnityEngine.UIElements;

namespace SimpleBackgammon.Prototype
{
    public sealed partial class Prototype : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Marked [Serializable] with public fields, which is the shape Unity's JsonUtility reads
        /// and writes.
        /// </summary>
        [Serializable] private sealed class SavedBots { public BotProfile[] Profiles; public bool[] Configured; }
        /// <summary>
        /// Pairs a BotPlan with a BotRoll so both can be passed around as one object.
        /// </summary>
        private sealed class Work { public BotPlan Plan; public BotRoll Roll; }
        /// <summary>
        /// Code and Language start as empty strings rather than null.
        /// </summary>
        [Serializable] private sealed class CountryEntry { public int Index; public string Code = ""; public string Language = ""; }
        /// <summary>
        /// Countries starts as an empty array rather than null, so code that walks it before any
        /// data is loaded sees no entries.
        /// </summary>
        [Serializable] private sealed class CountryData { public CountryEntry[] Countries = Array.Empty<CountryEntry>(); }
        /// <summary>
        /// Wraps one string in a field named value, so the JSON key is value.
        /// </summary>
        [Serializable] private sealed class JsonText { public string value; }

        /// <summary>
        /// Shared state for the online profile dialog. The nested tab, appearance, visibility,
        /// registration, account and token scopes reach the owner and the cached delegates through
        /// this object.
        /// </summary>
        private sealed class ProfileScope
        {
            public Prototype owner;
            public UI.DropdownField language;
            /// <summary>
            /// Indexed by language.index, so it must list codes in the same order as the language
            /// dropdown's choices.
            /// </summary>
            public List<string> topCodes;
            public UI.TextField name;
            public UI.DropdownField dialect;
            /// <summary>
            /// Indexed by dialect.index and must match the order of the dialect dropdown's choices.
            /// </summary>
            public List<string> dialectCodes;
            /// <summary>
            /// True when a profile already exists. SaveProfile then sends "profile" instead of
            /// "register" and skips the token check and token saving.
            /// </summary>
            public bool existing;
            /// <summary>
            /// Built from the matching method on first use and reused afterwards, so repeated
            /// clicks hand SendOnline the same delegate instance.
            /// </summary>
            public System.Action<Reply> onProfileReply;
            public System.Action onAccountSignedIn, onClose;
            public System.Action<string> onSignInError;
            public System.Action onTokenSignedIn;

            /// <summary>
            /// The four auto toggles store their flag and call SaveAutoSettings without Refresh.
            /// The pip and chance toggles below also call Refresh because they change what the
            /// board shows.
            /// </summary>
            internal void OnAutoRollWhiteChanged(UI.ChangeEvent<bool> e) { owner.autoRollWhite = e.newValue; owner.SaveAutoSettings(); }
            internal void OnAutoBearOffWhiteChanged(UI.ChangeEvent<bool> e) { owner.autoBearOffWhite = e.newValue; owner.SaveAutoSettings(); }
            internal void OnAutoRollBlackChanged(UI.ChangeEvent<bool> e) { owner.autoRollBlack = e.newValue; owner.SaveAutoSettings(); }
            internal void OnAutoBearOffBlackChanged(UI.ChangeEvent<bool> e) { owner.autoBearOffBlack = e.newValue; owner.SaveAutoSettings(); }
            internal void OnShowPipChanged(UI.ChangeEvent<bool> e) { owner.showPip = e.newValue; owner.SaveSettings(); owner.Refresh(); }
            internal void OnShowChanceChanged(UI.ChangeEvent<bool> e) { owner.showChance = e.newValue; owner.SaveSettings(); owner.Refresh(); }
            internal void CopyPlayerCode() { UnityEngine.GUIUtility.systemCopyBuffer = owner.onlineProfile.code; }
            /// <summary>
            /// A reply without a profile keeps the current one, but the dialog is still closed and
            /// reopened.
            /// </summary>
            internal void OnProfileReply(Reply r) { if (r.profile != null) owner.onlineProfile = r.profile; owner.Close(); owner.ShowOnlineProfile(); }
            internal void OnLanguageChanged(UI.ChangeEvent<string> e)
            {
                // An index of -1 means no entry is selected, and topCodes would throw if indexed
                // with it.
                if (language.index < 0) return;
                UiText.Select(topCodes[language.index]); owner.SaveSettings();
                // Saves the name typed so far before the interface is rebuilt, so the rebuild does
                // not lose unsaved input.
                UnityEngine.PlayerPrefs.SetString("sgb.online.name", name.value);
                owner.Close(); owner.BuildInterface(); owner.ShowOnlineProfile();
            }
            internal void OnDialectChanged(UI.ChangeEvent<string> e)
            {
                if (dialect.index < 0) return;
                UiText.Select(dialectCodes[dialect.index]); owner.SaveSettings();
                UnityEngine.PlayerPrefs.SetString("sgb.online.name", name.value);
                owner.Close(); owner.BuildInterface(); owner.ShowOnlineProfile();
            }
            internal void ShowAvatars() => owner.ShowAvatars(owner.ShowOnlineProfile);
            /// <summary>
            /// Registers a new account or updates the existing one with the trimmed name, the
            /// current avatar and the UI language.
            /// </summary>
            internal void SaveProfile()
            {
                if (owner.onlineBusy) return;
                string entered = name.value.Trim();
                // A name made only of spaces trims to empty, so it shows the profileName message
                // and sends nothing.
                if (entered.Length == 0) { owner.profileMessage.text = O("profileName"); return; }
                // Encodes the chosen avatar texture as PNG and embeds it as a base64 data URI
                // string.
                string avatar = "data:image/png;base64," + System.Convert.ToBase64String(UnityEngine.ImageConversion.EncodeToPNG(owner.Avatar(owner.avatarChoice)));
                var fields = Fields("name", entered, "avatar", avatar, "language", UiText.Language);
                // The country field is added only when a country is selected, so the field is left
                // out otherwise.
                if (owner.SelectedCountry() != null) fields["country"] = owner.SelectedCountry().Code;
                owner.SendOnline(existing ? "profile" : "register", fields, r =>
                {
                    // && binds tighter than ||, so the token is checked with Protocol.Hex(…, 64)
                    // only for a new registration, while the profile id is always checked with 32.
                    // The thrown exception stops everything that follows.
                    if (r.profile == null || !Protocol.Hex(r.profile.id, 32) || !existing && !Protocol.Hex(r.token, 64)) throw new FormatException("Invalid registration.");
                    string idFile = null;
                    // For a new account the token is saved first. Failing to write the ID file is
                    // only logged, which leaves idFile null and changes the screen chosen below.
                    if (!existing) { owner.SaveAccess(r.token); try { idFile = OnlineAccess.SaveIdFile(r.token, r.profile.code, r.profile.name); } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { UnityEngine.Debug.LogWarning("Player ID file could not be created."); } }
                    owner.onlineProfile = r.profile; owner.onlineAuthenticated = true; owner.RememberProfile();
                    // Clears the previous account token and profile once the new profile is in
                    // place.
                    UnityEngine.PlayerPrefs.SetString("sgb.online.name", entered); UnityEngine.PlayerPrefs.Save(); owner.previousAccountToken = null; owner.previousAccountProfile = null;
                    owner.Close();
                    // Picks the next screen in this order: the created ID file, then the access
                    // backup screen if access was not saved, and otherwise the lobby.
                    if (idFile != null) owner.ShowIdFileCreated(idFile, null);
                    else if (!owner.accessSaved) owner.ShowAccessBackup();
                    else { owner.ShowLobby(); owner.nextOnlinePoll = 0; }
                }, false);
            }
            /// <summary>
            /// True for every stored account whose token differs from the one currently in use.
            /// </summary>
            internal bool IsOtherAccount(OnlineAccess.AccountEntry a) => a.token != owner.accessToken;
            /// <summary>
            /// When a room is open it stays in the game view. Otherwise it goes to the lobby.
            /// </summary>
            internal void AfterAccountSignIn()
            {
                owner.Close();
                if (owner.onlineRoom != null) { owner.nextOnlinePoll = 0; owner.Refresh(); }
                else owner.ShowLobby();
            }
            internal void CopyAccessToken() => UnityEngine.GUIUtility.systemCopyBuffer = owner.accessToken;
            /// <summary>
            /// Does nothing without a loaded profile. On success it passes ReturnToProfile, so
            /// leaving the ID file notice reopens the profile dialog.
            /// </summary>
            internal void SaveIdFile()
            {
                if (owner.onlineProfile == null) return;
                try { string idFile = OnlineAccess.SaveIdFile(owner.accessToken, owner.onlineProfile.code, owner.onlineProfile.name); owner.ShowIdFileCreated(idFile, ReturnToProfile); }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { UnityEngine.Debug.LogWarning("Player ID file could not be created."); }
            }
            internal void ReturnToProfile() { owner.Close(); owner.ShowOnlineProfile(); }
            internal void ShowProfileError(string err) => owner.profileMessage.text = err;
            internal void AfterTokenSignIn()
            {
                owner.Close();
                if (owner.onlineRoom != null) { owner.nextOnlinePoll = 0; owner.Refresh(); }
                else owner.ShowLobby();
            }
        }
        /// <summary>
        /// Stores the tab index this button stands for and redraws the profile dialog on that tab.
        /// </summary>
        private sealed class ProfileTabScope { public int index; public ProfileScope profile; internal void SelectTab() { profile.owner.profileTab = index; profile.owner.ShowOnlineProfile(); } }
        private sealed class AppearanceScope
        {
            public UI.DropdownField themes;
            public UI.Label scaleValue;
            public ProfileScope profile;
            /// <summary>
            /// Stores the dropdown index as the theme, saves it, applies it to the view and
            /// refreshes.
            /// </summary>
            internal void OnThemeChanged(UI.ChangeEvent<string> e) { profile.owner.theme = themes.index; profile.owner.SaveSettings(); profile.owner.view.ApplyTheme(profile.owner.theme); profile.owner.Refresh(); }
            /// <summary>
            /// Changes the scale in steps of 0.05 and then reads the property back for the label,
            /// so the label shows whatever value the setter keeps. For example, 1.05 displays as
            /// 105%.
            /// </summary>
            internal void DecreaseScale() { profile.owner.UserUiScale -= .05f; scaleValue.text = UnityEngine.Mathf.RoundToInt(profile.owner.UserUiScale * 100) + "%"; }
            internal void IncreaseScale() { profile.owner.UserUiScale += .05f; scaleValue.text = UnityEngine.Mathf.RoundToInt(profile.owner.UserUiScale * 100) + "%"; }
        }
        private sealed class IdVisibilityScope
        {
            public bool idVisible;
            public ProfileScope profile;
            /// <summary>
            /// Sends the opposite of the current visibility, so true becomes accept=false. The
            /// reply goes through the shared profile handler.
            /// </summary>
            internal void ToggleIdVisibility() { if (!profile.owner.onlineBusy) profile.owner.SendOnline("idVisibility", Fields("accept", !idVisible), profile.onProfileReply ?? (profile.onProfileReply = profile.OnProfileReply), false); }
        }
        /// <summary>
        /// Holds the trimmed name so a registration reply can be handled outside SaveProfile.
        /// OnRegistered runs the same checks and screen choice as the reply lambda there.
        /// </summary>
        private sealed class RegistrationScope
        {
            public string entered;
            public ProfileScope profile;
            internal void OnRegistered(Reply r)
            {
                if (r.profile == null || !Protocol.Hex(r.profile.id, 32) || !profile.existing && !Protocol.Hex(r.token, 64)) throw new FormatException("Invalid registration.");
                string idFile = null;
                if (!profile.existing) { profile.owner.SaveAccess(r.token); try { idFile = OnlineAccess.SaveIdFile(r.token, r.profile.code, r.profile.name); } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { UnityEngine.Debug.LogWarning("Player ID file could not be created."); } }
                profile.owner.onlineProfile = r.profile; profile.owner.onlineAuthenticated = true; profile.owner.RememberProfile();
                UnityEngine.PlayerPrefs.SetString("sgb.online.name", entered); UnityEngine.PlayerPrefs.Save(); profile.owner.previousAccountToken = null; profile.owner.previousAccountProfile = null;
                profile.owner.Close();
                if (idFile != null) profile.owner.ShowIdFileCreated(idFile, null);
                else if (!profile.owner.accessSaved) profile.owner.ShowAccessBackup();
                else { profile.owner.ShowLobby(); profile.owner.nextOnlinePoll = 0; }
            }
        }
        private sealed class AccountScope
        {
            public OnlineAccess.AccountEntry account;
            public ProfileScope profile;
            /// <summary>
            /// Ignored while a request is busy. It signs in with the stored token and passes no
            /// error callback.
            /// </summary>
            internal void SignIn() { if (!profile.owner.onlineBusy) profile.owner.SignInWithToken(account.token, null, profile.onAccountSignedIn ?? (profile.onAccountSignedIn = profile.AfterAccountSignIn)); }
            /// <summary>
            /// Removes the stored account, then closes and reopens the profile dialog so the
            /// account list is drawn again.
            /// </summary>
            internal void Remove() { OnlineAccess.RemoveAccount(account.token); profile.owner.Close(); profile.owner.ShowOnlineProfile(); }
        }
        private sealed class TokenScope
        {
            public UI.TextField token;
            public ProfileScope profile;
            /// <summary>
            /// Signs in with the token as typed. Errors are written to the profile message label
            /// through the cached ShowProfileError delegate.
            /// </summary>
            internal void SignIn() => profile.owner.SignInWithToken(token.value, profile.onSignInError ?? (profile.onSignInError = profile.ShowProfileError), profile.onTokenSignedIn ?? (profile.onTokenSignedIn = profile.AfterTokenSignIn));
        }
        /// <summary>
        /// State for the lobby dialog. Create and find each keep their own rule toggles, keyed
        /// "jacoby", "holland" and "beavers", which must exist in those dictionaries.
        /// </summary>
        private sealed class LobbyScope
        {
            public Prototype owner;
            public UI.IntegerField target;
            public UI.Toggle privacy;
            public Dictionary<string, UI.Toggle> ruleToggles;
            public UI.TextField invite, opponent;
            public Dictionary<string, UI.Toggle> findRuleToggles;
            public System.Action<Reply> onCreateReply, onJoinReply, onFindReply, onCancelReply;
            internal void OpenProfile() { owner.Close(); owner.ShowOnlineProfile(); }
            internal void OpenBotSettings() { owner.Close(); owner.BotSettings(null, owner.ShowLobby); }
            /// <summary>
            /// Hides the lobby through onlineLobbyVisible before refreshing.
            /// </summary>
            internal void CloseLobby() { owner.Close(); owner.onlineLobbyVisible = false; owner.Refresh(); owner.nextOnlinePoll = 0; }
            /// <summary>
            /// Limits the target to 1–999. For example, 1200 becomes 999 and is written back
            /// without notify, so this handler does not run again. The clamped value is what gets
            /// saved.
            /// </summary>
            internal void OnTargetChanged(UI.ChangeEvent<int> e) { int value = UnityEngine.Mathf.Clamp(e.newValue, 1, 999); if (value != e.newValue) target.SetValueWithoutNotify(value); SavePreferredTarget(value); }
            internal void CreateRoom()
            {
                // ValidTarget decides whether anything is sent, and the request goes out even
                // while another is busy.
                if (!owner.ValidTarget(target.value)) return;
                owner.SendOnline("create", Fields("target", target.value, "private", privacy.value, "jacoby", ruleToggles["jacoby"].value, "holland", ruleToggles["holland"].value, "beavers", ruleToggles["beavers"].value), OnRoomCreated, false);
            }
            /// <summary>
            /// Switches to lobby tab 2 and stores the invite and room. It clears the watching flag,
            /// the state and the recording, and persists the room id under "sgb.online.room".
            /// </summary>
            internal void OnRoomCreated(Reply r) { owner.lobbyTab = 2; owner.onlineInvite = r.invite; owner.onlineRoom = r.roomId; owner.onlineWatching = false; owner.onlineState = null; owner.ResetRecording(); UnityEngine.PlayerPrefs.SetString("sgb.online.room", owner.onlineRoom); UnityEngine.PlayerPrefs.Save(); owner.Close(); owner.ShowLobby(); owner.nextOnlinePoll = 0; }
            /// <summary>
            /// Copies a share link made of a fixed prefix plus the stored invite code.
            /// </summary>
            internal void CopyInvite() { UnityEngine.GUIUtility.systemCopyBuffer = "https://callaza.example/bg/#invite=" + owner.onlineInvite; }
            internal void PeekInvite()
            {
                // Protocol.Invitation gives null for text it cannot use, and that case shows the
                // inviteInvalid error instead of sending.
                InviteScope scope = new InviteScope { lobby = this, code = Protocol.Invitation(invite.value) };
                if (scope.code == null) { owner.OnlineError("inviteInvalid"); return; }
                // Peeks before joining, so the player sees the room's rules first. Join only runs
                // from the rules dialog.
                owner.SendOnline("peekInvite", Fields("invite", scope.code), scope.OnInvitePeeked, false);
            }
            internal void OnJoined(Reply r) => owner.OpenOnlineRoom(r.roomId, false);
            internal void FindMatch()
            {
                if (!owner.ValidTarget(target.value)) return;
                string wanted = opponent.value.Trim();
                // An empty opponent box sends null, so the search does not ask for a specific
                // player.
                owner.SendOnline("find", Fields("target", target.value, "opponent", wanted.Length == 0 ? null : wanted, "jacoby", findRuleToggles["jacoby"].value, "holland", findRuleToggles["holland"].value, "beavers", findRuleToggles["beavers"].value), OnFindReply, false);
            }
            internal void OnFindReply(Reply r)
            {
                // A reply whose roomId passes Protocol.Hex(…, 32) opens that room. Any other reply
                // marks the player as searching and redraws the lobby.
                if (Protocol.Hex(r.roomId, 32)) owner.OpenOnlineRoom(r.roomId, false); else { owner.onlineSearching = true; owner.Close(); owner.ShowLobby(); }
            }
            internal void CancelSearch() => owner.SendOnline("cancel", null, OnSearchCancelled, false);
            internal void OnSearchCancelled(Reply r) { owner.onlineSearching = false; owner.Close(); owner.ShowLobby(); }
        }
        private sealed class LobbyTabScope { public int index; public LobbyScope lobby; internal void SelectTab() { lobby.owner.lobbyTab = index; lobby.owner.ShowLobby(); } }
        private sealed class InviteScope
        {
            public string code;
            public LobbyScope lobby;
            public System.Action joinAction;
            internal void OnInvitePeeked(Reply r)
            {
                // Passes Join as the confirm action, so the join request is sent only from the
                // rules dialog.
                lobby.owner.ShowJoinRules(r.target, r.jacoby, r.holland, r.beavers, r.creatorName, Join);
            }
            internal void Join() => lobby.owner.SendOnline("join", Fields("invite", code), lobby.onJoinReply ?? (lobby.onJoinReply = lobby.OnJoined), false);
        }
        /// <summary>
        /// One bot choice in the lobby. pick - 1 is passed to BotSettings, so pick 3 opens settings
        /// entry 2.
        /// </summary>
        private sealed class BotPickScope
        {
            public int pick;
            public Prototype owner;
            public System.Action<Reply> onCancelled;
            internal void OpenBotSettings() { owner.Close(); owner.BotSettings(pick - 1, owner.ShowLobby); }
            internal void Play()
            {
                // Does nothing while in a room or while a request is busy.
                if (owner.onlineRoom != null || owner.onlineBusy) return;
                // An active search is cancelled first, and the offline game starts only when the
                // cancel reply arrives.
                if (owner.onlineSearching) owner.SendOnline("cancel", null, onCancelled ?? (onCancelled = OnSearchCancelled), false);
                else StartOffline();
            }
            /// <summary>
            /// IndexOf gives -1 when pick is not among the visible choices. The dropdown is set
            /// only if OfflineAgain has left online mode.
            /// </summary>
            internal void StartOffline() { owner.OfflineAgain(); if (!owner.OnlineMode) { owner.botSelect.index = owner.VisibleBotChoices().IndexOf(pick); owner.NewGame(); } }
            internal void OnSearchCancelled(Reply r) { owner.onlineSearching = false; StartOffline(); }
        }
        private sealed class ChallengeScope
        {
            public UI.IntegerField score;
            public Prototype owner;
            public Profile player;
            public Dictionary<string, UI.Toggle> ruleToggles;
            public System.Action<Reply> onCreated;
            internal void OnScoreChanged(UI.ChangeEvent<int> e) { int value = UnityEngine.Mathf.Clamp(e.newValue, 1, 999); if (value != e.newValue) score.SetValueWithoutNotify(value); SavePreferredTarget(value); }
            internal void OnRoomCreated(Reply r)
            {
                owner.onlineInvite = r.invite;
                owner.lobbyTab = 2;
                // Stores the invite and sets lobby tab 2 before opening the room, so both are in
                // place when the room view is built.
                owner.OpenOnlineRoom(r.roomId, false);
            }
            internal void ReturnToLobby() => owner.ShowLobby();
        }
        private sealed class ChallengePrivacyScope
        {
            public bool choice;
            public ChallengeScope challenge;
            /// <summary>
            /// The privacy flag comes from this scope's choice, and the recipient is the challenged
            /// player's id. It is skipped for an invalid target or while a request is busy.
            /// </summary>
            internal void Create()
            {
                if (!challenge.owner.ValidTarget(challenge.score.value) || challenge.owner.onlineBusy) return;
                challenge.owner.SendOnline("create", Fields("target", challenge.score.value, "private", choice, "recipient", challenge.player.id, "jacoby", challenge.ruleToggles["jacoby"].value, "holland", challenge.ruleToggles["holland"].value, "beavers", challenge.ruleToggles["beavers"].value), challenge.onCreated ?? (challenge.onCreated = challenge.OnRoomCreated), false);
            }
        }
        private sealed class FileScope
        {
            public Prototype owner;
            public UI.TextField name;
            public UI.Label statusText;
            public UI.TextField loadPath;
            public UI.VisualElement saved;
            internal void LoadEntered() => Load(loadPath.value);
            internal void OpenFolder()
            {
                // Creates the folder first so opening it does not fail when it is missing. The
                // trailing separator makes Uri produce a folder URI.
                try { Directory.CreateDirectory(owner.ArchiveFolder); UnityEngine.Application.OpenURL(new Uri(owner.ArchiveFolder + Path.DirectorySeparatorChar).AbsoluteUri); }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { FileError(statusText, error); }
            }
            internal void CopyPath()
            {
                UnityEngine.GUIUtility.systemCopyBuffer = loadPath.value;
                // Copies the path text as entered, without checking that the file exists.
                statusText.text = T("Kopiert");
            }
            internal void ReplayCurrent()
            {
                // Replays the game in progress from its exported recording. IO and argument errors
                // go to the status label.
                try { owner.EnterReplay(owner.ExportRecording()); }
                catch (Exception error) when (error is IOException || error is ArgumentException) { FileError(statusText, error); }
            }
            internal void CloseDialog() { owner.Close(); owner.Refresh(); }
            internal void Load(string path)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("Bitte eine Datei wählen oder einen vollständigen Dateipfad eingeben.");
                    // Trims the path so stray spaces around a pasted path do not stop the file
                    // from being found.
                    var info = new FileInfo(path.Trim());
                    // Files must exist and be between 2 bytes and 64 MB (67,108,864 bytes).
                    // InvalidDataException derives from SystemException, so the catch below names
                    // it, and these messages reach the status label.
                    if (!info.Exists || info.Length < 2 || info.Length > 64L * 1024 * 1024) throw new InvalidDataException("Datei fehlt, ist leer oder größer als 64 MB.");
                    GameRecording recording = UnityEngine.JsonUtility.FromJson<GameRecording>(File.ReadAllText(info.FullName, Encoding.UTF8));
                    // A null result from JsonUtility is treated as a file without a recording.
                    if (recording == null) throw new InvalidDataException("Die Datei enthält keine Aufzeichnung.");
                    owner.EnterReplay(recording);
                }
                catch (Exception error) when (error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is ArgumentException || error is OverflowException)
                { FileError(statusText, error); }
            }
            internal void ListSaved()
            {
                // Clears the list and adds its heading before any folder access, so the heading is
                // shown even if listing fails.
                saved.Clear(); saved.Add(owner.L("Aufzeichnung"));
                try
                {
                    // A missing folder is shown as an empty list, not as an error.
                    if (!Directory.Exists(owner.ArchiveFolder)) { saved.Add(owner.L("Keine Einträge")); return; }
                    // Only recordings ending in .sgb.json are listed, newest first by last write
                    // time, and at most 50 of them.
                    var files = Directory.GetFiles(owner.ArchiveFolder, "*.sgb.json").OrderByDescending(File.GetLastWriteTimeUtc);
                    foreach (string entry in files.Take(50))
                    {
                        // Copies the path to a local variable so each button's lambda loads its
                        // own file.
                        string file = entry;
                        owner.Button(saved, Path.GetFileName(file), () => Load(file)).style.whiteSpace = UI.WhiteSpace.Normal;
                    }
                } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { UI.Label label = new UI.Label(); saved.Add(label); FileError(label, e); }
            }
        }
        /// <summary>
        /// Parses JSON into a GameRecording and throws the same InvalidDataException as
        /// FileScope.Load when the result is null.
        /// </summary>
        private static class RecordingFile { internal static GameRecording FromJson(string text) => UnityEngine.JsonUtility.FromJson<GameRecording>(text) ?? throw new InvalidDataException("Die Datei enthält keine Aufzeichnung."); }
        /// <summary>
        /// Binds one saved file path to FileScope.Load.
        /// </summary>
        private sealed class SavedFileScope { public string file; public FileScope files; internal void Load() => files.Load(file); }

        private sealed partial class bq { public UI.DropdownField picker; public Prototype nc; public System.Action onClose; public UI.VisualElement contents; internal void nd(UI.ChangeEvent<string> a) => nc.ShowBotProfile(contents, picker, picker.index); internal void ne() { nc.Close(); if (onClose != null) onClose(); else nc.Refresh(); } }
    }
}
