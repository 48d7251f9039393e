/*
 * Pairs a session id with the time of last connection.
 */
using System;

namespace TeltaBex
{
    public class Session
    {
        public string Session_ID { get; set; }
        public DateTime LastConnect { get; set; }
    }
}
