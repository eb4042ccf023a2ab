namespace CECommon.Checks
{
    public static class RangeChecks
    {
        /// <summary>True when <paramref name="value"/> lies in [min, max] (with a small tolerance).</summary>
        public static bool IsInRange(double value, double min, double max)
        {
            const double tolerance = 1e-9;
            return value >= min - tolerance && value <= max + tolerance;
        }
    }
}
