/*
 * Builds the online lobby screens: a dialog for copying the access token, the lobby panel itself,
 * and a range check for match targets. ShowLobby does nothing while OnlineActive holds and sends
 * unauthenticated users to the profile screen. Otherwise it clears stored room state once the room
 * has ended, then rebuilds the whole panel from the current fields. Tab buttons and the access
 * dialog's continue button re-enter ShowLobby and zero nextOnlinePoll. The input widgets are
 * handed to a LobbyScope so that its handlers can read them when clicked.
 */
using System;
using System.Collections.Generic;
using SimpleBackgammon.Core;
using SimpleBackgammon.Online;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace SimpleBackgammon.Prototype
{
    public sealed partial class Prototype : MonoBehaviour
    {
        /// <summary>
        /// Offers to copy accessToken; continuing closes this dialog, opens the lobby and only then
        /// zeroes nextOnlinePoll.
        /// </summary>
        private void ShowAccessBackup()
        {
            var panel = Dialog(O("secret"));
            panel.Add(OnlineLabel(O("sessionAccess")));
            panel.Add(OnlineLabel(O("secretInfo")));
            // The lambda reads accessToken at click time, so it copies whatever value the field
            // holds then.
            Button(panel, "Kopieren", () => GUIUtility.systemCopyBuffer = accessToken);
            Button(panel, "Weiter", () =>
            {
                Close();
                ShowLobby();
                nextOnlinePoll = 0;
            });
        }

        private void ShowLobby()
        {
            if (OnlineActive)
            {
                return;
            }
            if (!onlineAuthenticated)
            {
                ShowOnlineProfile();
                return;
            }
            // A closed room or a match with a winner drops the room, state, watching flag and
            // invite, and deletes and saves the stored room key. Because onlineRoom becomes null,
            // the create, peek and find buttons below are enabled again.
            if (onlineState is not null && (onlineState.IsClosed || match.Winner != 0))
            {
                onlineRoom = null;
                onlineState = null;
                onlineWatching = false;
                onlineInvite = null;
                PlayerPrefs.DeleteKey("sgb.online.room");
                PlayerPrefs.Save();
            }

            // The previous dialog is closed before the new panel is built, so each call replaces
            // the lobby instead of stacking it.
            Close();
            onlineLobbyVisible = true;
            var panel = Dialog("Simple Backgammon · " + O("profile.4"));
            // The scope's widget fields stay unset until the assignment after all inputs exist;
            // its handlers only run on later clicks.
            var lobby = new LobbyScope { owner = this };
            panel.AddToClassList("sgb-lobby");
            panel.style.maxWidth = 1200;
            panel.style.minHeight = Length.Percent(75);
            modal.style.backgroundColor = new Color(0.055f, 0.065f, 0.075f, 1f);
            // If the dialog has no title label, the name, logout, gear, quit and bot controls are
            // all left out.
            var heading = panel.Q<Label>(className: "sgb-window-title");
            if (heading is not null)
            {
                heading.style.fontSize = 14;
                var headingRow = new VisualElement();
                headingRow.AddToClassList("sgb-lobby-heading-row");
                // Inserting the row at the heading's index and then adding the heading moves the
                // heading into the row at its old position.
                panel.Insert(panel.IndexOf(heading), headingRow);
                headingRow.Add(heading);
                var identity = new VisualElement();
                identity.AddToClassList("sgb-lobby-identity");
                headingRow.Add(identity);
                var nameRow = new VisualElement { style = { flexDirection = FlexDirection.Column } };
                identity.Add(nameRow);
                nameRow.Add(OnlineLabel(onlineProfile?.name ?? ""));
                // A null onlineProfile shows an empty name and no code label.
                if (!string.IsNullOrEmpty(onlineProfile?.code))
                {
                    var code = OnlineLabel(onlineProfile.code);
                    code.style.fontSize = 10;
                    code.style.color = new Color(.41568628f, .67058825f, .9764706f, 1);
                    code.style.marginTop = -10;
                    nameRow.Add(code);
                }
                Button(identity, T("Abmelden"), Logout).style.marginLeft = 6;
                var controls = new VisualElement();
                controls.AddToClassList("sgb-gear-column");
                identity.Add(controls);
                var controlRow = new VisualElement { style = { flexDirection = FlexDirection.Row } };
                controls.Add(controlRow);
                IconButton(controlRow, LobbyIcon("gear"), O("lobby.15"), lobby.OpenProfile);
                var quit = LobbyIcon("cancel");
                quit.tintColor = new Color(1, .34f, .28f);
                IconButton(controlRow, quit, T("Beenden"), ConfirmQuit).style.marginLeft = 4;
                // The bot settings icon appears only on tab 1.
                if (lobbyTab == 1)
                {
                    IconButton(controls, LobbyIcon("bots"), T("BOT-Einstellungen"), lobby.OpenBotSettings).style.marginTop = 4;
                }
            }
            var identityRow = new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap } };
            panel.Add(identityRow);

            // A null onlineState also passes the waiting test, because `?.waiting != true` is true
            // for null.
            if (onlineRoom is not null && onlineState?.waiting != true) Button(identityRow, O("lobby.17"), FinishOnlineRoom);
            lobbyMessage = OnlineLabel(onlineNotice ?? "");
            lobbyMessage.style.color = new Color(1, .35f, .3f);
            panel.Add(lobbyMessage);

            var tabs = new VisualElement();
            tabs.AddToClassList("sgb-tabs");
            tabs.style.flexDirection = FlexDirection.Row;
            tabs.style.flexWrap = Wrap.Wrap;
            panel.Add(tabs);
            // Without tournaments the last tab key is dropped. If LobbyTabKeys had four entries,
            // tabCount would be 3 and a saved lobbyTab of 3 would reset to 0.
            int tabCount = TournamentsEnabled ? LobbyTabKeys.Length : LobbyTabKeys.Length - 1;
            if (lobbyTab >= tabCount) lobbyTab = 0;
            lobbyTabLabels = new Label[tabCount];
            for (int index = 0; index < tabCount; index++)
            {
                // Copying index gives each click handler its own value; the shared loop variable
                // would equal tabCount once the loop ends.
                int capture = index;
                var button = Button(tabs, "", () => { lobbyTab = capture; nextOnlinePoll = 0; ShowLobby(); });
                button.AddToClassList("sgb-tab");
                button.EnableInClassList("sgb-tab-active", index == lobbyTab);
                button.style.unityFontStyleAndWeight = index == lobbyTab ? FontStyle.Bold : FontStyle.Normal;
                var icon = LobbyIcon(LobbyTabIcons[index]);
                icon.AddToClassList("sgb-tab-icon");
                button.Add(icon);
                // The label ignores picking so that clicks on the text reach the tab button.
                var text = new Label(O(LobbyTabKeys[index])) { enableRichText = false, pickingMode = PickingMode.Ignore };
                text.AddToClassList("sgb-tab-label");
                button.Add(text);
                lobbyTabLabels[index] = text;
                AttachTooltip(button, O(LobbyTabKeys[index]));
            }
            lobbyLists = new VisualElement();
            lobbyLists.AddToClassList("sgb-list");
            panel.Add(lobbyLists);
            lobbyTools = new VisualElement();
            lobbyTools.AddToClassList("sgb-tools");
            panel.Add(lobbyTools);
            // The create, join and find tools are shown only on tab 2, but they are built on every
            // tab.
            lobbyTools.style.display = lobbyTab == 2 ? DisplayStyle.Flex : DisplayStyle.None;
            var create = new Foldout { text = O("lobby.3"), value = true };
            lobbyTools.Add(create);
            var createRow = new VisualElement();
            createRow.AddToClassList("sgb-create-row");
            create.Add(createRow);
            var targetLabel = OnlineLabel(O("lobby.4"));
            targetLabel.AddToClassList("sgb-create-label");
            createRow.Add(targetLabel);
            var target = new IntegerField { value = PreferredTarget(), maxLength = 3 };
            target.AddToClassList("sgb-create-target");
            createRow.Add(target);
            // A value outside 1–999, such as 0 or 1000, is replaced with PreferredTarget().
            target.RegisterValueChangedCallback(e => { if (e.newValue < 1 || e.newValue > 999) target.value = PreferredTarget(); });
            var privacy = new Toggle(O("lobby.28")) { value = false };
            AttachTooltip(privacy, O("lobby.5"));
            createRow.Add(privacy);
            var ruleToggles = new Dictionary<string, Toggle>();
            AddMatchRuleRow(create, ruleToggles, RulePreference, SaveRulePreference);
            // A current room takes precedence over an active search; in both cases the create
            // button is disabled.
            string createLabel = onlineRoom is not null ? O("leaveFirst") : onlineSearching ? O("lobby.29") : O("lobby.6");
            var openLink = IconButton(createRow, LobbyIcon("open-link"), createLabel, lobby.CreateRoom);
            openLink.SetEnabled(onlineRoom is null && !onlineSearching);
            // The copy-invite button is added only when Protocol.Hex accepts onlineInvite with 48.
            if (Protocol.Hex(onlineInvite, 48)) Button(create, "Einladungslink kopieren", lobby.CopyInvite);
            var join = new Foldout { text = O("lobby.7"), value = false };
            lobbyTools.Add(join);
            var invite = new TextField(O("lobby.8"));
            invite.Q("unity-text-input")?.AddToClassList("sgb-literal-ltr");
            join.Add(invite);
            Button(join, O("lobby.9"), lobby.PeekInvite).SetEnabled(onlineRoom is null);
            var random = new Foldout { text = O("lobby.10"), value = false };
            lobbyTools.Add(random);
            var opponent = new TextField(O("lobby.11")) { maxLength = 64 };
            opponent.Q("unity-text-input")?.AddToClassList("sgb-literal-ltr");
            random.Add(opponent);
            var findRuleToggles = new Dictionary<string, Toggle>();
            AddMatchRuleRow(random, findRuleToggles, RulePreference, SaveRulePreference);
            // The scope receives the widgets only after all of them have been created.
            lobby.target = target; lobby.privacy = privacy; lobby.ruleToggles = ruleToggles; lobby.invite = invite; lobby.opponent = opponent; lobby.findRuleToggles = findRuleToggles;
            Button(random, O("lobby.12"), lobby.FindMatch).SetEnabled(onlineRoom is null && !onlineSearching);
            // The cancel button exists only while a search is running.
            if (onlineSearching) Button(random, O("lobby.13"), lobby.CancelSearch);
            // The lists render into lobbyLists, which was created above; nextOnlinePoll is zeroed
            // last, after Refresh.
            RenderLobbyLists();
            Refresh();
            nextOnlinePoll = 0;
        }

        /// <summary>
        /// Accepts the same 1–999 range the target field enforces. Any other value, for example 0,
        /// reports the "target" error and returns false.
        /// </summary>
        private bool ValidTarget(int value)
        {
            if (value is >= 1 and <= 999) return true;
            OnlineError("target");
            return false;
        }
    }
}
