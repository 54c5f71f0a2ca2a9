/*
 * Builds the settings dialog as a modal with four tabs (profile, game, appearance, info) and
 * rebuilds the whole dialog whenever a tab is clicked, by closing it and calling ShowOnlineProfile
 * again with the new profileTab. The shared fields profileTab, avatarChoice, avatarChanged and
 * profileMessage carry state from one build to the next. Each tab hands its controls to small
 * scope objects (ProfileScope, AppearanceScope, AccountScope, IdVisibilityScope, TokenScope),
 * whose methods serve as the change and click handlers. Whether a profile counts as existing is
 * fixed once per build and decides between an edit view and a sign-in view with a token field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SimpleBackgammon.Core;
using SimpleBackgammon.Online;
using SimpleBackgammon.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace SimpleBackgammon.Prototype
{
    public sealed partial class Prototype
    {
        void ShowOnlineProfile()
        {
            // Closing any open modal first keeps a single dialog on screen, since Dialog below
            // creates a fresh modal that the following lines style and hook up.
            if (modal != null) Close();
            // The lobby list is no longer the visible view once settings open, so its flag is
            // cleared before building.
            onlineLobbyVisible = false;
            VisualElement panel = Dialog("Einstellungen");
            // Damit beim Wechsel von einer Lobby-Liste (hellblauer Hintergrund) wieder der normale dunkle
            // Einstellungshintergrund erscheint.
            modal.style.backgroundColor = new Color(0.055f, 0.065f, 0.075f);
            // Closing the modal by its own close action runs CloseSettings, the same method used
            // by the cancel icons and by the tab buttons before a rebuild.
            modalCloseAction = CloseSettings;
            Refresh();
            // Snapshot taken once: true only when authenticated and a profile object is present;
            // every branch below reads this value, so a sign-in during this build shows up only
            // after the next rebuild.
            bool existing = onlineAuthenticated && onlineProfile != null;
            var profileScope = new ProfileScope { owner = this, existing = existing };
            // The title is looked up by its class; if it is missing, profileIdentity stays null
            // and none of the close or save icons below are added.
            Label dialogTitle = panel.Q<Label>(null, "sgb-window-title");
            VisualElement profileIdentity = null;
            if (dialogTitle != null)
            {
                VisualElement profileHeading = new VisualElement();
                profileHeading.AddToClassList("sgb-lobby-heading-row");
                // The heading row is inserted at the title's index before the title is moved into
                // it, so the row takes the title's place at the top of the panel.
                panel.Insert(panel.IndexOf(dialogTitle), profileHeading);
                profileHeading.Add(dialogTitle);
                profileIdentity = new VisualElement();
                profileIdentity.AddToClassList("sgb-lobby-identity");
                profileHeading.Add(profileIdentity);
            }
            VisualElement profileTabs = new VisualElement();
            profileTabs.AddToClassList("sgb-tabs");
            // Die Tabs und ihre Icons werden explizit als waagerechte Zeile gelayoutet.
            profileTabs.style.flexDirection = FlexDirection.Row;
            profileTabs.style.flexWrap = Wrap.Wrap;
            panel.Add(profileTabs);
            // Icon names and tab names are parallel arrays matched by index; the loop count comes
            // from tabNames, so both must keep the same length and order.
            string[] iconNames = new[] { "players", "gamepad", "gear", "info" };
            string[] tabNames = new[] { "Profil", "Spiel", "Darstellung", "Info" };
            // Symbol links neben jeder Tab-Beschriftung.
            for (int tabIndex = 0; tabIndex < tabNames.Length; tabIndex++)
            {
                // A per-iteration copy is captured, because the lambda would otherwise see the
                // shared loop variable, which ends at the array length after the loop.
                int clickedTab = tabIndex;
                // A click stores the tab index, closes the dialog and builds it again from
                // scratch, so the active style and content follow profileTab rather than being
                // switched in place.
                VisualElement tab = Button(profileTabs, "", () => { profileTab = clickedTab; CloseSettings(); ShowOnlineProfile(); });
                tab.AddToClassList("sgb-tab");
                // Exactly one tab is marked active and bold: the one whose index equals
                // profileTab.
                tab.EnableInClassList("sgb-tab-active", tabIndex == profileTab);
                tab.style.unityFontStyleAndWeight = tabIndex == profileTab ? FontStyle.Bold : FontStyle.Normal;
                VisualElement tabIcon = LobbyIcon(iconNames[tabIndex]);
                tabIcon.AddToClassList("sgb-tab-icon");
                tab.Add(tabIcon);
                // The label ignores picking so clicks on the text reach the surrounding button;
                // rich text is off so translated text is shown literally.
                Label tabLabel = new Label(T(tabNames[tabIndex])) { enableRichText = false, pickingMode = PickingMode.Ignore };
                tabLabel.AddToClassList("sgb-tab-label");
                tab.Add(tabLabel);
            }

            // Tab 1 is the game tab, 2 appearance, 3 info; any other value, including 0, falls
            // through to the profile branch at the end.
            if (profileTab == 1)
            {
                if (profileIdentity != null) IconButton(profileIdentity, LobbyIcon("cancel"), "Schließen", CloseSettings, true);
                VisualElement automatic = new VisualElement();
                automatic.style.marginTop = 16;
                panel.Add(automatic);
                automatic.Add(OnlineLabel(T("Diese Voreinstellungen werden beim Erstellen, Suchen und Starten einer neuen Partie übernommen.")));
                // Punktwahl kompakt neben der Beschriftung, wie im Spielerdialog zum Einzelspiel.
                VisualElement targetRow = new VisualElement();
                targetRow.AddToClassList("sgb-create-row");
                targetRow.style.marginTop = 6;
                automatic.Add(targetRow);
                Label targetLabel = OnlineLabel(T("Anzahl der Punkte"));
                targetLabel.AddToClassList("sgb-create-label");
                targetRow.Add(targetLabel);
                // maxLength 2 limits typing to two digits, and the callback below keeps the stored
                // value within 1 to 99.
                IntegerField preferredTarget = new IntegerField { value = PreferredTarget(), maxLength = 2 };
                preferredTarget.AddToClassList("sgb-create-target");
                targetRow.Add(preferredTarget);
                preferredTarget.RegisterValueChangedCallback(e =>
                {
                    // Example: entering 0 gives value 1, which differs from the input, so the
                    // field is corrected; entering 42 is saved unchanged.
                    int value = Mathf.Clamp(e.newValue, 1, 99);
                    // Writing without notify stops the correction from firing this callback a
                    // second time.
                    if (value != e.newValue) preferredTarget.SetValueWithoutNotify(value);
                    SavePreferredTarget(value);
                });
                // The rule row is wired to a getter and a saver, so the choice is stored as a
                // preference rather than on a running match.
                AddMatchRuleRow(automatic, null, RulePreference, SaveRulePreference);
                // Automatisches Würfeln und Raussetzen nur außerhalb des Online-Spiels; gegen den Computer
                // nur für Weiß.
                if (!OnlineMode)
                {
                    VisualElement colorPlayable = new VisualElement();
                    colorPlayable.style.marginTop = 16;
                    automatic.Add(colorPlayable);
                    colorPlayable.Add(OnlineLabel(T("Würfeln bzw. Raussetzen automatisch für diesen Spieler, sobald kein gegnerischer Stein mehr geschlagen werden kann.")));
                    Label whiteLabel = OnlineLabel(T("Weiß"));
                    whiteLabel.style.marginTop = 8;
                    colorPlayable.Add(whiteLabel);
                    Toggle whiteRoll = new Toggle(T("Automatisch würfeln")) { value = autoRollWhite };
                    colorPlayable.Add(whiteRoll);
                    whiteRoll.RegisterValueChangedCallback(profileScope.OnAutoRollWhiteChanged);
                    Toggle whiteBear = new Toggle(T("Automatisch raussetzen")) { value = autoBearOffWhite };
                    colorPlayable.Add(whiteBear);
                    whiteBear.RegisterValueChangedCallback(profileScope.OnAutoBearOffWhiteChanged);
                    // With a bot opponent only White gets these toggles; Black's rows are added
                    // only when UseBot is false.
                    if (!UseBot)
                    {
                        Label blackLabel = OnlineLabel(T("Schwarz"));
                        blackLabel.style.marginTop = 8;
                        colorPlayable.Add(blackLabel);
                        Toggle blackRoll = new Toggle(T("Automatisch würfeln")) { value = autoRollBlack };
                        colorPlayable.Add(blackRoll);
                        blackRoll.RegisterValueChangedCallback(profileScope.OnAutoRollBlackChanged);
                        Toggle blackBear = new Toggle(T("Automatisch raussetzen")) { value = autoBearOffBlack };
                        colorPlayable.Add(blackBear);
                        blackBear.RegisterValueChangedCallback(profileScope.OnAutoBearOffBlackChanged);
                    }
                }
            }
            else if (profileTab == 2)
            {
                if (profileIdentity != null) IconButton(profileIdentity, LobbyIcon("cancel"), "Schließen", CloseSettings, true);
                VisualElement displayPreferences = new VisualElement();
                displayPreferences.AddToClassList("sgb-create-row");
                displayPreferences.style.marginTop = 16;
                panel.Add(displayPreferences);
                // Both display toggles start from the current showPip and showChance values and
                // save through ProfileScope handlers.
                Toggle pipPreference = new Toggle(T("PIP anzeigen")) { value = showPip };
                displayPreferences.Add(pipPreference);
                pipPreference.RegisterValueChangedCallback(profileScope.OnShowPipChanged);
                Toggle chancePreference = new Toggle(T("Chance anzeigen")) { value = showChance };
                displayPreferences.Add(chancePreference);
                chancePreference.RegisterValueChangedCallback(profileScope.OnShowChanceChanged);
                Label boardLayout = OnlineLabel(T("Board-Layout"));
                boardLayout.AddToClassList("sgb-create-label");
                boardLayout.style.marginTop = 0;
                displayPreferences.Add(boardLayout);
                // Derzeit steht nur das Standard-Layout zur Auswahl; weitere Varianten folgen in einem späteren Update.
                DropdownField boardLayouts = new DropdownField(new List<string> { T("Standard") }, 0);
                // Mit nur einem Eintrag deaktiviert, damit keine Auswahl suggeriert wird.
                boardLayouts.style.width = 140;
                displayPreferences.Add(boardLayouts);
                FixPopupHover(boardLayouts);
                // Disabled after FixPopupHover is applied, and given a tooltip that explains the
                // fixed choice.
                boardLayouts.SetEnabled(false);
                AttachTooltip(boardLayouts, T("Weitere Board-Layouts folgen in einem späteren Update."));
                Label colorTheme = OnlineLabel(T("Farbdesign"));
                colorTheme.AddToClassList("sgb-create-label");
                displayPreferences.Add(colorTheme);
                // Theme names are translated from themeKeys in order, and the current theme index
                // selects the matching entry, so index and key order must agree.
                DropdownField themes = new DropdownField(themeKeys.Select(T).ToList(), theme);
                themes.style.width = 140;
                displayPreferences.Add(themes);
                FixPopupHover(themes);
                // AppearanceScope holds the theme dropdown and the profile scope; its scale label
                // is added further down, before any button can be clicked.
                var appearance = new AppearanceScope { themes = themes, profile = profileScope };
                themes.RegisterValueChangedCallback(value =>
                {
                    appearance.OnThemeChanged(value);
                });
                VisualElement uiScaleContainer = new VisualElement();
                uiScaleContainer.AddToClassList("sgb-create-row");
                uiScaleContainer.style.marginTop = 10;
                uiScaleContainer.style.alignItems = Align.Center;
                panel.Add(uiScaleContainer);
                Label uiScaleLabel = OnlineLabel(T("UI-Größe"));
                uiScaleLabel.AddToClassList("sgb-create-label");
                uiScaleContainer.Add(uiScaleLabel);
                Button uiScaleDecrease = GlyphButton(uiScaleContainer, "−", T("Kleiner"), null);
                // The label shows the scale as a rounded percentage, for example UserUiScale 1.25
                // gives 125%.
                Label scaleValue = OnlineLabel(Mathf.RoundToInt(UserUiScale * 100f) + "%");
                scaleValue.style.marginLeft = 8;
                scaleValue.style.marginRight = 8;
                uiScaleContainer.Add(scaleValue);
                appearance.scaleValue = scaleValue;
                Button uiScaleIncrease = GlyphButton(uiScaleContainer, "+", T("Größer"), null);
                // The glyph buttons are created without actions and receive their handlers here,
                // after appearance.scaleValue is set so the handlers can update the label.
                uiScaleDecrease.clicked += appearance.DecreaseScale;
                uiScaleIncrease.clicked += appearance.IncreaseScale;
                AttachTooltip(uiScaleDecrease, T("Vergrößert oder verkleinert alle Tasten, Texte und Symbole - für den Fall, dass die automatische Anpassung an dein Gerät nicht optimal passt."));
            }
            else if (profileTab == 3)
            {
                if (profileIdentity != null) IconButton(profileIdentity, LobbyIcon("cancel"), "Schließen", CloseSettings, true);
                VisualElement info = new VisualElement();
                info.style.marginTop = 16;
                panel.Add(info);
                info.Add(L("Simple Backgammon"));
                // Version text comes from BoardView.Version with rich text off, so it is shown
                // exactly as stored.
                info.Add(new Label(BoardView.Version) { enableRichText = false });
                info.Add(L("© by Erik Beispiel"));
                VisualElement licenses = new VisualElement();
                licenses.style.flexDirection = FlexDirection.Row;
                licenses.style.flexWrap = Wrap.Wrap;
                licenses.style.alignItems = Align.Center;
                licenses.style.marginTop = 8;
                info.Add(licenses);
                licenses.Add(OnlineLabel(T("Verwendete Länderflaggen")));
                Button(licenses, T("Lizenz anzeigen"), ShowFlagLicense);
            }
            else
            {
                VisualElement nameRow = new VisualElement();
                nameRow.style.flexDirection = FlexDirection.Row;
                nameRow.style.alignItems = Align.Center;
                nameRow.style.flexWrap = Wrap.Wrap;
                panel.Add(nameRow);
                // The name starts from the online profile, else from the locally saved name under
                // the sgb.online.name key, else empty; input is capped at 30 characters.
                TextField name = new TextField(T("Profilname"))
                {
                    value = onlineProfile?.name ?? PlayerPrefs.GetString("sgb.online.name", ""),
                    maxLength = 30
                };
                nameRow.Add(name);
                // Code, copy and visibility controls appear only for an existing profile, which
                // also guarantees onlineProfile is non-null for the reads below.
                if (existing)
                {
                    // Spieler-Code mit Kopier- und Sichtbarkeits-Symbolen.
                    VisualElement codeRow = new VisualElement();
                    codeRow.style.marginLeft = 16;
                    nameRow.Add(codeRow);
                    Label codeHeading = new Label(T("Spieler-Code"));
                    codeHeading.AddToClassList("unity-base-field__label");
                    codeRow.Add(codeHeading);
                    VisualElement codeValueRow = new VisualElement();
                    codeValueRow.style.flexDirection = FlexDirection.Row;
                    codeValueRow.style.alignItems = Align.Center;
                    codeRow.Add(codeValueRow);
                    codeValueRow.Add(OnlineLabel(onlineProfile.code));
                    IconButton(codeValueRow, LobbyIcon("copy"), O("profile.1"), profileScope.CopyPlayerCode, true);
                    bool idVisible = onlineProfile.idVisible;
                    // IdVisibilityScope captures the visibility at build time; the tooltip names
                    // the action a click will perform, hiding when visible and revealing when
                    // hidden.
                    VisualElement visibility = IconButton(codeValueRow, LobbyIcon("eye"), idVisible ? T("Spieler-Code wieder verbergen") : T("Spieler-Code für alle sichtbar machen"), new IdVisibilityScope { idVisible = idVisible, profile = profileScope }.ToggleIdVisibility, true);
                    // The visibility button is disabled while an online request is busy, and a
                    // visible code is marked by a darker blue background.
                    visibility.SetEnabled(!onlineBusy);
                    if (idVisible) visibility.style.backgroundColor = new Color(0.15294118f, 0.22745098f, 0.32156864f);
                }
                // A change in the country area rebuilds the whole dialog, so the current tab is
                // drawn again with the new values.
                VisualElement localeContainer = CountryInfo(panel, () => ShowOnlineProfile());
                Label languageLabel = OnlineLabel(T("Sprache"));
                languageLabel.style.marginLeft = 16;
                localeContainer.Add(languageLabel);
                // Zwei Listen: Sprache und Mundart; die Mundart nur bei Deutsch.
                (List<string> topCodes, List<string> topNames) = UiText.TopLevelPicker();
                // When the current language is a German dialect, the main list preselects de and
                // the dialect list preselects that dialect; otherwise the dialect list is hidden
                // and preselects de.
                bool dialectShown = UiText.IsGermanDialect(UiText.Language);
                // IndexOf returns -1 for a code missing from the list, and Math.Max turns that
                // into the first entry instead of an invalid index.
                DropdownField language = new DropdownField(topNames, Math.Max(0, topCodes.IndexOf(dialectShown ? "de" : UiText.Language)));
                language.style.width = 160;
                localeContainer.Add(language);
                FixPopupHover(language);
                (List<string> dialectCodes, List<string> dialectNames) = UiText.DialectPicker();
                DropdownField dialect = new DropdownField(dialectNames, Math.Max(0, dialectCodes.IndexOf(dialectShown ? UiText.Language : "de")));
                dialect.style.width = 160;
                dialect.style.marginLeft = 6;
                dialect.style.display = dialectShown ? DisplayStyle.Flex : DisplayStyle.None;
                localeContainer.Add(dialect);
                FixPopupHover(dialect);
                // The scope receives the controls and code lists before the callbacks below are
                // registered, so its handlers can read the selected indexes.
                profileScope.language = language; profileScope.topCodes = topCodes; profileScope.name = name; profileScope.dialect = dialect; profileScope.dialectCodes = dialectCodes;
                language.RegisterValueChangedCallback(value =>
                {
                    // The code is read from the dropdown's index, clamped to 0; choosing de shows
                    // the dialect list and goes through the dialect handler, any other code
                    // through the language handler.
                    string code = topCodes[Math.Max(0, language.index)];
                    bool german = code == "de";
                    dialect.style.display = german ? DisplayStyle.Flex : DisplayStyle.None;
                    if (german) profileScope.OnDialectChanged(value); else profileScope.OnLanguageChanged(value);
                });
                dialect.RegisterValueChangedCallback(value =>
                {
                    profileScope.OnDialectChanged(value);
                });
                LanguageFallback(panel);
                // A new profile treats the avatar as already changed, so the stored-avatar lookup
                // below runs only for an existing profile the user has not edited.
                if (!existing) avatarChanged = true;
                // Bereits gesetztes Profilbild als aktuell markieren (genau eine Auswahl), statt immer das erste Symbol.
                if (existing && !avatarChanged)
                {
                    // A negative index means the stored avatar matched no choice, and avatarChoice
                    // keeps its current value.
                    int storedAvatar = MatchAvatarIndex(onlineProfile.avatar);
                    if (storedAvatar >= 0) avatarChoice = storedAvatar;
                }
                Label avatarLabel = OnlineLabel(O("avatar"));
                avatarLabel.style.marginLeft = 16;
                localeContainer.Add(avatarLabel);
                VisualElement avatarFrame = new VisualElement();
                avatarFrame.style.width = 48;
                avatarFrame.style.height = 48;
                avatarFrame.style.marginLeft = 6;
                avatarFrame.style.marginRight = 4;
                avatarFrame.style.backgroundColor = new Color(0.07450981f, 0.09803922f, 0.13333334f);
                avatarFrame.style.borderTopLeftRadius = 4;
                avatarFrame.style.borderTopRightRadius = 4;
                avatarFrame.style.borderBottomLeftRadius = 4;
                avatarFrame.style.borderBottomRightRadius = 4;
                avatarFrame.style.justifyContent = Justify.Center;
                avatarFrame.style.alignItems = Align.Center;
                localeContainer.Add(avatarFrame);
                // The preview shows avatarChoice, so after the avatar picker updates it and the
                // dialog is built again, the new image appears.
                Image avatarSelectionImage = new Image { image = Avatar(avatarChoice), scaleMode = ScaleMode.ScaleToFit };
                avatarSelectionImage.style.width = 40;
                avatarSelectionImage.style.height = 40;
                avatarFrame.Add(avatarSelectionImage);
                IconButton(localeContainer, LobbyIcon("pencil"), O("lobby.31"), profileScope.ShowAvatars, true);
                // Kept in a field so other code can set the message later; it starts with the
                // pending notice or empty, in a red tone.
                profileMessage = OnlineLabel(onlineNotice ?? "");
                profileMessage.style.color = new Color(1f, 0.45f, 0.35f);
                panel.Add(profileMessage);
                if (existing)
                {
                    VisualElement ratings = new VisualElement();
                    ratings.style.flexDirection = FlexDirection.Row;
                    ratings.style.flexWrap = Wrap.Wrap;
                    ratings.style.alignItems = Align.Center;
                    panel.Add(ratings);
                    // Elo is rounded to a whole number; PR and reliability are formatted together
                    // with their decision and game counts.
                    ratings.Add(OnlineLabel(O("elo") + ": " + Mathf.RoundToInt(onlineProfile.elo)));
                    ratings.Add(OnlineLabel(O("pr") + ": " + PrText(onlineProfile.pr, onlineProfile.prDecisions)));
                    ratings.Add(OnlineLabel(O("lobby.30") + ": " + ReliabilityText(onlineProfile.reliability, onlineProfile.reliabilityGames)));
                }
                if (profileIdentity != null)
                {
                    // The save icon is offered when no room is joined, or always for an existing
                    // profile; the cancel icon is added in every case.
                    if (onlineRoom == null || existing) IconButton(profileIdentity, LobbyIcon("check"), existing ? O("profile.2") : O("account.8"), profileScope.SaveProfile, true);
                    IconButton(profileIdentity, LobbyIcon("cancel"), "Schließen", CloseSettings, true);
                }
                // Weitere lokal gespeicherte Konten: Wechsel ohne vorheriges Abmelden vom aktuellen Konto.
                if (existing && OnlineAccess.Persistent)
                {
                    // Stored accounts whose token equals the current access token are left out, so
                    // the list shows only accounts to switch to.
                    List<OnlineAccess.AccountEntry> others = OnlineAccess.LoadAccounts().Where(account => account.token != accessToken).ToList();
                    Foldout accountSwitch = new Foldout { text = T("Konto wechseln"), value = false };
                    panel.Add(accountSwitch);
                    // The text states the device limit of accounts, current account included.
                    accountSwitch.Add(OnlineLabel(T("Andere Personen können sich hier mit einem eigenen Konto anmelden. Bis zu {0} Konten werden auf diesem Gerät gespeichert.").Replace("{0}", OnlineAccess.MaxAccounts.ToString())));
                    foreach (OnlineAccess.AccountEntry account in others)
                    {
                        // Each row builds its own AccountScope from a per-iteration copy, so its
                        // sign-in and remove buttons act on that row's account.
                        OnlineAccess.AccountEntry entry = account;
                        var accountScope = new AccountScope { account = entry, profile = profileScope };
                        VisualElement row = new VisualElement();
                        row.style.flexDirection = FlexDirection.Row;
                        row.style.alignItems = Align.Center;
                        row.style.marginTop = 6;
                        accountSwitch.Add(row);
                        VisualElement accountText = new VisualElement();
                        accountText.style.flexDirection = FlexDirection.Column;
                        row.Add(accountText);
                        // Shows the name, or the code when the name is empty; the code is added as
                        // a smaller second line only when both are present.
                        accountText.Add(OnlineLabel(string.IsNullOrEmpty(entry.name) ? entry.code : entry.name));
                        if (!string.IsNullOrEmpty(entry.code) && !string.IsNullOrEmpty(entry.name))
                        {
                            Label accountCode = OnlineLabel(entry.code);
                            accountCode.style.fontSize = 10;
                            accountCode.style.color = new Color(0.41568628f, 0.67058825f, 0.9764706f);
                            accountCode.style.marginTop = -4;
                            accountText.Add(accountCode);
                        }
                        IconButton(row, LobbyIcon("players"), T("Zu diesem Konto wechseln"), accountScope.SignIn, true);
                        IconButton(row, LobbyIcon("cancel"), T("Konto aus der Liste entfernen"), accountScope.Remove, true);
                    }
                    // Once the current account and the others reach MaxAccounts, the buttons for
                    // adding another account are hidden.
                    if (others.Count < OnlineAccess.MaxAccounts - 1)
                    {
                        VisualElement addRow = new VisualElement();
                        addRow.style.flexDirection = FlexDirection.Row;
                        addRow.style.flexWrap = Wrap.Wrap;
                        addRow.style.marginTop = 6;
                        accountSwitch.Add(addRow);
                        Button(addRow, T("Neues Konto registrieren"), AddAnotherAccount);
                        Button(addRow, T("Vorhandenes Konto hinzufügen"), ShowAddExistingAccount);
                    }
                }

                // Geheimer Schlüssel; bei bestehendem Konto eingeklappt.
                Foldout secretFoldout = new Foldout { text = O("secret"), value = !existing };
                panel.Add(secretFoldout);
                secretFoldout.Add(OnlineLabel(O("secretInfo")));
                if (existing)
                {
                    // Verbunden: Token in einem gesperrten Feld mit Kopieren-Taste.
                    VisualElement tokenRow = new VisualElement();
                    tokenRow.style.flexDirection = FlexDirection.Row;
                    tokenRow.style.alignItems = Align.Center;
                    secretFoldout.Add(tokenRow);
                    // The stored token is shown masked in a disabled field, with copy and
                    // file-save buttons next to it; the left-to-right class is added only if the
                    // inner input is found.
                    TextField tokenField = new TextField { value = accessToken, isPasswordField = true, maxLength = 64 };
                    tokenField.SetEnabled(false);
                    tokenField.Q("unity-text-input")?.AddToClassList("sgb-literal-ltr");
                    tokenRow.Add(tokenField);
                    IconButton(tokenRow, LobbyIcon("copy"), O("profile.1"), profileScope.CopyAccessToken, true);
                    IconButton(tokenRow, LobbyIcon("check"), O("profile.7"), profileScope.SaveIdFile, true);
                }
                else
                {
                    TextField token = new TextField(O("secret")) { isPasswordField = true, maxLength = 64 };
                    token.Q("unity-text-input")?.AddToClassList("sgb-literal-ltr");
                    secretFoldout.Add(token);
                    // TokenScope receives the input field itself, so sign-in works with whatever
                    // is typed at the time of the click.
                    Button(secretFoldout, O("signIn"), new TokenScope { token = token, profile = profileScope }.SignIn);
                }
            }
        }

    }
}
