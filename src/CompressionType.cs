/*
 * Supplies the fixed compression and encryption choices, each pairing a display Label with the
 * Name used as its identifier. GetCompressionTypes builds a new list on every call, in the order
 * shown, with None first.
 */
using System.Collections.Generic;

namespace Minobex.SFTPDestination
{
    internal class CompressionType
    {
        internal string Label;
        internal string Name;

        public static List<CompressionType> GetCompressionTypes()
        {
            var compressionTypes = new List<CompressionType>();
            compressionTypes.Add(new CompressionType { Label = "None", Name = "None" });
            compressionTypes.Add(new CompressionType { Label = "Compress Only (Zip)", Name = "Zip" });
            compressionTypes.Add(new CompressionType { Label = "Compress & Encrypt (Zip-ZipCrypto)", Name = "Zip-ZipCrypto" });
            compressionTypes.Add(new CompressionType { Label = "Compress & Encrypt (Zip-AES-128)", Name = "Zip-AES-128" });
            compressionTypes.Add(new CompressionType { Label = "Compress & Encrypt (Zip-AES-256)", Name = "Zip-AES-256" });
            return compressionTypes;
        }
    }
}
