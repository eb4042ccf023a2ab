using System.Collections.Generic;

namespace CECommon.Structures
{
    /// <summary>
    /// One recognised page. The same word objects appear in <see cref="Words"/> and in the words of <see cref="Lines"/>.
    /// </summary>
    public class OcrPage
    {
        public enum OcrPageTypes
        {
            Default = 0,
            WordsAbsorber,
            Structured,
            StandardPdf,
            StandardPdfAttached
        }

        public OcrPage()
        {
        }

        public OcrPage(OcrPageTypes ocrPageType)
        {
            OcrPageType = ocrPageType;
        }

        public OcrPageTypes OcrPageType { get; set; }

        /// <summary>0-based page index within the medium.</summary>
        public int PageIndex { get; set; }

        /// <summary>Plain text of the page.</summary>
        public string Ocr { get; set; }

        public List<OcrWord> Words { get; set; } = new List<OcrWord>();

        public List<OcrLine> Lines { get; set; } = new List<OcrLine>();
    }
}
