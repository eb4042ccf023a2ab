using System.Collections.Generic;
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    /// <summary>
    /// A form (zone) locator: registration fields measure the page shift, fields are read at their zones.
    /// </summary>
    public interface IZoneLocator : ILocator
    {
        List<IZoneLocatorRegField> RegistrationFields { get; }

        List<IZoneLocatorItem> Fields { get; }

        /// <summary>The locator's own cleanup profile, used when the job's cleanup is the default.</summary>
        SettingsProfile ImageCleanupAdvancedSettings { get; }

        ValidationExportQualities ValidationExportQuality { get; }
    }
}
