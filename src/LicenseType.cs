/*
 * Licence levels numbered from zero in declared order, so NONE is the default.
 */
namespace Nornenor.AltTester.Server
{
    public enum LicenseType
    {
        NONE,
        FREEMIUM,
        PREMIUM,
        ENTERPRISE
    }
}
