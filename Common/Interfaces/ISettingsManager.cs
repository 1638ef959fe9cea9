/*
 * Loads and saves a settings tree through a stream and offers path-based lookups and writes on it;
 * GetSettingObject requires T to have a parameterless constructor.
 */
using Common.Exceptions;
using System.IO;

namespace Common.Interfaces
{
    public interface ISettingsManager
    {
        ISettingsGroup GetSettings();
        void Load( Stream stream );
        void Save( Stream stream );
        void Save();
        ISettingsGroup GetGroup( string groupPath );
        ISetting GetSetting( string settingPath );
        T GetSettingObject<T>( ISettingsGroup group, string groupPath ) where T : new();
        void ApplySetting( string settingPath, string value );
        void ClearSettings( string groupPath );
    }
}
