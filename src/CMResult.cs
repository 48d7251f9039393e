namespace TeltaBex
{
    /// <summary>
    /// Outcome of a command sent to a device, with the SMS credits left when the server gives
    /// them.
    /// </summary>
    public class CMResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int? SMSCredits { get; set; }
    }
}
