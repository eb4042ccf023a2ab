/*
 * Expected print quality of barcodes, from Good, which is zero, down to Poor.
 */
namespace CEActRecognition.Settings
{
    public enum BarcodeQualities
    {
        Good,
        Normal,
        Poor
    }
}
