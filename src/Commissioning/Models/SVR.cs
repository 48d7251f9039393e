/*
 * Data models for SVR requests, test records and device status, serialised with Newtonsoft.Json.
 * Photo byte arrays and their Base64 views are marked JsonIgnore, so JSON carries only the photo
 * Guid strings and the other plain fields. SVRRequestModel.Asset resolves AssetID against the
 * app's current device list on each read. SVRTestObject holds the TestList that CMSVRTest draws as
 * rows and updates.
 */
using TeltaBex;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Commissioning.Models
{
    public class SVRRequestResult
    {
        public bool SubmittedOK { get; set; }
        public string Message { get; set; }
        public string databaseId { get; set; }        
    }

    public class SVRRequestObj
    {
        public string string1 { get; set; }
        public string string2 { get; set; }
        public string GUID { get; set; }
        public bool Full { get; set; }
        public int AssetID { get; set; }
        public string RequestId { get; set; }
        public int PhotoType { get; set; }
        public string Base64 { get; set; }
        public int PhotoIdx { get; set; }
        public SVRSuspend DelaySettings { get; set; }

        public double Lat { get; set; }
        public double Lon { get; set; }

        public string CRN { get; set; }

        public string Authority { get; set; }

        public int PrimaryContact { get; set; }

    }
    public class SVRViableDevices
    {
        public string IMEI { get; set; }
        public string Name { get; set; }
        public int AssetID { get; set; }
        public string CurrentAlertTime { get; set; }
        public string ActiveExpires { get; set; }
        public SVRStatus Status { get; set; }
        public string StatusTxt { get; set; }
        public string StatusDesc { get; set; }
        public string StatusColor { get; set; }
        /// <summary>
        /// The text is null when CurrentAlertTime is null or empty. Otherwise a value X gives
        /// "Alert date: X".
        /// </summary>
        public string AlertText
        {
            get
            {
                string Result = null;
                if(!string.IsNullOrEmpty(this.CurrentAlertTime))
                {
                    Result = "Alert date: " + (this.CurrentAlertTime);
                } 
                return Result;
            }
        }
        
    }

    public class SVRRequestModel
    {
        public SVRRequestModel()
        {            
        }

        public bool CorrectToMyKnowledge { get; set; }
        public bool ReadyForApproval { get; set; }
        public string CompletedBy { get; set; }
        public string SignatureGuid { get; set; }
        public string InstallationCompletedBy { get; set; }
        public bool EngineerInstall { get; set; }
        public int SVRTypeRowID { get; set; }
        public string InsuranceCompany { get; set; }
        public SVRTestObject TestRecord { get; set; }
        public string Id { get; set; }
        public string GUID { get; set; }
        public SVRTypes tType { get; set; }
        public int AssetID { get; set; }
        public bool Pending { get; set; }
        public string VehicleReg { get; set; }
        public string VehicleMake { get; set; }
        public string VehicleModel { get; set; }
        public string VehicleVIN { get; set; }
        public string VehicleColor { get; set; }
        public string InstallPhoto1Base64Guid { get; set; }
        public string InstallPhoto2Base64Guid { get; set; }
        public string InstallPhoto3Base64Guid { get; set; }
        public string InstallPhoto4Base64Guid { get; set; }
        public string InstallPhoto5Base64Guid { get; set; }
        public string RegPhoto2Base64Guid { get; set; }
        public string RegPhoto1Base64Guid { get; set; }

        [JsonIgnore]
        public Byte[] RegPhoto1 { get; set; }

        /// <summary>
        /// This property converts to and from RegPhoto1 on every access. Setting null clears the
        /// bytes, and a string that is not valid Base64 makes Convert.FromBase64String throw a
        /// FormatException, leaving RegPhoto1 unchanged.
        /// </summary>
        [JsonIgnore]
        public string RegPhoto1Base64
        {
            get
            {
                if (RegPhoto1 == null)
                {
                    return null;
                }
                else
                {
                    return Convert.ToBase64String(RegPhoto1);
                }
            }
            set
            {
                if (value != null)
                {
                    RegPhoto1 = Convert.FromBase64String(value);
                }
                else
                {
                    RegPhoto1 = null;
                }
            }
        }

        [JsonIgnore]
        public Byte[] RegPhoto2 { get; set; }

        /// <summary>
        /// This works the same way as RegPhoto1Base64, backed by RegPhoto2 and also left out of
        /// JSON.
        /// </summary>
        [JsonIgnore]
        public string RegPhoto2Base64
        {
            get
            {
                if (RegPhoto2 == null)
                {
                    return null;
                }
                else
                {
                    return Convert.ToBase64String(RegPhoto2);
                }
            }
            set
            {
                if (value != null)
                {
                    RegPhoto2 = Convert.FromBase64String(value);
                }
                else
                {
                    RegPhoto2 = null;
                }
            }
        }

        public bool InitialForm { get; set; }

        [JsonIgnore]
        public Byte[] InstallPhoto1 { get; set; }

        [JsonIgnore]
        public Byte[] InstallPhoto2 { get; set; }

        [JsonIgnore]
        public Byte[] InstallPhoto3 { get; set; }

        [JsonIgnore]
        public Byte[] InstallPhoto4 { get; set; }

        [JsonIgnore]
        public Byte[] InstallPhoto5 { get; set; }
        /// <summary>
        /// CustomerInfo starts as an empty Address, so a newly created model never holds null here.
        /// </summary>
        public Address CustomerInfo { get; set; } = new Address();
        public string Contact1Name { get; set; }
        public string Contact1Phone1 { get; set; }
        public string Contact1Phone2 { get; set; }
        public string Contact1Email { get; set; }
        public string Contact2Name { get; set; }
        public string Contact2Phone1 { get; set; }
        public string Contact2Phone2 { get; set; }
        public string Contact2Email { get; set; }
        public string Contact3Name { get; set; }
        public string Contact3Phone1 { get; set; }
        public string Contact3Phone2 { get; set; }
        public string Contact3Email { get; set; }        

        /// <summary>
        /// Asset scans App.Instance.Api.Devices on every read and returns the first device whose
        /// dbID equals AssetID. It returns null when none match, and it is excluded from JSON.
        /// </summary>
        [JsonIgnore]
        public CMDevice Asset
        {
            get
            {
                foreach (var item in App.Instance.Api.Devices)
                {
                    if (item.dbID == this.AssetID)
                    {
                        return item;
                    }
                }
                return null;
            }
        }    
        
        public SVRSignatureModel SignatureSubmit { get; set; }
    }        

    public class SVRTestReqObj
    {
        public string GUID { get; set; }
        public int dbId { get; set; }
        public string SVRTestID { get; set; }
        public bool Create { get; set; }
        public int SVRTypeRowID { get; set; }
        public SVRTypes tType { get; set; }
        /// <summary>
        /// Completed is local state only: it is neither written nor read by the JSON serialiser.
        /// </summary>
        [JsonIgnore]
        public bool Completed { get; set; }
    }

    public class SVRTestObject
    {	
        public string Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime CompletedAt { get; set; }
        public bool Completed { get; set; }
        /// <summary>
        /// SVRID and Message default to empty strings rather than null.
        /// </summary>
        public string SVRID { get; set; } = "";
        public string Message { get; set; } = "";
        public SVRTypes tType { get; set; }
        public SVRTestCurrentStatus CurrentData { get; set; }
        /// <summary>
        /// TestList starts empty, so CMSVRTest builds no rows from a new object.
        /// </summary>
        public List<SVRTestObj> TestList { get; set; } = new List<SVRTestObj>();       
    }

    
}
