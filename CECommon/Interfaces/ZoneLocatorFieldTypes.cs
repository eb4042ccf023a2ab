namespace CECommon.Interfaces
{
    public enum ZoneLocatorFieldTypes
    {
        Text = 0,
        Omr,
        /// <summary>A region-only field: its coordinates are returned, nothing is recognised.</summary>
        Image,
        Signature = Image,
        /// <summary>An <see cref="IZoneLocatorGroupField"/>: its value is made of other fields, it has no zone to recognise.</summary>
        Group
    }
}
