/*
 * Lists directory entries on the unit and models each entry as an F_FIND record. Cmd_MA_Dir sends
 * a search name, and LoadDataFromResponse is then fed one reply at a time. A full-command reply
 * supplies error codes. Directory-response packets carry record bytes, which are decrypted when
 * flagged and appended to a shared buffer until a filename terminator completes a record; that
 * record is parsed into an F_FIND and added to Entries. F_FIND reports directory status from its
 * attribute byte and writes or reads itself as a fileinfo XML element, using a path built by
 * GetFixedFilePath.
 */
using System;
using System.Collections.Generic;
using Edge.Common.Math;
using System.Xml;

namespace ProteusCommand.MiniAppCommands
{
    public class F_FIND
    {
        #region Fields

        public byte Attribute;
        public UInt16 CreationTimeRaw;
        public UInt16 CreationDateRaw;
        public DateTime CreationDateTime;
        public UInt32 FileSize;
        public FileInfoSecurity Security;
        public string Filename;

        #endregion

        #region Properties

        /// <summary>
        /// Bit 0x02 of the attribute byte marks a directory, so attribute 0x12 is a directory and
        /// 0x01 is not.
        /// </summary>
        public bool IsDirectory
        {
            get 
            {
                if ((this.Attribute & 0x02) > 0)
                {
                    return (true);
                }

                return (false);
            }
        }

        /// <summary>
        /// The . and .. entries are directories by attribute but are excluded here, so only named
        /// subdirectories count.
        /// </summary>
        public bool IsRealDirectory
        {
            get
            {
                if (this.IsDirectory == true)
                {
                    if ((this.Filename != ".") && (this.Filename != ".."))
                    {
                        return (true);
                    }
                }

                return(false);
            }
        }

        public bool IsFile
        {
            get
            {
                return(!this.IsDirectory);
            }
        }

        #endregion
        #region Methods


        public F_FIND()
        {

        }

        /// <summary>
        /// Only a node named fileinfo is read; any other node returns false with no change. Only
        /// name, creationdatetime and fileversion are restored, and Security must already be
        /// assigned because the constructor leaves it null. A missing attribute or a bad date
        /// surfaces as a System.Exception carrying the original message.
        /// </summary>
        public bool XmlRead(XmlNode node)
        {
            bool retVal = false;

            if (node.Name == "fileinfo")
            {
                try
                {
                    this.Filename = node.Attributes["name"].Value;
                    this.CreationDateTime = Convert.ToDateTime(node.Attributes["creationdatetime"].Value);

                    this.Security.XmlRead(node);

                    retVal = true;
                }
                catch (Exception ex)
                {
                    throw new System.Exception("error reading F_FIND from xml " + ex.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// currentDir must be non-empty, since its last character is read. A backslash is inserted
        /// only when currentDir lacks a trailing one, and then every forward slash becomes a
        /// backslash. For example, currentDir A:/logs and fileName x.bin give A:\logs\x.bin.
        /// </summary>
        public static string GetFixedFilePath(string currentDir, string fileName)
        {
            string path = "";

            if (currentDir[currentDir.Length - 1] != '\\')
            {
                path = currentDir + "\\" + fileName;
            }
            else
            {
                path = currentDir + fileName;
            }

            //replace any forward slashes with backward slashes
            path = path.Replace('/', '\\');

            return path;
        }

        /// <summary>
        /// Write this object to XML
        /// </summary>
        public bool XmlWrite(XmlWriter writer, string currentDir)
        {
            // Security must be non-null, because its FileVersion is read before the try block;
            // errors inside the block are caught and give false. For example, FileVersion 0x8003
            // has bit 15 set, so entry data.bin is written as currentDir plus data.bin.lzma, with
            // decompressed set to true.
            bool retVal = false;

            //add .lzma to the names of files whose version upper bit is set
            bool decompressed = ((Security.FileVersion & 0x8000) != 0);

            try
            {
                writer.WriteStartElement("fileinfo");
                writer.WriteAttributeString("name", GetFixedFilePath(currentDir, decompressed ? this.Filename + ".lzma" : this.Filename));
                writer.WriteAttributeString("decompressed", decompressed ? "true" : "false");
                writer.WriteAttributeString("size", this.FileSize.ToString());
                writer.WriteAttributeString("attribute", this.Attribute.ToString());
                // The short date and short time strings follow the current culture, and XmlRead
                // parses them back with Convert.ToDateTime.
                writer.WriteAttributeString("creationdatetime", this.CreationDateTime.ToShortDateString() + " " + this.CreationDateTime.ToShortTimeString());

                this.Security.XmlWrite(writer);

                writer.WriteEndElement();

                retVal = true;
            }
            catch (Exception)
            {
            }

            return (retVal);
        }

        #endregion
    }

    public class Cmd_MA_Dir : BaseCommand
    {
        #region Constants

        /// <summary>
        /// The outgoing search name starts at byte 4, and the constructor allows up to 63 - 4 = 59
        /// characters.
        /// </summary>
        private const byte _loc_FilenameStart = 4;
        private const byte _loc_FilenameEnd = 63;
        private const byte _loc_ErrorCode = 1;
        private const byte _loc_ExtendedErrorCodeStart = 4;
        private const byte _loc_ExtendedErrorCodeEnd = 7;

        /// <summary>
        /// In each directory-response packet, byte 2 holds the payload length and the payload
        /// starts at byte 12.
        /// </summary>
        private const byte _loc_PacketSize = 2;
        private const byte _loc_PacketNumberStart = 4;
        private const byte _loc_PacketNumberEnd = 7;
        private const byte _loc_CRCStart = 8;
        private const byte _loc_CRCEnd = 11;
        private const byte _loc_DataStart = 12;
        private const byte _loc_DataEnd = 59;

        /// <summary>
        /// Offsets within one assembled directory record: attribute at 0, raw time at 1-2, raw date
        /// at 3-4, size at 5-8 and security word at 9-12. The filename follows from 13 up to a zero
        /// byte, capped at index 268.
        /// </summary>
        private const UInt16 _loc_Data_Attribute = 0;
        private const UInt16 _loc_Data_CreationTimeStart = 1;
        private const UInt16 _loc_Data_CreationTimeEnd = 2;
        private const UInt16 _loc_Data_CreationDateStart = 3;
        private const UInt16 _loc_Data_CreationDateEnd = 4;
        private const UInt16 _loc_Data_FileSizeStart = 5;
        private const UInt16 _loc_Data_FileSizeEnd = 8;
        private const UInt16 _loc_Data_SecurityStart = 9;
        private const UInt16 _loc_Data_SecurityEnd = 12;
        private const UInt16 _loc_Data_FilenameStart = 13;
        private const UInt16 _loc_Data_FilenameEnd = 268;

        #endregion

        #region Fields

        private string _filename = null;
        private byte _errorCode = 0;
        private UInt32 _extendedErrorCode = 0;
        /// <summary>
        /// _entries grows by one for each completed record across calls. _data holds the bytes of
        /// the record still being assembled and is dropped once that record is parsed, so a record
        /// can span several packets.
        /// </summary>
        private List<F_FIND> _entries = new List<F_FIND>();
        private List<byte> _data = null;

        #endregion


        #region Properties

        public override byte[] CommandPacket
        {
            get
            {
                byte[] retVal = base.CommandPacket;

                ByteArray.FromString(_filename, ref retVal, _loc_FilenameStart);

                return (retVal);
            }
        }

        public string Filename
        {
            get { return (_filename); }
        }

        public byte ErrorCode
        {
            get { return (_errorCode); }
        }

        public UInt32 ExtendedErrorCode
        {
            get { return (_extendedErrorCode); }
        }

        /// <summary>
        /// Returns a new array each time, so callers cannot alter the collected list through it.
        /// </summary>
        public F_FIND[] Entries
        {
            get 
            {
                if (_entries == null)
                {
                    return (null);
                }

                return (_entries.ToArray());
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// filename must be non-null. A 59-character name passes, and 60 characters throw
        /// StringTooLong.
        /// </summary>
        public Cmd_MA_Dir(bool encrypted, string filename)
            : base(encrypted, (byte)CommandNum.MiniApp_Cmd_Dir)
        {
            if (filename.Length > (_loc_FilenameEnd - _loc_FilenameStart))
            {
                throw new ProteusCmdException(ProteusCmdError.StringTooLong, ProteusCmdErrorCategory.Application,
                    "Filename to search for is too long.  Max length = " + (_loc_FilenameEnd - _loc_FilenameStart).ToString());
            }

            _filename = filename;
        }

        /// <summary>
        /// The same instance receives the full-command reply and every directory packet, and any
        /// other first byte returns false. A directory packet is expected with the top bit of its
        /// response number flipped when the command is encrypted. The decrypt step keys on that
        /// same top bit of byte 0.
        /// </summary>
        protected override bool LoadDataFromResponse(byte[] response)
        {
            //response is first a full command
            if (response[0] == CommandNum_Full)
            {
                _errorCode = response[_loc_ErrorCode];
                _extendedErrorCode = ByteArray.ToUInt32(response, _loc_ExtendedErrorCodeStart);

                return (true);
            }
            else if (response[0] == ((byte)CommandNum.MiniApp_Resp_Dir ^ (Encrypted ? 0x80 : 0x00)))
            {
                //response records all come in as 64 byte long packets
                if (_data == null)
                {
                    _data = new List<byte>();
                }

                byte _packetSize = response[_loc_PacketSize];
                UInt32 _packetNumber = ByteArray.ToUInt32(response, _loc_PacketNumberStart);
                UInt32 _crc = ByteArray.ToUInt32(response, _loc_CRCStart);

                byte _entryNumber = response[_loc_FilenameEnd];

                //use packet size to reduce the number of samples to be decrypted, if we need to
                if (this.Encrypted)
                {
                    // Encrypted payloads are rounded up to whole 8-byte blocks. A payload size of
                    // 13 gives pad 16, so the size becomes 16, while a size of 16 stays 16 because
                    // pad remains 0.
                    byte pad = 0x00;
                    if ((_packetSize % 8) != 0)
                    {
                        pad = (byte)(8 * ((_packetSize + 7) / 8));
                    }

                    if (pad != 0)
                    {
                        _packetSize += (byte)(pad - _packetSize);
                    }
                }
                
                // The payload is copied from response[12] onward, so the response must hold at
                // least 12 plus the rounded size bytes.
                byte[] subData = new byte[_packetSize];
                for (int i = _loc_DataStart; i < _loc_DataStart + _packetSize; i++)
                {
                    subData[i - _loc_DataStart] = response[i];
                }

                //decrypt if needed
                if ((response[0] & 0x80) > 0)
                {
                    subData = ByteArray.DecryptByteArray(subData);
                }

                Int32 stringTerminator = 0;

                //moved array to List to avoid copying the array stuff back and forth to create new arrays each time
                foreach (byte b in subData)
                {
                    _data.Add(b);

                    // A zero only ends the record once at least 14 bytes are buffered, so zeros
                    // inside the attribute, date, size and security fields are kept as data. For
                    // the name AB at indices 13-14 with its zero at 15, Count is 16 and
                    // stringTerminator becomes 14. Bytes after the zero in this payload are not
                    // added. If no zero appears, the record is closed once Count passes 268,
                    // giving stringTerminator 268 and a 256-character name.
                    if (b == 0x00 && _data.Count > _loc_Data_FilenameStart)
                    {
                        stringTerminator = _data.Count - 1;

                        if (b == 0x00)
                        {
                            stringTerminator--;
                        }
                        break;
                    }
                    else if (_data.Count > _loc_Data_FilenameEnd)
                    {
                        //file name is too long!, abort this entry - yuck!
                        stringTerminator = _data.Count - 1;
                        break;
                    }
                }

                // A zero stringTerminator means the record is incomplete, so _data is kept for the
                // next packet. An empty name still closes the record, because its terminator index
                // is 12.
                if (stringTerminator != 0)
                {
                    byte[] dataArray = _data.ToArray();

                    F_FIND loc_finfo = new F_FIND();

                    loc_finfo.Attribute = dataArray[_loc_Data_Attribute];
                    loc_finfo.CreationTimeRaw = ByteArray.ToUInt16(dataArray, _loc_Data_CreationTimeStart);
                    loc_finfo.CreationDateRaw = ByteArray.ToUInt16(dataArray, _loc_Data_CreationDateStart);
                    // DateTimeFromRaw receives the date word before the time word. A null result
                    // throws, and no entry is added.
                    DateTime? convertDT = DateTimeFromRaw(loc_finfo.CreationDateRaw, loc_finfo.CreationTimeRaw);
                    if (convertDT != null)
                    {
                        loc_finfo.CreationDateTime = convertDT.Value;
                    }
                    else
                    {
                        throw new ProteusCmdException(ProteusCmdError.InvalidValue,
                                                        ProteusCmdErrorCategory.MessageFromProteus,
                                                        "Unable to convert raw date and time");
                    }
                    loc_finfo.FileSize = ByteArray.ToUInt32(dataArray, _loc_Data_FileSizeStart);
                    loc_finfo.Security = new FileInfoSecurity(ByteArray.ToUInt32(dataArray, _loc_Data_SecurityStart));
                    loc_finfo.Filename = string.Empty;
                    // Each byte becomes one char directly, so names are read as single-byte
                    // characters with no decoding.
                    for (int i = _loc_Data_FilenameStart; i <= stringTerminator; i++)
                    {
                        loc_finfo.Filename += ((char)(dataArray[i])).ToString();
                    }

                    _entries.Add(loc_finfo);

                    //need to start over next item
                    _data = null;
                }

                return (true);
            }

            return (false);
        }


        #endregion
    }
}
