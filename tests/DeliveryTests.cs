/*
 * Runs whole deliveries against local SFTP and FTP servers and checks the uploaded files straight
 * in the servers' upload folder on this machine's disk. Each test gets a fresh provider with a
 * licence forced on through reflection, plus a unique file name, so uploads from different tests
 * never share a name. Sftp builds the base settings and appends per-test overrides. The Deliver
 * helper asserts success and a single Save. Run drives the gpg tool for the PGP test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.ReportingServices.Interfaces;
using Minobex.SFTPDestination;
using Xunit;

namespace Minobex.SFTPDestination.Tests
{
    /// <summary>Deliver against the servers that tests/servers.sh starts on 127.0.0.1.</summary>
    public class DeliveryTests
    {
        /// <summary>
        /// The servers store uploads here, so the tests must run on the same machine as the
        /// servers.
        /// </summary>
        const string UploadFolder = "/home/minobex-test/upload";
        /// <summary>
        /// Folder holding the servers' files, such as the client private key read below. An
        /// environment variable can move it.
        /// </summary>
        static readonly string ServerFolder = Environment.GetEnvironmentVariable("MINOBEX_TEST_SERVERS") ?? "/tmp/minobex-test-servers";

        readonly SFTPDeliveryProvider _provider = new SFTPDeliveryProvider();
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens.
        /// </summary>
        readonly string _name = "report-" + Guid.NewGuid().ToString("N");

        public DeliveryTests()
        {
            Host.GrantLicense(_provider);
        }

        TestNotification Deliver(TestReport report, params string[] settings)
        {
            var notification = new TestNotification { Report = report, UserData = Host.Settings(settings) };
            // The status is the assertion message, so a failed delivery shows the provider's own
            // error text.
            Assert.True(_provider.Deliver(notification), notification.Status);
            Assert.Equal(1, notification.Saves);
            return notification;
        }

        string[] Sftp(params string[] more)
        {
            // Overrides are appended, not merged, so a name can appear twice. The FTP test's
            // status check shows the tests expect the later value to be used.
            return new[] { "FileName=" + _name + ".pdf", "RenderFormat=PDF", "FTPHost=127.0.0.1", "FTPConnectionType=SFTP",
                "FTPPort=2222", "FTPPath=upload", "FTPUsername=minobex-test", "FTPPassword=Test-Passw0rd",
                "IsFileEncrypted=False", "CompressionType=None" }.Concat(more).ToArray();
        }

        /// <summary>
        /// Starts a program without a shell and fails the test on a non-zero exit code, using its
        /// error and normal output as the message. It returns that combined text.
        /// </summary>
        static string Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                string error = process.StandardError.ReadToEndAsync().Result + process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error);
                return error;
            }
        }

        [Fact]
        public void SftpWithPassword()
        {
            var report = new TestReport();
            // The product key has to exist so the provider can store the server's host key there.
            Host.CreateProductKey().Dispose();

            TestNotification notification = Deliver(report, Sftp());

            Assert.Equal(report.Bytes, File.ReadAllBytes(Path.Combine(UploadFolder, _name + ".pdf")));
            // The status names the file, the remote folder and a URL built from the connection
            // type, host and port.
            Assert.Equal("The file \"" + _name + ".pdf\" has been uploaded to \"upload\" on \"sftp://127.0.0.1:2222\".", notification.Status);
            Assert.False(notification.Retry);

            // The host key is kept on first use; a server with another key is refused.
            Assert.NotNull(Common.GetRegistryKey("SSHHostKey_127.0.0.1:2222"));
            // Replacing the stored host key makes the next delivery see a mismatch.
            Common.SetRegistryKey("SSHHostKey_127.0.0.1:2222", "another-key");
            bool delivered = _provider.Deliver(new TestNotification { Report = new TestReport(), UserData = Host.Settings(Sftp()) });
            // The key is removed before asserting, so a failing assert cannot leave the wrong key
            // for later runs, which then start with a first use again.
            Common.DeleteRegistryKey("SSHHostKey_127.0.0.1:2222");
            Assert.False(delivered);
        }

        [Fact]
        public void SftpWithPrivateKeyAndPassphrase()
        {
            var report = new TestReport();
            string key = File.ReadAllText(Path.Combine(ServerFolder, "id_ed25519"));

            // The password is emptied so only the private key and its passphrase can log in.
            Deliver(report, Sftp("FTPPassword=", "SSHPrivateKey=" + key, "SSHPrivateKeyPassphrase=key-passphrase"));

            Assert.Equal(report.Bytes, File.ReadAllBytes(Path.Combine(UploadFolder, _name + ".pdf")));
        }

        [Theory]
        [InlineData("FTP")]
        [InlineData("FTPS")]
        public void FtpAndExplicitFtps(string connectionType)
        {
            var report = new TestReport();

            // Both plain FTP and explicit FTPS use port 2121. The status URL scheme is the
            // connection type in lower case.
            TestNotification notification = Deliver(report, Sftp("FTPConnectionType=" + connectionType, "FTPPort=2121"));

            Assert.Equal(report.Bytes, File.ReadAllBytes(Path.Combine(UploadFolder, _name + ".pdf")));
            Assert.EndsWith("on \"" + connectionType.ToLower() + "://127.0.0.1:2121\".", notification.Status);
        }

        [Fact]
        public void PgpEncryptionWithConfiguredKeyFolderAndExtension()
        {
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(home);
            // Shared gpg options: a throwaway home folder keeps any user keyring untouched, and
            // batch mode with an empty loopback passphrase means gpg never prompts.
            string gpg = "--homedir " + home + " --batch --yes --pinentry-mode loopback --passphrase '' ";
            Run("gpg", gpg + "--quick-gen-key recipient@example.invalid rsa2048 default never");
            // The armored public key goes into the home folder, which the configuration below
            // names as the key folder, so the setting gives only the file name.
            Run("gpg", gpg + "--armor --output " + home + "/recipient.asc --export recipient@example.invalid");
            _provider.SetConfiguration("<RSSFTPDestinationConfiguration><EncryptedFileExtention>.gpg</EncryptedFileExtention><PGPPublicKeyFolder>" + home + "</PGPPublicKeyFolder></RSSFTPDestinationConfiguration>");
            var report = new TestReport();

            TestNotification notification = Deliver(report, Sftp("IsFileEncrypted=True", "PGPPublicKey=recipient.asc"));

            // The configured extension is appended to the full file name, giving name.pdf.gpg.
            string uploaded = Path.Combine(UploadFolder, _name + ".pdf.gpg");
            Assert.Contains("\"" + _name + ".pdf.gpg\"", notification.Status);
            // Decrypting with the same home folder uses the private key generated above.
            Run("gpg", gpg + "--output " + home + "/decrypted --decrypt " + uploaded);
            Assert.Equal(report.Bytes, File.ReadAllBytes(Path.Combine(home, "decrypted")));
            Directory.Delete(home, true);
        }

        [Fact]
        public void ZipAes256WithPassword()
        {
            var report = new TestReport();

            Deliver(report, Sftp("CompressionType=Zip-AES-256", "CompressionPassword=zip-secret"));

            // The archive gets ".zip" after the full file name, while the entry inside keeps the
            // original name.
            using (var zip = new ZipFile(Path.Combine(UploadFolder, _name + ".pdf.zip")) { Password = "zip-secret" })
            {
                ZipEntry entry = zip.GetEntry(_name + ".pdf");
                // A key size of 256 shows the entry was AES-256 encrypted.
                Assert.Equal(256, entry.AESKeySize);
                var data = new MemoryStream();
                zip.GetInputStream(entry).CopyTo(data);
                Assert.Equal(report.Bytes, data.ToArray());
            }
        }

        [Fact]
        public void FileNameTokensAreReplaced()
        {
            // @{yyyyMMdd} becomes today's date in that pattern; @timestamp becomes four, two, two
            // and six digits joined by underscores, as the regex below expects.
            Deliver(new TestReport(), Sftp("FileName=" + _name + "_@{yyyyMMdd}_@timestamp.pdf"));

            // Single fails if the unique prefix matches no file or more than one, so both tokens
            // must have been replaced in one upload.
            string uploaded = Path.GetFileName(Directory.GetFiles(UploadFolder, _name + "*").Single());
            Assert.Matches("^" + _name + "_" + DateTime.Now.ToString("yyyyMMdd") + @"_\d{4}_\d\d_\d\d_\d{6}\.pdf$", uploaded);
        }

        [Fact]
        public void CsvDeviceInfoCarriesDelimiterAndQualifier()
        {
            var report = new TestReport();

            Deliver(report, Sftp("FileName=" + _name + ".csv", "RenderFormat=CSV", "FieldDelimiter=;", "TextQualifier='"));

            Assert.Equal("CSV", report.RenderFormat);
            // The CSV delimiter and qualifier reach the renderer as this exact device info XML.
            Assert.Equal("<DeviceInfo><FieldDelimiter>;</FieldDelimiter><Qualifier>'</Qualifier></DeviceInfo>", report.DeviceInfo);
            Assert.True(File.Exists(Path.Combine(UploadFolder, _name + ".csv")));
        }

        [Fact]
        public void FailedUploadAsksForRetryAndRemovesTemporaryFolder()
        {
            // A wrong password makes the login fail after rendering.
            var notification = new TestNotification { Report = new TestReport(), UserData = Host.Settings(Sftp("FTPPassword=wrong")) };

            Assert.False(_provider.Deliver(notification));

            // A failed upload still saves the notification once, with an "Error: " status and
            // Retry set for the host.
            Assert.StartsWith("Error: ", notification.Status);
            Assert.True(notification.Retry);
            Assert.Equal(1, notification.Saves);
            // The provider's private temporary export folder is read through reflection to check
            // it is gone after the failure.
            string temporaryFolder = (string)typeof(SFTPDeliveryProvider).GetField("_temporaryExportPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(_provider);
            Assert.False(Directory.Exists(temporaryFolder));
        }
    }
}
