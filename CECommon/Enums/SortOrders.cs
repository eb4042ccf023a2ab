namespace CECommon.Enums
{
    // Holds the namespace that BarcodeSettings.cs imports.
    public enum SortOrders
    {
    }
}
