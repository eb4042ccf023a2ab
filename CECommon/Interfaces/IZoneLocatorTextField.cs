using CECommon.Settings;

namespace CECommon.Interfaces
{
    public interface IZoneLocatorTextField : IZoneLocatorItem
    {
        SettingsProfile OcrZoneSettings { get; }

        SettingsProfile IcrSettings { get; }

        /// <summary>Number of character cells for handprint.</summary>
        int CellCount { get; }
    }
}
