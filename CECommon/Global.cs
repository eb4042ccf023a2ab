namespace CECommon
{
    /// <summary>
    /// Process-wide values set by the hosting program at start-up.
    /// </summary>
    public static class Global
    {
        public static ExecutingAssembly ExecutingAssembly { get; set; }

        /// <summary>Serial number that must always be used (empty: none).</summary>
        public static string AbbyyLicenseKeyFixed { get; set; } = "";

        /// <summary>Preferred serial number of the designer (empty: none).</summary>
        public static string AbbyyLicenseKeyDesigner { get; set; } = "";

        /// <summary>Serial number of the licence the engine activated (empty: none yet).</summary>
        public static string AbbyyLicenseKeyActive { get; set; } = "";
    }
}
