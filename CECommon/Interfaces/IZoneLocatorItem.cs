using System;
using System.Collections.Generic;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    /// <summary>
    /// A field of a zone locator. The engines fill <see cref="OffsetsX"/>, <see cref="OffsetsY"/> and
    /// <see cref="Results"/> with one entry per searchable page.
    /// </summary>
    public interface IZoneLocatorItem
    {
        Guid Id { get; }

        /// <summary>Unique name; recognised blocks are matched back by it.</summary>
        string Name { get; }

        /// <summary>The zone, in percent of the page.</summary>
        Region Region { get; }

        ZoneLocatorFieldTypes Type { get; }

        /// <summary>Pixel shift per searchable page.</summary>
        List<int> OffsetsX { get; }

        List<int> OffsetsY { get; }

        List<List<IAlternative>> Results { get; }
    }
}
