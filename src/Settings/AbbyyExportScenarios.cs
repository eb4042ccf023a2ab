/*
 * Export presets that trade output size, speed and quality against one another.
 */
namespace CEActRecognition.Settings
{
    public enum AbbyyExportScenarios
    {
        MinSize,
        Balanced,
        MaxSpeed,
        MaxQuality
    }
}
