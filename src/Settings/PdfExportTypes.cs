/*
 * Selects the PDF export engine; Description labels are Standard and Advanced.
 */
using System;
using System.ComponentModel;

namespace CEActRecognition.Settings
{
    [Serializable]
    public enum PdfExportTypes
    {
        [Description("Standard")]
        Standard,
        [Description("Advanced")]
        Abbyy
    }
}
