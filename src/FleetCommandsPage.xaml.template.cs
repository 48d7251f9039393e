/*
 * Builds the item template for a list of fleet commands: each item is a rounded, gray-bordered
 * frame holding a label bound to the item's CommandName and hidden when isVisible is false. Its
 * background switches between Normal and Selected visual states, whose colors come from resource
 * keys looked up first in the page's resources, then in the application's.
 */
#nullable disable
namespace TeltaBex;

public partial class FleetCommandsPage : ContentPage
{
    private DataTemplate CreateCommandItemTemplate()
    {
        return new DataTemplate(() =>
        {
            // InputTransparent makes taps pass through the frame instead of being handled by it.
            var frame = new Frame
            {
                InputTransparent = true,
                Padding = new Thickness(10),
                Margin = new Thickness(5),
                BorderColor = Colors.Gray,
                HasShadow = false,
                CornerRadius = 10f
            };

            // The group and state names match those MAUI's visual state manager applies on
            // selection changes.
            var commonStates = new VisualStateGroup { Name = "CommonStates" };
            commonStates.States.Add(CreateCommandState("Normal", "CommandColor"));
            commonStates.States.Add(CreateCommandState("Selected", "CommandColorSel"));
            VisualStateManager.GetVisualStateGroups(frame).Add(commonStates);

            var layout = new StackLayout();
            // A hidden command hides the whole frame, its border and padding with it.
            frame.SetBinding(VisualElement.IsVisibleProperty, "isVisible");

            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, "CommandName");
            nameLabel.FontSize = 20;
            layout.Children.Add(nameLabel);

            frame.Content = layout;
            return frame;
        });
    }

    private VisualState CreateCommandState(string name, string backgroundKey)
    {
        var state = new VisualState { Name = name };
        // The color is resolved once per created item, so later resource changes don't reach
        // existing states.
        state.Setters.Add(new Setter
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = FindResource(backgroundKey)
        });
        state.Setters.Add(new Setter
        {
            Property = Microsoft.Maui.Controls.Frame.BorderColorProperty,
            Value = Colors.Gray
        });
        return state;
    }

    private object FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // The application dictionary is indexed directly, so a key found in neither place fails
        // here instead of returning null.
        return Application.Current.Resources[key];
    }
}
