// The device program: the example that does the phone's part. It launches the app on the phone
// stand-in (stubs/Android) with its files under --home DIR, prints the screen as text, then runs
// one command a line from stdin (see Commands) and prints the screen again once the app is idle.
// Events (alerts, toasts, notifications, intents) are printed by the phone as they happen.
using System;
using Android.App;

namespace DeviceProgram
{
    static class Program
    {
        static void Main(string[] args)
        {
            var at = Array.IndexOf(args, "--home");
            if (at >= 0 && at + 1 < args.Length)
                Phone.Home = args[at + 1];
            Console.WriteLine("phone home: " + Phone.Home);
            Console.WriteLine(Commands.Help);
            Phone.Launch(typeof(ValmeRia.Droid.MainActivity).Assembly);
            Phone.WaitIdle();
            Console.Write(Screen.Describe());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected)
                    Console.WriteLine("> " + line);
                try
                {
                    if (!Commands.Execute(line))
                        return;
                }
                catch (CommandException e)
                {
                    Console.WriteLine(e.Message);
                }
                catch (Exception e)
                {
                    Console.WriteLine("crash: " + e);
                }
                Console.Write(Screen.Describe());
            }
        }
    }
}
