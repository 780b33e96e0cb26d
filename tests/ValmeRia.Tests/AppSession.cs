// Shared test helper: the server stand-in runs in this process (one for the whole test run, on a
// free port); each session is a fresh phone (its own home folder) with the app launched on it,
// driven with the device program's commands, the same lines a user types (stubs/Device).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using DeviceProgram;
using LegalReportsServer;
using Xamarin.Forms;

namespace ValmeRia.Tests
{
    public sealed class AppSession
    {
        static readonly Lazy<string> server = new(() => StandInServer.AddressOf(StandInServer.StartAsync().GetAwaiter().GetResult()));

        /// <summary>An address where no server answers.</summary>
        public const string NoServer = "http://127.0.0.1:9";

        /// <summary>Launches the app on a fresh phone, pointed at the server stand-in (or at serverUrl),
        /// and waits until it is idle.</summary>
        public AppSession(string serverUrl = null)
        {
            Environment.SetEnvironmentVariable("VALMERIA_API_URL", serverUrl ?? server.Value);
            Home = Path.Combine(Path.GetTempPath(), "valmeria-test-" + Guid.NewGuid().ToString("N"));
            Phone.Home = Home;
            Phone.Launch(typeof(ValmeRia.Droid.MainActivity).Assembly);
            Phone.WaitIdle();
        }

        /// <summary>The phone's home folder (app properties, downloads).</summary>
        public string Home { get; }

        public Page Page => Phone.Page;

        /// <summary>The screen as the device program prints it.</summary>
        public string Screen => DeviceProgram.Screen.Describe();

        /// <summary>The texts of the list rows on screen ("a | b | c"), as the device program prints them.</summary>
        public List<string> Rows => Screen.Split('\n').Where(l => Regex.IsMatch(l, @"^ {4}\d+\. ")).Select(l => l.Substring(l.IndexOf(". ") + 2)).ToList();

        /// <summary>The screen line of the element with this name, or null.</summary>
        public string Shown(string name) => Screen.Split('\n').SingleOrDefault(l => l.Contains(" " + name + ": "));

        /// <summary>On the login screen: types the email and password (the sample account's) and taps Login.</summary>
        public AppSession LogIn(string email = "sample@legalreports.example", string password = "sample123") =>
            Do("type txtEmail " + email, "type txtPassword " + password, "tap Login");

        /// <summary>Runs command lines as the device program does, each until the app is idle; a line
        /// that can't be done on the screen throws CommandException.</summary>
        public AppSession Do(params string[] lines)
        {
            foreach (var line in lines)
                Commands.Execute(line);
            return this;
        }

        /// <summary>Runs the lines with no server answering and waits for the alert they raise; the
        /// server answers again afterwards. False if no alert showed.</summary>
        public bool WithoutServer(params string[] lines)
        {
            var server = Environment.GetEnvironmentVariable("VALMERIA_API_URL");
            Environment.SetEnvironmentVariable("VALMERIA_API_URL", NoServer);
            try
            {
                Do(lines);
                return WaitFor(() => Phone.Alert != null);
            }
            finally
            {
                Environment.SetEnvironmentVariable("VALMERIA_API_URL", server);
            }
        }

        /// <summary>Waits until the app is idle and condition (run on the main thread) holds.</summary>
        public bool WaitFor(Func<bool> condition, double seconds = 10) => Phone.WaitUntil(condition, seconds);

        /// <summary>Reads app state on the main thread.</summary>
        public T Get<T>(Func<T> read) => Phone.Run(read);

        /// <summary>The server stand-in's payment page says "Transaction Successful" for this account.</summary>
        public static void MarkPaid(string email) => StandInServer.MarkPaid(email);
    }
}
