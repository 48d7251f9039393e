/*
 * Describes a single alert entry with its database id, message type, time text, message and colour
 * string.
 */
namespace TeltaBex
{
    public class AlertObj
    {
        public int DBID { get; set; }
        public MessageType AlertType { get; set; }
        public string AlertTime { get; set; }
        public string Message { get; set; }
        public string Color { get; set; }
    }
}
