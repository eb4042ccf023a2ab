namespace CEActImageCleanup.Settings
{
    /// <summary>
    /// Special values of CleanupAdvancedSettings.CorrectResolution; any value above 0 is the resolution (dpi) to assume.
    /// </summary>
    public static class ResolutionCorrection
    {
        public const int DontCorrect = -1;
        public const int Auto = 0;
    }
}
