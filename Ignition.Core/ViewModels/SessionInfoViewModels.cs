/*
 * Defines the session details panel and its device-family variants, which a device broker sets as
 * a session's InfoViewModel through SetSessionInfo. Only SessionInfoMinimized and CurrentStatus
 * raise change notices, so later changes to the other properties are not announced to bound views.
 */
using System.Collections.Generic;
using Ignition.Core;

namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// The session details panel: which device is connected and which package it gets.
    /// </summary>
    public class SessionInfoViewModel : PropertyChangedBase
    {
        private bool _SessionInfoMinimized;
        private string _CurrentStatus;

        public bool SessionInfoMinimized { get => _SessionInfoMinimized; set => Set(ref _SessionInfoMinimized, value); }
        public string SerialNumber { get; set; }
        public string Sku { get; set; }
        public string Details { get; set; }
        public string PackageName { get; set; }
        public string PackageDescription { get; set; }
        public string CurrentStatus { get => _CurrentStatus; set => Set(ref _CurrentStatus, value); }
    }

    /// <summary>
    /// Extends the base panel with tune level, VIN and OEM connection text, none of which raise
    /// change notices.
    /// </summary>
    public class F5SessionInfoViewModel : SessionInfoViewModel
    {
        public string TuneLevel { get; set; }
        public string VinConnected { get; set; }
        public string VinLock { get; set; }
        public string OemConnected { get; set; }
    }

    /// <summary>
    /// Lorsatix details; More shows every version the device reported.
    /// </summary>
    public class LorsatixSessionInfoViewModel : F5SessionInfoViewModel
    {
        private readonly IPlatformBroker Platformer;
        private readonly Dictionary<string, string> Versions;

        /// <summary>
        /// The versions map is kept as given and handed whole to the platform broker each time More
        /// is clicked.
        /// </summary>
        public LorsatixSessionInfoViewModel(IPlatformBroker platformer, Dictionary<string, string> versions)
        {
            Platformer = platformer;
            Versions = versions;
        }

        public void MoreClicked()
        {
            Platformer.ShowExtraSessionInfo(Versions);
        }
    }

    /// <summary>
    /// Adds no members, so it shows only the base panel's values.
    /// </summary>
    public class PritatiaSessionInfoViewModel : SessionInfoViewModel
    {
    }
}
