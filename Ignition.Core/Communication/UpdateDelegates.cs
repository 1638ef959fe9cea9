/*
 * Declares the callback shapes an update uses to report progress by kind of task, and to announce
 * that a run has finished.
 */
using Common;
using Common.Interfaces;
using Common.Logging;
using Ignition.Core.Exceptions;
using Ignition.Core.Interfaces;
using Ignition.Core.Utilities;
using Ignition.Core.ViewModels;
using Newtonsoft.Json;
using PrivoVik;
using System;
using System.ComponentModel.Composition;
using System.Net.Http;
using PrivoVik.Models;
using System.IO.Compression;
using Ionic.Zip;
using static Ignition.Core.Communication.BrokerBase;

namespace Ignition.Core.Communication
{
    public delegate void ProgressUpdateDelegate(TaskTypes taskType, String taskDescription, float progress);

    public enum TaskTypes
    {
        TaskUpload = 0, TaskDownload = 1, TaskInstall = 2, TaskRead = 3, TaskWait = 4
    }

    /// <summary>
    /// UpdateSession raises this once per Execute, after any cleanup, with the sender given to
    /// WireEvents. A run that failed carries its exception in the args.
    /// </summary>
    public delegate void PackageCompletedDelegate(object sender, PackageCompletedArgs args);
}
