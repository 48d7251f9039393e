// The start of the program: the server stand-in (unless an address is given) and the app on the
// phone stand-in, driven from the keyboard.
using System.Text.RegularExpressions;
using TeltaBex.Server;

namespace TeltaBex.Host;

public static class Program
{
    public static async Task Main(string[] args)
    {
        string lApiUrl = args.SkipWhile(a => a != "--server").Skip(1).FirstOrDefault();
        string lData = args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault()
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaBex");
        if (lApiUrl == null)
        {
            var lServer = await TrackingServer.Start();
            lApiUrl = lServer.ApiUrl;
            Console.WriteLine("server: stand-in at " + lApiUrl);
            // The seed devices' trackers are within the phone's Bluetooth reach.
            foreach (var lBluetooth in lServer.Store.Devices.Select(d => d["Server"]["Bluetooth"]).Where(b => b != null))
            {
                Android.Bluetooth.BluetoothAdapter.DefaultAdapter.InRange((string)lBluetooth["MAC"], (string)lBluetooth["Pin"]);
            }
        }

        var lPhone = Phone.Start(lData, lApiUrl);
        Console.WriteLine("Commands: tap|click|type|pick|toggle|date <name> [value], answer <yes|no|text>, quit");
        string lLine;
        while ((lLine = Console.ReadLine()) != null && lLine != "quit")
        {
            var lParts = lLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (lParts[0])
                {
                    case "tap": lPhone.Tap(lParts[1]); break;
                    case "click": lPhone.Click(lParts[1]); break;
                    case "type": lPhone.Type(lParts[1], lParts.ElementAtOrDefault(2) ?? "", true); break;
                    case "pick": lPhone.Pick(lParts[1], lParts[2]); break;
                    case "toggle":
                        string lName = string.Join(" ", lParts.Skip(1));
                        lPhone.Toggle(Regex.Replace(lName, " (on|off)$", ""), !lName.EndsWith(" off"));
                        break;
                    case "date": lPhone.PickDate(lPhone.Find<Controls.CustomDatePicker>(lParts[1]), DateTime.Parse(lParts[2])); break;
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
