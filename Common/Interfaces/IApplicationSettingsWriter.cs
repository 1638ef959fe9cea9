/*
 * Same as IAppSettingsReaderWriter, but without its ResetSettings member.
 */
namespace Common.Interfaces
{
    public interface IApplicationSettingsWriter : IApplicationSettingsReader
    {
        void SaveSetting(string settingName, string settingValue);
    }
}
