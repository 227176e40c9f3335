/*
 * Holds the app's fixed texts as constants; the ones with placeholders are composite format
 * strings and must get their arguments in the documented order.
 */
namespace Obrotro.LTSRAssistant.Messages
{
    /// <summary>
    /// User-facing message texts; placeholders are documented where a string takes any.
    /// </summary>
    internal static class Message
    {
        /// <summary>
        /// ParameterTests expects a value of another shape, such as -Machines 5 or a XenServer
        /// entry mapped to a plain string, to end the run with InvalidParameterDataType.
        /// </summary>
        public const string BadCmdletParameter_Machines = "The Machines parameter must be a Hashtable of MachineType to machine names or an array of MachineType and machine name pairs.";

        public const string BadCmdletParameter_XenServer = "The XenServer parameter must be a Hashtable of XenServer machine name to PSCredential.";

        /// <summary>
        /// {0} request uri, {1} new line, {2} certificate, {3} new line
        /// </summary>
        public const string CmdletCertificatePinningPrompt = "The certificate of {0} is not pinned.{1}{2}{3}Do you want to continue the connection (y/n)?";

        public const string CmdletComplianceScanActivityMessage = "LTSR compliance scan";

        /// <summary>
        /// {0} percent, {1} the service's progress message
        /// </summary>
        public const string CmdletComplianceScanProgressMessage = "{0}% complete: {1}";

        public const string CmdletUploadActivityMessage = "Uploading the compliance report to Obrotro Insight Services";

        public const string Exception_ComplianceScanAbnormalTermination = "The compliance scan terminated abnormally.";

        /// <summary>
        /// LoggingConfiguration raises this in a MissingLoggingParameterException when LogFile is
        /// set to null or empty.
        /// </summary>
        public const string Exception_MissingLogFile = "The log file name must not be empty.";

        /// <summary>
        /// ParameterTests expects Validate to throw
        /// InvalidComplianceScanParameterCombinationException in these cases, for example ScanSite
        /// with ScanMachine, or ScanOnly with UploadReportToCIS.
        /// </summary>
        public const string Exception_InvalidParameterCombination = "Exactly one of ScanSite, ScanMachine and ReportOnly must be given; ReportOnly does not combine with ScanOnly, nor ScanOnly with UploadReportToCIS.";

        /// <summary>
        /// {0} the missing parameter
        /// </summary>
        public const string Exception_MissingParameter = "The parameter {0} is required.";

        /// <summary>
        /// {0} the element name
        /// </summary>
        public const string Exception_UnknownConfigurationElement = "The configuration file holds the unknown element {0}.";

        /// <summary>
        /// {0} the LTSR version
        /// </summary>
        public const string Exception_UnknownLTSRVersion = "The LTSR version '{0}' is not in the baseline.";

        public const string ProgressListingMachines = "Listing the machines to scan";

        /// <summary>
        /// {0} the machine name
        /// </summary>
        public const string ProgressScanningMachine = "Scanning {0}";

        public const string ProgressGeneratingReport = "Generating the compliance report";

        /// <summary>
        /// Filled into CmdletComplianceScanProgressMessage with 100, it gives "100% complete:
        /// Complete".
        /// </summary>
        public const string ProgressComplete = "Complete";

        /// <summary>
        /// CISUploadTask sets StatusMessage to these texts in order, ending in UploadSucceeded, or
        /// in UploadFailed after any exception while packaging or sending.
        /// </summary>
        public const string UploadCreatingPackage = "Creating the upload package";

        public const string UploadSending = "Sending the package";

        public const string UploadSucceeded = "The package was uploaded";

        public const string UploadFailed = "The upload failed";
    }
}
