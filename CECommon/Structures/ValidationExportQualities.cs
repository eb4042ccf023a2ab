namespace CECommon.Structures
{
    /// <summary>
    /// Quality of the validation images. Six values, each under the names of the code paths that write
    /// the images: 0 off; 1 colour, unscaled; 2 colour, scaled; 3 colour JPEG; 4 gray JPEG;
    /// 5 gray, unscaled. The OCR-profile path names its values Disabled, Optimal, TextOnly (2),
    /// Medium (3), Low (4) and ZoneLocationOnly, so that Medium and Low mean the same value as in the
    /// zone path and every value writes an image on every path.
    /// </summary>
    public enum ValidationExportQualities
    {
        Off = 0,
        Disabled = Off,
        None = Off,

        Color200DPI = 1,
        Optimal = Color200DPI,
        Highest = Color200DPI,
        VeryHigh = Color200DPI,

        Color90 = 2,
        NoCleanup = Color90,
        High = Color90,
        TextOnly = Color90,

        Color60 = 3,
        WhiteAndBlack = Color60,
        Medium = Color60,

        Gray90 = 4,
        Grayscale = Gray90,
        Low = Gray90,

        Bw300DPI = 5,
        ZoneLocationOnly = Bw300DPI,
        Minimum = Bw300DPI,
        VeryLow = Bw300DPI
    }
}
