/*
 * Builds in code the view for one journey row: a Frame holding a three-column, three-row Grid with
 * start and end icons, times and addresses bound to the row's item, plus a thin separator line.
 * Every color comes from FindResource, which searches the parent values given to the constructor
 * and then the application's resources, and throws if the key is in neither. A visual state group
 * switches the frame's background between a Normal color and a Selected color. All resource
 * lookups happen inside LoadDataTemplate, so the parents must be supplied before it runs.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace TeltaBex
{
	public partial class FleetHistoryPage : ContentPage
	{
		private sealed partial class JourneyRowTemplate
		{
			/// <summary>
			/// Only entries that are VisualElements are searched. Any other entry is skipped, and
			/// an empty array sends every lookup straight to the application.
			/// </summary>
			private readonly object[] parentValues;

			/// <summary>
			/// The row looks its resources up in these, nearest first, then in the application.
			/// </summary>
			public JourneyRowTemplate(params object[] ParentValues)
			{
				parentValues = ParentValues;
			}

			/// <summary>
			/// Each call builds a new element tree. The bindings set no Source, so they resolve
			/// against whatever BindingContext the row receives. A missing resource key throws
			/// here, when the row is built.
			/// </summary>
			internal object LoadDataTemplate()
			{
				Frame frame = new Frame
				{
					InputTransparent = true,
					CornerRadius = 0f,
					Padding = new Thickness(0.0)
				};
				frame.SetValue(Microsoft.Maui.Controls.Frame.BorderColorProperty, FindResource("BackgroundColor"));
				frame.SetValue(VisualElement.BackgroundColorProperty, FindResource("ListBackground"));

				// Keep the state names as they are: the list sets these names on its items, so
				// renaming them would stop the selection highlight.
				VisualStateGroup commonStates = new VisualStateGroup
				{
					Name = "CommonStates"
				};
				VisualState normalState = new VisualState
				{
					Name = "Normal"
				};
				// While Normal is active, this setter replaces the ListBackground color set on the
				// frame above.
				normalState.Setters.Add(new Setter
				{
					Property = VisualElement.BackgroundColorProperty,
					Value = FindResource("CommandColor")
				});
				commonStates.States.Add(normalState);
				VisualState selectedState = new VisualState
				{
					Name = "Selected"
				};
				selectedState.Setters.Add(new Setter
				{
					Property = VisualElement.BackgroundColorProperty,
					Value = FindResource("CommandColorSel")
				});
				commonStates.States.Add(selectedState);
				VisualStateManager.GetVisualStateGroups(frame).Add(commonStates);

				// The grid paints ListBackground over its whole area, so the frame's state color
				// shows only in the 5-unit side margins.
				Grid grid = new Grid
				{
					Margin = new Thickness(5.0, 0.0, 5.0, 0.0),
					RowSpacing = 1.0
				};
				grid.SetValue(VisualElement.BackgroundColorProperty, FindResource("ListBackground"));
				// The first two columns are fixed and the star column takes the rest. For example,
				// in a row 300 wide the margins leave 290, so the address column gets 290 - 20 -
				// 40 = 230.
				grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(20.0)));
				grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(40.0)));
				grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(6.0, GridUnitType.Star)));
				grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
				grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
				// The third row is only 3 high and holds the separator line.
				grid.RowDefinitions.Add(new RowDefinition(new GridLength(3.0)));

				// A 16-unit icon centered in the 20-unit column leaves 2 units on each side.
				Image originIcon = new Image
				{
					WidthRequest = 16.0,
					HeightRequest = 16.0,
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Center
				};
				Grid.SetColumn(originIcon, 0);
				Grid.SetRow(originIcon, 0);
				// OneWay means the row follows changes the item reports but never writes back to
				// it.
				originIcon.SetBinding(Image.SourceProperty, new Binding("StartImage", BindingMode.OneWay));
				grid.Children.Add(originIcon);

				Label beginningDetailTime = new Label
				{
					FontSize = 14.0,
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Center
				};
				Grid.SetColumn(beginningDetailTime, 1);
				Grid.SetRow(beginningDetailTime, 0);
				beginningDetailTime.SetBinding(Label.TextProperty, new Binding("StartTime", BindingMode.OneWay));
				grid.Children.Add(beginningDetailTime);

				Label beginningDetail = new Label
				{
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Center
				};
				Grid.SetColumn(beginningDetail, 2);
				Grid.SetRow(beginningDetail, 0);
				beginningDetail.SetBinding(Label.TextProperty, new Binding("StartAddress", BindingMode.OneWay));
				grid.Children.Add(beginningDetail);

				Image endingIcon = new Image
				{
					WidthRequest = 16.0,
					HeightRequest = 16.0,
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Center
				};
				Grid.SetColumn(endingIcon, 0);
				Grid.SetRow(endingIcon, 1);
				endingIcon.SetBinding(Image.SourceProperty, new Binding("EndImage", BindingMode.OneWay));
				grid.Children.Add(endingIcon);

				Label endingDetailTime = new Label
				{
					FontSize = 14.0,
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Center
				};
				Grid.SetColumn(endingDetailTime, 1);
				Grid.SetRow(endingDetailTime, 1);
				endingDetailTime.SetBinding(Label.TextProperty, new Binding("EndTime", BindingMode.OneWay));
				grid.Children.Add(endingDetailTime);

				Label endingDetail = new Label
				{
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Center
				};
				Grid.SetColumn(endingDetail, 2);
				Grid.SetRow(endingDetail, 1);
				endingDetail.SetBinding(Label.TextProperty, new Binding("EndAddress", BindingMode.OneWay));
				grid.Children.Add(endingDetail);

				BoxView bottomBorder = new BoxView
				{
					HeightRequest = 1.0,
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Center
				};
				Grid.SetColumn(bottomBorder, 0);
				Grid.SetRow(bottomBorder, 2);
				// The line spans all three columns, so it runs under the icons too.
				Grid.SetColumnSpan(bottomBorder, 3);
				bottomBorder.SetValue(VisualElement.BackgroundColorProperty, FindResource("BackgroundColor"));
				grid.Children.Add(bottomBorder);

				frame.Content = grid;
				return frame;
			}

			private object FindResource(string key)
			{
				foreach (object parent in parentValues)
				{
					// The first match in parentValues wins, so a nearer key shadows the same key
					// further out and in the application.
					if (parent is VisualElement provider && provider.Resources.TryGetValue(key, out object value))
					{
						return value;
					}
				}
				// If there is no current Application, that lookup is skipped and the method goes
				// straight to the throw.
				if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out object appValue))
				{
					return appValue;
				}
				throw new KeyNotFoundException($"StaticResource not found for key {key}");
			}
		}
	}
}
