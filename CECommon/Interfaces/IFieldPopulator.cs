namespace CECommon.Interfaces
{
    /// <summary>
    /// Fills document fields; handed in by the host.
    /// </summary>
    public interface IFieldPopulator
    {
    }
}
