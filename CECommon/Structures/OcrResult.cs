using System;
using System.Collections.Generic;

namespace CECommon.Structures
{
    /// <summary>
    /// Recognition result of one medium: its pages with lines, words and characters. Coordinates are
    /// fractions (0..1) of the page.
    /// </summary>
    public class OcrResult
    {
        /// <summary>Id of the settings profile that produced the result.</summary>
        public Guid ProfileId { get; set; }

        public RecogResultTypes ResultType { get; set; }

        public string MediaFileName { get; set; }

        public List<OcrPage> Pages { get; set; } = new List<OcrPage>();
    }
}
