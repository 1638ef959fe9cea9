/*
 * Opens a serial port at a given rate with 1 s timeouts and probes it with a one-byte baud check.
 * DSDLSerialManager creates one instance per port and rate, calls ComOpen and then PredatorCheck,
 * and either hands SerialPort to a device or calls ComClose. FlushInput and DrainReads discard
 * pending input.
 */
using System;
using System.IO.Ports;
using Common.Interfaces;
using System.Diagnostics;

namespace Devices.Communication.Lorsatix.Devices
{
	public class XModem
	{
		public SerialPort SerialPort { get; private set; }
		private string Port;
		private int BaudRate;
		private ILog Logger;

		public const byte SOH = 0x01; //Start of 128-byte Datablock
		public const byte STX = 0x02; //Start of 1024-byte Datablock
		public const byte EOT = 0x04; //End of Transmission
		public const byte ACK = 0x06; //Acknowledge
		public const byte NAK = 0x15; //Not Acknowledge
		public const byte CAN = 0x18; //Cancel
		public const byte CTRLZ = 0x1A; //Fill SOH Packet with 0x1A


		public const byte FREEDOM_BAUD_CHECK = 0x5A; // No repsonse to other commands before a formal baud check is performed.
		public const byte FREEDOM_BAUD_CHECK_RESPONSE = 0x47;
		public const byte FREEDOM_SEND_FRG = (byte)'['; // 0x5b
		public const byte FREEDOM_GET_FRG = (byte)'\\'; // 0x5c
		public const byte FREEDOM_GET_INFO = (byte)']'; // 0x5d

		public const byte START_COMMUNICATION_OLD = 0x1A;
		public const byte XMODEM_ACK = ACK;
		public const byte XMODEM_NACK = NAK;
		public const int DLY_1S = 1000;
		public const int MAXRETRANS = 25;

		public XModem()
		{
		}
		public XModem(string port, int baudrate, ILog logger)
		{
			this.Port = port;
			this.BaudRate = baudrate;
			this.Logger = logger;
		}

		public bool ComOpen()
		{
			bool result = false;
			// Replaces any earlier port object. If opening fails, the port is disposed, the error
			// is logged and the exception rethrown, so callers see the exception rather than
			// false.
			this.SerialPort = new SerialPort(Port, BaudRate);
			if (this.SerialPort != null)
			{
				try
				{
					this.SerialPort.ReadTimeout = this.SerialPort.WriteTimeout = DLY_1S;
					this.SerialPort.Open();
					result = true;
				}
				catch (Exception ex)
				{
					this.SerialPort.Dispose();
					this.SerialPort = null;
					this.Logger.Debug("Serial Port Exception: {0}", ex.Message);
					throw;
				}
			}
			return result;
		}

		public void FlushInput()
		{
			if (this.SerialPort != null)
			{
				// Discarding on a closed port throws InvalidOperationException, which is ignored.
				try { this.SerialPort.DiscardInBuffer(); }
				catch (System.InvalidOperationException) { }
			}
		}

		public void ComClose()
		{
			if (this.SerialPort != null) { this.SerialPort.Close(); }
		}

        /// <summary>
        /// Sends FREEDOM_BAUD_CHECK and waits up to 2 s for one byte; returns true only for
        /// FREEDOM_BAUD_CHECK_RESPONSE. A read or write failure, including a timeout, comes back
        /// through exception, with false returned.
        /// </summary>
        public bool PredatorCheck(out Exception exception)
        {
            exception = null;
            bool returning = false;
            if (this.SerialPort != null)
            {
                this.SerialPort.BaseStream.Flush();
                this.SerialPort.ReadTimeout = this.SerialPort.WriteTimeout = 2000;
                try
                {
                    this.SerialPort.Write(new[] { FREEDOM_BAUD_CHECK }, 0, 1);
                    int resp = this.SerialPort.ReadByte();
                    #region old baudcheck
                    if (resp != -1)
                    {
                        // Any reply, right or wrong, is followed by draining leftover bytes so the
                        // next command starts clean; a drain failure is ignored.
                        try { this.DrainReads(500, 2000); }
                        catch { };
                    }
                    #endregion
                    returning = resp == FREEDOM_BAUD_CHECK_RESPONSE;
                }
                catch (Exception e) { exception = e; }
            }
            return returning;
        }
        /// <summary>
        /// Reads and discards bytes until a read returns -1 or throws, which happens at a timeout
        /// of drainTimeout ms once the line goes quiet. Both timeouts are then set to newTimeout.
        /// </summary>
        public void DrainReads(int drainTimeout, int newTimeout)
        {
            if (this.SerialPort != null)
            {
                this.SerialPort.BaseStream.Flush();
                this.SerialPort.ReadTimeout = this.SerialPort.WriteTimeout = drainTimeout;
                try
                {
                    do { } while (this.SerialPort.ReadByte() != -1);
                }
                catch { };
                this.SerialPort.ReadTimeout = this.SerialPort.WriteTimeout = newTimeout;
            }

        }
	}
}
