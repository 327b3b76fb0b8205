// A short example host: it does the report server's part for the extension, through the stand-in
// of the report server's interface assembly in stubs/.
// Usage: Example.exe <configuration.xml> <rendered report file> Name=Value ...
using System;
using System.IO;
using System.Linq;
using Microsoft.ReportingServices.Interfaces;
using Minobex.SFTPDestination;

namespace Minobex.SFTPDestination.Example
{
    /// <summary>
    /// The host's list of rendering extensions, handed to the provider below. Each entry has a
    /// Name, a display name and a Visible flag; RGDI is marked hidden.
    /// </summary>
    class ServerInformation : IDeliveryReportServerInformation
    {
        public Extension[] RenderingExtension { get; } =
        {
            new Extension { Name = "CSV", LocalizedName = "CSV (comma delimited)", Visible = true },
            new Extension { Name = "PDF", LocalizedName = "PDF", Visible = true },
            new Extension { Name = "EXCELOPENXML", LocalizedName = "Excel", Visible = true },
            new Extension { Name = "RGDI", LocalizedName = "RGDI", Visible = false },
        };
    }

    /// <summary>Renders the report as the bytes of a file.</summary>
    class FileReport : Report
    {
        public string Path;

        /// <summary>
        /// Both arguments are only printed. Whatever format is asked for, the whole file comes back
        /// as one rendered file, so the file given on the command line should already be in the
        /// format the subscription names.
        /// </summary>
        public override RenderedOutputFile[] Render(string renderFormat, string deviceInfo)
        {
            Console.WriteLine("Render({0}, {1})", renderFormat, deviceInfo);
            // The file is read fully into memory at render time, so a missing or unreadable path
            // throws from inside Deliver.
            return new[] { new RenderedOutputFile { Data = new MemoryStream(File.ReadAllBytes(Path)) } };
        }
    }

    class ConsoleNotification : Notification
    {
        /// <summary>
        /// The status and retry flag are printed where a real host would store them.
        /// </summary>
        public override void Save()
        {
            Console.WriteLine("Notification saved: Status \"{0}\", Retry {1}", Status, Retry);
        }
    }

    class Program
    {
        /// <summary>
        /// Exit codes: 2 for too few arguments, 1 for invalid settings or a failed delivery, 0 when
        /// Deliver reports success.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe <configuration.xml> <rendered report file> Name=Value ...");
                return 2;
            }

            var provider = new SFTPDeliveryProvider();
            provider.SetConfiguration(File.ReadAllText(args[0]));
            // The server information is set before ExtensionSettings and ValidateUserData are used
            // below.
            provider.ReportServerInformation = new ServerInformation();
            Console.WriteLine(provider.LocalizedName);

            // Each setting prints as name, quoted display name, "(secret)" for password fields,
            // then any choices as [value: label].
            foreach (Setting setting in provider.ExtensionSettings)
            {
                Console.WriteLine("  {0} \"{1}\"{2}{3}", setting.Name, setting.DisplayName, setting.IsPassword ? " (secret)" : "",
                    string.Concat(setting.ValidValues.Select(v => " [" + v.Value + ": " + v.Label + "]")));
            }

            // Each argument after the first two is split at its first '=' only, so
            // "FTPPassword=a=b" gives the value "a=b". An argument with no '=' becomes a setting
            // with an empty value.
            Setting[] userData = args.Skip(2).Select(arg => arg.Split(new[] { '=' }, 2))
                .Select(pair => new Setting { Name = pair[0], Value = pair.Length > 1 ? pair[1] : "" }).ToArray();
            // ValidateUserData hands back settings with Error filled in where a value is wrong.
            // ToList runs the query once, so errors are both printed and counted from one
            // validation.
            var errors = provider.ValidateUserData(userData).Where(s => s.Error != null).ToList();
            foreach (Setting setting in errors)
            {
                Console.WriteLine("Invalid {0}: {1}", setting.Name, setting.Error);
            }
            if (errors.Count > 0)
            {
                return 1;
            }

            // The notification carries the same userData that passed validation. The report's Name
            // is the bare file name, while URL and Path keep the argument as given.
            var notification = new ConsoleNotification { UserData = userData, Report = new FileReport { Name = Path.GetFileName(args[1]), URL = args[1], Path = args[1] } };
            bool delivered = provider.Deliver(notification);
            // Status is read after Deliver because the provider writes it onto the notification.
            Console.WriteLine("Deliver returned {0}: {1}", delivered, notification.Status);
            return delivered ? 0 : 1;
        }
    }
}
