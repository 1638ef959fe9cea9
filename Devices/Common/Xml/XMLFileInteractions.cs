/*
 * Generic XmlSerializer helpers that turn XML from a file or a string into a T, and a T back into
 * a file or a string. Serialization drops the XML declaration and the default namespace
 * attributes. The result is a bare element, which lets the file writer append one fragment per
 * call. Deserialization errors are not caught here and reach the caller as the serializer's
 * exceptions.
 */
namespace Devices.Common.Xml
{
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    public class XMLFileInteractions<T>
    {
        public static T GetXMLObjectsFromFile(string file)
        {
            T results;

            // FileMode.Open requires the file to exist; otherwise the stream constructor throws.
            using (FileStream myStream = new FileStream(file, FileMode.Open))
            {
                XmlSerializer mySerializer = new XmlSerializer(typeof(T));
                results = (T)mySerializer.Deserialize(myStream);
            }

            return results;
        }

        public static T GetXMLObjectsFromString(string xmlString)
        {
            T results;

            using (XmlReader xr = XmlReader.Create(new StringReader(xmlString)))
            {
                XmlSerializer xs = new XmlSerializer(typeof(T));
                results = (T)xs.Deserialize(xr);
            }

            return results;
        }

        /// <summary>
        /// Opens with FileMode.Append, creating the file if needed. Repeated calls add consecutive
        /// fragments, so the file is not a single well-formed document after the second call.
        /// </summary>
        public static void SerializeObjectToFile(string file, T obj)
        {
            using (FileStream myStream = new FileStream(file, FileMode.Append))
            {
                XmlSerializer mySerializer = new XmlSerializer(typeof(T));
                XmlSerializerNamespaces myNamespaces = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops the serializer from adding
                // its default xsi/xsd namespace declarations.
                myNamespaces.Add("", "");
                XmlWriterSettings mySettings = new XmlWriterSettings();
                mySettings.OmitXmlDeclaration = true;

                using (XmlWriter myXmlWriter = XmlWriter.Create(myStream, mySettings))
                {
                    mySerializer.Serialize(myXmlWriter, obj, myNamespaces);
                }
            }
        }

        /// <summary>
        /// The parameter is typed object, but the serializer is built for T, so obj must be a T. An
        /// object of an unrelated type makes Serialize throw.
        /// </summary>
        public static string SerializeObjectToString(object obj)
        {
            XmlSerializerNamespaces myXmlSerializerNamespaces = new XmlSerializerNamespaces();
            myXmlSerializerNamespaces.Add("", "");

            XmlWriterSettings myXmlWriterSettings = new XmlWriterSettings();
            myXmlWriterSettings.OmitXmlDeclaration = true;

            XmlSerializer mySerializer = new XmlSerializer(typeof(T));

            StringBuilder sb = new StringBuilder();

            using (StringWriter myStringWriter = new StringWriter(sb))
            {
                using (XmlWriter myXmlWriter = XmlWriter.Create(myStringWriter, myXmlWriterSettings))
                {
                    mySerializer.Serialize(myXmlWriter, obj, myXmlSerializerNamespaces);

                    return myStringWriter.ToString();
                }
            }
        }
    }
}
