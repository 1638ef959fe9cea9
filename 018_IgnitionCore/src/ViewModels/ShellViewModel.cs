using Ignition.Core.Communication;
using Ignition.Core.Interfaces;
using Ignition.Core.Utilities;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Ignition.Core.ViewModels
{
    public delegate object ViewRequestDelegate(String viewName, object[] arguments);
}
