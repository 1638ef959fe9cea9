/*
 * Asks the device for the FPGA length and parses its reply; the request is the base packet as is,
 * so only the response layout matters here. LoadDataFromResponse accepts a reply only when its
 * command byte equals this command's full number. It then reads the error code at byte 1, the
 * extended error code at bytes 4 to 7 and the length at byte 8. When the command is encrypted, it
 * first decrypts the 8 bytes from offset 8 in place.
 */
using Edge.Common.Math;
using System;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_GetFPGALength : BaseCommand
    {
        #region Location vars (all start as _loc_)

        private const byte _loc_ErrorCode = 1;

        private const byte _loc_ExtendedErrorCodeStart = 4;
        /// <summary>
        /// 4 + 4 - 1 = 7, so the extended error code spans bytes 4 to 7.
        /// </summary>
        private const byte _loc_ExtendedErrorCodeEnd = _loc_ExtendedErrorCodeStart + 4 - 1;

        private const byte _loc_FPGALength = 8;

        #endregion

        public override byte[] CommandPacket
        {
            get { return base.CommandPacket; }
        }

        #region Response Params

        /// <summary>
        /// Gets the error code recorded when sending the command.
        /// </summary>
        public byte ErrorCode { get { return _errorCode; } }
        private byte _errorCode;

        /// <summary>
        /// Gets the extended error code recorded when sending the command.
        /// </summary>
        public uint ExtendedErrorCode { get { return _extendedErrorCode; } }
        private uint _extendedErrorCode;

        /// <summary>
        /// Gets the FPGA length retrieved with the command.
        /// </summary>
        public uint FPGALength { get { return _fpgaLength; } }
        private uint _fpgaLength;

        #endregion Response Params

        public Cmd_MA_GetFPGALength(bool encrypted) : base(encrypted, Cmd.GetFPGALength)
        {
        }

        protected override bool LoadDataFromResponse(byte[] response)
        {
            if (response[BYTE_Cmd] == CommandNum_Full)
            {
                _errorCode = response[_loc_ErrorCode];
                _extendedErrorCode = ByteArray.ToUInt32(response, _loc_ExtendedErrorCodeStart);

                if (Encrypted)
                {
                    byte[] resBytesToDecrypt = ByteArray.ToByteArray(response, _loc_FPGALength, 8);
                    byte[] resDecrypted = ByteArray.DecryptByteArray(resBytesToDecrypt);
                    // The decrypted bytes overwrite the response buffer, so the ToUInt32 below
                    // reads plaintext on both paths.
                    resDecrypted.CopyTo(response, _loc_FPGALength);
                }

                _fpgaLength = ByteArray.ToUInt32(response, _loc_FPGALength);

                return true;
            }

            return false;
        }
    }
}
