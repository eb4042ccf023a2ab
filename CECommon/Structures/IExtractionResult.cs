using System.Collections.Generic;

namespace CECommon.Structures
{
    /// <summary>
    /// The field definition an extraction result belongs to.
    /// </summary>
    public interface IExtractionField
    {
        string Name { get; }
    }

    /// <summary>
    /// The values extracted earlier for one field of a document.
    /// </summary>
    public interface IExtractionResult
    {
        IExtractionField ExtractionField { get; }

        IEnumerable<IAlternative> Alternatives { get; }
    }

    /// <summary>
    /// The extraction results of a document.
    /// </summary>
    public class ExtractionResultCollection
    {
        public List<IExtractionResult> Results { get; set; } = new List<IExtractionResult>();
    }
}
