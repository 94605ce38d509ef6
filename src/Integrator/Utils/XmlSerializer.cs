using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Integrator.Utils
{
    public static class XmlSerializer
    {
        /// <summary>
        /// The declaration says utf-8, since the text is written to UTF-8 files.
        /// </summary>
        public static string XmlSerialize(object value)
        {
            using (var writer = new Utf8StringWriter())
            {
                new System.Xml.Serialization.XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>
        /// A malformed document throws XmlException itself, not wrapped in InvalidOperationException.
        /// </summary>
        public static T XmlDeserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                try
                {
                    return (T)new System.Xml.Serialization.XmlSerializer(typeof(T)).Deserialize(reader);
                }
                catch (InvalidOperationException e) when (e.InnerException is XmlException xmlException)
                {
                    throw xmlException;
                }
            }
        }

        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => new UTF8Encoding(false);
        }
    }
}
