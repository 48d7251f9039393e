/*
 * Drives a page that connects to one Bluetooth device, runs timed command sets on it and uploads a
 * log of the exchange. When the page appears, the device's address, pin and command lists are
 * fetched, and a connection starts on a worker thread; its callback then runs the start commands.
 * Each command sends a start line, waits its set number of seconds while the activity overlay
 * counts down, then sends an end line, and sent and received lines go into the event log. On
 * disconnect the end commands run first, then the link closes and the log is uploaded. UI updates
 * from background tasks are queued onto the main thread.
 */
using TeltaBex.BluetoothConnect.Helpers;
using TeltaBex.BluetoothConnect.Models;
using TeltaBex.BluetoothConnect.Pages;
using TeltaBex.BluetoothConnect.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TeltaBex.BluetoothConnect.ViewModels;

public class BluetoothViewModel: ObservableObject, INotifyPropertyChanged
{
    private ITeltonicaConnect _tcs;
    private BTInfo _btInfo;
    private string _mac;
    private byte[] _pin;
    private IEnumerable<CommandSet> _startCommands;
    private IEnumerable<CommandSet> _endCommands;
    private BtEventLog _eventLog;
    /// <summary>
    /// Set once a disconnect begins, so repeated back or disconnect requests do not queue the end
    /// commands twice.
    /// </summary>
    private bool _disconnecting;

    /// <summary>
    /// Hides the base event. Because the class lists INotifyPropertyChanged again, the interface
    /// maps to this event, so bindings get the notifications raised by OnPropertyChanged below.
    /// </summary>
    new public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool _showActivity;
    private bool _isConnected;
    private IEnumerable<ActionModel> _userCommands;
    private string _output = "";

    public BluetoothViewModel(ITeltonicaConnect teltonicaConnect)
    {
        ActivityVM = new ActivityViewModel();

        _tcs = teltonicaConnect;
        // Hooked up before any connection starts, so every incoming line reaches the event log and
        // Output.
        _tcs.Reciever = RecieveMessage;

        Connect = new RelayCommand(OnConnect);
        Disconnect = new RelayCommand(OnDisconnect);

        // The tuple's three items are account id, session id and serial, which tag the event log
        // for this session.
        var devDetails = App.Instance.Api.GetDeviceDetails();
        int accountId = devDetails.Item1;
        string sessionId = devDetails.Item2;
        string serial = devDetails.Item3;

        _eventLog = new BtEventLog(accountId, sessionId, serial);
    }

    public ActivityViewModel ActivityVM { get; }

    public bool ShowActivity { 
        get {
            return _showActivity;
        } 
        set {
            _showActivity = value;
            OnPropertyChanged();
        }
    }
    
    public string Output {
        get {
            return _output;
        }
        set {
            _output = value;
            OnPropertyChanged();
        }
    }
    public bool IsConnected
    {
        get
        {
            return _isConnected;
        }
        set
        {
            _isConnected = value;
            OnPropertyChanged();
        }
    }

    public IEnumerable<ActionModel> UserCommands
    {
        get
        {
            return _userCommands;
        }
        private set
        {
            _userCommands = value;
            OnPropertyChanged();
        }
    }

    public ICommand Connect { get; }
    public ICommand Disconnect { get; }

    private void OnConnect()
    {
        ShowActivity = true;
        ActivityVM.Title = "Connecting to device..." + Environment.NewLine + Environment.NewLine
            + "If asked pin code is " + Environment.NewLine + GetPin(_pin);

        // The connect call runs on a worker thread, and ConnectionResult is passed as its
        // completion callback.
        Task.Run(() => { _tcs.StartConnect(_mac, _pin, ConnectionResult); });
    }

    /// <summary>
    /// Each pin byte is a single digit, so its two-digit hex form keeps only the last character.
    /// For example, bytes {1,2,3,4} become "01","02","03","04" and give "1234".
    /// </summary>
    public string GetPin(byte[] pin)
    {
        string pinText = "";
        for(int i = 0; i < pin.Length; i++)
        {
            string hex = BytesToHex(new [] { pin[i] });
            pinText += hex.Substring(1);
        }
        return pinText;
    }

    /// <summary>
    /// Writes each byte as two uppercase hex digits; with space set, a space follows every byte,
    /// the last included. For example, {0x0A,0xFF} gives "0AFF", or "0A FF " with spacing.
    /// </summary>
    public string BytesToHex(byte[] bytes, bool space = false)
    {
        if(bytes == null)
        {
            return "";
        }

        StringBuilder sb = new StringBuilder(bytes.Length);
        for (int i = 0; i < bytes.Length; i++)         
        {
            sb.Append(bytes[i].ToString("X2"));
            if (space) sb.Append(" ");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads two hex digits at a time as one character code, so the input must have even length or
    /// the last Substring throws.
    /// </summary>
    public string ConvertHexToString(string hexString)
    {
        var sb = new StringBuilder();

        for (var i = 0; i < hexString.Length; i += 2)
        {
            var hs = hexString.Substring(i, 2);
            sb.Append(Convert.ToChar(Convert.ToUInt32(hs, 16)));
        }
        return sb.ToString();
    }

    public void ConnectionResult(bool result)
    {
        // The callback can come from the connect thread, so the state changes are queued onto the
        // main thread.
        RunOnMain(() =>
        {
            IsConnected = result;
            ShowActivity = false;
            if (IsConnected)
            {
                // Start commands need no follow-up step, so the completion action is empty.
                RunCommands(_startCommands, () =>
                {
                });
            }
        });
    }

    private void OnDisconnect()
    {
        if (IsConnected && !_disconnecting)
        {
            // End commands go out while the link is still open, and only then disconnect and
            // upload. If the upload fails, the log stays kept and goes to the retry page. A second
            // back or disconnect while they run does not start them again.
            _disconnecting = true;
            // The completion runs on the RunCommands worker task, so navigation is queued back
            // onto the main thread.
            RunCommands(_endCommands, async () =>
            {
                _tcs.Disconnect();

                if (await App.Instance.Api.SendEventLog(_eventLog))
                {
                    _eventLog = null;
                    RunOnMain(async () => await Application.Current.MainPage.Navigation.PopModalAsync());
                }
                else
                {
                    RunOnMain(async () =>
                    {
                        await Application.Current.MainPage.Navigation.PopModalAsync();
                        await Application.Current.MainPage.Navigation.PushModalAsync(new EventLogSendResolver(_eventLog));
                    });
                }
            });
        }
    }

    public void OnDisappearing(object sender, EventArgs e)
    {
        // Only closes the link; IsConnected keeps its value.
        if (IsConnected)
            _tcs.Disconnect();
    }
    /// <summary>
    /// An async void event handler: the fields below are set only after the fetch finishes, and
    /// OnConnect must come last because it reads _mac and _pin.
    /// </summary>
    public async void OnAppearing(object sender, EventArgs e)
    {
        _btInfo = await App.Instance.Api.GetDeviceBtInfo();
        string rawMAC = _btInfo.MAC;
        // Splits the raw address into two-character octets, for example "001122334455" becomes
        // "00:11:22:33:44:55"; an odd trailing character is dropped by the integer division.
        var octets = Enumerable.Range(0, rawMAC.Length / 2).Select(i => rawMAC.Substring(i * 2, 2));
        _mac = String.Join(":", octets);

        // Turns each ASCII digit into its value by subtracting '0', so '5' becomes 5.
        _pin = _btInfo.Pin.Select(c => (byte)(c - 0x30)).ToArray();
        _startCommands = _btInfo.StartCommands;
        // Select is lazy, so each enumeration of UserCommands builds new ActionModel wrappers that
        // call RunCommand.
        UserCommands = _btInfo.UserCommands.Select(uc => new ActionModel(uc, RunCommand));
        _endCommands = _btInfo.EndCommands;

        OnConnect();
    }

    private void RecieveMessage(string message)
    {
        _eventLog.AddEvent(new BtEvent(DateTime.UtcNow, Mode.Recieve, message));

        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Carriage returns become platform newlines, and each message ends on its own line.
            Output += message.Replace("\r", Environment.NewLine)+Environment.NewLine;
        });
    }

    /// <summary>
    /// Runs one user command on a worker task with the same timing as one step of RunCommands, but
    /// shows and hides the overlay around this command alone.
    /// </summary>
    private void RunCommand(CommandSet command)
    {
        Task.Run(async () =>
        {
            RunOnMain(() =>
            {
                ActivityVM.Title = "Running " + command.CommandName;
            });
            var startTime = DateTime.UtcNow;
            RunOnMain(() =>
            {
                ActivityVM.Status = $"{command.Time}s";
            });
            // Ticks once a second with the remaining time. With Time 3, ticks at 1 and 2 seconds
            // show "2s" and "1s", and the tick at 3 stops the timer, so "0s" is never shown.
            Device.StartTimer(new TimeSpan(0, 0, 1), () =>
            {
                var ellapsed = (int)(DateTime.UtcNow - startTime).TotalSeconds;
                if (ellapsed >= command.Time)
                {
                    return false;
                }
                RunOnMain(() =>
                {
                    ActivityVM.Status = $"{(command.Time - ellapsed)}s";
                });
                return true;
            });
            RunOnMain(() =>
            {
                ShowActivity = true;
            });
            _eventLog.AddEvent(new BtEvent(DateTime.UtcNow, Mode.Send, command.CommandStart));
            _tcs.SendMessage(command.CommandStart + "\n");
            // The end line goes out only after the command's full duration in seconds.
            await Task.Delay(command.Time * 1000);
            _eventLog.AddEvent(new BtEvent(DateTime.UtcNow, Mode.Send, command.CommandEnd));
            _tcs.SendMessage(command.CommandEnd + "\n");
            RunOnMain(() =>
            {
                ShowActivity = false;
            });
        });
    }

    /// <summary>
    /// Runs the commands one after another, each waiting its own Time, under one overlay for the
    /// whole batch. An empty sequence just toggles the overlay and calls complete at once.
    /// </summary>
    private void RunCommands(IEnumerable<CommandSet> commands, Action complete)
    {
        Task.Run(async () =>
        {
            RunOnMain(() =>
            {
                ShowActivity = true;
            });
            foreach (var command in commands)
            {
                RunOnMain(() =>
                {
                    ActivityVM.Title = "Running " + command.CommandName;
                });
                var startTime = DateTime.UtcNow;
                RunOnMain(() =>
                {
                    ActivityVM.Status = $"{command.Time}s";
                });
                Device.StartTimer(new TimeSpan(0, 0, 1), () =>
                {
                    var ellapsed = (int)(DateTime.UtcNow - startTime).TotalSeconds;
                    if (ellapsed >= command.Time)
                    {
                        return false;
                    }
                    RunOnMain(() =>
                    {
                        ActivityVM.Status = $"{(command.Time - ellapsed)}s";
                    });
                    return true;
                });
                _eventLog.AddEvent(new BtEvent(DateTime.UtcNow, Mode.Send, command.CommandStart));
                _tcs.SendMessage(command.CommandStart + "\n");
                await Task.Delay(command.Time * 1000);
                _eventLog.AddEvent(new BtEvent(DateTime.UtcNow, Mode.Send, command.CommandEnd));
                _tcs.SendMessage(command.CommandEnd + "\n");
            }
            RunOnMain(() =>
            {
                ShowActivity = false;
            });
            // Runs on the worker thread, possibly before the queued overlay hide has been applied.
            complete();
        });
    }

    public void RunOnMain(Action action)
    {
        // Queues the action and returns at once without waiting for it to run.
        MainThread.BeginInvokeOnMainThread(action);
    }

    internal bool OnBackPressed()
    {
        if (IsConnected)
        {
            OnDisconnect();
        }
        // Returns the connected flag, which the disconnect path here does not change, so it stays
        // true after a disconnect starts.
        return IsConnected;
    }
}
