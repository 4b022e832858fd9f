// Stand-in for the phone's display and touch screen: prints the current page as text and carries out
// the commands a person gives (tap, type, pick, select, refresh, answer, back, nfc, file, quit).
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Android.Nfc;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace StandIn
{
    public static class Screen
    {
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> Renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        /// <summary>Starts the app and runs the commands read from input, printing the screen whenever it settles on something new.</summary>
        public static void Run(Assembly app, TextReader input, TextWriter output)
        {
            Phone.Start(app);
            string printed = null;
            Action show = () =>
            {
                var text = Settle();
                lock (output)
                {
                    if (text != printed) output.WriteLine((printed = text) + "\n");
                }
            };
            var watcher = new Thread(() =>
            {
                while (!Phone.IsClosed) show();
            }) { IsBackground = true };
            watcher.Start();
            string line;
            while (!Phone.IsClosed && (line = input.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                show();
                lock (output) output.WriteLine("> " + line);
                var error = Execute(line);
                if (error != null) lock (output) output.WriteLine("! " + error);
            }
            show();
            if (!Phone.IsClosed) Execute("quit");
            watcher.Join(3000);
            show();
        }

        /// <summary>The screen once it has stayed the same for 300 ms (at most 10 s of waiting).</summary>
        static string Settle()
        {
            var last = Render();
            var since = DateTime.Now;
            var start = DateTime.Now;
            while (DateTime.Now - since < TimeSpan.FromMilliseconds(300) && DateTime.Now - start < TimeSpan.FromSeconds(10) && !Phone.IsClosed)
            {
                Thread.Sleep(50);
                var text = Render();
                if (text != last) { last = text; since = DateTime.Now; }
            }
            return Phone.IsClosed ? "(app closed)" : last;
        }

        public static string Render() => Phone.IsClosed ? "(app closed)" : Phone.Invoke(() =>
        {
            var sb = new StringBuilder();
            var page = (Phone.App?.MainPage as NavigationPage)?.CurrentPage ?? Phone.App?.MainPage;
            if (page == null || !(Phone.Top is FormsApplicationActivity))
            {
                sb.AppendLine("[" + Phone.Top?.GetType().Name + "]");
            }
            else
            {
                sb.AppendLine("== " + page.Title + " ==");
                if (page.ToolbarItems.Count > 0) sb.AppendLine("menu: " + string.Join(" | ", page.ToolbarItems.Select(t => t.Text)));
                Draw((page as ContentPage)?.Content, sb);
            }
            if (Phone.Top != null && Phone.Top.Window.Flags.HasFlag(Android.Views.WindowManagerFlags.KeepScreenOn)) sb.AppendLine("(screen kept on)");
            foreach (var d in Phone.Dialogs)
                sb.AppendLine("-- dialog: " + string.Join(": ", new[] { d.Title, d.Message }.Where(t => t != null)) + string.Concat(d.Buttons.Select(b => " [" + b + "]")));
            foreach (var n in Phone.Notices) sb.AppendLine(n);
            return sb.ToString().TrimEnd();
        });

        static void Draw(Element element, StringBuilder sb)
        {
            if (element is VisualElement v && !v.IsVisible) return;
            var name = element?.StyleId != null ? " " + element.StyleId : string.Empty;
            switch (element)
            {
                case Layout<View> layout:
                    foreach (var child in layout.Children) Draw(child, sb);
                    return;
                case ContentView contentView:
                    Draw(contentView.Content, sb);
                    return;
                case ScrollView scrollView:
                    Draw(scrollView.Content, sb);
                    return;
                case Label label:
                    sb.AppendLine("label" + name + ": " + label.Text + (label.GestureRecognizers.Any() ? " (tap)" : string.Empty));
                    return;
                case Button button:
                    sb.AppendLine("button" + name + ": " + button.Text + (button.IsEnabled ? string.Empty : " (disabled)"));
                    break;
                case ImageButton imageButton:
                    sb.AppendLine("image-button" + name + ": " + (imageButton.Source as FileImageSource)?.File);
                    return;
                case Image image:
                    sb.AppendLine("image" + name + ": " + (image.Source as FileImageSource)?.File);
                    return;
                case Entry entry:
                    sb.AppendLine("entry" + name + ": " + (string.IsNullOrEmpty(entry.Text) ? "(" + entry.Placeholder + ")" : entry.IsPassword ? new string('•', entry.Text.Length) : entry.Text));
                    break;
                case Editor editor:
                    sb.AppendLine("editor" + name + ": " + (string.IsNullOrEmpty(editor.Text) ? "(" + editor.Placeholder + ")" : editor.Text));
                    return;
                case Picker picker:
                    sb.AppendLine("picker" + name + ": " + (picker.SelectedIndex < 0 ? "(" + picker.Title + ")" : picker.Items[picker.SelectedIndex])
                        + " of " + string.Join(", ", picker.Items.Select((item, i) => i + " " + item)));
                    return;
                case ListView list:
                    sb.AppendLine("list" + name + ":" + (list.IsRefreshing ? " (refreshing)" : string.Empty));
                    var index = 0;
                    foreach (var group in list.IsGroupingEnabled ? (list.ItemsSource ?? new object[0]).Cast<object>() : new[] { list.ItemsSource ?? new object[0] })
                    {
                        if (list.IsGroupingEnabled) sb.AppendLine("  [" + ((IListViewController)list).GetDisplayTextFromGroup(group) + "]");
                        foreach (var item in (IEnumerable)group) sb.AppendLine("  " + index++ + ". " + CellText(list, item));
                    }
                    return;
                case ProgressBar progress:
                    sb.AppendLine("progress" + name + ": " + Math.Round(progress.Progress * 100) + "%");
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning) sb.AppendLine("busy" + name);
                    return;
                case WebView web:
                    var html = (web.Source as HtmlWebViewSource)?.Html ?? string.Empty;
                    sb.AppendLine("web" + name + ": " + Regex.Match(html, "<h1[^>]*>(.*?)</h1>", RegexOptions.Singleline).Groups[1].Value.Trim());
                    break;
                default:
                    return;
            }
            var renderer = Renderer((VisualElement)element);
            if (renderer is ViewRenderer<Button, Android.Widget.Button> buttonRenderer)
            {
                var canvas = new Android.Graphics.Canvas();
                buttonRenderer.Draw(canvas);
                sb.AppendLine("  drawn: " + string.Join("; ", canvas.Drawn));
            }
            else if (renderer is ViewRenderer<Entry, Android.Widget.EditText> entryRenderer)
            {
                sb.AppendLine("  background: " + entryRenderer.Control.Background);
            }
            else if (renderer is ViewRenderer<WebView, Android.Webkit.WebView> webRenderer)
            {
                sb.AppendLine("  " + webRenderer.Control.Settings);
            }
        }

        static string CellText(ListView list, object item)
        {
            var cell = list.ItemTemplate?.CreateContent() as Cell;
            if (cell == null) return item?.ToString();
            cell.BindingContext = item;
            switch (cell)
            {
                case TextCell text:
                    return text.Text + "  " + text.Detail;
                case ViewCell view:
                    return string.Join("  ", view.View.Descendants().OfType<Label>().Select(l => l.Text));
                default:
                    return item?.ToString();
            }
        }

        /// <summary>The renderer exported for the element's type, created and given its element once, sized as laid out on this screen.</summary>
        static IVisualElementRenderer Renderer(VisualElement element)
        {
            if (Renderers.TryGetValue(element, out var renderer)) return renderer;
            var type = Registrar.Registered.GetHandlerType(element.GetType());
            if (type == null || !typeof(IVisualElementRenderer).IsAssignableFrom(type)) return null;
            renderer = (IVisualElementRenderer)Activator.CreateInstance(type);
            var view = (Android.Views.View)renderer;
            var density = view.Context.Resources.DisplayMetrics.Density;
            // Without a request the width is the screen's and the height 48 dp, rather than what a
            // layout pass would measure.
            view.Width = element.WidthRequest > 0 ? (int)(element.WidthRequest * density) : view.Context.Resources.DisplayMetrics.WidthPixels;
            view.Height = (int)((element.HeightRequest > 0 ? element.HeightRequest : 48) * density);
            renderer.SetElement(element);
            Renderers.Add(element, renderer);
            return renderer;
        }

        /// <summary>Carries out one command; retries for up to 10 s while its target is not on the screen. Returns an error or null.</summary>
        public static string Execute(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 2);
            var rest = parts.Length > 1 ? parts[1] : string.Empty;
            var start = DateTime.Now;
            while (true)
            {
                var error = Phone.Invoke(() =>
                {
                    Phone.Notices.Clear();
                    try
                    {
                        return Do(parts[0], rest);
                    }
                    catch (Exception e)
                    {
                        Phone.Fatal(e);
                        return e.Message;
                    }
                });
                if (error == null || DateTime.Now - start > TimeSpan.FromSeconds(10) || Phone.IsClosed) return error;
                Thread.Sleep(100);
            }
        }

        static string Do(string command, string rest)
        {
            var args = rest.Split(new[] { ' ' }, 2);
            var page = (Phone.App?.MainPage as NavigationPage)?.CurrentPage ?? Phone.App?.MainPage;
            switch (command)
            {
                case "tap":
                    var toolbarItem = page?.ToolbarItems.FirstOrDefault(t => t.Text == rest);
                    if (toolbarItem != null)
                    {
                        ((IMenuItemController)toolbarItem).Activate();
                        return null;
                    }
                    var target = Find<View>(page, rest, e => e is Button || e is ImageButton || e is Label l && l.GestureRecognizers.Any());
                    if (target == null) return "nothing to tap named " + rest;
                    if (!target.IsEnabled) return rest + " is disabled";
                    // Only Clicked is raised: Pressed and Released, which a finger on a real
                    // button raises first, never fire.
                    if (target is IButtonController button) button.SendClicked();
                    foreach (var tap in target.GestureRecognizers.OfType<TapGestureRecognizer>()) tap.SendTapped(target);
                    return null;
                case "type":
                    var input = Find<InputView>(page, args[0], e => e is InputView);
                    if (input == null) return "no entry named " + args[0];
                    // The whole text is set in one step, so TextChanged fires once, where a
                    // keyboard changes Text key by key.
                    input.Text = args.Length > 1 ? args[1] : string.Empty;
                    return null;
                case "pick":
                    var picker = Find<Picker>(page, args[0], e => e is Picker);
                    if (picker == null) return "no picker named " + args[0];
                    picker.SelectedIndex = int.Parse(args[1]);
                    return null;
                case "select":
                case "refresh":
                    var list = Find<ListView>(page, args[0], e => e is ListView);
                    if (list == null) return "no list named " + args[0];
                    if (command == "refresh")
                    {
                        ((IListViewController)list).SendRefreshing();
                        return null;
                    }
                    var items = (list.IsGroupingEnabled ? list.ItemsSource.Cast<IEnumerable>().SelectMany(g => g.Cast<object>()) : list.ItemsSource?.Cast<object>())?.ToList();
                    var i = int.Parse(args[1]);
                    if (items == null || i >= items.Count) return "no item " + i + " in " + args[0];
                    // Setting SelectedItem raises ItemSelected only; a finger tapping the row
                    // would raise ItemTapped as well.
                    list.SelectedItem = items[i];
                    return null;
                case "answer":
                case "file":
                    var dialog = Phone.Dialogs.LastOrDefault(d => d.OnAnswer != null && (command == "file" ? d.Title == "Choose a file" : d.Buttons.Contains(rest)));
                    if (dialog == null) return "no dialog to " + command + " " + rest;
                    Phone.Dialogs.Remove(dialog);
                    dialog.OnAnswer(rest);
                    return null;
                case "back":
                    var open = Phone.Dialogs.LastOrDefault(d => d.OnAnswer != null);
                    if (open != null)
                    {
                        Phone.Dialogs.Remove(open);
                        open.OnAnswer(null);
                    }
                    else if (Phone.Dialogs.Count == 0)
                    {
                        Phone.Top?.OnBackPressed();
                    }
                    return null;
                case "nfc":
                    var space = rest.LastIndexOf(' ');
                    var mac = rest.Substring(space + 1).Split(':').Select(h => Convert.ToByte(h, 16)).Reverse();
                    var text = new byte[] { 2, (byte)'e', (byte)'n' }.Concat(Encoding.UTF8.GetBytes(rest.Substring(0, space))).ToArray();
                    Phone.Top.NewIntent(new Android.Content.Intent(NfcAdapter.ActionNdefDiscovered).PutExtra(NfcAdapter.ExtraNdefMessages, new[]
                    {
                        new NdefRecord(NdefRecord.TnfWellKnown, Encoding.ASCII.GetBytes("T"), null, text),
                        new NdefRecord(NdefRecord.TnfMimeMedia, Encoding.ASCII.GetBytes("application/vnd.bluetooth.ep.oob"), null, new byte[] { 8, 0 }.Concat(mac).ToArray()),
                    }));
                    return null;
                case "quit":
                    while (Phone.Top != null) Phone.Top.Finish();
                    Phone.Close();
                    return null;
                default:
                    return "unknown command " + command;
            }
        }

        static T Find<T>(Page page, string what, Func<Element, bool> kind) where T : Element
            => page == null ? null : (T)page.Descendants().Where(kind).Where(e => !(e is VisualElement v) || Shown(v))
                .FirstOrDefault(e => e.StyleId == what || (e as Button)?.Text == what || (e as Label)?.Text == what);

        static bool Shown(VisualElement v) => v.IsVisible && (!(v.Parent is VisualElement p) || Shown(p));
    }
}
