/*
 * Reports whether a command send succeeded, with a message.
 */
namespace TeltaBex
{
    public class SendCommandObj
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
