/*
 * Describes a Bluetooth link (enabled flag, MAC, pin) and the named command sets for its start,
 * user and end phases.
 */
using System.Collections.Generic;

namespace TeltaBex
{
    public class BTInfo
    {
        public bool Enabled    { get; set; }
        public string MAC      { get; set; }
        public string Pin      { get; set; }
        /// <summary>
        /// Each list starts empty, so a new BTInfo can be enumerated or added to without a null
        /// check.
        /// </summary>
        public List<CommandSet> StartCommands         { get; set; } = new List<CommandSet>();
        public List<CommandSet> UserCommands { get; set; } = new List<CommandSet>();
        public List<CommandSet> EndCommands           { get; set; } = new List<CommandSet>();
    }

    public class CommandSet
    {
        public string CommandName { get; set; }
        public string CommandStart { get; set; }
        public string CommandEnd { get; set; }
        public int Time { get; set; }
    }
}
