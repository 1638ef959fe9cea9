/*
 * Extends the settings reader with saving a named value and a reset.
 */
namespace Common.Interfaces
{
    public interface IAppSettingsReaderWriter : IApplicationSettingsReader
    {
        void SaveSetting(string settingName, string settingValue);
        void ResetSettings();
    }
}
