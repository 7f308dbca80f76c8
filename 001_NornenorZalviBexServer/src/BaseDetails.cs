/*
 * Holds the Tags shared by app and driver details and bases equality, hashing and the quoted
 * display string on them.
 */
using System;

namespace Nornenor.ZalviBex.Server
{
    public class BaseDetails
    {
        public Tags Tags;

        /// <summary>
        /// True only when obj is an AppDetails with equal Tags, so a DriverDetails argument
        /// compares unequal here.
        /// </summary>
        public override bool Equals(object obj)
        {
            var appDetails = obj as AppDetails;

            return appDetails != null && this.Tags.Equals(appDetails.Tags);
        }

        public override int GetHashCode()
        {
            return this.Tags.GetHashCode();
        }

        public virtual string ToStringSeparateWithApostrophe()
        {
            return this.Tags.ToStringSeparateWithApostrophe();
        }
    }
}
