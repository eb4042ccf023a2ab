/*
 * Standard PDF export variant. It maps the shared compliance choice onto the PdfFormat type of
 * Aspose.Pdf and otherwise stores only what the base class stores. Its save and load add no fields
 * and delegate to the base, which names the XML element after this class.
 */
using Aspose.Pdf;
using System;
using System.Xml;

namespace CEActRecognition.Settings
{
    [Serializable]
    public class PdfExportTypeStandardSettings : PdfExportTypeSettings
    {
        public PdfExportTypeStandardSettings() : base()
        {
            // Tags the object as Standard so that the owning profile picks up the matching type
            // when this object is assigned.
            PdfExportType = PdfExportTypes.Standard;
        }

        public PdfFormat PdfComplianceFormatAspose
        {
            get
            {
                switch (PdfComplianceFormat)
                {
                    case PdfComplianceFormats.PDF_A_1A: return Aspose.Pdf.PdfFormat.PDF_A_1A;
                    case PdfComplianceFormats.PDF_A_1B: return Aspose.Pdf.PdfFormat.PDF_A_1B;
                    case PdfComplianceFormats.PDF_A_2A: return Aspose.Pdf.PdfFormat.PDF_A_2A;
                    case PdfComplianceFormats.PDF_A_2U: return Aspose.Pdf.PdfFormat.PDF_A_2U;
                    case PdfComplianceFormats.PDF_A_3A: return Aspose.Pdf.PdfFormat.PDF_A_3A;
                    case PdfComplianceFormats.PDF_A_3U: return Aspose.Pdf.PdfFormat.PDF_A_3U;
                    // With no compliance chosen, the format falls back to PDF version 1.3 rather
                    // than a PDF/A level.
                    case PdfComplianceFormats.None: return Aspose.Pdf.PdfFormat.v_1_3;
                    default: throw new Exception("Unhandled Pdf compliance: " + PdfComplianceFormat.ToString());
                }
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Adds nothing to the base element, so only OcrSettingsId and PdfComplianceFormat are
            // stored.
            return base.SaveToXml(xml);
        }

        public override PdfExportTypeSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            return this;
        }
    }
}
