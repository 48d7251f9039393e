/*
 * Holds the app's saved settings and login list as plain properties, which StorageModel writes to
 * and reads from a JSON file through Newtonsoft.Json. A missing or unreadable file yields a new
 * CacheModel, so the initializers below are the defaults a fresh install sees. LoginDetails is one
 * saved credential set, with a display name built from its fields.
 */
using TeltaBex.Models;

namespace TeltaBex
{
    public class CacheModel
    {
        /// <summary>
        /// Defaults to true, so a model built without stored data starts with this flag on.
        /// </summary>
        public bool isHTTPs { get; set; } = true;
        public bool isDevSrv { get; set; }
        public DateTime? LastBattOptCheck { get; set; }
        /// <summary>
        /// Computed on each read and has no setter, so it is never restored from JSON. It is true
        /// when static advertising is on, or when rolling advertising is on and LastBLEDevSelected
        /// is not zero. Example: AdvertiseRolling true, LastBLEDevSelected 0, AdvertiseStatic false
        /// gives false.
        /// </summary>
        public bool EnableBleBeacon => (AdvertiseRolling && LastBLESettings.LastBLEDevSelected != 0) || AdvertiseStatic;

        /// <summary>
        /// Initialized to a new instance so that EnableBleBeacon can read LastBLEDevSelected on a
        /// freshly built model.
        /// </summary>
        public BLESettings LastBLESettings { get; set; }= new BLESettings();
        public bool AdvertiseStatic { get; set; }
        public bool AdvertiseRolling { get; set; }
        /// <summary>
        /// Nullable, so it has three states: null is distinct from false.
        /// </summary>
        public bool? EnableBiometrics { get;set; }
        public bool Satellite { get; set; }
        public bool Traffic { get; set; }
        public bool Route { get; set; }
        public bool Debug { get; set; }
        /// <summary>
        /// Starts as FollowOn unless stored data says otherwise.
        /// </summary>
        public FollowEnum Follow { get; set; } = FollowEnum.FollowOn;
        public bool AccountVisible { get; set; } = true;
        public bool ShowFencesOnMap { get; set; }
        public int PushSettings { get; set; }
        public PushSettingsModel? Push { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new model can be enumerated and added to straight away.
        /// </summary>
        public List<LoginDetails> Logins { get; set; } = new List<LoginDetails>();
        public AccountObj? Account { get; set; }

        public string? ApiUrl { get; set; }
        public string? UID { get; set; }
        public int MapIconZoom { get; set; }

        public bool AppSettings { get; set;}


        /// <summary>
        /// Time to use for a API request
        /// </summary>
        public double Timeout { get; set; }
        /// <summary>
        /// Should we download EngineerData
        /// </summary>
        public bool EngineerData { get; set; }

        /// <summary>
        /// Should we automatically refresh the History list once its been downloaded
        /// </summary>
        public bool AutoRefreshResponses { get; set; }
        /// <summary>
        /// Should we automatically login to the server
        /// </summary>
        public bool AutoLogin { get; set; }
        public bool GetMinStreamQuality { get; set; }
    }

    public class LoginDetails
    {
        public LoginDetails() { }
        /// <summary>
        /// Assigns the arguments in order: account, user, password.
        /// </summary>
        public LoginDetails(string Account, string User, string Pwd)
        {
            AccountName = Account;
            Username = User;
            Password= Pwd;
        }
        /// <summary>
        /// Colour string that defaults to white, "#FFFFFF".
        /// </summary>
        public string TColor { get; set; } = "#FFFFFF";
        public string ViewName
        {
            get
            {
                // A username containing '@' is shown alone. Otherwise the account and user are
                // joined with " / ". Example: AccountName "A1" and Username "bob" give "A1 / bob",
                // while "bob@x" gives "bob@x".
                if (!string.IsNullOrEmpty(Username) && Username.Contains("@")) 
                {
                    return Username;
                }
                // A null AccountName or Username interpolates as empty, so a null Username gives
                // "A1 / ".
                return $"{AccountName} / {Username}";

            }
        }
        public string? AccountName { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }

        public override string ToString()
        {
            // Returns only AccountName, which may be null.
            return AccountName;
        }
    }
}
