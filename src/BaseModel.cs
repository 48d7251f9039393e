namespace TeltaBex
{
    /// <summary>
    /// One choice in a settings list: the value sent to the server and the name shown.
    /// </summary>
    public class BaseModel
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }
}
