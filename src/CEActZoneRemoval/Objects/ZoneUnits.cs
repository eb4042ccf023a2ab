namespace CEActZoneRemoval.Objects
{
    // Holds the namespace that Recognizer.cs imports.
    public enum ZoneUnits
    {
    }
}
