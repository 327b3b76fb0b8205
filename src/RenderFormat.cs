/*
 * Lists the report server's rendering extensions as choices, each with its localized Label, its
 * extension Name and the file extension to use, and maps extension names to file extensions.
 */
using Microsoft.ReportingServices.Interfaces;
using System.Collections.Generic;

namespace Minobex.SFTPDestination
{
    internal class RenderFormat
    {
        internal string Name;
        internal string Label;
        internal string Extension;

        public static List<RenderFormat> GetRenderFormats(IDeliveryReportServerInformation ReportServerInformation, bool respectVisible)
        {
            var renderFormats = new List<RenderFormat>();

            foreach (var r in ReportServerInformation.RenderingExtension)
            {
                // When respectVisible is false, hidden extensions are included as well.
                if (!respectVisible || r.Visible)
                {
                    renderFormats.Add(new RenderFormat { Label = r.LocalizedName, Name = r.Name, Extension = RenderFormat.GetExtensionForRenderFormat(r.Name) });
                }
            }

            return renderFormats;
        }

        public static string GetExtensionForRenderFormat(string renderFormat)
        {
            // The match is exact and case-sensitive; HTML5 and HTML4.0 share ".html", and any name
            // not listed, including "pdf" in lower case, gives an empty string, so callers get no
            // extension rather than an error.
            switch (renderFormat)
            {
                case "EXCELOPENXML":
                    return ".xlsx";
                case "EXCEL":
                    return ".xls";
                case "WORDOPENXML":
                    return ".docx";
                case "WORD":
                    return ".doc";
                case "IMAGE":
                    return ".tiff";
                case "CSV":
                    return ".csv";
                case "HTML5":
                case "HTML4.0":
                    return ".html";
                case "MHTML":
                    return ".mhtml";
                case "PDF":
                    return ".pdf";
                case "XML":
                    return ".xml";
                case "ATOM":
                    return ".atomsvc";
                case "PPTX":
                    return ".pptx";
                default:
                    return "";
            }
        }
    }
}
