namespace CEActZoneRemoval.Objects
{
    /// <summary>
    /// Units of a removal zone's coordinates: fractions (0..1) or percent (0..100) of the page.
    /// </summary>
    public enum ZoneUnits
    {
        Fraction,
        Percent
    }
}
