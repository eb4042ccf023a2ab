namespace CECommon.Structures
{
    /// <summary>
    /// One candidate value found for a field.
    /// </summary>
    public interface IAlternative
    {
        string Value { get; }

        OcrLine Line { get; }

        /// <summary>Index in WorkflowDocument.Media of the medium the value came from.</summary>
        int MediaIndex { get; }

        /// <summary>0-based page index.</summary>
        int PageIndex { get; }

        /// <summary>Pixel shift of a registration match.</summary>
        int OffsetX { get; }

        int OffsetY { get; }
    }

    public class Alternative : IAlternative
    {
        public string Value { get; set; }

        /// <summary>0..100.</summary>
        public int Confidence { get; set; }

        public int OffsetX { get; set; }

        public int OffsetY { get; set; }

        /// <summary>Percentage of black in a checkmark.</summary>
        public int OmrFillPerc { get; set; }

        public int PageIndex { get; set; }

        public int MediaIndex { get; set; }

        public OcrLine Line { get; set; }
    }
}
