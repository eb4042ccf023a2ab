namespace CECommon.Enums
{
    public enum SortOrders
    {
        Ascending = 0,
        Descending
    }
}
