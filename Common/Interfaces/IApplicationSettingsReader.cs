/*
 * Reads a named setting either as raw text or as a nullable boolean.
 */
namespace Common.Interfaces
{
    public interface IApplicationSettingsReader
    {
        string GetSetting(string settingName);
        bool? GetBool(string settingName);
    }
}
