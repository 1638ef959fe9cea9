/*
 * Reads appSettings entries for a shared MEF export, with GetBool building on GetSetting.
 */
using System.ComponentModel.Composition;
using System.Configuration;
using Common.Interfaces;

namespace NonWindowsCommon
{
    /// <summary>
    /// Reads the program's appSettings; an absent key reads as null.
    /// </summary>
    [Export(typeof(IApplicationSettingsReader))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ApplicationSettingsReader : IApplicationSettingsReader
    {
        public string GetSetting(string settingName)
        {
            return ConfigurationManager.AppSettings[settingName];
        }

        public bool? GetBool(string settingName)
        {
            // A missing key or text such as "yes" fails to parse and gives null rather than false,
            // while "True" or "false" parse regardless of case.
            return bool.TryParse(GetSetting(settingName), out var value) ? value : (bool?)null;
        }
    }
}
