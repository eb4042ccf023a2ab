namespace CEActImageCleanup.Settings
{
    /// <summary>
    /// Special value of CleanupAdvancedSettings.RemoveGarbage: Auto leaves garbage removal to the engine;
    /// a value above 0 removes specks of up to that many pixels, 0 removes none.
    /// </summary>
    public static class RemoveGarbage
    {
        public const int Auto = -1;
    }
}
