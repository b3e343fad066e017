/*
 * Lists seven licence kinds, numbered 0 to 6 in the order declared.
 */
namespace SyviRo.Utils.Configuration
{
    public enum TaltatiaLicenceTypeEnum
    {
        DEMO = 0,
        PART = 1,
        DEV = 2,
        PROD = 3,
        TEST = 4,
        IMPL = 5,
        OTH = 6,
    }
}
