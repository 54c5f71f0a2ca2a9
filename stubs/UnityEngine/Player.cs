// A stand-in for Unity's player loop: runs frames (Update, coroutines, scheduled items) at about 60
// a second, and takes typed console commands between frames so a person can play from a terminal.
// Tests drive the same loop with Step, Command and Advance.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine.UIElements;

namespace UnityEngine
{
    /// <summary>
    /// Player keeps every attached component, coroutine, scheduled item and UI document. Each Step
    /// first sends pending geometry events. It then gives each enabled, undestroyed component Start
    /// once and then Update, advances coroutines, and runs scheduled items with the current time.
    /// Guard wraps every call into game code, so an exception is stored in Errors and the frame
    /// goes on. Run reads input on a background thread, passes each line to Command between frames,
    /// and stops on quit or end of input. Command acts on elements numbered by the latest show
    /// listing, making one first if none exists.
    /// </summary>
    public static class Player
    {
        internal static readonly List<Component> components = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<ScheduledItem> scheduled = new();
        internal static readonly List<UIDocument> documents = new();
        static readonly Queue<VisualElement> geometry = new();
        static readonly HashSet<Component> started = new();
        static List<VisualElement> numbered = new();
        internal static int frame;
        internal static bool quitting;
        /// <summary>Exceptions thrown by the game's code during frames and events, as Unity would log them.</summary>
        public static readonly List<Exception> Errors = new();
        public static bool Quit => quitting;

        static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                var inner = e is System.Reflection.TargetInvocationException t ? t.InnerException : e;
                // The same fault repeated each frame is reported once.
                if (!Errors.Any(x => x.ToString() == inner.ToString())) Debug.Log("exception: " + inner);
                Errors.Add(inner);
            }
        }

        internal static void Attach(Component c)
        {
            components.Add(c);
            Guard(() => c.Call("Awake"));
            Guard(() => c.Call("OnEnable"));
        }

        internal static void JoinedPanel(VisualElement e)
        {
            foreach (var el in new[] { e }.Concat(e.Descendants()))
                if (!el.geometrySent) { el.geometrySent = true; geometry.Enqueue(el); }
        }

        /// <summary>Forgets every object, so a test starts from nothing.</summary>
        public static void Reset()
        {
            components.Clear(); coroutines.Clear(); scheduled.Clear(); documents.Clear(); geometry.Clear(); started.Clear(); numbered.Clear();
            Errors.Clear(); quitting = false; GUIUtility.systemCopyBuffer = "";
        }

        /// <summary>Moves the clock forward, as if that much time had passed.</summary>
        public static void Advance(double seconds) => Time.offset += seconds;

        internal static void Advance(Coroutine c)
        {
            while (c.steps.Count > 0)
            {
                if (c.waiting is AsyncOperation op && !op.isDone) return;
                c.waiting = null;
                var top = c.steps.Peek();
                bool more = false;
                Guard(() => more = top.MoveNext());
                if (!more) { c.steps.Pop(); continue; }
                if (top.Current is IEnumerator nested) { c.steps.Push(nested); continue; }
                c.waiting = top.Current;
                return;
            }
        }

        /// <summary>Runs frames: geometry events, Update, coroutines and scheduled items.</summary>
        public static void Step(int frames = 1)
        {
            for (int n = 0; n < frames && !quitting; n++)
            {
                frame++;
                foreach (var d in documents.ToList()) if (!d.rootVisualElement.geometrySent) JoinedPanel(d.rootVisualElement);
                while (geometry.Count > 0) { var e = geometry.Dequeue(); Guard(() => e.SendEvent(new GeometryChangedEvent(), false)); }
                foreach (var c in components.ToList())
                {
                    if (c is Behaviour { enabled: false } || c.destroyed) continue;
                    if (started.Add(c)) Guard(() => c.Call("Start"));
                    Guard(() => c.Call("Update"));
                }
                foreach (var c in coroutines.ToList()) { Advance(c); if (c.steps.Count == 0) coroutines.Remove(c); }
                var now = Time.realtimeSinceStartupAsDouble;
                foreach (var item in scheduled.ToList()) { Guard(() => item.Run(now)); if (item.done) scheduled.Remove(item); }
            }
        }

        /// <summary>Runs the loop for that many seconds of real time.</summary>
        public static void Wait(double seconds)
        {
            var end = Time.realtimeSinceStartupAsDouble + seconds;
            while (!quitting && Time.realtimeSinceStartupAsDouble < end) { Step(); Thread.Sleep(16); }
        }

        static void Stop()
        {
            // When the loop ends, only OnDisable is called, while Unity also calls OnDestroy on
            // quitting.
            foreach (var c in components.ToList()) Guard(() => c.Call("OnDisable"));
            components.Clear();
        }

        /// <summary>The console: reads commands from input and runs frames until quit or end of input.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            var lines = new BlockingCollection<string>();
            new Thread(() => { string line; while ((line = input.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            while (!quitting)
            {
                Step();
                while (!quitting && lines.TryTake(out var line))
                {
                    output.Write(Command(line));
                    output.Flush();
                }
                if (lines.IsCompleted) quitting = true;
                Thread.Sleep(16);
            }
            Stop();
        }

        /// <summary>Applies one console command between frames and returns what it prints.</summary>
        public static string Command(string line)
        {
            var parts = (line ?? "").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            if (numbered.Count == 0) Show();
            VisualElement Numbered(int at) => int.TryParse(parts.ElementAtOrDefault(at), out var n) && n >= 1 && n <= numbered.Count ? numbered[n - 1] : null;
            switch (parts[0])
            {
                case "show": return Show();
                case "click":
                    {
                        var e = Numbered(1);
                        if (e == null) return "no element " + parts.ElementAtOrDefault(1) + "\n";
                        if (e.Root.document == null) return "the screen changed: show it again\n";
                        if (!e.enabledInHierarchy) return "disabled\n";
                        Guard(() =>
                        {
                            if (e is Button b) b.Click();
                            else if (e is Toggle t) t.value = !t.value;
                            else if (e is Foldout f) f.value = !f.value;
                            else e.SendEvent(new ClickEvent());
                        });
                        return "";
                    }
                case "set":
                    {
                        var e = Numbered(1);
                        var text = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2) ?? "";
                        if (e?.Root.document == null) return "the screen changed: show it again\n";
                        if (!e.enabledInHierarchy) return "disabled\n";
                        if (e is BaseField<string> s) Guard(() => s.Enter(text));
                        else if (e is BaseField<int> i) Guard(() => i.Enter(text));
                        else if (e is BaseField<bool> b) Guard(() => b.Enter(text));
                        else return "no field " + parts.ElementAtOrDefault(1) + "\n";
                        return "";
                    }
                case "tap":
                    {
                        var board = Visible().FirstOrDefault(e => e.Handles(typeof(PointerUpEvent)));
                        var xy = (line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Skip(1).Select(v => float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : float.NaN).ToArray();
                        if (board == null || xy.Length != 2 || xy.Any(float.IsNaN)) return "nothing to tap\n";
                        Guard(() => board.SendEvent(new PointerUpEvent { button = 0, pointerId = 1, localPosition = new Vector3(xy[0], xy[1]), position = new Vector3(xy[0], xy[1]) }));
                        return "";
                    }
                case "key":
                    if (parts.ElementAtOrDefault(1) != "escape") return "unknown key\n";
                    InputSystem.Keyboard.current.escapeKey.pressedFrame = frame + 1;
                    return "";
                case "wait":
                    Wait(double.TryParse(parts.ElementAtOrDefault(1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds) ? seconds : 0);
                    return "";
                case "clipboard": return GUIUtility.systemCopyBuffer + "\n";
                case "screenshot":
                    {
                        var painter = new Painter2D(1000, 650);
                        foreach (var e in Visible().Where(e => e.generateVisualContent != null))
                        {
                            var draw = e.generateVisualContent;
                            Guard(() => draw(new MeshGenerationContext { painter2D = painter }));
                            e.dirty = false;
                        }
                        var file = line.Trim().Split(' ', 2).ElementAtOrDefault(1) ?? "screenshot.png";
                        File.WriteAllBytes(file, Png.Encode(painter.width, painter.height, painter.pixels));
                        return "wrote " + file + "\n";
                    }
                case "quit": Application.Quit(); return "";
                default: return "commands: show, click N, set N VALUE, tap X Y, key escape, wait SECONDS, clipboard, screenshot FILE.png, quit\n";
            }
        }

        static bool Hidden(VisualElement e) => e.style.display.keyword == StyleKeyword.Undefined && e.style.display.value == DisplayStyle.None;

        static IEnumerable<VisualElement> Visible()
        {
            IEnumerable<VisualElement> Walk(VisualElement e)
            {
                if (Hidden(e)) yield break;
                yield return e;
                if (e is Foldout { value: false }) yield break;
                foreach (var c in e.children.ToList()) foreach (var d in Walk(c)) yield return d;
            }
            return documents.Where(d => d.enabled && !d.destroyed).SelectMany(d => Walk(d.rootVisualElement));
        }

        static bool TakesInput(VisualElement e) => e is Button || e is BaseField<string> || e is BaseField<int> || e is BaseField<bool>
            || e.Handles(typeof(ClickEvent)) || e.Handles(typeof(PointerUpEvent));

        static string Text(VisualElement e) => e switch
        {
            Button b => string.IsNullOrEmpty(b.text) ? b.tooltip ?? "" : b.text,
            Toggle t => (t.value ? "[x] " : "[ ] ") + (t.label ?? t.text),
            Foldout f => (f.value ? "▾ " : "▸ ") + f.text,
            BaseField<string> s => (string.IsNullOrEmpty(s.label) ? "" : s.label + ": ") + s.Shown,
            BaseField<int> i => (string.IsNullOrEmpty(i.label) ? "" : i.label + ": ") + i.Shown,
            TextElement t => t.text,
            _ => null
        };

        // One line per visible element that shows text or takes input, indented by depth.
        static string Show()
        {
            var s = new StringBuilder();
            numbered = new();
            void Walk(VisualElement e, int depth)
            {
                if (Hidden(e)) return;
                var text = Text(e);
                bool input = TakesInput(e);
                bool shown = input || !string.IsNullOrEmpty(text);
                if (shown)
                {
                    var line = new StringBuilder(new string(' ', depth * 2));
                    if (input) { numbered.Add(e); line.Append('[').Append(numbered.Count).Append("] "); }
                    // A clickable element without controls inside shows its inner texts on its line.
                    bool collapse = input && string.IsNullOrEmpty(text) && !e.Descendants().Any(TakesInput);
                    if (collapse) text = string.Join(" ", new[] { e is Button ? null : e.tooltip }.Concat(e.Descendants().Where(d => !Hidden(d)).Select(Text)).Where(t => !string.IsNullOrEmpty(t)));
                    line.Append(text);
                    if (!e.enabledInHierarchy) line.Append(" (disabled)");
                    s.AppendLine(line.ToString());
                    if (collapse) return;
                }
                if (e is Foldout { value: false }) return;
                foreach (var c in e.children.ToList()) Walk(c, depth + (shown ? 1 : 0));
            }
            foreach (var d in documents.Where(d => d.enabled && !d.destroyed)) Walk(d.rootVisualElement, 0);
            return s.ToString();
        }
    }
}
