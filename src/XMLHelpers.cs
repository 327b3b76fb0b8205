/*
 * Creates XML readers and loads XmlDocument instances from streams, strings or files with DTD
 * processing prohibited, so any input that holds a DOCTYPE fails to load rather than having its
 * definitions processed.
 */
using System.IO;
using System.Xml;

namespace Minobex.SFTPDestination
{
    internal static class XMLHelpers
    {
        public static XmlTextReader SafeCreateXmlTextReader(Stream xmlStream)
        {
            var xmlReader = new XmlTextReader(xmlStream) { DtdProcessing = DtdProcessing.Prohibit };

            return xmlReader;
        }

        public static XmlTextReader SafeCreateXmlTextReader(string xmlContent)
        {
            var reader = new StringReader(xmlContent);

            var xmlReader = new XmlTextReader(reader) { DtdProcessing = DtdProcessing.Prohibit };

            return xmlReader;
        }

        public static void SafeOpenXmlDocumentFile(XmlDocument doc, string pathToXmlFile)
        {
            // FileShare.ReadWrite lets other processes keep the file open for reading or writing
            // while it is loaded.
            var fs = new FileStream(pathToXmlFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            try
            {
                var xmlReader = new XmlTextReader(fs) { DtdProcessing = DtdProcessing.Prohibit };

                doc.Load(xmlReader);
            }
            finally
            {
                // The stream is closed in finally so the file handle is released even when loading
                // throws.
                fs.Close();
            }
        }

        public static void SafeOpenXmlDocumentString(XmlDocument doc, string xmlContent)
        {
            var stringReader = new StringReader(xmlContent);

            var xmlReader = new XmlTextReader(stringReader) { DtdProcessing = DtdProcessing.Prohibit };

            // Moves past the declaration and any leading whitespace to the root element before the
            // document is loaded.
            xmlReader.MoveToContent();

            doc.Load(xmlReader);
        }
    }
}
