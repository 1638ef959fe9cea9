/*
 * Data-contract update items: a base item with metadata, and two subtypes that add an image or an
 * identifier.
 */
using System.Runtime.Serialization;

namespace PrivoVik.Models
{
    /// <summary>
    /// KnownType lets the data contract serializer accept either subtype wherever an UpdateItem is
    /// declared, such as in Installation.Items.
    /// </summary>
    [DataContract]
    [KnownType(typeof(UpdateItemWithBinaryData))]
    [KnownType(typeof(NamedUpdateItem))]
    public class UpdateItem
    {
        [DataMember]
        public string Metadata { get; set; }

        /// <summary>
        /// Returns Metadata, which may be null.
        /// </summary>
        public override string ToString()
        {
            return Metadata;
        }

    }

    [DataContract]
    public class UpdateItemWithBinaryData : UpdateItem
    {
        [DataMember]
        public byte[] Image { get; set; }
    }

    [DataContract]
    public class NamedUpdateItem : UpdateItem
    {
        [DataMember]
        public string Identifier { get; set; }
    }
}
