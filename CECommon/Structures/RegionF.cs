namespace CECommon.Structures
{
    /// <summary>
    /// A position in percent of the page.
    /// </summary>
    public struct RegionF
    {
        public float LocX { get; set; }

        public float LocY { get; set; }
    }
}
