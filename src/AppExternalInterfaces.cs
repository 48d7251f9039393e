/*
 * Declares host contracts: a connection taking a mac and pin, reporting success by callback and
 * received text via Reciever, plus popup and settings openers.
 */
using TeltaBex;

namespace TeltaBex;

public interface ITeltonicaConnect
{
    public void StartConnect(string mac, byte[] pin, Action<bool> callback);
    public void Disconnect();
    public void SendMessage(string message);

    public Action<string> Reciever { get; set; }
    public bool IsConnected { get; }
}

public interface IEntryPopupLoader
{
    public void ShowPopup(EntryPopup reference);
}

public interface IBatteryOptimizationService
{
    void OpenBatteryOptimizationSettings();
}
