/*
 * A modal page that shows whether SVR alarms are suspended on one device and lets the user suspend
 * them for a chosen length or resume them. Every state change ends in LoadPage, which stores the
 * record in mDelay and switches between the inactive layout (no UTCTime) and the active layout
 * (UTCTime set). Suspend and Clear write the picker values, or zero, into mDelay before sending it
 * through the SVR API, and Update turns an active suspension back into an editable length.
 */
using Commissioning.Models;
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace TeltaBex;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SVRAlarmDelayPage : ContentPage
{
    /// <summary>
    /// The record the page edits; LoadPage replaces it, so after a successful suspend it is the
    /// copy fetched back from the server.
    /// </summary>
    private SVRSuspend mDelay;

    public SVRAlarmDelayPage(SVRSuspend Suspended)
    {
        InitializeComponent();
        // Items are 0..23 and 0..59 in order, so a picker's SelectedIndex equals the number it
        // shows; the rest of the page relies on this.
        cmbHours.ItemsSource = Enumerable.Range(0, 24).Select(i => i.ToString()).ToList();
        cmbMinutes.ItemsSource = Enumerable.Range(0, 60).Select(i => i.ToString()).ToList();

        LoadPage(Suspended);
    }

    async void LoadPage(SVRSuspend Suspended)
    {
        DateTime dtmSuspended = DateTime.Now;

        try
        {
            mDelay = Suspended;

            // An empty UTCTime means no suspension is running, so the inactive layout is shown
            // with the pickers set to the record's length.
            if (Suspended == null || string.IsNullOrEmpty(Suspended.UTCTime))
            {
                //SVRs are not suspended
                lblTitle.Text = "Temporarily suspend SVR alarms on this device";
                lblDelayTitle.SetDynamicResource(Label.TextColorProperty, "HighlightColor");
                lblDelay.SetDynamicResource(Label.TextColorProperty, "HighlightColor");
                btnClear.IsVisible = false;
                btnSuspend.IsVisible = true;
                ActiveStack.IsVisible = false;
                InactiveStack.IsVisible = true;
                // The length offered is the record's, or what remained of it after Update.
                cmbHours.SelectedIndex = Suspended.Hours;
                cmbMinutes.SelectedIndex = Suspended.Minutes;
            }
            else
            {
                lblTitle.Text = "SVR alarms are suspended on this device";
                if (DateTime.TryParse(Suspended.UTCTime, out dtmSuspended))
                {
                    lblSuspended.Text = dtmSuspended.ToLocalTime().ToString("dd MMM HH:mm");
                }
                else
                {
                    lblSuspended.Text = Suspended.UTCTime;
                }

                dtmSuspended = new DateTime(dtmSuspended.Year, dtmSuspended.Month, dtmSuspended.Day, dtmSuspended.Hour, dtmSuspended.Minute, 0, 0);
                TimeSpan tsDuration = new TimeSpan(Suspended.Hours, Suspended.Minutes, 0);

                btnSuspend.IsVisible = false;
                btnClear.IsVisible = true;
                InactiveStack.IsVisible = false;
                ActiveStack.IsVisible = true;
            }
        }
        catch (Exception ex)
        {
            App.Instance.Api.ErrorHandler(ex.ToString() + " occurred while attempting to load forgot password page", LogItemTypeEnum.General);
        }
        finally
        {
            // Runs on success and after a logged failure alike, so the spinner always stops.
            actLoading.IsRunning = false;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        Application.Current.MainPage.Navigation.PopModalAsync();
        // Returning true marks the back press as handled after the page pops itself.
        return true;
    }

    void Close_Clicked(object sender, EventArgs e)
    {
        //close the modalpage
        Application.Current.MainPage.Navigation.PopModalAsync();
    }

    async void Update_Clicked(object sender, EventArgs e)
    {
        DateTime dtm;
        DateTime dtmNow = DateTime.Now;

        if (DateTime.TryParse(mDelay.UTCTime, out dtm))
        {
            dtm = dtm.ToLocalTime();
            // Seconds are dropped from both times so the difference is whole minutes: 15:40 minus
            // 13:05:50 would otherwise give 2 h 34 min 10 s instead of 2 h 35 min.
            dtm = new DateTime(dtm.Year, dtm.Month, dtm.Day, dtm.Hour, dtm.Minute, 0, 0);
            dtmNow = new DateTime(dtmNow.Year, dtmNow.Month, dtmNow.Day, dtmNow.Hour, dtmNow.Minute, 0, 0);
            TimeSpan tsDuration = dtm.Subtract(dtmNow);
            // Only the hours and minutes components are kept; with an end at 15:40 and now 13:05
            // this gives Hours 2 and Minutes 35. Clearing UTCTime makes LoadPage show the inactive
            // layout with these values preselected.
            mDelay.Hours = tsDuration.Hours;
            mDelay.Minutes = tsDuration.Minutes;
            mDelay.UTCTime = null;
            LoadPage(mDelay);
            lblDelayTitle.IsVisible = true;
        }

    }

    /// <summary>
    /// The length chosen in the pickers and the end time it makes from now.
    /// </summary>
    string DelayText()
    {
        // The indices are the hours and minutes themselves; indices 1 and 30 give "1 h 30 min,
        // until" the time 90 minutes from now.
        TimeSpan tsDuration = new TimeSpan(cmbHours.SelectedIndex, cmbMinutes.SelectedIndex, 0);
        return tsDuration.Hours + " h " + tsDuration.Minutes + " min, until " + DateTime.Now.Add(tsDuration).ToString("dd MMM HH:mm");
    }

    void Delay_SelectedIndexChanged(object sender, EventArgs e)
    {
        lblDelay.Text = DelayText();
    }

    async void Suspend_Clicked(object sender, EventArgs e)
    {
        if (await MessageBox.YesNoPrompt("Suspend Alarms", "SVR alarms will be suspended for " + DelayText() + ". Continue?"))
        {
            mDelay.Hours = cmbHours.SelectedIndex;
            mDelay.Minutes = cmbMinutes.SelectedIndex;
            // Only on success is the record fetched again by AssetID, so the page shows the end
            // time the server stored.
            if (await App.Instance.Api.SvrApi.UpdateSVRAlarmDelay(mDelay))
            {
                SVRSuspend sus = await App.Instance.Api.SvrApi.GetSVRAlarmDelay(mDelay.AssetID);
                LoadPage(sus);
            }
        }

    }

    async void Clear_Clicked(object sender, EventArgs e)
    {
        if (await MessageBox.YesNoPrompt("Resume Alarms", "SVR alarms will be resumed on this device. Continue?"))
        {
            mDelay.Hours = 0;
            mDelay.Minutes = 0;
            if (await App.Instance.Api.SvrApi.UpdateSVRAlarmDelay(mDelay))
            {
                // The record is not fetched again here; clearing UTCTime locally is enough for
                // LoadPage to show the inactive layout.
                mDelay.UTCTime = null;
                LoadPage(mDelay);
            }
        }
    }

}
