using System;

namespace CEActImageCleanup.Settings
{
    /// <summary>
    /// A cleanup filter that can be switched on and off.
    /// </summary>
    [Serializable]
    public class CleanupFilter
    {
        public bool IsEnabled { get; set; }
    }
}
