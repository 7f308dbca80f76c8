/*
 * Adds string extensions that compare dotted version numbers and test for major version 1, and
 * maps license types to display names.
 */
using System;
using System.Linq;
namespace Nornenor.ZalviBex.Server
{
    public static class UtilsMethods
    {
        /// <summary>
        /// Strips double quotes, splits on dots and compares segment by segment, treating missing
        /// segments as zero; returns true only when version1 is the greater. Examples: 2.0 against
        /// 1.9.9 gives true, 1.2 against 1.10 gives false, and 1.0 against 1 gives false. A
        /// non-numeric segment makes int.Parse throw.
        /// </summary>
        public static bool IsVersionOlder(this string version1, string version2)
        {
            version1 = version1.Replace("\"", "");
            version2 = version2.Replace("\"", "");

            int[] v1 = Array.ConvertAll(version1.Split('.'), int.Parse);
            int[] v2 = Array.ConvertAll(version2.Split('.'), int.Parse);

            for (int i = 0; i < Math.Max(v1.Length, v2.Length); i++)
            {
                int segment1 = i < v1.Length ? v1[i] : 0;
                int segment2 = i < v2.Length ? v2[i] : 0;

                if (segment1 < segment2)
                {
                    return false;
                }
                if (segment1 > segment2)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Parses only the first dot-separated part and does not throw: 1.4 and a quoted 1 give
        /// true, while 10.1, v1 and an empty string give false.
        /// </summary>
        public static bool IsMajorVersionOne(this string version)
        {
            version = version.Replace("\"", "");

            string[] parts = version.Split('.');
            int major;
            return parts.Length > 0 && int.TryParse(parts[0], out major) && major == 1;
        }

        /// <summary>
        /// Any value other than the three listed yields an empty string.
        /// </summary>
        public static string GetLicenseName(this LicenseType licenseType)
        {
            string licenseName = "";
            switch (licenseType)
            {
                case LicenseType.FREEMIUM:
                    licenseName = "Community";
                    break;
                case LicenseType.PREMIUM:
                    licenseName = "Pro";
                    break;
                case LicenseType.ENTERPRISE:
                    licenseName = "Enterprise";
                    break;
            }

            return licenseName;
        }
    }
}
