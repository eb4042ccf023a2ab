/*
 * Color image compression choices for PDF export; Zip has the explicit value 5.
 */
namespace CEActRecognition.Settings
{
    public enum AbbyyColorPictureFormats
    {
        Auto,
        Jpeg2000,
        Jpeg,
        Lzw,
        Zip = 5
    }
}
