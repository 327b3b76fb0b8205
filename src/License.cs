/*
 * Decides whether the machine is licensed. It reads a base64 license blob from the registry, a
 * file or a server reply, splits off the last line as an RSA signature over the JSON text, and
 * checks that signature against the embedded public key before parsing the fields. GetLicense then
 * checks device, product and expiry, in that order, and records the outcome in Status, StatusCode
 * and StatusMessage. On request, AttemptLicenseRefresh fetches a new blob from the license
 * service, throttled by the LastLicenseRefresh registry value, runs it through GetLicense and
 * stores it as the registry License value. StatusCode "1" means valid, "0" expired, "-1" invalid
 * or unreadable, "-2" not found and "-3" server failure.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Minobex.SFTPDestination
{
    public class License
    {
        public string Email;
        public string DeviceId;
        public string MachineName;
        public string Product;
        public Version Version;
        public DateTime? StartDate;
        public DateTime? ExpirationDate;
        /// <summary>
        /// IsSignatureValid means only that the signature matched; IsLicenseValid also needs the
        /// device and product to match and the expiry not to have passed.
        /// </summary>
        public bool IsSignatureValid;
        public bool IsLicenseValid;
        public string StatusMessage;
        public string StatusCode;
        public string Status;
        /// <summary>
        /// The base64 blob exactly as it was read or received; AttemptLicenseRefresh compares it to
        /// decide whether the server sent anything new.
        /// </summary>
        public string RawLicense;

        public static readonly string LicenseServiceUrl = "https://license.vendor.example/LicenseService";
        public static readonly string UninstallUrl = "https://license.vendor.example/Uninstall";
        /// <summary>
        /// The same key verifies license signatures and encrypts the requests sent to the license
        /// service.
        /// </summary>
        public const string PublicKey = "<RSAKeyValue><Exponent>AQAB</Exponent><Modulus>xNW3dM3Dbl4dYKo6up3nvFYsIzmJRJGQ/Cd/rtNTLAytBWulH3D64JPguGe3+lO1l6MB+7bmcZqpuLUdZcojpgj2Z0JFfPh9jDzwn7r8Evxk3SDiuaDglRvsZervtTWAI8RX0GSsPyQDEWyJ95eM6RmzoT7rCpGXkW6qYHhsk3rUKt0nyWpH3aK0UpICbYN5c3fYnZ7vlkzGlKTWA4O5GCjiR/FTwrHZj9ubmKQjBEPV2gD33k4dl6xx/b1BmdFmDJ9fg4G5IedmBOqGvUDDxiJt1bnLfUFx9yrW63vg0n6PvLMbgCsA/K/hxEntyRRBBA9oo29RIh5K1iCKNwTEoQ==</Modulus></RSAKeyValue>";
        public const string LicenseFileName = "Minobex.SFTPDestination.lic";

        public static SecurityIdentifier GetComputerSid()
        {
            // Binds to the local computer through the ADSI WinNT provider, reads the objectSID of
            // its first child object and keeps AccountDomainSid, which is the SID without its
            // final relative ID; for example, S-1-5-21-X-Y-Z-500 becomes S-1-5-21-X-Y-Z. Licenses
            // are compared against this value as the device ID.
            return new SecurityIdentifier((byte[])new DirectoryEntry(string.Format("WinNT://{0},Computer", Dns.GetHostName()))
                .Children.Cast<DirectoryEntry>().First().InvokeGet("objectSID"), 0).AccountDomainSid;
        }

        public static string CreateRequest()
        {
            // Reads the stored license with no refresh, so this call cannot loop back into
            // AttemptLicenseRefresh; if there is no expiry date, the ExpirationDate field is sent
            // as an empty string.
            return "{\"DeviceId\":\"" + GetComputerSid() +
                   "\",\"MachineName\":\"" + Dns.GetHostName() +
                   "\",\"Product\":\"" + Common.Product +
                   "\",\"Version\":\"" + Common.Version +
                   "\",\"ExpirationDate\":\"" + GetLicense().ExpirationDate?.ToString("yyyy-MM-dd HH:mm:ss") +
                   "\"}";
        }

        public static string ReadLicenseData(string licensePath = null, bool fromInstaller = false)
        {
            // Returns "" when reading fails, null when the registry value is absent (because
            // GetRegistryKey returns null then), and the text otherwise; callers test the result
            // with IsNullOrWhiteSpace.
            string licenseData = "";

            try
            {
                if (string.IsNullOrWhiteSpace(licensePath))
                {
                    licenseData = Common.GetRegistryKey("License", fromInstaller);
                }
                else
                {
                    // FileShare.ReadWrite lets the file be read while another process has it open
                    // for writing.
                    using (FileStream fs = new FileStream(licensePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader reader = new StreamReader(fs))
                    {
                        licenseData = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Error reading license data.");
            }

            return licenseData;
        }

        public static License GetLicenseFromServer()
        {
            License license = null;

            try
            {
                // first, create our content (a new content must be generated for each request)
                var dict = new Dictionary<string, string>();
                // The request JSON is RSA-OAEP encrypted with the public key, which caps its size:
                // with a 2048-bit key and SHA-1 padding the limit is 214 bytes (256 - 2*20 - 2),
                // and a longer request throws and becomes the "-3" result below.
                dict.Add("request", License.EncryptText(CreateRequest(), PublicKey));

                var content = new FormUrlEncodedContent(dict);
                int licenseTimeoutSeconds = 5;

                // Called before the HTTPS request so that newer TLS versions are allowed; calls
                // after the first return at once.
                Common.ConfigureTlsProtocols();

                // now make a request which sets the content type header
                var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(licenseTimeoutSeconds);
                // Blocks on .Result; a timeout after 5 seconds or a network error throws and is
                // handled as a "-3" result.
                var response = httpClient.PostAsync(License.LicenseServiceUrl, content).Result;

                string result = response.Content.ReadAsStringAsync().Result;
                if (response.IsSuccessStatusCode)
                {
                    // A successful reply shorter than 25 characters, or one containing NO LICENSE,
                    // leaves license null, and null is what this method returns in that case.
                    if (result.Length < 25 || result.Contains("NO LICENSE"))
                    {
                        Serilog.Log.Debug("GetLicenseFromServer() - No license found.");
                    }
                    else
                    {
                        Serilog.Log.Debug("GetLicenseFromServer() - License found.");
                        // The reply goes through the same signature, device, product and expiry
                        // checks as a stored license, with no refresh.
                        license = License.GetLicense(null, LicenseRefreshType.None, result);
                        license.RawLicense = result;
                    }
                }
                else
                {
                    throw new Exception(string.Format("HTTP Status Code {0} received with response: {1}", (int)response.StatusCode, result));
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "GetLicenseFromServer() - an error occurred.");
                // StatusCode "-3" is how AttemptLicenseRefresh tells a failed fetch apart from a
                // license that was fetched but is invalid.
                license = new License() { IsLicenseValid = false, Status = "Error", StatusCode = "-3", StatusMessage = "An error occurred attempting to retrieve a remote license." };
            }

            return license;
        }

        public static License GetLicenseFromJSON(String licenseJson, String rawLicense)
        {
            var license = new License();
            license.RawLicense = rawLicense;

            // Walks the token stream instead of deserializing: each known property name triggers
            // one extra Read to reach its value, and the loop passes over unknown properties. A
            // null value makes ToString throw, and GetLicense catches that.
            var reader = new JsonTextReader(new StringReader(licenseJson));
            while (reader.Read())
            {

                if (reader.TokenType.ToString() == "PropertyName")
                {
                    switch (reader.Value.ToString())
                    {
                        case "Email":
                            reader.Read();
                            license.Email = reader.Value.ToString();
                            break;
                        case "DeviceId":
                            reader.Read();
                            license.DeviceId = reader.Value.ToString();
                            break;
                        case "MachineName":
                            reader.Read();
                            license.MachineName = reader.Value.ToString();
                            break;
                        case "Product":
                            reader.Read();
                            license.Product = reader.Value.ToString();
                            break;
                        case "Version":
                            reader.Read();
                            license.Version = Version.Parse(reader.Value.ToString());
                            break;
                        case "StartDate":
                            reader.Read();
                            // Json.NET may already have read the value as a DateTime; turning it
                            // into text and back uses the current culture in both directions.
                            license.StartDate = Convert.ToDateTime(reader.Value.ToString());
                            break;
                        case "ExpirationDate":
                            reader.Read();
                            license.ExpirationDate = Convert.ToDateTime(reader.Value.ToString());
                            break;
                    }
                }
            }
            return license;
        }

        public static License GetLicense(string licensePath = null, LicenseRefreshType refreshType = LicenseRefreshType.None, string rawLicense = null, bool fromInstaller = false)
        {
            var license = new License();

            try
            {
                string data;

                // A raw blob passed in, such as a server reply, takes precedence over the file
                // path and the registry.
                if (!string.IsNullOrWhiteSpace(rawLicense))
                {
                    data = rawLicense;
                }
                else
                {
                    data = ReadLicenseData(
                                licensePath: licensePath,
                                fromInstaller: fromInstaller
                            );
                }

                if (string.IsNullOrWhiteSpace(data))
                {
                    Serilog.Log.Error("License not found.");
                    license.StatusCode = "-2";
                    license.Status = "Unlicensed";
                    license.StatusMessage = "No license found.";
                    license.IsSignatureValid = false;
                    license.IsLicenseValid = false;

                    // Even when nothing is stored, a refresh can fetch a first license from the
                    // server.
                    if (refreshType != LicenseRefreshType.None)
                    {
                        return AttemptLicenseRefresh(license, refreshType);
                    }
                    else
                    {
                        return license;
                    }
                }
                license.RawLicense = data;

                // Example: a blob that decodes to "{json}\r\nSIG" gives the signature "SIG" from
                // the last '\n' split, and the content "{json}" by cutting at the last
                // Environment.NewLine (CR LF on Windows). Invalid base64, or text without that
                // newline, throws and ends in the catch below.
                byte[] dataBytes = Convert.FromBase64String(data);
                string decodedData = Encoding.UTF8.GetString(dataBytes);

                // Last line is the signature.
                string signature = decodedData.Split('\n').Last();
                // Remove the signature line from the content.
                string content = decodedData.Remove(decodedData.LastIndexOf(Environment.NewLine));

                Serilog.Log.Debug("License found in {0} : {1}", licensePath ?? "registry", content);
                Serilog.Log.Debug("Signature: {0}", signature);

                if (VerifySignedHash(content, signature, PublicKey))
                {
                    Serilog.Log.Debug("License signature verified.");

                    license = License.GetLicenseFromJSON(content, data);
                    license.IsSignatureValid = true;

                    // A null DeviceId or Product skips that check, so a license without those
                    // fields is not tied to a machine or product.
                    if (license.DeviceId != null && license.DeviceId != License.GetComputerSid().ToString())
                    {
                        license.IsLicenseValid = false;
                        license.Status = "Unlicensed";
                        Serilog.Log.Error(
                            "License for incorrect device provided: {0}.  Expected: {1}",
                            license.DeviceId,
                            License.GetComputerSid().ToString()
                        );
                        license.StatusCode = "-1";
                        license.StatusMessage = string.Format("License for incorrect device provided: {0}.  Expected: {1}", license.DeviceId, License.GetComputerSid().ToString());
                    }
                    else if (license.Product != null && license.Product != Common.Product)
                    {
                        license.IsLicenseValid = false;
                        license.Status = "Unlicensed";
                        Serilog.Log.Error(
                            "License for incorrect product provided: {0}. Expected: {1}",
                            license.Product,
                            Common.Product
                        );
                        license.StatusCode = "-1";
                        license.StatusMessage = string.Format("License for incorrect product provided: {0}. Expected: {1}", license.Product, Common.Product);
                    }
                    else if (license.ExpirationDate == null)
                    {
                        // This branch comes before the expiry comparison because
                        // ExpirationDate.Value would throw on null.
                        license.IsLicenseValid = true;
                        license.Status = "Licensed";
                        Serilog.Log.Debug("License valid.  No expiration date");
                        license.StatusCode = "1";
                        license.StatusMessage = "License valid.  No expiration date.";
                    }
                    else if (license.ExpirationDate.Value.Date < DateTime.Now.Date)
                    {
                        // Only the date parts are compared, so a license that expires today stays
                        // valid for the rest of the day, whatever its time part.
                        license.IsLicenseValid = false;
                        license.Status = "Unlicensed";
                        Serilog.Log.Error(
                            "License expired: {0}",
                            license.ExpirationDate.Value.ToString("yyyy-MM-dd")
                        );
                        license.StatusCode = "0";
                        license.StatusMessage = string.Format("License expired. Expiration date: {0}", license.ExpirationDate.Value.ToString("yyyy-MM-dd"));
                    }
                    else
                    {
                        license.IsLicenseValid = true;
                        license.Status = "Licensed";
                        Serilog.Log.Debug(
                            "License valid.  Expiration: {0}",
                            license.ExpirationDate.Value.ToString("yyyy-MM-dd")
                        );
                        license.StatusCode = "1";
                        license.StatusMessage = string.Format("License valid. Expiration date: {0}", license.ExpirationDate.Value.ToString("yyyy-MM-dd"));
                    }
                }
                else
                {
                    // license is still the freshly created object here, so ExpirationDate is null
                    // and the refresh check below is skipped.
                    license.IsSignatureValid = false;
                    license.IsLicenseValid = false;
                    license.Status = "Unlicensed";
                    Serilog.Log.Error(
                        "License signature is not valid: {0}",
                        signature
                    );
                    license.StatusCode = "-1";
                    license.StatusMessage = "License signature is not valid.";
                }

                // After evaluation, a refresh runs only for licenses that have an expiry date;
                // from here, a license without one is never refreshed.
                if (refreshType != LicenseRefreshType.None && license.ExpirationDate != null)
                {
                    return AttemptLicenseRefresh(license, refreshType);
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Error evaluating license data.");
                license.StatusCode = "-1";
                license.Status = "Unlicensed";
                license.StatusMessage = "Error evaluating license data.";
                // Unlike the check above, any failure during evaluation can trigger a refresh.
                if (refreshType != LicenseRefreshType.None)
                {
                    return AttemptLicenseRefresh(license, refreshType);
                }
            }

            return license;
        }

        /// <summary>
        /// Returns the new license only when the server sent a different blob that passes
        /// GetLicense's checks, after writing it to the registry. Otherwise it returns oldLicense;
        /// on a server failure, its StatusCode and StatusMessage are replaced by the "-3" ones and
        /// its validity flags are kept.
        /// </summary>
        public static License AttemptLicenseRefresh(License oldLicense, LicenseRefreshType refreshType)
        {
            Serilog.Log.Verbose("In AttemptLicenseRefresh()");
            if (refreshType == LicenseRefreshType.Auto)
            {
                // bool.TryParse accepts "true" in any letter case; a missing or unparsable value
                // leaves false, so Auto refresh stays off unless the registry enables it.
                bool.TryParse(Common.GetRegistryKey("AutoLicenseRefresh"), out bool autoLicenseRefresh);
                if (!autoLicenseRefresh)
                {
                    Serilog.Log.Debug("AutoLicenseRefresh is disabled, not refreshing");
                    return oldLicense;
                }
            }

            bool doLicenseRefresh = false;
            try
            {
                // A missing LastLicenseRefresh value gives null, DateTime.Parse throws, and the
                // catch forces a refresh; the same happens when ExpirationDate is null, because
                // .Value throws.
                DateTime lastLicenseRefresh = DateTime.Parse(Common.GetRegistryKey("LastLicenseRefresh"));

                TimeSpan timeSpan = oldLicense.ExpirationDate.Value - DateTime.Now;
                // The absolute value makes an already expired license throttle as if it expired
                // that far in the future; 10 days past expiry is 240 hours, which gives 720
                // minutes.
                double hoursUntilExpiration = Math.Abs(timeSpan.TotalHours);

                // Example: expiry in 100 hours is over 72 but not over 120, so the minimum age is
                // 360 minutes; if the last refresh was 5 hours (300 minutes) ago, no refresh
                // happens unless refreshType is Force.
                int lastRefreshMinimumAgeInMinutes = 60;
                if (hoursUntilExpiration > 720)
                {
                    lastRefreshMinimumAgeInMinutes = 1440;
                }
                else if (hoursUntilExpiration > 120)
                {
                    lastRefreshMinimumAgeInMinutes = 720;
                }
                else if (hoursUntilExpiration > 72)
                {
                    lastRefreshMinimumAgeInMinutes = 360;
                }
                else if (hoursUntilExpiration > 24)
                {
                    lastRefreshMinimumAgeInMinutes = 60;
                }
                else if (hoursUntilExpiration > 6)
                {
                    lastRefreshMinimumAgeInMinutes = 30;
                }
                else
                {
                    lastRefreshMinimumAgeInMinutes = 15;
                }

                // Force skips this throttle as well as the AutoLicenseRefresh setting above.
                if (lastLicenseRefresh < DateTime.Now.AddMinutes(-lastRefreshMinimumAgeInMinutes) || refreshType == LicenseRefreshType.Force)
                {
                    doLicenseRefresh = true;
                }
                Serilog.Log.Verbose("Hours Until Expiration: {0:#.##}, LastRefreshMinimumAgeInMinutes: {1}", hoursUntilExpiration, lastRefreshMinimumAgeInMinutes);
            }
            catch(Exception e)
            {
                Serilog.Log.Verbose(e, "Trying to examine LastLicenseRefresh");
                doLicenseRefresh = true;
            }

            Serilog.Log.Verbose("Refresh is {0}", doLicenseRefresh);

            if (doLicenseRefresh)
            {
                License newLicense = GetLicenseFromServer();
                // The time is recorded whatever the outcome, so a failing server is not asked
                // again until the throttle allows it; the value is written in the current culture
                // and DateTime.Parse reads it back the same way.
                Common.SetRegistryKey("LastLicenseRefresh", DateTime.Now.ToString());
                if (newLicense.StatusCode == "-3")
                {
                    oldLicense.StatusCode = newLicense.StatusCode;
                    oldLicense.StatusMessage = newLicense.StatusMessage;
                }
                else if (newLicense.RawLicense == oldLicense.RawLicense)
                {
                    Serilog.Log.Verbose("Already have the latest license, not writing");
                }
                else if(!newLicense.IsLicenseValid)
                {
                    Serilog.Log.Error("Latest license is not valid, not writing");
                }
                else
                {
                    Serilog.Log.Verbose("License changed, writing");
                    Common.SetRegistryKey("License", newLicense.RawLicense);
                    return newLicense;
                }
            }

            return oldLicense;
        }

        public static bool VerifySignedHash(string strText, string base64signature, string key = PublicKey)
        {
            // Verify a signature with the assembly's public key.
            using (RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider(2048))
            using (SHA256Managed sha256 = new SHA256Managed())
            {
                try
                {
                    // FromXmlString replaces the key that the constructor generated with the given
                    // public key.
                    RSAalg.FromXmlString(key);

                    var intext = Encoding.UTF8.GetBytes(strText);

                    // Invalid base64 throws here; the finally block still runs and the exception
                    // reaches the caller.
                    byte[] signature = Convert.FromBase64String(base64signature);

                    // VerifyData hashes the UTF-8 bytes of the content with SHA-256 and checks a
                    // PKCS#1 v1.5 signature against that hash.
                    return RSAalg.VerifyData(intext, sha256, signature);
                }
                finally
                {
                    // We should set PersistKeyInCSP to false to remove the peer's public key from the machine-level 
                    // key store, which has an added benefit of not leaving around unnecessary keys.
                    RSAalg.PersistKeyInCsp = false;
                }
            }
        }

        public static string EncryptText(string strText, string key = PublicKey)
        {
            // Encrypt with the assembly's public key.
            using (RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider(2048))
            {
                try
                {
                    RSAalg.FromXmlString(key);

                    var intext = Encoding.UTF8.GetBytes(strText);

                    // OAEP padding is randomized, so the same text gives different ciphertext on
                    // each call; the result is base64 so it can be posted as a form field.
                    return Convert.ToBase64String(RSAalg.Encrypt(intext, RSAEncryptionPadding.OaepSHA1));
                }
                finally
                {
                    // We should set PersistKeyInCSP to false to remove the peer's public key from the machine-level 
                    // key store, which has an added benefit of not leaving around unnecessary keys.
                    RSAalg.PersistKeyInCsp = false;
                }
            }
        }
    }
}
