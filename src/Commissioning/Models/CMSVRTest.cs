/*
 * Builds a vertical list of status rows, one for each entry in a test object's TestList. Each row
 * is a frame holding a running spinner and a hidden tick icon in the narrow column and the test
 * description in the wide column. The frame's BindingContext keeps the test item as it was when
 * the row was built. Update compares a later snapshot against these items by tType and switches a
 * row from spinner to tick when its test becomes completed.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using System;

namespace Commissioning.Models
{
    public class CMSVRTest: StackLayout
    {
        SVRTestObject mTest;

        public CMSVRTest(SVRTestObject Test)
        {
            mTest = Test;
            Grid lGrid;
            Frame lFrame;
            Label lSymbol;
            Label lText;
            ActivityIndicator lIndicator;
            object textColor = Colors.Black;
            // If the "Text" resource is missing, TryGetValue sets textColor to null, and the
            // (Color) casts below give a null colour.
            Application.Current.Resources.TryGetValue("Text", out textColor);
            foreach (var item in Test.TestList)
            {
                lFrame = new Frame();
                lFrame.CornerRadius = 10;
                lFrame.Padding = new Thickness(0);
                lFrame.BindingContext = item;
                
                lGrid = new Grid();
                lGrid.Margin = new Thickness(0);
                lGrid.HeightRequest = 60;
                // The star weights of 1 and 2 split the width one third to two thirds. For
                // example, a 300-wide row gives 100 to the icon and 200 to the text.
                lGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                lGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(2, GridUnitType.Star) });

                lIndicator = new ActivityIndicator() { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, IsRunning = true };
                lIndicator.SetDynamicResource(ActivityIndicator.ColorProperty, "HighlightColor");
                lSymbol = new Label() { Text = "\uF058", IsVisible = false, HorizontalOptions = LayoutOptions.Fill, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center, VerticalOptions = LayoutOptions.Fill, VerticalTextAlignment = TextAlignment.Center, FontSize = 32, FontFamily = "FontAwesome", TextColor = (Color)textColor };
                // The spinner is added first and the tick second, and Update relies on this order
                // when it reads Children[0] and Children[1].
                lGrid.Children.Add(lIndicator);
                lGrid.Children.Add(lSymbol);
                Grid.SetColumn(lIndicator, 0);
                Grid.SetColumn(lSymbol, 0);

                lText = new Label() { HorizontalOptions = LayoutOptions.Fill, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Start, VerticalOptions = LayoutOptions.Fill, VerticalTextAlignment = TextAlignment.Center, Text = item.Desc, FontSize = 14, TextColor = (Color)textColor };
                lGrid.Children.Add(lText);
                Grid.SetColumn(lText, 1);

                lFrame.Content = lGrid;
                this.Children.Add(lFrame);
            }
        }

        /// <summary>
        /// Update expects a separate snapshot. When Obj is the bound item itself, its Completed
        /// already equals lItem.Completed, so the row never changes. Any exception from the casts
        /// or from the layout is swallowed.
        /// </summary>
        public void Update(SVRTestObject Test)
        {
            try
            {
                SVRTestObj lItem;
                Grid lGrid;
                foreach (View item in this.Children)
                {
                    if (item.BindingContext is SVRTestObj && item.BindingContext != null)
                    {
                        lItem = (SVRTestObj)item.BindingContext;
                        foreach (var Obj in Test.TestList)
                        {
                            if(Obj.tType == lItem.tType)
                            {
                                // Every child is a Frame whose content is the Grid built in the
                                // constructor, which is why these casts hold.
                                lGrid = (Grid)((Frame)item).Content;
                                // The row switches only on a change from not completed to
                                // completed. Setting lItem.Completed also marks the original item
                                // bound in the constructor, so later updates leave the row alone.
                                if (Obj.Completed && !lItem.Completed)
                                {
                                    ((ActivityIndicator)lGrid.Children[0]).IsRunning = false;
                                    ((ActivityIndicator)lGrid.Children[0]).IsVisible = false;
                                    ((Label)lGrid.Children[1]).IsVisible = true;
                                    lItem.Completed = true;
                                }
                            }                            
                        }                        
                    }                    
                }
            }
            catch (Exception)
            {
            }
        }                          
    }
}
