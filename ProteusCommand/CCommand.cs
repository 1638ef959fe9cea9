/*
 * Defines the shared protocol vocabulary as enums: command opcodes, flash-area bits, device error
 * codes, file attribute bits, main-app header marker words, platform kinds, response-parse
 * outcomes, and the error codes and categories carried by ProteusCmdException. Nothing here runs;
 * command classes such as Cmd_MA_WriteFlash read these values when building packets and raising
 * errors.
 */
using System;

using Edge.Common;
using Edge.Common.Events;
using Edge.Common.Math;

namespace ProteusCommand
{
    /// <summary>
    /// Each opcode is a single byte, so every value added must fit in 0x00–0xFF; Cmd_MA_WriteFlash
    /// passes MA_WriteFlash (0x32) to its base constructor.
    /// </summary>
    public enum CommandNumbers : byte
    {
        AbortCommand                = 0x00,
        GetVersion                  = 0x01,
        GetSerial                   = 0x02,
        Reset                       = 0x03,
        
        DisplayMessage              = 0x04,
        Unpack7z                    = 0x05,
        MemoryUsage                 = 0x06,
        EncryptCheck                = 0x07,
        GetRecoveryState            = 0x08,
        GetFPGAVersion              = 0x09,
        EraseMainAppFlash           = 0x0A,
        WriteMainAppFlash           = 0x0B,

        LoadApp                     = 0x10,
        ExecApp                     = 0x11,
        StopApp                     = 0x12,

        MA_FormatDrive              = 0x20,
        MA_GetFreeSpace             = 0x21,
        MA_GetCWD                   = 0x22,
        MA_Dir                      = 0x23,
        MA_ChDir                    = 0x24,
        MA_MkDir                    = 0x25,
        MA_RmDir                    = 0x26,
        MA_MoveFile                 = 0x27,
        MA_DeleteFile               = 0x28,
        MA_GetFileInfo              = 0x29,
        MA_SetFileInfo              = 0x2A,
        MA_ReadFile                 = 0x2B,
        MA_WriteFile                = 0x2C,
        MA_Decompress               = 0x2D,
        MA_EnforceDecompressedFileRule  = 0x2E,
        MA_EraseFlash               = 0x30,
        MA_ReadFlash                = 0x31,
        MA_WriteFlash               = 0x32,
        MA_GetFPGALength            = 0x33,

        DummyCommand                = 0x60,

        PacketData                  = 0x70,
        RawData                     = 0x71,

        /// <summary>
        /// These five share names with ProteusCmdError members, and InvalidCommand_RecoveryMode,
        /// USBModeNotAvailable and InvalidCommand appear in both enums.
        /// </summary>
        USBModeNotAvailable         = 0x7B,
        InvalidCommand_RecoveryMode = 0x7C,
        AppNotReady                 = 0x7D,
        InvalidCommand              = 0x7E,
        RESERVED_DO_NOT_USE         = 0x7F,
    }

    /// <summary>
    /// Every member other than None is a distinct single bit, so areas can be OR-ed together;
    /// without a Flags attribute, ToString prints a combined value as a bare number.
    /// </summary>
    public enum AppFlashAreas : byte
    {
        None    = 0x00,
        MSP430App   = 0x01,
        MSP430SerialNumber  = 0x02,
        NIOSApp = 0x04,
        NIOSFPGA = 0x08
    }

    public enum ErrorCodes : Int32
    {
        // Results of commands
        // 0-61 are Standard Error codes sent back.

        //Standard Error Codes
        NoError = 0,
        /// <summary>
        /// Standard codes run 1–6 here, with 62 and 63 closing the 0–61 block, validation codes
        /// from 64, drive codes from 80 and flash codes from 96.
        /// </summary>
        TimedOut = 1,
        CmdNotRecognized = 2,
        EncryptionFailure = 3,
        ParamsInvalid = 4,
        NotDataPacket = 5,
        InsufficientMemory = 6,

        UnknownError = 62,
        CommandSpecific = 63,

        //Validation Error Codes
        CRCMismatch = 64,
        SizeMismatch = 65,
        CmdNotRunning = 66,
        UnableToAbort = 67,
        AppTitleNotFound = 68,
        AppStartFailed = 69,
        AppStopFailed = 70,
        TooManyPackets = 71,
        NoLengthGiven = 72,
        InvalidAppStartAddress= 73,

        // Data Drive Error Codes
        ErrorOnDrive = 80,
        GeneralDriveError = 81,
        FileOpenError = 82,
        NotAllBytesWritten = 83,
        NotAllBytesRead = 84,
        InvalidName = 85,
        FileNotFound = 86,
        FileOpen = 87,
        NameAlreadyExists = 88,
        AccessDenied = 89,  //File is Read Only

        // Flash Handling Error Codes
        FlashEraseError = 96,
        NoFlashSelected = 97,
        FlashWriteError = 98,
    }

    /// <summary>
    /// Each member is one bit, so a byte of attributes can hold several at once and be tested with
    /// a bitwise AND.
    /// </summary>
    public enum SecurityPermission
    {
        Archive = 0x40,
        Dir = 0x20,
        Volume = 0x10,
        System = 0x08,
        Hidden = 0x04,
        ReadOnly = 0x02,
    }

    public enum MainAppHeader : uint
    {
        /// <summary>
        /// Cmd_MA_WriteFlash writes Header0 at offset 0x00 and Header3 at offset 0x0C of its
        /// 16-byte header, and treats data as already headed only when both words are found there.
        /// </summary>
        Header0 = 0x01006EED,
        Header3 = 0x03E8AD8E
    }

    public enum PlatformTypes
    {
        NotSet = 0x00,
        /// <summary>
        /// Members after NotSet are numbered implicitly from 1, so CS is 1 and CTS_CycloneIVE is 5.
        /// </summary>
        CS,
        CTS,
        Chameleon,
        CS_CycloneIVE,
        CTS_CycloneIVE,

        /// <summary>
        /// Total is 6, one past the last platform, so it works as a count or an exclusive loop
        /// bound when NotSet is included.
        /// </summary>
        Total
    }

    public enum ResponseParseResults : int
    {
        /// <summary>
        /// Negative values mean no usable result and values of zero or more mean success, so
        /// Success_MorePackets is implicitly 1.
        /// </summary>
        None = -2,
        InvalidResponse = -1,
        Success_LastPacket = 0,
        Success_MorePackets,
    } 

    public enum ProteusCmdError
    {
        /// <summary>
        /// The codes are grouped by range: 0–4 for general failures, 100–102 for bad values, and
        /// 200–204 for command and response problems.
        /// </summary>
        Unknown     = 0,
        ForceFail   = 1,
        ForceExc    = 2,
        NotImplemented  = 3,
        NotDefined      = 4,
        StringTooLong   = 100,
        InvalidValue    = 101,
        NullValue       = 102,

        InvalidCommand  = 200,
        InvalidCommand_RecoveryMode = 201,
        InvalidResponse = 202,
        HeaderExists    = 203,
        USBModeNotAvailable = 204
    }

    /// <summary>
    /// The underlying type is Int16, so any new category must fit in a signed 16-bit value.
    /// </summary>
    public enum ProteusCmdErrorCategory : Int16
    {
        None    = 0,
        General = 1,
        Command = 2,
        Event   = 3,
    }
}
