using System.Collections.Generic;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    /// <summary>
    /// The workflow selected for a running process.
    /// </summary>
    public interface IWorkflow
    {
        /// <summary>Mark failing documents as Error and go on, instead of stopping.</summary>
        bool IgnoreErrorDocuments { get; }
    }

    /// <summary>
    /// A running workflow process, handed in by the host.
    /// </summary>
    public interface IDocumentProcess
    {
        int ProcessId { get; }

        /// <summary>The documents assigned to the running activity.</summary>
        List<WorkflowDocument> CurrentExportDocuments { get; }

        /// <summary>The documents that can still be exported (not in error).</summary>
        IEnumerable<WorkflowDocument> AllExportDocuments { get; }

        IWorkflow ISelectedWorkflow { get; }

        /// <summary>Adds licence consumption: <paramref name="units"/> (A4-area units) and <paramref name="pages"/>.</summary>
        void UpdateAnonLicense(int units, int pages);
    }
}
