namespace TeltaBex
{
    /// <summary>
    /// A popup asking for a line of text, as IEntryPopupLoader shows it.
    /// </summary>
    public class EntryPopup
    {
    }
}
