using Common;
using Common.Com;
using Common.HttpExtensions;
using Common.Interfaces;
using Common.Notifications;
using Common.Navigation;

using Ignition.Core.Exceptions;
using Ignition.Core.Services.Messaging;
using Ignition.Core.ViewModels;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NonWindowsCommon.SimpleObjects;
using Ionic.Zip;

using PrivoVik;


using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using UpdateApiReference;
using Common.Exceptions;
using Ignition.Core.Utilities;
using Ignition.Core.ViewModels.Modals;
using System.Xml.Serialization;
using System.ComponentModel.Composition;
using Ignition.Core.Interfaces;
using TaskServiceConsumer;

namespace Ignition.Core.Communication
{
    public delegate void DisconnectionNoticeDelegate(Boolean isEnabled);

    /// <summary>
    /// Used as the argument for the callbacks in the UI layer for informing when communciation
    /// has resulted in something to display.
    /// </summary>
    public delegate void ViewChangeDelegate(object sender, ViewChangedArgs args);

    public static class ProgressValues
    {
        public const int ShowSpinner = -1;
        public const int HideProgress = -2;
    }
}
