/*
 * Draws a backgammon board with UI Toolkit and turns pointer releases into game callbacks.
 * BoardView works in a fixed 1000 by 650 logical space. Arrange derives a uniform scale and
 * centring origin from the element's size and rebuilds the text labels. Draw paints the mesh
 * through the same origin and scale, so the pointer handler's hit tests match what is painted.
 * Show hands in each new board and legal move list, and taps go out through the Action fields.
 * DoubleTapTracker and QuickMoveInput support double-tap quick moves, and UiDirection sets text
 * direction across a UI tree while keeping the board left-to-right.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimpleBackgammon.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace SimpleBackgammon.Presentation
{
    /// <summary>Timing state for pointer double taps on a checker.</summary>
    public sealed class DoubleTapTracker
    {
        /// <summary>
        /// -2 marks that no tap is pending.
        /// </summary>
        private int point = -2;
        private int pointer;
        /// <summary>
        /// Negative infinity makes time - at infinite, so the first tap after construction or Reset
        /// never counts as a double.
        /// </summary>
        private double at = double.NegativeInfinity;
        private float x, y;

        public void Reset() { point = -2; at = double.NegativeInfinity; }

        /// <returns>True when the same checker was tapped twice at the same location before the window ended.</returns>
        public bool Tap(int source, int pointerId, double time, float px, float py)
        {
            // A double needs the same source and pointer, a time no earlier than the previous tap
            // and at most 0.35 s after it, and a squared distance within 24 squared. Example: taps
            // at (100,100) then (110,105) 0.2 s apart give 100 + 25 = 125 ≤ 576, so they match.
            bool same = source == point && pointerId == pointer && time >= at && time - at <= .35 &&
                        (px - x) * (px - x) + (py - y) * (py - y) <= 24f * 24f;
            // A match clears the state, so a third quick tap starts a new pair instead of firing
            // again.
            if (same) { Reset(); return true; }
            point = source; pointer = pointerId; at = time; x = px; y = py;
            return false;
        }
    }

    public static class QuickMoveInput
    {
        /// <summary>
        /// Keeps the legal moves from source, filtered to selectedDie unless it is 0, and returns
        /// the one with the highest die, or null. Example: moves from point 5 with dice 3 and 5 and
        /// selectedDie 0 yield the die-5 move. OrderByDescending is stable, so equal dice keep
        /// legal order.
        /// </summary>
        public static Move? Choose(IEnumerable<Move> legal, int source, int selectedDie)
        {
            Move[] matches = legal.Where(m => m.From == source && (selectedDie == 0 || m.Die == selectedDie))
                                  .OrderByDescending(m => m.Die).ToArray();
            return matches.Length > 0 ? matches[0] : (Move?)null;
        }
    }

    public sealed class BoardView : VisualElement
    {
        /// <summary>
        /// When set, replaces the default winner message shown once board.Winner is non-zero.
        /// </summary>
        public string VictoryText;
        public const string Version = "3.23.14";
        /// <summary>
        /// Receives engine indices 0 to 23 or the Move.Bar and Move.Off codes, already mapped back
        /// from the mirrored display.
        /// </summary>
        public Action<int> PointClicked;
        public Action<int> CheckerDoubleClicked;
        public Action<int> DieClicked;
        public Action RollClicked;
        public Action EndClicked;

        private readonly DoubleTapTracker quickTap = new DoubleTapTracker();
        private Board board = Board.Initial();
        private List<Move> legal = new List<Move>();
        /// <summary>
        /// Engine index of the selected source, used by Target to mark destinations.
        /// </summary>
        private int selected = -2;
        /// <summary>
        /// Preferred die value; 0 means any die in Target, Source and the plaque highlight.
        /// </summary>
        private int die;
        private float scale = 1;
        private Vector2 origin;
        private Color gold = Hex("E5BD70"), felt = Hex("253C38");
        private Color cream = Hex("E6D8BB"), rust = Hex("9F6044"), frame = Hex("805536"), inner = Hex("543923");
        private Color barColor = Hex("765235"), offColor = Hex("192B28");
        /// <summary>
        /// A negative fraction means the timer bar is hidden.
        /// </summary>
        private float timerFraction = -1f;
        private bool timerBlink = false;
        private bool timerBlinkOn = true;
        private bool instructionBlinkOn = true;
        public string Instruction;
        private const float TrayWidth = 60f;
        private Label instructionLabel;
        public bool Mirror;   // inverts the board and its click input together
        /// <summary>
        /// Canon is its own inverse, since 23 - (23 - i) = i. PointsAt also negates the count, so
        /// the sides swap along with the points. Example: with Mirror on, display point 0 shows
        /// engine point 23 with its sign flipped.
        /// </summary>
        private int Canon(int i) => Mirror ? 23 - i : i;
        private int PointsAt(int i) => Mirror ? -board.Points[23 - i] : board.Points[i];
        private int DisplayTurn => Mirror ? -board.Turn : board.Turn;
        private int DisplayWinner => Mirror ? -board.Winner : board.Winner;
        /// <summary>
        /// The top stacks belong to the side drawn white (positive counts), which under Mirror is
        /// the engine's black side.
        /// </summary>
        private int TopBar => Mirror ? board.BlackBar : board.WhiteBar;
        private int BottomBar => Mirror ? board.WhiteBar : board.BlackBar;
        private int TopOff => Mirror ? board.BlackOff : board.WhiteOff;
        private int BottomOff => Mirror ? board.WhiteOff : board.BlackOff;

        public void ResetQuickTap() => quickTap.Reset();

        // Eight-colour palettes: accent, felt, two point colours, frame, inner frame, bar, bear-off tray.
        public void ApplyTheme(int index)
        {
            string[][] themes =
            {
                new[] {"E5BD70","253C38","E6D8BB","9F6044","805536","543923","765235","192B28"},
                new[] {"9FCEDB","173442","D2E4E5","467B91","2C5364","193440","264B5B","112832"},
                new[] {"C5C995","263C2C","DBDFC4","677950","4B5940","303D2D","49563C","1B2E21"},
                new[] {"BEC7CF","30363D","E1E3E5","777E89","555D66","353B42","505760","22272D"},
                new[] {"D7B894","3A2938","E6DACA","86677F","63485D","402F3C","604158","2C202B"}
            };
            // Out-of-range indices clamp to the first or last palette instead of throwing.
            var t = themes[Mathf.Clamp(index, 0, themes.Length - 1)];
            gold = Hex(t[0]); felt = Hex(t[1]); cream = Hex(t[2]); rust = Hex(t[3]);
            frame = Hex(t[4]); inner = Hex(t[5]); barColor = Hex(t[6]); offColor = Hex(t[7]);
            // Labels get their colour at creation, so they are rebuilt; Arrange also requests the
            // mesh repaint.
            Arrange();
        }
        private static Color Hex(string s) { ColorUtility.TryParseHtmlString("#" + s, out var c); return c; }

        public BoardView()
        {
            languageDirection = LanguageDirection.LTR;
            style.flexGrow = 1; style.minHeight = 100; style.overflow = Overflow.Hidden;
            generateVisualContent += Draw;
            // Any size change recomputes scale and origin and rebuilds the labels.
            RegisterCallback<GeometryChangedEvent>(_ => Arrange());
            RegisterCallback<PointerUpEvent>(e =>
            {
                if (e.button != 0) return;
                // Converts the panel-local pointer position into the logical space used by every
                // rectangle below.
                Vector2 p = ((Vector2)e.localPosition - origin) / scale;
                // While moves exist, hit tests run in order: die plaques, bear-off tray, bar, then
                // points, and the first hit returns.
                if (board.Rolled && legal.Count > 0)
                {
                    for (int s = 0; s < 2; s++) if (DieRect(s).Contains(p))
                    { quickTap.Reset(); if (PlayableSlot(s)) DieClicked?.Invoke(DieValue(s)); return; }
                    if (new Rect(906, 64, TrayWidth, 530).Contains(p)) { quickTap.Reset(); PointClicked?.Invoke(Move.Off); return; }
                    if (new Rect(438, 64, 40, 530).Contains(p)) { PointTap(Move.Bar, p, e); return; }
                    for (int i = 0; i < 24; i++) if (PointRect(i).Contains(p))
                    { PointTap(i, p, e); return; }
                    // A tap on empty board only cancels a pending double tap.
                    quickTap.Reset();
                }
                else
                {
                    quickTap.Reset();
                    // Without moves, any tap rolls if the dice are unrolled, otherwise ends the
                    // turn.
                    if (!board.Rolled) RollClicked?.Invoke();
                    else EndClicked?.Invoke();
                }
            });
            // Every 500 ms the timer fill toggles while blinking, and the instruction label
            // alternates between full and 0.32 opacity while it exists.
            schedule.Execute(() =>
            {
                if (timerFraction >= 0f && timerBlink)
                {
                    timerBlinkOn = !timerBlinkOn;
                    MarkDirtyRepaint();
                }
                else if (!timerBlinkOn)
                {
                    // Restores the visible phase once blinking stops, so the fill is not left
                    // hidden.
                    timerBlinkOn = true;
                }
                if (instructionLabel != null)
                {
                    instructionBlinkOn = !instructionBlinkOn;
                    instructionLabel.style.opacity = instructionBlinkOn ? 1f : .32f;
                }
            }).Every(500);
        }
        public void SetTimer(float fraction, bool blink)
        {
            // Clamping means any call also shows a hidden timer; repaint happens only when
            // fraction or blink mode changes.
            fraction = Mathf.Clamp01(fraction);
            if (!blink) timerBlinkOn = true;
            if (Mathf.Approximately(timerFraction, fraction) && timerBlink == blink) return;
            timerFraction = fraction; timerBlink = blink; MarkDirtyRepaint();
        }
        public void HideTimer()
        {
            if (timerFraction < 0f) return;
            timerFraction = -1f; timerBlink = false; timerBlinkOn = true; MarkDirtyRepaint();
        }

        /// <summary>
        /// A tap hits a checker only within the radius of a drawn checker of the side to move,
        /// using the same positions as Draw. A hit may complete a double tap; otherwise the tap is
        /// reported as a point click.
        /// </summary>
        private void PointTap(int source, Vector2 position, PointerUpEvent e)
        {
            bool hit = false;
            if (source == Move.Bar)
            {
                // Bar checkers sit at x 458, 10 units apart upward from y 218 for the top side or
                // downward from 434 for the bottom side, radius 17.
                for (int n = 0; n < board.Bar(board.Turn); n++)
                {
                    Vector2 c = new Vector2(458f, DisplayTurn == 1 ? 218 - n * 10f : 434 + n * 10f);
                    if ((position - c).sqrMagnitude <= 17f * 17f) hit = true;
                }
            }
            else if (PointsAt(source) * DisplayTurn > 0)
            {
                Rect r = PointRect(source);
                int count = System.Math.Abs(PointsAt(source));
                // Stacks compress to fit 170 units: 3 checkers get min(42, 85) = 42, and 6 get 170
                // / 5 = 34.
                float spacing = count <= 1 ? 0f : Mathf.Min(42, 170f / (count - 1));
                for (int n = 0; n < count; n++)
                {
                    float y = source < 12 ? 96 + n * spacing : 572 - n * spacing;
                    if ((position - new Vector2(r.center.x, y)).sqrMagnitude <= 26f * 26f) hit = true;
                }
            }
            // Bar and Off codes pass through; only board points map back to engine indices.
            int engineSource = source >= 0 && source < 24 ? Canon(source) : source;
            // The tracker gets raw panel positions, so its 24-unit radius is in pixels, not
            // logical units.
            if (hit && quickTap.Tap(engineSource, e.pointerId, Time.realtimeSinceStartupAsDouble, e.localPosition.x, e.localPosition.y))
                CheckerDoubleClicked?.Invoke(engineSource);
            else
            {
                // A tap beside the checkers cancels a pending double tap but still counts as a
                // point click.
                if (!hit) quickTap.Reset();
                PointClicked?.Invoke(engineSource);
            }
        }

        public void Show(Board b, List<Move> moves, int source, int preferredDie)
        {
            // A new board instance or a changed preferred die cancels a pending double tap, so a
            // double cannot span a state change.
            if (!ReferenceEquals(board, b) || die != preferredDie) quickTap.Reset();
            board = b; legal = moves; selected = source; die = preferredDie; Arrange();
        }
        private Rect PointRect(int i)
        {
            // Display points 0 to 11 run right to left along the top, and 12 to 23 left to right
            // along the bottom. Columns 6 and up shift 40 units past the bar. Example: point 0
            // gives p = 11 and x = 30 + 748 + 40 = 818.
            int p = i < 12 ? 11 - i : i - 12;
            return new Rect(30 + p * 68 + (p >= 6 ? 40 : 0), i < 12 ? 68 : 380, 68, 220);
        }
        private bool Target(int to) => legal.Any(m => m.From == selected && m.To == to && (die == 0 || m.Die == die));
        private bool Source(int from) => legal.Any(m => m.From == from && (die == 0 || m.Die == die));
        /// <summary>
        /// Plaques sit 62 units apart on the mover's half: x 172 and 234 when DisplayTurn is 1,
        /// otherwise 620 and 682.
        /// </summary>
        private Rect DieRect(int slot) => new Rect((DisplayTurn == 1 ? 234 : 682) - 62f + slot * 62, 302, 52, 52);
        /// <summary>
        /// A double has four roll entries, and both slots show the same value.
        /// </summary>
        private int DieValue(int slot) => board.Roll.Length == 4 ? board.Roll[0] : board.Roll[slot];
        private bool PlayableSlot(int slot) => board.Winner == 0 &&
            board.Dice.Contains(DieValue(slot)) && legal.Any(m => m.Die == DieValue(slot));
        /// <summary>
        /// Dice already spent from a double, 0 to 4; 0 for other rolls.
        /// </summary>
        private int DoubleUsed => board.Roll.Length == 4 ? 4 - board.Dice.Length : 0;
        // Each slot of a double stands for two dice; the first slot's pair is spent first.
        private bool SlotForcedGrey(int slot) => board.Roll.Length == 4 && DoubleUsed >= 2 + slot * 2;
        /// <summary>
        /// Half grey marks a slot whose pair has one die spent. Example: with three dice used, slot
        /// 0 is fully grey and slot 1 half grey.
        /// </summary>
        private bool SlotHalfGrey(int slot) => board.Roll.Length == 4 && !SlotForcedGrey(slot) && DoubleUsed >= 1 + slot * 2;
        private Rect InstructionRect() =>
            new Rect((DisplayTurn == 1 ? 234 : 682) - 90, 264, 180, 30);

        private void Arrange()
        {
            // Before the first layout the size is NaN, so nothing can be placed.
            if (float.IsNaN(contentRect.width) || float.IsNaN(contentRect.height)) return;
            // Example: a 1300 by 650 element gives scale min(1.3, 1.0) = 1.0 and origin (150, 0).
            scale = Mathf.Max(0.01f, Mathf.Min(contentRect.width / 1000f, contentRect.height / 650f));
            origin = new Vector2((contentRect.width - 1000 * scale) / 2, (contentRect.height - 650 * scale) / 2);
            // Removes every previous label before creating new ones.
            Clear();
            Text("Simple Backgammon " + Version, new Rect(160, 10, 680, 34), 22, gold);
            Text("© by Dirk Callaza", new Rect(320, 616, 360, 20), 12, cream);
            for (int i = 0; i < 24; i++)
            {
                Rect r = PointRect(i); bool top = i < 12;
                Text((i + 1).ToString(), top ? new Rect(r.x, r.y - 19, 68, 18) : new Rect(r.x, r.y + 220, 68, 11), top ? 12 : 9, cream);
                int count = System.Math.Abs(PointsAt(i));
                // Counts are written only above five checkers, when the stack is compressed.
                if (count > 5) Text(count.ToString(), new Rect(r.x + 19, top ? 238 : 378, 30, 25), 16, PointsAt(i) > 0 ? Hex("282B2D") : Color.white);
            }
            // "AUS" is a marker that Text swaps for the result of UiText.T.
            Text("AUS", new Rect(909, 42, TrayWidth - 6, 20), 11, cream);
            Text(TopOff.ToString(), new Rect(915, 274, 40, 20), 14, cream);
            Text(BottomOff.ToString(), new Rect(915, 360, 40, 20), 14, cream);
            if (TopBar > 0) Text(TopBar.ToString(), new Rect(440, 268, 36, 22), 14, cream);
            if (BottomBar > 0) Text(BottomBar.ToString(), new Rect(440, 370, 36, 22), 14, cream);
            if (!board.Rolled) for (int s = 0; s < 2; s++) Text("?", DieRect(s), 25, Hex("493928"));
            // Stored so the scheduled tick can blink it; null stops the blinking.
            instructionLabel = board.Winner == 0 && !string.IsNullOrEmpty(Instruction)
                ? Text(Instruction, InstructionRect(), 13, Hex("FF9E29"))
                : null;
            // ?? binds looser than +, so a set VictoryText is shown as is; otherwise the text is
            // built from DisplayWinner.
            if (board.Winner != 0) Text(VictoryText ?? (DisplayWinner == 1 ? "Weiß" : "Schwarz") + " gewinnt", new Rect(190, 302, 600, 54), 24, gold);
            MarkDirtyRepaint();
        }
        private Label Text(string value, Rect r, int size, Color color)
        {
            // Ignoring picking lets taps fall through to the board's pointer handler.
            var label = new Label(value == "AUS" ? UiText.T("Aus") : value) { pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            // Right-to-left applies only when UiText.RightToLeft is set and the text contains a
            // character from U+0590 to U+08FF.
            label.languageDirection = UiText.RightToLeft &&
                                      label.text.Any(c => c >= 0x590 && c <= 0x8FF)
                ? LanguageDirection.RTL
                : LanguageDirection.LTR;
            label.style.unityTextGenerator = TextGeneratorType.Advanced;
            label.style.position = Position.Absolute;
            label.style.left = origin.x + r.x * scale; label.style.top = origin.y + r.y * scale;
            label.style.width = r.width * scale; label.style.height = r.height * scale;
            label.style.fontSize = size * scale; label.style.color = color;
            label.style.unityTextAlign = TextAnchor.MiddleCenter; Add(label);
            return label;
        }
        private void Draw(MeshGenerationContext ctx)
        {
            Painter2D g = ctx.painter2D;
            // Layers paint back to front: outer frame, inner frame, accent border, felt, bar and
            // bear-off tray.
            Box(g, new Rect(0, 0, 1000, 650), frame);
            Box(g, new Rect(9, 8, 982, 634), inner);
            Box(g, new Rect(20, 48, 960, 573), gold);
            Box(g, new Rect(26, 54, 948, 561), felt);
            Box(g, new Rect(438, 54, 40, 561), barColor);
            Box(g, new Rect(898, 54, 76, 561), offColor);
            for (int n = 0; n < 24; n++)
            {
                Rect r = PointRect(n); bool top = n < 12;
                Poly(g, new[] { new Vector2(r.x + 2, top ? 68 : 600), new Vector2(r.x + 66, top ? 68 : 600), new Vector2(r.center.x, top ? 280 : 388) }, n % 2 == 0 ? cream : rust);
                // A ring marks the tip of each legal destination of the selected source.
                if (Target(Canon(n))) { Circle(g, new Vector2(r.center.x, top ? 286 : 368), 12, Hex("73D5B6")); Circle(g, new Vector2(r.center.x, top ? 286 : 368), 5, felt); }
                int count = System.Math.Abs(PointsAt(n));
                float spacing = count <= 1 ? 0 : Mathf.Min(42, 170f / (count - 1));
                // Every checker on the selected point is highlighted; on another legal source only
                // the outermost checker is.
                for (int k = 0; k < count; k++) Checker(g, new Vector2(r.center.x, top ? 96 + k * spacing : 572 - k * spacing), 26, PointsAt(n) > 0, selected == Canon(n) || (k == count - 1 && Source(Canon(n))));
            }
            for (int n = 0; n < TopBar; n++) Checker(g, new Vector2(458, 218 - n * 10f), 17, true, DisplayTurn == 1 && Source(Move.Bar));
            for (int n = 0; n < BottomBar; n++) Checker(g, new Vector2(458, 434 + n * 10f), 17, false, DisplayTurn == -1 && Source(Move.Bar));
            // Borne-off checkers stack as thin bars, down from the tray's top and up from its
            // bottom.
            for (int n = 0; n < TopOff; n++) Box(g, new Rect(912, 77 + n * 12f, 48, 9), cream);
            for (int n = 0; n < BottomOff; n++) Box(g, new Rect(912, 580 - n * 12f, 48, 9), Hex("8B939C"));
            if (Target(Move.Off)) Box(g, new Rect(905, DisplayTurn == 1 ? 65f : 389f, 62, 5), Hex("73D5B6"));
            if (timerFraction >= 0f)
            {
                Rect track = new Rect(12, 54, 10, 551);
                Box(g, track, Hex("10201D"));
                // The fill rises from the bottom. Example: fraction 0.25 gives a 137.75-unit bar
                // topped at y 467.25. It changes colour at one half.
                float h = track.height * timerFraction;
                Rect fill = new Rect(track.x, track.y + track.height - h, track.width, h);
                if (!timerBlink || timerBlinkOn) Box(g, fill, timerFraction <= .5f ? Hex("E2A33D") : Hex("6FBF8B"));
            }
            // Die plaques: highlight frame, face and pips, greyed when the slot's value is unusable.
            if (board.Winner != 0) return;
            for (int s = 0; s < 2; s++)
            {
                Rect r = DieRect(s);
                // Before the roll both plaques count as playable with value 0, so they show no
                // pips under the question-mark labels.
                bool playable = !board.Rolled || PlayableSlot(s);
                int value = board.Rolled ? DieValue(s) : 0;
                bool forcedGrey = board.Rolled && playable && SlotForcedGrey(s);
                bool halfGrey = board.Rolled && playable && !forcedGrey && SlotHalfGrey(s);
                bool full = playable && !forcedGrey;
                Box(g, new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6),
                    board.Rolled && playable && value == die ? Hex("73D5B6") : Hex("392F25"));
                // Unplayable or fully spent slots are grey, half-spent double slots lighter, the
                // rest plain.
                Box(g, r, !full ? Hex("64716C") : halfGrey ? Hex("ACAEA2") : Hex("F4EBD9"));
                if (board.Rolled) Pips(g, r, value, !full ? Hex("89948E") : Hex("28312E"));
            }
        }
        /// <summary>
        /// Odd values get the centre pip, 2 and up one diagonal, 4 and up the other, 6 the middle
        /// sides. Example: 5 gives the centre plus four corners.
        /// </summary>
        private void Pips(Painter2D p, Rect r, int v, Color c)
        {
            System.Action<float, float> pip = (x, y) => Circle(p, new Vector2(r.x + r.width * x, r.y + r.height * y), 3.7f, c);
            if (v % 2 == 1) pip(.5f, .5f);
            if (v >= 2) { pip(.25f, .25f); pip(.75f, .75f); }
            if (v >= 4) { pip(.75f, .25f); pip(.25f, .75f); }
            if (v == 6) { pip(.25f, .5f); pip(.75f, .5f); }
        }
        private void Checker(Painter2D p, Vector2 c, float radius, bool white, bool active)
        {
            // Layers are a shadow offset down-right, a rim (highlight colour when active), the
            // face and two inset discs; radius 26 gives 23, 19 and 15.
            Circle(p, c + new Vector2(1, 3), radius + 1, new Color(0, 0, 0, .35f));
            Circle(p, c, radius, active ? Hex("73D5B6") : white ? Hex("B7A98C") : Hex("89959E"));
            Circle(p, c, radius - 3, white ? Hex("F5EBD5") : Hex("252D36"));
            Circle(p, c - new Vector2(1, 2), radius - 7, white ? Hex("E1D2B2") : Hex("3B4653"));
            Circle(p, c - new Vector2(2, 4), radius - 11, white ? Hex("EEE3CC") : Hex("455361"));
        }
        private void Box(Painter2D p, Rect r, Color c) => Poly(p, new[] { new Vector2(r.x, r.y), new Vector2(r.xMax, r.y), new Vector2(r.xMax, r.yMax), new Vector2(r.x, r.yMax) }, c);
        private void Poly(Painter2D p, Vector2[] points, Color c)
        {
            p.fillColor = c; p.BeginPath(); p.MoveTo(origin + points[0] * scale);
            // The loop covers only LineTo; the path closes and fills once.
            for (int k = 1; k < points.Length; k++) p.LineTo(origin + points[k] * scale); p.ClosePath(); p.Fill();
        }
        private void Circle(Painter2D p, Vector2 c, float radius, Color color) { p.fillColor = color; p.BeginPath(); p.Arc(origin + c * scale, radius * scale, Angle.Degrees(0), Angle.Degrees(360)); p.ClosePath(); p.Fill(); }
    }

    public static class UiDirection
    {
        public const string LiteralClass = "sgb-literal-ltr";

        /// <summary>
        /// Sets the root's class and direction, then walks the tree starting outside any literal
        /// region.
        /// </summary>
        public static void Apply(VisualElement root, bool rtl)
        {
            root.EnableInClassList("sgb-rtl", rtl);
            root.languageDirection = rtl ? LanguageDirection.RTL : LanguageDirection.LTR;
            Walk(root, rtl, false);
        }

        /// <summary>Text-entry editors keep Unity's caret geometry and control keyboard direction.</summary>
        private static void Walk(VisualElement element, bool rtl, bool literal)
        {
            // BoardView overrides the language to Ltr, so everything
            // underneath it stays Ltr regardless — there is nothing to descend for.
            if (element is BoardView)
            {
                element.languageDirection = LanguageDirection.LTR;
                return;
            }
            // Once an ancestor carries LiteralClass, every descendant stays left-to-right.
            literal = literal || element.ClassListContains(LiteralClass);
            // Text inputs inside integer fields and sliders count as editors and stay
            // left-to-right.
            bool editor = (element.name == "unity-text-input" ||
                           element.ClassListContains("unity-text-input") ||
                           element.ClassListContains("unity-base-text-field__input")) &&
                          (element.GetFirstAncestorOfType<IntegerField>() != null ||
                           element.GetFirstAncestorOfType<SliderInt>() != null);
            bool controlRtl = rtl && !literal && !editor;
            element.languageDirection = controlRtl ? LanguageDirection.RTL : LanguageDirection.LTR;
            if (element is TextElement text)
            {
                text.style.unityTextGenerator = TextGeneratorType.Advanced;
                // Button text stays centred; other text aligns to the reading start side.
                text.style.unityTextAlign = element is Button || element.GetFirstAncestorOfType<Button>() != null
                    ? TextAnchor.MiddleCenter
                    : controlRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
            }
            // hierarchy.Children includes a control's internal children, so the walk reaches inner
            // text inputs; descendants of an editor are treated as literal.
            foreach (VisualElement child in element.hierarchy.Children())
                Walk(child, rtl, literal || editor);
        }
    }
}
