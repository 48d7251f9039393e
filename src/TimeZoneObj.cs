/*
 * Holds a time zone offset with daylight saving as an integer, not a bool.
 */
namespace TeltaBex
{
    public class TimeZoneObj
    {
        public double Offset { get; set; }
        public int DSTEnabled { get; set; }
    }
}
