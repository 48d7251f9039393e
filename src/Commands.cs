/*
 * Describes one command entry with its level, id and name, visible by default.
 */
namespace TeltaBex
{
    public class Commands
    {
        public int cLevel { get; set; }
        public int CommandID { get; set; }
        public string CommandName { get; set; }
        public bool isVisible { get; set; } = true;
    }
}
