/*
 * Shows the commands available for the selected device, lets the user filter them by name, and
 * sends the chosen one through App.Instance.Api. LoadPage sets up the list once from the
 * constructor and decides which send buttons and whether the response area appear. When the
 * response area is on, Refresh reloads the device's replies, either on demand or from a
 * five-second timer started by AutoRefresh. The fields mLoading, mLoaded and mRefreshing are
 * shared between the load step, the toggle handler, the timer callback and the Appearing and
 * Disappearing handlers, and they decide when the timer may start, keep running or stop.
 */
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeltaBex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FleetCommandsPage : ContentPage
    {
        /// <summary>
        /// Stays true until LoadPage has finished setting up the response area, so the toggle
        /// handler ignores the switch being set from the cache during load. In the branch without a
        /// response area it is never cleared.
        /// </summary>
        bool mLoading = true;
        /// <summary>
        /// True while the page is on screen. It starts true because a newly built page is about to
        /// appear, and the timer callback reads it to decide whether to keep refreshing.
        /// </summary>
        bool mLoaded = true;
        /// <summary>True while an auto-refresh timer runs.</summary>
        bool mRefreshing;

        public FleetCommandsPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            // LoadPage is async void, so the constructor returns at its first await and the rest
            // of the set-up finishes later, possibly after Appearing has already run.
            LoadPage();
        }

        private async void LoadPage()
        {
            TapGestureRecognizer tap = new TapGestureRecognizer();
            AccountObj lAccount = App.Instance.Api.CurrentLogin;

            try
            {
                Loading.IsRunning = true;
                lvwCommands.SelectionChanged += LvwCommands_SelectionChanged;
                lvwCommands.ItemTemplate = CreateCommandItemTemplate();
                if (await App.Instance.Api.GetDeviceCommands())
                {
                    lvwCommands.ItemsSource = App.Instance.Api.ActiveCommands;
                }
                // Bit 1024 of AccountCustomSettings2, or engineer data in the cache, selects the
                // SMS and data-link buttons instead of the single message button. For example,
                // 1030 & 1024 gives 1024, which is above zero, so the first set is shown.
                if ((lAccount.AccountCustomSettings2 & 1024) > 0 || App.Instance.Api.Cache.EngineerData)
                {
                    btnSaveSMS.IsVisible = true;
                    btnSaveDataLink.IsVisible = true;
                    btnSaveMsg.IsVisible = false;
                }
                else
                {
                    btnSaveMsg.IsVisible = true;
                    btnSaveDataLink.IsVisible = false;
                    btnSaveSMS.IsVisible = false;
                }
                searchBar.TextChanged += SearchBar_TextChanged;

                if (App.Instance.Api.Cache.EngineerData || App.Instance.Api.CurrentLogin.EnableDeviceResponseScreen)
                {
                    tap = new TapGestureRecognizer();
                    tap.Tapped += Responses_Tapped;
                    lblResponses.GestureRecognizers.Add(tap);
                    // Row 2 holds the response area. A star height lets it share the leftover
                    // space, and the else branch collapses it to zero.
                    MainGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                    if (App.Instance.Api.SelectedDevice.ShowTachoSerialCheck)
                    {
                        // Row 1 of ResponseBody holds the tacho check, 50 units high when the
                        // device asks for it and 0 otherwise.
                        ResponseBody.RowDefinitions[1].Height = new GridLength(50, GridUnitType.Absolute);
                        TachoGrid.IsVisible = true;
                    }
                    else
                    {
                        ResponseBody.RowDefinitions[1].Height = new GridLength(00, GridUnitType.Absolute);
                        TachoGrid.IsVisible = false; 
                    }
                    ResponseGrid.IsVisible = true;
                    RefreshStack.IsVisible = true;
                    btnResponse.IsVisible = true;
                    // Setting IsToggled from the cache may raise the toggle event. Because
                    // mLoading is still true at this point, ChkAutoRefresh_Toggled does not write
                    // the value straight back to storage.
                    chkAutoRefresh.IsToggled = App.Instance.Api.Cache.AutoRefreshResponses;
                    btnRefresh.IsVisible = !chkAutoRefresh.IsToggled;
                    Refresh();
                    // AutoRefresh checks mRefreshing, so if Appearing has already started a timer,
                    // this call does not add a second one.
                    AutoRefresh();
                    mLoading = false;
                }
                else
                {
                    MainGrid.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Absolute);
                    ResponseGrid.IsVisible = false;
                }
                lblTitle.Text = lAccount.CommandHeaderText;
                // The SMS credit count, when known, replaces the header text. For example, 12
                // credits gives "Commands (12 SMS Credits)".
                if (App.Instance.Api.Account.SMSCredits != null)
                {
                    lblTitle.Text = "Commands (" + App.Instance.Api.Account.SMSCredits.Value.ToString() + " SMS Credits)";
                }
                else
                {
                    lblTitle.Text = "Commands";
                }
            }
            catch (Exception ex)
            {
                ErrorHandler(ex.Message + " occurred while attempting to load commands");
            }
            finally
            {
                Loading.IsRunning = false;
            }
        }

        /// <summary>
        /// Filters the list by a case-insensitive substring of CommandName. For example, "eng"
        /// keeps both "Engine Off" and "Stop engine".
        /// </summary>
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clears the selection first so that a send cannot act on an item the new filter
            // hides.
            lvwCommands.SelectedItem = null;
            lvwCommands.ItemsSource = null;
            string lSearch = searchBar.Text;
            List<Commands> lFilteredCommands = new List<Commands>();

            if (string.IsNullOrEmpty(lSearch))
            {
                lvwCommands.ItemsSource = App.Instance.Api.ActiveCommands;
                return;
            }

            // If ActiveCommands is null, i < null is false, the loop never runs and an empty list
            // is shown.
            for (int i = 0; i < App.Instance.Api.ActiveCommands?.Count; i++)
            {
                if (App.Instance.Api.ActiveCommands[i].CommandName.Contains(lSearch, StringComparison.OrdinalIgnoreCase))
                {
                    lFilteredCommands.Add(App.Instance.Api.ActiveCommands[i]);
                }
            }
            lvwCommands.ItemsSource = lFilteredCommands;
        }


        private void LvwCommands_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Uses RefreshStack.IsVisible as the collapsed or expanded state. Collapsing leaves a
        /// 50-unit row for the header, and expanding gives the row a star height again.
        /// </summary>
        private void Responses_Tapped(object sender, EventArgs e)
        {
            if (RefreshStack.IsVisible)
            {
                MainGrid.RowDefinitions[2].Height = new GridLength(50, GridUnitType.Absolute);
                RefreshStack.IsVisible = false;
                ResponseBody.IsVisible = false;
            }
            else
            {
                MainGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                RefreshStack.IsVisible = true;
                ResponseBody.IsVisible = true;
            }
        }

        private async void Refresh()
        {
            try
            {
                actResponses.IsRunning = true;
                // Any exception from the fetch is ignored here, and the spinner is still stopped
                // in finally.
                if (await App.Instance.Api.GetCommandsResponse())
                {
                    // Clearing ItemsSource first makes the list rebind even when the API hands
                    // back the same collection object.
                    lvwResponses.ItemsSource = null;
                    lvwResponses.ItemsSource = App.Instance.Api.ActiveCommandResponses;
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                actResponses.IsRunning = false;
            }
        }

        /// <summary>
        /// A call while the toggle is on starts a 5-second timer, unless one still runs. The timer
        /// ends on its own once the page disappears or the toggle is turned off.
        /// </summary>
        private void AutoRefresh()
        {
            if (chkAutoRefresh.IsToggled && !mRefreshing)
            {
                mRefreshing = true;
                Device.StartTimer(TimeSpan.FromSeconds(5), () =>
                {
                    if (mLoaded)
                    {
                        Refresh();
                    }
                    // Returning false stops the timer. Storing the result in mRefreshing clears
                    // the flag at that moment, so a later AutoRefresh can start a new timer. If
                    // the toggle is turned off and on again within five seconds, the old timer is
                    // still running and mRefreshing is true, so no second timer starts.
                    return mRefreshing = mLoaded && chkAutoRefresh.IsToggled;
                });
            }
        }

        private async void ChkAutoRefresh_Toggled(object sender, ToggledEventArgs e)
        {
            try
            {
                // While loading, this skips saving and restarting. After load, it saves the new
                // choice and then lets AutoRefresh start a timer when the switch is on. The manual
                // refresh button is shown only while auto-refresh is off.
                if (!mLoading)
                {
                    App.Instance.Api.Cache.AutoRefreshResponses = chkAutoRefresh.IsToggled;
                    await App.Instance.Api.Storage.SaveToStorage();
                    AutoRefresh();
                    btnRefresh.IsVisible = !chkAutoRefresh.IsToggled;
                }

            }
            catch (Exception ex)
            {
                ErrorHandler(ex.Message);
            }
        }

        private void ErrorHandler(string Message)
        {

            // The alert title is fixed, and the OK text comes from the current login.
            Application.Current.MainPage.DisplayAlert("Failed to Send Command", Message, App.Instance.Api.CurrentLogin.OKText);
        }

        private async void Back_Tapped(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// Sends the selected command with -1 as the third argument. Unlike the other two send
        /// handlers, it shows the server's own message when the send fails.
        /// </summary>
        private async void btnSave2_Clicked(object sender, EventArgs e)
        {
            CMResult lResult;
            Commands lCommand = null;
            AccountObj lAccount;
            try
            {
                Loading.IsRunning = true;
                Loading.IsVisible = true;
                lAccount = App.Instance.Api.CurrentLogin;
                if (lAccount != null)
                {
                    // Only a Commands item counts as a selection. Without one, the account's
                    // prompt is shown as a toast and nothing is sent.
                    if (lvwCommands.SelectedItem is Commands)
                    {
                        lCommand = (Commands)lvwCommands.SelectedItem;
                    }
                }

                if (null == lCommand)
                {
                    await App.MakeToast(lAccount.SelectCommandText, ToastDuration.Long);
                    return;
                }
                lResult = await App.Instance.Api.SendCommand(App.Instance.Api.SelectedDevice, lCommand.CommandID, -1);
                // Credits are copied to the account only when the result carries them, so a result
                // without a count keeps the previous title value.
                if (lResult.SMSCredits != null)
                {
                    App.Instance.Api.Account.SMSCredits = lResult.SMSCredits.Value;
                }
                if (App.Instance.Api.Account.SMSCredits != null)
                {
                    lblTitle.Text = "Commands (" + App.Instance.Api.Account.SMSCredits.Value.ToString() + " SMS Credits)";
                }
                else
                {
                    lblTitle.Text = "Commands";
                }

                // Stops the spinner before the toast is awaited. The finally block stops and hides
                // it again on every exit, including the early return.
                Loading.IsRunning = false;
                if (lResult.Success)
                {
                    await App.MakeToast(lAccount.CommandSentText, ToastDuration.Long);
                }
                else
                {
                    await App.MakeToast(lResult.Message, ToastDuration.Long);
                }
            }

            catch (Exception ex)
            {
                await App.MakeToast(ex.Message + " occurred while attempting to send command", ToastDuration.Long);
            }
            finally
            {
                Loading.IsRunning = false;
                Loading.IsVisible = false;
            }
        }

        /// <summary>
        /// Same flow as btnSave2_Clicked but passes 0, and on failure it shows a fixed message
        /// instead of the server's.
        /// </summary>
        private async void btnSave1_Clicked(object sender, EventArgs e)
        {
            CMResult lResult;
            Commands lCommand = null;
            AccountObj lAccount;
            try
            {
                Loading.IsRunning = true;
                Loading.IsVisible = true;
                lAccount = App.Instance.Api.CurrentLogin;
                if (lAccount != null)
                {
                    if (lvwCommands.SelectedItem is Commands)
                    {
                        lCommand = (Commands)lvwCommands.SelectedItem;
                    }
                }

                if (null == lCommand)
                {
                    await App.MakeToast(lAccount.SelectCommandText, ToastDuration.Long);
                    return;
                }
                lResult = await App.Instance.Api.SendCommand(App.Instance.Api.SelectedDevice, lCommand.CommandID, 0);
                if (lResult.SMSCredits != null)
                {
                    App.Instance.Api.Account.SMSCredits = lResult.SMSCredits.Value;
                }
                if (App.Instance.Api.Account.SMSCredits != null)
                {
                    lblTitle.Text = "Commands (" + App.Instance.Api.Account.SMSCredits.Value.ToString() + " SMS Credits)";
                }
                else
                {
                    lblTitle.Text = "Commands";
                }

                Loading.IsRunning = false;
                if (lResult.Success)
                {
                    await App.MakeToast(lAccount.CommandSentText, ToastDuration.Long);
                }
                else
                {
                    await App.MakeToast("Failed to Send Command", ToastDuration.Long);
                }
            }

            catch (Exception)
            {
                await App.MakeToast("Failed to Send Command", ToastDuration.Long);
            }
            finally
            {
                Loading.IsRunning = false;
                Loading.IsVisible = false;
            }
        }

        /// <summary>
        /// Same flow again with 1 as the third argument and the same fixed failure message.
        /// </summary>
        private async void btnSave_Clicked(object sender, EventArgs e)
        {
            CMResult lResult;
            Commands lCommand = null;
            AccountObj lAccount;
            try
            {
                Loading.IsRunning = true;
                Loading.IsVisible = true;
                lAccount = App.Instance.Api.CurrentLogin;
                if (lAccount != null)
                {
                    if (lvwCommands.SelectedItem is Commands)
                    {
                        lCommand = (Commands)lvwCommands.SelectedItem;
                    }
                }

                if (null == lCommand)
                {
                    await App.MakeToast(lAccount.SelectCommandText, ToastDuration.Long);
                    return;
                }
                lResult = await App.Instance.Api.SendCommand(App.Instance.Api.SelectedDevice, lCommand.CommandID,1 );
                if (lResult.SMSCredits != null)
                {
                    App.Instance.Api.Account.SMSCredits = lResult.SMSCredits.Value;
                }
                if (App.Instance.Api.Account.SMSCredits != null)
                {
                    lblTitle.Text = "Commands (" + App.Instance.Api.Account.SMSCredits.Value.ToString() + " SMS Credits)";
                }
                else
                {
                    lblTitle.Text = "Commands";
                }

                Loading.IsRunning = false;
                if (lResult.Success)
                {
                    await App.MakeToast(lAccount.CommandSentText, ToastDuration.Long);
                }
                else
                {
                    await App.MakeToast("Failed to Send Command", ToastDuration.Long);
                }
            }

            catch (Exception)
            {
                await App.MakeToast("Failed to Send Command", ToastDuration.Long);
            }
            finally
            {
                Loading.IsRunning = false;
                Loading.IsVisible = false;
            }
        }

        private async void Tacho_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Passes the text box contents to TachoCheck unchanged and shows whatever string
                // comes back as a toast.
                string lResponse = await App.Instance.Api.TachoCheck(txtTacho.Text);
                await App.MakeToast(lResponse, ToastDuration.Long);
            }
            catch (Exception ex)
            {
                await App.MakeToast(ex.Message + " occurred while attempting the tacho check", ToastDuration.Long);
            }
        }

        private async void btnResponse_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Opens the response page modally, and any navigation error is ignored.
                FleetCommandsResponsePage lPage = new FleetCommandsResponsePage();
                await Navigation.PushModalAsync(lPage);
            }
            catch (Exception)
            {

            }
        }

        private void btnRefresh_Clicked(object sender, EventArgs e)
        {
            // Runs the same reload as the timer, and Refresh shows its own spinner while it works.
            Refresh();
        }

        /// <summary>
        /// The timer stops once it finds the page gone, so returning to the page starts it again
        /// while auto-refresh is on.
        /// </summary>
        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            mLoaded = true;
            AutoRefresh();
        }

        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
            // The timer is not stopped here. Its next tick sees mLoaded false, skips the refresh
            // and returns false. If the page comes back within five seconds, that same timer keeps
            // running.
            mLoaded = false;
        }
    }
}
