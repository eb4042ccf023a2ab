using System;
using System.Collections.Generic;
using System.Threading;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    /// <summary>
    /// A locator defined in the hosting program (zone locator, barcode separator locator, classifier).
    /// </summary>
    public interface ILocator : IGuidIdentified
    {
        /// <summary>The pages to search (SearchablePages).</summary>
        Region Region { get; }

        void UpdateFromStored(RulePasteLogic logic);

        /// <summary>
        /// Runs the locator over <paramref name="docs"/> and returns what it found; the PageIndex of an
        /// item is the 0-based page where the locator fired.
        /// </summary>
        List<IAlternative> Execute(IFieldPopulator populator, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool isTest, string pattern, IDocumentProcess docProcess, bool storeResults);
    }

    /// <summary>
    /// A classification locator.
    /// </summary>
    public interface IClassLocator : ILocator
    {
    }
}
