/*
 * Holds the switches and file paths for one run, plus the machines to scan grouped by MachineType
 * and the XenServer names with their credentials. Callers fill it through the setters and the Add
 * methods, then call Validate. Validate first rejects an invalid mode combination, then checks
 * that each parameter the chosen mode needs is set.
 */
namespace Obrotro.LTSRAssistant.BusinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management.Automation;
    using Obrotro.LTSRAssistant.Common;
    using Obrotro.LTSRAssistant.Messages;

    /// <summary>
    /// What a run does and on which machines; Validate checks the combination before a scan.
    /// </summary>
    public class ComplianceScanParameters
    {
        /// <summary>
        /// Each type's list keeps insertion order and is created on the first AddMachine for that
        /// type.
        /// </summary>
        private readonly Dictionary<MachineType, List<string>> mMachines = new Dictionary<MachineType, List<string>>();
        /// <summary>
        /// Keys are compared ignoring case, so "XS1" and "xs1" share one credential entry.
        /// </summary>
        private readonly Dictionary<string, PSCredential> mXenServerMachines = new Dictionary<string, PSCredential>(StringComparer.OrdinalIgnoreCase);

        public bool ScanSite { get; set; }

        public bool ScanMachine { get; set; }

        public bool ReportOnly { get; set; }

        public bool ScanOnly { get; set; }

        public bool UploadReportToCIS { get; set; }

        public bool UseSSL { get; set; }

        public PSCredential CISCredential { get; set; }

        public string SupportCase { get; set; } = string.Empty;

        public string DeliveryController { get; set; } = string.Empty;

        public string LTSRVersion { get; set; } = string.Empty;

        public string ScanXmlFile { get; set; } = string.Empty;

        public string ReportXmlFile { get; set; } = string.Empty;

        public string ReportHtmlFile { get; set; } = string.Empty;

        /// <summary>
        /// The path of the scan configuration file these parameters were loaded from.
        /// </summary>
        public string MachinesFile { get; set; } = string.Empty;

        public Dictionary<MachineType, List<string>> Machines
        {
            get { return mMachines; }
        }

        public IDictionary<string, PSCredential> XenServerMachines
        {
            get { return mXenServerMachines; }
        }

        public int GetMachineCount()
        {
            // Sums the names in every type list; entries that exist only in XenServerMachines are
            // not counted.
            return mMachines.Values.Sum(machineList => machineList.Count);
        }

        /// <summary>
        /// A machine name is kept once for its type, ignoring case.
        /// </summary>
        public void AddMachine(MachineType type, string machineName)
        {
            List<string> machineList;
            if (!mMachines.TryGetValue(type, out machineList))
            {
                machineList = new List<string>();
                mMachines.Add(type, machineList);
            }

            // The ignore-case Contains skips "VDA01" when "vda01" is already listed for this type.
            // The same name under another type is still added.
            if (!machineList.Contains(machineName, StringComparer.OrdinalIgnoreCase))
            {
                machineList.Add(machineName);
            }
        }

        public void AddMachines(MachineType type, IEnumerable<string> machineNames)
        {
            foreach (string machineName in machineNames)
            {
                AddMachine(type, machineName);
            }
        }

        /// <summary>
        /// Adds the XenServer with its credential, or replaces the credential of one already added.
        /// </summary>
        public void AddXenServerMachine(KeyValuePair<string, PSCredential> xenServer)
        {
            mXenServerMachines[xenServer.Key] = xenServer.Value;
        }

        public void Validate()
        {
            // Exactly one of ScanSite, ScanMachine and ReportOnly must be set; for example,
            // ScanSite with ReportOnly gives a mode count of 2 and throws. ScanOnly conflicts with
            // ReportOnly, and also with UploadReportToCIS, because a scan-only run writes no
            // report.
            int modeCount = (ScanSite ? 1 : 0) + (ScanMachine ? 1 : 0) + (ReportOnly ? 1 : 0);
            if (modeCount != 1 || (ReportOnly && ScanOnly) || (ScanOnly && UploadReportToCIS))
            {
                throw new InvalidComplianceScanParameterCombinationException(Message.Exception_InvalidParameterCombination);
            }

            // Each check reads as "mode not active, or value present". DeliveryController is
            // needed only for site scans and LTSRVersion only for a machine scan. ScanXmlFile is
            // needed as report-only input and scan-only output, and both report paths are needed
            // unless ScanOnly is set.
            Require(!ScanSite || !string.IsNullOrEmpty(DeliveryController), nameof(DeliveryController));
            Require(!ScanMachine || !string.IsNullOrEmpty(LTSRVersion), nameof(LTSRVersion));
            Require(!(ReportOnly || ScanOnly) || !string.IsNullOrEmpty(ScanXmlFile), nameof(ScanXmlFile));
            Require(ScanOnly || !string.IsNullOrEmpty(ReportXmlFile), nameof(ReportXmlFile));
            Require(ScanOnly || !string.IsNullOrEmpty(ReportHtmlFile), nameof(ReportHtmlFile));
            Require(!UploadReportToCIS || CISCredential != null, nameof(CISCredential));
        }

        /// <summary>
        /// Callers pass nameof, so the exception message carries the property name.
        /// </summary>
        private static void Require(bool isPresent, string parameterName)
        {
            if (!isPresent)
            {
                throw new MissingComplianceScanParameterException(string.Format(Message.Exception_MissingParameter, parameterName));
            }
        }
    }
}
