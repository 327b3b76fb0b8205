/*
 * Implements a report server delivery extension that renders a subscribed report to a file, can
 * PGP-encrypt it, can wrap it in a zip archive, and uploads the result over SFTP, FTP or FTPS.
 * Deliver drives the whole path. Each stage takes the previous stage's file path and returns a new
 * one in the same per-instance temporary folder, and that folder is removed when delivery ends.
 * SetConfiguration can replace the encrypted-file extension and the public key folder used by
 * later encryptions. Uploads are tried up to three times per connection, and an FTPS connection is
 * repeated once without TLS 1.3 when its handshake fails in a recognized way.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using FluentFTP;
using Microsoft.ReportingServices.Interfaces;
using Renci.SshNet;
using Serilog;
using PgpCore;
using ICSharpCode.SharpZipLib.Zip;
using System.Net;
using System.ComponentModel;
using System.Threading;
using Serilog.Core;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Xml;
using Renci.SshNet.Common;

namespace Minobex.SFTPDestination
{
    public sealed class SFTPDeliveryProvider : IDeliveryExtension
    {
        /// <summary>
        /// This is the set offered on the first FTPS attempt, and it includes TLS 1.3.
        /// </summary>
        private const SslProtocols LatestTlsProtocols = SslProtocols.Ssl3 | SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
        /// <summary>
        /// This is the same set without TLS 1.3, used only on the second FTPS attempt that
        /// DeliverToFtp makes after ShouldRetryWithExplicitProtocols matches a handshake failure.
        /// </summary>
        private const SslProtocols LegacyTlsProtocols = SslProtocols.Ssl3 | SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;

        bool _isPriviledgedUser;
        IDeliveryReportServerInformation _reportServerInformation;
        /// <summary>
        /// The license is read once per instance, and both Deliver and LocalizedName consult it on
        /// every call.
        /// </summary>
        License _license = License.GetLicense();
        /// <summary>
        /// EncryptFile appends this to the rendered file's full path, and SetConfiguration may
        /// replace it.
        /// </summary>
        string _encryptedFileExtention = ".pgp";
        /// <summary>
        /// The folder is chosen once per instance, so every delivery through this instance writes
        /// into the same random folder under the system temp path, and that folder is deleted at
        /// the end of each Deliver call.
        /// </summary>
        string _temporaryExportPath =  Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// This is the default key folder; SetConfiguration may replace it with the
        /// PGPPublicKeyFolder element.
        /// </summary>
        string _PGPPublicKeyFolder = GetPGPPublicKeyPath();

        public SFTPDeliveryProvider()
        {
            // Logging is configured each time an instance is built, before any method here logs.
            Logging.SetupLogging();
        }

        /// <summary>
        /// Goes one folder above the folder that holds this assembly, so an assembly in ...\bin
        /// gives ...\PGPKeys\, with a trailing separator so that a key file name can be appended.
        /// </summary>
        public static string GetPGPPublicKeyPath()
        {
           var gp = Directory.GetParent(Assembly.GetExecutingAssembly().Location).Parent;
            return gp.FullName + "\\PGPKeys\\";
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failed cleanup never replaces the delivery result
        /// or stops the notification from being saved.
        /// </summary>
        private void CleanUpTemporaryFolder()
        {
            try
            {
                Directory.Delete(_temporaryExportPath, true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error encountered while cleaning up temporary files.");
            }
        }

        /// <summary>
        /// Runs rendering, optional encryption, optional compression and upload in that order, sets
        /// the notification's status and retry flag, saves it, and returns true only after a
        /// completed upload.
        /// </summary>
        public bool Deliver(Notification notification)
        {
            // An invalid license stops delivery before any file work, asks the server to retry and
            // saves the notification here, because the finally block below is not reached from
            // this branch.
            if (!_license.IsLicenseValid)
            {
                Log.Fatal(_license.StatusMessage);

                notification.Status = "Error: " + _license.StatusMessage;
                notification.Retry = true;
                notification.Save();
                return false;
            }

            bool result = false;
            // The attempt number is shown one-based.
            Log.Information("Deliver() called for report {0} URL: {1} Attempt: {2}", notification.Report.Name, notification.Report.URL, notification.Attempt + 1);
            Log.Debug("Current user: {0}", System.Security.Principal.WindowsIdentity.GetCurrent().Name);

            // Retry is cleared up front so that only the catch block below can request a retry.
            notification.Retry = false;
            notification.Status = "Processing...";

            try
            {
                Setting[] userData = notification.UserData;

                var subscriptionData = new SubscriptionData();
                subscriptionData.FromSettings(notification.UserData);

                Log.Debug("Userdata Passed In:");

                // Logs each setting, replacing the four secret settings with asterisks when they
                // have a value; empty secrets are logged as they are.
                foreach(Setting setting in userData)
                {
                    string value = setting.Value;
                    string name = setting.Name;
                    if ((name == UIStrings.FTPPasswordName || name == UIStrings.SSHPrivateKeyName || name == UIStrings.SSHPrivateKeyPassphraseName || name == UIStrings.CompressionPasswordName) && !string.IsNullOrEmpty(value))
                    {
                        value = "******";
                    }

                    Log.Debug("{0}: {1}", setting.Name, value);
                }

                var filePath = RenderAndSave(notification, subscriptionData);

                // A missing or unparseable value leaves isFileEncrypted false, so encryption is
                // skipped.
                bool.TryParse(subscriptionData.IsFileEncrypted.Value, out bool isFileEncrypted);

                // Encryption runs before compression, so an archive holds the encrypted file:
                // r.csv becomes r.csv.pgp and then r.csv.pgp.zip.
                if (isFileEncrypted)
                {
                    filePath = EncryptFile(filePath, subscriptionData);
                }

                // A blank value or "None" skips the archive entirely.
                if (!string.IsNullOrWhiteSpace(subscriptionData.CompressionType.Value) && subscriptionData.CompressionType.Value != "None")
                {
                    filePath = ZipFile(filePath, subscriptionData);
                }

                DeliverToFTPServer(notification, subscriptionData, filePath);

                // The status is built from the final path, so the reported name includes any .pgp
                // and .zip suffixes.
                notification.Status = "The file \"" + Path.GetFileName(filePath) + "\" has been uploaded to \"" + subscriptionData.FTPPath.Value + "\" on \"" + subscriptionData.FTPConnectionType.Value.ToLower() + "://" + subscriptionData.FTPHost.Value + ":" + subscriptionData.FTPPort.Value + "\".";

                result = true;
            }
            catch (Exception ex)
            {
                Exception orginationException;
                // Walks to the innermost exception so the status holds both the top-level message
                // and the full text of the root cause.
                for (orginationException = ex; orginationException.InnerException != null; orginationException = orginationException.InnerException)
                {
                }

                string errorMessage = string.Format("Error: {0} {1}", ex.Message, orginationException);
                notification.Status = errorMessage;
                // Any failure that reaches this block asks the server to retry the delivery.
                notification.Retry = true;
                result = false;

                Log.Error($"{ex}");

            }
            finally
            {
                // Runs on success and on failure, removing the rendered, encrypted and zipped
                // files and then saving the status set above.
                CleanUpTemporaryFolder();
                notification.Save();
            }

            return result;
        }

        private string GetFileNameFromFormat(string filenameFormat)
        {
            var dateStamp = DateTime.Now;
            if (filenameFormat.Contains("@timestamp"))
            {
                filenameFormat = filenameFormat.Replace("@timestamp", dateStamp.ToString("yyyy_MM_dd_HHmmss"));
            }

            // The match is non-greedy, so "a@{yyyy}b@{MM}" yields two matches instead of one that
            // spans both.
            Regex regex = new Regex(@"(?<=)@{.*?}(?=)");
            filenameFormat = regex.Replace(filenameFormat, m =>
            {
                Log.Debug("Filename Match Found: {0}", m.Value);
                string format = m.Value;
                try
                {
                    // Strips the leading "@{" and the trailing "}": "@{yyyyMMdd}" has length 11,
                    // so Substring(2, 8) gives "yyyyMMdd".
                    string formatString = m.Value.Substring(2, m.Value.Length-3);
                    format = dateStamp.ToString(formatString);
                }
                catch (FormatException e)
                {
                    // On an invalid format the token stays in the file name unchanged.
                    Log.Error("Error formatting filename: {0}", e.Message);
                }

                return format;

            });
            return filenameFormat;
        }

        /// <summary>
        /// Renders the report with format-specific device info and writes the first rendered output
        /// into the temporary folder, returning that path. Failures are rethrown with the method
        /// name and the inner exception text prefixed.
        /// </summary>
        private string RenderAndSave(Notification notification, SubscriptionData subscriptionData)
        {
            string fullFilePath = "";

            try
            {
                string filename = GetFileNameFromFormat(subscriptionData.FileName.Value);
                fullFilePath = Path.Combine(_temporaryExportPath, filename);

                // Creating the folder does no harm when it already exists from an earlier delivery
                // by the same instance.
                Directory.CreateDirectory(_temporaryExportPath);

                string renderFormat = subscriptionData.RenderFormat.Value;

                string deviceInfo = null;
                // Only CSV and IMAGE get device info; every other format renders with null device
                // info.
                switch (renderFormat)
                {
                    case "CSV":
                        // These defaults apply when the subscription leaves the delimiter or the
                        // qualifier blank.
                        string fieldDelimiter = ",";
                        string textQualifier = "\"";

                        if (!string.IsNullOrWhiteSpace(subscriptionData.FieldDelimiter.Value))
                        {
                            fieldDelimiter = subscriptionData.FieldDelimiter.Value;
                        }

                        if (!string.IsNullOrWhiteSpace(subscriptionData.TextQualifier.Value))
                        {
                            textQualifier = subscriptionData.TextQualifier.Value;
                        }

                        deviceInfo = "<DeviceInfo><FieldDelimiter>" + fieldDelimiter + "</FieldDelimiter><Qualifier>" + textQualifier + "</Qualifier></DeviceInfo>";
                        break;
                    case "IMAGE":
                        // IMAGE output is requested as TIFF.
                        deviceInfo = "<DeviceInfo><OutputFormat>TIFF</OutputFormat></DeviceInfo>";
                        break;
                }

                Log.Debug("Rendering report.");
                // Only the first rendered output file is saved; any further outputs are ignored.
                RenderedOutputFile fileResult = notification.Report.Render(renderFormat, deviceInfo)[0];

                Log.Debug("Saving report to: {0}", fullFilePath);

                using (FileStream fs = new FileStream(fullFilePath, FileMode.Create, FileAccess.Write))
                {
                    // The data is rewound so the copy starts at the first byte, whatever position
                    // the render left.
                    fileResult.Data.Seek(0, SeekOrigin.Begin);
                    byte[] buff = new byte[(int)fileResult.Data.Length + 1];
                    fileResult.Data.Read(buff, 0, (int)fileResult.Data.Length);
                    fs.Write(buff, 0, (int)fileResult.Data.Length);
                    fs.Close();
                }

                return fullFilePath;
            }
            catch (Exception ex)
            {
                Log.Error("Error rendering/saving report {0}", fullFilePath);

                var err = "RenderAndSave(): " + ex.Message + " ";

                if (ex.InnerException != null)
                {
                    err += string.Format("InnerException: {0} ", ex.InnerException);
                }

                throw new Exception(err, ex);
            }
        }

        /// <summary>
        /// PGP-encrypts the file with the public key file named in the subscription, looked up in
        /// the key folder. It returns a new path made of the input path plus the configured
        /// extension, and the unencrypted file stays in the temporary folder.
        /// </summary>
        private string EncryptFile(string filePath, SubscriptionData settings)
        {
            try
            {
                string encryptedFilePath = filePath + _encryptedFileExtention;
                string publicKeyPath = Path.Combine(_PGPPublicKeyFolder, settings.PGPPublicKey.Value);

                Log.Debug("Encrypting {0} with public key {1}", filePath, publicKeyPath);

                var encryptionKeys = new EncryptionKeys(new FileInfo(publicKeyPath));
                var inFile = new FileInfo(filePath);
                var outFile = new FileInfo(encryptedFilePath);

                var pgp = new PGP(encryptionKeys);
                pgp.EncryptFile(inFile, outFile, true, true);

                return encryptedFilePath;
            }
            catch (Exception ex)
            {
                Log.Error("Error encrypting report {0}", filePath);

                var err = string.Format("EncryptFile(): {0} ", ex);

                if (ex.InnerException != null)
                {
                    err += string.Format("InnerException: {0} ", ex.InnerException);
                }

                throw new Exception(err, ex);
            }
        }

        /// <summary>
        /// Writes the file as the only entry of a new archive next to it, named by appending
        /// ".zip", and returns the archive's path.
        /// </summary>
        private string ZipFile(string filePath, SubscriptionData settings)
        {
            try
            {
                string archiveName = filePath + ".zip";

                using (ZipOutputStream zipStream = new ZipOutputStream(File.Create(archiveName)))
                {
                    // Level 9 is the highest deflate compression level.
                    zipStream.SetLevel(9);

                    // Only set password on the zip stream if it's not a Zip output, legacy Zip encryption doesn't seem to be supported by unzippers, e.g. MacOS
                    if (!string.IsNullOrEmpty(settings.CompressionPassword.Value) && settings.CompressionType.Value != "Zip" && settings.CompressionType.Value != "None")
                    {
                        zipStream.Password = settings.CompressionPassword.Value;
                    }

                    byte[] buffer = new byte[4096];

                    // The entry carries only the file name, so the archive holds no folder
                    // structure.
                    var zipEntry = new ZipEntry(Path.GetFileName(filePath));
                    zipEntry.DateTime = DateTime.Now;

                    string compressionType = settings.CompressionType.Value;

                    // 128 and 256 request AES with that key size; 0 requests no AES.
                    switch (compressionType)
                    {
                        case "None":
                        case "Zip":
                        case "Zip-ZipCrypto":
                            zipEntry.AESKeySize = 0;
                            break;
                        case "Zip-AES-128":
                            zipEntry.AESKeySize = 128;
                            break;
                        case "Zip-AES-256":
                            zipEntry.AESKeySize = 256;
                            break;
                        default:
                            Log.Error("Invalid CompressionType: {0}", settings.CompressionType.Value);

                            // Set compression to No Encryption to bypass both encryption and error
                            zipEntry.AESKeySize = 0;
                            break;
                    }

                    Log.Verbose($"CompressionType: {settings.CompressionType.Value}, AESKeySize: {zipEntry.AESKeySize}");

                    // The entry's settings, including AESKeySize, must be final before
                    // PutNextEntry is called.
                    zipStream.PutNextEntry(zipEntry);

                    using (FileStream fileStream = File.OpenRead(filePath))
                    {
                        int sourceBytes;
                        // Copies in 4096-byte blocks until Read returns 0.
                        do
                        {
                            sourceBytes = fileStream.Read(buffer, 0, buffer.Length);
                            zipStream.Write(buffer, 0, sourceBytes);
                        } while (sourceBytes > 0);
                    }
                    // Finish writes the archive's closing records before the stream is closed.
                    zipStream.Finish();
                    zipStream.Close();
                }

                return archiveName;
            }
            catch (Exception ex)
            {
                Log.Error("Error zipping file {0}", filePath);

                var err = string.Format("ZipFile(): {0} ", ex);

                if (ex.InnerException != null)
                {
                    err += string.Format("InnerException: {0} ", ex.InnerException);
                }

                throw new Exception(err, ex);
            }
        }

        /// <summary>
        /// The first attempt does not wait; later attempts wait a random 500–1999 ms times the
        /// attempt number, so attempt 2 waits 1000–3998 ms and attempt 3 waits 1500–5997 ms.
        /// </summary>
        private void delay(int attemptNumber)
        {
            if (attemptNumber > 1)
                System.Threading.Thread.Sleep(new Random(Thread.CurrentThread.ManagedThreadId).Next(500, 2000) * attemptNumber);
        }

        /// <summary>
        /// Builds the SSH authentication list with the private key first and the password second.
        /// Both are added when both are set, and the list is empty when neither is.
        /// </summary>
        private List<AuthenticationMethod> GetSFTPAuthenticationMethods(SubscriptionData settings)
        {
            var authenticationMethods = new List<AuthenticationMethod>();

            if (!string.IsNullOrWhiteSpace(settings.SSHPrivateKey.Value))
            {
                try
                {
                    // The key text comes from the subscription itself, read as UTF-8 bytes rather
                    // than from a file.
                    MemoryStream privateKeyMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(settings.SSHPrivateKey.Value));

                    PrivateKeyFile keyFile;
                    if (!string.IsNullOrEmpty(settings.SSHPrivateKeyPassphrase.Value))
                    {
                        Log.Debug("Attempting to load private key with passphrase");
                        keyFile = new PrivateKeyFile(privateKeyMemoryStream, settings.SSHPrivateKeyPassphrase.Value);
                    }
                    else
                    {
                        Log.Debug("Attempting to load private key without passphrase");
                        keyFile = new PrivateKeyFile(privateKeyMemoryStream);
                    }
                    Log.Debug("Adding PrivateKey Authentication method");
                    authenticationMethods.Add(new PrivateKeyAuthenticationMethod(settings.FTPUsername.Value, keyFile));
                }
                catch (Exception ex)
                {
                    string moreInfo = "";
                    // The message match adds a hint to the error for this one parsing failure.
                    if (ex.Message.Contains("INTEGER(02) is expected"))
                    {
                        moreInfo = "This is typically due to an incorrect passphrase.";
                    }

                    Log.Error("Error configuring Private Key authentication. " + moreInfo);
                    throw new Exception("Error configuring Private Key authentication. " + moreInfo, ex);
                }
            }

            if (!string.IsNullOrWhiteSpace(settings.FTPPassword.Value))
            {
                Log.Debug("Adding Password Authentication method");
                authenticationMethods.Add(new PasswordAuthenticationMethod(settings.FTPUsername.Value, settings.FTPPassword.Value));
            }

            return authenticationMethods;
        }

        private void DeliverToSftp(SubscriptionData settings, string filePath)
        {
            var authenticationMethods = GetSFTPAuthenticationMethods(settings);

            // Port text that is not a number makes Convert.ToInt32 throw before any connection is
            // made.
            using (var sftpClient = new SftpClient(new ConnectionInfo(settings.FTPHost.Value, Convert.ToInt32(settings.FTPPort.Value), settings.FTPUsername.Value, authenticationMethods.ToArray())))
            {
                // The host key is trusted on first use and its fingerprint kept under the product
                // key; a later key that differs is refused until that value is deleted.
                sftpClient.HostKeyReceived += (sender, e) =>
                {
                    // The entry name combines host and port, so one host reached on two ports
                    // keeps two separate fingerprints.
                    string hostKeyName = "SSHHostKey_" + settings.FTPHost.Value + ":" + settings.FTPPort.Value;
                    string knownHostKey = Common.GetRegistryKey(hostKeyName);
                    if (knownHostKey == null)
                    {
                        Common.SetRegistryKey(hostKeyName, e.FingerPrintSHA256);
                    }

                    e.CanTrust = knownHostKey == null || knownHostKey == e.FingerPrintSHA256;
                    if (!e.CanTrust)
                    {
                        Log.Error("Host key SHA256:{0} differs from the one kept in the {1} setting", e.FingerPrintSHA256, hostKeyName);
                    }
                };

                sftpClient.Connect();
                Log.Debug("Connected to {0}:{1}", settings.FTPHost.Value, settings.FTPPort.Value);

                // The upload below uses only the file name, so the file lands in this directory.
                sftpClient.ChangeDirectory(settings.FTPPath.Value);

                using (var fileStream = File.OpenRead(filePath))
                {
                    var retryCount = 3;
                    for (int i = 1; i <= retryCount; i++)
                    {
                        delay(i);
                        try
                        {
                            // Rewinds before each try, because a failed upload may leave the
                            // stream partway through.
                            fileStream.Seek(0, SeekOrigin.Begin);
                            // A remote file with the same name is overwritten.
                            sftpClient.UploadFile(fileStream, Path.GetFileName(filePath), true);
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Earlier failures are dropped silently; only the third one is
                            // rethrown.
                            if (i == retryCount)
                            {
                                throw ex;
                            }
                        }
                    }

                    Log.Information("File \"" + filePath + "\" successfully delivered to \"" + settings.FTPPath.Value + "\" on \"" + settings.FTPConnectionType.Value.ToLower() + "://" + settings.FTPHost.Value + ":" + settings.FTPPort.Value + "\"");
                }

                sftpClient.Disconnect();
                Log.Debug("Disconnected from {0}:{1}", settings.FTPHost.Value, settings.FTPPort.Value);
            }
        }

        /// <summary>
        /// Tries the full protocol set first. Only when the failure chain matches a known handshake
        /// error does it repeat the whole connect-and-upload with LegacyTlsProtocols; any other
        /// failure propagates.
        /// </summary>
        private void DeliverToFtp(SubscriptionData settings, string filePath)
        {
            Log.Debug("System.Net.ServicePointManager.SecurityProtocol.ToString(): " + ServicePointManager.SecurityProtocol.ToString());
            Log.Debug("System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);

            try
            {
                DeliverToFtpWithProtocols(settings, filePath, LatestTlsProtocols);
            }
            catch (Exception ex)
            {
                if (ShouldRetryWithExplicitProtocols(ex))
                {
                    Log.Warning("TLS 1.3 compatibility issue detected. Retrying with legacy protocols.");
                    DeliverToFtpWithProtocols(settings, filePath, LegacyTlsProtocols);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Uses a fresh client for one full connect, upload and disconnect, so a second call with
        /// other protocols starts from scratch.
        /// </summary>
        private void DeliverToFtpWithProtocols(SubscriptionData settings, string filePath, SslProtocols sslProtocols)
        {
            using (var ftpClient = new FtpClient())
            {
                ftpClient.Host = settings.FTPHost.Value;
                ftpClient.Port = Convert.ToInt32(settings.FTPPort.Value);
                // Only password credentials are used; the SSH private key settings have no effect
                // on FTP or FTPS.
                ftpClient.Credentials = new NetworkCredential(settings.FTPUsername.Value, settings.FTPPassword.Value);

                var connectionType = settings.FTPConnectionType.Value;

                if (connectionType == "FTP")
                {
                    // Plain FTP ignores sslProtocols.
                    ftpClient.Config.EncryptionMode = FtpEncryptionMode.None;
                }
                else if (connectionType == "FTPS")
                {
                    // Uses explicit FTPS with the data channel also encrypted; with
                    // ValidateAnyCertificate set to false, the server certificate goes through
                    // normal validation.
                    ftpClient.Config.EncryptionMode = FtpEncryptionMode.Explicit;
                    ftpClient.Config.DataConnectionEncryption = true;
                    ftpClient.Config.ValidateAnyCertificate = false;
                    ftpClient.Config.SslProtocols = sslProtocols;
                }

                Log.Debug("FTP EncryptionMode set: {0}", ftpClient.Config.EncryptionMode);
                Log.Debug("FTP SslProtocols set: {0}", ftpClient.Config.SslProtocols);

                ftpClient.Connect();
                Log.Debug("Connected to {0}:{1}", settings.FTPHost.Value, settings.FTPPort.Value);
                Log.Debug("Negotiated Cipher Suite: {0}", ftpClient.SslCipherSuite);

                // Set after connecting; FtpVerify.Retry in the upload uses these attempts within
                // each try of the outer loop.
                ftpClient.Config.RetryAttempts = 3;
                ftpClient.SetWorkingDirectory(settings.FTPPath.Value);

                var retryCount = 3;
                for (int i = 1; i <= retryCount; i++)
                {
                    delay(i);
                    try
                    {
                        ftpClient.UploadFile(filePath, Path.GetFileName(filePath), FtpRemoteExists.Overwrite, true, FtpVerify.Retry);

                        break;
                    }
                    catch (Exception ex)
                    {
                        if (i == retryCount)
                        {
                            throw ex;
                        }
                    }
                }

                Log.Information("File \"" + filePath + "\" successfully delivered to \"" + settings.FTPPath.Value + "\" on \"" + settings.FTPConnectionType.Value.ToLower() + "://" + settings.FTPHost.Value + ":" + settings.FTPPort.Value + "\"");


                ftpClient.Disconnect();
                Log.Debug("Disconnected from " + settings.FTPHost.Value + ":" + settings.FTPPort.Value);
            }
        }

        /// <summary>
        /// Chooses the transport by an exact, case-sensitive match on the connection type, so any
        /// other value, such as "sftp" in lower case, throws. Every failure is rewrapped with this
        /// method's name.
        /// </summary>
        private void DeliverToFTPServer(Notification notification, SubscriptionData settings, string filePath)
        {
            try
            {
                if (settings.FTPConnectionType.Value == "SFTP")
                {
                    DeliverToSftp(settings, filePath);
                }
                else if (settings.FTPConnectionType.Value == "FTP" || settings.FTPConnectionType.Value == "FTPS")
                {
                    DeliverToFtp(settings, filePath);
                }
                else
                {
                    throw new Exception("Unexpected FTPConnectionType (" + settings.FTPConnectionType.Value + ") received.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error delivering file \"" + filePath + "\" to \"" + settings.FTPPath.Value + "\" on \"" + settings.FTPConnectionType.Value.ToLower() + "://" + settings.FTPHost.Value + ":" + settings.FTPPort.Value + "\"");
                throw new Exception("DeliverToFTPServer(): " + ex.Message + ". ", ex);
            }
        }

        /// <summary>
        /// Walks the whole inner-exception chain and returns true when an IO, authentication or
        /// Win32 exception carries either of two handshake failure messages as a substring.
        /// </summary>
        private static bool ShouldRetryWithExplicitProtocols(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is IOException || current is AuthenticationException || current is Win32Exception)
                {
                    if (current.Message != null && (
                        current.Message.Contains("A call to SSPI failed, see inner exception.") ||
                        current.Message.Contains("The token supplied to the function is invalid")))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the extension's configuration XML. Only a root named
        /// RSSFTPDestinationConfiguration is used, and within it only EncryptedFileExtention and
        /// PGPPublicKeyFolder change state; other elements and other roots are ignored.
        /// </summary>
        public void SetConfiguration(string configuration)
        {
            Log.Verbose("SetConfiguration() Configuration = {0}", configuration);
            // The thread's culture is saved here and restored in the finally block, so the call
            // leaves it as it found it.
            var currentCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                var xDoc = new XmlDocument();
                XMLHelpers.SafeOpenXmlDocumentString(xDoc, configuration);

                if (xDoc.DocumentElement.Name == "RSSFTPDestinationConfiguration")
                {
                    foreach (XmlNode xNode in xDoc.DocumentElement.ChildNodes)
                    {
                        switch (xNode.Name)
                        {
                            case "EncryptedFileExtention":
                                _encryptedFileExtention = xNode.InnerText;
                                break;
                            case "PGPPublicKeyFolder":
                                _PGPPublicKeyFolder = xNode.InnerText;
                                break;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // A parse failure is logged and rethrown, and fields already set from earlier
                // elements keep their new values.
                Log.Fatal($"{ex}");
                throw ex;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }

        }

        /// <summary>
        /// Validation is delegated to a new SubscriptionData, and its result is returned unchanged.
        /// </summary>
        public Setting[] ValidateUserData(Setting[] settings)
        {
            Log.Debug("ValidateUserData");

            var subscriptionData = new SubscriptionData();
            return subscriptionData.Validate(settings);
        }

        public Setting[] ExtensionSettings
        {
            // The settings are built again on each read from the current report server
            // information.
            get { return SubscriptionData.ExtensionSettings(ReportServerInformation); }
        }

        public bool IsPrivilegedUser
        {
            get { return _isPriviledgedUser; }
            set { _isPriviledgedUser = value; }
        }

        public string LocalizedName
        {
            get
            {
                // A valid license gives the plain name, status code "0" marks the name as expired,
                // and any other invalid state marks it as unlicensed.
                if (_license.IsLicenseValid)
                {
                    return "Minobex SFTP Destination";
                }
                else if (_license.StatusCode == "0")
                {
                    return "Minobex SFTP Destination *EXPIRED*";
                }
                else
                {
                    return "Minobex SFTP Destination *UNLICENSED*";
                }
            }
        }

        public IDeliveryReportServerInformation ReportServerInformation
        {
            get { return _reportServerInformation; }
            set { _reportServerInformation = value; }
        }
    }
}
