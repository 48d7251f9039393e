namespace TeltaBex.Controls
{
    /// <summary>
    /// A date picker whose dialog can be opened from code, and which tells when its OK button is
    /// pressed, even for the date already shown.
    /// </summary>
    public class CustomDatePicker : DatePicker
    {
        public event EventHandler<DateChangedEventArgs> OkPressed;

        public void Open()
        {
            IsOpen = true;
        }

        /// <summary>
        /// The platform's dialog calls this when OK is pressed on a date.
        /// </summary>
        public void SendOkPressed(DateTime NewDate)
        {
            var lOld = Date ?? NewDate;
            Date = NewDate;
            IsOpen = false;
            OkPressed?.Invoke(this, new DateChangedEventArgs(lOld, NewDate));
        }
    }
}
