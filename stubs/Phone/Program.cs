// Stands in for the phone itself: Android's MainActivity starting the app (LoadApplication(new App())),
// the screen (the visible page written as text) and the person's finger (one command a line).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ZALVEBEX.Phone
{
    /// <summary>
    /// Runs a console session in place of a phone. Main sets up the MainLoop and platform, then
    /// creates and starts App on the loop. A background thread reads each input line and hands it
    /// to the loop with Send, so one line is handled before the next is read. Handle routes a
    /// command to Act, ListItem, Tab, Back or Answer, and then Draw writes the visible page as
    /// text. Screen and Walk list the visible elements under the names that commands use, and Find
    /// resolves a name through them. While an alert or action sheet is queued in alerts, every line
    /// is taken as its answer.
    /// </summary>
    static class Program
    {
        const string Help =
            "commands: tap NAME | type NAME TEXT | search NAME | pick NAME INDEX | date NAME dd/mm/yyyy | time NAME hh:mm\n" +
            "          check NAME | slide NAME VALUE | pinch NAME SCALE | select LIST INDEX | toggle LIST INDEX | tab INDEX\n" +
            "          back | (empty line) draw again | wait SECONDS | help | quit\n" +
            "NAME is the x:Name shown on the screen, or #n for an unnamed thing";
        static readonly string[] Verbs = { "tap", "type", "search", "pick", "date", "time", "check", "slide", "pinch" };

        static MainLoop loop;
        static Application app;
        static readonly Queue<object> alerts = new Queue<object>(); // AlertArguments / ActionSheetArguments
        static bool drawPosted;
        static string lastScreen;

        static void Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            loop = new MainLoop();
            PhonePlatform.Init(loop);
            loop.Error += Crash;
            TaskScheduler.UnobservedTaskException += (s, e) => { e.SetObserved(); Crash(e.Exception); };
            PhonePlatform.VisiblePageChanged += _ => Redraw();
            MessagingCenter.Subscribe<Page, AlertArguments>(loop, Page.AlertSignalName, (p, a) => { alerts.Enqueue(a); Redraw(); });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(loop, Page.ActionSheetSignalName, (p, a) => { alerts.Enqueue(a); Redraw(); });
            loop.Post(_ =>
            {
                app = new App();
                PhonePlatform.Attach(app);
                app.SendStart();
                Redraw();
            }, null);
            new Thread(ReadInput) { IsBackground = true }.Start();
            loop.Run();
        }

        // The console is read on its own thread; the main thread handles each line before the next is
        // read, so a piped session prints in order. "wait N" lets the app run N seconds meanwhile.
        static void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var l = line;
                var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 2 && w[0] == "wait" && double.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                {
                    loop.Send(_ => Echo(l), null);
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                    loop.Send(_ => Draw(false), null);
                }
                else if (line.Trim() == "quit") { loop.Post(_ => { Echo(l); Quit(); }, null); return; }
                else loop.Send(_ => Handle(l), null);
            }
            loop.Post(_ => Quit(), null); // end of input
        }

        static void Echo(string line) { if (Console.IsInputRedirected) Console.WriteLine("> " + line); }
        static void Say(string text) => Console.WriteLine(text);
        static void Crash(Exception e) => Say("!! the app threw an exception (the phone would show its crash log):\n" + e);
        static void Quit() { app?.SendSleep(); loop.Stop(); }

        // A page change or an alert: drawn once after the work at hand, unless the screen is unchanged.
        static void Redraw()
        {
            if (drawPosted) return;
            drawPosted = true;
            loop.Post(_ => { drawPosted = false; Draw(false); }, null);
        }

        // ---------- the finger ----------

        static void Handle(string line)
        {
            Echo(line);
            var w = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string cmd = w.Length > 0 ? w[0] : "", name = w.Length > 1 ? w[1] : null, arg = w.Length > 2 ? w[2] : null;
            try
            {
                if (alerts.Count > 0) Answer(line.Trim());
                else if (cmd == "") { }
                else if (app == null) Say("the app is not running");
                else if (cmd == "help") Say(Help);
                else if (cmd == "back") Back();
                else if (cmd == "tab") Tab(name);
                else if (cmd == "select" || cmd == "toggle") ListItem(cmd, name, arg);
                else if (!Verbs.Contains(cmd)) Say($"unknown command '{cmd}'\n{Help}");
                else Act(cmd, name ?? "", arg);
            }
            catch (Exception e) { Crash(e); }
            finally { Draw(true); }
        }

        static void Act(string cmd, string name, string arg)
        {
            var (el, host) = Find(name);
            if (el == null) { Say($"no '{name}' on the screen"); return; }
            if (!Enabled(el)) { Say($"{name} is disabled"); return; }
            // "type" sets the whole Text in one assignment, so handlers see a single TextChanged,
            // whereas typing on a phone changes the text key by key. "date", "time", "slide" and
            // "check" likewise set the final value directly, with no picker dialog or drag in
            // between.
            bool done = cmd switch
            {
                "tap" => Tap(el, host),
                "type" => el is InputView input && Do(() => input.Text = arg ?? ""),
                "search" => el is SearchBar bar && Do(bar.OnSearchButtonPressed),
                "pick" => el is Picker p && Index(arg, p.Items.Count, i => p.SelectedIndex = i),
                "date" => el is DatePicker d && Parse(arg, s => d.Date = DateTime.ParseExact(s, "dd/MM/yyyy", CultureInfo.InvariantCulture)),
                "time" => el is TimePicker t && Parse(arg, s => t.Time = TimeSpan.ParseExact(s, @"h\:mm", CultureInfo.InvariantCulture)),
                "check" => el is Switch sw ? Do(() => sw.IsToggled = !sw.IsToggled) : el is CheckBox cb && Do(() => cb.IsChecked = !cb.IsChecked),
                "slide" => el is Slider sl && Parse(arg, s => sl.Value = Number(s)),
                _ => Pinch(el as View, arg),
            };
            if (!done) Say($"can't {cmd} {name} ({el.GetType().Name})");
        }

        static bool Enabled(Element e) => !(e is VisualElement v && !v.IsEnabled || e is MenuItem m && !m.IsEnabled);
        static bool Do(Action action) { action(); return true; }
        static double Number(string s) => double.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);

        static bool Parse(string text, Action<string> set)
        {
            try { set(text ?? ""); } catch (FormatException) { Say($"can't read '{text}'"); }
            return true;
        }

        static bool Index(string text, int count, Action<int> set)
        {
            if (int.TryParse(text, out var i) && i >= 0 && i < count) set(i); else Say($"index must be 0..{count - 1}");
            return true;
        }

        static bool Tap(Element el, View host)
        {
            switch (el)
            {
                case Button b: b.SendClicked(); return true;
                case ImageButton ib: ib.SendClicked(); return true;
                case ToolbarItem t: ((IMenuItemController)t).Activate(); return true;
                case TapGestureRecognizer g: g.SendTapped(host); return true; // on a Span: sent with its Label
            }
            // A touch on a view goes to a tap recognizer on it, on one of its spans, or on a view around it.
            for (var v = el as View; v != null; v = v.Parent as View)
            {
                var g = v.GestureRecognizers.Concat((v as Label)?.FormattedText?.Spans.SelectMany(s => s.GestureRecognizers) ?? new IGestureRecognizer[0])
                    .OfType<TapGestureRecognizer>().FirstOrDefault();
                if (g != null) { g.SendTapped(v); return true; }
            }
            return false;
        }

        /// <summary>
        /// One command gives one pinch: a start, a single SendPinch carrying the whole scale at the
        /// centre point (0.5, 0.5), and an end. A finger gesture on a phone sends many small scale
        /// updates, from wherever the fingers rest.
        /// </summary>
        static bool Pinch(View view, string scale)
        {
            for (var v = view; v != null; v = v.Parent as View)
                if (v.GestureRecognizers.OfType<PinchGestureRecognizer>().FirstOrDefault() is IPinchGestureController pinch)
                    return Parse(scale, s =>
                    {
                        var center = new Point(0.5, 0.5);
                        pinch.SendPinchStarted(v, center);
                        pinch.SendPinch(v, Number(s), center);
                        pinch.SendPinchEnded(v);
                    });
            return false;
        }

        static void ListItem(string cmd, string name, string index)
        {
            if (!(Find(name ?? "").el is ListView list)) { Say($"no list '{name}' on the screen"); return; }
            Index(index, list.TemplatedItems.Count, i =>
            {
                // Reading TemplatedItems by index realizes every cell at once, while a phone's
                // renderer only creates cells as they scroll into view.
                var cell = list.TemplatedItems[i]; // the realized cell, its BindingContext set
                if (cmd == "select") { list.SelectedItem = cell.BindingContext; return; }
                var sw = (cell as ViewCell)?.View is View v ? Walk(v).Select(x => x.el).OfType<Switch>().FirstOrDefault() : null;
                if (sw != null) sw.IsToggled = !sw.IsToggled; // its two-way binding sets the item
                else Say($"item {i} of {name} has no switch");
            });
        }

        static void Tab(string index)
        {
            var tabs = PhonePlatform.Chain(app).OfType<TabbedPage>().LastOrDefault();
            if (tabs == null) Say("this page has no tabs");
            else Index(index, tabs.Children.Count, i => tabs.CurrentPage = tabs.Children[i]);
        }

        // Android's back button asks the top page (modal, else MainPage); a NavigationPage pops.
        static void Back()
        {
            var root = PhonePlatform.Chain(app).FirstOrDefault();
            if (root == null || !root.SendBackButtonPressed()) Say("back on the first page: the phone would leave the app");
        }

        static void Answer(string text)
        {
            var buttons = Buttons(alerts.Peek());
            int chosen = buttons.FindIndex(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase));
            if (chosen < 0 && int.TryParse(text, out var n) && n >= 1 && n <= buttons.Count) chosen = n - 1;
            if (text == "back") chosen = buttons.Count - 1; // the back button cancels an alert
            if (chosen < 0) { Say("answer the alert with a button's number or text"); return; }
            var alert = alerts.Dequeue();
            if (alert is AlertArguments a) a.SetResult(a.Accept != null && chosen == 0); // Accept → true, Cancel → false
            else ((ActionSheetArguments)alert).SetResult(buttons[chosen]);
        }

        static List<string> Buttons(object alert) => (alert is AlertArguments a ? new[] { a.Accept, a.Cancel }
            : alert is ActionSheetArguments s ? (s.Buttons ?? new string[0]).Concat(new[] { s.Destruction, s.Cancel }) : new string[0])
            .Where(b => b != null).ToList();

        // ---------- the screen ----------

        // What is visible in an element, in order; a tap recognizer comes with the view it sits on.
        static IEnumerable<(Element el, View host)> Walk(Element e, View host = null)
        {
            if (e == null || e is VisualElement ve && !ve.IsVisible) yield break;
            yield return (e, host);
            if (e is View v)
                foreach (var g in v.GestureRecognizers.Concat((v as Label)?.FormattedText?.Spans.SelectMany(s => s.GestureRecognizers) ?? new IGestureRecognizer[0]))
                    if (g is Element ge) yield return (ge, v);
            if (e is ListView) yield break; // its cells are listed by ListItems
            foreach (var child in ((IElementController)e).LogicalChildren.ToList())
                if (!(child is GestureRecognizer) && !(child is FormattedString))
                    foreach (var x in Walk(child)) yield return x;
        }

        // The visible page's title view, toolbar items and content, each with the name a person uses:
        // its x:Name (XamlC sets StyleId), else "#n" for the n-th unnamed thing that can be touched.
        static List<(Element el, View host, string name, bool title)> Screen()
        {
            var chain = PhonePlatform.Chain(app);
            var top = chain.OfType<NavigationPage>().LastOrDefault()?.CurrentPage;
            var title = top != null && NavigationPage.GetHasNavigationBar(top) ? Walk(NavigationPage.GetTitleView(top)).ToList() : new List<(Element, View)>();
            var items = title.Concat(chain.SelectMany(p => p.ToolbarItems).Select(t => ((Element)t, (View)null)))
                .Concat(chain.Count > 0 ? Walk(chain.Last()).Skip(1) : new (Element, View)[0]);
            int n = 0, i = 0;
            return items.Select(x => (x.Item1, x.Item2, !string.IsNullOrEmpty(x.Item1.StyleId) ? x.Item1.StyleId
                : Touchable(x.Item1) ? "#" + ++n : null, i++ < title.Count)).ToList();
        }

        static bool Touchable(Element e) => e is Button || e is ImageButton || e is InputView || e is Picker || e is DatePicker
            || e is TimePicker || e is Switch || e is CheckBox || e is Slider || e is ListView || e is ToolbarItem
            || e is View v && (v.GestureRecognizers.Count > 0 || (v as Label)?.FormattedText?.Spans.Any(s => s.GestureRecognizers.Count > 0) == true);

        static (Element el, View host) Find(string name)
        {
            var items = Screen();
            var found = items.FirstOrDefault(x => x.name == name);
            foreach (var page in PhonePlatform.Chain(app)) // x:Name fallback
                if (found.el == null && page.FindByName(name) is Element e) found = items.FirstOrDefault(x => x.el == e);
            return (found.el, found.host);
        }

        static void Draw(bool always)
        {
            if (app == null) return;
            PhonePlatform.CheckVisiblePage(); // Appearing first: the phone shows a page after sending it
            var chain = PhonePlatform.Chain(app);
            var o = new StringBuilder($"=========== {string.Join(" > ", chain.Where(p => !(p is NavigationPage)).Select(p => p.GetType().Name))} ===========\n");
            var top = chain.OfType<NavigationPage>().LastOrDefault()?.CurrentPage;
            if (top != null && NavigationPage.GetHasNavigationBar(top) && NavigationPage.GetTitleView(top) == null && !string.IsNullOrEmpty(top.Title))
                o.AppendLine("Title: " + top.Title);
            if (chain.OfType<TabbedPage>().LastOrDefault() is TabbedPage tabs)
                o.AppendLine("Tabs: " + string.Join("  ", tabs.Children.Select((c, i) => $"{i} {c.Title}{(c == tabs.CurrentPage ? "*" : "")}")));
            foreach (var x in Screen())
                if (Describe(x.el, x.name) is string text) o.AppendLine((x.title ? "Title: " : "") + text);
            foreach (var alert in alerts.Take(1))
            {
                o.AppendLine("+---- " + (alert is AlertArguments a ? "Alert: " + a.Title : "Choose: " + ((ActionSheetArguments)alert).Title));
                if (alert is AlertArguments m && !string.IsNullOrEmpty(m.Message))
                    foreach (var l in m.Message.Split('\n')) o.AppendLine("| " + l);
                o.AppendLine("| " + string.Join("   ", Buttons(alert).Select((b, i) => $"[{i + 1}] {b}")));
                o.AppendLine("+---- (answer with the button's number or text)");
            }
            var screen = o.ToString();
            if (always || screen != lastScreen) Console.Write(lastScreen = screen);
        }

        static string Text(Label l) => l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text;

        // One line for what a person reads on a view (null when there is nothing to read).
        static string Describe(Element e, string name = null)
        {
            string input(InputView v, string placeholder) => string.IsNullOrEmpty(v.Text) ? $"({placeholder})"
                : v is Entry en && en.IsPassword ? new string('•', v.Text.Length) : $"\"{v.Text}\"";
            string content;
            switch (e)
            {
                case Label l:
                    var taps = Walk(l).Skip(1).Select(x => x.el).OfType<TapGestureRecognizer>().Select(g => ("tap " + g.StyleId).Trim()).ToList();
                    if (string.IsNullOrEmpty(Text(l)) && taps.Count == 0) return null;
                    content = Text(l) + (taps.Count > 0 ? $"  ({string.Join(", ", taps)})" : ""); break;
                case Entry en: content = input(en, en.Placeholder); break;
                case Editor ed: content = input(ed, ed.Placeholder); break;
                case SearchBar sb: content = input(sb, sb.Placeholder); break;
                case Button b: content = $"[{b.Text}]"; break;
                case ImageButton ib: content = $"[{Source(ib.Source)}]"; break;
                case ToolbarItem ti: content = $"[{(string.IsNullOrEmpty(ti.Text) ? Source(ti.IconImageSource) : ti.Text)}]"; break;
                case Image im:
                    content = Source(im.Source) + (im.GestureRecognizers.Count > 0 ? "  (tap)" : "") + (im.Scale != 1 ? $"  (zoom {im.Scale:0.##}x)" : ""); break;
                case Picker p:
                    content = (p.SelectedIndex < 0 ? $"({p.Title}) " : "") + string.Join("  ", p.Items.Select((s, i) => $"{i} {s}{(i == p.SelectedIndex ? "*" : "")}")); break;
                case DatePicker d: content = d.Date.ToString(string.IsNullOrEmpty(d.Format) ? "dd/MM/yyyy" : d.Format); break;
                case TimePicker t: content = DateTime.Today.Add(t.Time).ToString("HH:mm"); break;
                case Switch sw: content = sw.IsToggled ? "on" : "off"; break;
                case CheckBox cb: content = cb.IsChecked ? "[x]" : "[ ]"; break;
                case Slider sl: content = $"{sl.Value:0.##} ({sl.Minimum:0.##}..{sl.Maximum:0.##})"; break;
                case ActivityIndicator ai: if (!ai.IsRunning) return null; content = "running…"; break;
                case ListView lv: content = ListItems(lv); break;
                case View _ when !(e is Layout || e is BoxView) && name != null: content = ""; break;
                default: return null;
            }
            return $"{(e is ToolbarItem ? "Toolbar" : e.GetType().Name)}{(name == null ? "" : " " + name)}: {content}{(Enabled(e) ? "" : " (disabled)")}";
        }

        static string ListItems(ListView lv)
        {
            var o = new StringBuilder(lv.Header is View h ? string.Join(" | ", Walk(h).Select(x => Describe(x.el)).Where(s => s != null)) : $"{lv.Header}");
            if (lv.IsRefreshing) o.Append("  (refreshing…)");
            if (lv.TemplatedItems.Count == 0) o.Append("  (no items)");
            for (int i = 0; i < lv.TemplatedItems.Count; i++)
            {
                var cell = lv.TemplatedItems[i]; // realized as a renderer would, with its BindingContext
                PhonePlatform.Enable(cell);
                var parts = cell is ViewCell vc ? Walk(vc.View).Select(x => x.el switch
                {
                    Label l => Text(l),
                    Switch s => s.IsToggled ? "[on]" : "[off]",
                    CheckBox c => c.IsChecked ? "[x]" : "[ ]",
                    Button b => $"[{b.Text}]",
                    _ => null,
                }) : cell is TextCell tc ? new[] { tc.Text, tc.Detail } : new[] { cell.BindingContext?.ToString() };
                bool selected = cell.BindingContext != null && Equals(cell.BindingContext, lv.SelectedItem);
                o.Append($"\n  [{i}] {string.Join(" | ", parts.Where(s => !string.IsNullOrEmpty(s)))}{(selected ? "   <selected>" : "")}");
            }
            return o.ToString();
        }

        static string Source(ImageSource source) => source switch
        {
            FileImageSource f when !string.IsNullOrEmpty(f.File) => f.File,
            UriImageSource u => u.Uri?.ToString(),
            FontImageSource g => g.Glyph,
            StreamImageSource _ => "(a picture)",
            _ => "(no image)",
        };
    }
}
