using System;
using System.Linq;

namespace Vigilante.Core
{
    /// <summary>
    /// Exposes informational fields and operations available from Vigilante EEProm memory
    /// </summary>
    public class EEProm
    {
        /// <summary>
        /// Construct EEProm with known bytes from Vigilante EEProm device type
        /// </summary>
        /// <param name="bytes"></param>
        public EEProm(byte[] bytes)
        {
            Bytes = bytes;
        }

        /// <summary>
        /// Construct EEProm with unknown bytes from Vigilante EEProm device type
        /// </summary>
        public EEProm()
        {
            
        }

        /// <summary>
        /// Byte array representing data from Vigilante EEProm device.
        /// </summary>
        public Byte[] Bytes { get; set; }

        private const int SerialNumberAddress = 14;  //0x0E, 8 Bytes Long
        private const int SerialNumberLength = 8;  //0x0E, 8 Bytes Long
        private const int CreditsAddress = 512;  //0x200
        private const int GroupsAddress = 514;  //0x202
        private const int BurnedCreditsAddress = 516;  //0x204
        
        /// <summary>
        /// Verifies that the EEProm device can be accessed to get the memory requested
        /// </summary>
        /// <returns>True if bytes from EEProm memory are available</returns>
        protected Boolean validateBytes()
        {
            Boolean ret = false;
            if (this.Bytes != null)
            {
                ret = this.Bytes.Length > 517;
            }
            return ret;
        }

        /// <summary>
        /// Get or set the EEPRom Credits available on the Vigilante device
        /// </summary>
        public UInt16 Credits
        {
            get 
            {
                UInt16 ret = 0;
                if (validateBytes())
                {
                    ret = Common.BinaryHelper.ReadBigEndianShort(Bytes, CreditsAddress);
                }
                return ret;
            }
            set
            {
                if (validateBytes())
                {
                    Common.BinaryHelper.WriteBigEndianShort(Bytes, CreditsAddress, value);
                }
            }
        }

        /// <summary>
        /// Get or set the EEPRom Groups available on the Vigilante device
        /// </summary>
        public UInt16 Groups
        {
            get 
            {
                UInt16 ret = 0;
                if (validateBytes())
                {
                    ret = Common.BinaryHelper.ReadBigEndianShort(Bytes, GroupsAddress);
                }
                return ret;
            }
            set
            {
                if (validateBytes())
                {
                    Common.BinaryHelper.WriteBigEndianShort(Bytes, GroupsAddress, value);
                }
            }
        }

        /// <summary>
        /// Get or set the EEProm Burned Credits used by the Vigilante device
        /// </summary>
        public UInt16 BurnedCredits
        {
            get 
            {
                UInt16 ret = 0;
                if (validateBytes())
                {
                    ret = Common.BinaryHelper.ReadBigEndianShort(Bytes, BurnedCreditsAddress);
                }
                return ret;
            }
            set
            {
                if (validateBytes())
                {
                    Common.BinaryHelper.WriteBigEndianShort(Bytes, BurnedCreditsAddress, value);
                }
            }
        }

        /// <summary>
        /// Calculates the sum of the Credits and BurnedCredits available on the Vigilante device.
        /// Also supports setting the TotalCredits (sets Credits to total - BurnedCredits)
        /// </summary>
        public int TotalCredits
        {
            get { return Credits + BurnedCredits; }
            set { Credits = (UInt16)(value - BurnedCredits); }
        }

        /// <summary>
        /// Serial number from the Vigilante device
        /// </summary>
        public long SerialNumber
        {
            get
            {
                long ret = 0;
                if (this.Bytes != null && this.Bytes.Length >= 22)
                {
                    // Extract bytes representing serial number
                    byte[] serial = new byte[SerialNumberLength];
                    Array.Copy(Bytes, SerialNumberAddress, serial, 0, SerialNumberLength);
                    // Serial number is stored in Binary-Coded Decimal
                    ret = Common.BinaryHelper.BCDToInt(serial, 0, 0);
                }
                
                return ret;
            }
            set
            {
                // Write method not available on this interface
            }
        }
    }
}
