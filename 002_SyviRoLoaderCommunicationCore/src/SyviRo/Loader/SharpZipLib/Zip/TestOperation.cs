/*
 * Enumerates the stages an archive test reports, from Initialising to Complete.
 */
namespace SyviRo.Loader.SharpZipLib.Zip
{
    public enum TestOperation
    {
        Initialising,
        EntryHeader,

        EntryData,

        EntryComplete,

        MiscellaneousTests,

        Complete,
    }
}
