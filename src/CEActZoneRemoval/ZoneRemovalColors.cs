namespace CEActZoneRemoval
{
    /// <summary>
    /// Paint colours for removed zones, as the engine expects them (0x00BBGGRR).
    /// </summary>
    public static class ZoneRemovalColors
    {
        public const int White = 0x00FFFFFF;
        public const int Black = 0x00000000;
    }
}
