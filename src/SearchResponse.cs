/*
 * Holds one search result: a source code, coordinates, address, success flag and raw response
 * text.
 */
namespace TeltaBex
{
    public class SearchResponse
    {
        public int Source { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public string Address { get; set; }
        public bool Success { get; set; }
        public string ResponseData { get; set; }
    }
}
