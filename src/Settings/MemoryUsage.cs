/*
 * Whether processing should favor disk or memory; PreferDisk is the default zero.
 */
namespace CEActRecognition.Settings
{
    public enum MemoryUsage
    {
        PreferDisk,
        PreferMemory
    }
}
