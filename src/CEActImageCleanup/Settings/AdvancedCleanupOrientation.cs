namespace CEActImageCleanup.Settings
{
    /// <summary>
    /// Page orientation correction of the advanced (engine-side) cleanup.
    /// Optional leaves it to the loaded engine profile; Automatic always turns pages upright.
    /// </summary>
    public enum AdvancedCleanupOrientation
    {
        Optional = 0,
        Automatic = 1
    }
}
