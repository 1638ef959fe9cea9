using System;
using System.Threading.Tasks;

namespace CANInterfaces
{
    public interface ICANDevice
    {
        Action<string> IncludeTextMessage { get; set; }     // Callback that should be called by any inherited class for each feedback text message that is includes
        int MaxBlockBytes { get; }
        string Initialize(string devicePath, Action<string> includeTextMessage, UInt32 mask, UInt32 filter);
        Task<string> InitializeAsync(string devicePath, Action<string> includeTextMessage, uint mask, uint filter);
        void Release();
        Task<Message> Read(int timeout_ms);
        bool Write(ref Message message);
        void Flush();
        Task WaitUntilBufferEmpty();
        bool TerminateBus(bool terminate);
        bool EnterBootloader();
        bool DownloadLargeByteBlocks { get; set; }  // If this is set, then the device can be used to download large blocks > 8 bytes
    }
}
