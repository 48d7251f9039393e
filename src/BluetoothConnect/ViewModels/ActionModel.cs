using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace TeltaBex.BluetoothConnect.ViewModels;

/// <summary>
/// A user command's button: its name, and running the command when pressed.
/// </summary>
public class ActionModel
{
    public ActionModel(CommandSet Command, Action<CommandSet> Run)
    {
        Label = Command.CommandName;
        Trigger = new RelayCommand(() => Run(Command));
    }

    public string Label { get; }
    public ICommand Trigger { get; }
}
