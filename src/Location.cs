/*
 * A latitude and longitude pair in double precision.
 */
namespace TeltaBex
{
    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        
    }
}
