/*
 * Wraps two USB CAN adapter drivers behind the ICANDevice interface, one class per driver, with
 * nearly the same logic in each. GetDeviceList enumerates adapters into a static map from name to
 * path. Initialize must come after it, because it resolves its devicePath argument through that
 * map before opening the adapter, setting bit timing and programming acceptance filter 0. Read
 * polls the driver until a frame arrives or the timeout passes, Write sends one frame, and Flush
 * drains pending frames, each logging through the IncludeTextMessage callback stored by
 * Initialize. The second class keeps its driver in a static field, so all its instances share one
 * adapter handle.
 */
using CANInterfaces;
using Pritatia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace UsbCanDeviceLibrary
{
    public class UsbCanPTDevice : ICANDevice
    {
        public Action<string> IncludeTextMessage { get; set; }

        /// <summary>
        /// Fixed at 8, the largest payload a classic CAN frame carries, so callers split larger
        /// transfers into 8-byte blocks.
        /// </summary>
        public int MaxBlockBytes
        {
            get { return 8; }
        }

        /// <summary>
        /// Always reports false, and the setter discards its value, so large-block downloads can't
        /// be switched on for this device.
        /// </summary>
        public bool DownloadLargeByteBlocks
        {
            get { return false; }
            set { }
        }

        private const int StandardIdentifierShift = 21; // mask and check data has to be left shifted by 21 places for standard devices

        /// <summary>
        /// Per-instance driver, created lazily by Initialize and set back to null by Release once
        /// it has been disposed.
        /// </summary>
        private UsbCanPTDriver m_UsbCanDriver;
        /// <summary>
        /// Static map from the numeric key parsed out of each device path to the full path. It is
        /// rebuilt by GetDeviceList and read by Initialize, so GetDeviceList has to run first or
        /// the lookup in Initialize throws and its message becomes the returned error.
        /// </summary>
        private static Dictionary<string, string> m_UsbCanDeviceList;

        /// <summary>
        /// Returns null on success, otherwise the message of the first exception raised while
        /// opening and configuring. Every failure, including a missing device or a rejected timing
        /// or filter, is turned into that string instead of propagating.
        /// </summary>
        public string Initialize(string devicePath, Action<string> includeTextMessage, uint mask = 0x7ff, uint filter = 0x7ec)
        {
            string initialisationError = null;

            IncludeTextMessage = includeTextMessage;

            try
            {
                if (m_UsbCanDriver == null)
                {
                    m_UsbCanDriver = new UsbCanPTDriver();
                }
                if (m_UsbCanDriver != null)
                {
                    m_UsbCanDriver.Init();
                    if (string.IsNullOrEmpty(devicePath))
                    {
                        throw new Exception("Cannot get usb can device path");
                    }
                    string Path = null;
                    if ( m_UsbCanDeviceList.ContainsKey(devicePath))
                    { 
                        Path = m_UsbCanDeviceList[devicePath];
                    }
                    // When the key isn't in the map, only the literal name "UsbCanDevice 1" falls
                    // back to the first map entry. First() on an empty map throws, and that ends
                    // up as the returned error text.
                    if ( string.IsNullOrEmpty(Path))
                    {
                        if (devicePath.Equals("UsbCanDevice 1"))
                        {
                            Path = m_UsbCanDeviceList.First().Value;
                        }

                    }
                    if ((Path != null) && (m_UsbCanDriver.Open(Path)))
                    {

                        var firmware = m_UsbCanDriver.GetFirmwareVersion();
                        var dllVersion = m_UsbCanDriver.GetDriverVersion();

                        IncludeTextMessage("Firmware version: 0x" + firmware.ToString("X"));
                        IncludeTextMessage("DLL Version: 0x" + dllVersion.ToString("X"));

                        // set bus term off
                        m_UsbCanDriver.TerminateBus(false);

                        // set timing
                        UsbCanDriver.usbcan_timing_settings_t timingSettings = new UsbCanDriver.usbcan_timing_settings_t()
                        {
                            bitrate = 500,
                            sjw = 4,
                            ts1 = 13,
                            ts2 = 2,
                            prescaler = 6
                        };

                        // With ts1 13 and ts2 2 the usual CAN layout gives 1+13+2 = 16 time quanta
                        // per bit, which puts the sample point at 14/16 = 87.5% of the bit.
                        bool success = m_UsbCanDriver.SetBitTiming(ref timingSettings);
                        if (!success)
                        {
                            throw new Exception("Cannot set timing");
                        }


                        // Both values are shifted into the top 11 bits of a 32-bit register. With
                        // the defaults, mask 0x7FF becomes 0xFFE00000 and filter 0x7EC becomes
                        // 0xFD800000. Bits above the low 11 are shifted out of the uint, so 0x800
                        // << 21 wraps to 0.
                        UsbCanDriver.usbcan_filter_def_t filterB = new UsbCanDriver.usbcan_filter_def_t() { mask = mask << StandardIdentifierShift, identifier = filter << StandardIdentifierShift, enable = 1 };
                        success = m_UsbCanDriver.SetFilter(0, ref filterB);
                        if (!success)
                        {
                            throw new Exception("Cannot set filter");
                        }
                        else
                        {

                            // Reads filter 0 back after writing it, so the log shows what the
                            // adapter actually holds rather than what was requested.
                            if ( m_UsbCanDriver.GetFilter(0, out var filterBack))
                            {
                                IncludeTextMessage(string.Format("Filter set {0}, {1}, {2}", filterBack.enable, filterBack.mask.ToString("X"), filterBack.identifier.ToString("X")));
                            }
                            else
                            {
                                IncludeTextMessage("filter not set");
                            }
                        }

                    }
                    else
                    {
                        throw new Exception("UsbCanPTDevice failed to open");
                    }
                }
                else
                {
                    throw new Exception("Usb Can Driver is null");
                }
            }
            catch (Exception e)
            {
                initialisationError = e.Message;
            }

            return initialisationError;
        }

        /// <summary>
        /// Disposes and clears the driver only when it reports being open. A driver that exists but
        /// isn't open is left in the field and is reused by the next Initialize.
        /// </summary>
        public void Release()
        {
            if(m_UsbCanDriver != null)
            {
                if ( m_UsbCanDriver.IsOpen())
                {
                    m_UsbCanDriver.Dispose();
                    m_UsbCanDriver = null;
                }
            }
        }

        /// <summary>
        /// Lists devices with a temporary driver rather than the instance field, so it can be
        /// called without an instance and before Initialize.
        /// </summary>
        public static List<string> GetDeviceList()
        {

            var devices = new List<String>();
            UsbCanPTDriver driver = new UsbCanPTDriver();
            if (m_UsbCanDeviceList == null)
            {
                m_UsbCanDeviceList = new Dictionary<string, string>();
            }
            else
            {
                m_UsbCanDeviceList.Clear();
            }
            string[] deviceList = null;
            if (driver.ListDevices(ref deviceList) == 0)
            {
                foreach (var item in deviceList)
                {
                    // Keeps the first run of digits enclosed in '#' signs as the device key. For
                    // example, a path containing "#12345#" gives the key "12345". Paths with no
                    // such run are skipped. A repeated key overwrites its map entry but is still
                    // added to the returned list again.
                    Regex reg= new Regex(@"#([0-9]+)#");
                    var matches = reg.Matches(item);
                    if (matches != null && matches.Count > 0)
                    {
                        string val = matches[0].Value.Replace("#", "");
                        m_UsbCanDeviceList[val] = item;
                        devices.Add(val);
                    }
                }
            }

            return devices;
        }

        /// <summary>
        /// Polls on a pool thread until a frame is read or timeout_ms passes. Because the loop is
        /// do/while, at least one read is attempted even when timeout_ms is zero or negative. A
        /// default Message with Id 0 is returned when nothing arrives or when there is no driver.
        /// </summary>
        public async Task<Message> Read(int timeout_ms)
        {
            var rxMessage = new Message();

            await Task.Run(() =>
            {
                Stopwatch s = new Stopwatch();
                s.Start();
                do
                {
                    if (m_UsbCanDriver == null)
                    {
                        rxMessage.Id = 0;
                        break;
                    }

                    var frame = new UsbCanDriver.CanFrame();
                    byte[] data = new byte[8];
                    // A fresh 8-byte buffer is used on each attempt. Data therefore always holds 8
                    // bytes, and Length, taken from the frame, says how many of them are valid.
                    bool success = m_UsbCanDriver.Read(ref frame, ref data);
                    if (success)
                    {
                        rxMessage.Id = frame.Id;
                        rxMessage.Data = data;
                        rxMessage.Length = frame.DataLength;
                        // DateTime.Now.Millisecond is only the 0–999 millisecond part of the
                        // current clock time, not the time spent waiting.
                        IncludeTextMessage(string.Format("CANRead - ID:{0:X} {1}ms: {2}", rxMessage.Id, DateTime.Now.Millisecond, BitConverter.ToString(rxMessage.Data)));
                        break;
                    }
                } while (s.ElapsedMilliseconds < timeout_ms);

                // Id 0 is the marker for no frame, so the timeout message is logged whenever the
                // returned Id is still 0 after the loop.
                if (rxMessage.Id == 0)
                {
                    IncludeTextMessage("CAN read timed out");
                }

            });

            return rxMessage;
        }
        /// <summary>
        /// Sends message.Id and message.Data through the driver and logs the frame only when the
        /// driver reports success. The message itself is not modified.
        /// </summary>
        public bool Write(ref Message message)
        {

           var success = m_UsbCanDriver.Write(message.Id, false, false, message.Data);

            if (success)
            {
                IncludeTextMessage(string.Format("CANWrite - ID:{0:X} {1}ms: {2}", message.Id, DateTime.Now.Millisecond, BitConverter.ToString(message.Data)));
            }
            return success;
        }

        /// <summary>
        /// Reads until a read leaves the frame's Id at 0, discarding each frame. Id is reset to 0
        /// before every read so that an empty read ends the loop; without the reset, the last
        /// frame's Id would keep it running.
        /// </summary>
        public void Flush()
        {
            var frame = new UsbCanDriver.CanFrame();
            byte[] data = new byte[8];
            do
            {
                frame.Id = 0;
                m_UsbCanDriver.Read(ref frame, ref data);
            } while (frame.Id != 0);
        }

        public bool TerminateBus(bool terminate)
        {
            return m_UsbCanDriver.TerminateBus(terminate);
        }

        public bool EnterBootloader() 
        {
            return m_UsbCanDriver.EnterBootloader();
        }

        /// <summary>
        /// Runs the synchronous Initialize on a pool thread and passes its null-or-error string
        /// through as the task result.
        /// </summary>
        public Task<string> InitializeAsync(string devicePath, Action<string> includeTextMessage, uint mask, uint filter)
        {
            return Task.Run(() => Initialize(devicePath, includeTextMessage, mask, filter));
        }

        /// <summary>
        /// Returns a task that does no work, so awaiting it completes at once without checking any
        /// transmit buffer.
        /// </summary>
        public Task WaitUntilBufferEmpty()
        {
            return Task.Run(() => { });
        }
    }

    public class UsbCanDevice : ICANDevice
    {
        public Action<string> IncludeTextMessage { get; set; }

        public int MaxBlockBytes
        {
            get { return 8; }
        }

        public bool DownloadLargeByteBlocks
        {
            get { return false; }
            set { }
        }

        private const int StandardIdentifierShift = 21; // mask and check data has to be left shifted by 21 places for standard devices
        /// <summary>
        /// Static, unlike the other class. GetDeviceList creates it, Initialize reuses it, and
        /// Release on any instance disposes and clears it for all of them.
        /// </summary>
        private static UsbCanDriver m_UsbCanDriver;
        /// <summary>
        /// Maps generated names such as "UsbCanDevice 1" to device paths. Initialize reads it
        /// without a null check, so GetDeviceList must have run first.
        /// </summary>
        private static Dictionary<string, string> m_UsbCanDeviceList;

        public string Initialize(string devicePath, Action<string> includeTextMessage, uint mask = 0x7ff, uint filter = 0x7ec)
        {
            string initialisationError = null;

            IncludeTextMessage = includeTextMessage;

            try
            {
                if (m_UsbCanDriver == null)
                {
                    m_UsbCanDriver = new UsbCanDriver();
                }
                if (m_UsbCanDriver != null)
                {
                    m_UsbCanDriver.Init();
                    if (string.IsNullOrEmpty(devicePath))
                    {
                        throw new Exception("Cannot get usb can device path");
                    }
                    string Path = null; 
                    // The count check only skips the lookup on an empty map. In that case the
                    // "UsbCanDevice 1" fallback below calls First() on the empty map and throws,
                    // which becomes the returned error.
                    if ( m_UsbCanDeviceList.Count > 0)
                    {
                        if (m_UsbCanDeviceList.ContainsKey(devicePath))
                        {
                            Path = m_UsbCanDeviceList[devicePath];
                        }
                    }
                    if (string.IsNullOrEmpty(Path))
                    {
                        if (devicePath.Equals("UsbCanDevice 1"))
                        {
                            Path = m_UsbCanDeviceList.First().Value;
                        }

                    }
                    // A null Path skips Open entirely and is reported as a failure to open.
                    if ((Path != null) && (m_UsbCanDriver.Open(Path)))
                    {

                        var firmware = m_UsbCanDriver.GetFirmwareVersion();
                        var dllVersion = m_UsbCanDriver.GetDriverVersion();

                        IncludeTextMessage("Firmware version: 0x" + firmware.ToString("X"));
                        IncludeTextMessage("DLL Version: 0x" + dllVersion.ToString("X"));

                        // set timing
                        UsbCanDriver.usbcan_timing_settings_t timingSettings = new UsbCanDriver.usbcan_timing_settings_t()
                        {
                            bitrate = 500,
                            sjw = 4,
                            ts1 = 13,
                            ts2 = 2,
                            prescaler = 6
                        };

                        var success = m_UsbCanDriver.SetBitTiming(ref timingSettings);
                        if (!success)
                        {
                            throw new Exception("Cannot set timing");
                        }

                        // filter must be entered as mask << 21
                        UsbCanDriver.usbcan_filter_def_t filterB = new UsbCanDriver.usbcan_filter_def_t() { mask = mask << StandardIdentifierShift, identifier = filter << StandardIdentifierShift, enable = 1 };
                        success = m_UsbCanDriver.SetFilter(0, ref filterB);
                        if (!success)
                        {
                            throw new Exception("Cannot set filter");
                        }
                        else
                        {
                            if (m_UsbCanDriver.GetFilter(0, out var filterBack))
                            {
                                IncludeTextMessage(string.Format("Filter set {0}, {1}, {2}", filterBack.enable, filterBack.mask.ToString("X"), filterBack.identifier.ToString("X")));
                            }
                            else
                            {
                                IncludeTextMessage("filter not set");
                            }
                        }



                    }
                    else
                    {
                        throw new Exception("UsbCanDevice failed to open");
                    }
                }
                else
                {
                    throw new Exception("Usb Can Driver is null");
                }
            }
            catch (Exception e)
            {
                initialisationError = e.Message;
            }

            return initialisationError;
        }

        public void Release()
        {
            if (m_UsbCanDriver != null)
            {
                if (m_UsbCanDriver.IsOpen())
                {
                    m_UsbCanDriver.Dispose();
                    m_UsbCanDriver = null;
                }
            }
        }

        /// <summary>
        /// Creates the shared static driver when it is missing, so a later Initialize opens the
        /// same driver object that did the listing.
        /// </summary>
        public static List<string> GetDeviceList()
        {
            var devices = new List<String>();
            if (m_UsbCanDriver == null)
            {
                m_UsbCanDriver = new UsbCanDriver();
            }

            if (m_UsbCanDeviceList == null)
            {
                m_UsbCanDeviceList = new Dictionary<string, string>();
            }
            else
            {
                m_UsbCanDeviceList.Clear();
            }
            string[] deviceList = null;
            if (m_UsbCanDriver.ListDevices(ref deviceList) == 0)
            {
                foreach (var device in deviceList)
                {
                    // Names are numbered by how many entries the map already holds. The map is
                    // cleared first, so three paths give "UsbCanDevice 1" to "UsbCanDevice 3" in
                    // the order the driver returns them.
                    string devicename = string.Format("UsbCanDevice {0}", m_UsbCanDeviceList.Count + 1);
                    m_UsbCanDeviceList[devicename] = device;
                    devices.Add(devicename);
                }
            }

            return devices;
        }

        /// <summary>
        /// Behaves the same as the other Read, but polls the shared static driver. It returns a
        /// Message with Id 0 and logs a timeout if that driver is null.
        /// </summary>
        public async Task<Message> Read(int timeout_ms)
        {
            var rxMessage = new Message();

            await Task.Run(() =>
            {
                Stopwatch s = new Stopwatch();
                s.Start();
                do
                {
                    if (m_UsbCanDriver == null)
                    {
                        rxMessage.Id = 0;
                        break;
                    }

                    var frame = new UsbCanDriver.CanFrame();
                    byte[] data = new byte[8];
                    var success = m_UsbCanDriver.Read(ref frame, ref data);
                    if (success)
                    {
                        rxMessage.Id = frame.Id;
                        rxMessage.Data = data;
                        rxMessage.Length = frame.DataLength;
                        IncludeTextMessage(string.Format("CANRead - ID:{0:X} {1}ms: {2}", rxMessage.Id, DateTime.Now.Millisecond, BitConverter.ToString(rxMessage.Data)));
                        break;
                    }
                } while (s.ElapsedMilliseconds < timeout_ms);

                if (rxMessage.Id == 0)
                {
                    IncludeTextMessage("CAN read timed out");
                }
            });

            return rxMessage;
        }
        /// <summary>
        /// Writes through the shared driver and logs the frame only when the write succeeds,
        /// returning the driver's result.
        /// </summary>
        public bool Write(ref Message message)
        {

           var success = m_UsbCanDriver.Write( message.Id, false, false, message.Data);

            if (success)
            {
                IncludeTextMessage(string.Format("CANWrite - ID:{0:X} {1}ms: {2}", message.Id, DateTime.Now.Millisecond, BitConverter.ToString(message.Data)));
            }
            return success;
        }

        /// <summary>
        /// Drains pending frames the same way as the other Flush, resetting Id to 0 before each
        /// read so that an empty read stops the loop.
        /// </summary>
        public void Flush()
        {
            var frame = new UsbCanDriver.CanFrame();
            byte[] data = new byte[8];
            do
            {
                frame.Id = 0;
                m_UsbCanDriver.Read(ref frame, ref data);
            } while (frame.Id != 0);
        }

        /// <summary>
        /// Always returns false and never reaches the driver, so callers can't change bus
        /// termination on this device type.
        /// </summary>
        public bool TerminateBus(bool terminate)
        {
            //Not implemented
            return false;
        }

        /// <summary>
        /// Passes the request straight to the shared driver and returns its result.
        /// </summary>
        public bool EnterBootloader()
        {
            return m_UsbCanDriver.EnterBootloader();
        }

        /// <summary>
        /// Runs Initialize on a pool thread. Because the driver is static, concurrent calls from
        /// several instances act on the same driver object.
        /// </summary>
        public Task<string> InitializeAsync(string devicePath, Action<string> includeTextMessage, uint mask, uint filter)
        {
            return Task.Run(() => Initialize(devicePath, includeTextMessage, mask, filter));
        }

        /// <summary>
        /// Returns a task that does nothing, so it completes without waiting on any buffer.
        /// </summary>
        public Task WaitUntilBufferEmpty()
        {
            return Task.Run(() => { });
        }
    }
}
