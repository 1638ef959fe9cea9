/*
 * Message contract describing a user file: size, optional hash, creation time, type, description,
 * owner, tenant, SKU and raw bytes, all sent as body members.
 */
using System;
using System.ServiceModel;

namespace PrivoVik.Models
{
    [MessageContract]
    public class UserFile
    {
        [MessageBodyMember]
        public string Id { get; set; }

        [MessageBodyMember]
        public long Size { get; set; }

        /// <summary>
        /// Nullable, so a file can be sent without a hash.
        /// </summary>
        [MessageBodyMember]
        public int? Hash { get; set; }

        [MessageBodyMember]
        public DateTime CreatedDate { get; set; }

        [MessageBodyMember]
        public string FileType { get; set; }

        [MessageBodyMember]
        public string Description { get; set; }

        [MessageBodyMember]
        public string OwnerUserGuid { get; set; }

        [MessageBodyMember]
        public string TenantId { get; set; }

        [MessageBodyMember]
        public byte[] data { get; set; }

        [MessageBodyMember]
        public string sku { get; set; }
    }
}
