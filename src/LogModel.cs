namespace TeltaBex
{
    /// <summary>
    /// One line of the error or call log.
    /// </summary>
    public class LogModel
    {
        public LogItemTypeEnum LogType { get; set; }
        public string LoggedAt { get; set; }
        public string Message { get; set; }
    }
}
