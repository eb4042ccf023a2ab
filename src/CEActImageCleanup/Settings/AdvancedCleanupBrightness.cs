namespace CEActImageCleanup.Settings
{
    /// <summary>
    /// Brightness equalisation of the advanced cleanup: Off leaves the image, Automatic evens out uneven brightness.
    /// </summary>
    public enum AdvancedCleanupBrightness
    {
        Off = 0,
        Automatic = 1
    }
}
