// A plain stand-in for the report server's (SSRS) interface assembly, which the report server
// hands in to its extensions and which does not run here. It holds only the types and members that
// the extension, the example and the tests call; the host's side (the rendering extensions, the
// report, saving a notification) is left to whoever plays the host.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.ReportingServices.Interfaces
{
    public interface IExtension
    {
        string LocalizedName { get; }

        void SetConfiguration(string configuration);
    }

    public interface IDeliveryExtension : IExtension
    {
        bool Deliver(Notification notification);

        Setting[] ExtensionSettings { get; }

        Setting[] ValidateUserData(Setting[] settings);

        bool IsPrivilegedUser { set; }

        IDeliveryReportServerInformation ReportServerInformation { set; }
    }

    public interface IDeliveryReportServerInformation
    {
        Extension[] RenderingExtension { get; }
    }

    public class Extension
    {
        public string Name { get; set; }
        public string LocalizedName { get; set; }
        public bool Visible { get; set; }
    }

    public class ValidValue
    {
        public string Label { get; set; }
        public string Value { get; set; }
    }

    public class Setting
    {
        readonly List<ValidValue> _validValues = new List<ValidValue>();

        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Value { get; set; }
        public string Field { get; set; }
        public string Error { get; set; }
        public bool ReadOnly { get; set; }
        public bool Required { get; set; }
        public bool Encrypted { get; set; }
        public bool IsPassword { get; set; }

        public ValidValue[] ValidValues
        {
            get { return _validValues.ToArray(); }
        }

        public void AddValidValue(ValidValue validValue)
        {
            _validValues.Add(validValue);
        }
    }

    public class RenderedOutputFile
    {
        public Stream Data { get; set; }
    }

    /// <summary>The report of a subscription run; the host renders it.</summary>
    public abstract class Report
    {
        public string Name { get; set; }
        public string URL { get; set; }

        public abstract RenderedOutputFile[] Render(string renderFormat, string deviceInfo);
    }

    /// <summary>One subscription run; the host stores it when the extension saves it.</summary>
    public abstract class Notification
    {
        public string Status { get; set; }
        public bool Retry { get; set; }
        public int Attempt { get; set; }
        public Setting[] UserData { get; set; }
        public Report Report { get; set; }

        public abstract void Save();
    }
}
