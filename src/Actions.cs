/*
 * Names the three actions: make a text PDF, read text, read barcodes.
 */
namespace CEActRecognition
{
    public enum Actions
    {
        CreateTextPdf,
        GetOcr,
        GetBarcode
    }
}
