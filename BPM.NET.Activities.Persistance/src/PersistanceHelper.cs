using System.IO;
using System.Xml.Serialization;

namespace BPM.NET.Activities.Persistance
{
    /// <summary>
    /// Turns task data and task lists into XML text and back.
    /// </summary>
    public static class PersistanceHelper
    {
        /// <summary>
        /// The serializer is built for T, not for the runtime type of value, so a value that is not
        /// a T, or a derived type XmlSerializer was not told of, makes Serialize throw.
        /// </summary>
        public static string Serialize<T>(object value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(string value)
        {
            using (var reader = new StringReader(value))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
