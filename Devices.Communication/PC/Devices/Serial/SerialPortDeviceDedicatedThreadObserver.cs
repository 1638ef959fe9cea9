/*
 * Polls a serial port on its own thread every 50 ms and appends the bytes that arrived to a shared
 * TypewriterMemoryStream. It raises DataAvailable when the IsReadEvent predicate accepts the
 * buffered data, and NoActivity when nothing arrived. Open starts the thread. Close sets IsClosing
 * and waits up to one second, and the thread itself closes the port when it leaves its loop.
 */
using Common.Interfaces;
using Common;
using Devices.Common;
using Devices.Common.Interfaces.Devices;
using System;
using System.Linq;
using System.IO.Ports;
using System.Threading;

namespace Devices.Communication.PC.Devices.Serial
{
    public class SerialPortDeviceDedicatedThreadObserver : ISerialObserver
    {
        protected IDeviceDetails _Details;

        public virtual IDeviceDetails Details
        {
            get
            {
                // The first read creates default SerialPortDeviceDetails when none was set.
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

        /// <summary>
        /// Volatile, so the read thread sees the flag whether Close or its own error handler set
        /// it.
        /// </summary>
        private volatile bool IsClosing;
        private Thread ReadThread;
        private SerialPort Port;

        /// <summary>
        /// The default accepts every read, so DataAvailable fires after each batch of bytes. The
        /// predicate runs on the read thread.
        /// </summary>
        public Func<TypewriterMemoryStream, bool> IsReadEvent = (_) => true;
        private readonly object locker = new object();

        private global::Common.TypewriterMemoryStream BufferStream;
        private byte[] LastBuffer;

        public SerialPortDeviceDedicatedThreadObserver(SerialPort serialPort, global::Common.TypewriterMemoryStream bufferStream, ILog logger)
        {
            Port = serialPort;
            BufferStream = bufferStream;
        }

        public void Open(ILog logger)
        {
            ReadThread = new Thread(() =>
            {
                while (!IsClosing)
                {
                    Thread.Sleep(MAX_WAIT_BETWEEN_POLLS);

                    try
                    {
                        // Capping by the stream's capacity bounds each read, and bytes left over
                        // stay in the port for the next poll.
                        int toRead = Math.Min(Port.BytesToRead, BufferStream.Capacity);
                        if (toRead > 0)
                        {
                            // The buffer is reused across polls and is reallocated only when a
                            // read needs more room than it has.
                            if (LastBuffer == null || LastBuffer.Length < toRead)
                            {
                                LastBuffer = new byte[toRead];
                            }
                            // Read may return fewer bytes than asked, so only the count returned
                            // is written.
                            int available = Port.Read(LastBuffer, 0, toRead);
                            BufferStream.Write(LastBuffer, 0, available);
                            logger.Diag(DeviceLoggingDiagnosticCategories.READ_THREAD, "Rx avail={0}, tid {1}", available, Thread.CurrentThread.ManagedThreadId);

                            if (IsReadEvent(BufferStream))
                            {
                                RaiseDataAvailable();
                            }
                            else
                            {
                                logger.Diag(DeviceLoggingDiagnosticCategories.READ_THREAD, $"Holding on to {available} new bytes (not ready for full frame)");
                            }
                        }
                        else
                        {
                            // On an idle port this fires on every poll, about every 50 ms.
                            RaiseNoActivity();
                        }
                    } catch (Exception e) when (e is InvalidOperationException || e is System.IO.IOException || e is TimeoutException)
                    {
                        // These failures end polling: the loop exits and the port is closed below.
                        IsClosing = true;
                    }
                }

                try
                {
                    Port.Close();
                }
                catch { }
            });

            ReadThread.Start();
        }

        public void Close()
        {
            IsClosing = true;
            Thread.Yield();
            if (ReadThread != null)
            {
                // The thread notices the flag after at most one 50 ms sleep. Join gives up after
                // one second even if the thread is still running.
                ReadThread.Join(1000);
            }
        }

        protected void RaiseDataAvailable()
        {
            lock (locker)
            {
                // Handlers run under locker, so a DataAvailable raise and a NoActivity raise never
                // run at the same time.
                DataAvailableDelegate locked = DataAvailable;
                if (locked != null)
                {
                    locked();
                }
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
            }
        }
    }
}
