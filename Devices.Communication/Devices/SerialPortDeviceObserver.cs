/*
 * Turns a serial port's data-received events into an Rx subscription that copies each incoming
 * batch into a shared buffer stream and raises DataAvailable. Each DataAvailable arms a 50 ms
 * timer. If no data arrives before it fires, NoActivity is raised and then repeated every 50 ms
 * until data resumes or Close is called. Open starts the subscription, and the raise methods and
 * Close share the timer handle under a lock.
 */
using Common.Interfaces;
using Common;
using Devices.Communication.PC.Devices.Serial;
using Devices.Common.Interfaces.Devices;
using System;
using System.IO.Ports;
using Devices.Common;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace Devices.Communication.Devices
{
    internal class SerialPortDeviceObserver : ISerialObserver
    {
        private IDeviceDetails _Details;

        public IDeviceDetails Details
        {
            get
            {
                // Falls back to default details on first read if none were assigned, and keeps
                // that object for later reads.
                return _Details ?? (_Details = new SerialPortDeviceDetails());
            }
            set
            {
                _Details = value;
            }
        }

        public event DataAvailableDelegate DataAvailable;
        public event DataAvailableDelegate NoActivity;

        private const int MAX_WAIT_BETWEEN_POLLS = 50;
        private IDisposable NoDataCounter;

        private IDisposable DataReceivedObserver;
        private IObservable<SerialDataReceivedEventArgs> DataReceivedObservable;
        private SerialPort Port;

        private readonly object locker = new object();

        private global::Common.TypewriterMemoryStream BufferStream;
        private byte[] LastBuffer;

        public SerialPortDeviceObserver(SerialPort serialPort, global::Common.TypewriterMemoryStream bufferStream, ILog logger)
        {
            Port = serialPort;
            BufferStream = bufferStream;

            // Adapts the (sender, args) handler to an args-only callback. It is attached to
            // DataReceived on subscribe and detached when the subscription is disposed.
            DataReceivedObservable = Observable.FromEvent<SerialDataReceivedEventHandler, SerialDataReceivedEventArgs>((arg) =>
            {
                return new SerialDataReceivedEventHandler((o, a) =>
                {
                    arg(a);
                });
            },
            (h) => serialPort.DataReceived += h,
            (h) => serialPort.DataReceived -= h,
            CurrentThreadScheduler.Instance);
        }

        public void Open(ILog logger)
        {
            DataReceivedObserver = DataReceivedObservable.ObserveOn(CurrentThreadScheduler.Instance).Subscribe((args) =>
            {
                // New data cancels the pending idle timer so NoActivity is not raised mid-stream.
                if (NoDataCounter != null)
                {
                    NoDataCounter.Dispose();
                    NoDataCounter = null;
                }

                int toRead = Port.BytesToRead;
                // The buffer is reused and grows only on a larger batch: batches of 8, 4 and 20
                // bytes allocate 8, reuse it, then allocate 20.
                if (LastBuffer == null || LastBuffer.Length < toRead)
                {
                    LastBuffer = new byte[toRead];
                }

                // Only the count actually read is copied, as Read may return fewer bytes than
                // requested.
                int available = Port.Read(LastBuffer, 0, toRead);

                BufferStream.Write(LastBuffer, 0, available);

                RaiseDataAvailable();
            });

        }

        public void Close()
        {
            // With the subscription cleared first, a RaiseNoActivity that runs afterwards sees
            // null and schedules no further tick.
            if (DataReceivedObserver != null)
            {
                DataReceivedObserver.Dispose();
                DataReceivedObserver = null;
            }
            lock (locker)
            {
                if (NoDataCounter != null)
                {
                    NoDataCounter.Dispose();
                    NoDataCounter = null;
                }
            }
        }
        
        protected void RaiseDataAvailable()
        {
            lock (locker)
            {
                DataAvailableDelegate locked = DataAvailable;
                if (locked != null)
                {
                    locked();
                }
                NoDataCounter = Scheduler.Schedule(CurrentThreadScheduler.Instance, TimeSpan.FromMilliseconds(MAX_WAIT_BETWEEN_POLLS), RaiseNoActivity);
            }
        }
        protected void RaiseNoActivity()
        {
            lock (locker)
            {
                DataAvailableDelegate locked = NoActivity;
                if (locked != null)
                {
                    locked();
                }

                // Re-arms only while subscribed, which makes NoActivity repeat every 50 ms during
                // a quiet period.
                if (DataReceivedObserver != null)
                    NoDataCounter = Scheduler.Schedule(CurrentThreadScheduler.Instance, TimeSpan.FromMilliseconds(MAX_WAIT_BETWEEN_POLLS), RaiseNoActivity);
            }
        }
    }
}
