/*
 * Declares the callback types brokers use to swap the current view and report progress; a progress
 * report may omit both percentage and title.
 */
using Ignition.Core.Interfaces;
using Ignition.Core.Utilities;
using Ignition.Core.ViewModels;
using System;

namespace Ignition.Core.Interfaces
{
    public delegate Ignition.Core.ViewModels.SessionInfoViewModel ViewHandlerDelegate(Ignition.Core.ViewModels.SessionInfoViewModel newView);


    public delegate object GenericViewHandlerDelegate(object newView);

    public delegate void ProgressDelegate(String stepName, int? progress, String title = null);
}
