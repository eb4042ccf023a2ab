/*
 * Kinds of recognition a step can perform; Ocr is the default zero.
 */
namespace CEActRecognition.Settings
{
    public enum RecognitionTypes
    {
        Ocr,
        Omr,
        Icr,
        Barcode
    }
}
