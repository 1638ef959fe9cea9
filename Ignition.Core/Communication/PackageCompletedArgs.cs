/*
 * Carries the outcome of a package run as settable properties: flags for follow-up steps, an
 * exception, identifiers, and string arrays of notes, errors and purchases, with no logic of its
 * own.
 */
using System;

namespace Ignition.Core.Communication
{
    public class PackageCompletedArgs
    {
        public bool NeedsAdditionalUpdate { get; set; }
        public bool NeedsToRegister { get; set; }
        public bool GetDealerKey { get; set; }

        public bool ShowStore { get; set; }

        public Exception Exception { get; set; }

        public string Addons { get; set; }

        public string UpdateId { get; set; }

        public string[] Notes { get; set; }
        public string[] Errors { get; set; }
        public string[] Purchases { get; set; }
        public string[] Purchased { get; set; }
    }
}
