/*
 * Holds the identity of an app or driver: five matched fields, plus an engine and older-version
 * and background flags that start as unknown, false and false. Equality and hashing use only the
 * five identity fields. IsMatchingTags compares these tags with a given set and treats the
 * argument's unknown fields as wildcards.
 */
using System;
namespace Nornenor.ZalviBex.Server
{
    public class Tags
    {

        /// <summary>
        /// The identity properties have public setters and feed Equals and GetHashCode, so changing
        /// one on an object held as a dictionary key leaves the object under its old hash.
        /// </summary>
        public string Name { get; set; }
        public string Platform { get; set; }
        public string PlatformVersion { get; set; }
        public string DeviceInstanceId { get; set; }
        public string GameEngine { get; set; }
        public string AppId { get; set; }
        public bool OlderVersion { get; set; }
        public bool IsInBackground { get; set; }

        public Tags(string name, string platform, string platformVersion, string deviceInstanceId, string appId)
        {
            this.Name = name;
            this.Platform = platform;
            this.PlatformVersion = platformVersion;
            this.DeviceInstanceId = deviceInstanceId;
            this.AppId = appId;
            this.OlderVersion = false;
            this.IsInBackground = false;
            this.GameEngine = "unknown";

        }
        public override string ToString()
        {
            return "Name: " + Name + ", Platform: " + Platform + ", Platform version: " + PlatformVersion + ", Device instance id: " + DeviceInstanceId + ", App id: " + AppId;
        }

        /// <summary>
        /// Example: name A, platform B, version C, device D and id E give 'A', 'B', 'C', 'D' and
        /// 'E'.
        /// </summary>
        public virtual string ToStringSeparateWithApostrophe()
        {
            return "'" + Name + "', '" + Platform + "', '" + PlatformVersion + "', '" + DeviceInstanceId + "' and '" + AppId + "'";
        }


        /// <summary>
        /// Compares the five identity fields ordinally and case-sensitively; GameEngine,
        /// OlderVersion and IsInBackground are ignored.
        /// </summary>
        public override bool Equals(Object obj)
        {
            var anotherTag = obj as Tags;
            if (anotherTag == null)
            {
                return false;
            }
            return this.Name == anotherTag.Name && this.Platform == anotherTag.Platform && this.PlatformVersion == anotherTag.PlatformVersion && this.DeviceInstanceId == anotherTag.DeviceInstanceId && this.AppId == anotherTag.AppId;
        }

        /// <summary>
        /// Built from the fields that Equals compares, so equal tags are one key in a dictionary or set.
        /// </summary>
        public override int GetHashCode()
        {
            return (Name + "\n" + Platform + "\n" + PlatformVersion + "\n" + DeviceInstanceId + "\n" + AppId).GetHashCode();
        }

        /// <summary>
        /// Each field of the argument other than unknown must fit. Name, platform and version must
        /// be a case-insensitive substring of this object's value; device id and app id must match
        /// exactly. Example: this name MyGame passes the argument name game, and an argument
        /// platform of unknown passes any platform.
        /// </summary>
        public bool IsMatchingTags(Tags appDetails)
        {
            if (!appDetails.Name.Equals("unknown") && !this.Name.ToLower().Contains(appDetails.Name.ToLower()))
            {
                return false;
            }
            if (!appDetails.Platform.Equals("unknown") && !this.Platform.ToLower().Contains(appDetails.Platform.ToLower()))
            {
                return false;
            }
            if (!appDetails.PlatformVersion.Equals("unknown") && !this.PlatformVersion.ToLower().Contains(appDetails.PlatformVersion.ToLower()))
            {
                return false;
            }
            if (!appDetails.DeviceInstanceId.Equals("unknown") && !this.DeviceInstanceId.Equals(appDetails.DeviceInstanceId))
            {
                return false;
            }
            if (!appDetails.AppId.Equals("unknown") && !this.AppId.Equals(appDetails.AppId))
            {
                return false;
            }
            return true;
        }

    }

}
