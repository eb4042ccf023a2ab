/*
 * Whether text already in a file is used, ignored, or decided automatically.
 */
namespace CEActRecognition.Settings
{
    public enum PreferExistingTextLogic
    {
        Auto,
        IgnoreExistingText,
        UseExistingText,
        AutoOnGenerated
    }
}
