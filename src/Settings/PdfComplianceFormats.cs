/*
 * PDF/A conformance level for output, or None for plain PDF.
 */
namespace CEActRecognition.Settings
{
    public enum PdfComplianceFormats
    {
        None,
        PDF_A_1A,
        PDF_A_1B,
        PDF_A_2A,
        PDF_A_2U,
        PDF_A_3A,
        PDF_A_3U
    }
}
