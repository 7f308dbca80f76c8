/*
 * Licence kinds; NONE comes first, so it is the type's default value.
 */
namespace Nornenor.ZalviBex.Server
{
    public enum LicenseType
    {
        NONE,
        FREEMIUM,
        PREMIUM,
        ENTERPRISE,
        TRIAL
    }
}
