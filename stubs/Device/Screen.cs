// Part of the device program (the example that does the phone's part): the page the phone
// stand-in shows, as text, and the visible elements that commands find on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Android.App;
using Xamarin.Forms;
using Xamarin.RangeSlider.Forms;

namespace DeviceProgram
{
    /// <summary>A row of a list on screen: the list, the row's index in it and its cell.</summary>
    public record Row(ListView List, int Index, Cell Cell);

    public static class Screen
    {
        /// <summary>The screen: title and stack depth, toolbar, the visible elements one a line
        /// (tappable ones in brackets, with their x:Name or ClassId), list rows numbered from 1,
        /// and the open alert.</summary>
        public static string Describe() => Phone.Run(() =>
        {
            var page = Phone.Page;
            if (page == null)
                return "(no page)\n";
            var names = Names(page);
            var text = new StringBuilder($"== {page.Title?.Trim()} ({page.GetType().Name}, stack {page.Navigation.NavigationStack.Count + page.Navigation.ModalStack.Count}) ==\n");
            if (page.ToolbarItems.Count > 0)
                text.AppendLine("toolbar: " + string.Join(" ", page.ToolbarItems.Select(t =>
                    "[" + Keys(t, names).FirstOrDefault(k => k != "") + "]" + (t.Order == ToolbarItemOrder.Secondary ? "(menu)" : ""))));
            var number = 0;
            foreach (var element in Visible(page))
            {
                if (Show(element) is not string value)
                    continue;
                var name = names.GetValueOrDefault(element) ?? element.ClassId;
                text.AppendLine("  " + Kind(element) + (string.IsNullOrEmpty(name) ? "" : " " + name) + ": " + value);
                if (element is ListView list)
                    foreach (var row in RowsOf(list))
                        text.AppendLine($"    {++number}. " + string.Join(" | ", Visible(Root(row.Cell)).Select(Show).Where(s => s != null).Select(s => Cut(s, 100))));
            }
            if (Phone.Alert is Alert alert)
                text.AppendLine(alert.ToString());
            return text.ToString();
        });

        /// <summary>The rows of the visible lists, numbered on screen from 1 in this order.</summary>
        public static List<Row> Rows() => Phone.Run(() => Visible(Phone.Page).OfType<ListView>().SelectMany(RowsOf).ToList());

        /// <summary>The first visible element (or toolbar item) whose text, x:Name, ClassId or image
        /// file name is key and that fits; inside row (1-based) when row > 0.</summary>
        public static Element Find(string key, int row = 0, Func<Element, bool> fits = null) => Phone.Run(() =>
        {
            var page = Phone.Page;
            var names = Names(page);
            IEnumerable<Element> elements = row > 0
                ? Visible(Root((Rows().ElementAtOrDefault(row - 1) ?? throw new CommandException($"no row {row} on screen")).Cell))
                : Visible(page).Concat(page.ToolbarItems);
            return elements.FirstOrDefault(e => (fits == null || fits(e)) && Keys(e, names).Any(k => string.Equals(k, key.Trim(), StringComparison.OrdinalIgnoreCase)))
                ?? throw new CommandException($"no \"{key}\" on screen" + (row > 0 ? $" in row {row}" : ""));
        });

        public static bool Tappable(Element e) =>
            e is IButtonController || e is ToolbarItem || e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        /// <summary>The body a web view loaded, as plain text.</summary>
        public static string Plain(string html) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(
            Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]*>", " ")), "\\s+", " ").Trim();

        // The page and the views in it that are visible (IsVisible along the parent chain); list
        // rows are not among them, but a list's header and footer are.
        static IEnumerable<Element> Visible(Element element)
        {
            if (element == null || element is VisualElement { IsVisible: false })
                return Enumerable.Empty<Element>();
            var children = element is ListView list ? new[] { list.Header, list.Footer }.OfType<Element>() : ((IElementController)element).LogicalChildren;
            return children.SelectMany(Visible).Prepend(element);
        }

        static IEnumerable<Row> RowsOf(ListView list) => Enumerable.Range(0, list.TemplatedItems.Count).Select(i => new Row(list, i, list.TemplatedItems[i]));

        static Element Root(Cell cell) => cell is ViewCell viewCell ? viewCell.View : cell;

        static string Kind(Element e) => e switch
        {
            ImageButton => "imagebutton",
            RangeSlider => "slider",
            ActivityIndicator => "spinner",
            _ => e.GetType().Name.ToLowerInvariant()
        };

        // What the screen shows of an element, or null for nothing.
        static string Show(Element e)
        {
            var value = e switch
            {
                Label label => Text(label),
                Button button => button.Text,
                ImageButton button => File(button.Source),
                Image image when Tappable(image) => File(image.Source),
                InputView input => "\"" + (input is Entry { IsPassword: true } ? new string('*', input.Text?.Length ?? 0) : input.Text) + "\""
                    + (string.IsNullOrEmpty(input.Text) && input.Placeholder is string hint ? " " + hint : ""),
                RangeSlider slider => $"{slider.LowerValue}-{slider.UpperValue} (of {slider.MinimumValue}-{slider.MaximumValue})",
                WebView web => (web.Source as UrlWebViewSource)?.Url + " | " + (Phone.WebPage(web) is string body ? "loaded: " + (body == "" ? "(nothing)" : Cut(Plain(body), 160)) : "loading"),
                ActivityIndicator spinner => spinner.IsRunning ? "running" : null,
                ListView list => list.TemplatedItems.Count + " rows",
                TextCell cell => cell.Text + (string.IsNullOrEmpty(cell.Detail) ? "" : " | " + cell.Detail),
                View view when Tappable(view) => "",
                _ => null
            };
            value = value?.Trim().Replace("\r", "").Replace("\n", "\\n");
            if (string.IsNullOrEmpty(value) && !Tappable(e))
                return null;
            return (Tappable(e) ? "[" + value + "]" : value) + (e is VisualElement { IsEnabled: false } ? " (disabled)" : "");
        }

        static string Text(Label label) => label.TextType == TextType.Html ? Plain(label.Text ?? "") : label.Text;

        static string File(ImageSource source) => (source as FileImageSource)?.File ?? (source as UriImageSource)?.Uri?.ToString();

        static IEnumerable<string> Keys(Element e, Dictionary<Element, string> names) => new[]
        {
            e switch
            {
                Label label => Text(label),
                Button button => button.Text,
                ImageButton button => File(button.Source),
                Image image => File(image.Source),
                ToolbarItem item => string.IsNullOrEmpty(item.Text) ? File(item.IconImageSource) : item.Text,
                TextCell cell => cell.Text,
                _ => null
            },
            names.GetValueOrDefault(e), e.ClassId, (e as ToolbarItem)?.IconImageSource is ImageSource icon ? File(icon) : null
        }.Where(k => k != null);

        // x:Name of the page's elements: XAML makes a field for each.
        static Dictionary<Element, string> Names(Page page) => page.GetType()
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Select(f => (f.Name, Element: f.GetValue(page) as Element)).Where(f => f.Element != null)
            .GroupBy(f => f.Element).ToDictionary(g => g.Key, g => g.First().Name);

        static string Cut(string text, int length) => text.Length <= length ? text : text.Substring(0, length - 1) + "…";
    }

    /// <summary>A command that can't be done on this screen; the message says why.</summary>
    public class CommandException : Exception
    {
        public CommandException(string message) : base(message)
        {
        }
    }
}
