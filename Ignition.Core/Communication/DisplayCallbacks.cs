using Common;
using Common.Interfaces;

using Ignition.Core.Exceptions;
using Ignition.Core.ViewModels;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ionic.Zip;

using PrivoVik;


using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Common.Exceptions;
using Ignition.Core.Utilities;
using System.Xml.Serialization;
using System.ComponentModel.Composition;
using Ignition.Core.Interfaces;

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
