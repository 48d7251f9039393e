/*
 * Holds the state the app keeps for a signed-in account: the security result, session identifiers,
 * unit and language choices, feature flags, and a large set of display strings. It also holds
 * per-device settings and the alert contact layout. Some feature flags are stored as bits packed
 * into two integer settings words and read back through computed properties. Several collections
 * are left null until assigned, while DeviceSettings starts with an empty alert contact list.
 */
using System.Collections.Generic;
using TeltaBex.Models;

namespace TeltaBex
{
    /// <summary>
    /// Plain data holder with one constructor default; only the two packed settings integers drive
    /// computed members.
    /// </summary>
    public class AccountObj
    {


        public UserObj SecurityResult { get; set; }

        public int AccountOwnerSysSettings { get; set; }
        /// <summary>
        /// Read-only and recomputed on each read from bit 30 of AccountCustomSettings; for example
        /// 0x40000001 gives true and 0x00000001 gives false.
        /// </summary>
        public bool IsEngineerLogin { get { return (AccountCustomSettings & 0x40000000) > 0; } }
        /// <summary>
        /// Tests bit 2 (value 4) of AccountCustomSettings2, so 6 gives true and 3 gives false;
        /// setting the integer is the only way to change it.
        /// </summary>
        public bool isSVREnabled { get { return (AccountCustomSettings2 & 0x00000004) > 0; } }
        /// <summary>
        /// Starts true, unlike the other bool properties here, which default to false.
        /// </summary>
        public bool FencesEnabled { get; set; } = true;
        public int AccountCustomSettings2 { get; set; }
        /// <summary>
        /// Changing these integers silently changes IsEngineerLogin and isSVREnabled, so overwrite
        /// them as whole words, not piecemeal.
        /// </summary>
        public int AccountCustomSettings { get; set; }
        public BLESettings BLE { get; set; }

        /// <summary>
        /// Nullable, so an unset credit count stays distinct from a count of zero.
        /// </summary>
        public int? SMSCredits { get; set; }
        public string SessionGUID { get; set; }
        public string mSessionGUID { get; set; }

        public bool ShowReplayJourneys { get; set; }
        public bool ShowStartAlerts { get; set; }
        public bool ShowVehicleReports { get; set; }
        public bool EnableDeviceResponseScreen { get; set; }
        public int AccountID { get; set; }
        public int MasterAccountID { get; set; }
        public string SessionID { get; set; }
        /// <summary>
        /// These four settings are nullable enums; null means no choice has been stored rather than
        /// the enum's first value.
        /// </summary>
        public Language? Lang { get; set; }
        public DisanceUnits? DistanceUnits { get; set; }
        public SpeedUnits? SpeedUnits { get; set; }
        public DateFormat? DateFormat { get; set; }
        public string TrackingPanelUrl { get; set; }
        public bool AdminEnabled { get; set; }
        public bool ShowOtherAppUsers { get; set; }


        /// <summary>
        /// AdminEnabled is the only value the constructor sets; every other bool stays false unless
        /// it has its own initializer.
        /// </summary>
        public AccountObj()
        {
            AdminEnabled = true;
        }
        /// <summary>
        /// No initializer, so Groups is null until assigned and callers must check before
        /// enumerating.
        /// </summary>
        public List<CMGroup> Groups { get; set; }

        /// <summary>
        /// From here the string properties have no defaults and are null until filled in.
        /// </summary>
        public string SearchText { get; set; }
        public string AccountSettingsText { get; set; }
        public string LogoutText { get; set; }
        public string SettingsText { get; set; }
        public string DeviceSettingsText { get; set; }
        public string NameText { get; set; }
        public string DSTText { get; set; }
        public string LowBattTxt { get; set; }
        public string NotesTxt { get; set; }
        public string AlertCont1Text { get; set; }
        public string AlertCont2Text { get; set; }
        public string AlertCont3Text { get; set; }
        public string SaveText { get; set; }
        public string CommandHeaderText { get; set; }
        public string SendCommandText { get; set; }
        public string ContactText { get; set; }
        public string AllText { get; set; }
        public string StSpText { get; set; }
        public string UnitSpeedText { get; set; }
        public string DateFormatText { get; set; }
        public string FailToComText { get; set; }
        public string AccountSettingsSavedText { get; set; }
        public string CommandPasswordIncorrectText { get; set; }
        
        public string CommandSentText { get; set; }
        public string SelectCommandText { get; set; }
        public string TimeZoneNumberText { get; set; }
        public string OKText { get; set; }
        public string DevSettingsSavedText { get; set; }
        public string AutoArmNoChangeText { get; set; }
        public string ArmWaitText { get; set; }
        public string TimeOutText { get; set; }
        public string FailedSaveDevText { get; set; }
        public string FailedSaveAccText { get; set; }
        public string TimeZoneText { get; set; }
        public string LangChangeText { get; set; }
        public string OnText { get; set; }
        public string OffText { get; set; }
        public string DMYText { get; set; }
        public string MDYText { get; set; }
        public string ConfirmDisarm { get; set; }
        public string ConfirmArm { get; set; }
        public string Yes { get; set; }
        public string No { get; set; }
        public string EnterContactPlaceholder { get; set; }
        public string ChangePassword { get; set; }
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmPassword { get; set; }
        public string TheNewandOldMatch { get; set; }
        public string FailedToChangePassword { get; set; }
        public string PasswordChangedSuccessfully { get; set; }
        public string PasswordPlaceholder { get; set; }

        public string DriverNameText { get; set; }
        public string OdometerText { get; set; }
        public string CommConnected { get; set; }
        public string AccountName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseServerIcons { get; set; }

        
    }

    /// <summary>
    /// Holds one optional colour string for a device and nothing else.
    /// </summary>
    public class DeviceSettingsAuxSettings
    {
        public string HistPolyColor { get; set; }
        public DeviceSettingsAuxSettings() { }

    }

    /// <summary>
    /// Per-device configuration; nullable numbers let an unset limit or offset differ from zero.
    /// </summary>
    public class DeviceSettings
    {

        public DeviceSettingsAuxSettings AuxSettings { get; set; }
        /// <summary>
        /// Defaults to true, while the separate UnpluggedAlerts flag below defaults to false; the
        /// two are independent properties.
        /// </summary>
        public bool EnableUnpluggedAlerts { get; set; } = true;
        /// <summary>
        /// Starting AlertContacts as an empty list lets callers add entries without a null check,
        /// though the setter can still replace it with null.
        /// </summary>
        public DeviceSettings()
        {
            this.AlertContacts = new List<AlertContacts>();
        }
        public string Name { get; set; }
        public int? MaxSpeedMPH { get; set; }
        public int? LowBatteryUnit { get; set; }
        public bool UnpluggedAlerts { get; set; }
        public bool CanConfig { get; set; }
        public string Driver { get; set; }
        public double? Odometer { get; set; }

        /// <summary>
        /// GroupID has no initializer and is null until assigned.
        /// </summary>
        public List<int> GroupID { get; set; }
        public string Notes { get; set; }
        public string IconName { get; set; }
        public int? IconInt { get; set; }

        public int? LowBatteryPct { get; set; }
        public double? LowBatteryVolt { get; set; }
        public List<AlertContacts> AlertContacts { get; set; }

        public double? TimeOffset { get; set; }
        public bool? DSTEnabled { get; set; }
        public bool BTConfig { get; set; }

    }
    /// <summary>
    /// Pairs five text values with five visibility flags and holds three contacts, each with its
    /// own settings object; those objects are not created here and stay null until assigned.
    /// </summary>
    public class AlertContacts
    {
        public string Tex1 { get; set; }
        public string Tex2 { get; set; }
        public string Tex3 { get; set; }
        public string Tex4 { get; set; }
        public string Tex5 { get; set; }
        public bool Vis1 { get; set; }
        public bool Vis2 { get; set; }
        public bool Vis3 { get; set; }
        public bool Vis4 { get; set; }
        public bool Vis5 { get; set; }
        public string Contact1 { get; set; }
        public string Contact2 { get; set; }
        public string Contact3 { get; set; }
        public AlertContactSettings SettingsC1 { get; set; }
        public AlertContactSettings SettingsC2 { get; set; }
        public AlertContactSettings SettingsC3 { get; set; }
    }
    /// <summary>
    /// Five independent flags, all false on a new instance.
    /// </summary>
    public class AlertContactSettings
    {
        public bool Set1 { get; set; }
        public bool Set2 { get; set; }
        public bool Set3 { get; set; }
        public bool Set4 { get; set; }
        public bool Set5 { get; set; }
    }
}
