/*
 * Records one fence breach, with entry and exit times and their street addresses held as strings.
 */
namespace TeltaBex
{
    public class FenceBreach
	{
		public int DBID { get; set; }
		public string Name { get; set; }
		public string FenceName { get; set; }
		public string Entry { get; set; }
		public string Exit { get; set; }
		public string StreetAddressEntry { get; set; }
		public string StreetAddressExit { get; set; }
	}
}
