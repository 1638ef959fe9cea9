/*
 * Models a tree of named settings groups. Each group knows its parent, holds child groups and
 * string settings, and resolves a path of group names, split by an optional delimiter, to reach
 * deeper groups or settings.
 */
using System.Collections.Generic;

namespace Common.Interfaces
{
    public interface ISettingsGroup
    {
        string Name { get; set; }
        void SetParent( ISettingsGroup parent );
        ISettingsGroup GetParent();
        // Get groups directly underneath this one
        IEnumerable<ISettingsGroup> GetGroups();
        ISettingsGroup GetGroup( string groupPath, char? delimiter = null );
        ISettingsGroup FindSubGroup( string groupName );
        // Get settings directly underneath this one
        IEnumerable<ISetting> GetSettings();    
        /// <summary>
        /// Returns a collection for one name, so a name may match several settings.
        /// </summary>
        IEnumerable<ISetting> GetSettings( string settingName );
        ISetting GetSetting( string settingPath, char? delimiter = null );
        void ApplySetting( string settingPath, string value, char? delimiter = null );
        void ApplyObject<T>( string settingPath, T value );
        ISettingsGroup AddGroup( string groupName );
        bool DeleteGroup( string groupName );
        void ClearSettings(string groupPath, char? delimiter = null);
        void ClearSettings();


    }
}
