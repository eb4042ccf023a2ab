/*
 * How recognized text and page image are combined in PDF output.
 */
namespace CEActRecognition.Settings
{
    public enum AbbyyExportModes
    {
        ImageOnly,
        ImageOnText,
        TextOnImage,
        TextOnly,
        TextWithPictures
    }
}
