/*
 * Drives the provider as the report server does: it reads the settings form, validates
 * subscriptions and delivers, all with no licence stored. Valid builds a full, valid set of the 16
 * settings, and each change replaces one value by name, so every test alters only the fields it is
 * about. Validation results are checked per setting through Host.ErrorOf. The rendering extensions
 * come from TestServerInformation, which lists CSV, a hidden RGDI and PDF.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.ReportingServices.Interfaces;
using Minobex.SFTPDestination;
using Xunit;

namespace Minobex.SFTPDestination.Tests
{
    /// <summary>The extension as the report server drives it, with no licence stored.</summary>
    public class ProviderTests
    {
        readonly SFTPDeliveryProvider _provider;

        public ProviderTests()
        {
            Host.CreateProductKey().Dispose();
            // Removing License before the provider is built means it finds no stored licence.
            Common.DeleteRegistryKey("License");
            _provider = new SFTPDeliveryProvider { ReportServerInformation = new TestServerInformation() };
        }

        static Setting[] Valid(params string[] changes)
        {
            var settings = Host.Settings("FileName=report.pdf", "RenderFormat=PDF", "FieldDelimiter=", "TextQualifier=",
                "FTPHost=127.0.0.1", "FTPConnectionType=SFTP", "FTPPort=22", "FTPPath=/", "FTPUsername=user",
                "FTPPassword=secret", "SSHPrivateKey=", "SSHPrivateKeyPassphrase=", "IsFileEncrypted=False",
                "PGPPublicKey=", "CompressionType=None", "CompressionPassword=");
            foreach (Setting change in Host.Settings(changes))
            {
                // Single throws when a change names a setting that is not in the list, so a
                // misspelt name fails the test instead of being ignored.
                settings.Single(s => s.Name == change.Name).Value = change.Value;
            }
            return settings;
        }

        [Fact]
        public void LocalizedNameTellsThereIsNoLicense()
        {
            Assert.Equal("Minobex SFTP Destination *UNLICENSED*", _provider.LocalizedName);
        }

        [Fact]
        public void SetConfigurationThrowsOnBadXml()
        {
            // Any exception type passes; only a failure is required.
            Assert.ThrowsAny<Exception>(() => _provider.SetConfiguration("not <xml"));
        }

        [Fact]
        public void ExtensionSettingsDescribeTheForm()
        {
            Setting[] settings = _provider.ExtensionSettings;

            Assert.Equal(new[] { "FileName", "RenderFormat", "FieldDelimiter", "TextQualifier", "FTPHost", "FTPConnectionType",
                "FTPPort", "FTPPath", "FTPUsername", "FTPPassword", "SSHPrivateKey", "SSHPrivateKeyPassphrase", "IsFileEncrypted",
                "PGPPublicKey", "CompressionType", "CompressionPassword" }, settings.Select(s => s.Name));
            // RenderFormat offers only the visible extensions, in the host's order. RGDI is left
            // out.
            Assert.Equal(new[] { "CSV", "PDF" }, settings[1].ValidValues.Select(v => v.Value));
            Assert.Equal(new[] { "SFTP", "FTPS", "FTP" }, settings[5].ValidValues.Select(v => v.Value));
            // CompressionType offers five choices.
            Assert.Equal(5, settings[14].ValidValues.Length);
            // These four settings, in this order, are the ones marked both as passwords and
            // encrypted.
            Assert.Equal(new[] { "FTPPassword", "SSHPrivateKey", "SSHPrivateKeyPassphrase", "CompressionPassword" },
                settings.Where(s => s.IsPassword && s.Encrypted).Select(s => s.Name));
        }

        [Fact]
        public void ValidSubscriptionHasNoErrors()
        {
            Assert.All(_provider.ValidateUserData(Valid()), s => Assert.Null(s.Error));
        }

        [Fact]
        public void FileNameAndPortMustBeValid()
        {
            // A path separator in the file name is an error.
            Assert.NotNull(Host.ErrorOf(_provider.ValidateUserData(Valid("FileName=a/b.pdf")), "FileName"));
            Assert.NotNull(Host.ErrorOf(_provider.ValidateUserData(Valid("FTPPort=abc")), "FTPPort"));
            // 70000 is above 65535, the largest TCP port, so the number parses but is out of
            // range.
            Assert.Equal("Port # out of valid range.", Host.ErrorOf(_provider.ValidateUserData(Valid("FTPPort=70000")), "FTPPort"));
        }

        [Fact]
        public void CsvNeedsSingleCharacterDelimiterAndQualifier()
        {
            // For CSV, ";;" is too long and the empty qualifier from Valid is also an error. For
            // PDF the same delimiter is not checked.
            Setting[] csv = _provider.ValidateUserData(Valid("RenderFormat=CSV", "FieldDelimiter=;;"));
            Setting[] pdf = _provider.ValidateUserData(Valid("FieldDelimiter=;;"));

            Assert.NotNull(Host.ErrorOf(csv, "FieldDelimiter"));
            Assert.NotNull(Host.ErrorOf(csv, "TextQualifier"));
            Assert.Null(Host.ErrorOf(pdf, "FieldDelimiter"));
            Assert.All(_provider.ValidateUserData(Valid("RenderFormat=CSV", "FieldDelimiter=;", "TextQualifier='")), s => Assert.Null(s.Error));
        }

        [Fact]
        public void EncryptionNeedsPgpKey()
        {
            // The error is reported on IsFileEncrypted, not on the empty PGPPublicKey.
            Assert.NotNull(Host.ErrorOf(_provider.ValidateUserData(Valid("IsFileEncrypted=True")), "IsFileEncrypted"));
            Assert.Null(Host.ErrorOf(_provider.ValidateUserData(Valid("IsFileEncrypted=True", "PGPPublicKey=key.asc")), "IsFileEncrypted"));
        }

        [Fact]
        public void CredentialsFollowConnectionType()
        {
            // SFTP needs a password or a private key, and without either both settings get errors.
            // FTP ignores the key and requires a password. A passphrase without a key is an error.
            Setting[] sftpNone = _provider.ValidateUserData(Valid("FTPPassword="));
            Setting[] sftpKey = _provider.ValidateUserData(Valid("FTPPassword=", "SSHPrivateKey=key"));
            Setting[] ftpKey = _provider.ValidateUserData(Valid("FTPConnectionType=FTP", "FTPPassword=", "SSHPrivateKey=key"));
            Setting[] passphraseOnly = _provider.ValidateUserData(Valid("SSHPrivateKeyPassphrase=phrase"));

            Assert.NotNull(Host.ErrorOf(sftpNone, "FTPPassword"));
            Assert.NotNull(Host.ErrorOf(sftpNone, "SSHPrivateKey"));
            Assert.All(sftpKey, s => Assert.Null(s.Error));
            Assert.Equal("Password must be provided for authentication.", Host.ErrorOf(ftpKey, "FTPPassword"));
            Assert.NotNull(Host.ErrorOf(passphraseOnly, "SSHPrivateKeyPassphrase"));
        }

        [Fact]
        public void EncryptingCompressionNeedsPassword()
        {
            // Valid leaves CompressionPassword empty, which Zip-AES-256 rejects but plain Zip
            // accepts.
            Assert.NotNull(Host.ErrorOf(_provider.ValidateUserData(Valid("CompressionType=Zip-AES-256")), "CompressionType"));
            Assert.Null(Host.ErrorOf(_provider.ValidateUserData(Valid("CompressionType=Zip")), "CompressionType"));
        }

        [Fact]
        public void DeliverIsRefusedWithoutLicense()
        {
            var notification = new TestNotification { Report = new TestReport(), UserData = Valid() };

            Assert.False(_provider.Deliver(notification));
            Assert.Equal("Error: No license found.", notification.Status);
            Assert.True(notification.Retry);
            Assert.Equal(1, notification.Saves);
            // No render format recorded shows the licence check stops delivery before Render, yet
            // the notification is still saved once with Retry set.
            Assert.Null(((TestReport)notification.Report).RenderFormat);
        }

        [Fact]
        public void ConsoleProgramReportsLicenseAndHostName()
        {
            // The console build is found four folders up from the test output folder and run under
            // mono.
            string program = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin/Console/net48/Minobex.SFTPDestination.exe"));
            var start = new ProcessStartInfo("mono", "\"" + program + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };

            using (Process process = Process.Start(start))
            {
                process.StandardInput.WriteLine();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // With no licence, the expected output is exactly two non-empty lines: the licence
                // message and this machine's host name.
                Assert.Equal(new[] { "License invalid or expired!", Dns.GetHostName() }, output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }
    }
}
