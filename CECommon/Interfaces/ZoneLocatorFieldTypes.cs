namespace CECommon.Interfaces
{
    public enum ZoneLocatorFieldTypes
    {
        Text = 0,
        Omr,
        /// <summary>A region-only field: its coordinates are returned, nothing is recognised.</summary>
        Image,
        Signature = Image
    }
}
