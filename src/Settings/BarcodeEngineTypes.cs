/*
 * Selects the barcode engine; Description holds each member's display label.
 */
using System.ComponentModel;

namespace CEActRecognition.Settings
{
    public enum BarcodeEngineTypes
    {
        [Description("Standard engine")]
        Aspose,
        [Description("Advanced engine")]
        Abbyy
    }
}
