/*
 * Shows a list of options for one setting and reports the user's choice. The constructor stores
 * the mode, and LoadPage uses it to set the title and pre-select the option whose ID matches the
 * current login's value. After that, each selection change raises SettingChanged with the mode and
 * the chosen item. Back_Tapped pops the page off the modal stack.
 */
using Microsoft.Maui.Controls.Xaml;

namespace TeltaBex;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class FleetSettingsList : ContentPage
{
    /// <summary>
    /// The mode comes first so one handler can tell which setting the item belongs to.
    /// </summary>
    public event SettingChangedHandler SettingChanged;
    int mMode = 0;

    public FleetSettingsList(int Mode, List<BaseModel> Settings)
    {
        InitializeComponent();

        NavigationPage.SetHasNavigationBar(this, false);

        // This must be set before LoadPage, which reads it.
        mMode = Mode;

        // No handler can be attached during the constructor, so the pre-selection cannot raise
        // SettingChanged.
        LoadPage(Settings);
    }

    private void LoadPage(List<BaseModel> Settings)
    {
        lvwSettings.ItemsSource = Settings;

        // mMode picks which CurrentLogin value is pre-selected: 0 = SpeedUnits, 1 = DateFormat,
        // any other value = Lang.
        switch (mMode)
        {
            case 0:
                lblTitle.Text = "Unit Speed";

                if (App.Instance.Api.CurrentLogin.SpeedUnits != null)
                {
                    // Find returns null when no ID matches, which leaves nothing selected.
                    lvwSettings.SelectedItem = Settings.Find(x => x.ID == (int)App.Instance.Api.CurrentLogin.SpeedUnits);
                }

                break;
            case 1:
                lblTitle.Text = "Date Format";

                if (App.Instance.Api.CurrentLogin.DateFormat!= null)
                {
                    lvwSettings.SelectedItem = Settings.Find(x => x.ID == (int)App.Instance.Api.CurrentLogin.DateFormat);
                }

                break;
            default:
                lblTitle.Text = "Language";

                if (App.Instance.Api.CurrentLogin.Lang != null)
                {
                    lvwSettings.SelectedItem = Settings.Find(x => x.ID == (int)App.Instance.Api.CurrentLogin.Lang);
                }

                break;
        }        
    }

    private async void Back_Tapped(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    private void lvwSettings_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        // The type check also skips a null selection, such as a cleared one.
        if (lvwSettings.SelectedItem is BaseModel && SettingChanged != null)
        {
            SettingChanged(mMode, (BaseModel)lvwSettings.SelectedItem);
        }
    }

    private async void ContentPage_Disappearing(object sender, EventArgs e)
    {
        

    }
}
