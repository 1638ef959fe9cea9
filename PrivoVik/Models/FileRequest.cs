/*
 * Request message naming a file and carrying the token, both as body members.
 */
using System.ServiceModel;

namespace PrivoVik.Models
{
    [MessageContract]
    public class FileRequest
    {
        [MessageBodyMember]
        public string Filename;
        [MessageBodyMember]
        public string Token;
        
    }
}
