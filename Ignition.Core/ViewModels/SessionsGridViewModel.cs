/*
 * Holds the list of update sessions for connected devices and the screen currently selected, and
 * makes every change to the list while holding a lock on the collection itself. Add, Remove and
 * RemoveByDeviceBroker hold that lock only briefly. LockSessionByDeviceBroker takes the lock and
 * keeps it until the returned object is disposed, so a caller can act on one device's session
 * while no other thread changes the list.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Ignition.Core.Communication;
using Ignition.Core.Interfaces;

namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// The update sessions of the devices that are connected, and the screen shown outside them.
    /// </summary>
    [Export(typeof(SessionsGridViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class SessionsGridViewModel : PropertyChangedBase
    {
        private object _SelectedViewModel;

        public ObservableCollection<UpdateSession> Sessions { get; } = new ObservableCollection<UpdateSession>();

        public object SelectedViewModel { get => _SelectedViewModel; set => Set(ref _SelectedViewModel, value); }

        public string UserGuid { get; set; }

        public void Add(UpdateSession session)
        {
            lock (Sessions)
                Sessions.Add(session);
        }

        public void Remove(UpdateSession session)
        {
            lock (Sessions)
                Sessions.Remove(session);
        }

        public void RemoveByDeviceBroker(IDeviceBroker device)
        {
            lock (Sessions)
            {
                // ToList copies the matches first, because removing items from the collection
                // while enumerating it would throw.
                foreach (var session in Sessions.Where(s => s.Device == device).ToList())
                {
                    Sessions.Remove(session);
                }
            }
        }

        /// <summary>
        /// Finds the device's session and keeps the list from changing until the result is disposed.
        /// </summary>
        public IDisposable LockSessionByDeviceBroker(IDeviceBroker device, out UpdateSession session)
        {
            // The lock is reentrant, so the holder can still call Add or Remove on the same
            // thread. The out session is null when no entry matches the device.
            Monitor.Enter(Sessions);
            session = Sessions.FirstOrDefault(s => s.Device == device);
            // Dispose must run on the thread that entered the lock, since Monitor.Exit throws when
            // the calling thread does not own it.
            return new Unlocker(() => Monitor.Exit(Sessions));
        }

        private class Unlocker : IDisposable
        {
            private readonly Action Release;
            public Unlocker(Action release) { Release = release; }
            public void Dispose() { Release(); }
        }
    }
}
