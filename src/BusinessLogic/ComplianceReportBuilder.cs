/*
 * Loads the baseline XML embedded in the module and picks the LTSR element whose Version matches
 * the scan. For each scanned machine it keeps only the products that name a baseline component,
 * and checks each installed version against that component's release list with IsCompliant.
 * Component results roll up into a machine result, and machine results into the report result.
 * CreateHtml then renders the finished report as a single table, HTML-encoding every text value.
 */
namespace Obrotro.LTSRAssistant.BusinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Xml.Linq;
    using Obrotro.LTSRAssistant.BusinessLogic.Data;
    using Obrotro.LTSRAssistant.Messages;

    /// <summary>
    /// Compares scan data with the LTSR baseline embedded in the module and renders the report as HTML.
    /// </summary>
    internal static class ComplianceReportBuilder
    {
        private const string BaselineResourceName = "LTSRBaseline.xml";

        public static ComplianceReport CreateReport(ScanData scanData, string toolVersion)
        {
            XElement baseline;
            using (Stream stream = typeof(ComplianceReportBuilder).Assembly.GetManifestResourceStream(BaselineResourceName))
            {
                baseline = XDocument.Load(stream).Root;
            }

            // Version matching is exact and case-sensitive against the scan's LTSRVersion. A scan
            // with no matching element stops report creation with InvalidDataException rather than
            // producing an empty report.
            XElement ltsr = baseline.Elements("LTSR").FirstOrDefault(element => (string)element.Attribute("Version") == scanData.LTSRVersion);
            if (ltsr == null)
            {
                throw new InvalidDataException(string.Format(Message.Exception_UnknownLTSRVersion, scanData.LTSRVersion));
            }

            ComplianceReport report = new ComplianceReport { LTSRVersion = scanData.LTSRVersion, CreationTime = DateTime.Now, ToolVersion = toolVersion };
            foreach (ScannedMachine machine in scanData.Machines)
            {
                MachineReport machineReport = new MachineReport { Name = machine.Name, Error = machine.Error };
                foreach (InstalledProduct product in machine.Products)
                {
                    // Component names match ignoring case. Installed products that are not in the
                    // baseline are left out of the report and do not affect compliance.
                    XElement component = ltsr.Elements("Component").FirstOrDefault(element => string.Equals((string)element.Attribute("Name"), product.Name, StringComparison.OrdinalIgnoreCase));
                    if (component != null)
                    {
                        // Releases is a space-separated list, so "7.6.300 7.6.400" gives two
                        // entries. RemoveEmptyEntries drops the empty entries that repeated spaces
                        // would otherwise create.
                        List<string> releases = ((string)component.Attribute("Releases")).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
                        machineReport.Components.Add(new ComponentReport { Name = product.Name, InstalledVersion = product.Version, LTSRVersions = releases, Compliant = IsCompliant(product.Version, releases) });
                    }
                }

                // A machine with no baseline products counts as not compliant, as does any machine
                // that recorded a scan error.
                machineReport.Compliant = string.IsNullOrEmpty(machine.Error) && machineReport.Components.Count > 0 && machineReport.Components.All(component => component.Compliant);
                report.Machines.Add(machineReport);
            }

            // All over an empty Machines list returns true, so a scan that lists no machines
            // yields a compliant report.
            report.Compliant = report.Machines.All(machine => machine.Compliant);
            return report;
        }

        /// <summary>
        /// An installed version is compliant when it equals a release version or starts with it followed by ".".
        /// </summary>
        public static bool IsCompliant(string installedVersion, IEnumerable<string> releases)
        {
            string version = installedVersion ?? string.Empty;
            return releases.Any(release => version == release || version.StartsWith(release + ".", StringComparison.Ordinal));
        }

        public static string CreateHtml(ComplianceReport report)
        {
            StringBuilder html = new StringBuilder();
            html.AppendFormat("<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"><title>LTSR {0} compliance report</title></head>\n<body>\n", Encode(report.LTSRVersion));
            html.AppendFormat("<h1>LTSR {0} compliance report: {1}</h1>\n", Encode(report.LTSRVersion), Result(report.Compliant));
            html.AppendFormat("<p>Created {0:yyyy-MM-dd HH:mm:ss} by version {1}</p>\n", report.CreationTime, Encode(report.ToolVersion));
            html.Append("<table border=\"1\">\n<tr><th>Machine</th><th>Component</th><th>Installed version</th><th>LTSR versions</th><th>Result</th></tr>\n");
            foreach (MachineReport machine in report.Machines)
            {
                // The machine row spans the first four columns, so the machine's result lines up
                // under the Result heading.
                html.AppendFormat("<tr><th colspan=\"4\">{0}</th><th>{1}</th></tr>\n", Encode(machine.Name), Result(machine.Compliant));
                if (!string.IsNullOrEmpty(machine.Error))
                {
                    html.AppendFormat("<tr><td></td><td colspan=\"4\">Error: {0}</td></tr>\n", Encode(machine.Error));
                }

                foreach (ComponentReport component in machine.Components)
                {
                    html.AppendFormat("<tr><td></td><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>\n", Encode(component.Name), Encode(component.InstalledVersion), Encode(string.Join(", ", component.LTSRVersions)), Result(component.Compliant));
                }
            }

            html.Append("</table>\n</body>\n</html>\n");
            return html.ToString();
        }

        private static string Result(bool compliant)
        {
            return compliant ? "Compliant" : "Not compliant";
        }

        private static string Encode(string value)
        {
            // Null values are turned into empty text before encoding, so missing names or versions
            // give empty cells.
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }
    }
}
