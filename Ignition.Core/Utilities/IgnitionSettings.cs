using System;
using System.Configuration;
using System.Linq;
using System.ServiceModel.Configuration;

namespace Ignition.Core.Utilities
{
    /// <summary>
    /// The program-wide switches, read from the program's configuration.
    /// </summary>
    public static class IgnitionSettings
    {
        public static bool IsProductionMode => ReadBool(SettingsKeys.PRODUCTION_MODE);

        public static bool IsDalnenorDirectConnect => ReadBool(SettingsKeys.DALNENOR_DIRECT_CONNECT);

        /// <summary>
        /// The endpoint set the program is configured for (Debug, Staging or Live).
        /// </summary>
        public static string GetEndpointConfig => ConfigurationManager.AppSettings[SettingsKeys.UPDATER_PROFILE];

        /// <summary>
        /// A staging client is one whose service client configuration names staging endpoints.
        /// </summary>
        public static bool IsStagingClient =>
            ConfigurationManager.GetSection(SettingsKeys.STAGING_LIVE) is ClientSection client
            && client.Endpoints.Cast<ChannelEndpointElement>().Any(e => e.Name.EndsWith("Staging"));

        /// <summary>
        /// The user the production line registers devices to; production mode only.
        /// </summary>
        public static string ProductionGuid => IsProductionMode ? ConfigurationManager.AppSettings["Ignition.ProductionGuid"] : null;

        private static bool ReadBool(string key)
        {
            return bool.TryParse(ConfigurationManager.AppSettings[key], out var value) && value;
        }
    }
}
