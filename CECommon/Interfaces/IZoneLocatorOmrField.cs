/*
 * A checkmark field with its own settings and strings returned for checked and unchecked.
 */
using CECommon.Settings;

namespace CECommon.Interfaces
{
    public interface IZoneLocatorOmrField : IZoneLocatorItem
    {
        SettingsProfile OmrSettings { get; }

        string ReturnValueTrue { get; }

        string ReturnValueFalse { get; }
    }
}
