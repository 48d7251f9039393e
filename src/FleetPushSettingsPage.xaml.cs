/*
 * Builds a push-notification settings page with one row per entry in
 * App.Instance.Api.PushSettings.types, each showing a label and a switch set from that entry's bit
 * in the stored Value mask. Saving walks the rows in the same order, ORs together the bits of the
 * toggled switches, and sends that mask with the device name to SetPushSettings. On success it
 * assigns PushSettings to the cache's Push and saves storage, so the save step relies on the row
 * layout LoadPage built.
 */
using System;
using TeltaBex;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace TeltaBex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FleetPushSettingsPage : ContentPage
    {
        CacheModel mCachex;
        public FleetPushSettingsPage()
		{ 
			InitializeComponent ();
			// The navigation bar is hidden, so Back_Tapped is the way to leave this modal page.
			NavigationPage.SetHasNavigationBar(this, false);
			LoadPage();
		}


		private async void LoadPage()
		{
			TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
			var loginData = App.Instance.Api.CurrentLogin;

		    try
			{
				lblTitle.Text = "Push Settings";               
				btnSave.Text = loginData.SaveText;

				foreach(var push in App.Instance.Api.PushSettings.types)
				{
					var grid = new Grid();
                    grid.HeightRequest = 30;
					grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Absolute) });
					
					var label = new Label
					{
					    Text = push.Desc
					};

					var pushSwitch = new Switch
					{
						IsToggled = ((push.Bit & App.Instance.Api.PushSettings.Value) == push.Bit)
                    };

					grid.Children.Add(label);
					grid.Children.Add(pushSwitch);

					Grid.SetColumn(label, 0);
					Grid.SetColumn(pushSwitch, 1);

					PushStack.Children.Add(grid);
				}

				txtDevName.Text = App.Instance.Api.PushSettings.DevName;
			}

			catch(Exception e)
			{
			    // If an error occurs partway through, the rows already added stay on the page and
			    // the error goes to ErrorHandler.
			    App.Instance.Api.ErrorHandler(e.Message + " occurred while loading push settings", LogItemTypeEnum.General);
            }
		}

		private async void Back_Tapped(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        private async  void btnSave_Clicked(object sender, EventArgs e)
        {
            
            var loginData = App.Instance.Api.CurrentLogin;
            
            int lPushValue = 0;
            int lPushIndex = 0;

            // Rebuilds the mask from scratch. Each switch maps by position to types[lPushIndex],
            // so rows must keep the order and count LoadPage gave them, one switch per grid.
            foreach (var child in PushStack.Children)
            {
                
                // Every child of PushStack must be a Grid for this cast to work.
                foreach (var item in (child as Grid).Children)
                {                    
                    if (item is Switch)
                    {
                        if((item as Switch).IsToggled == true)
                        {
                            lPushValue |= App.Instance.Api.PushSettings.types[lPushIndex].Bit;
                        }

                        // The index advances only on switches, so labels never shift the mapping.
                        lPushIndex++;
                    }
                }
            }

			// For example, if the switches for Bit 1 and Bit 4 are on, the mask sent is 5.
			var result = await App.Instance.Api.SetPushSettings(lPushValue, txtDevName.Text);

            // A failed save shows no message and leaves the cache and storage unchanged.
            if (result)
			{
                await App.MakeToast("Settings Saved", ToastDuration.Long);
                App.Instance.Api.Cache.Push = App.Instance.Api.PushSettings;
                await App.Instance.Api.Storage.SaveToStorage();
            }
        }

        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
            
        }
    }
}
