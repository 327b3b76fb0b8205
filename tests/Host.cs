using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.ReportingServices.Interfaces;
using Microsoft.Win32;
using Minobex.SFTPDestination;
using Xunit;

// The tests share the registry (MONO_REGISTRY_PATH) and the servers, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Minobex.SFTPDestination.Tests
{
    /// <summary>The report server's part, as the tests play it.</summary>
    class TestReport : Report
    {
        public byte[] Bytes = { 1, 2, 3, 4, 5 };
        public string RenderFormat;
        public string DeviceInfo;

        public override RenderedOutputFile[] Render(string renderFormat, string deviceInfo)
        {
            RenderFormat = renderFormat;
            DeviceInfo = deviceInfo;
            return new[] { new RenderedOutputFile { Data = new MemoryStream(Bytes) } };
        }
    }

    class TestNotification : Notification
    {
        public int Saves;

        public override void Save()
        {
            Saves++;
        }
    }

    class TestServerInformation : IDeliveryReportServerInformation
    {
        public Extension[] RenderingExtension { get; } =
        {
            new Extension { Name = "CSV", LocalizedName = "CSV (comma delimited)", Visible = true },
            new Extension { Name = "RGDI", LocalizedName = "RGDI", Visible = false },
            new Extension { Name = "PDF", LocalizedName = "PDF", Visible = true },
        };
    }

    static class Host
    {
        public const string ProductKey = @"Software\Minobex\Minobex SFTP Destination";

        /// <summary>The settings key as the installer leaves it; Common only opens it.</summary>
        public static RegistryKey CreateProductKey()
        {
            return Registry.LocalMachine.CreateSubKey(ProductKey);
        }

        public static Setting[] Settings(params string[] nameValuePairs)
        {
            return nameValuePairs.Select(pair => pair.Split(new[] { '=' }, 2))
                .Select(pair => new Setting { Name = pair[0], Value = pair[1] }).ToArray();
        }

        public static string ErrorOf(Setting[] settings, string name)
        {
            return settings.Single(s => s.Name == name).Error;
        }

        /// <summary>The test's own way past the licence check: no licence can be made valid here.</summary>
        public static void GrantLicense(SFTPDeliveryProvider provider)
        {
            typeof(SFTPDeliveryProvider).GetField("_license", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(provider, new License { IsLicenseValid = true });
        }
    }
}
