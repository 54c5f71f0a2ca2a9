/*
 * Builds the game's control UI and drives its per-frame logic. Either the standard or the compact
 * builder fills the same button and stat-label fields, and BuildPlayArea then places the panel
 * beside or below the board. Update runs each frame: online and replay modes return early, and
 * otherwise the bot, resignation, end-of-turn and auto-play ticks run in that order before an
 * ended round is advanced after a three-second pause. Moves and rolls go through Change, which
 * swaps in the new match, resets selection state and refreshes the view, so the ticks see current
 * state on the next frame.
 */
using System;
using SimpleBackgammon.Core;
using SimpleBackgammon.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace SimpleBackgammon.Prototype
{
    public sealed partial class Prototype : MonoBehaviour
    {
        /// <summary>
        /// Shows a delayed custom tooltip. Entering the element schedules the label to appear after
        /// 450 ms, and leaving cancels any pending show and hides the label. The text is read from
        /// el.tooltip when the timer fires, not captured here, so a later change to el.tooltip is
        /// picked up on the next hover.
        /// </summary>
        void AttachTooltip(VisualElement el, string text)
        {
            el.tooltip = text;
            // Shared by both callbacks of this one element, so a leave can pause the show that the
            // most recent enter scheduled.
            IVisualElementScheduledItem scheduled = null;
            el.RegisterCallback<MouseEnterEvent>(evt =>
            {
                // Pausing first keeps a quick leave and re-enter from leaving two pending shows on
                // the element.
                scheduled?.Pause();
                scheduled = el.schedule.Execute(() =>
                {
                    // Checked when the timer fires: nothing shows before CreateTooltipOverlay has
                    // run, or for an element whose tooltip is empty.
                    if (tooltipLabel == null || string.IsNullOrEmpty(el.tooltip)) return;
                    tooltipLabel.text = el.tooltip;
                    tooltipLabel.style.display = DisplayStyle.Flex;
                    // Brings the label to the front so it draws above elements added to root after
                    // the overlay was created.
                    tooltipLabel.BringToFront();
                    PositionTooltip(el);
                }).StartingIn(450);
            });
            el.RegisterCallback<MouseLeaveEvent>(evt =>
            {
                scheduled?.Pause();
                HideTooltip();
            });
        }


        /// <summary>
        /// Wide layout with one scoreboard row: an icon column (undo, resign, direction, ID,
        /// settings), two stat rows and the cube, then the mode toolbar below. It assigns the same
        /// fields as BuildCompactControlPanel, so whichever builder runs owns back, resign, cube
        /// and the other controls.
        /// </summary>
        void BuildStandardControlPanel(VisualElement controlPanel)
        {
            var board = new VisualElement();
            board.AddToClassList("sgb-scoreboard");
            controlPanel.Add(board);

            var leftIcons = new VisualElement();
            leftIcons.AddToClassList("sgb-icon-column");
            board.Add(leftIcons);
            var utilityRow = new VisualElement();
            utilityRow.AddToClassList("sgb-stat-row");
            leftIcons.Add(utilityRow);
            back = GlyphButton(utilityRow, "↩", T("Rückgängig"), Undo);
            back.style.fontSize = 30;
            resign = GlyphButton(utilityRow, "X", T("Aufgeben"), ChooseResignation);
            var sideRow = new VisualElement();
            sideRow.AddToClassList("sgb-stat-row");
            leftIcons.Add(sideRow);
            directionButton = GlyphButton(sideRow, "⇄", T("Zugrichtung tauschen"), ToggleDirection);
            directionButton.style.width = 44;
            directionButton.style.fontSize = 20;
            // The direction and ID buttons start with display None and take no space until their
            // display is changed.
            directionButton.style.display = DisplayStyle.None;
            shareIdButton = GlyphButton(sideRow, "ID", O("shareId"), ShowIdSharing);
            shareIdButton.style.fontSize = 18;
            shareIdButton.style.display = DisplayStyle.None;
            IconButton(sideRow, LobbyIcon("gear"), O("lobby.15"), ShowOnlineProfile);

            var stats = new VisualElement();
            stats.style.flexGrow = 1;
            board.Add(stats);
            // Row 0 and row 1 hold one side each. UpdateTurnBlink maps Turn 1 to row 0 and any
            // other turn to row 1.
            for (var i = 0; i < 2; i++)
            {
                var row = new VisualElement();
                row.AddToClassList("sgb-stat-row");
                stats.Add(row);
                var namePane = new VisualElement();
                namePane.AddToClassList("sgb-stat-name");
                row.Add(namePane);
                statName[i] = new Label { enableRichText = false };
                namePane.Add(statName[i]);
                statCode[i] = new Label { enableRichText = false, pickingMode = PickingMode.Ignore };
                statCode[i].style.fontSize = 10;
                statCode[i].style.color = new Color(0.41568628f, 0.67058825f, 0.9764706f);
                // The negative margin pulls the small, initially hidden code label up under the
                // name.
                statCode[i].style.marginTop = -10;
                statCode[i].style.display = DisplayStyle.None;
                namePane.Add(statCode[i]);
                statPoints[i] = StatChip(row, "Punkte", "statShort.points");
                statChance[i] = StatChip(row, "Chance", "statShort.chance");
                // With no short key, the chip title uses the same text as its tooltip.
                statPip[i] = StatChip(row, "PIP");
                statOffBar[i] = StatChip(row, "Aus | Bar", "statShort.offbar");
            }
            cubeDock = new VisualElement();
            cubeDock.style.minHeight = 66;
            cubeDock.style.marginLeft = 10;
            board.Add(cubeDock);
            cube = Button(cubeDock, "1", ConfirmDouble);
            cube.style.minWidth = 62;
            cube.style.minHeight = 38;
            var modeBar = new VisualElement();
            modeBar.AddToClassList("sgb-button-bar");
            controlPanel.Add(modeBar);
            BuildBotSelect(modeBar);
            newGameButton = Button(modeBar, "Neues Spiel", NewGame);
            BuildRecordingControls(modeBar);
            var sessionSpacer = new VisualElement();
            sessionSpacer.style.flexGrow = 1;
            modeBar.Add(sessionSpacer);
            // Outside the game toolbar, which is disabled while watching or after the match, so
            // the way back to the lobby stays open (as in the compact panel).
            BuildOnlineControls(controlPanel);
        }

        /// <summary>
        /// Narrow layout stacked vertically: the undo and resign buttons share a row with the cube,
        /// each side's name row is followed by its own chip row, and a divider separates the stats
        /// from the toolbar. The settings and online controls sit in a bottom bar kept in
        /// compactBottomBar.
        /// </summary>
        void BuildCompactControlPanel(VisualElement controlPanel)
        {
            var utilityRow = new VisualElement();
            utilityRow.AddToClassList("sgb-stat-row");
            controlPanel.Add(utilityRow);
            back = GlyphButton(utilityRow, "↩", T("Rückgängig"), Undo);
            back.style.fontSize = 30;
            resign = GlyphButton(utilityRow, "X", T("Aufgeben"), ChooseResignation);
            cubeDock = new VisualElement();
            cubeDock.style.minHeight = 66;
            cubeDock.style.marginLeft = 6;
            utilityRow.Add(cubeDock);
            // Center the cube horizontally under the compact score panel
            cubeDock.style.alignItems = Align.Center;
            cube = Button(cubeDock, "1", ConfirmDouble);
            cube.style.minWidth = 62;
            cube.style.minHeight = 38;
            var sideRow = new VisualElement();
            sideRow.AddToClassList("sgb-stat-row");
            controlPanel.Add(sideRow);
            directionButton = GlyphButton(sideRow, "⇄", T("Zugrichtung tauschen"), ToggleDirection);
            directionButton.style.width = 44;
            directionButton.style.fontSize = 20;
            directionButton.style.display = DisplayStyle.None;
            shareIdButton = GlyphButton(sideRow, "ID", O("shareId"), ShowIdSharing);
            shareIdButton.style.fontSize = 18;
            shareIdButton.style.display = DisplayStyle.None;
            for (var i = 0; i < 2; i++)
            {
                var row = new VisualElement();
                row.AddToClassList("sgb-stat-row");
                controlPanel.Add(row);
                var namePane = new VisualElement();
                namePane.AddToClassList("sgb-stat-name");
                row.Add(namePane);
                statName[i] = new Label { enableRichText = false };
                namePane.Add(statName[i]);
                statCode[i] = new Label { enableRichText = false, pickingMode = PickingMode.Ignore };
                statCode[i].style.fontSize = 10;
                statCode[i].style.color = new Color(0.41568628f, 0.67058825f, 0.9764706f);
                statCode[i].style.marginTop = -10;
                statCode[i].style.display = DisplayStyle.None;
                namePane.Add(statCode[i]);
                var stats = new VisualElement();
                stats.AddToClassList("sgb-stat-row");
                controlPanel.Add(stats);
                statPoints[i] = StatChip(stats, "Punkte", "statShort.points");
                statChance[i] = StatChip(stats, "Chance", "statShort.chance");
                statPip[i] = StatChip(stats, "PIP");
                statOffBar[i] = StatChip(stats, "Aus | Bar", "statShort.offbar");
            }
            // Separator between score panel and buttons
            var divider = new VisualElement();
            divider.style.height = 1;
            divider.style.marginTop = 8;
            divider.style.marginBottom = 8;
            divider.style.backgroundColor = new Color(1f, 1f, 1f, 0.15f);
            controlPanel.Add(divider);
            var modeBar = new VisualElement();
            modeBar.AddToClassList("sgb-button-bar");
            controlPanel.Add(modeBar);
            BuildBotSelect(modeBar);
            newGameButton = Button(modeBar, "Neues Spiel", NewGame);
            BuildRecordingControls(modeBar);
            var bottomBar = new VisualElement();
            bottomBar.AddToClassList("sgb-compact-bottom");
            // Absolute positioning takes the bar out of the flex flow, pinning it 8 px from the
            // panel's left, right and bottom edges whatever height the content above has.
            bottomBar.style.position = Position.Absolute;
            bottomBar.style.left = 8;
            bottomBar.style.right = 8;
            bottomBar.style.bottom = 8;
            IconButton(bottomBar, LobbyIcon("gear"), O("lobby.15"), ShowOnlineProfile);
            BuildOnlineControls(bottomBar);
            compactBottomBar = bottomBar;
        }

        /// <summary>
        /// When SmallScreen() is false, the board and panel are stacked in a column. When it is
        /// true, they sit side by side and the panel goes into a scrollable side pane with an extra
        /// modifier class.
        /// </summary>
        void BuildPlayArea(BoardView boardView, VisualElement controlPanel)
        {
            var playArea = new VisualElement();
            playArea.AddToClassList("sgb-play-area");
            root.Add(playArea);
            if (!SmallScreen())
            {
                playArea.style.flexDirection = FlexDirection.Column;
                playArea.Add(boardView);
                playArea.Add(controlPanel);
                return;
            }
            playArea.style.flexDirection = FlexDirection.Row;
            playArea.Add(boardView);
            controlPanel.AddToClassList("sgb-control-panel--side");
            var side = new ScrollView();
            side.AddToClassList("sgb-side-panel");
            side.Add(controlPanel);
            playArea.Add(side);
        }

        void Update()
        {
            // Compared with true because the null-conditional yields null when no keyboard is
            // present.
            if (UnityEngine.InputSystem.Keyboard.current?.escapeKey.wasPressedThisFrame == true)
            {
                HandleBackButton();
            }
            UpdateTurnBlink();
            // In online and replay mode, none of the local ticks or round advancement below run.
            if (OnlineMode) { TickOnline(); return; }
            if (replaying) { TickReplayAutoPlay(); return; }
            TickBot();
            TickResignEscalation();
            TickEndTurn();
            TickAutoPlay();
            // Advances only after a round has ended while the match has no winner. In any other
            // state, the timer is disarmed by resetting it to 0.
            if (match == null || !match.RoundEnded || match.Winner != 0) { advanceAt = 0; return; }
            // An open modal disarms the timer, so closing it restarts the full three-second wait.
            if (modal != null) { advanceAt = 0; return; }
            // A value of 0 means not armed. unscaledTime keeps the delay independent of
            // Time.timeScale; for example, a round that ends at t=10.0 arms the timer for 13.0 and
            // advances on the first frame at or after that time.
            if (advanceAt == 0) advanceAt = Time.unscaledTime + 3f;
            if (Time.unscaledTime >= advanceAt) Change(match.NextRound());
        }

        void UpdateFaceToFaceRotation()
        {
            // Turns the whole UI upside down for the player on side -1 in a local two-player game
            // on a mobile device, so players facing each other across the device each read the
            // screen upright.
            bool rotate = !OnlineMode && !UseBot && Application.isMobilePlatform && modal == null && match != null && board.Turn == -1;
            root.style.rotate = new StyleRotate(new Rotate(new Angle(rotate ? 180 : 0)));
        }

        void UpdateScreenWake()
        {
            if (!Application.isMobilePlatform) return;
            // The value -1 is SleepTimeout.NeverSleep and -2 is SleepTimeout.SystemSetting, so the
            // screen stays awake only while a match exists without a winner. The property is
            // written only when the value differs.
            int value = match != null && match.Winner == 0 ? -1 : -2;
            if (Screen.sleepTimeout != value) Screen.sleepTimeout = value;
        }

        void UpdateTurnBlink()
        {
            // statName[0] is null until a control panel has been built.
            if (statName[0] == null || match == null) return;
            // Flips every half second: at t=1.3, 2.6 floors to 2 (even, orange); at t=1.6, 3.2
            // floors to 3 (odd, base colour).
            bool on = (int)(Time.unscaledTime * 2) % 2 == 0;
            int active = board.Turn == 1 ? 0 : 1;
            // Only the side to move blinks, and only while the board has no winner; every other
            // name keeps the base colour.
            for (var i = 0; i < 2; i++)
                statName[i].style.color = i == active && board.Winner == 0 ? (on ? new Color(1f, 0.62f, 0.16f) : new Color(0.88f, 0.90f, 0.94f)) : new Color(0.88f, 0.90f, 0.94f);
        }

        /// <summary>
        /// Ends the turn automatically once dice are rolled and no legal move exists, so a blocked
        /// player never has to press anything.
        /// </summary>
        void TickEndTurn() { if (Playing && board.Rolled && legal.Count == 0) End(); }

        /// <summary>
        /// Side 1 reads the White setting; any other side reads the Black one.
        /// </summary>
        bool AutoRoll(int side) => side == 1 ? autoRollWhite : autoRollBlack;
        bool AutoBearOff(int side) => side == 1 ? autoBearOffWhite : autoBearOffBlack;
        void LoadAutoSettings()
        {
            // PlayerPrefs.GetInt returns 0 for a missing key, so every auto option defaults to
            // off.
            autoRollWhite = PlayerPrefs.GetInt("sgb.auto.rollW") != 0;
            autoBearOffWhite = PlayerPrefs.GetInt("sgb.auto.bearOffW") != 0;
            autoRollBlack = PlayerPrefs.GetInt("sgb.auto.rollB") != 0;
            autoBearOffBlack = PlayerPrefs.GetInt("sgb.auto.bearOffB") != 0;
        }
        void SaveAutoSettings()
        {
            PlayerPrefs.SetInt("sgb.auto.rollW", autoRollWhite ? 1 : 0);
            PlayerPrefs.SetInt("sgb.auto.bearOffW", autoBearOffWhite ? 1 : 0);
            PlayerPrefs.SetInt("sgb.auto.rollB", autoRollBlack ? 1 : 0);
            PlayerPrefs.SetInt("sgb.auto.bearOffB", autoBearOffBlack ? 1 : 0);
            // Save flushes the values to storage right away instead of waiting for a normal
            // application quit.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Plays at most one queued move per frame, so an automatic bear-off is shown step by step.
        /// With an empty queue, it rolls when auto-roll is on and Bot.Race(board) holds. After a
        /// roll with legal moves, it asks the bot for a whole move sequence and queues it.
        /// </summary>
        void TickAutoPlay()
        {
            if (!Playing) return;
            int side = board.Turn;

            if (autoPlayMoves.Count > 0)
            {
                var move = autoPlayMoves.Dequeue();
                // Each queued move is checked against the current legal list. One mismatch drops
                // the whole remaining queue instead of playing part of a stale plan.
                if (!legal.Contains(move)) { autoPlayMoves.Clear(); return; }
                Change(match.Play(side, move));
                return;
            }

            // Würfeln wenn nötig
            if (!board.Rolled)
            {
                // Returns even when no roll happens, so no bear-off is planned before dice exist.
                if (AutoRoll(side) && Bot.Race(board)) Roll();
                return;
            }

            // Kein legaler Zug vorhanden
            if (legal.Count == 0) return;

            if (AutoBearOff(side) && Bot.Race(board))
            {
                var copy = board.Copy();
                var profile = BotProfile.Standard(3);
                // Incrementing botSeed gives each decision its own seed; profile Standard(3) is
                // used for all auto bear-offs.
                var decision = Bot.Choose(copy, profile, ++botSeed);
                foreach (var move in decision.Moves)
                    autoPlayMoves.Enqueue(move);
            }
        }

        /// <summary>
        /// Pads root to the device safe area with minimums of 8 px at the sides and 6 px at top and
        /// bottom. Screen.safeArea starts at the bottom-left, so top padding is height minus yMax:
        /// a 2400 px screen with a safe area from y=0 and 2300 high gets 100 px at the top and 6 px
        /// at the bottom.
        /// </summary>
        void Fit()
        {
            var area = Screen.safeArea;
            root.style.paddingLeft = Mathf.Max(8, area.x);
            root.style.paddingRight = Mathf.Max(8, Screen.width - area.xMax);
            root.style.paddingTop = Mathf.Max(6, Screen.height - area.yMax);
            root.style.paddingBottom = Mathf.Max(6, area.y);
            root.style.fontSize = Screen.height < 500 ? 12 : 14;
        }

        /// <summary>
        /// The label text goes through T, and the tooltip repeats that shown text.
        /// </summary>
        Button Button(VisualElement parent, string text, Action action)
        {
            var b = new Button(action) { text = T(text) };
            AttachTooltip(b, b.text);
            b.AddToClassList("sgb-button");
            parent.Add(b);
            return b;
        }

        /// <summary>
        /// The glyph is shown as given, with the tooltip passed in separately.
        /// </summary>
        Button GlyphButton(VisualElement parent, string glyph, string tooltipText, Action action)
        {
            var b = new Button(action) { text = glyph };
            AttachTooltip(b, tooltipText);
            b.AddToClassList("sgb-button");
            b.AddToClassList("sgb-glyph-button");
            parent.Add(b);
            return b;
        }

        void CreateTooltipOverlay()
        {
            // PickingMode.Ignore keeps the label from taking the pointer. If it could, a tooltip
            // shown over its element would fire MouseLeave and hide itself.
            tooltipLabel = new Label { pickingMode = PickingMode.Ignore };
            tooltipLabel.enableRichText = false;
            tooltipLabel.AddToClassList("sgb-tooltip");
            tooltipLabel.style.display = DisplayStyle.None;
            root.Add(tooltipLabel);
        }

        /// <summary>
        /// Places the label 4 px below the element, in root coordinates. It falls back to screen
        /// size before root has been laid out, and clamps so a 240 px wide, 30 px high box stays
        /// inside; with root 800 px wide, an element at x=700 gets left 560.
        /// </summary>
        void PositionTooltip(VisualElement el)
        {
            var localPos = root.WorldToLocal(el.worldBound.position);
            float maxX = root.layout.width > 0 ? root.layout.width : Screen.width;
            float maxY = root.layout.height > 0 ? root.layout.height : Screen.height;
            tooltipLabel.style.left = Mathf.Clamp(localPos.x, 0, Mathf.Max(0, maxX - 240));
            tooltipLabel.style.top = Mathf.Clamp(localPos.y + el.worldBound.height + 4, 0, Mathf.Max(0, maxY - 30));
        }

        void HideTooltip()
        {
            if (tooltipLabel != null) tooltipLabel.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Returns the value label, which is what callers keep and update; the title and the chip's
        /// tooltip are fixed when the chip is built.
        /// </summary>
        Label StatChip(VisualElement parent, string fullKey, string shortKey = null)
        {
            var chip = new VisualElement();
            chip.AddToClassList("sgb-stat-chip");
            parent.Add(chip);
            AttachTooltip(chip, T(fullKey));
            var title = new Label(T(shortKey ?? fullKey)) { enableRichText = false, pickingMode = PickingMode.Ignore };
            title.AddToClassList("sgb-stat-chip-label");
            chip.Add(title);
            var value = new Label { enableRichText = false, pickingMode = PickingMode.Ignore };
            value.AddToClassList("sgb-stat-chip-value");
            value.style.fontSize = 12;
            chip.Add(value);
            return value;
        }

        /// <summary>
        /// Caches sprites per name in the shared static dictionary. A cached null is loaded again
        /// on the next call, so a missing resource is retried each time, and every call returns a
        /// new Image.
        /// </summary>
        static Image LobbyIcon(string name)
        {
            if (!lobbyIconSprites.TryGetValue(name, out var sprite) || sprite == null)
            {
                sprite = Resources.Load<Sprite>("LobbyIcons/" + name);
                lobbyIconSprites[name] = sprite;
            }
            var image = new Image { sprite = sprite, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            image.AddToClassList("sgb-lobby-icon");
            return image;
        }

        Button IconButton(VisualElement parent, VisualElement icon, string tooltip, Action action, bool compact = true)
        {
            var button = new Button(action);
            AttachTooltip(button, tooltip);
            button.AddToClassList("sgb-button");
            // compact chooses the icon-button style; otherwise the glyph-button style is used.
            button.AddToClassList(compact ? "sgb-icon-button" : "sgb-glyph-button");
            button.Add(icon);
            parent.Add(button);
            return button;
        }

        /// <summary>
        /// Replaces the popup input's hover and focus colouring. The inner input is found by
        /// Unity's class name, and the method does nothing if it is absent. Leaving with the
        /// pointer resets the normal colour even while the field still has focus.
        /// </summary>
        void FixPopupHover(DropdownField field)
        {
            var input = field.Q(className: "unity-base-popup-field__input");
            if (input == null) return;
            input.style.backgroundColor = PopupInputNormalBg;
            input.RegisterCallback<PointerEnterEvent>(_ => input.style.backgroundColor = PopupInputActiveBg);
            input.RegisterCallback<PointerLeaveEvent>(_ => input.style.backgroundColor = PopupInputNormalBg);
            input.RegisterCallback<FocusInEvent>(_ => input.style.backgroundColor = PopupInputActiveBg);
            input.RegisterCallback<FocusOutEvent>(_ => input.style.backgroundColor = PopupInputNormalBg);
        }

        static VisualElement WatchIcon() => LobbyIcon("eye");

        static VisualElement ChallengeIcon() => LobbyIcon("megaphone");

        /// <summary>
        /// Disabled buttons are also dimmed to 42% opacity.
        /// </summary>
        void Enable(Button b, bool value) { b.SetEnabled(value); b.style.opacity = value ? 1f : .42f; }
        /// <summary>
        /// True only while the local user may act: no replay, no modal, no ended round and nothing
        /// pending. Online, OnlineCanPlay decides; against the bot, only side 1 plays.
        /// </summary>
        bool Playing => !replaying && modal == null && !match.RoundEnded && match.Pending == null && (OnlineMode ? OnlineCanPlay : (!UseBot || board.Turn == 1));

        /// <summary>
        /// Cancels the bot before swapping matches, then clears the selection (-2) and the chosen
        /// die (0). It also disarms the round timer, and records state before Refresh redraws.
        /// </summary>
        void Change(Match next)
        {
            CancelBot();
            match = next;
            selected = -2;
            die = 0;
            advanceAt = 0f;
            RecordState();
            Refresh();
        }
        void Roll()
        {
            if (!Playing || board.Rolled) return;
            if (OnlineMode) { OnlineCommand("roll"); return; }
            // Range(1, 7) excludes its upper bound, so each die is 1 to 6. Online games send a
            // roll command instead of rolling locally.
            Change(match.RollDice(board.Turn, UnityEngine.Random.Range(1, 7), UnityEngine.Random.Range(1, 7)));
        }
        void QuickMove(int source)
        {
            if (!Playing || !board.Rolled) return;
            // QuickMoveInput.Choose picks a legal move from the source point and the current die.
            // With no match, nothing is played.
            var move = QuickMoveInput.Choose(legal, source, die);
            if (move.HasValue)
            {
                if (OnlineMode) PlayOnline(move.Value);
                else Change(match.Play(board.Turn, move.Value));
            }
        }

    }
}
