using USBDev = SLSUSBNET;
using Edge.Common.Math;
using System;
using System.Collections.Generic;
using ProteusCommand;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Edge.Common.Events;
using ProteusCommand.MiniAppCommands;
using System.Collections;

namespace USBAssembly
{
    /// <summary>
    /// Handles USB Communications
    /// </summary>
    public class USBCommunicator : IDisposable
    {
        /// <summary>
        /// Rebuilt by EnumDevices on each call: it is cleared first, then one entry is added for
        /// each index whose serial number and description could both be read. Devices hands out a
        /// copy as an array, so callers cannot change this list.
        /// </summary>
        private List<USBDeviceEnum> _devices = new List<USBDeviceEnum>();
        /// <summary>
        /// Maps the serial number or description used to open a device to its native handle, boxed
        /// as an int. A serial-number open stores ReadHandle here and a description open stores its
        /// single read/write handle. StringToHandle reads entries, CloseUSBDevice removes them, and
        /// Dispose closes whatever is still present.
        /// </summary>
        private Hashtable _htDevices = new Hashtable();

        private string _selectedSerialOrDescription = string.Empty;

        /// <summary>
        /// Completion signal shared by all worker threads. Each worker sets it in its finally block
        /// after every wait, whether a request ran, failed, timed out idle after 30 s or was told
        /// to stop. A single event cannot tell a read completion from a write completion.
        /// </summary>
        private EventWaitHandle _primaryWaitHandle = new AutoResetEvent(false);

        /// <summary>
        /// Request signals for the read and write workers. Because they are auto-reset, each Set
        /// releases exactly one WaitOne and then clears, so one Set means one transfer. A Set made
        /// before the worker starts waiting stays pending until it does.
        /// </summary>
        private EventWaitHandle _readWaitHandle = new AutoResetEvent(false);
        private EventWaitHandle _writeWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Wakes CloseUSBDeviceThread; CloseThreads also sets it so that loop can notice
        /// RequestTerminate.
        /// </summary>
        private EventWaitHandle _closeWaitHandle = new AutoResetEvent(false);

        /// <summary>
        /// <para>Timeout length in milliseconds for write (bulk or otherwise)</para>
        /// <para>60 seconds</para>
        /// </summary>
        private const int _defaultTimeoutMillisecondsWrite = 60 * 1000;
        /// <summary>
        /// <para>Timeout length in milliseconds for read (bulk or otherwise)</para>
        /// <para>60 seconds</para>
        /// </summary>
        private const int _defaultTimeoutMillisecondsRead = 60 * 1000;

        /// <summary>
        /// Time in milliseconds the worker threads wait for a request before checking for termination
        /// </summary>
        private const int _threadWaitMilliseconds = 30 * 1000;

        /// <summary>
        /// Orders logger changes against the check-then-write sequences in this class. The Logger
        /// getter takes no lock, so each writer here locks this object around both the null check
        /// and WriteLine. The setter's lock then waits until that pair is finished.
        /// </summary>
        private readonly object loggerSyncRoot = new object();
        private TextWriter logger;
        public TextWriter Logger
        {
            get => logger;
            set
            {
                lock (loggerSyncRoot)
                {
                    logger = value;
                }
            }
        }

        /// <summary>
        /// Guards RequestTerminate and the three mailbox accessors. The mailboxes are created once
        /// and never replaced in this class, so this lock only orders access to the references;
        /// their contents are protected by each mailbox's own lock.
        /// </summary>
        private object _syncObject = new object();

        /// <summary>
        /// Stop flag for the worker loops, set by CloseThreads. Each worker checks it before
        /// waiting and again right after being woken. The wake-up that CloseThreads sends therefore
        /// makes the worker break out instead of performing a transfer.
        /// </summary>
        private bool RequestTerminate
        {
            get { lock (_syncObject) { return _requestTerminate; } }
            set { lock (_syncObject) { _requestTerminate = value; } }
        }

        /// <summary>
        /// Mailbox shared by ReadFileThreaded and ReadThreadMethod; one instance is reused for
        /// every threaded read.
        /// </summary>
        private ReadWriteData _readData = new ReadWriteData();
        private ReadWriteData ReadData
        {
            get { lock (_syncObject) { return _readData; } }
        }

        /// <summary>
        /// Mailbox shared by WriteFileThreaded and WriteThreadMethod; one instance is reused for
        /// every threaded write.
        /// </summary>
        private ReadWriteData _writeData = new ReadWriteData();
        private ReadWriteData WriteData
        {
            get { lock (_syncObject) { return _writeData; } }
        }

        /// <summary>
        /// Mailbox that CloseUSBDeviceThread reads for the handle to close and writes to when
        /// closing throws.
        /// </summary>
        private CloseUSBData _closeData = new CloseUSBData();
        private CloseUSBData CloseData
        {
            get { lock (_syncObject) { return _closeData; } }
        }

        /// <summary>
        /// Hand-off record between a caller and a worker thread. The caller fills DeviceHandle,
        /// SerialNumberOrDescription and the buffer, wakes the worker and waits. The worker stores
        /// the byte count and either null or an error text in ExceptionString, and the caller turns
        /// a non-empty text into an exception. Properties lock on the record's own object, while
        /// DeviceHandle and SerialNumberOrDescription are plain fields without a lock.
        /// </summary>
        public class ReadWriteData
        {
            private string _exception;
            private bool _readWriteDone;

            public int DeviceHandle;
            
            private byte[] _buffer;
            private uint _bufferSize;

            private ulong _bytesReadOrWritten;

            /// <summary>
            /// Transfer length requested for the current operation. Only InitializeBuffer changes
            /// it, and the workers use it both as the length to move and as the value the byte
            /// count must equal.
            /// </summary>
            public uint BufferSize
            {
                get { lock (_syncObject) { return _bufferSize; } }
            }

            /// <summary>
            /// Prepares the buffer before each request. A new array is allocated only when the size
            /// changes, so repeated 64-byte requests reuse one array; a size of 0 gives an empty
            /// array.
            /// </summary>
            public void InitializeBuffer(uint bufferSize)
            {
                lock (_syncObject)
                {
                    _bufferSize = bufferSize;
                    if (_buffer == null || _buffer.Length != bufferSize)
                    {
                        _buffer = new byte[(int)bufferSize];
                    }
                    else
                    {
                        _buffer.Initialize();
                    }
                }
            }

            /// <summary>
            /// Copies data into the existing buffer from index 0, so InitializeBuffer must run
            /// first, since a null buffer makes CopyTo throw. Data longer than BufferSize makes
            /// CopyTo throw ArgumentException. Shorter data leaves the rest of the buffer as it
            /// was.
            /// </summary>
            public void SetBufferData(byte[] data)
            {
                lock (_syncObject)
                {
                    data.CopyTo(_buffer, 0);
                }
            }

            private object _syncObject = new object();
            /// <summary>
            /// Returns a clone taken under the lock, so the caller's array is a snapshot that a
            /// later request cannot overwrite.
            /// </summary>
            public byte[] Buffer
            {
                get { lock (_syncObject) { return (byte[])_buffer.Clone(); } }
            }

            /// <summary>
            /// Key the write worker passes to WriteFileOverlapped with each request.
            /// </summary>
            public string SerialNumberOrDescription = string.Empty;

            public ulong BytesReadOrWritten
            {
                get { lock (_syncObject) { return _bytesReadOrWritten; } }
                set { lock (_syncObject) { _bytesReadOrWritten = value; } }
            }

            /// <summary>
            /// Null or empty means the last request succeeded. Any other text is the worker's error
            /// message, which the waiting caller rethrows as a plain Exception.
            /// </summary>
            public string ExceptionString
            {
                get { lock (_syncObject) { return _exception; } }
                set { lock (_syncObject) { _exception = value; } }
            }
            public bool ReadWriteDone
            {
                get { lock (_syncObject) { return _readWriteDone; } }
                set { lock (_syncObject) { _readWriteDone = value; } }
            }
        }

        /// <summary>
        /// Mailbox for the close worker: DeviceHandle is the native handle CloseUSBDeviceThread
        /// closes, and Exception keeps whatever the last attempt threw, a ThreadAbortException
        /// included.
        /// </summary>
        class CloseUSBData
        {
            private string _serial;
            private int _deviceHandle;
            private Exception _exception;

            public string SerialOrDescription
            {
                get { lock (_syncObject) { return _serial; } }
                set { lock (_syncObject) { _serial = value; } }
            }
            public Exception Exception
            {
                get { lock (_syncObject) { return _exception; } }
                set { lock (_syncObject) { _exception = value; } }
            }
            public int DeviceHandle
            {
                get { lock (_syncObject) { return _deviceHandle; } }
                set { lock (_syncObject) { _deviceHandle = value; } }
            }
            private object _syncObject = new object();
        }


        /// <summary>
        /// Worker threads, created lazily by StartReadThread and StartWriteThread and stopped by
        /// CloseThreads. They are foreground threads, because IsBackground is never set, so while
        /// alive they keep the process running. An idle worker just wakes every 30 s and waits
        /// again.
        /// </summary>
        private Thread _readThread = null;
        private Thread _writeThread = null;
        private Thread _closeThread = null;

        /// <summary>
        /// Reported as the second data item of the progress event raised every 100 responses in
        /// IssueCommand and IssueReadCommand, after the response count. This class never changes
        /// it, so it carries whatever the caller set.
        /// </summary>
        public uint UnknownFileLength = 0;

        private bool _requestTerminate = false;

        /// <summary>
        /// Presently used Enums with threads
        /// </summary>
        public USBDeviceEnum[] Devices { get { return _devices.ToArray(); } }

        /// <summary>
        /// Asks SLS_ListDevices for the number of attached devices while holding the static lock.
        /// Any failure gives 0: an undefined status, a status other than OK, or an exception from
        /// the native call. A result of 0 can therefore mean either no devices or a failed query.
        /// </summary>
        public uint DeviceCount
        {
            get
            {
                byte[] DeviceCount = new byte[4];
                byte[] DeviceData = new byte[64];
                uint RetVal;
                int Options;

                lock (locker)
                {

                    try
                    {
                        // Option bits passed to SLS_ListDevices; the same variable then receives
                        // the returned status. The literal is above int.MaxValue, so casting that
                        // constant to int would not compile without unchecked.
                        Options = unchecked((int)0x80000000);
                        Options = USBDev.SLSNETAPI.SLS_ListDevices(DeviceCount, DeviceData, Options);
                        // A return value outside the Device_State enum is treated like an error
                        // status rather than read as a count.
                        if (Enum.IsDefined(typeof(USBDev.SLSNETAPI.Device_State), Options)) //defined abort
                        {
                            if (Options != (int)USBDev.SLSNETAPI.Device_State.SLS_STATUS_OK)
                            {
                                RetVal = 0;
                            }
                            else
                            {
                                // The four bytes written into DeviceCount are decoded from offset
                                // 0 as a 32-bit count, in whatever byte order ByteArray.ToUInt32
                                // uses.
                                RetVal = ByteArray.ToUInt32(DeviceCount, 0);
                            }
                        }
                        else
                        {
                            RetVal = 0;
                        }
                    }
                    catch
                    {
                        RetVal = 0;
                    }
                }

                return RetVal;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Shuts down our threads
        /// </summary>
        public void Dispose()
        {
            // Workers are stopped before any handle is closed; then every device still in the
            // table is closed.
            this.CloseThreads();
            // The keys are first copied into a new ArrayList because CloseUSBDevice removes each
            // entry from _htDevices. Removing from a Hashtable while enumerating its live Keys
            // collection makes the enumerator throw InvalidOperationException.
            foreach (string device in new ArrayList(_htDevices.Keys))
                CloseUSBDevice(device, 0);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the workers in two passes. First it sets the stop flag and wakes every live
        /// worker. Then it gives each worker up to one second to finish its loop and aborts any
        /// still running, so a worker blocked inside a transfer of up to 60 s is cut short.
        /// </summary>
        private void CloseThreads()
        {
            // The flag is set before any Set, so a woken worker sees it at its post-wait check and
            // exits without touching the device.
            this.RequestTerminate = true;

            if (_readThread != null && _readThread.IsAlive)
            {
                _readWaitHandle.Set();
            }

            if (_writeThread != null && _writeThread.IsAlive)
            {
                _writeWaitHandle.Set();
            }

            if (_closeThread != null && _closeThread.IsAlive)
            {
                _closeWaitHandle.Set();
            }



            // Join(1000) returns false if the thread is still alive after one second, for example
            // while ReadFileOverlapped is still inside a 60 s wait; only then is the thread
            // aborted.
            if (_readThread != null && _readThread.IsAlive && !_readThread.Join(1000)) // No event to wait on
            {
                _readThread.Abort();
            }


            if (_writeThread != null && _writeThread.IsAlive && !_writeThread.Join(1000))
            {
                _writeThread.Abort();
            }

            if (_closeThread != null && _closeThread.IsAlive && !_closeThread.Join(1000))
            {
                _closeThread.Abort();
            }
        }

        /// <summary>
        /// Each pass waits up to 30 s for a request, and an idle timeout just loops back to the
        /// stop check. On a request it reads BufferSize bytes, stores the bytes and count into
        /// ReadData, and marks a short read as an error. The finally sets _primaryWaitHandle on
        /// every pass, so the caller blocked in ReadFileThreaded is released whether the read
        /// succeeded, failed or was aborted.
        /// </summary>
        private void ReadThreadMethod()
        {
            while (!RequestTerminate)
            {
                try
                {
                    // Passing false for exitContext means the wait does not leave a
                    // synchronization context.
                    if (_readWaitHandle.WaitOne(USBCommunicator._threadWaitMilliseconds, false))
                    {
                        if (RequestTerminate)
                        {
                            break;
                        }

                        ReadWriteData data = ReadData;
                        // This array is only a placeholder: ReadFileOverlapped assigns a freshly
                        // allocated buffer through its out parameter.
                        byte[] Buffer = new byte[data.BufferSize];
                        int DevHandle = data.DeviceHandle;
                        uint BufferSize = data.BufferSize;
                        // The timeout is the write constant, which has the same 60 s value as the
                        // read constant. A request can therefore block this worker for up to a
                        // minute, plus any time spent waiting for the static lock.
                        int BytesRead = ReadFileOverlapped(DevHandle,
                            out Buffer,
                            BufferSize,
                            USBCommunicator._defaultTimeoutMillisecondsWrite
                        );
                        
                        // The data is copied into the mailbox even after a short read, so the
                        // caller still receives the partial bytes along with the error.
                        data.SetBufferData(Buffer);
                        data.BytesReadOrWritten = (ulong)BytesRead;

                        // Worked example: a 64-byte request that returns 40 bytes stores
                        // "ReadThread mismatch: invalid length 40 of 64". ReadFileThreaded
                        // rethrows that text after copying out the 64-byte buffer.
                        if (BytesRead == BufferSize)
                            data.ExceptionString = null;
                        else
                            data.ExceptionString = "ReadThread mismatch: invalid length " + BytesRead + " of " + BufferSize;                        
                    }
                }
                catch (ThreadAbortException)
                {
                    // On .NET Framework a ThreadAbortException is raised again at the end of this
                    // catch unless the abort is reset. The finally below still releases the
                    // caller, and the loop then ends.
                    Trace.Write("*** ReadThread aborted");
                    ReadData.ExceptionString = "ReadThread aborted";
                }
                catch (Exception e)
                {
                    ReadData.ExceptionString = e.Message;
                }
                finally
                {
                    _primaryWaitHandle.Set();
                }
            }
        }

        /// <summary>
        /// Shaped like ReadThreadMethod: it waits up to 30 s, writes the mailbox buffer through
        /// WriteFileOverlapped, records the count, marks a short write as an error and always sets
        /// _primaryWaitHandle. On any other exception it also reads single bytes from the device
        /// until nothing more arrives, discarding them.
        /// </summary>
        private void WriteThreadMethod()
        {
            while (!RequestTerminate)
            {
                try
                {
                    if (_writeWaitHandle.WaitOne(USBCommunicator._threadWaitMilliseconds, false))
                    {
                        if (RequestTerminate)
                        {
                            break;
                        }

                        ReadWriteData data = WriteData;
                        byte[] Buffer = data.Buffer;
                        uint BufferSize = data.BufferSize;
                        // The mailbox key is passed along, and WriteFileOverlapped performs the
                        // write on WriteHandle.
                        int BytesWritten = WriteFileOverlapped(data.SerialNumberOrDescription,
                            Buffer, //No Need for Copy -> Interface copys to a local buffer 
                            BufferSize,
                            USBCommunicator._defaultTimeoutMillisecondsWrite
                            );

                        data.BytesReadOrWritten = (ulong)BytesWritten;

                        if (data.BytesReadOrWritten == BufferSize)
                            data.ExceptionString = null;
                        else
                            data.ExceptionString = "WriteThread mismatch: invalid length " + BytesWritten + " of " + BufferSize;
                    }
                }
                catch (ThreadAbortException)
                {
                    // Storing the abort text means the caller released by the finally sees an
                    // error rather than the previous request's result.
                    WriteData.ExceptionString = "WriteThread aborted";
                }
                catch (Exception e)
                {
                    // The error text is stored before the drain below, so the caller sees the
                    // write failure even if draining also fails.
                    WriteData.ExceptionString = e.Message;

                    // Drains pending input one byte at a time with a 300 ms wait. The loop ends at
                    // the first read that returns 0 bytes or throws; a timeout throws
                    // UsbTimeoutException, which is swallowed here. Each drained byte prints a dot
                    // to the trace.
                    try
                    {
                        byte[] Buffer = new byte[1];
                        while (ReadFileOverlapped(WriteData.DeviceHandle,
                            out Buffer,
                            1,
                            300) > 0)
                            Trace.Write(".");
                        Trace.WriteLine(".");
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    _primaryWaitHandle.Set();
                }
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds _devices from the current device count, asking for the serial number and then
        /// the description of each index. A failure on one index is traced and that device is
        /// skipped. The returned value is the number of devices actually listed, which can be lower
        /// than DeviceCount.
        /// </summary>
        public uint EnumDevices()
        {
            uint DeviceCount;
            string sErrorMessage;

            DeviceCount = this.DeviceCount;
            // Clearing before the query means Devices is empty when the count is 0 or every lookup
            // fails.
            _devices.Clear();

            if (DeviceCount > 0)
            {
                for (uint Index = 0; Index < DeviceCount; Index++)
                {
                    try
                    {
                        // Both lookups must succeed for the device to be added; an exception from
                        // either skips this index only.
                        string SerialNo = DeviceSerialNumber(Index);
                        string Desc = DeviceDescription(Index);
                        USBDeviceEnum NewDevice = new USBDeviceEnum(SerialNo, Desc);
                        _devices.Add(NewDevice);
                    }
                    catch (UsbException uex)
                    {
                        sErrorMessage = uex.Message;
                        Trace.WriteLine(sErrorMessage);
                    }
                    catch (Exception ex)
                    {
                        sErrorMessage = "Error finding device: " + ex.Message;
                        Trace.WriteLine(sErrorMessage);
                    }
                }
            }

            return (uint)_devices.Count;
        }

        // returns true if successful, false other wise.
        public bool OpenUSBDeviceBySerialNumber(string sDeviceSerial)
        {
            return OpenUSBDeviceBySerialNumber(sDeviceSerial, true);
        }

        /// <summary>
        /// Native read handle from the latest serial-number open. Every overlapped or direct read
        /// in this class is issued on it, and CloseUSBDevice sets it to 0 when that device is
        /// closed.
        /// </summary>
        public int ReadHandle { get; set; }

        /// <summary>
        /// Native write handle from the latest serial-number open, and every overlapped or direct
        /// write is issued on it. It is not stored in _htDevices, so it is reached only through
        /// this property.
        /// </summary>
        public int WriteHandle { get; set; }

        /// <summary>
        /// Opens the device twice under the static lock: once for a write handle with read and
        /// write access and once for a read handle. Both calls use the same open-by-serial flags,
        /// and the last CreateFile argument picks the handle kind. Both handles replace the
        /// instance-wide ReadHandle and WriteHandle, so opening a second serial redirects all later
        /// overlapped transfers to it. The result is true whenever no exception was thrown, and the
        /// handle values are stored as returned.
        /// </summary>
        public bool OpenUSBDeviceBySerialNumber(string sDeviceSerial, bool overlapped)
        {
            bool flag = false;
            try
            {
                lock (locker)
                {
                    // The lock is reentrant, so reading DeviceCount here does not deadlock even
                    // though it takes the same static lock.
                    uint numDev = this.DeviceCount;
                    int readflags = (int)(SLSUSBInterface.SLS_OPEN_BY_SERIAL_NUMBER | SLSUSBInterface.SLS_GET_READ_HANDLE);
                    if (overlapped) readflags |= (int)SLSUSBInterface.SLS_ENABLE_OVERLAPPED;


                    // Any existing entry for this serial is closed before new handles are created.
                    // That close also closes and clears ReadHandle and WriteHandle when they
                    // belong to this serial.
                    if (_htDevices.ContainsKey(sDeviceSerial))
                        CloseUSBDevice(sDeviceSerial, 0);

                    byte[] OpenByData = new byte[64];
                    // The serial is written into a 64-byte buffer from offset 0; how it is encoded
                    // and terminated is left to ByteArray.FromString.
                    ByteArray.FromString(sDeviceSerial, ref OpenByData, 0);
                    WriteHandle = USBDev.SLSNETAPI.SLS_W32_CreateFile(
                        OpenByData,
                        unchecked((int)(SLSUSBInterface.GenericRead | SLSUSBInterface.GenericWrite)),
                        (int)SLSUSBInterface.FileShareNothing,
                        IntPtr.Zero,
                        (int)SLSUSBInterface.OpenExisting,
                        readflags,
                        0,
                        (int)SLSUSBInterface.SLS_GET_WRITE_HANDLE
                        );
                    ReadHandle = USBDev.SLSNETAPI.SLS_W32_CreateFile(
                        OpenByData,
                        unchecked((int)SLSUSBInterface.GenericRead),
                        (int)SLSUSBInterface.FileShareNothing,
                        IntPtr.Zero,
                        (int)SLSUSBInterface.OpenExisting,
                        readflags,
                        0,
                        (int)SLSUSBInterface.SLS_GET_READ_HANDLE
                        );
                    // Storing ReadHandle lets CloseUSBDevice recognise a serial-number open by
                    // comparing the table value with ReadHandle, and then release WriteHandle too.
                    _htDevices[sDeviceSerial] = ReadHandle;
                }
                flag = true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(" >> Exception: " + ex.Message);
            }

            return flag;
        }

        // returns true if successful, false other wise.
        public bool OpenUSBDeviceByDescription(string sDescription)
        {
            return OpenUSBDeviceByDescription(sDescription, true);
        }

        /// <summary>
        /// Opens a single handle with read and write access, selected by description, and records
        /// it only if it isn't SLS_DEVICE_NOT_CONNECTED. It does not touch ReadHandle or
        /// WriteHandle, so overlapped transfers keep using the handles of the last serial-number
        /// open. It returns true whenever no exception was thrown, even when the device wasn't
        /// found, and any exception is swallowed.
        /// </summary>
        public bool OpenUSBDeviceByDescription(string sDescription, bool overlapped)
        {
            bool retval = false;

            try
            {
                lock (locker)
                {
                    uint numDev = DeviceCount;
                    byte[] OpenByData = new byte[64];
                    ByteArray.FromString(sDescription, ref OpenByData, 0);

                    // Same flag scheme as the serial-number open, except that the device is
                    // selected by its description string.
                    Int32 readflags = (int)(SLSUSBInterface.SLS_OPEN_BY_DESCRIPTION_) | (int)(SLSUSBInterface.SLS_GET_READ_HANDLE);
                    if (overlapped) readflags |= (int)SLSUSBInterface.SLS_ENABLE_OVERLAPPED;

                    Int32 devHandle = USBDev.SLSNETAPI.SLS_W32_CreateFile(
                    OpenByData,
                    unchecked((int)(SLSUSBInterface.GenericRead | SLSUSBInterface.GenericWrite)),
                    (int)SLSUSBInterface.FileShareNothing,
                    IntPtr.Zero,
                    (int)SLSUSBInterface.OpenExisting,
                    readflags,
                    0,
                    (int)SLSUSBInterface.SLS_GET_WRITE_HANDLE);

                    if (devHandle != SLSUSBInterface.SLS_DEVICE_NOT_CONNECTED)
                    {
                        _htDevices[sDescription] = devHandle;
                    }
                }
                retval = true;
            }
            catch
            {
            }

            return retval;
        }

        /// <summary>
        /// Retrieves the handle of a device attached to the computer (Device must be open)
        /// </summary>
        /// <param name="sSerialNumberOrDescription">Serial Number (or Description) of device to get the handle for</param>
        /// <returns>Windows Handle to USB Device</returns>
        protected virtual int StringToHandle(string sSerialNumberOrDescription)
        {
            // A Hashtable indexer returns null for a missing key, so a device that was never
            // opened or is already closed is reported here as a plain Exception. Otherwise the
            // boxed int is unboxed.
            object hDevice = _htDevices[sSerialNumberOrDescription];
            if (hDevice == null)
                throw new Exception("Invalid serial number or description: " + sSerialNumberOrDescription);

            return (int)hDevice;
        }

        /// <summary>
        /// Reads a packet from a USB device attached to the computer
        /// </summary>
        /// <param name="serialNumberOrDescription">Serial Number (or Description) of device to read from</param>
        /// <param name="buffer">Data read as defined by the file read</param>
        /// <param name="bufferSize">Length of read, in bytes</param>
        /// <param name="timeoutMilliseconds">Time we wait before considering read failed</param>
        /// <returns>Bytes transferred as defined by the file read</returns>
        private uint ReadFileWithWakeUp(string serialNumberOrDescription, ref byte[] buffer, uint bufferSize, Int32 timeoutMilliseconds)
        {
            // The serial argument is not used: the read always goes to ReadHandle, and the signed
            // count is cast to uint.
            return (uint)ReadFileOverlapped(ReadHandle, out buffer, bufferSize, timeoutMilliseconds);
        }

        /// <summary>
        /// Reads a packet from a USB device attached to the computer
        /// </summary>
        /// <param name="serialNumberOrDescription">Serial Number (or Description) of device to read from</param>
        /// <param name="buffer">Data read as defined by the file read</param>
        /// <param name="bufferSize">Length of read, in bytes</param>
        /// <param name="timeoutMilliseconds">Time we wait before considering read failed</param>
        /// <returns>Bytes transferred as defined by the file read</returns>
        private uint ReadFile(string serialNumberOrDescription, ref byte[] buffer, uint bufferSize, Int32 timeoutMilliseconds)
        {
            // The key is looked up first, so a device that isn't open throws before any transfer
            // starts.
            return (uint)ReadFileOverlapped(StringToHandle(serialNumberOrDescription), out buffer, bufferSize, timeoutMilliseconds);
        }

        /// <summary>
        /// Triggers read and waits for its completion
        /// </summary>
        /// <param name="serialNumberOrDescription">Serial Number (or Description) of device to read from</param>
        /// <param name="buffer">Data read as defined by the file read</param>
        /// <param name="bufferSize">Length of read, in bytes</param>
        /// <returns>Bytes transferred as defined by the file read</returns>
        private uint ReadFileThreaded(string serialNumberOrDescription, ref byte[] buffer, uint bufferSize)
        {
            // No wait is needed here. StartReadThread resets _readWaitHandle before starting the
            // thread, and the Set below stays pending on the auto-reset event until the worker
            // reaches its WaitOne.
            StartReadThread(); //DOES NOT WAIT TO START

            ReadWriteData data = ReadData;
            // The previous request's results are cleared so that an old error or count is not
            // reported for this one.
            data.ExceptionString = null;
            data.BytesReadOrWritten = 0;

            data.SerialNumberOrDescription = serialNumberOrDescription;
            // StringToHandle throws for a key that isn't open, before the worker is woken.
            data.DeviceHandle = StringToHandle(serialNumberOrDescription);

            data.InitializeBuffer(bufferSize);

            // Reset discards a completion signal left by any worker's idle 30 s pass. Set then
            // hands the request to the read worker, and WaitOne blocks with no timeout until the
            // worker's finally signals.
            _primaryWaitHandle.Reset();
            _readWaitHandle.Set();
            _primaryWaitHandle.WaitOne();

            // The buffer is copied out before the error check, so it is updated even when an
            // exception follows.
            buffer = data.Buffer;

            if (!String.IsNullOrEmpty(data.ExceptionString))
                throw new Exception(data.ExceptionString);

            return (uint)data.BytesReadOrWritten;
        }

        /// <summary>
        /// Creates a new worker only when there is none or the previous one has ended. Resetting
        /// the request event first stops a leftover signal from starting a read nobody asked for.
        /// </summary>
        private void StartReadThread()
        {
            if (_readThread == null || !_readThread.IsAlive)
            {
                _readWaitHandle.Reset();
                _readThread = new Thread(new ThreadStart(ReadThreadMethod));
                _readThread.Priority = ThreadPriority.AboveNormal;
                _readThread.Start();
            }
        }
        
        /// <summary>
        /// Reads overlapped and will timeout if timeoutMilliseconds time is exceeded
        /// </summary>
        /// <param name="deviceHandle">Device handle retrieved from USBCommunicator.StringToHandle</param>
        /// <param name="buffer">Data read (as defined by the file read)</param>
        /// <param name="bufferSize">Length of the read (in bytes)</param>
        /// <param name="timeoutMilliseconds">Time in Milliseconds to timeout if the read fails</param>
        /// <returns>Bytes transferred (as defined by the file read)</returns>
        private int ReadFileOverlapped(int deviceHandle, out byte[] buffer, uint bufferSize, Int32 timeoutMilliseconds)
        {
            // The lock is static, so one overlapped read blocks every other transfer, open,
            // listing, reset and cancel from any USBCommunicator instance until the read completes
            // or its timeout expires.
            lock (locker)
            {
                int read = 0;
                // A fresh array is allocated on every call and becomes the out buffer, so callers
                // always get a new array of exactly bufferSize bytes.
                byte[] readBuffer = new byte[bufferSize];

                // CreateEvent with manual reset and initial state both false makes an unsignalled
                // auto-reset event, which is signalled when the overlapped read completes. The
                // finally closes it with kernel32 CloseHandle.
                USBDev.SLSNETAPI.OVERLAPPED o = new USBDev.SLSNETAPI.OVERLAPPED {
                    Offset = 0,
                    OffsetHigh = 0,
                    EventHandle = USBDev.SLSNETAPI.CreateEvent(IntPtr.Zero, false, false, null)
                };

                try
                {
                    // A true return means the read completed at once and read already holds the
                    // count. A false return is sorted out by the last Win32 error.
                    if (!USBDev.SLSNETAPI.SLS_W32_ReadFile(ReadHandle, readBuffer,
                        unchecked((int)bufferSize), ref read, ref o))
                    {
                        Int32 nativeOvlError = Marshal.GetLastWin32Error();
                        if (nativeOvlError == unchecked(USBDev.SLSNETAPI.ERROR_IO_PENDING))
                        {
                            // The timeout is cast to uint, so a negative value such as -1 becomes
                            // 0xFFFFFFFF, the INFINITE wait value; 0 makes the wait return
                            // immediately.
                            int r = USBDev.SLSNETAPI.WaitForSingleObject(o.EventHandle, (uint)timeoutMilliseconds);
                            switch (r)
                            {
                                case USBDev.SLSNETAPI.WAIT_ABANDONED:
                                    throw new UsbException("ReadFile abandoned");
                                case USBDev.SLSNETAPI.WAIT_OBJECT_0:
                                    Int32 bytes2read = 0;
                                    // With bWait set to true this call waits for completion. The
                                    // bytes it reports are added to read, which starts at 0.
                                    if (USBDev.SLSNETAPI.SLS_W32_GetOverlappedResult(deviceHandle, ref o, ref bytes2read, true))
                                    {
                                        read += bytes2read;                                    
                                    }
                                    else
                                    {
                                        int devError = Marshal.GetLastWin32Error();

                                        string err = null;

                                        // Errors that match a Device_State value are named in the
                                        // message; others are shown in hex, so 31 becomes "0x1F".
                                        if (Enum.IsDefined(typeof(USBDev.SLSNETAPI.Device_State), devError))
                                        {
                                            err = "SLS_W32_GetOverlappedResult Read Failed - DeviceStatus: " + ((USBDev.SLSNETAPI.Device_State)devError).ToString();
                                        }
                                        else
                                        {
                                            err = "SLS_W32_GetOverlappedResult Read Failed - Error: 0x" + devError.ToString("X");
                                        }

                                        throw new UsbException(err);
                                    }
                                    break;
                                case USBDev.SLSNETAPI.WAIT_TIMEOUT:
                                    Int32 cancelledRead = 0;
                                    // After a timeout the read is cancelled and then waited on
                                    // with GetOverlappedResult, so the driver has finished with
                                    // readBuffer and the OVERLAPPED before the event handle is
                                    // closed. UsbTimeoutException is then thrown, and callers
                                    // catch that type to start timeout recovery.
                                    USBDev.SLSNETAPI.SLS_W32_CancelIo(ReadHandle);
                                    USBDev.SLSNETAPI.SLS_W32_GetOverlappedResult(ReadHandle, ref o, ref cancelledRead, true);
                                    throw new UsbTimeoutException("Read timeout");
                                // Any other wait result leaves the switch without throwing, so the
                                // current count is returned.
                                default:
                                    break;
                            }
                        }
                        else if (nativeOvlError != 0)
                        {
                            Trace.WriteLine("ReadFile error: " + nativeOvlError.ToString("X2"));
                        }
                    }
                }
                finally
                {
                    CloseHandle(o.EventHandle);
                }

                // A short read is traced but not thrown; callers compare the returned count
                // themselves.
                buffer = readBuffer;
                if (read != bufferSize)
                    Trace.WriteLine("ReadFile error (didn't read full packet: " + read + "/64)");

                return read;
            }
        }

        /// <summary>
        /// Reads directly without overlap or timeout
        /// </summary>
        /// <param name="serialOrDescription">Serial Number or Description of device to read from</param>
        /// <param name="buffer">Bytes read from device</param>
        /// <param name="bufferSize">Length of read (in bytes)</param>
        /// <returns>Bytes read (as defined bu the file read)</returns>
        private uint ReadFileDirect(string serialOrDescription, ref byte[] buffer, uint bufferSize)
        {
            // Synchronous read under the static lock: the native call gets a status value instead
            // of an OVERLAPPED and no timeout is set here.
            int bytesRead = 0;

            lock (locker)
            {
                // Called only to validate the key, so a device that isn't open throws; the read
                // itself goes to ReadHandle.
                StringToHandle(serialOrDescription);

                byte[] readBuffer = new byte[bufferSize];
                int err_status = 0;
                if (!USBDev.SLSNETAPI.SLS_W32_ReadFile(ReadHandle, readBuffer,
                    unchecked((int)bufferSize), ref bytesRead, err_status))
                {
                    int nativeOvlError = Marshal.GetLastWin32Error();
                    String err = null;

                    if (Enum.IsDefined(typeof(USBDev.SLSNETAPI.Device_State), nativeOvlError))
                    {
                        err = "ReadFile Direct Failed - DeviceStatus: " + ((USBDev.SLSNETAPI.Device_State)nativeOvlError).ToString();
                    }
                    else
                    {
                        err = "ReadFile Direct Failed - Error: 0x" + nativeOvlError.ToString("X");
                    }

                    Trace.WriteLine("*** " + err);
                    throw new UsbException(err);
                }

                // The out buffer is assigned only on success. On failure the UsbException carries
                // the Device_State name or the hex code.
                buffer = readBuffer;
            }
            return (uint)bytesRead;
        }

        /// <summary>
        /// Issues a threaded command to a USBCommunicator
        /// </summary>
        /// <param name="data">ParameterizedThreadStart data to pass in</param>
        public void IssueCommandThreaded(object data)
        {
            // The cast throws InvalidCastException unless the thread argument is an
            // IssueCommandData. The four-argument overload makes the final-packet timeout equal
            // the read timeout. The count IssueCommand returns is discarded, so an exception is
            // the only result this thread produces.
            IssueCommandData cmdData = (IssueCommandData)data;
            IssueCommand(cmdData.serial, cmdData.cmd, cmdData.timeoutMillisecondsWrite, cmdData.timeoutMillisecondsRead);
        }
        #region Basic USB Communication Raw Method

        /// <summary>
        /// <para>WARNING: DO NOT USE THIS IF YOU DON'T KNOW WHAT YOU'RE DOING</para>
        /// <para>Reads a packet from the USB device.</para>
        /// </summary>
        public uint ReadUSBPacket(string sSerialNumberOrDescription, ref byte[] readBuffer, uint bytesToRead, double timeoutMilliseconds) //ProteusThread
        {
            // Opening by serial number first closes any existing open of that serial, and the
            // finally closes it again. The device is therefore left closed after this call even if
            // it was open before, and ReadHandle and WriteHandle end at 0.
            if (!OpenUSBDeviceBySerialNumber(sSerialNumberOrDescription))
            {
                throw new Exception("Unable to open USB Device " + sSerialNumberOrDescription);
            }

            uint iNumBytesRead = uint.MinValue;
            try
            {
                readBuffer.Initialize();

                // Convert.ToInt32 rounds the double to the nearest integer, with ties going to
                // even: 1500.5 becomes 1500 and 1501.5 becomes 1502. It throws OverflowException
                // beyond the int range.
                iNumBytesRead = ReadFile(sSerialNumberOrDescription, ref readBuffer, bytesToRead, Convert.ToInt32(timeoutMilliseconds));
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseUSBDevice(sSerialNumberOrDescription, timeoutMilliseconds);
            }

            return iNumBytesRead;
        }

        /// <summary>
        /// Reads the USB read stream periodically until it's empty
        /// </summary>
        /// <param name="serial">Serial Number (or Description) of device to open</param>
        public void ClearUSBReadBuffer(string serial)
        {
            // The key is looked up on each pass, and each pass reads one byte with a 500 ms wait.
            // The loop stops at the first read that returns 0 bytes or throws, so a timeout ends
            // it after half a second of silence. Every exception, an unknown serial included, is
            // swallowed.
            try
            {
                byte[] Buffer = new byte[1];
                while (ReadFileOverlapped(StringToHandle(serial),
                    out Buffer,
                    1,
                   500) > 0 /*1/2 second*/);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Attempts to recover by read timeout
        /// </summary>
        /// <param name="serial">Serial Number of device to recover</param>
        /// <param name="recoverBuffer">Buffer in response to recovery</param>
        /// <returns>True if succeeds, False if unable to recover</returns>
        public bool AttemptTimeoutRecovery(string serial, byte[] recoverBuffer)
        {
            // The lookup sits outside the try, so an unknown serial throws to the caller instead
            // of returning false.
            byte[] increment = new byte[64];
            int hDevice = StringToHandle(serial);

            // The packet is 64 bytes, with DummyCommand in byte 0 and zeros everywhere else.
            increment[0] = (byte)CommandNumbers.DummyCommand;

            try
            {
                // Pending I/O on the table handle is cancelled first. For a serial-number open
                // that handle is ReadHandle, the one the timed-out read was using.
                USBDev.SLSNETAPI.SLS_W32_CancelIo(hDevice);

                // Only a full 64-byte write goes on to the read. A short write returns false, and
                // a write error or read timeout is swallowed and also returns false.
                if (WriteFileOverlapped(serial, increment, 64, 3000) == 64)
                {
                    // The reply is read into a temporary array and then copied into recoverBuffer
                    // in place, which is how the caller's response array receives the device's
                    // answer without a ref parameter. True is returned even if that read was
                    // short.
                    byte[] recoverBufferTemp = new byte[recoverBuffer.Length];
                    ReadFileOverlapped(hDevice, out recoverBufferTemp, (uint)recoverBufferTemp.Length, 3000);
                    recoverBufferTemp.CopyTo(recoverBuffer, 0);

                    return true;
                }
            }
            catch
            {
                // silently ignore this error
            }

            return false;
        }
        #endregion
        #region Standard Issue Command Method

        /// <summary>
        /// <para>Issue Command utilizes the basic USB communication interface to:</para>
        /// <para>- Submit a Command</para>
        /// <para>- Receive a Command's response</para>
        /// <para>- Transmit command packets (if command supports)</para>
        /// <para>- Attempt recovery from read timeouts (if command supports)</para>
        /// </summary>
        /// <param name="serial">Serial number of Proteus SLS USB Device</param>
        /// <param name="cmd">ProteusCommand.Base</param>
        /// <returns>Amount of commands sent, or 0 if no packets need to be sent</returns>
        public int IssueCommand(string serial, BaseCommand cmd) //ProteusThread
        {
            // Uses the 60 s defaults for writes, reads and final-packet reads.
            return IssueCommand(serial, cmd,
                _defaultTimeoutMillisecondsWrite,
                _defaultTimeoutMillisecondsRead,
                _defaultTimeoutMillisecondsRead);
        }

        public int IssueCommand(string serial, BaseCommand cmd, double timeoutMillisecondsWrite, double timeoutMillisecondsRead) //ProteusThread
        {
            // The final-packet read timeout is set equal to the ordinary read timeout.
            return IssueCommand(serial, cmd, 
                timeoutMillisecondsWrite,
                timeoutMillisecondsRead,
                timeoutMillisecondsRead);
        }

        /// <summary>
        /// <para>Issue Command utilizes the basic USB communication interface to:</para>
        /// <para>- Submit a Command</para>
        /// <para>- Receive a Command's response</para>
        /// <para>- Transmit command packets (if command supports)</para>
        /// <para>- Attempt recovery from read timeouts (if command supports)</para>
        /// </summary>
        /// <param name="serial">Serial number of Proteus SLS USB Device</param>
        /// <param name="cmd">ProteusCommand.Base</param>
        /// <param name="timeoutMillisecondsWrite">Time in Milliseconds to timeout on writes</param>
        /// <param name="timeoutMillisecondsRead">Time in Milliseconds to timeout on reads</param>
        /// <param name="timeoutFinalPacketRead">Time in Milliseconds to timeout on Reads when waiting for the final packet response</param>
        /// <returns>Amount of commands sent, or 0 if no packets need to be sent</returns>
        public int IssueCommand(string serial, BaseCommand cmd, double timeoutMillisecondsWrite, double timeoutMillisecondsRead, double timeoutFinalPacketRead) //ProteusThread
        {
            // The thread id appears as four hex digits, so managed thread 12 logs as "0x000C".
            string methodLogName = "IssueCommand -> 0x" + Thread.CurrentThread.ManagedThreadId.ToString("X4") + " >> Command: 0x";
            Trace.WriteLine(methodLogName + cmd.CommandNum.ToString("X2"));

            Exception exception = null;

            int retriesNeeded = 0;
            try
            {
                byte[] cmdPacket = cmd.CommandPacket;

                // A short write is only traced; the command carries on and waits for a response.
                ulong writeLen = WriteFileWithWakeUp(serial, cmd, cmdPacket, Convert.ToInt32(timeoutMillisecondsWrite));
                if (writeLen != (ulong)cmdPacket.Length)
                    Trace.WriteLine("WriteFile wrote incorrect length: " + writeLen + "/" + cmdPacket.Length);

                // Responses are always read as 64-byte packets, and one array is reused across the
                // loop.
                byte[] resp = new byte[64];
                ResponseParseResults results = ResponseParseResults.Failed;
                UInt32 loopCounter = 0;
                UInt32 updateLimit = 100;

                // Reads responses until ParseResponse stops answering KeepWaiting. A Failed result
                // is checked against the status in byte 0. The known error statuses and any
                // unknown value throw ProteusCmdException, while RSP_SUCCESS ends the loop without
                // an error. For EncryptCheck a Failed result is not checked at all and simply ends
                // the loop.
                do
                {
                    resp.Initialize();
                    try
                    {
                        ReadFileWithWakeUp(serial,
                            ref resp,
                            64,
                            Convert.ToInt32(timeoutMillisecondsRead));
                    }
                    catch (UsbTimeoutException ex1)
                    {
                        // On a timeout, commands that support it send the dummy command. Its reply
                        // is written into resp and parsed below as if it were this command's
                        // response. Other commands, or a failed recovery, turn the timeout into a
                        // UsbException.
                        if (cmd.SupportsTimeoutRecoveryCommand)
                        {
                            if (!AttemptTimeoutRecovery(serial, resp))
                                throw new UsbException("Unable to recover from read timeout");
                        }
                        else
                        {
                            throw new UsbException(ex1.Message, ex1);
                        }
                    }

                    results = cmd.ParseResponse(resp);

                    if (results == ResponseParseResults.Failed && cmd.CommandNum != (byte)CommandNumbers.EncryptCheck)
                    {
                        #region Check resp Byte 0 For Invalid Status Codes

                        switch (resp[0])
                        {
                            case (byte)CommandStatus.RSP_UNKNOWN_CMD:   throw new ProteusCmdException(ProteusCmdError.UnknownCommand, ProteusCmdErrorCategory.USBResponse,
                                                                            string.Format("Command (0x{0:X2}) is an unknown command.\r\n" +
                                                                            "Possible causes:\r\n  - Wrong/No MiniApp is loaded\r\n  - Downlevel firmware\r\n  - Non-implemented command", cmdPacket[0]));
                            case (byte)CommandStatus.RSR_UNKNOWN_CMD:   throw new ProteusCmdException(ProteusCmdError.UnknownCommand_RecoveryMode, ProteusCmdErrorCategory.USBResponse,
                                                                            string.Format("Command (0x{0:X2}) is an unknown command in Recovery Mode.", cmdPacket[0]));
                            case (byte)CommandStatus.RSP_PORT_INACTIVE: throw new ProteusCmdException(ProteusCmdError.PortInactive, ProteusCmdErrorCategory.USBResponse,
                                                                            string.Format("USB is not currently available on the device.\r\n" +
                                                                            "If the device is plugged into a vehicle,\r\nplease unplug it and try again.", cmdPacket[0]));
                            case (byte)CommandStatus.RSP_SUCCESS: break;
                            default:
                                throw new ProteusCmdException(ProteusCmdError.InvalidReturnCode, ProteusCmdErrorCategory.USBResponse, String.Format("Invalid Response received (0x{0:X2}) for the given Command (0x{1:X2})", resp[0], cmdPacket[0]));
                        }
                        #endregion
                    }
                    // Every response read is counted, the first one included, so a successful call
                    // without payload returns at least 1.
                    retriesNeeded++;
                    ++loopCounter;
                    // Progress is reported every 100 responses with the response count and
                    // UnknownFileLength; for example, 250 responses raise two events, carrying 100
                    // and 200.
                    if (loopCounter >= updateLimit)
                    {
                        GeneralEvent.GeneralEventArgs eventArgs = new GeneralEvent.GeneralEventArgs();
                        eventArgs.AddEventData((uint)retriesNeeded);
                        eventArgs.AddEventData(UnknownFileLength);
                        GeneralEvent.InvokeGeneralEvent(this, eventArgs);
                        loopCounter = 0;
                    }
                } while (results == ResponseParseResults.KeepWaiting);
                // Payload chunks are sent only after the command's own response loop has finished,
                // and their response count is added to the total.
                if (cmd.PacketData != null)
                {
                    retriesNeeded += IssueCommandPacket(serial, cmd, timeoutMillisecondsWrite, timeoutMillisecondsRead, timeoutFinalPacketRead);
                }
            }
            catch (Exception ex)
            {
                // Every exception, protocol errors from the status check included, is traced here
                // and thrown again below, so callers see the same exception object and type.
                Trace.WriteLine(" >> Exception: " + ex.Message);
                if (exception == null)
                    exception = ex;
            }

            if (exception != null)
                throw exception;

            return retriesNeeded;
        }

        #region Standard Issue Command Method again (for special cases)

        /// <summary>
        /// <para>Issue Command utilizes the basic USB communication interface to:</para>
        /// <para>- Submit a Command</para>
        /// <para>- Receive a Command's response</para>
        /// <para>- Acknowledge each response back to the device</para>
        /// <para>- Transmit command packets (if command supports)</para>
        /// </summary>
        /// <param name="serial">Serial number of Proteus SLS USB Device</param>
        /// <param name="cmd">ProteusCommand.Base</param>
        /// <returns>Amount of commands sent, or 0 if no packets need to be sent</returns>
        public int IssueReadCommand(string serial, BaseCommand cmd)
        {
            // Uses the 60 s defaults for writes, reads and final-packet reads.
            return IssueReadCommand(serial, cmd,
                _defaultTimeoutMillisecondsWrite,
                _defaultTimeoutMillisecondsRead,
                _defaultTimeoutMillisecondsRead);
        }

        public int IssueReadCommand(string serial, BaseCommand cmd, double timeoutMillisecondsWrite, double timeoutMillisecondsRead) //ProteusThread
        {
            // Pairs the timeouts the same way as IssueCommand's four-argument overload.
            return IssueReadCommand(serial, cmd,
                timeoutMillisecondsWrite,
                timeoutMillisecondsRead,
                timeoutMillisecondsRead);
        }

        /// <summary>
        /// <para>Issue Command utilizes the basic USB communication interface to:</para>
        /// <para>- Submit a Command</para>
        /// <para>- Receive a Command's response</para>
        /// <para>- Acknowledge each response back to the device</para>
        /// <para>- Transmit command packets (if command supports)</para>
        /// </summary>
        /// <param name="serial">Serial number of Proteus SLS USB Device</param>
        /// <param name="cmd">ProteusCommand.Base</param>
        /// <param name="timeoutMillisecondsWrite">Time in Milliseconds to timeout on writes</param>
        /// <param name="timeoutMillisecondsRead">Time in Milliseconds to timeout on reads</param>
        /// <param name="timeoutFinalPacketRead">Time in Milliseconds to timeout on Reads when waiting for the final packet response</param>
        /// <returns>Amount of commands sent, or 0 if no packets need to be sent</returns>
        public int IssueReadCommand(string serial, BaseCommand cmd, double timeoutMillisecondsWrite, double timeoutMillisecondsRead, double timeoutFinalPacketRead)
        {
            // Follows the same sequence as IssueCommand, with two differences. Every response is
            // answered with an acknowledgement packet built from it. A Failed parse whose status
            // byte is RSP_SUCCESS keeps the loop waiting instead of ending it. The log prefix uses
            // the same text as IssueCommand.
            string methodLogName = "IssueCommand -> 0x" + Thread.CurrentThread.ManagedThreadId.ToString("X4") + " >> Command: 0x";
            Trace.WriteLine(methodLogName + cmd.CommandNum.ToString("X2"));

            Exception exception = null;

            int retriesNeeded = 0;
            try
            {
                byte[] cmdPacket = cmd.CommandPacket;

                ulong writeLen = WriteFileWithWakeUp(serial, cmd, cmdPacket, Convert.ToInt32(timeoutMillisecondsWrite));
                if (writeLen != (ulong)cmdPacket.Length)
                    Trace.WriteLine("WriteFile wrote incorrect length: " + writeLen + "/" + cmdPacket.Length);

                byte[] resp = new byte[64];
                ResponseParseResults results = ResponseParseResults.Failed;
                UInt32 loopCounter = 0;
                UInt32 updateLimit = 100;

                do
                {
                    // Reset for every response. When the status check sets it, this response is
                    // acknowledged but neither counted nor added to the progress counter.
                    Boolean recordException = false;
                    resp.Initialize();
                    try
                    {
                        ReadFileWithWakeUp(serial,
                            ref resp,
                            64,
                            Convert.ToInt32(timeoutMillisecondsRead));
                    }
                    catch (UsbTimeoutException ex1)
                    {
                        if (cmd.SupportsTimeoutRecoveryCommand)
                        {
                            if (!AttemptTimeoutRecovery(serial, resp))
                                throw new UsbException("Unable to recover from read timeout");
                        }
                        else
                        {
                            throw new UsbException(ex1.Message, ex1);
                        }
                    }

                    results = cmd.ParseResponse(resp);

                    if (results == ResponseParseResults.Failed && cmd.CommandNum != (byte)CommandNumbers.EncryptCheck)
                    {
                        #region Check resp Byte 0 For Invalid Status Codes

                        switch (resp[0])
                        {
                            case (byte)CommandStatus.RSP_UNKNOWN_CMD: throw new ProteusCmdException(ProteusCmdError.UnknownCommand, ProteusCmdErrorCategory.USBResponse,
                                                                            string.Format("Command (0x{0:X2}) is an unknown command.\r\n" +
                                                                            "Possible causes:\r\n  - Wrong/No MiniApp is loaded\r\n  - Downlevel firmware\r\n  - Non-implemented command", cmdPacket[0]));
                            case (byte)CommandStatus.RSR_UNKNOWN_CMD: throw new ProteusCmdException(ProteusCmdError.UnknownCommand_RecoveryMode, ProteusCmdErrorCategory.USBResponse,
                                                                            string.Format("Command (0x{0:X2}) is an unknown command in Recovery Mode.", cmdPacket[0]));
                            case (byte)CommandStatus.RSP_PORT_INACTIVE: throw new ProteusCmdException(ProteusCmdError.PortInactive, ProteusCmdErrorCategory.USBResponse,
                                                                            string.Format("USB is not currently available on the device.\r\n" +
                                                                            "If the device is plugged into a vehicle,\r\nplease unplug it and try again.", cmdPacket[0]));
                            // Forcing KeepWaiting means a Failed parse with a success status never
                            // ends the loop. Only an exception, or a parse result other than
                            // Failed or KeepWaiting, does.
                            case (byte)CommandStatus.RSP_SUCCESS: recordException = true;
                                                                  results = ResponseParseResults.KeepWaiting;
                                                                  break;
                            default:
                                throw new ProteusCmdException(ProteusCmdError.InvalidReturnCode, ProteusCmdErrorCategory.USBResponse, String.Format("Invalid Response received (0x{0:X2}) for the given Command (0x{1:X2})", resp[0], cmdPacket[0]));
                        }
                        #endregion
                    }

                    #region This packs it for the ACK command for some reason
                    // The acknowledgement reuses the command's packet array: it is zeroed, the
                    // first 12 bytes of the response are copied in, and RESPONSE_DONE is stored at
                    // LOC_RESPONSEDONE. The array must hold at least 12 bytes and reach
                    // LOC_RESPONSEDONE, or Array.Copy or the indexer throws. After the first pass,
                    // the command byte shown in error messages is this copied response byte.
                    System.Array.Clear(cmdPacket, 0, cmdPacket.Length);
                    Array.Copy(resp, cmdPacket, 12);
                    cmdPacket[cmd.LOC_RESPONSEDONE] = cmd.RESPONSE_DONE;
                    #endregion

                    // The acknowledgement is written for every response, including the one that
                    // ends the loop.
                    writeLen = WriteFileWithWakeUp(serial, cmd, cmdPacket, Convert.ToInt32(timeoutMillisecondsWrite));
                    if (writeLen != (ulong)cmdPacket.Length)
                        Trace.WriteLine("WriteFile wrote incorrect length: " + writeLen + "/" + cmdPacket.Length);

                    if (!recordException)
                    {
                        retriesNeeded++;
                        ++loopCounter;
                        if (loopCounter >= updateLimit)
                        {
                            GeneralEvent.GeneralEventArgs eventArgs = new GeneralEvent.GeneralEventArgs();
                            eventArgs.AddEventData((uint)retriesNeeded);
                            eventArgs.AddEventData(UnknownFileLength);
                            GeneralEvent.InvokeGeneralEvent(this, eventArgs);
                            loopCounter = 0;
                        }
                    }
                } while (results == ResponseParseResults.KeepWaiting);

                // The payload is sent only after the final acknowledgement has been written.
                if (cmd.PacketData != null)
                {
                    retriesNeeded += IssueCommandPacket(serial, cmd, timeoutMillisecondsWrite, timeoutMillisecondsRead, timeoutFinalPacketRead);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(" >> Exception: " + ex.Message);
                if (exception == null)
                    exception = ex;
            }

            if (exception != null)
                throw exception;

            return retriesNeeded;
        }

        #endregion

        /// <summary>
        /// <para>Issues a command's packet to the device</para>
        /// </summary>
        /// <param name="serial">serial number of device to issue the command to</param>
        /// <param name="cmdParent">Command that contains packet information</param>
        /// <returns>Amount of packets that had to be retransmitted before success or failure</returns>
        private int IssueCommandPacket(string serial, BaseCommand cmdParent, double timeoutMillisecondsWrite, double timeoutMillisecondsRead, double timeoutMillisecondsReadFinalPacket) //ProteusThread
        {
            // Sends the payload in numbered chunks, waiting after each one for its responses and
            // resending the same chunk on a negative reply. A chunk succeeds when the packet
            // command's Resp_Success is true. When failed attempts on one chunk reach the retry
            // limit, an abort is sent and an exception is thrown. For Cmd_MA_WriteFlash it then
            // reads until an overall checksum is present and throws if that checksum differs from
            // the expected one.
            int retriesNeeded = 0;
            if (cmdParent.PacketData != null)
            {
                int dataBegin = 0;
                byte packetRetryCount = 0;
                uint packetNumber = 0;
                byte maxPacketSize = 0;
                // Raw-data chunks and numbered packet chunks each take their maximum size from
                // their own command class.
                if (cmdParent.SendAsRawData)
                {
                    maxPacketSize = Cmd_RawData.MAXPACKETSIZE;
                }
                else
                {
                    maxPacketSize = Cmd_PacketData.MAXPACKETSIZE;
                }
                // Decimal division keeps the fraction, so the ceiling counts a partial last chunk.
                // With a 1,000-byte payload and a 48-byte maximum, 1000/48 is about 20.83, which
                // gives 21 packets.
                uint totalPacketCount = (uint)Math.Ceiling(((decimal)cmdParent.PacketData.Length / maxPacketSize));
                uint updateReportLower = 0; // This is the counter that ticks up to the amount needed for update anncouncement
                uint updateReportLimit = 100;
                // The progress interval is 100 packets unless that would give fewer than four
                // reports. With 21 packets, 400 > 21, so the interval becomes ceil(21/4) = 6 and
                // events fire after packets 6, 12 and 18.
                if (updateReportLimit * 4 > totalPacketCount)
                    updateReportLimit = (uint)Math.Ceiling(totalPacketCount / 4.0m); // This will be cut into 25% parts for each progress update
                // The limit counts consecutive failures of the same chunk, since a success resets
                // the counter. That allows five attempts per chunk, or a single attempt when
                // RetryFailedDataPackets is false, in which case the first failure aborts.
                int packetRetryLimit = 5;
                if (!cmdParent.RetryFailedDataPackets)
                    packetRetryLimit = 1;
                BaseCommand cPack = null;
                // If no chunk is sent this stays true, so the write-flash wait below then uses the
                // final-packet timeout.
                bool LASTPACKET = true;
                byte[] cmdPacket = new byte[64];

                while ((dataBegin < cmdParent.PacketData.Length) && (packetRetryCount < packetRetryLimit))
                {
                    // True when this chunk reaches the end of the payload. With a 100-byte payload
                    // and a 40-byte packet size, chunks start at 0, 40 and 80, and only 80 + 40 >=
                    // 100 marks the last one.
                    LASTPACKET = ((dataBegin + Cmd_PacketData.MAXPACKETSIZE) >= cmdParent.PacketData.Length);
                    // Each chunk is the smaller of the packet size and the bytes remaining, so
                    // only the last chunk can be shorter.
                    byte[] localbuffer = ByteArray.ToByteArray(cmdParent.PacketData, dataBegin,
                        Math.Min(maxPacketSize, (cmdParent.PacketData.Length - dataBegin)));
                    // Length and CRC32 are taken from the plain chunk before any padding or
                    // encryption, so both describe the unencrypted data.
                    int lenout = localbuffer.Length;
                    uint localChecksum = ByteArray.CRC32(localbuffer);
                    if (cmdParent.Encrypted)
                    {
                        // Encrypted chunks are padded by Pad8ByteBoundary with fill byte 0x58 and
                        // then encrypted. The packet still carries the unpadded length computed
                        // above.
                        localbuffer = ByteArray.Pad8ByteBoundary(localbuffer, (byte)0x58);
                        localbuffer = ByteArray.EncryptByteArray(localbuffer);
                    }
                    if (cmdParent.SendAsRawData)
                    {
                        // Raw-data packets are built from the bytes alone; the packet number,
                        // length, checksum and last-packet flag are passed only to Cmd_PacketData.
                        cPack = new Cmd_RawData(cmdParent, cmdParent.Encrypted, localbuffer);
                    }
                    else
                    {
                        cPack = new Cmd_PacketData(cmdParent, cmdParent.Encrypted,
                            cmdParent.CommandNum, (byte)lenout, packetNumber,
                            localChecksum, localbuffer, LASTPACKET);
                    }

                    cmdPacket = cPack.CommandPacket;
                    // With SavePages set, every outgoing chunk packet is recorded, retransmissions
                    // included, and every response read is recorded below.
                    if (cmdParent.SavePages)
                        cmdParent.AddCommandPage(cmdPacket);
                    ulong writeLen = WriteFileWithWakeUp(serial, cmdParent, cmdPacket, Convert.ToInt32(timeoutMillisecondsWrite));
                    if (writeLen != (ulong)cmdPacket.Length)
                        Trace.WriteLine("WriteFile wrote incorrect length: " + writeLen + "/" + cmdPacket.Length);

                    byte[] resp = new byte[64];
                    ResponseParseResults results = ResponseParseResults.Failed;
                    // Reads responses for this chunk until the packet command's parser stops
                    // answering KeepWaiting; the last chunk uses the final-packet read timeout.
                    do
                    {
                        for (int i = 0; i < resp.Length; i++)
                        {
                            resp[i] = 0;
                        }

                        try
                        {
                            ReadFileWithWakeUp(serial, ref resp, 64,
                                LASTPACKET ? Convert.ToInt32(timeoutMillisecondsReadFinalPacket) : Convert.ToInt32(timeoutMillisecondsRead));
                        }
                        catch (UsbTimeoutException ex1)
                        {
                            if (cmdParent.SupportsTimeoutRecoveryCommand)
                            {
                                if (!AttemptTimeoutRecovery(serial, resp))
                                    throw new UsbException("Unable to recover from read timeout");
                            }
                            else
                            {
                                throw new UsbException(ex1.Message, ex1);
                            }
                        }

                        results = cPack.ParseResponse(resp);
                        if (cmdParent.SavePages)
                            cmdParent.AddResponsePage(resp);

                        if (results == ResponseParseResults.Failed)
                        {
                            switch (resp[0])
                            {
                                // In a do-while, continue jumps to the loop condition. Since
                                // results is Failed at that point, the loop ends and this response
                                // is not counted in retriesNeeded. Whether the chunk succeeded is
                                // then decided by Resp_Success.
                                case (byte)CommandStatus.RSP_SUCCESS: continue;
                                case (byte)CommandStatus.RSP_UNKNOWN_CMD:
                                    throw new ProteusCmdException(ProteusCmdError.UnknownCommand, ProteusCmdErrorCategory.USBResponse,
                                                                            string.Format("Command (0x{0:X2}) is an unknown command.\r\n" +
                                                                            "Possible causes:\r\n  - Wrong/No MiniApp is loaded\r\n  - Downlevel firmware\r\n  - Non-implemented command", cmdPacket[0]));
                                case (byte)CommandStatus.RSR_UNKNOWN_CMD:
                                    throw new ProteusCmdException(ProteusCmdError.UnknownCommand_RecoveryMode, ProteusCmdErrorCategory.USBResponse,
                                                                    string.Format("Command (0x{0:X2}) is an unknown command in Recovery Mode.", cmdPacket[0]));
                                case (byte)CommandStatus.RSP_PORT_INACTIVE:
                                    throw new ProteusCmdException(ProteusCmdError.PortInactive, ProteusCmdErrorCategory.USBResponse,
                                                                    string.Format("USB is not currently available on the device.\r\n" +
                                                                    "If the device is plugged into a vehicle,\r\nplease unplug it and try again.", cmdPacket[0]));
                                default:
                                    throw new ProteusCmdException(ProteusCmdError.InvalidReturnCode, ProteusCmdErrorCategory.USBResponse, String.Format("Invalid Response received (0x{0:X2}) for the given Command (0x{1:X2})", resp[0], cmdPacket[0]));
                            }
                        }
                        // Each response that reaches this point is counted, so retransmissions
                        // show up as extra responses in the returned total.
                        retriesNeeded++;
                    } while (results == ResponseParseResults.KeepWaiting);

                    // The chunk's outcome comes from the packet command's Resp_Success flag, not
                    // from the parse result.
                    bool packetsSuccessful = false;

                    if (cmdParent.SendAsRawData)
                    {
                        packetsSuccessful = ((Cmd_RawData)cPack).Resp_Success;
                    }
                    else
                    {
                        packetsSuccessful = ((Cmd_PacketData)cPack).Resp_Success;
                    }

                    if (packetsSuccessful)
                    {
                        // On success the offset advances by the full packet size. After the last,
                        // shorter chunk this passes the payload length and ends the loop.
                        packetNumber++;
                        dataBegin += maxPacketSize;
                        packetRetryCount = 0;
                        updateReportLower++;
                        // Progress events carry the number of chunks sent so far and the total
                        // computed above.
                        if (updateReportLower >= updateReportLimit)
                        {
                            GeneralEvent.GeneralEventArgs eventArgs = new GeneralEvent.GeneralEventArgs();
                            eventArgs.AddEventData(packetNumber);
                            eventArgs.AddEventData(totalPacketCount);
                            GeneralEvent.InvokeGeneralEvent(this, eventArgs);
                            updateReportLower = 0;
                        }
                    }
                    else
                    {
                        // On failure the same offset and packet number are sent again on the next
                        // pass.
                        packetRetryCount++;
                        lock (loggerSyncRoot) //if logs are changed between Logger null check & calling WriteLine => exceprion!
                        {
                            if (Logger != null)
                                Logger.WriteLine("WARNING: Packet Failed - Retry Required!");
                        }
                    }
                }

                // Reaching the limit sends Cmd_AbortCommand for this command, reads one response
                // with the ordinary read timeout and no timeout recovery, logs the failure and
                // throws. The abort's own result only switches the message between Succeeded and
                // Failed. A timeout on that read escapes as UsbTimeoutException instead of this
                // message.
                if (packetRetryCount >= packetRetryLimit)
                {
                    Cmd_AbortCommand cAbort = new Cmd_AbortCommand(cmdParent.Encrypted, cmdParent.CommandNum);
                    byte[] abortPacket = cAbort.CommandPacket;
                    ulong writeLen = WriteFileWithWakeUp(serial, cAbort, abortPacket, Convert.ToInt32(timeoutMillisecondsWrite));
                    byte[] resp = new byte[64];
                    resp.Initialize();
                    ReadFileWithWakeUp(serial, ref resp, 64, Convert.ToInt32(timeoutMillisecondsRead));
                    ResponseParseResults results = cAbort.ParseResponse(resp);
                    string AbortSuccess = "Succeeded";
                    if (results == ResponseParseResults.Failed || !cAbort.RespSuccess)
                        AbortSuccess = "Failed";
                    lock (loggerSyncRoot) //if logs are changed between Logger null check & calling WriteLine => exceprion!
                    {
                        if (Logger != null)
                            Logger.WriteLine("ERROR: Retry Timeout!");
                    }
                    // With the default limit and a failure on the fourth chunk, the message reads
                    // "Timed out...retried sending command 5 times with no success on PacketNumber
                    // 3", followed by the abort result.
                    throw new Exception("Timed out...retried sending command " + packetRetryLimit + " times with no success on PacketNumber " + packetNumber + "\r\n\r\nAbort "
                        + AbortSuccess);
                }

                // Verify Written Overall Checksum for MA_WriteFlash Succeeded
                else if (cmdParent is Cmd_MA_WriteFlash)
                {
                    #region Wait for success response

                    // Nothing in this loop assigns ActualOverallChecksum, so it ends only when the
                    // parse calls below make that value non-zero. Each response is parsed by the
                    // last chunk's packet command.
                    while (((Cmd_MA_WriteFlash)cmdParent).ActualOverallChecksum == 0)
                    {
                        byte[] resp = new byte[64];

                        for (int i = 0; i < resp.Length; i++)
                        {
                            resp[i] = 0;
                        }
                        try
                        {
                            ReadFileWithWakeUp(serial, ref resp, 64,
                        LASTPACKET ? Convert.ToInt32(timeoutMillisecondsReadFinalPacket) : Convert.ToInt32(timeoutMillisecondsRead));
                        }
                        catch (UsbTimeoutException ex1)
                        {
                            if (cmdParent.SupportsTimeoutRecoveryCommand)
                            {
                                if (!AttemptTimeoutRecovery(serial, resp))
                                    throw new UsbException("Unable to recover from read timeout");
                            }
                            else
                            {
                                throw new UsbException(ex1.Message, ex1);
                            }
                        }

                        ResponseParseResults results = cPack.ParseResponse(resp);
                        if (cmdParent.SavePages)
                            cmdParent.AddResponsePage(resp);

                        // A Failed parse with RSP_SUCCESS status just reads again; the other
                        // statuses throw, as in the chunk loop.
                        if (results == ResponseParseResults.Failed)
                        {
                            #region Check resp Byte 0 For Invalid Status Codes

                            switch (resp[0])
                            {
                                case (byte)CommandStatus.RSP_SUCCESS: break;
                                case (byte)CommandStatus.RSP_UNKNOWN_CMD: throw new ProteusCmdException(ProteusCmdError.UnknownCommand, ProteusCmdErrorCategory.USBResponse,
                                                                            string.Format("Command (0x{0:X2}) is an unknown command.\r\n" +
                                                                            "Possible causes:\r\n  - Wrong/No MiniApp is loaded\r\n  - Downlevel firmware\r\n  - Non-implemented command", cmdPacket[0]));
                                case (byte)CommandStatus.RSR_UNKNOWN_CMD: throw new ProteusCmdException(ProteusCmdError.UnknownCommand_RecoveryMode, ProteusCmdErrorCategory.USBResponse,
                                                                            string.Format("Command (0x{0:X2}) is an unknown command in Recovery Mode.", cmdPacket[0]));
                                case (byte)CommandStatus.RSP_PORT_INACTIVE: throw new ProteusCmdException(ProteusCmdError.PortInactive, ProteusCmdErrorCategory.USBResponse,
                                                                            string.Format("USB is not currently available on the device.\r\n" +
                                                                            "If the device is plugged into a vehicle,\r\nplease unplug it and try again.", cmdPacket[0]));
                                default:
                                    throw new ProteusCmdException(ProteusCmdError.InvalidReturnCode, ProteusCmdErrorCategory.USBResponse, String.Format("Invalid Response received (0x{0:X2}) for the given Command (0x{1:X2})", resp[0], cmdPacket[0]));
                            }

                            #endregion
                        }
                    } 

                    #endregion

                    #region Check to see ActualOverallChecksum (from Base Command Resp Value if == OverallChecksum (Passed in from Start
                    //If OverallChecksum Failed to Match after loading
                    if (((Cmd_MA_WriteFlash)cmdParent).ActualOverallChecksum != ((Cmd_MA_WriteFlash)cmdParent).OverallChecksum)
                    {
                        // A mismatch is reported in one of two ways. For an FPGA write whose
                        // Length isn't a multiple of 15, such as 100 (since 100 % 15 is 10), the
                        // error is "Incorrect FPGA length". Otherwise both checksums are shown in
                        // hex.
                        if (((Cmd_MA_WriteFlash)cmdParent).FlashAreaToWrite == FlashArea.FPGA &&
                            (((Cmd_MA_WriteFlash)cmdParent).Length % 15) != 0)
                            throw new Exception("Incorrect FPGA length");
                        else
                            throw new Exception(String.Format("Flash Checksum (0x{0:X}) didn't match expected checksum (0x{1:X}).",
                               ((Cmd_MA_WriteFlash)cmdParent).ActualOverallChecksum, ((Cmd_MA_WriteFlash)cmdParent).OverallChecksum));
                    }
                    #endregion
                }
            }
            return retriesNeeded;
        }

        #endregion
        #region ThreadedWrite

        /// <summary>
        /// Writes a packet to a Proteus SLS USB Device
        /// </summary>
        /// <param name="serial">Serial Number (or Description) of device to write to</param>
        /// <param name="cmd">Command the packet belongs to</param>
        /// <param name="cmdPacket">Source to write from</param>
        /// <param name="timeoutMillisecondsWrite">Time in milliseconds to wait for write completion</param>
        /// <returns>Bytes transferred (as defined by file write)</returns>
        private ulong WriteFileWithWakeUp(string serial, BaseCommand cmd, byte[] cmdPacket, Int32 timeoutMillisecondsWrite)
        {
            // Makes at most two attempts. A full-length write returns at once, with a log entry
            // when the second attempt was needed, and a short write returns its count without
            // retrying. An exception is logged, pending I/O on the key's table handle is
            // cancelled, and after a 10 ms pause the write is tried once more. A second exception
            // is rethrown wrapped in a new Exception with the same message.
            Exception e = null;
            for (int i = 0; i <= 1; i++)
            {
                try
                {
                    ulong writeLen = WriteFile(serial, cmdPacket, (uint)cmdPacket.Length, timeoutMillisecondsWrite);
                    if (writeLen == (ulong)cmdPacket.Length)
                    {
                        if (i > 0)
                        {
                            lock (loggerSyncRoot) //if logs are changed between Logger null check & calling WriteLine => exceprion!
                            {
                                if (Logger != null)
                                    Logger.WriteLine("INFORMATION: Retry successful!");
                            }
                            Trace.WriteLine("  >> Retry successful: " + cmd.CommandNum.ToString("X2"));
                        }
                        return writeLen;
                    }
                    else
                    {
                        Trace.WriteLine("Write length mismatch: " + writeLen + " / " + cmdPacket.Length);
                        return writeLen; //Mismatch but we didn't fail earlier
                    }
                }
                catch (Exception ex)
                {
                    lock (loggerSyncRoot) //if logs are changed between Logger null check & calling WriteLine => exceprion!
                    {
                        if (Logger != null)
                            Logger.WriteLine("ERROR: Failed to write packet! " + ex.ToString());
                    }
                    Trace.WriteLine("Failed to write packet! :: " + ex.ToString());
                    // CancelIO looks up the key, so an unknown key throws from inside this catch
                    // and escapes without a second attempt.
                    CancelIO(serial);
                    e = ex;
                    if (i >= 1)
                        throw new Exception(ex.Message, ex);
                }
                // Reached only after the first attempt threw, since every other path returns or
                // throws; the text then ends with "trying again (0)".
                string explanation = "  >> WriteFile Failed" + (e == null ? "" : " - " + e.Message) +
                    ((i < 1) ? " - trying again (" + i + ")" : " - giving up");
                lock (loggerSyncRoot) //if logs are changed between Logger null check & calling WriteLine => exceprion!
                {
                    if (Logger != null)
                        Logger.WriteLine("WARNING: " + explanation);
                }
                Trace.WriteLine(explanation);
                Thread.Sleep(10);
            }
            throw new Exception(e.Message, e); //It's better to throw it than just return 0!!!
        }
        /// <summary>
        /// Writes a packet to a Proteus SLS USB Device
        /// </summary>
        /// <param name="serialNumberOrDescription">Serial Number (or Description) of device to write to</param>
        /// <param name="buffer">Source to write from</param>
        /// <param name="bufferSize">Length of write (in bytes)</param>
        /// <param name="timeoutMilliseconds">Time in milliseconds to wait for write completion</param>
        /// <returns>Bytes transferred (as defined by file write)</returns>
        public ulong WriteFile(string serialNumberOrDescription, byte[] buffer, uint bufferSize, Int32 timeoutMilliseconds) //ProteusThread
        {
            // Public entry point. The serial is handed to WriteFileOverlapped, which writes on
            // WriteHandle without looking the key up.
            return (ulong)WriteFileOverlapped(serialNumberOrDescription, buffer, bufferSize, timeoutMilliseconds);
        }

        /// <summary>
        /// Triggers write and waits for its completion
        /// </summary>
        /// <param name="serialNumberOrDescription">Serial Number (or Description) of device to write from</param>
        /// <param name="buffer">Data to write (as defined by file write)</param>
        /// <param name="bufferSize">Length of write (in bytes)</param>
        /// <returns>Bytes transferred (as define by file write)</returns>
        private ulong WriteFileThreaded(string serialNumberOrDescription, byte[] buffer, uint bufferSize)
        {
            // Same hand-off as ReadFileThreaded: no start-up wait is needed because the request
            // event keeps its signal until the worker waits on it.
            StartWriteThread();

            ReadWriteData data = WriteData;
            data.ExceptionString = null;

            data.SerialNumberOrDescription = serialNumberOrDescription;
            data.DeviceHandle = StringToHandle(serialNumberOrDescription);

            data.BytesReadOrWritten = 0;

            data.InitializeBuffer(bufferSize);
            // The data is copied into a buffer of bufferSize bytes, so buffer may not be longer
            // than bufferSize.
            data.SetBufferData(buffer);

            // As in the read path, Reset discards a stale completion before the worker is woken,
            // and WaitOne blocks without a timeout.
            _primaryWaitHandle.Reset();
            _writeWaitHandle.Set();
            _primaryWaitHandle.WaitOne();

            if (!String.IsNullOrEmpty(data.ExceptionString))
                throw new Exception(data.ExceptionString);

            return data.BytesReadOrWritten;
        }

        /// <summary>
        /// Starts a worker only if none is alive, resetting the request event first so that no
        /// leftover signal triggers a write.
        /// </summary>
        private void StartWriteThread()
        {
            if (_writeThread == null || !_writeThread.IsAlive)
            {
                _writeWaitHandle.Reset();
                _writeThread = new Thread(new ThreadStart(WriteThreadMethod));
                _writeThread.Priority = ThreadPriority.AboveNormal;
                _writeThread.Start();
            }
        }

        /// <summary>
        /// <para>Writes a buffer overlapped on a USB device</para>
        /// <para>WARNING: This will fail if the device hasn't been opened prior to execution</para>
        /// </summary>
        /// <param name="serial">Serial Number or Description of device to write to</param>
        /// <param name="buffer">Data to write</param>
        /// <param name="bufferSize">Length of data (in bytes)</param>
        /// <param name="timeoutMilliseconds">Time to wait for device response</param>
        /// <returns>Bytes transferred (as defined by file write)</returns>
        private int WriteFileOverlapped(string serial, byte[] buffer, uint bufferSize, Int32 timeoutMilliseconds)
        {
            // Holds the static lock for the whole write, up to the timeout, as the read path does.
            // Unlike the read, a completed write shorter than bufferSize, an abandoned wait and
            // any unexpected wait result all throw. An immediate failure other than a pending
            // write is only traced, and the count so far is returned.
            lock (locker)
            {
                Int32 written = 0;

                USBDev.SLSNETAPI.OVERLAPPED o = new USBDev.SLSNETAPI.OVERLAPPED {
                    Offset = 0,
                    OffsetHigh = 0,
                    EventHandle = USBDev.SLSNETAPI.CreateEvent(
                        IntPtr.Zero,
                        false,
                        false,
                        null)
                };
                try
                {
                    // A true return means the write finished at once and written holds the count,
                    // which is returned without a length check.
                    if (!USBDev.SLSNETAPI.SLS_W32_WriteFile(WriteHandle, buffer,
                        unchecked((int)bufferSize), ref written, ref o))
                    {
                        Int32 nativeError = Marshal.GetLastWin32Error();

                        if (nativeError == unchecked(USBDev.SLSNETAPI.ERROR_IO_PENDING))
                        {
                            // As in the read path, the int timeout becomes a uint, so -1 waits
                            // indefinitely.
                            int r = USBDev.SLSNETAPI.WaitForSingleObject(o.EventHandle, (uint)timeoutMilliseconds);
                            switch (r)
                            {
                                case USBDev.SLSNETAPI.WAIT_ABANDONED:
                                    throw new Exception("WriteFile abandoned");
                                case USBDev.SLSNETAPI.WAIT_OBJECT_0:
                                    Int32 bytes2Written = 0;
                                    if (USBDev.SLSNETAPI.SLS_W32_GetOverlappedResult(WriteHandle, ref o, ref bytes2Written, true))
                                    {
                                        written += bytes2Written;
                                        // Example: a 64-byte request whose overlapped result
                                        // reports 40 bytes throws here, so a pending write never
                                        // returns a short count.
                                        if (written != bufferSize)
                                        {
                                            throw new Exception("WriteFileOverlapped failed to write completely");
                                        }
                                    }
                                    else
                                    {
                                        int devError = Marshal.GetLastWin32Error();

                                        string err = null;

                                        if (Enum.IsDefined(typeof(USBDev.SLSNETAPI.Device_State), devError))
                                        {
                                            err = "GOR Write Failed - DeviceStatus: " + ((USBDev.SLSNETAPI.Device_State)devError).ToString();
                                        }
                                        else
                                        {
                                            err = "GOR Write Failed - Error: 0x" + devError.ToString("X");
                                        }

                                        throw new Exception(err);
                                    }
                                    break;
                                case USBDev.SLSNETAPI.WAIT_TIMEOUT:
                                    Int32 cancelledWrite = 0;
                                    // The write is cancelled and then waited on, so the driver is
                                    // done with buffer and the OVERLAPPED before the event is
                                    // closed and the timeout is thrown. This is a plain Exception,
                                    // not UsbTimeoutException, so the command methods' timeout
                                    // recovery does not apply to writes.
                                    USBDev.SLSNETAPI.SLS_W32_CancelIo(WriteHandle);
                                    USBDev.SLSNETAPI.SLS_W32_GetOverlappedResult(WriteHandle, ref o, ref cancelledWrite, true);
                                    throw new Exception("WriteFile timed out");
                                default:
                                    throw new Exception("Unknown write result: " + r.ToString());
                            }
                        }
                        else if (nativeError != 0)
                        {
                            // Errors that match a Device_State value are traced by name; others
                            // are traced in hex.
                            if (Enum.IsDefined(typeof(USBDev.SLSNETAPI.Device_State), nativeError))
                            {
                                Trace.WriteLine("WriteFile error: " + ((USBDev.SLSNETAPI.Device_State)nativeError));
                            }
                            else
                            {
                                Trace.WriteLine("WriteFile error: " + nativeError.ToString("X2"));
                            }
                        }
                    }
                }
                finally
                {
                    CloseHandle(o.EventHandle);
                }
                return written;
            }
        }

        /// <summary>
        /// Writes a packet directly to the USB device without overlap or timeout
        /// </summary>
        /// <param name="serialNumberOrDescription">Serial Number (or Description) of device to write to</param>
        /// <param name="buffer">Data to write</param>
        /// <param name="bufferLength">Length of write (in bytes)</param>
        /// <returns>Bytes transferred (as defined by file write)</returns>
        private ulong WriteFileDirect(string serialNumberOrDescription, byte[] buffer, uint bufferLength)
        {
            // Synchronous write under the static lock. The key is looked up only so that a device
            // that isn't open throws, and the bytes go to WriteHandle with a status value in place
            // of an OVERLAPPED. A failure throws with the Device_State name or the hex code.
            Int32 written = 0;
            lock (locker)
            {
                StringToHandle(serialNumberOrDescription);
                int err_status = 0;
                if (!USBDev.SLSNETAPI.SLS_W32_WriteFile(WriteHandle, buffer,
                    unchecked((int)bufferLength), ref written, err_status))
                {
                    int nativeOvlError = Marshal.GetLastWin32Error();
                    string err = null;

                    if (Enum.IsDefined(typeof(USBDev.SLSNETAPI.Device_State), nativeOvlError))
                    {
                        err = "WriteThread Failed - DeviceStatus: " + ((USBDev.SLSNETAPI.Device_State)nativeOvlError).ToString();
                    }
                    else
                    {
                        err = "WriteThread Failed - Error: 0x" + nativeOvlError.ToString("X");
                    }

                    Trace.WriteLine("*** " + err);
                    throw new Exception(err);
                }
            }
            return (ulong)written;
        }
        #endregion
        #region Threaded Close Device

        /// <summary>
        /// Closes a USB device attached to the computer
        /// </summary>
        /// <param name="sSerialNumberOrDescription">Serial Number (or Description) of device to close</param>
        /// <param name="timeoutMilliseconds">Time in milliseconds to wait before timeout</param>
        public void CloseUSBDevice(string sSerialNumberOrDescription, double timeoutMilliseconds)
        {
            // Throws if the key isn't open. The table handle is closed first. For a serial-number
            // open that handle equals ReadHandle, so WriteHandle is closed too and both properties
            // are cleared. The entry is then removed, so closing the same key a second time
            // throws.
            int hDevice = StringToHandle(sSerialNumberOrDescription);
            USBDev.SLSNETAPI.SLS_W32_CloseHandle(hDevice);
            if (hDevice == ReadHandle) // opened by serial number: release its write handle too
            {
                USBDev.SLSNETAPI.SLS_W32_CloseHandle(WriteHandle);
                ReadHandle = WriteHandle = 0;
            }
            if (_htDevices.ContainsKey(sSerialNumberOrDescription))
            {
                _htDevices.Remove(sSerialNumberOrDescription);
            }
        }

        /// <summary>
        /// Closes the USB device
        /// </summary>
        private void CloseUSBDeviceThread()
        {
            // Shaped like the read and write workers: it waits up to 30 s for _closeWaitHandle,
            // stops when RequestTerminate is set, and closes CloseData.DeviceHandle under the
            // static lock. It keeps any exception in CloseData and sets _primaryWaitHandle after
            // every pass. It does not remove anything from _htDevices or clear ReadHandle and
            // WriteHandle.
            while (!RequestTerminate)
            {
                try
                {
                    if (_closeWaitHandle.WaitOne(_threadWaitMilliseconds, false))
                    {
                        if (RequestTerminate)
                        {
                            break;
                        }

                        lock (locker)
                        {
                            USBDev.SLSNETAPI.SLS_W32_CloseHandle(CloseData.DeviceHandle);
                        }
                    }
                }
                catch (ThreadAbortException tae)
                {
                    CloseData.Exception = tae;
                }
                catch (Exception e)
                {
                    CloseData.Exception = e;
                    Trace.WriteLine("*** CloseThread unknown exception: " + e.Message);
                }
                finally
                {
                    _primaryWaitHandle.Set();
                }
            }
        }
        #endregion

        /// <summary>
        /// <para>Resets the Proteus SLS USB Device</para>
        /// <para>This can be used to clear out the USB FIFO queue/overflow issue</para>
        /// </summary>
        /// <param name="sSerialNumberOrDescription">Serial number of device to reset</param>
        public void ResetUSBDevice(string sSerialNumberOrDescription)
        {
            // Resolves the key first, so a device that isn't open throws before the reset. The
            // reset runs on the table handle, which is ReadHandle for a serial-number open.
            lock (locker)
            {
                USBDev.SLSNETAPI.SLS_ResetDevice(StringToHandle(sSerialNumberOrDescription));
            }
        }

        /// <summary>
        /// Cancels any pending IO operations on a reader or write
        /// </summary>
        /// <param name="sSerialNumberOrDescription">device handle to cancel IO operations from</param>
        public void CancelIO(string sSerialNumberOrDescription)
        {
            // Cancels on the table handle only. For a serial-number open that is ReadHandle, so
            // this call does not reach pending writes on WriteHandle.
            lock (locker)
            {
                USBDev.SLSNETAPI.SLS_W32_CancelIo(StringToHandle(sSerialNumberOrDescription));
            }
        }
        #region Device Identification

        /// <summary>
        /// Retrieves the serial number from a device attached to the computer
        /// </summary>
        /// <param name="uiIndex">Index of our device to retrieve</param>
        /// <returns>Serial Number</returns>
        public string DeviceSerialNumber(uint uiIndex)
        {
            // The index is packed into four bytes and passed as the first SLS_ListDevices argument
            // with the open-by-serial option, and the call fills the 64-byte buffer. A status
            // other than success throws UsbException; otherwise the buffer is decoded to a string
            // by ByteArray.ToString.
            byte[] DevIndexToString = new byte[4];
            ByteArray.FromUInt32(uiIndex, ref DevIndexToString, 0);

            byte[] DeviceData = new byte[64];
            lock (locker)
            {
                int dwOptions = unchecked((int)SLSUSBInterface.SLS_OPEN_BY_SERIAL_NUMBER);
                if (!SLSUSBInterface.SLS_SUCCESS(USBDev.SLSNETAPI.SLS_ListDevices(DevIndexToString, DeviceData, dwOptions)))
                    throw new UsbException("Failed to retrieve serial number");
            }

            return ByteArray.ToString(DeviceData);
        }

        /// <summary>
        /// Retrieves the device description from a device attached to the computer
        /// </summary>
        /// <param name="uiIndex">Index of our device to retrieve</param>
        /// <returns>Device Description</returns>
        public string DeviceDescription(uint uiIndex)
        {
            // Same query as DeviceSerialNumber but with the open-by-description option, so it
            // returns the description at the given index; failure throws UsbException.
            byte[] DevIndexToString = new byte[4];
            ByteArray.FromUInt32(uiIndex, ref DevIndexToString, 0);

            byte[] DeviceData = new byte[64];

            lock (locker)
            {
                int dwOptions = unchecked((int)SLSUSBInterface.SLS_OPEN_BY_DESCRIPTION_);
                if (!SLSUSBInterface.SLS_SUCCESS(USBDev.SLSNETAPI.SLS_ListDevices(DevIndexToString, DeviceData, dwOptions)))
                    throw new UsbException("Failed to retrieve description");
            }

            return ByteArray.ToString(DeviceData);
        }


        /// <summary>
        /// <para>This locker object is used to make sure the software doesn't try opening</para>
        /// <para>multiple handles at once (thus crashing the device).</para>
        /// </summary>

        private static Object locker = new object();

        /// <summary>
        /// Releases the event handle created for each overlapped read or write
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        #endregion
    }
}
