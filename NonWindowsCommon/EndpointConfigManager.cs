using System.ComponentModel.Composition;
using System.Configuration;
using Common.Interfaces;

namespace NonWindowsCommon
{
    /// <summary>
    /// Tells which service endpoint set (Debug, Staging or Live) the channels use: the one saved
    /// in the platform's persistent settings, else the UpdaterProfile app setting. The persistent
    /// settings are those of the platform broker handed in through SetPlatformer.
    /// </summary>
    [Export(typeof(IEndpointConfig))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class EndpointConfigManager : IEndpointConfig
    {
        public const string ENDPOINTCONFIG_KEY = @"Software\Ignition\Registration\EndpointConfig";

        private dynamic Platformer;

        public string Endpoint => GetRegistryItemFromKey(ENDPOINTCONFIG_KEY) ?? ConfigurationManager.AppSettings["UpdaterProfile"];

        public void SetPlatformer(object platformer)
        {
            Platformer = platformer;
        }

        public string GetRegistryItemFromKey(string keyName)
        {
            return Platformer?.GetPersistentSetting(keyName);
        }

        public void SaveRegistryItemByKey(string keyName, string value)
        {
            Platformer?.SavePersistentSetting(keyName, value);
        }
    }
}
