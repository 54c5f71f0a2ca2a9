/*
 * Runs the computer opponent, keeps bot profiles in PlayerPrefs, caches lobby avatars and shows
 * the country picker for a UI Toolkit backgammon board. When called repeatedly, TickBot takes one
 * bot step per call: it answers pending offers, decides on resigning or doubling before a roll,
 * rolls the dice, and plays queued moves that come from a background search. A search result is
 * applied only while `match` is still the same object it was at launch. Every bot state change
 * goes through BotChange, which swaps `match`, records it and refreshes the view, while CancelBot
 * throws away in-flight searches and queued moves. LoadBots must run before BotNames or
 * ActiveProfile read `customBots`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using SimpleBackgammon.Core;
using SimpleBackgammon.Online;
using SimpleBackgammon.Presentation;

namespace SimpleBackgammon.Prototype
{
    public sealed partial class Prototype : MonoBehaviour
    {
        /// <summary>
        /// Three user-editable profiles; selection indices 6 to 8 map to slots 0 to 2. The field
        /// stays null until LoadBots fills it.
        /// </summary>
        BotProfile[] customBots;
        int botRound, botRolls;
        /// <summary>
        /// preRollChecked limits the resign/double decision to once per turn before the roll,
        /// resignOffered limits resignation to once per round, and unfairDoubleUsed is passed into
        /// Bot.Roll.
        /// </summary>
        bool preRollChecked, resignOffered, unfairDoubleUsed;
        float nextBotAction, noticeUntil; string botNotice;
        /// <summary>
        /// botSnapshot is the `match` reference at search launch and is compared by reference, not
        /// by value.
        /// </summary>
        Label modeLabel; DropdownField botSelect; bool updatingBotChoices; CancellationTokenSource botCancel; Task<Work> botWork; Match botSnapshot;
        Task<int> resignEscalationWork;
        Match resignEscalationSnapshot;
        int resignEscalationInitialLevel;
        CountryEntry[] countries; Texture2D countryAtlas;
        bool restoringOnline;
        int lobbyTab;
        VisualElement lobbyTools;
        string previousAccountToken;
        Profile previousAccountProfile;
        VisualElement lobbyLists;
        Label[] lobbyTabLabels;
        Label lobbyMessage, profileMessage;
        int profileTab, avatarChoice;
        bool avatarChanged;
        const int AvatarCount = 50;
        const int DefaultTarget = 5;

        bool onlineMode, onlineAuthenticated, onlineHealthy, onlineSearching, onlineWatching, onlineLobbyVisible;
        string onlineRoom, onlineNotice, onlineInvite, shownOffer, eloShownFor, matchEndShownFor;
        Reply onlineState, onlineLobby;
        Profile onlineProfile;
        RecordingFrame offlineReturn;
        float nextOnlinePoll, onlineStateAt;
        long onlineBan; int onlinePollCount;
        Button onlineEntry, onlineExit, shareIdButton;
        Image onlineEntryIcon;
        Label onlineBanner, challengeBanner;
        string pendingChallengeRoom, closedShownFor;
        const float TimerSeconds = 120f;
        UnityWebRequest onlineRequest; int onlineEpoch; bool onlineBusy;
        string accessToken;
        Match match; int die; float advanceAt;
        UIDocument document; PanelSettings settings; VisualElement root, modal, cubeDock, compactBottomBar; Action modalCloseAction; BoardView view;
        Label status, hint; Button back, cube, resign, newGameButton, directionButton; Label tooltipLabel;
        bool autoRollWhite, autoBearOffWhite, autoRollBlack, autoBearOffBlack;
        VisualElement nestedModal;
        bool replaying; int replayCursor, savedCursor;
        RecordingFrame pausedLive; List<RecordingFrame> pausedJournal;
        string pausedCreated, recordingLanguage, pausedLanguage;
        VisualElement gameToolbar, replayControls; Label replayLabel;
        Button firstStep, previousStep, nextStep, lastStep, resumeButton, returnButton, archiveButton;
        bool autoPlaying; float nextAutoStep;
        bool showPip = true, showChance;
        bool manualDirectionSwap;
        int theme;
        PanelTextSettings panelText; UnityEngine.TextCore.Text.FontAsset[] uiFonts; Font[] sourceFonts;

        /// <summary>
        /// Index 0 of the selection means two local players, so no bot is active.
        /// </summary>
        bool UseBot => !OnlineMode && selectedBot > 0;
        /// <summary>
        /// For example, selectedBot 3 gives Standard(2) and selectedBot 7 gives a Copy of
        /// customBots[1]; Math.Max keeps index 0 from passing -1.
        /// </summary>
        BotProfile ActiveProfile => selectedBot > 5 ? customBots[selectedBot - 6].Copy() : BotProfile.Standard(Math.Max(0, selectedBot - 1));

        void LoadBots()
        {
            // Safe to call repeatedly, because it only loads once.
            if (customBots != null) return;
            // Defaults are built first, so a missing or unparsable save still leaves three named
            // slots.
            customBots = Enumerable.Range(1, 3).Select(i => new BotProfile { Name = T("Eigener BOT") + " " + i }).ToArray();
            try
            {
                var saved = JsonUtility.FromJson<SavedBots>(PlayerPrefs.GetString("sgb.bots", ""));
                // The save is used only when it holds exactly three profiles, and each slot is
                // replaced only when its saved profile is Valid.
                if (saved is { Profiles: { Length: 3 } })
                    for (var i = 0; i < 3; i++)
                        if (saved.Profiles[i] is { Valid: true })
                        {
                            customBots[i] = saved.Profiles[i];
                            // Uses the stored configured flag when the saved array has three
                            // entries; otherwise it infers the flag from the profile itself.
                            customBotConfigured[i] = saved.Configured is { Length: 3 } ? saved.Configured[i] : IsConfiguredCustomBot(customBots[i], i);
                        }
            }
            catch (ArgumentException) { Debug.LogWarning("Ungültige BOT-Profile: Standardwerte geladen."); }
            // The default 2 selects Standard(1); the clamp keeps the index within the nine names
            // (0 to 8).
            selectedBot = Mathf.Clamp(PlayerPrefs.GetInt("sgb.bot", 2), 0, BotNames().Count - 1);
        }
        /// <summary>
        /// A slot counts as configured once its name is no longer the translated default plus " n",
        /// or once any serialized field differs from a fresh profile with that name.
        /// </summary>
        static bool IsConfiguredCustomBot(BotProfile profile, int slot)
        {
            if (profile is null || !profile.Valid) return false;
            var defaultName = "Eigener BOT";
            var suffix = " " + (slot + 1);
            // A name that lacks the " n" suffix, or whose prefix is not a translation of the
            // default, means the user renamed it, e.g. "Eigener BOT 1" in slot 0 passes this
            // check.
            if (!profile.Name.EndsWith(suffix, StringComparison.Ordinal) || !UiText.IsTranslation(defaultName, profile.Name[..^suffix.Length]))
                return true;
            var untouched = new BotProfile { Name = profile.Name };
            // Comparing JSON against a fresh profile with the same name detects any changed
            // setting.
            return JsonUtility.ToJson(profile) != JsonUtility.ToJson(untouched);
        }
        /// <summary>
        /// The order must match selectedBot: local play, then five standard profiles, then three
        /// custom slots.
        /// </summary>
        List<string> BotNames() => new[] { T("2 lokale Spieler") }
            .Concat(Enumerable.Range(0, 5).Select(i => T(BotProfile.Standard(i).Name)))
            .Concat(customBots.Select((b, i) => (i + 1) + " · " + b.Name)).ToList();
        List<string> VisibleBotNames()
        {
            var all = BotNames();
            // Maps positions in the visible list back to full selection indices.
            return VisibleBotChoices().Select(i => all[i]).ToList();
        }
        void BuildBotSelect(VisualElement parent)
        {
            var visibleChoices = VisibleBotChoices();
            botSelect = new DropdownField("", VisibleBotNames(),
                Mathf.Max(0, visibleChoices.IndexOf(selectedBot)));
            botSelect.style.minWidth = 220; botSelect.style.maxWidth = 360;
            parent.Add(botSelect);
            botSelect.RegisterValueChangedCallback(_ =>
            {
                // Ignores change events that SaveBots triggers while it rewrites the choices.
                if (updatingBotChoices || botSelect.index < 0) return;
                var visible = VisibleBotChoices();
                // The bot is cancelled before switching so a search started for the old profile
                // cannot deliver moves.
                CancelBot(); selectedBot = visible[botSelect.index]; PlayerPrefs.SetInt("sgb.bot", selectedBot); PlayerPrefs.Save();
                // Clearing preRollChecked lets the new profile reconsider resigning or doubling
                // before its next roll.
                preRollChecked = false; RecordState("BOT-Auswahl: " + (UseBot ? ActiveProfile.Name : "2 Spieler")); Refresh();
            });
            FixPopupHover(botSelect);
        }
        void SaveBots()
        {
            PlayerPrefs.SetString("sgb.bots", JsonUtility.ToJson(new SavedBots { Profiles = customBots, Configured = customBotConfigured }));
            PlayerPrefs.Save();
            var visibleChoices = VisibleBotChoices();
            var visibleNames = VisibleBotNames();
            // The flag is reset in finally, so a failed update cannot leave user selections
            // ignored.
            updatingBotChoices = true;
            try { botSelect.choices = visibleNames; botSelect.SetValueWithoutNotify(visibleNames[Math.Max(0, visibleChoices.IndexOf(selectedBot))]); }
            finally { updatingBotChoices = false; }
            CancelBot(); RecordState("BOT-Einstellungen geändert"); Refresh();
        }
        void CancelBot()
        {
            // Drops the running search and queued moves and delays the next bot action by half a
            // second.
            botCancel?.Cancel(); botCancel?.Dispose(); botCancel = null; botWork = null; botSnapshot = null; plannedMoves.Clear(); nextBotAction = Time.unscaledTime + .5f;
            resignEscalationWork = null;
            resignEscalationSnapshot = null;
        }
        /// <summary>
        /// Estimates in the background how much side -1, the bot, stands to lose;
        /// TickResignEscalation later compares the result to initialLevel.
        /// </summary>
        void StartResignEscalation(int initialLevel)
        {
            resignEscalationSnapshot = match;
            resignEscalationInitialLevel = initialLevel;
            // The search works on a copy so it never reads the live board.
            var snapshot = board.Copy();
            const int loser = -1;
            resignEscalationWork = Task.Run(() => Bot.EstimateLossLevel(snapshot, loser, 32, 1800));
        }
        void TickResignEscalation()
        {
            // The finished task is consumed exactly once.
            if (resignEscalationWork is null || !resignEscalationWork.IsCompleted) return;
            var work = resignEscalationWork;
            resignEscalationWork = null;
            // Any move or offer replaces `match` through BotChange, so a reference mismatch marks
            // the estimate as stale.
            var unchanged = match == resignEscalationSnapshot;
            resignEscalationSnapshot = null;
            if (!unchanged || work.IsFaulted || work.IsCanceled) return;
            var targetLevel = work.Result;
            // Only a higher level is offered; for example, initial 1 and estimate 2 leads to an
            // offer at level 2, while an estimate of 1 does nothing.
            if (targetLevel <= resignEscalationInitialLevel) return;
            // The offer is made only while no offer is pending, the round is running, it is the
            // bot's turn and it has not rolled yet.
            if (match.Pending != null || match.RoundEnded || board.Turn != -1 || board.Rolled)
                return;
            BotChange(match.OfferResignation(-1, targetLevel));
            OfferReply();
        }
        void ResetBotRound()
        {
            // Clears the per-round limits on resigning and the unfair double, along with any
            // notice.
            CancelBot(); botRound = 0; botRolls = 0; preRollChecked = resignOffered = unfairDoubleUsed = false; noticeUntil = 0;
            resignEscalationWork = null;
            resignEscalationSnapshot = null;
        }
        /// <summary>
        /// Clears selected, die and advanceAt, and the 0.45 second delay paces the bot's next step.
        /// </summary>
        void BotChange(Match next) { match = next; selected = -2; die = 0; advanceAt = 0; nextBotAction = Time.unscaledTime + .45f; RecordState(null); Refresh(); }
        /// <summary>
        /// The notice stays for four seconds; TickBot clears it and refreshes the view.
        /// </summary>
        void Notice(string text) { botNotice = text; noticeUntil = Time.unscaledTime + 4; Refresh(); }
        void StartWork(Func<CancellationToken, Work> work)
        {
            // The snapshot and token let TickBot reject results for a match that changed
            // meanwhile.
            botSnapshot = match; botCancel = new CancellationTokenSource();
            var token = botCancel.Token; botWork = Task.Run(() => work(token), token);
        }
        void TickBot()
        {
            if (match == null || replaying) return;
            if (noticeUntil > 0 && Time.unscaledTime >= noticeUntil) { noticeUntil = 0; Refresh(); }
            // A new round resets the per-round flags before anything else runs.
            if (botRound != match.Round) { ResetBotRound(); botRound = match.Round; }
            // The bot waits while a resignation estimate is still running.
            if (resignEscalationWork != null) return;
            if (!UseBot || modal != null || match.RoundEnded) return;
            if (match.Pending != null)
            {
                // Answers offers made by side 1 once the action delay has passed.
                if (match.Pending.From == 1 && Time.unscaledTime >= nextBotAction)
                {
                    var accept = Bot.AcceptOffer(match); var kind = match.Pending.Kind; BotChange(match.Answer(-1, accept));
                    // When the bot rejects a resignation, the notice also names the resignation
                    // level.
                    Notice("BOT · " + T(accept ? "Annehmen" : "Ablehnen") + (kind == OfferKind.Resignation && !accept ? " · " + T("Aufgabestufe") : ""));
                }
                return;
            }
            // Everything below acts only on the bot's own turn and after the delay.
            if (board.Turn != -1 || Time.unscaledTime < nextBotAction) return;
            if (botWork != null)
            {
                if (!botWork.IsCompleted) return;
                var task = botWork; var current = match == botSnapshot; botWork = null; botSnapshot = null;
                botCancel?.Dispose(); botCancel = null;
                // Results are dropped when the match changed or the search was cancelled.
                if (!current || task.IsCanceled) return;
                if (task.IsFaulted)
                {
                    Debug.LogWarning("BOT-Suche fehlgeschlagen: " + task.Exception?.GetBaseException().Message);
                    // On failure the bot plays the first legal move if it has already rolled,
                    // otherwise it rolls fair dice.
                    if (board.Rolled)
                    {
                        var fallback = Rules.Legal(board);
                        if (fallback.Count > 0) plannedMoves.Enqueue(fallback[0]);
                    }
                    else { botRolls++; BotChange(match.RollDice(-1, diceRandom.Next(1, 7), diceRandom.Next(1, 7))); }
                    return;
                }
                var work = task.Result;
                // A Work item carries either a roll or a move plan.
                if (work.Roll != null)
                {
                    if (work.Roll.ChosenDouble) unfairDoubleUsed = true;
                    botRolls++; BotChange(match.RollDice(-1, work.Roll.First, work.Roll.Second));
                    // Chosen marks a roll that the unfair profile picked on purpose, and it is
                    // recorded and announced.
                    if (work.Roll.Chosen) { RecordState("Unfairer BOT: Wurf gezielt ausgewählt."); Notice(T("Unfairer Spieler: Wurf gezielt gewählt · ")); }
                }
                else foreach (var move in work.Plan.Moves) plannedMoves.Enqueue(move);
                return;
            }
            var config = ActiveProfile;
            if (!board.Rolled)
            {
                if (!preRollChecked)
                {
                    // The once-per-turn check tries resigning first (at most once per round) and
                    // then doubling; either ends this tick.
                    preRollChecked = true;
                    if (!resignOffered && Bot.ResignNow(match, config, botRolls))
                    { resignOffered = true; BotChange(match.OfferResignation(-1, Bot.MinimumLossLevel(board, -1))); OfferReply(); return; }
                    if (Bot.DoubleNow(match, config, botRolls)) { BotChange(match.OfferDouble(-1)); OfferReply(); return; }
                }
                // The fair dice are drawn before the profile check, so an unfair search still
                // receives them along with its own random gate value.
                var first = diceRandom.Next(1, 7); var second = diceRandom.Next(1, 7);
                if (config.Unfair)
                {
                    var gate = diceRandom.NextDouble(); var state = board.Copy(); var used = unfairDoubleUsed;
                    StartWork(token => new Work { Roll = Bot.Roll(state, config, first, second, gate, used, token) });
                }
                else { botRolls++; BotChange(match.RollDice(-1, first, second)); }
                return;
            }
            if (plannedMoves.Count > 0)
            {
                var move = plannedMoves.Dequeue();
                // A queued move that is no longer legal clears the queue, and the next tick starts
                // a fresh search.
                if (!legal.Contains(move)) plannedMoves.Clear();
                else BotChange(match.Play(-1, move));
                return;
            }
            // With no legal move the turn ends, and preRollChecked is reset for the bot's next
            // turn.
            if (legal.Count == 0) { preRollChecked = false; BotChange(match.EndTurn(-1)); return; }
            // The seed grows with each search, so successive searches get different seeds.
            var snapshot = board.Copy(); var seed = ++botSeed;
            StartWork(token => new Work { Plan = Bot.Choose(snapshot, config, seed, token) });
        }
        void BotSettings(int? initialIndex = null, Action onClose = null)
        {
            if (modal != null) return;
            var dialog = Dialog("BOT-Einstellungen");
            // The list omits local play, so a picker position equals selectedBot - 1; for example,
            // selectedBot 7 opens position 6, which is customBots[1].
            var all = BotNames().Skip(1).ToList();
            var picker = new DropdownField(T("Profil"), all,
                Mathf.Clamp(initialIndex ?? Math.Max(0, selectedBot - 1), 0, all.Count - 1));
            dialog.Add(picker); FixPopupHover(picker);
            var contents = new VisualElement(); dialog.Add(contents);
            picker.RegisterValueChangedCallback(_ => ShowBotProfile(contents, picker, picker.index));
            ShowBotProfile(contents, picker, picker.index);
            Button(dialog, "Schließen", () => { Close(); onClose?.Invoke(); });
        }
        void AddDirectoryAvatar(VisualElement row, Profile profile)
        {
            var source = profile.avatar ?? "";
            var id = profile.id ?? "";
            // An image is decoded again only when a player's avatar source changed.
            if (!directoryAvatarSources.TryGetValue(id, out var cachedSource) || cachedSource != source)
            {
                // The previous texture is released before the entry is replaced.
                if (directoryAvatars.TryGetValue(id, out var previous)) ReleaseObject(previous);
                directoryAvatars[id] = null; directoryAvatarSources[id] = source;
                // Only PNG or JPEG data URIs of at most 180000 characters are decoded; anything
                // else leaves null and shows Avatar(0).
                if (source.Length <= 180000 && (source.StartsWith("data:image/png;base64,", StringComparison.Ordinal) || source.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal)))
                {
                    Texture2D texture = null;
                    try
                    {
                        // The base64 payload starts after the first comma.
                        var bytes = Convert.FromBase64String(source[(source.IndexOf(',') + 1)..]);
                        var decoded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        texture = decoded;
                        // The texture is kept only if it loads and is at most 512 pixels each way;
                        // nulling `texture` stops finally from releasing it.
                        if (decoded.LoadImage(bytes) && decoded.width <= 512 && decoded.height <= 512) { directoryAvatars[id] = decoded; texture = null; }
                    }
                    catch (FormatException) { }
                    finally { if (texture is object) ReleaseObject(texture); }
                }
            }
            var picture = new Image
            {
                image = directoryAvatars[id] ?? Avatar(0),
                scaleMode = ScaleMode.ScaleToFit
            };
            picture.AddToClassList("sgb-player-avatar");
            row.Add(picture);
        }
        void PruneDirectoryAvatars()
        {
            // Removes cache entries for ids no longer listed among the lobby players and releases
            // their textures.
            var active = new HashSet<string>((onlineLobby?.players ?? Array.Empty<Profile>()).Select(p => p.id ?? ""));
            foreach (var id in directoryAvatars.Keys.Where(k => !active.Contains(k)).ToArray())
            {
                if (directoryAvatars[id] is not null) ReleaseObject(directoryAvatars[id]);
                directoryAvatars.Remove(id); directoryAvatarSources.Remove(id);
            }
        }
        void ReleaseDirectoryAvatars()
        {
            // Releases every cached avatar texture and empties both maps.
            foreach (var avatar in directoryAvatars.Values) if (avatar is not null) ReleaseObject(avatar);
            directoryAvatars.Clear(); directoryAvatarSources.Clear();
        }
        void LoadCountries()
        {
            // Parsed from the Countries resource on first use only.
            countries ??= JsonUtility.FromJson<CountryData>(Resources.Load<TextAsset>("Countries").text).Countries;
        }
        CountryEntry SelectedCountry()
        {
            LoadCountries();
            var code = PlayerPrefs.GetString("sgb.online.country", "");
            // Returns null when no country was stored or the stored code is not in the list.
            return countries.FirstOrDefault(c => c.Code == code);
        }
        void RememberProfile()
        {
            PlayerPrefs.SetString("sgb.online.id", onlineProfile.id);
            PlayerPrefs.SetString("sgb.online.code", onlineProfile.code ?? "");
            PlayerPrefs.SetString("sgb.online.name", onlineProfile.name ?? "");
            PlayerPrefs.Save();
            // The account cache is written only when the token passes Protocol.Hex with 64; file
            // errors are logged and not thrown.
            if (Protocol.Hex(accessToken, 64))
            {
                try { OnlineAccess.UpsertAccount(accessToken, onlineProfile.name, onlineProfile.code); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                { Debug.LogWarning("Account cache could not be updated."); }
            }
        }
        void EnsureCountryFlags()
        {
            LoadCountries();
            // The atlas and sprites are built once, so the sprite list is not filled twice.
            if (countryAtlas is object) return;
            countryAtlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            countryAtlas.LoadImage(Resources.Load<TextAsset>("CountryFlags").bytes);
            countryAtlas.filterMode = FilterMode.Bilinear;
            foreach (var flag in countries)
                countrySprites.Add(Sprite.Create(countryAtlas, new Rect((flag.Index % 5) * 112, 4400 - (flag.Index / 5 + 1) * 88, 112, 88), new Vector2(.5f, .5f)));
        }
        void ShowCountries(Action completed = null, Action onCancel = null)
        {
            LoadCountries();
            // Any open modal closes first, and the lobby is marked hidden while the picker covers
            // the screen.
            Close();
            onlineLobbyVisible = false;
            var dialog = Dialog("");
            dialog.style.width = Length.Percent(100); dialog.style.maxWidth = StyleKeyword.None;
            modal.style.backgroundColor = new Color(.055f, .065f, .075f, 1);
            // Leaving the picker without a choice runs onCancel.
            modalCloseAction = onCancel;
            // The dialog's first child is removed when present, so the dialog holds only the grid
            // and the optional cancel button.
            if (dialog.childCount > 0) dialog[0].RemoveFromHierarchy(); EnsureCountryFlags();
            var grid = new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap, justifyContent = Justify.Center } };
            grid.AddToClassList("sgb-literal-ltr");
            dialog.Add(grid);
            foreach (var entry in countries)
            {
                // The local copy gives each button its own entry.
                var chosen = entry;
                var button = new Button(() =>
                {
                    PlayerPrefs.SetString("sgb.online.country", chosen.Code);
                    // Switches to the country's language, or to English when that language is not
                    // supported.
                    UiText.Select(UiText.Codes.Contains(chosen.Language) ? chosen.Language : "en");
                    // The interface is rebuilt for the new language before continuing to
                    // `completed` or to the profile screen and syncing the country.
                    SaveSettings(); Close(); BuildInterface();
                    if (completed is object) completed(); else ShowOnlineProfile();
                    SyncCountry();
                });
                button.AddToClassList("sgb-flag"); button.tooltip = entry.Code;
                button.style.width = 56; button.style.height = 44; button.style.flexShrink = 0;
                button.style.paddingLeft = button.style.paddingRight = button.style.paddingTop = button.style.paddingBottom = 0;
                button.style.marginLeft = button.style.marginRight = button.style.marginTop = button.style.marginBottom = 3;
                button.style.backgroundColor = Color.clear;
                var flag = new Image { sprite = countrySprites[entry.Index], scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                flag.style.flexGrow = 1;
                button.Add(flag);
                grid.Add(button);
            }
            // The cancel button appears only when a cancel action was given.
            if (onCancel is object) Button(dialog, T("Abbrechen"), onCancel);
        }
    }
}
