/*
 * Holds the names of application settings and the key paths used for registration and startup
 * data, along with the two startup modes.
 */
using System;

namespace Ignition
{
    public static class SettingsKeys
    {
        /// <summary>
        /// The value is the configuration section path of WCF client endpoints.
        /// </summary>
        public const String STAGING_LIVE = "system.serviceModel/client";

        public const String PRODUCTION_MODE = "Ignition.ProductionMode";

        public const String SHOW_UPDATE_AGAIN_BUTTON = "Ignition.Store.ShowUpdateAgainButton";

        public const String APPLICATION_NAME = "ApplicationName";
        public const String UPDATER_PROFILE = "UpdaterProfile";
        public const String DALNENOR_DIRECT_CONNECT = "DalnenorDirectConnect";

        public const String NO_F5_EJECT = "Ignition.F5.NoEject";

        /// <summary>
        /// Verbatim strings keep the backslashes, giving subkey paths rooted at Software.
        /// </summary>
        public const String USER_KEY = @"Software\Ignition\Registration\UserGuid";
        public const String DEALER_KEY = @"Software\Ignition\Registration\DealerIdentificationKey";
        public const String STARTUP_MODE_KEY = @"Software\Ignition\StartupMode";
        public const String TRINITY_AUTO_UPDATE_KEY = @"Software\Ignition\TrinityAutoUpdate";
        public const String ENDPOINTCONFIG_KEY = @"Software\Ignition\Registration\EndpointConfig";
        public const String DALNENOR_KEY = @"Software\Ignition\Registration\DalnenorDirectConnect";

        public const String ORI_PATH = @"Software\BriteZo\Chipmaster Revolution\Settings\OriPath";
    }

    /// <summary>
    /// Selects which of the two startup modes the application uses.
    /// </summary>
    public enum StartupModes
    {
        MODE_DSDL,
        MODE_IGNITION
    }
}
