/*
 * A hidden panel that serves three kinds of question: an OK message, a Yes/No question and a
 * pick-from-list question. The constructor builds one control tree, and each public mode method
 * shows only the parts it needs, sets the text and then awaits a TaskCompletionSource made by
 * WaitForFlag or WaitForListItem. The button, list and close handlers complete that source, which
 * resumes the awaiting caller with the answer. Show and YesNoPrompt share mTCSFlag, and
 * MultiPrompt uses mTCSItem. Each wait replaces the shared source, so only one question should be
 * open at a time.
 */
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Commissioning.Models
{
    public delegate void MessageBoxResult(bool YesNo);
    public delegate void MessageBoxResultItem(int Item);

    public class CMMessageBox : Frame
    {
        private Grid mTitleGrid;
        private Label mTitle;
        private Label mContent;
        private Button mOK;
        private Button mYes;
        private Button mNo;
        private StackLayout mPromptStack;
        /// <summary>
        /// This is the list last passed to MultiPrompt, and the reference itself is kept.
        /// Prompt_Clicked maps a tapped button's text back to an index in this list.
        /// </summary>
        private List<string> mPrompts;
        /// <summary>
        /// Each WaitForFlag or WaitForListItem call replaces these sources, so the handlers always
        /// complete the latest question.
        /// </summary>
        private TaskCompletionSource<bool> mTCSFlag;
        private TaskCompletionSource<int> mTCSItem;

        public CMMessageBox()
        {
            // The whole title row, including the close icon, is hidden when a mode method gets an
            // empty title.
            mTitleGrid = new Grid() { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Start };
            mTitle = new Label()
            {
                HorizontalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
                VerticalOptions = LayoutOptions.Fill,
                VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center
            };
            mContent = new Label() { Padding = new Thickness(5, 0, 5, 0) };
            // Yes sits at the left and No at the right, while OK and the list stack span both
            // columns of the same row. Only the mode methods' visibility settings keep these parts
            // from showing together.
            mOK = new Button() { Text = "OK", WidthRequest = 100, HeightRequest = 36, HorizontalOptions = LayoutOptions.Center, CornerRadius = 10 };
            mYes = new Button() { Text = "Yes", WidthRequest = 100, HeightRequest = 36, HorizontalOptions = LayoutOptions.Start, CornerRadius = 10 };
            mNo = new Button() { Text = "No", WidthRequest = 100, HeightRequest = 36, HorizontalOptions = LayoutOptions.End, CornerRadius = 10 };
            mPromptStack = new StackLayout() { Padding = new Thickness(0, 10, 0, 0) };
            StackLayout lMain = new StackLayout();
            lMain.SetDynamicResource(BackgroundColorProperty, "BackgroundColor");
            var lButtonContainer = new Grid()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(5, 0, 5, 0)
            };
            lMain.SetDynamicResource(BackgroundColorProperty, "BackgroundColor");

            var lClose = new Label() { Text = "\uF057", FontFamily = "FontAwesome", FontSize = 24, HorizontalOptions = LayoutOptions.Fill, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center, VerticalOptions = LayoutOptions.Fill, VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center };
            var closeTap = new Microsoft.Maui.Controls.TapGestureRecognizer();
            // The box starts hidden, and only Show, YesNoPrompt or MultiPrompt make it visible.
            this.IsVisible = false;
            this.HorizontalOptions = LayoutOptions.Center;
            this.VerticalOptions = LayoutOptions.Center;
            this.Padding = new Thickness(0, 0, 0, 0);
            this.FlowDirection = FlowDirection.LeftToRight;
            this.CornerRadius = 10;
            this.BorderColor = Color.FromHex("DFDFDF");
            this.WidthRequest = 250;

            mTitle.SetDynamicResource(StyleProperty, "MessageBoxTitle");
            mContent.SetDynamicResource(StyleProperty, "MessageBoxContent");

            mOK.SetDynamicResource(BackgroundColorProperty, "Button");
            mOK.SetDynamicResource(Button.TextColorProperty, "ButtonText");
            mOK.Clicked += OK_Clicked;

            mNo.SetDynamicResource(BackgroundColorProperty, "Button");
            mNo.SetDynamicResource(Button.TextColorProperty, "ButtonText");
            mNo.Clicked += No_Clicked;

            mYes.SetDynamicResource(BackgroundColorProperty, "Button");
            mYes.SetDynamicResource(Button.TextColorProperty, "ButtonText");
            mYes.Clicked += Yes_Clicked;

            lButtonContainer.Children.Add(mYes);
            lButtonContainer.Children.Add(mNo);
            Grid.SetColumn(mNo, 1);

            lButtonContainer.Children.Add(mOK);
            Grid.SetColumnSpan(mOK, 2);

            lButtonContainer.Children.Add(mPromptStack);
            Grid.SetColumnSpan(mPromptStack, 2);

            // The star column takes the rest of the width after the 40-unit icon column. For
            // example, in the 250-wide frame the first column gets 210.
            mTitleGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
            mTitleGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(40) });

            closeTap.Tapped += Close_Tapped;
            lClose.GestureRecognizers.Add(closeTap);

            mTitleGrid.Children.Add(mTitle);
            // Because the title spans both columns, its centred text is centred over the full
            // width, and the close icon overlays the right 40 units.
            Grid.SetColumnSpan(mTitle, 2);
            mTitleGrid.Children.Add(lClose);
            Grid.SetColumn(lClose, 1);

            lMain.Children.Add(mTitleGrid);
            lMain.Children.Add(mContent);
            lMain.Children.Add(lButtonContainer);
            this.Content = lMain;
        }

        /// <summary>
        /// The close icon finishes whichever mode is showing. An OK box is hidden and its Show
        /// answers false. A Yes/No box answers false, and a list answers -1.
        /// </summary>
        private void Close_Tapped(object sender, EventArgs e)
        {
            // The mode is found from which buttons are visible. OK is checked first, because Show
            // hides Yes, and MultiPrompt hides both OK and Yes before the list check is reached.
            if (mOK.IsVisible)
            {
                this.IsVisible = false;
                mTCSFlag.SetResult(false);
            }
            else if (mYes.IsVisible)
            {
                // The box is not hidden here, because YesNoPrompt hides it itself after its await
                // resumes.
                mTCSFlag.SetResult(false);
            }
            else if (mPromptStack.IsVisible)
            {
                // MultiPrompt hides the box and clears mTCSItem once this result arrives.
                mTCSItem.SetResult(-1);
            }
        }

        private void OK_Clicked(object sender, EventArgs e)
        {
            // SetResult throws if the source has already completed, so a second tap on the same
            // question will throw. The box is hidden first: the awaiting caller resumes inside
            // SetResult and may show its next question.
            this.IsVisible = false;
            mTCSFlag.SetResult(true);
        }

        private void Yes_Clicked(object sender, EventArgs e)
        {
            // YesNoPrompt hides the box after the await resumes, so no hiding is needed here.
            mTCSFlag.SetResult(true);
        }

        private void No_Clicked(object sender, EventArgs e)
        {
            mTCSFlag.SetResult(false);
        }

        /// <summary>
        /// Returns true once OK is pressed, false when the close icon is tapped. The box hides
        /// itself in OK_Clicked and Close_Tapped, not here.
        /// </summary>
        public async Task<bool> Show(string Title, string Content)
        {
            // Any buttons or list left visible by a previous mode are hidden, so only OK shows,
            // and Close_Tapped then takes the OK branch.
            mTitleGrid.IsVisible = !string.IsNullOrEmpty(Title);
            mYes.IsVisible = false;
            mNo.IsVisible = false;
            mPromptStack.IsVisible = false;
            mOK.IsVisible = true;
            mTitle.Text = Title;
            mContent.Text = Content;
            mContent.IsVisible = !string.IsNullOrEmpty(Content);
            this.IsVisible = true;
            return await WaitForFlag();
        }

        public async Task<bool> YesNoPrompt(string Title, string Content)
        {
            mTitleGrid.IsVisible = !string.IsNullOrEmpty(Title);            
            mOK.IsVisible = false;
            mPromptStack.IsVisible = false;
            mYes.IsVisible = true;
            mNo.IsVisible = true;
            mTitle.Text = Title;
            mContent.Text = Content;
            mContent.IsVisible = !string.IsNullOrEmpty(Content);
            this.IsVisible = true;
            // The answer is true from Yes and false from No or the close icon.
            bool Result = await WaitForFlag();
            this.IsVisible = false;
            return Result;
        }

        public async Task<int> MultiPrompt(string Question, List<string> Prompts, string Selected = null)
        {
            // When Prompts is null, -1 is returned at once and nothing is shown.
            int valueToReturn = -1;
            if (Prompts != null)
            {
                mPrompts = Prompts;

                mPromptStack.IsVisible = true;
                // The previous list's buttons are removed, so only this call's prompts can be
                // tapped.
                mPromptStack.Children.Clear();
                Button BuildButton;
                foreach (var prompt in mPrompts)
                {
                    BuildButton = new Button() { Text = prompt };
                    // The entry matching Selected by string equality is highlighted, and the rest
                    // use the "InverseColor" style.
                    if (Selected != null && Selected == prompt)
                    {
                        BuildButton.SetDynamicResource(BackgroundColorProperty, "HighlightColor");
                        BuildButton.SetDynamicResource(Button.TextColorProperty, "LightColor");
                    }
                    else
                    {
                        BuildButton.SetDynamicResource(StyleProperty, "InverseColor");
                    }
                    BuildButton.Clicked += Prompt_Clicked;
                    mPromptStack.Children.Add(BuildButton);
                }
                mOK.IsVisible = false;
                mYes.IsVisible = false;
                mNo.IsVisible = false;
                mTitle.Text = Question;
                mTitleGrid.IsVisible = true;
                mContent.IsVisible = false;
                this.IsVisible = true;
                valueToReturn = await WaitForListItem();
                this.IsVisible = false;
                // With the source cleared, a later CancelPrompt does nothing until the next list
                // is shown.
                mTCSItem = null;
            }

            return valueToReturn;
        }

        private void Prompt_Clicked(object sender, EventArgs e)
        {
            Button lButton = null;
            int Selected = -1;
            if (sender is Button)
            {
                lButton = (Button)sender;
            }
            if (lButton != null)
            {
                // FindIndex returns the first entry with matching text. For example, with
                // ["A","B","A"], tapping either "A" gives 0. A sender that is not a Button gives
                // -1.
                Selected = mPrompts.FindIndex(x => x == lButton.Text);
            }
            mTCSItem.SetResult(Selected);                        
        }

        private void CancelPrompt_Clicked(object sender, EventArgs e)
        {
            mTCSItem.SetResult(-1);
        }

        /// <summary>
        /// Completes an open list question with -1, so MultiPrompt resumes and hides the box. Any
        /// exception, such as when the source has already completed, is swallowed.
        /// </summary>
        public void CancelPrompt()
        {
            try
            {
                if (mTCSItem != null)
                {
                    mTCSItem.SetResult(-1);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A fresh source is made on every call, and the returned task finishes only when a handler
        /// calls SetResult on it.
        /// </summary>
        public Task<bool> WaitForFlag()
        {
            mTCSFlag = new TaskCompletionSource<bool>();
            return mTCSFlag.Task;
        }

        public Task<int> WaitForListItem()
        {
            mTCSItem = new TaskCompletionSource<int>();
            return mTCSItem.Task;
        }
    }
}
