/*
 * Holds the user and account details returned by a security check, including admin levels, map
 * key, display defaults and unit choices. Units and culture are plain integers here, while
 * AccountObj stores them as nullable enums.
 */
namespace TeltaBex
{
	public class UserObj
	{		
		public bool AccountHasMultiSubs { get; set; }
		public string AccountName { get; set; }
		public int MasterAccountID { get; set; }
		public int AccountsID { get; set; }
		public int? SMSCredits { get; set; }
		public string GoogleMapKey { get; set; }
        /// <summary>
        /// Owner starts as an empty string, not null, so it can be used as a string without a null
        /// check.
        /// </summary>
        public string Owner { get; set; } = "";
        /// <summary>
        /// IdleTimeoutEvent starts at 4 and IconScale at 0.75 when the server sends no value.
        /// </summary>
        public int IdleTimeoutEvent { get; set; } = 4;
        public int SystemView { get; set; }
		public double IconScale { get; set; } = 0.75;
		public double AccountTimeZone { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public bool SuperAdmin { get; set; }
		public bool SuperSuperAdmin { get; set; }
		public int UserLevel { get; set; }
		public int SecurityLevel { get; set; }
		public int OnlyShowActive { get; set; }
		public int OrderByDriver { get; set; }
        public int OwnerID { get; set; }
        public int SpeedUnits { get; set; }
        public int DistanceUnits { get; set; }
        public int Culture { get; set; }
    }

}
