// The start: does the phone's part for the app. It loads the app onto the stand-in Android host,
// launches its main screen (or, with --boot, tells it the phone has booted), prints what the phone
// shows, and reads typed commands: tap ID, type ID TEXT ("\n" in TEXT starts a new line), pick N,
// back, home, menu, launch (the app's icon), quit.
using System;
using System.Reflection;
using System.Threading;
using Android.Host;

string devices = null;
string data = "device-data";
bool boot = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--devices" when i + 1 < args.Length:
            devices = args[++i];
            break;
        case "--data" when i + 1 < args.Length:
            data = args[++i];
            break;
        case "--boot":
            boot = true;
            break;
        default:
            Console.Error.WriteLine("usage: Device [--devices FILE] [--data DIR] [--boot]");
            return 2;
    }
}

Phone.Shown += line => Console.WriteLine(line);
Phone.Start(Assembly.Load("SelsaRo"), data);
if (devices != null)
{
    Devices.Load(devices);
}
if (boot)
{
    Phone.Boot();
}
else
{
    Phone.Launch();
}

string command;
while ((command = Console.ReadLine()) != null)
{
    string[] words = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    Phone.Idle();
    switch (words.Length == 0 ? "" : words[0])
    {
        case "":
            break;
        case "tap" when words.Length == 2:
            Phone.Tap(words[1]);
            break;
        case "type" when words.Length >= 2:
            Phone.Type(words[1], words.Length == 3 ? words[2].Replace("\\n", "\n") : "");
            break;
        case "pick" when words.Length == 2 && int.TryParse(words[1], out int row):
            Phone.Pick(row);
            break;
        case "back":
            Phone.Back();
            break;
        case "home":
            Phone.Home();
            break;
        case "menu":
            Phone.Menu();
            break;
        case "launch":
            Phone.Launch();
            break;
        case "quit":
            return 0;
        default:
            Console.WriteLine("commands: tap ID, type ID TEXT, pick N, back, home, menu, launch, quit");
            break;
    }
}

// At the end of input the phone keeps the app's service running, until a signal ends it.
Thread.Sleep(Timeout.Infinite);
return 0;
