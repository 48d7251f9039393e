/*
 * Carries a success flag and message text as a plain settable pair.
 */
namespace TeltaBex
{
    public class AlertMessageModel
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
