/*
 * Shows and edits the logged-in account's speed unit, date format and language. LoadPage builds
 * fixed option lists, clears the shared selections on App.Instance.Api, and pre-selects the
 * entries that match the current login. Tapping a row opens FleetSettingsList modally with a mode
 * number and that row's list, and its SettingChanged callback writes the pick to the shared
 * selection and the row's label. Saving copies each non-null selection onto the account, calls
 * UpdateAccount, and shows a toast chosen by the result and by whether the language changed.
 */
using CommunityToolkit.Maui.Core;

namespace TeltaBex;

public partial class FleetAccountSettings : ContentPage
{
    /// <summary>
    /// List of units
    /// </summary>
    private List<BaseModel> mSpeedUnits = new List<BaseModel>();
    /// <summary>
    /// List of date formats
    /// </summary>
    private List<BaseModel> mFormats = new List<BaseModel>();
    /// <summary>
    /// List of laguages
    /// </summary>
    private List<BaseModel> mLanguages = new List<BaseModel>();
    /// <summary>
    /// Default constructor
    /// </summary>
    public FleetAccountSettings()
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);
        this.LoadPage();
    }

    /// <summary>
    /// Populates the page
    /// </summary>
    private void LoadPage()
    {
        AccountObj lAccount = App.Instance.Api.CurrentLogin;

        // One recognizer is shared by all three grids, so Setting_Tapped tells them apart by
        // comparing the sender.
        TapGestureRecognizer lTap = new TapGestureRecognizer();
        lTap.Tapped += Setting_Tapped;
        SpeedGrid.GestureRecognizers.Add(lTap);
        DateGrid.GestureRecognizers.Add(lTap);
        LanguageGrid.GestureRecognizers.Add(lTap);

        lblTitle.Text = lAccount.AccountSettingsText;
        btnSave.Text = lAccount.SaveText;

        //Add Speed options
        mSpeedUnits.Add(new BaseModel { ID = (int)SpeedUnits.Miles, Name = "mph" });
        // IDs are cast to SpeedUnits on save, so they must equal that enum's values.
        mSpeedUnits.Add(new BaseModel { ID = (int)SpeedUnits.Kilometers, Name = "kph" });

        //Add Date Format options
        mFormats.Add(new BaseModel { ID = (int)DateFormat.GB, Name = "day/month/year" });
        mFormats.Add(new BaseModel { ID = (int)DateFormat.US, Name = "month/day/year" });

        //Add Language options
        mLanguages.Add(new BaseModel { ID = (int)Language.Dutch, Name = "Dutch" });
        mLanguages.Add(new BaseModel { ID = (int)Language.English, Name = "English" });
        mLanguages.Add(new BaseModel { ID = (int)Language.French, Name = "French" });
        mLanguages.Add(new BaseModel { ID = (int)Language.German, Name = "German" });
        mLanguages.Add(new BaseModel { ID = (int)Language.Italian, Name = "Italian" });
        mLanguages.Add(new BaseModel { ID = (int)Language.Spanish, Name = "Spanish" });

        lblSpeedText.Text = lAccount.UnitSpeedText;
        lblDateText.Text = lAccount.DateFormatText;

        // The selections live on the shared Api object, so they are cleared before pre-selecting.
        // Otherwise a pick left over from an earlier visit could survive and be saved even when
        // the account has no value for that setting.
        App.Instance.Api.SelectedUnitSpeed = null;
        App.Instance.Api.SelectedDateFormat = null;
        App.Instance.Api.SelectedLanguage = null;

        //Pre-select the speed
        if (lAccount.SpeedUnits.HasValue)
        {
            // Find returns null when the stored value has no matching option, and the label then
            // keeps its markup text. For example, SpeedUnits.Kilometers matches the entry with
            // that ID, so the label shows "kph".
            App.Instance.Api.SelectedUnitSpeed = mSpeedUnits.Find(x => x.ID == (int)lAccount.SpeedUnits.Value);
        }

        if (App.Instance.Api.SelectedUnitSpeed != null)
        {
            lblSpeed.Text = App.Instance.Api.SelectedUnitSpeed.Name;
        }

        //Pre-select the date format
        if (lAccount.DateFormat.HasValue)
        {
            App.Instance.Api.SelectedDateFormat = mFormats.Find(x => x.ID == (int)lAccount.DateFormat.Value);
        }

        if (App.Instance.Api.SelectedDateFormat != null)
        {
            lblDate.Text = App.Instance.Api.SelectedDateFormat.Name;
        }

        //Pre-select the language
        if (lAccount.Lang.HasValue)
        {
            App.Instance.Api.SelectedLanguage = mLanguages.Find(x => x.ID == (int)lAccount.Lang.Value);
        }

        if (App.Instance.Api.SelectedLanguage != null)
        {
            lblLanguage.Text = App.Instance.Api.SelectedLanguage.Name;
        }
    }

    private async void Setting_Tapped(object? sender, TappedEventArgs e)
    {
        //determine mode
        FleetSettingsList lFSettings;

        // Any sender that is neither SpeedGrid nor DateGrid falls through to the language mode.
        if (sender == SpeedGrid)
        {
            // The mode number must match the switch in LSettings_SettingChanged: 0 is speed, 1 is
            // date format and 2 is language.
            lFSettings = new FleetSettingsList(0, mSpeedUnits);
        }
        else if (sender == DateGrid)
        {
            lFSettings = new FleetSettingsList(1, mFormats);
        } 
        else
        {
            lFSettings = new FleetSettingsList(2, mLanguages);
        }

        // Each tap builds a new FleetSettingsList, so the handler is attached to a fresh instance
        // every time.
        lFSettings.SettingChanged += LSettings_SettingChanged;

        await Navigation.PushModalAsync(lFSettings);
    }

    /// <summary>
    /// Mode, 0 - Unit Speed, 1 - DateFormat
    /// </summary>
    /// <param name="Mode"></param>
    /// <param name="Setting"></param>
    private void LSettings_SettingChanged(int Mode, BaseModel Setting)
    {
        // Mode 2, and any other value, updates the language.
        switch (Mode) 
        {
            case 0:
                App.Instance.Api.SelectedUnitSpeed = Setting;
                lblSpeed.Text = Setting.Name;
                break;
            case 1:
                App.Instance.Api.SelectedDateFormat = Setting;
                lblDate.Text = Setting.Name;
                break;
            default:
                App.Instance.Api.SelectedLanguage = Setting;
                lblLanguage.Text = Setting.Name;
                break;
        }
    }

    private async void Back_Tapped(object sender, EventArgs e)
    {
        //clean close
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// Only non-null selections are written to the account. A setting that had no stored value and
    /// was never picked stays as it was.
    /// </summary>
    private async void CMBlue_Clicked(object sender, EventArgs e)
    {
        AccountObj lAccount = App.Instance.Api.CurrentLogin;

        Boolean lLanguageChanged = false;

        if (App.Instance.Api.SelectedUnitSpeed != null)
        {
            lAccount.SpeedUnits = (SpeedUnits)App.Instance.Api.SelectedUnitSpeed.ID;
        }

        if (App.Instance.Api.SelectedDateFormat != null)
        {
            lAccount.DateFormat = (DateFormat)App.Instance.Api.SelectedDateFormat.ID;
        }

        if (App.Instance.Api.SelectedLanguage != null)
        {
            // Lang is nullable, and a null compared with a value counts as different. So setting a
            // language for the first time also counts as a change.
            if (lAccount.Lang != (Language)App.Instance.Api.SelectedLanguage.ID)
            {
                //language was different
                lLanguageChanged = true;
            }

            //save new language
            lAccount.Lang = (Language)App.Instance.Api.SelectedLanguage.ID;
        }

        // When the language changed, that message replaces the generic saved message.
        if (await App.Instance.Api.UpdateAccount())
        {
            if (lLanguageChanged)
            {
                //language was changed
                await App.MakeToast(lAccount.LangChangeText, ToastDuration.Long);
            }
            else
            {
                await App.MakeToast(lAccount.AccountSettingsSavedText, ToastDuration.Long);
            }
        }
        else
        {
            // The changes are already on CurrentLogin when UpdateAccount reports failure.
            await App.MakeToast(lAccount.FailedSaveAccText, ToastDuration.Long);
        }
    }
}
