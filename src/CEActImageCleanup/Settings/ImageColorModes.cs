namespace CEActImageCleanup.Settings
{
    /// <summary>
    /// Colour mode of exported page images.
    /// </summary>
    public enum ImageColorModes
    {
        BlackWhite,
        GrayScale,
        Color
    }
}
