namespace CECommon.Interfaces
{
    /// <summary>
    /// An object loaded from settings XML.
    /// </summary>
    public interface ISettingsObject
    {
    }
}
