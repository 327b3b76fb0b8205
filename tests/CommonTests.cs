/*
 * Tests for licence loading, the registry settings store, log file output and TLS setup, all
 * against the product registry key that Host creates. xUnit makes a new class instance per test,
 * so each constructor resets the registry values its tests depend on before every test. Licence
 * status codes are compared as strings. A licence path, a refresh mode and raw licence data are
 * the optional inputs to License.GetLicense.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Minobex.SFTPDestination;
using Serilog;
using Xunit;

namespace Minobex.SFTPDestination.Tests
{
    public class LicenseTests
    {
        public LicenseTests()
        {
            // The key must exist before Common reads or deletes values under it. Only its
            // existence matters, so the handle is disposed at once.
            Host.CreateProductKey().Dispose();
            // Together with the next two deletions, every test starts with no licence, no recorded
            // refresh and automatic refresh unset.
            Common.DeleteRegistryKey("License");
            Common.DeleteRegistryKey("LastLicenseRefresh");
            Common.DeleteRegistryKey("AutoLicenseRefresh");
        }

        [Fact]
        public void NoStoredLicenseIsStatusMinusTwo()
        {
            License license = License.GetLicense();

            Assert.Equal("-2", license.StatusCode);
            Assert.False(license.IsLicenseValid);
        }

        [Fact]
        public void BadSignatureOrBadDataIsStatusMinusOne()
        {
            string path = Path.GetTempFileName();
            string signature = Convert.ToBase64String(new byte[256]);
            // The file holds the Base64 of licence JSON, a newline and a Base64 signature that
            // does not match it. The data parses, so the expected failure is at signature
            // checking.
            File.WriteAllText(path, Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Product\":\"Minobex SFTP Destination\"}\n" + signature)));

            License badSignature = License.GetLicense(path);
            // The third argument passes licence data directly. Text that is not Base64 fails at
            // evaluation, giving the same "-1" code with a different message, so the messages tell
            // the two failures apart.
            License badData = License.GetLicense(null, LicenseRefreshType.None, "not base64!");
            File.Delete(path);

            Assert.Equal("-1", badSignature.StatusCode);
            Assert.Equal("License signature is not valid.", badSignature.StatusMessage);
            Assert.False(badSignature.IsLicenseValid);
            Assert.Equal("-1", badData.StatusCode);
            Assert.Equal("Error evaluating license data.", badData.StatusMessage);
        }

        [Fact]
        public void ForceRefreshWithoutLicenseServerIsStatusMinusThreeAndRecorded()
        {
            // Force tries the licence server even though none answers here. The test expects "-3",
            // a recorded refresh time and no License value written.
            License license = License.GetLicense(null, LicenseRefreshType.Force);

            Assert.Equal("-3", license.StatusCode);
            Assert.False(license.IsLicenseValid);
            Assert.NotNull(Common.GetRegistryKey("LastLicenseRefresh"));
            Assert.Null(Common.GetRegistryKey("License"));
        }

        [Fact]
        public void AutoRefreshIsOffUnlessSettingIsTrue()
        {
            // With AutoLicenseRefresh absent, Auto acts as no refresh: "-2" and no
            // LastLicenseRefresh. Once the setting is "true", the same call tries the server and
            // gets "-3".
            License license = License.GetLicense(null, LicenseRefreshType.Auto);

            Assert.Equal("-2", license.StatusCode);
            Assert.Null(Common.GetRegistryKey("LastLicenseRefresh"));

            Common.SetRegistryKey("AutoLicenseRefresh", "true");
            Assert.Equal("-3", License.GetLicense(null, LicenseRefreshType.Auto).StatusCode);
        }
    }

    public class SettingsTests
    {
        public SettingsTests()
        {
            // Every version subkey is removed so the fallback and migration tests see only the
            // versions they create.
            using (var productKey = Host.CreateProductKey())
            {
                foreach (string version in productKey.GetSubKeyNames())
                {
                    productKey.DeleteSubKeyTree(version);
                }
            }
            Common.DeleteRegistryKey("License");
            Common.DeleteRegistryKey("Version");
        }

        [Fact]
        public void SetGetAndDeleteValues()
        {
            Assert.True(Common.SetRegistryKey("TestValue", "abc"));
            Assert.Equal("abc", Common.GetRegistryKey("TestValue"));
            Assert.True(Common.DeleteRegistryKey("TestValue"));
            Assert.Null(Common.GetRegistryKey("TestValue"));
            // Deleting a value that is already gone returns false, unlike the first delete.
            Assert.False(Common.DeleteRegistryKey("TestValue"));
        }

        [Fact]
        public void InstallerReadFallsBackToNewestVersion()
        {
            using (var productKey = Host.CreateProductKey())
            {
                // A plain string sort puts "9.0" after "10.0", so expecting "new" checks that the
                // higher version number is chosen.
                productKey.CreateSubKey("9.0").SetValue("Folder", "old");
                productKey.CreateSubKey("10.0").SetValue("Folder", "new");
            }

            Assert.Equal("new", Common.GetRegistryKey("Folder", true));
            // Without the installer flag the value is read only from the product key itself, which
            // has no Folder value.
            Assert.Null(Common.GetRegistryKey("Folder"));
        }

        [Fact]
        public void MigrateLicenseCopiesOnceUntilVersionIsSet()
        {
            using (var productKey = Host.CreateProductKey())
            {
                productKey.CreateSubKey("1.0").SetValue("License", "first");
            }

            Common.MigrateLicense();
            Assert.Equal("first", Common.GetRegistryKey("License"));

            Common.DeleteRegistryKey("License");
            Common.SetRegistryKey("Version", "1.0.0.0");
            // With Version set, migration copies nothing, so the License deleted just before stays
            // absent.
            Common.MigrateLicense();
            Assert.Null(Common.GetRegistryKey("License"));
        }
    }

    public class LoggingAndTlsTests
    {
        [Fact]
        public void LogFileIsWrittenDailyIntoLogFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Host.CreateProductKey().Dispose();
            Common.SetRegistryKey("LogFolder", folder);

            Logging.SetupLogging();
            Log.Warning("logging probe");
            // Flushing and closing the logger first makes sure the probe line is on disk.
            // SetupLogging runs again after LogFolder is removed so later logging no longer
            // targets the folder deleted below.
            Log.CloseAndFlush();
            Common.DeleteRegistryKey("LogFolder");
            Logging.SetupLogging();

            string file = Path.Combine(folder, "Minobex.SFTPDestination_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Contains("logging probe", File.ReadAllText(file));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ConfigureTlsProtocolsEnablesTls12()
        {
            // Starting from TLS 1.0 alone shows that TLS 1.2 is added while existing flags are
            // kept.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;

            Common.ConfigureTlsProtocols();

            Assert.True(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls12));
            Assert.True(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls));
        }
    }
}
