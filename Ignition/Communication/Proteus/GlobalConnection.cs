/*
 * Declares a callback that receives a single exception to report.
 */
using System;

namespace Ignition.Communication.Proteus
{
    public delegate void ExceptionDelegate(Exception exception);
}
