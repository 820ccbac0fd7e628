// Stand-in for the host SDK (Genetec.Sdk.Entities.Utilities): turns a role's configuration object
// into the string kept in its SpecificConfiguration and back, as XML. It is not the host's SDK.
using System.IO;
using System.Xml.Serialization;

namespace Genetec.Sdk.Entities.Utilities
{
    public static class SerializationHelper
    {
        public static string SerializeToString<T>(this T value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T DeserializeFromString<T>(this string value)
        {
            using (var reader = new StringReader(value))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
