using System;
using System.Collections.Generic;

namespace CECommon.Interfaces
{
    /// <summary>
    /// A field whose value is the values of other fields, in order, joined by <see cref="ConcatSeparator"/>.
    /// </summary>
    public interface IZoneLocatorGroupField : IZoneLocatorItem
    {
        IEnumerable<Guid> FieldIds { get; }

        string ConcatSeparator { get; }
    }
}
