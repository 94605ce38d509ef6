using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Integrator.Utils
{
    public static class XmlSerializer
    {
        /// <summary>
        /// The declaration says utf-8, since the text is written to UTF-8 files. Characters that
        /// XML does not allow, such as the group separator of marking codes, are written as
        /// character references (&amp;#x1D;), and XmlDeserialize reads them back.
        /// </summary>
        public static string XmlSerialize(object value)
        {
            using (var writer = new Utf8StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true, CheckCharacters = false }))
                    new System.Xml.Serialization.XmlSerializer(value.GetType()).Serialize(xmlWriter, value);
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
                    return (T)new System.Xml.Serialization.XmlSerializer(typeof(T)).Deserialize(XmlReader.Create(reader, new XmlReaderSettings { CheckCharacters = false }));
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
