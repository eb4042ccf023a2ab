/*
 * Compression choices for black-and-white images in PDF export; Auto is zero.
 */
namespace CEActRecognition.Settings
{
    public enum AbbyyBwPictureFormats
    {
        Auto,
        CCITT4,
        JBIG2,
        JBIG2Lossless
    }
}
