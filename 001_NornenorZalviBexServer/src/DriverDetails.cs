/*
 * Describes a driver: five identity tags, its type, the id of the app it attached to, and a
 * DriverId generated anew on each construction.
 */
using System;

namespace Nornenor.ZalviBex.Server
{
    public class DriverDetails : BaseDetails
    {
        public string DriverType { get; set; }

        public string AppIdToWhichIsConnected { get; set; }

        public string DriverId { get; set; }

        public DriverDetails(string name, string platform, string platformVersion, string deviceInstanceId, string appId, string driverType)
        {
            this.Tags = new Tags(name, platform, platformVersion, deviceInstanceId, appId);
            this.DriverType = driverType;
            this.DriverId = UniqueNumberGenerator.GenerateUniqueId();
        }


        /// <summary>
        /// Compares only the tags and the type, so DriverId and the attached app id don't count.
        /// The inherited GetHashCode hashes the tags alone, which stays consistent with this.
        /// </summary>
        public override bool Equals(object obj)
        {
            var driverDetails = obj as DriverDetails;
            return driverDetails != null && this.Tags.Equals(driverDetails.Tags) && this.DriverType == driverDetails.DriverType;
        }

        public override string ToString()
        {
            return string.Format("{0}, Driver type: {1}", this.Tags, this.DriverType);

        }

        /// <summary>
        /// Declared without override, so it hides the base method: a call through a BaseDetails
        /// reference returns the tags-only string without the type suffix.
        /// </summary>
        public string ToStringSeparateWithApostrophe()
        {
            return this.Tags.ToStringSeparateWithApostrophe() + " and '" + this.DriverType + "'";

        }

    }
}
