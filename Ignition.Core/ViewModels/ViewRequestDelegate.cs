/*
 * Signature for requesting a view by name with any arguments and getting back an object.
 */
using Ignition.Core.Communication;
using Ignition.Core.Interfaces;
using Ignition.Core.Utilities;
using System;

namespace Ignition.Core.ViewModels
{
    public delegate object ViewRequestDelegate(String viewName, params object[] arguments);
}
