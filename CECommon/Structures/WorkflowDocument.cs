using System.Collections.Generic;

namespace CECommon.Structures
{
    /// <summary>
    /// A document handled by a workflow: its media (page or part files), state and earlier extraction results.
    /// </summary>
    public class WorkflowDocument
    {
        public WorkflowDocument(string name, string storedFullName)
        {
            Name = name;
            StoredFullName = storedFullName;
        }

        /// <summary>A document of the single medium <paramref name="medium"/>, stored at <paramref name="fileName"/>.</summary>
        public WorkflowDocument(string fileName, Medium medium) : this(fileName, fileName)
        {
            Media.Add(medium);
        }

        public string Name { get; set; }

        /// <summary>Full path of the stored source file.</summary>
        public string StoredFullName { get; set; }

        public List<Medium> Media { get; set; } = new List<Medium>();

        public DocumentState DocumentState { get; set; } = new DocumentState();

        public ExtractionResultCollection ExtractionResults { get; set; } = new ExtractionResultCollection();
    }
}
