using System.Collections.Generic;

namespace CECommon.Structures
{
    /// <summary>
    /// One page file or part file of a workflow document, with the results attached to it.
    /// </summary>
    public class Medium
    {
        public string FileName { get; set; }

        public List<OcrResult> OcrResults { get; set; } = new List<OcrResult>();

        public List<ValidationPage> ValidationPages { get; set; } = new List<ValidationPage>();

        /// <summary>The medium is a born-digital (generated) PDF, not a scan.</summary>
        public bool IsGenerated { get; set; }

        public bool IsForceHighQualityValidationImages { get; set; }

        public bool IsForceStandardTextExtraction { get; set; }

        public bool IsPreventPdfGeneration { get; set; }

        /// <summary>A searchable PDF replaced the source.</summary>
        public bool IsPdfRegenerated { get; set; }

        /// <summary>Path of the saved engine document folder.</summary>
        public string FrDocumentName { get; set; }

        /// <summary>Number of pages recognised.</summary>
        public int PageCount { get; set; }
    }
}
