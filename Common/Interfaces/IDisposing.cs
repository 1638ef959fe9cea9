/*
 * Lets listeners learn when an object is being disposed.
 */
using System;

namespace Common.Interfaces
{
    public interface IDisposing
    {
        event EventHandler Disposing;
    }
}
