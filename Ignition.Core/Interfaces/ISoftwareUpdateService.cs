/*
 * Reports a version and update notes, and checks asynchronously whether a software update exists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ignition.Core.Interfaces
{
    public interface ISoftwareUpdateService
    {
        String Version { get; set; }
        System.Collections.Generic.List<String> UpdateInfo { get; set; }

        Task<bool> CheckForUpdates();
    }
}
