// Part of the device program (the example that does the phone's part): one typed line does what
// a finger does on the phone stand-in, on the app's main thread, then waits until the app is idle.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Xamarin.Forms;
using Xamarin.RangeSlider.Forms;

namespace DeviceProgram
{
    public static class Commands
    {
        public const string Help = "commands: wait SECONDS · tap TEXT · tap ROW [TEXT] · type NAME TEXT · slide NAME LOW HIGH · scroll · back · push key=value ... · notification N · quit";

        /// <summary>Runs one command line and waits until the app is idle; false for quit. A command
        /// that can't be done on this screen throws CommandException (e.g. no "X" on screen).</summary>
        public static bool Execute(string line)
        {
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return true;
            var rest = words.Length > 1 ? words[1].Trim() : "";
            var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0].ToLowerInvariant())
            {
                case "quit":
                    Phone.Run(() => Xamarin.Forms.Application.Current?.SendSleep());
                    Phone.WaitIdle();
                    return false;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(Number(args.FirstOrDefault() ?? "1")));
                    break;
                case "tap":
                    Tap(rest);
                    break;
                case "type":
                    var name = args.FirstOrDefault() ?? throw new CommandException("type NAME TEXT");
                    Type(name, rest.Substring(name.Length).TrimStart());
                    break;
                case "slide":
                    if (args.Length != 3)
                        throw new CommandException("slide NAME LOW HIGH");
                    Slide(args[0], (float)Number(args[1]), (float)Number(args[2]));
                    break;
                case "scroll":
                    Phone.Run(() =>
                    {
                        var rows = Screen.Rows();
                        if (rows.Count == 0)
                            throw new CommandException("no list rows on screen");
                        // Every row gets CellAppearing at once, whereas a real ListView raises it
                        // only as rows come into view.
                        foreach (var row in rows)
                            row.List.SendCellAppearing(row.Cell);
                    });
                    break;
                case "back":
                    if (!Phone.Back())
                        throw new CommandException("nothing to go back to (the app would close)");
                    break;
                case "push":
                    Phone.Push(Regex.Matches(rest, "(\\w+)=(?:\"([^\"]*)\"|(\\S*))")
                        .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value));
                    break;
                case "notification":
                    var index = (int)Number(rest) - 1;
                    if (index < 0 || index >= Phone.Notifications.Count)
                        throw new CommandException($"no notification {rest} (there are {Phone.Notifications.Count})");
                    Phone.TapNotification(index);
                    break;
                default:
                    throw new CommandException("unknown command: " + line.Trim() + "\n" + Help);
            }
            Phone.WaitIdle();
            return true;
        }

        // An alert button if an alert is open; else a row itself ("tap 3"), or what is in a row
        // ("tap 3 Share"), or a tappable element anywhere on the page.
        static void Tap(string what)
        {
            if (Phone.Alert is Alert alert)
            {
                Phone.Answer(alert.Buttons.FirstOrDefault(b => string.Equals(b, what, StringComparison.OrdinalIgnoreCase))
                    ?? throw new CommandException($"no \"{what}\" on the alert"));
                return;
            }
            var words = what.Split(' ', 2);
            var row = int.TryParse(words[0], out var n) && n > 0 && n <= Screen.Rows().Count ? n : 0;
            var key = row > 0 ? (words.Length > 1 ? words[1] : "") : what;
            Phone.Run(() =>
            {
                if (key == "")
                {
                    var tapped = Screen.Rows()[row - 1];
                    tapped.List.NotifyRowTapped(tapped.Index, tapped.Cell);
                    return;
                }
                switch (Screen.Find(key, row, Screen.Tappable))
                {
                    case ToolbarItem item:
                        ((IMenuItemController)item).Activate();
                        break;
                    case IButtonController button:
                        button.SendPressed();
                        button.SendReleased();
                        button.SendClicked();
                        break;
                    case View view:
                        foreach (var gesture in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                            gesture.SendTapped(view);
                        break;
                }
            });
        }

        // Focus, the text typed in, leave the field.
        static void Type(string name, string text) => Phone.Run(() =>
        {
            var input = (InputView)Screen.Find(name, 0, e => e is InputView);
            input.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            // The whole text is set at once, so the app sees one TextChanged, whereas typing on a
            // phone raises one per keystroke.
            input.Text = text;
            input.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
        });

        static void Slide(string name, float low, float high) => Phone.Run(() =>
        {
            var range = (RangeSlider)Screen.Find(name, 0, e => e is RangeSlider);
            range.LowerValue = Math.Max(range.MinimumValue, low);
            range.UpperValue = Math.Min(range.MaximumValue, high);
        });

        static double Number(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value : throw new CommandException($"\"{text}\" is not a number");
    }
}
