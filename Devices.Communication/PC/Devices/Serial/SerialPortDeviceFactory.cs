/*
 * Builds a DeviceContainer for a serial port from three parts. The first is a buffer stream filled
 * by an observer chosen by useDedicatedReadThread. The second is a LambdaStream whose reads, seeks
 * and length come from that buffer while its writes go straight to the port. The third is a
 * configurator that opens the port and observer and toggles raw traffic logging. The logging flags
 * are locals captured by the stream's delegates and changed only through the toggle action given
 * to the configurator.
 */
using Common.Interfaces;
using Common;
using Devices.Common.Devices;
using Devices.Common.Interfaces.Devices;
using System;
using System.IO;
using System.IO.Ports;
using Devices.Common.Protocol.Interpreters;
using Devices.Common;

namespace Devices.Communication.PC.Devices.Serial
{
    public static class SerialPortDevice
    {
        public const string COM_PORT_SETTING = "SerialPortDevice.ComPort";
        /// <summary>
        /// Convenience overload that builds the SerialPort from a port name and a baud rate, 115200
        /// unless given.
        /// </summary>
        public static DeviceContainer Create(string comPortName, int bufferSize, bool useDedicatedReadThread, Action<Exception> onError, ILog logger, int baudRate = 115200, IDeviceDetails deviceDetails = null)
        {
            return Create(new SerialPort(comPortName, baudRate), bufferSize, useDedicatedReadThread, onError, logger, deviceDetails);
        }

        public static DeviceContainer Create(SerialPort serialPort, int bufferSize, bool useDedicatedReadThread, Action<Exception> onError, ILog logger, IDeviceDetails deviceDetails = null)
        {
            // Captured by the read and write delegates below, so toggling them through the
            // configurator takes effect on the next call.
            bool isLoggingReads = false;
            bool isLoggingWrites = false;

            // Shared between the observer, which writes received bytes into it, and the stream's
            // read, seek and length delegates.
            TypewriterMemoryStream readerStream = new TypewriterMemoryStream(bufferSize);

            ISerialObserver serialObserver;

            if (!useDedicatedReadThread)
            {
                serialObserver = new global::Devices.Communication.Devices.SerialPortDeviceObserver(serialPort, readerStream, logger);
            }
            else
            {
                serialObserver = new SerialPortDeviceDedicatedThreadObserver(serialPort, readerStream, logger);
            }

            // Without supplied details the observer keeps its own default details.
            if (deviceDetails != null)
            {
                serialObserver.Details = deviceDetails;
            }

            LambdaStream stream = new LambdaStream
            {
                GetLengthOverride = () => { return readerStream.Length; },
            };

            stream.SeekOverride = (offset, seekOrigin) => readerStream.Seek(offset, seekOrigin);

            stream.ReadOverride = (b, o, c) =>
            {
                try
                {
                    int read = readerStream.Read(b, o, c);

                    if (read > 0 && isLoggingReads)
                    {
                        // Example: the two bytes 0x0A and 0xFF give "Rx(2): 0A-FF".
                        var message = "Rx(" + read + "): " + BitConverter.ToString(b, o, read);
                        // Small reads go to the small-size category as well as to the general raw
                        // read category.
                        if (read <= DeviceLoggingDiagnosticCategories.RawLogSmallSize)
                        {
                            logger.Diag(DeviceLoggingDiagnosticCategories.RAW_READ_SMALL, message);
                        }

                        logger.Diag(DeviceLoggingDiagnosticCategories.RAW_READ, message);
                    }

                    return read;
                }
                catch (IOException ex)
                {
                    // port was likely unexpectedly closed and something tried to read again
                    logger.ExceptionReport(ex, "Port was closed and a Read() was sent!");
                    // Returning 0 reports no data to the caller instead of propagating the
                    // exception.
                    return 0;
                }
            }; 
            stream.WriteOverride = (b, o, c) =>
            {
                // Writes bypass the buffer stream and go directly to the port, before any logging.
                serialPort.Write(b, o, c);

                if (isLoggingWrites)
                {
                    var message = "Tx(" + c + "): " + BitConverter.ToString(b, o, c);

                    if (c <= DeviceLoggingDiagnosticCategories.RawLogSmallSize)
                    {
                        logger.Diag(DeviceLoggingDiagnosticCategories.RAW_WRITE_SMALL, message);
                    }

                    logger.Diag(DeviceLoggingDiagnosticCategories.RAW_WRITE, message);
                }
            };
            // Closing the stream closes the port first and then closes the observer.
            stream.CloseCallback = () =>
            {
                serialPort.Close();
                serialObserver.Close();
            };

            Action<bool, bool> toggleLogging = (isRead, isWrite) =>
            {
                isLoggingReads = isRead;
                isLoggingWrites = isWrite;
            };

            var serialPortDeviceConfigurator = new SerialPortDeviceConfigurator(serialPort, serialObserver, toggleLogging, onError, logger);

            return new DeviceContainer(stream, serialObserver, serialPortDeviceConfigurator);
        }
    }

    /// <summary>
    /// Opens the port and observer together, forwards logging toggles into the factory's captured
    /// flags, and reports baud changes as unsupported.
    /// </summary>
    internal class SerialPortDeviceConfigurator : IDeviceConfigurator
    {
        private Action<bool, bool> ToggleLogging;

        private Action<Exception> OnError;
        private SerialPort Port;
        private ILog Logger;
        private ISerialObserver Observer;

        public SerialPortDeviceConfigurator(SerialPort serialPort, ISerialObserver observer, Action<bool, bool> toggleLogging, Action<Exception> onError, ILog logger)
        {
            ToggleLogging = toggleLogging;
            Port = serialPort;
            Logger = logger;
            OnError = onError;
            Observer = observer;
        }

        public bool IsOpen
        {
            get
            {
                return Port.IsOpen;
            }
        }

        public bool Open()
        {
            try
            {
                // Opening an already open port is skipped, but the observer is opened on every
                // call.
                if (!Port.IsOpen)
                {
                    Port.Open();
                }
                Observer.Open(Logger);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Only an access-denied failure is reported to the log and the error callback and
                // turned into false. Other exceptions propagate to the caller.
                Logger.ExceptionReport(ex, "SerialPort.Open() threw UnauthorizedAccessException!");
                OnError(ex);
                return false;
            }
            return true;
        }

        public void ToggleThroughputLogging(bool enableReadLogging, bool enableWriteLogging)
        {
            ToggleLogging(enableReadLogging, enableWriteLogging);
        }


        public bool CanChangeBaudRate
        {
            get { return false; }
        }

        /// <summary>
        /// Always refuses, so the baud rate stays as set when the port was created.
        /// </summary>
        public bool SetBaud(uint baudRate)
        {
            return false;
        }
    }

    /// <summary>
    /// Fixed details used when none are supplied. IsSameDevice and SupportedVIDPID accept
    /// everything.
    /// </summary>
    internal class SerialPortDeviceDetails : IDeviceDetails
    {
        public string PrettyName
        {
            get { return "Direct ComPort Device"; }
        }
        public string SerialNumber
        {
            get { return "987654321"; }
        }
        public string Location
        {
            get { return "spot1"; }
        }
        public string DeviceID
        {
            get { return "0"; }
        }
        public bool IsSameDevice(IDeviceDetails other)
        {
            return true;
        }
        public bool SupportedVIDPID()
        {
            return true;
        }
    }
}
