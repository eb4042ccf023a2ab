using System.Collections.Generic;
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    /// <summary>
    /// A registration (anchor) field: a word matching <see cref="Pattern"/> expected at
    /// (<see cref="PositionX"/>, <see cref="PositionY"/>) percent; found minus expected is the page shift.
    /// </summary>
    public interface IZoneLocatorRegField
    {
        string Name { get; }

        /// <summary>The search zone, in percent of the page.</summary>
        Region Region { get; }

        SettingsProfile OcrZoneSettings { get; }

        /// <summary>Regular expression of the anchor word.</summary>
        string Pattern { get; }

        double PositionX { get; }

        double PositionY { get; }

        /// <summary>Results[k] belongs to the k-th searchable page.</summary>
        List<List<IAlternative>> Results { get; }
    }
}
