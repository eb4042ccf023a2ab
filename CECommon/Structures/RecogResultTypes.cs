/*
 * Kinds of recognition result: OCR text, barcode, or zone.
 */
namespace CECommon.Structures
{
    public enum RecogResultTypes
    {
        Ocr = 0,
        Barcode,
        Zone
    }
}
