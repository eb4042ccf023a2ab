/*
 * Whether MRC compression is off, always used, or chosen automatically.
 */
namespace CEActRecognition.Settings
{
    public enum AbbyyMrcModes
    {
        Disabled,
        Always,
        Auto
    }
}
