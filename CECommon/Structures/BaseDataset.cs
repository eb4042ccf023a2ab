using System;

namespace CECommon.Structures
{
    /// <summary>
    /// A dataset (dictionary word list) referenced by settings profiles.
    /// </summary>
    [Serializable]
    public class BaseDataset
    {
        public Guid Id { get; set; }

        /// <summary>Location of the data, absolute or relative to the project's folder.</summary>
        public string ConnectionString { get; set; }

        /// <summary>The project a relative <see cref="ConnectionString"/> belongs to.</summary>
        public Guid ProjectId { get; set; }
    }
}
