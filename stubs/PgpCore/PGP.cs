// A small working replacement for PgpCore, which is not served here: only what the extension calls.
// It encrypts a file to the public key in an (armored or binary) OpenPGP public key file, handing
// the OpenPGP work on to BouncyCastle.
using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace PgpCore
{
    public class EncryptionKeys
    {
        public EncryptionKeys(FileInfo publicKeyFile)
        {
            using (Stream keyStream = PgpUtilities.GetDecoderStream(publicKeyFile.OpenRead()))
            {
                EncryptionKey = new PgpPublicKeyRingBundle(keyStream).GetKeyRings()
                    .SelectMany(ring => ring.GetPublicKeys())
                    .FirstOrDefault(key => key.IsEncryptionKey);
            }
            if (EncryptionKey == null)
            {
                throw new ArgumentException("No encryption key found in " + publicKeyFile.FullName);
            }
        }

        internal PgpPublicKey EncryptionKey { get; }
    }

    public class PGP
    {
        readonly EncryptionKeys _encryptionKeys;

        public PGP(EncryptionKeys encryptionKeys)
        {
            _encryptionKeys = encryptionKeys;
        }

        public void EncryptFile(FileInfo inputFile, FileInfo outputFile, bool armor, bool withIntegrityCheck)
        {
            using (Stream fileStream = outputFile.Create())
            using (Stream outputStream = armor ? new ArmoredOutputStream(fileStream) : fileStream)
            {
                var encryptedDataGenerator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, withIntegrityCheck, new SecureRandom());
                encryptedDataGenerator.AddMethod(_encryptionKeys.EncryptionKey);
                using (Stream encryptedStream = encryptedDataGenerator.Open(outputStream, new byte[1 << 16]))
                using (Stream literalStream = new PgpLiteralDataGenerator().Open(encryptedStream, PgpLiteralData.Binary, inputFile.Name, inputFile.Length, inputFile.LastWriteTimeUtc))
                using (Stream inputStream = inputFile.OpenRead())
                {
                    inputStream.CopyTo(literalStream);
                }
            }
        }
    }
}
