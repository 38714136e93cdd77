// Stand-in for the person holding the phone: starts the phone with the app, prints the screen
// whenever it changes, and types the commands read from the console (or piped in) into it.
using System;
using System.Threading;

namespace LanneRex.Phone
{
    public static class Program
    {
        private static readonly object PrintGate = new object();
        private static string _lastPrinted;

        public static int Main(string[] args)
        {
            var piped = Console.IsInputRedirected;
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var phone = Phone.Start(clearData: Array.IndexOf(args, "--fresh") >= 0);
            phone.Ui.Error += ex => Console.Error.WriteLine($"!! app error: {ex}");
            phone.Opened += what => Console.WriteLine($"opened {what}");
            PhonePlatform.QuitRequested += () => Environment.Exit(0);
            Console.WriteLine("LanneRex phone. " + Phone.Help);

            var printer = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(150);
                    if (phone.Ui.IsIdle(TimeSpan.FromMilliseconds(100)))
                        Print(phone);
                }
            }) { IsBackground = true };
            // With piped input, each command is echoed after "> " and its screen is printed only
            // after Settled returns. Typed input prints at once and leaves later changes to the
            // printer thread.
            if (piped)
                phone.Settled(TimeSpan.FromMilliseconds(700), TimeSpan.FromSeconds(20));
            Print(phone);
            printer.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line == "quit" || line == "exit")
                    break;
                if (piped)
                    lock (PrintGate) Console.WriteLine($"> {line}");
                try
                {
                    phone.Do(line);
                }
                catch (PhoneException ex)
                {
                    lock (PrintGate) Console.WriteLine($"!! {ex.Message}");
                }
                if (piped)
                    phone.Settled(TimeSpan.FromMilliseconds(700), TimeSpan.FromSeconds(20));
                Print(phone, force: line == "screen");
            }
            if (piped)
                phone.Settled(TimeSpan.FromMilliseconds(700), TimeSpan.FromSeconds(20));
            Print(phone);
            phone.Stop();
            return 0;
        }

        private static void Print(Phone phone, bool force = false)
        {
            lock (PrintGate)
            {
                var screen = phone.Render();
                if (screen == _lastPrinted && !force)
                    return;
                _lastPrinted = screen;
                Console.WriteLine();
                Console.Write(screen);
            }
        }
    }
}
