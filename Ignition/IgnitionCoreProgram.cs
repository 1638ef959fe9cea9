/*
 * Declares a parameterless, void callback used to signal an exit.
 */
using System.ComponentModel.Composition;

namespace Ignition
{
    public delegate void ExitDelegate();
}
