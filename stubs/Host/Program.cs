// The start of the program: the server stand-in (unless an address is given) and the app on the
// phone stand-in, driven from the keyboard.
using System.Text.RegularExpressions;
using TeltaBex.Server;

namespace TeltaBex.Host;

/// <summary>
/// Starts a local TrackingServer unless --server names an address, and hands each seed device's
/// Bluetooth MAC and pin to the default adapter's InRange. It then starts the app on a Phone whose
/// data sits under --data or the local application-data folder. After that it reads one command per
/// console line until quit or end of input, printing any exception's message and carrying on, and
/// stops the phone at the end.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        string lApiUrl = args.SkipWhile(a => a != "--server").Skip(1).FirstOrDefault();
        string lData = args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault()
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaBex");
        TrackingServer lServer = null;
        if (lApiUrl == null)
        {
            lServer = await TrackingServer.Start();
            lApiUrl = lServer.ApiUrl;
            Console.WriteLine("server: stand-in at " + lApiUrl);
            // The seed devices' trackers are within the phone's Bluetooth reach.
            foreach (var lBluetooth in lServer.Store.Devices.Select(d => d["Server"]["Bluetooth"]).Where(b => b != null))
            {
                Android.Bluetooth.BluetoothAdapter.DefaultAdapter.InRange((string)lBluetooth["MAC"], (string)lBluetooth["Pin"]);
            }
        }

        var lPhone = Phone.Start(lData, lApiUrl);
        Console.WriteLine("Commands: show, tap|click|type|pick|toggle|date|draw <name> [value], tap <text>, answer <yes|no|text>, "
            + "back, location <lat> <lon>, move <device> <lat> <lon>, quit");
        string lLine;
        while ((lLine = Console.ReadLine()) != null && lLine != "quit")
        {
            var lParts = lLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (lParts[0])
                {
                    case "show": lPhone.Screen().ForEach(Console.WriteLine); break;
                    case "tap": lPhone.Tap(lParts[1], lParts.ElementAtOrDefault(2)).ForEach(t => Console.WriteLine("info window: " + t)); break;
                    case "click": lPhone.Click(string.Join(" ", lParts.Skip(1))); break;
                    case "type": lPhone.Type(lParts[1], lParts.ElementAtOrDefault(2) ?? "", true); break;
                    case "pick": lPhone.Pick(lParts[1], lParts[2]); break;
                    case "toggle":
                        string lName = string.Join(" ", lParts.Skip(1));
                        lPhone.Toggle(Regex.Replace(lName, " (on|off)$", ""), !lName.EndsWith(" off"));
                        break;
                    case "date": lPhone.PickDate(lPhone.Find<Controls.CustomDatePicker>(lParts[1]), DateTime.Parse(lParts[2])); break;
                    case "draw": lPhone.Draw(lParts[1], lParts[2].Split(' ').Select(p => p.Split(',')).Select(p => new PointF(float.Parse(p[0]), float.Parse(p[1]))).ToArray()); break;
                    case "back": lPhone.Back(); break;
                    case "location": lPhone.Location = new(double.Parse(lParts[1]), double.Parse(lParts[2])); break;
                    case "move":
                        // The device's tracker reports a position: the server stand-in keeps it and tells the app.
                        var lMove = Regex.Match(lLine, @"^move (.+) (\S+) (\S+)$");
                        var lDevice = (lServer ?? throw new InvalidOperationException("move needs the server stand-in")).Store.Devices
                            .FirstOrDefault(d => (string)d["Name"] == lMove.Groups[1].Value) ?? throw new KeyNotFoundException(lMove.Groups[1].Value);
                        lDevice["Lat"] = double.Parse(lMove.Groups[2].Value);
                        lDevice["Lon"] = double.Parse(lMove.Groups[3].Value);
                        lDevice["LastCommTime"] = lDevice["LastGPSFix"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        lDevice["LastCommTimeUTC"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                        await lServer.Store.Changed(lDevice);
                        break;
                    case "answer": lPhone.Answer(lParts[1] == "yes" ? true : lParts[1] == "no" ? false : string.Join(" ", lParts.Skip(1))); break;
                    default: Console.WriteLine("unknown command"); break;
                }
            }
            catch (Exception lEx)
            {
                Console.WriteLine("error: " + lEx.Message);
            }
        }
        lPhone.Stop();
    }
}
