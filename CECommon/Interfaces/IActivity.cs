using CECommon.Settings;

namespace CECommon.Interfaces
{
    /// <summary>
    /// A workflow activity run by the host.
    /// </summary>
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
    }
}
