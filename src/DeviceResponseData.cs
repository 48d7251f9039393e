/*
 * Holds one device response entry whose Status integer packs sent and delivered flags into bits.
 */
using Newtonsoft.Json;
using System;

namespace TeltaBex
{
    public class DeviceResponseData
    {
        public string DateTime { get; set; }
        public string Data { get; set; }
        public int Status { get; set; }

        /// <summary>
        /// Bit 0 of Status; JsonIgnore keeps this derived value out of serialized JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsSent { get { return (Status & 1) == 1; } }

        /// <summary>
        /// Bit 1 of Status, independent of bit 0: Status 2 means delivered but not sent, and 3 sets
        /// both.
        /// </summary>
        [JsonIgnore]
        public bool IsDelivered { get { return (Status & 2) == 2; } }
    }
}
