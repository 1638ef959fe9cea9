/*
 * Message contracts for sending files: token, name, length, checksum and metadata travel as SOAP
 * headers, and the content forms the body, either as a byte array or as a stream.
 */
using System.IO;
using System.ServiceModel;

namespace PrivoVik.Models
{
    [MessageContract]
    public class DataServiceFileBase
    {
        [MessageHeader]
        public string Token;

        [MessageHeader]
        public string Filename;

        [MessageHeader]
        public long Length;

        [MessageHeader]
        public int Checksum;

        [MessageHeader]
        public string Metadata;
    }

    [MessageContract()]
    public class ImmediateFile : DataServiceFileBase
    {
        [MessageBodyMember]
        public byte[] FileData;
    }

    /// <summary>
    /// Keeping every other field in headers leaves the Stream as the only body member, which WCF
    /// needs for a streamed body.
    /// </summary>
    [MessageContract]
    public class StreamedFile : DataServiceFileBase, System.IDisposable
    {
        [MessageBodyMember]
        public System.IO.Stream Stream;

        /// <summary>
        /// Nulls the stream after disposing it, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Stream != null)
            {
                Stream.Dispose();
                Stream = null;
            }
        }
    }
}
