/*
 * Handles two taps on the fleet map page: one opens a modal page, and the other toggles an extras
 * drawer listing the selected device's filtered auxiliary data and sizes its scroll area. The
 * toggle handler disables its button and starts a spinner while it works, then restores both in a
 * finally block. Any exception is passed to the API's error handler.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Maps;
using MapPin = Microsoft.Maui.Controls.Maps.Pin;
using MapsPolyline = Microsoft.Maui.Controls.Maps.Polyline;
using System.Collections.Concurrent;
using CommunityToolkit.Maui.Converters;

using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics.Text;

using System;
using System.Net.Http;
using System.Net.Http.Json;

using Microsoft.Maui.Graphics;

namespace TeltaBex
{
    public partial class FleetMapPage : ContentPage
    {
        #region SVR_Click
        private async void BtnSVR_Clicked(object sender, EventArgs e)
        {
            // Each tap pushes a new modal page instance.
            await Navigation.PushModalAsync(new SVRHomePage());
        }


        #endregion


        #region ShowExtras_Clicked
        private async void ShowExtras_Clicked(object sender, EventArgs e)
        {

            try
            {
                // A tap that arrives while the image is disabled does nothing.
                if (imgExtras.IsEnabled)
                {



                    actLoading.IsRunning = true;

                    imgExtras.IsEnabled = false;

                    // Both the scroll area and the grid take their visibility from this flag, so
                    // they open and close together.
                    mDrawerOpen = !mDrawerOpen;

                    AuxScroll.IsVisible = mDrawerOpen;

                    var x = App.Instance.Api.SelectedDevice;

                    ExtrasGrid.IsVisible = mDrawerOpen;

                    System.Console.WriteLine("FilteredAuxDataInfo  Count " + App.Instance.Api.SelectedDevice.FilteredAuxDataInfo.Count.ToString());
                    System.Console.WriteLine("FilteredAuxDataInfo  Height " + AuxScroll.Height.ToString());

                    // The height is read after a forced layout. If it is under 70, a fixed height
                    // is chosen from the item count instead. The height starts at 73 and adds 42
                    // for each further two items, so 5 items give 157, and anything over 12 gives
                    // 325.
                    AuxScroll.ForceLayout();

                    if (AuxScroll.Height < 70)
                    {
                        if (App.Instance.Api.SelectedDevice.FilteredAuxDataInfo.Count <= 2)
                        {
                            AuxScroll.HeightRequest = 73;
                        }
                        else if (App.Instance.Api.SelectedDevice.FilteredAuxDataInfo.Count <= 4)
                        {
                            AuxScroll.HeightRequest = 115;
                        }

                        else if (App.Instance.Api.SelectedDevice.FilteredAuxDataInfo.Count <= 6)
                        {
                            AuxScroll.HeightRequest = 157;
                        }

                        else if (App.Instance.Api.SelectedDevice.FilteredAuxDataInfo.Count <= 8)
                        {
                            AuxScroll.HeightRequest = 199;
                        }
                        else if (App.Instance.Api.SelectedDevice.FilteredAuxDataInfo.Count <= 10)
                        {
                            AuxScroll.HeightRequest = 241;
                        }
                        else if (App.Instance.Api.SelectedDevice.FilteredAuxDataInfo.Count <= 12)
                        {
                            AuxScroll.HeightRequest = 283;
                        }
                        else
                        {
                            AuxScroll.HeightRequest = 325;
                        }
                    }
                    else
                    {
                        // -1 clears the explicit height request so the layout sizes the scroll
                        // area itself.
                        AuxScroll.HeightRequest = -1;
                    }



                }
            }
            catch (Exception x)
            {
                App.Instance.Api.ErrorHandler(x.Message + " occurred while attempting to show extras");
            }
            finally
            {


                // This runs after an error too, so the button always becomes usable again.
                actLoading.IsRunning = false;

                imgExtras.IsEnabled = true;


            }
        }
        #endregion

    }
}
